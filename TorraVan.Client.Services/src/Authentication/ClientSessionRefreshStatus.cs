/*
 * Names the three outcomes a client session refresh can report.
 */
using System.Security.Cryptography;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.Services.Authentication;

public enum ClientSessionRefreshStatus
{
    Success,
    Missing,
    Invalidated
}
