using System.Text.Json;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Storage;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.Processes;
using TorraVan.Client.Services.Transfers;

namespace TorraVan.Client.Services.AutoUpdate;

/// <summary>
/// Background auto-update: checks installed games for new releases per the user's AutoUpdateMode, then only
/// tells, or installs while the game is idle (else after it exits). The refresh command checks at once.
/// </summary>
public sealed class AutoUpdateCoordinator
{
    private const string ClientName = "windows-background-service";
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan WaitingForExitInterval = TimeSpan.FromMinutes(2);
    private readonly SettingsManager _settingsManager;
    private readonly ClientAuthSessionService _authSessionService;
    private readonly LibraryIndexService _libraryIndexService;
    private readonly GameInstallationService _installationService;
    private readonly GamePlaySessionTracker _playSessionTracker;
    private readonly Func<string, string, string, Task> _notificationDispatcher;
    private readonly Action<string, string, IReadOnlyDictionary<string, object?>?, Exception?> _logError;
    private readonly LockingProcessService _lockingProcessService = new();
    private readonly string _stateFilePath;
    private readonly SemaphoreSlim _refreshSignal = new(0, 1);
    private readonly object _sync = new();
    private readonly AutoUpdateBackgroundServiceState _state;
    private int? _busyGameId;

    public AutoUpdateCoordinator(
        SettingsManager settingsManager,
        ClientAuthSessionService authSessionService,
        LibraryIndexService libraryIndexService,
        GameInstallationService installationService,
        GamePlaySessionTracker playSessionTracker,
        Func<string, string, string, Task> notificationDispatcher,
        Action<string, string, IReadOnlyDictionary<string, object?>?, Exception?> logError)
    {
        _settingsManager = settingsManager;
        _authSessionService = authSessionService;
        _libraryIndexService = libraryIndexService;
        _installationService = installationService;
        _playSessionTracker = playSessionTracker;
        _notificationDispatcher = notificationDispatcher;
        _logError = logError;
        _stateFilePath = AppPaths.AutoUpdateStateFilePath;
        _state = StateFileStore.Read<AutoUpdateBackgroundServiceState>(_stateFilePath) ?? new AutoUpdateBackgroundServiceState();
    }

    /// <summary>
    /// A copy of the current state; never throws, callable from any control-pipe thread.
    /// </summary>
    public AutoUpdateBackgroundServiceState LoadState()
    {
        lock (_sync)
        {
            return JsonSerializer.Deserialize<AutoUpdateBackgroundServiceState>(JsonSerializer.Serialize(_state))!;
        }
    }

    /// <summary>
    /// Whether the game is being auto-updated, played, or has files in use (integrity repair skips it too).
    /// </summary>
    public bool IsGameBusy(InstalledGameRecord record)
    {
        lock (_sync)
        {
            if (_busyGameId == record.GameId || _playSessionTracker.IsGameRunning(record.GameId))
            {
                return true;
            }
        }

        try
        {
            return _lockingProcessService.FindLockingProcesses([record.ExecutablePath, record.InstallDir]).Count > 0;
        }
        catch (Exception)
        {
            // Where file locks cannot be queried, only the tracked play sessions count.
            return false;
        }
    }

    public void MarkRunning(bool running)
        => Mutate(state => state.IsRunning = running);

    /// <summary>
    /// Queues an immediate check without waiting for it.
    /// </summary>
    public void RequestRefresh()
    {
        lock (_refreshSignal)
        {
            if (_refreshSignal.CurrentCount == 0)
            {
                _refreshSignal.Release();
            }
        }
    }

