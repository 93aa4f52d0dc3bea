using TorraVan.Client.Core.Storage;

namespace TorraVan.Client.Core.Configuration;

/// <summary>
/// 保存设置时如何处理刷新令牌。
/// </summary>
public enum RefreshTokenSaveMode
{
    /// <summary>写入 settings.RefreshToken 的当前值（为空即清除已保存的会话）。</summary>
    Replace,

    /// <summary>保留文件中已保存的刷新令牌，只更新其它设置。</summary>
    PreserveExisting,
}

/// <summary>
/// 读写共享设置文件。两个进程都会改写它，所以每次读取都直接读文件，写入在文件锁内整体替换。
/// </summary>
public sealed class SettingsManager
{
    private readonly string _settingsFilePath;

    /// <summary>
    /// 不传路径时使用当前用户的共享设置文件 AppPaths.SettingsFilePath。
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
    /// 只改写已保存的刷新令牌，不动其它设置（另一个进程可能刚改过它们）；返回更新后的设置。
    /// 传入 replacing 时，仅当文件中仍是该令牌才改写，避免覆盖另一进程刚保存的新令牌。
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
