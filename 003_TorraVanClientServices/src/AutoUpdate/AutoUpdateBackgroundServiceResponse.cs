namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// 后台服务控制通道的应答；State 为后台更新服务当前状态（客户端收到的是 JsonElement）。
/// </summary>
public sealed class AutoUpdateBackgroundServiceResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public object? State { get; set; }
}

/// <summary>
/// 控制通道上的一条请求：命令加可选的 JSON 负载字符串。
/// </summary>
public sealed class AutoUpdateBackgroundServiceRequest
{
    public string Command { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
}

/// <summary>
/// 控制通道约定：每个连接一问一答，各占一行 UTF-8 JSON。
/// </summary>
public static class AutoUpdateBackgroundServiceProtocol
{
    public const string PipeName = "TorraVanGamePlatform.BackgroundService.Control";
    public const string Ping = "ping";
    public const string State = "state";
    public const string Refresh = "refresh";
    public const string Shutdown = "shutdown";
    public const string TrackGamePlaySession = "track_game_play_session";
}
