using System.Net;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.Services.Authentication;

/// <summary>
/// 用本地保存的刷新令牌恢复登录会话。客户端与后台服务共用同一份令牌，所以每次刷新前都重新读取设置文件，
/// 刷新得到的新令牌立即写回。
/// </summary>
public sealed class ClientAuthSessionService
{
    private readonly SettingsManager _settingsManager;

    public ClientAuthSessionService(SettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// 没有令牌返回 Missing；服务端拒绝令牌（401/403）时清除它并返回 Invalidated；
    /// 网络或服务端暂时故障时保留令牌，返回未成功但未失效的结果。成功时 api 已带上新的访问令牌。
    /// </summary>
    public async Task<ClientSessionRefreshResult> RefreshSessionAsync(ApiClient api, string clientName, CancellationToken cancellationToken = default)
    {
        var settings = _settingsManager.Load();
        var refreshToken = settings.RefreshToken;
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return new ClientSessionRefreshResult(ClientSessionRefreshStatus.Missing, settings);
        }

        try
        {
            var payload = await api.RefreshAsync(refreshToken, clientName, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(payload.RefreshToken) && !string.Equals(payload.RefreshToken, refreshToken, StringComparison.Ordinal))
            {
                settings = _settingsManager.SaveRefreshToken(payload.RefreshToken, replacing: refreshToken);
            }

            return new ClientSessionRefreshResult(ClientSessionRefreshStatus.Success, settings, payload);
        }
        catch (ApiException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            settings = _settingsManager.SaveRefreshToken(string.Empty, replacing: refreshToken);
            return new ClientSessionRefreshResult(ClientSessionRefreshStatus.Invalidated, settings, null, ApiClient.ExtractErrorMessage(exception));
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            var message = exception is ApiException apiException ? ApiClient.ExtractErrorMessage(apiException) : exception.Message;
            return new ClientSessionRefreshResult(ClientSessionRefreshStatus.Missing, settings, null, message);
        }
    }

    /// <summary>
    /// 清除已保存的刷新令牌（退出登录），返回保存后的设置。
    /// </summary>
    public ClientSettings ClearSession(ClientSettings settings)
    {
        settings.RefreshToken = string.Empty;
        _settingsManager.Save(settings);
        return settings;
    }
}
