using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Core.Configuration;

/// <summary>
/// How a settings save treats the refresh token.
/// </summary>
public enum RefreshTokenSaveMode
{
    /// <summary>Writes settings.RefreshToken as is (empty clears the saved session).</summary>
    Replace,

    /// <summary>Keeps the token saved in the file and updates only the rest.</summary>
    PreserveExisting,
}

/// <summary>
/// Shared settings file. Both processes write it: reads go to disk, writes replace it under a lock.
/// </summary>
public sealed class SettingsManager
{
    private readonly string _settingsFilePath;

    /// <summary>
    /// Without a path, the current user's shared file AppPaths.SettingsFilePath is used.
    /// </summary>
    public SettingsManager(string? settingsFilePath = null)
    {
        _settingsFilePath = string.IsNullOrWhiteSpace(settingsFilePath) ? AppPaths.SettingsFilePath : settingsFilePath!;
    }

    public ClientSettings Load()
        => StateFileStore.Read<ClientSettings>(_settingsFilePath) ?? new ClientSettings();

    public void Save(ClientSettings settings, RefreshTokenSaveMode mode = RefreshTokenSaveMode.Replace)
    {
        StateFileStore.Update<ClientSettings>(_settingsFilePath, existing =>
        {
            var saved = settings.Clone();
            if (mode == RefreshTokenSaveMode.PreserveExisting)
            {
                saved.RefreshToken = existing?.RefreshToken ?? string.Empty;
                settings.RefreshToken = saved.RefreshToken;
            }

            return saved;
        });
    }

    /// <summary>
    /// Writes only the saved refresh token, since the other process may have just changed the rest.
    /// With replacing, only if the file still holds that token, so a newer one is not overwritten.
    /// </summary>
    public ClientSettings SaveRefreshToken(string? refreshToken, string? replacing = null)
        => StateFileStore.Update<ClientSettings>(_settingsFilePath, existing =>
        {
            var saved = existing ?? new ClientSettings();
            if (replacing is null || string.Equals(saved.RefreshToken, replacing, StringComparison.Ordinal))
            {
                saved.RefreshToken = refreshToken ?? string.Empty;
            }

            return saved;
        }).Clone();
}
