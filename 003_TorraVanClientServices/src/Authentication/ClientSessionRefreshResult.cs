using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Authentication;

/// <summary>
/// 一次会话刷新的结果；Settings 总是刷新后（或清理后）的最新设置。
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
