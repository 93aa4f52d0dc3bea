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
/// 后台自动更新：按用户的 AutoUpdateMode 定期检查已安装游戏的新版本，仅提醒或在游戏未运行时自动安装
/// （游戏运行中则等待退出后再装）。检查可以由客户端通过 refresh 命令立即触发。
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
        Func<string, string, string, Task> notificationDispatcher)
    {
        _settingsManager = settingsManager;
        _authSessionService = authSessionService;
        _libraryIndexService = libraryIndexService;
        _installationService = installationService;
        _playSessionTracker = playSessionTracker;
        _notificationDispatcher = notificationDispatcher;
        _stateFilePath = AppPaths.AutoUpdateStateFilePath;
        _state = StateFileStore.Read<AutoUpdateBackgroundServiceState>(_stateFilePath) ?? new AutoUpdateBackgroundServiceState();
    }

    /// <summary>
    /// 当前状态的副本；不会抛出，可以在控制通道的任何线程上调用。
    /// </summary>
    public AutoUpdateBackgroundServiceState LoadState()
    {
        lock (_sync)
        {
            return JsonSerializer.Deserialize<AutoUpdateBackgroundServiceState>(JsonSerializer.Serialize(_state))!;
        }
    }

    /// <summary>
    /// 正在被自动更新安装的游戏（完整性修复会跳过它）。
    /// </summary>
    public bool IsUpdatingGame(int gameId)
    {
        lock (_sync)
        {
            return _busyGameId == gameId;
        }
    }

    public void MarkRunning(bool running)
        => Mutate(state =>
        {
            state.IsRunning = running;
            state.ProcessId = running ? System.Diagnostics.Process.GetCurrentProcess().Id : 0;
            state.StartedAt = running ? DateTimeOffset.Now : state.StartedAt;
            state.LastHeartbeatAt = DateTimeOffset.Now;
            state.NextCheckAt = running ? state.NextCheckAt : null;
        });

    /// <summary>
    /// 排入一次立即检查，不等待检查完成。
    /// </summary>
    public void RequestRefresh()
    {
        Mutate(state => state.RefreshPending = true);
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
            Mutate(state => state.NextCheckAt = DateTimeOffset.Now + nextDelay);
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
                Mutate(state => state.LastError = exception.Message);
                nextDelay = CheckInterval;
            }
            finally
            {
                Mutate(state =>
                {
                    state.RefreshPending = false;
                    state.LastCheckCompletedAt = DateTimeOffset.Now;
                    state.LastHeartbeatAt = DateTimeOffset.Now;
                });
            }
        }
    }

    /// <summary>
    /// 执行一轮检查；返回 true 表示有更新在等待游戏退出，需要尽快再查一次。
    /// </summary>
    private async Task<bool> RunCheckAsync(CancellationToken cancellationToken)
    {
        var settings = _settingsManager.Load();
        Mutate(state =>
        {
            state.LastCheckStartedAt = DateTimeOffset.Now;
            state.Mode = settings.AutoUpdateMode switch
            {
                AutoUpdateMode.Disabled => "Disabled",
                AutoUpdateMode.AutoCheckOnly => "AutoCheckOnly",
                AutoUpdateMode.AutoDownloadAndInstall => "AutoDownloadAndInstall",
                _ => settings.AutoUpdateMode.ToString(),
            };
            state.LastError = null;
        });
        if (settings.AutoUpdateMode == AutoUpdateMode.Disabled || string.IsNullOrWhiteSpace(settings.GameLibraryPath))
        {
            return false;
        }

        var records = _libraryIndexService.LoadLibraryIndex(settings.GameLibraryPath);
        if (records.Count == 0)
        {
            Mutate(state => state.Games.Clear());
            return false;
        }

        using var api = new ApiClient(RuntimeInfo.ApiBaseUrl);
        var session = await _authSessionService.RefreshSessionAsync(api, ClientName, cancellationToken).ConfigureAwait(false);
        if (!session.Success)
        {
            Mutate(state => state.LastError = session.Invalidated ? "登录状态已失效，无法检查游戏更新。" : "未登录，暂不检查游戏更新。");
            return false;
        }

        var checks = await api.GetGameReleaseChecksAsync(
            records.Values.Select(record => new GameReleaseCheckRequestItem { GameId = record.GameId, InstalledReleaseId = record.ReleaseId }).ToList(),
            cancellationToken).ConfigureAwait(false);
        Mutate(state => state.Games.RemoveAll(game => !records.ContainsKey(game.GameId)));
        var waiting = false;
        foreach (var check in checks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!records.TryGetValue(check.GameId, out var record))
            {
                continue;
            }

            var hasUpdate = check.UpdateAvailable && check.LatestReleaseId is int latest && latest != record.ReleaseId;
            var notifiedReleaseId = UpdateGame(record, check, hasUpdate ? "update_available" : "up_to_date", hasUpdate ? "有可用更新。" : "已是最新版本。");
            if (!hasUpdate)
            {
                continue;
            }

            if (settings.AutoUpdateMode == AutoUpdateMode.AutoCheckOnly)
            {
                if (notifiedReleaseId != check.LatestReleaseId)
                {
                    await NotifyAsync(settings, $"《{record.Title}》有新版本 {check.LatestVersion} 可以更新，请打开青柠游戏平台进行更新。").ConfigureAwait(false);
                    Mutate(state => FindGame(state, record.GameId)!.NotifiedReleaseId = check.LatestReleaseId);
                }

                continue;
            }

            if (IsGameRunning(record))
            {
                UpdateGame(record, check, "waiting_for_game_exit", "游戏正在运行，退出后自动安装更新。");
                waiting = true;
                continue;
            }

            await InstallUpdateAsync(api, settings, record, check, cancellationToken).ConfigureAwait(false);
        }

        return waiting;
    }

    private async Task InstallUpdateAsync(ApiClient api, ClientSettings settings, InstalledGameRecord record, GameReleaseCheckResult check, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _busyGameId = record.GameId;
        }

        try
        {
            UpdateGame(record, check, "installing", "正在下载并安装更新…");
            var release = await api.GetReleaseInfoAsync(record.GameId, cancellationToken).ConfigureAwait(false);
            var game = new GameSummary { Id = record.GameId, Title = string.IsNullOrWhiteSpace(release.Title) ? record.Title : release.Title, CurrentReleaseId = release.ReleaseId };
            using var executionController = new TaskExecutionController();
            using var linked = cancellationToken.Register(executionController.Cancel);
            var lastPercent = -1;
            var result = await _installationService.UpdateGameAsync(
                api,
                settings.GameLibraryPath,
                game,
                release,
                record,
                (_, percent, detail) =>
                {
                    if (Interlocked.Exchange(ref lastPercent, percent) == percent)
                    {
                        return;
                    }

                    Mutate(state =>
                    {
                        var entry = FindGame(state, record.GameId);
                        if (entry is not null)
                        {
                            entry.Progress = percent;
                            entry.Message = detail;
                        }
                    });
                },
                (_, _) => false,
                executionController,
                executionController.CancellationToken).ConfigureAwait(false);
            UpdateGame(result.Record, check, "updated", $"已更新到 {result.Record.Version}。");
            await SyncLibraryIndexAsync(api, settings.GameLibraryPath, cancellationToken).ConfigureAwait(false);
            await NotifyAsync(settings, $"《{result.Record.Title}》已自动更新到 {result.Record.Version}。").ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            UpdateGame(record, check, "failed", exception is ApiException apiException ? ApiClient.ExtractErrorMessage(apiException) : exception.Message);
        }
        finally
        {
            lock (_sync)
            {
                _busyGameId = null;
            }
        }
    }

    private async Task SyncLibraryIndexAsync(ApiClient api, string libraryPath, CancellationToken cancellationToken)
    {
        var entries = _libraryIndexService.LoadLibraryIndex(libraryPath).Values
            .OrderBy(item => item.GameId)
            .Select(item => new UserGameLibraryEntrySyncItem
            {
                GameId = item.GameId,
                InstalledReleaseId = item.ReleaseId,
                InstalledVersion = item.Version,
                Title = item.Title,
                EntryExecutable = item.EntryExecutable,
                InstallDir = item.InstallDir,
                ExecutablePath = item.ExecutablePath,
                SavePath = item.SavePath,
                PackageSha256 = item.PackageSha256,
                InstalledAt = item.InstalledAt,
            })
            .ToList();
        await api.ReplaceMyLibraryIndexAsync(entries, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sent as integrity_repair_succeeded, the one notice type whose message both the client and
    /// the service (with the client closed) show as it is.
    /// </summary>
    private Task NotifyAsync(ClientSettings settings, string message)
        => settings.GameUpdateNotificationMode == NotificationMode.HiddenNotification
            ? Task.CompletedTask
            : _notificationDispatcher("integrity_repair_succeeded", message, settings.GameUpdateNotificationMode.ToString());

    private bool IsGameRunning(InstalledGameRecord record)
    {
        if (_playSessionTracker.IsGameRunning(record.GameId))
        {
            return true;
        }

        try
        {
            return _lockingProcessService.FindLockingProcesses([record.ExecutablePath, record.InstallDir]).Count > 0;
        }
        catch (Exception)
        {
            // 当前系统无法查询文件占用时，只依据本服务跟踪的游玩会话判断。
            return false;
        }
    }

    private int? UpdateGame(InstalledGameRecord record, GameReleaseCheckResult check, string status, string message)
    {
        int? notified = null;
        Mutate(state =>
        {
            var entry = FindGame(state, record.GameId);
            if (entry is null)
            {
                entry = new AutoUpdateGameState { GameId = record.GameId };
                state.Games.Add(entry);
            }

            entry.Title = record.Title;
            entry.InstalledReleaseId = record.ReleaseId;
            entry.LatestReleaseId = check.LatestReleaseId;
            entry.LatestVersion = check.LatestVersion;
            entry.Status = status;
            entry.Message = message;
            entry.Progress = status == "updated" ? 100 : 0;
            entry.UpdatedAt = DateTimeOffset.Now;
            notified = entry.NotifiedReleaseId;
        });
        return notified;
    }

    private static AutoUpdateGameState? FindGame(AutoUpdateBackgroundServiceState state, int gameId)
        => state.Games.FirstOrDefault(game => game.GameId == gameId);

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
                // 状态文件暂时写不进去时保留内存中的状态，下次变化时再写。
            }
        }
    }
}
