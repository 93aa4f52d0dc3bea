namespace TorraVan.Client.Core.Storage;

/// <summary>
/// 当前用户的本地数据目录（LocalApplicationData/TorraVan），客户端与后台服务共用。
/// 每个目录在读取时创建，保证调用方可以直接写入。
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
    /// 由 StateFileGuardian 备份与修复的共享状态文件。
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
