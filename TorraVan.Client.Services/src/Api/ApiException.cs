/*
 * Wraps a failed HTTP response: its status code and raw body, which also serves as the exception
 * message.
 */
using System.Net;

namespace TorraVan.Client.Services.Api;

public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string responseBody)
        : base(responseBody)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }
    public string ResponseBody { get; }
}
