using System.Text;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.Services.Shell;

/// <summary>
/// One desktop shortcut per installed game: an Internet Shortcut (.url) that opens
/// torravan://launch-game/ID, so the game always starts through the client. It carries the game's
/// icon. Only files that point at the game's own link are replaced or removed.
/// </summary>
public sealed class GameDesktopShortcutService
{
    private readonly ProtocolRegistrationService _protocolRegistrationService;
    private readonly string? _desktopDirectoryOverride;

    public GameDesktopShortcutService(ProtocolRegistrationService protocolRegistrationService, string? desktopDirectoryOverride = null)
    {
        _protocolRegistrationService = protocolRegistrationService;
        _desktopDirectoryOverride = desktopDirectoryOverride;
    }

    public string GetShortcutPath(InstalledGameRecord record)
    {
        var desktop = _desktopDirectoryOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
        }

        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var name = new string((record.Title ?? string.Empty).Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return Path.Combine(desktop, (string.IsNullOrWhiteSpace(name) ? $"游戏 {record.GameId}" : name) + ".url");
    }

    public void EnsureGameShortcut(InstalledGameRecord record)
    {
        _protocolRegistrationService.EnsureRegistered();
        var path = GetShortcutPath(record);
        if (File.Exists(path) && !IsOwnShortcut(path, record.GameId))
        {
            throw new IOException($"桌面上已存在同名文件：{path}");
        }

        var lines = new List<string>
        {
            "[InternetShortcut]",
            "URL=" + ProtocolRegistrationService.BuildLaunchGameUrl(record.GameId)
        };
        if (!string.IsNullOrWhiteSpace(record.ExecutablePath) && File.Exists(record.ExecutablePath))
        {
            lines.Add("IconFile=" + Path.GetFullPath(record.ExecutablePath));
            lines.Add("IconIndex=0");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", Encoding.Unicode);
    }

    /// <summary>
    /// After an update: a shortcut under the previous name is removed, and the current one is
    /// written unless the user had already deleted the previous shortcut.
    /// </summary>
    public void RefreshGameShortcut(InstalledGameRecord? previousRecord, InstalledGameRecord currentRecord)
    {
        if (previousRecord is not null)
        {
            var previousPath = GetShortcutPath(previousRecord);
            if (!File.Exists(previousPath) || !IsOwnShortcut(previousPath, previousRecord.GameId))
            {
                return;
            }

            if (!string.Equals(previousPath, GetShortcutPath(currentRecord), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(previousPath);
            }
        }

        EnsureGameShortcut(currentRecord);
    }

    public void RemoveGameShortcut(InstalledGameRecord record)
    {
        var path = GetShortcutPath(record);
        if (File.Exists(path) && IsOwnShortcut(path, record.GameId))
        {
            File.Delete(path);
        }
    }

    private static bool IsOwnShortcut(string path, int gameId)
    {
        var expected = "URL=" + ProtocolRegistrationService.BuildLaunchGameUrl(gameId);
        return File.ReadAllLines(path).Any(line => string.Equals(line.Trim(), expected, StringComparison.OrdinalIgnoreCase));
    }
}
