namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// 后台更新服务的状态快照，随每个控制通道应答返回，并持久化到 AppPaths.AutoUpdateStateFilePath。
/// </summary>
public sealed class AutoUpdateBackgroundServiceState
{
    public bool IsRunning { get; set; }
    public int ProcessId { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? LastHeartbeatAt { get; set; }
    public string Mode { get; set; } = string.Empty;
    public bool RefreshPending { get; set; }
    public DateTimeOffset? LastCheckStartedAt { get; set; }
    public DateTimeOffset? LastCheckCompletedAt { get; set; }
    public DateTimeOffset? NextCheckAt { get; set; }
    public string? LastError { get; set; }
    public List<AutoUpdateGameState> Games { get; set; } = new();
}

/// <summary>
/// 单个已安装游戏的更新状态：up_to_date、update_available、waiting_for_game_exit、installing、updated、failed。
/// </summary>
public sealed class AutoUpdateGameState
{
    public int GameId { get; set; }
    public string Title { get; set; } = string.Empty;
    public int InstalledReleaseId { get; set; }
    public int? LatestReleaseId { get; set; }
    public string? LatestVersion { get; set; }
    public string Status { get; set; } = string.Empty;
    public int Progress { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? NotifiedReleaseId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
