namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// A control-pipe reply; State is the update service's current state (a JsonElement on the client).
/// </summary>
public sealed class AutoUpdateBackgroundServiceResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public object? State { get; set; }
}

/// <summary>
/// A control-pipe request: a command plus an optional JSON payload string.
/// </summary>
public sealed class AutoUpdateBackgroundServiceRequest
{
    public string Command { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
}

/// <summary>
/// Control-pipe protocol: one request and one reply per connection, each one line of UTF-8 JSON.
/// </summary>
public static class AutoUpdateBackgroundServiceProtocol
{
    public const string PipeName = "TorraVanGamePlatform.BackgroundService.Control";
    public const string Ping = "ping";
    public const string Refresh = "refresh";
    public const string Shutdown = "shutdown";
    public const string TrackGamePlaySession = "track_game_play_session";
}