    public async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        var nextDelay = FirstCheckDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _refreshSignal.WaitAsync(nextDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                nextDelay = await RunCheckAsync(cancellationToken).ConfigureAwait(false) ? WaitingForExitInterval : CheckInterval;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logError("background.auto_update.check_failed", "游戏更新检查失败。", null, exception);
                nextDelay = CheckInterval;
            }
        }
    }

    /// <summary>
    /// Runs one check; true means an update waits for its game to exit, so check again soon.
    /// </summary>
    private async Task<bool> RunCheckAsync(CancellationToken cancellationToken)
    {
        var settings = _settingsManager.Load();
        if (settings.AutoUpdateMode == AutoUpdateMode.Disabled || string.IsNullOrWhiteSpace(settings.GameLibraryPath))
        {
            return false;
        }

        var records = _libraryIndexService.LoadLibraryIndex(settings.GameLibraryPath);
        Mutate(state => state.Games.RemoveAll(game => !records.ContainsKey(game.GameId)));
        if (records.Count == 0)
        {
            return false;
        }

        using var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
        var session = await _authSessionService.RefreshSessionAsync(api, ClientName, cancellationToken).ConfigureAwait(false);
        if (!session.Success)
        {
            _logError("background.auto_update.session_unavailable", session.Invalidated ? "登录状态已失效，无法检查游戏更新。" : "未登录，暂不检查游戏更新。", null, null);
            return false;
        }

        var checks = await api.GetGameReleaseChecksAsync(
            records.Values.Select(record => new GameReleaseCheckRequestItem { GameId = record.GameId, InstalledReleaseId = record.ReleaseId }).ToList(),
            cancellationToken).ConfigureAwait(false);
        var waiting = false;
        foreach (var check in checks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!records.TryGetValue(check.GameId, out var record))
            {
                continue;
            }

            var hasUpdate = check.UpdateAvailable && check.LatestReleaseId is int latest && latest != record.ReleaseId;
            if (!hasUpdate)
            {
                continue;
            }

            if (settings.AutoUpdateMode == AutoUpdateMode.AutoCheckOnly)
            {
                if (LoadState().Games.FirstOrDefault(game => game.GameId == record.GameId)?.NotifiedReleaseId != check.LatestReleaseId)
                {
                    await NotifyAsync(settings, $"《{record.Title}》有新版本 {check.LatestVersion} 可以更新，请打开青柠游戏平台进行更新。").ConfigureAwait(false);
                    Mutate(state =>
                    {
                        state.Games.RemoveAll(game => game.GameId == record.GameId);
                        state.Games.Add(new AutoUpdateGameState { GameId = record.GameId, NotifiedReleaseId = check.LatestReleaseId });
                    });
                }

                continue;
            }

            if (IsGameBusy(record))
            {
                waiting = true;
                continue;
            }

            await InstallUpdateAsync(api, settings, record, cancellationToken).ConfigureAwait(false);
        }

        return waiting;
    }

    private async Task InstallUpdateAsync(ApiClient api, ClientSettings settings, InstalledGameRecord record, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _busyGameId = record.GameId;
        }

        try
        {
            var release = await api.GetReleaseInfoAsync(record.GameId, cancellationToken).ConfigureAwait(false);
            var game = new GameSummary { Id = record.GameId, Title = string.IsNullOrWhiteSpace(release.Title) ? record.Title : release.Title, CurrentReleaseId = release.ReleaseId };
            using var executionController = new TaskExecutionController();
            using var cancellationRegistration = cancellationToken.Register(executionController.Cancel);
            var result = await _installationService.UpdateGameAsync(
                api,
                settings.GameLibraryPath,
                game,
                release,
                record,
                null,
                (_, _) => false,
                executionController,
                executionController.CancellationToken).ConfigureAwait(false);
            await NotifyAsync(settings, $"《{result.Record.Title}》已自动更新到 {result.Record.Version}。").ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logError("background.auto_update.install_failed", "自动更新游戏失败。", new Dictionary<string, object?> { ["game_id"] = record.GameId, ["title"] = record.Title }, exception);
        }
        finally
        {
            lock (_sync)
            {
                _busyGameId = null;
            }
        }
    }

    /// <summary>
    /// Sent as integrity_repair_succeeded, the one notice type whose message both the client and
    /// the service (with the client closed) show as it is.
    /// </summary>
    private Task NotifyAsync(ClientSettings settings, string message)
        => settings.GameUpdateNotificationMode == NotificationMode.HiddenNotification
            ? Task.CompletedTask
            : _notificationDispatcher("integrity_repair_succeeded", message, settings.GameUpdateNotificationMode.ToString());

    private void Mutate(Action<AutoUpdateBackgroundServiceState> change)
    {
        lock (_sync)
        {
            change(_state);
            try
            {
                StateFileStore.Write(_stateFilePath, _state);
            }
            catch (IOException)
            {
                // If the state file cannot be written now, keep the state in memory until the next change.
            }
        }
    }
}
