using System.Net;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.Services.Authentication;

/// <summary>
/// Restores the login session from the saved refresh token. The client and the background service
/// share one token, so settings are reread before each refresh and a new token is saved at once.
/// </summary>
public sealed class ClientAuthSessionService
{
    private readonly SettingsManager _settingsManager;

    public ClientAuthSessionService(SettingsManager settingsManager)
    {
        _settingsManager = settingsManager;
    }

    /// <summary>
    /// Missing without a token; a token the server rejects (401/403) is cleared: Invalidated.
    /// A transient failure keeps the token and returns Missing. On success api has the new token.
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
    /// Clears the saved refresh token (logout) and returns the saved settings.
    /// </summary>
    public ClientSettings ClearSession(ClientSettings settings)
    {
        settings.RefreshToken = string.Empty;
        _settingsManager.Save(settings);
        return settings;
    }
}
