using Microsoft.Win32;
using TorraVan.Client.Core.Platform;

namespace TorraVan.Client.Services.Shell;

/// <summary>
/// Registers the per-user torravan: URL protocol (HKCU\Software\Classes\torravan) so that
/// torravan://launch-game/ID and torravan://game-detail/ID links open the client.
/// </summary>
public sealed class ProtocolRegistrationService
{
    public const string Scheme = "torravan";
    private const string ClassKeyPath = @"Software\Classes\" + Scheme;

    public static string BuildLaunchGameUrl(int gameId) => $"{Scheme}://launch-game/{gameId}";

    public static string BuildGameDetailUrl(int gameId) => $"{Scheme}://game-detail/{gameId}";

    /// <summary>
    /// Points the protocol at the given client executable (the running one by default). Values
    /// are rewritten only when they differ.
    /// </summary>
    public void EnsureRegistered(string? executablePath = null)
    {
        var exePath = Path.GetFullPath(executablePath ?? RuntimeInfo.ExecutablePath);
        var command = $"\"{exePath}\" \"%1\"";
        using var classKey = Registry.CurrentUser.CreateSubKey(ClassKeyPath);
        using var commandKey = classKey.CreateSubKey(@"shell\open\command");
        if (string.Equals(commandKey.GetValue(string.Empty) as string, command, StringComparison.OrdinalIgnoreCase)
            && classKey.GetValue("URL Protocol") is not null)
        {
            return;
        }

        classKey.SetValue(string.Empty, "URL:TorraVan Protocol");
        classKey.SetValue("URL Protocol", string.Empty);
        using (var iconKey = classKey.CreateSubKey("DefaultIcon"))
        {
            iconKey.SetValue(string.Empty, $"\"{exePath}\",0");
        }

        commandKey.SetValue(string.Empty, command);
    }
}
