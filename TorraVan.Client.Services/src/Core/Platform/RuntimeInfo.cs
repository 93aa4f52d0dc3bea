using System.Reflection;

namespace TorraVan.Client.Core.Platform;

/// <summary>
/// Runtime paths and API address. Both programs ship in one folder; BundledPath finds the other.
/// </summary>
public static class RuntimeInfo
{
    public const string ApiBaseUrlEnvironmentVariable = "TORRAVAN_API_BASE_URL";
    public const string DefaultApiBaseUrl = "https://games-platform.example/api/v1";

    /// <summary>
    /// Platform API base URL: TORRAVAN_API_BASE_URL when set, otherwise the default.
    /// </summary>
    public static string ApiBaseUrl
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(ApiBaseUrlEnvironmentVariable);
            return string.IsNullOrWhiteSpace(configured) ? DefaultApiBaseUrl : configured!.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// The program folder (the install folder both programs share).
    /// </summary>
    public static string ApplicationRoot { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Full path of the entry program (the exe, not the mono host, under Mono too).
    /// </summary>
    public static string ExecutablePath { get; } = ResolveExecutablePath();

    public static string BundledPath(string fileName) => Path.Combine(ApplicationRoot, fileName);

    private static string ResolveExecutablePath()
    {
        var location = Assembly.GetEntryAssembly()?.Location;
        return string.IsNullOrWhiteSpace(location)
            ? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty
            : Path.GetFullPath(location);
    }
}
