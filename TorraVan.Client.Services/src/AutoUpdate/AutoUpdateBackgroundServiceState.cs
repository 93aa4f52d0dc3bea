namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// State snapshot of the update service, returned with every control reply and saved to AppPaths.AutoUpdateStateFilePath.
/// </summary>
public sealed class AutoUpdateBackgroundServiceState
{
    public bool IsRunning { get; set; }
    public List<AutoUpdateGameState> Games { get; set; } = new();
}

/// <summary>
/// The release an installed game was last told about, so each release is told only once.
/// </summary>
public sealed class AutoUpdateGameState
{
    public int GameId { get; set; }
    public int? NotifiedReleaseId { get; set; }
}
