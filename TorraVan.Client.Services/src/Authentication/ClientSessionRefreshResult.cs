using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Authentication;

/// <summary>
/// Result of one session refresh; Settings are always the latest, after the refresh or clearing.
/// </summary>
public sealed class ClientSessionRefreshResult
{
    public ClientSessionRefreshResult(ClientSessionRefreshStatus status, ClientSettings settings, AuthPayload? payload = null, string? errorMessage = null)
    {
        Status = status;
        Settings = settings;
        Payload = payload;
        ErrorMessage = errorMessage ?? string.Empty;
    }

    public ClientSessionRefreshStatus Status { get; }
    public ClientSettings Settings { get; }
    public AuthPayload? Payload { get; }
    public string ErrorMessage { get; }
    public bool Success => Status == ClientSessionRefreshStatus.Success;
    public bool Invalidated => Status == ClientSessionRefreshStatus.Invalidated;
}
