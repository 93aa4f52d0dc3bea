using Microsoft.Win32;

namespace TorraVan.Client.Services.Shell;

/// <summary>
/// Per-user autostart entries under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// </summary>
public sealed class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void EnsureEnabled(string entryName, string executablePath, string arguments)
    {
        var command = BuildCommand(executablePath, arguments);
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (!string.Equals(key.GetValue(entryName) as string, command, StringComparison.Ordinal))
        {
            key.SetValue(entryName, command, RegistryValueKind.String);
        }
    }

    public bool HasValidEntry(string entryName, string executablePath, string arguments)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        var value = (key?.GetValue(entryName) as string)?.Trim();
        return string.Equals(value, BuildCommand(executablePath, arguments), StringComparison.OrdinalIgnoreCase);
    }

    public void Disable(string entryName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
        key?.DeleteValue(entryName, false);
    }

    private static string BuildCommand(string executablePath, string arguments)
    {
        var command = $"\"{Path.GetFullPath(executablePath)}\"";
        return string.IsNullOrWhiteSpace(arguments) ? command : $"{command} {arguments.Trim()}";
    }
}
