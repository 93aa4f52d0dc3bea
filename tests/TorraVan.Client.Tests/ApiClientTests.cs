/*
 * Checks how ApiClient.ExtractErrorMessage turns a 400 body into text: the detail string, detail
 * field errors, or else the body itself.
 */
using System.Net;
using TorraVan.Client.Services.Api;
using Xunit;

namespace TorraVan.Client.Tests;

public sealed class ApiClientTests
{
    [Fact]
    public void ExtractErrorMessage_ReadsDetailTextOrFieldErrorsOrFallsBackToBody()
    {
        string Extract(string body) => ApiClient.ExtractErrorMessage(new ApiException(HttpStatusCode.BadRequest, body));

        Assert.Equal("用户名已存在", Extract("{\"detail\":\"用户名已存在\"}"));
        // The loc ["body","email"] gives the prefix "email: ", an empty loc gives the bare msg,
        // and an entry without msg is dropped.
        Assert.Equal("email: field required" + Environment.NewLine + "too short",
            Extract("{\"detail\":[{\"loc\":[\"body\",\"email\"],\"msg\":\"field required\"},{\"loc\":[],\"msg\":\"too short\"},{\"loc\":[\"x\"]}]}"));
        Assert.Equal("<html>bad gateway</html>", Extract("<html>bad gateway</html>"));
        // A detail of only spaces falls back to the whole body.
        Assert.Equal("{\"detail\":\"  \"}", Extract("{\"detail\":\"  \"}"));
    }
}
