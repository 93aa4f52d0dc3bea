namespace TorraVan.Client.Core.Storage;

/// <summary>
/// The current user's data folders (LocalApplicationData/TorraVan), shared by both programs.
/// Each folder is created when read, so callers can write to it directly.
/// </summary>
public static class AppPaths
{
    public static string DataRoot => Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TorraVan"));

    public static string LogsRoot => Ensure(Path.Combine(DataRoot, "logs"));

    public static string StateRoot => Ensure(Path.Combine(DataRoot, "state"));

    public static string StateBackupRoot => Ensure(Path.Combine(StateRoot, "backup"));

    public static string SettingsFilePath => Path.Combine(DataRoot, "settings.json");

    public static string PendingClientEventsFilePath => Path.Combine(StateRoot, "pending-client-events.json");

    public static string PendingCloudSaveTasksFilePath => Path.Combine(StateRoot, "pending-cloud-save-tasks.json");

    public static string AutoUpdateStateFilePath => Path.Combine(StateRoot, "auto-update-state.json");

    /// <summary>
    /// Shared state files that StateFileGuardian backs up and repairs.
    /// </summary>
    public static IReadOnlyList<string> GuardedStateFiles =>
    [
        SettingsFilePath,
        PendingClientEventsFilePath,
        PendingCloudSaveTasksFilePath,
        AutoUpdateStateFilePath,
    ];

    private static string Ensure(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
