using System.Collections.Concurrent;
using System.Diagnostics;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.CloudSaves;

namespace TorraVan.Client.Services.PlaySessions;

/// <summary>
/// A started, tracked play. A null SessionId: no server session, but the game runs.
/// </summary>
public sealed class TrackedGamePlaySession
{
    public int? SessionId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
}

/// <summary>
/// Launches a game and records its play session on the server (start, heartbeats, finish); if the
/// save changed on exit, hands a cloud-save upload task to the host (the client uploads it).
/// </summary>
public sealed class GamePlaySessionTracker
{
    private const string TrackingMode = "process";
    private readonly ClientLogService? _logService;
    private readonly CloudSaveService _cloudSaveService;
    private readonly TimeSpan _heartbeatInterval;
    private readonly Func<CloudSaveUploadTaskRequest, Task>? _cloudSaveUploadTaskHandler;
    private readonly ConcurrentDictionary<int, TrackedGamePlaySession> _activeSessions = new();

    public GamePlaySessionTracker(
        ClientLogService? logService = null,
        CloudSaveService? cloudSaveService = null,
        TimeSpan? heartbeatInterval = null,
        Func<CloudSaveUploadTaskRequest, Task>? cloudSaveUploadTaskHandler = null)
    {
        _logService = logService;
        _cloudSaveService = cloudSaveService ?? new CloudSaveService();
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromMinutes(1);
        _cloudSaveUploadTaskHandler = cloudSaveUploadTaskHandler;
    }

    public bool IsGameRunning(int gameId) => _activeSessions.ContainsKey(gameId);

    /// <summary>
    /// Launches and returns; tracking runs until exit. Owns api and disposes it when done.
    /// Null means the game did not start.
    /// </summary>
    public async Task<TrackedGamePlaySession?> LaunchAndTrackAsync(ApiClient api, InstalledGameRecord record, ClientLogService? logService, CancellationToken cancellationToken)
    {
        var log = logService ?? _logService;
        var executablePath = record.ExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            log?.Warning("play_session.launch.missing_executable", "游戏可执行文件不存在，无法启动。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["executable_path"] = executablePath,
            });
            api.Dispose();
            return null;
        }

        string? baselineHash = null;
        try
        {
            baselineHash = _cloudSaveService.GetLocalSaveContentHash(record);
        }
        catch (Exception exception)
        {
            log?.Warning("play_session.baseline_hash_failed", "启动前计算存档指纹失败。", new Dictionary<string, object?> { ["message"] = exception.Message });
        }

        Process process;
        try
        {
            process = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = Directory.Exists(record.InstallDir) ? record.InstallDir : Path.GetDirectoryName(executablePath) ?? string.Empty,
                UseShellExecute = false,
            }) ?? throw new InvalidOperationException("游戏进程没有启动。");
            process.EnableRaisingEvents = true;
        }
        catch (Exception exception)
        {
            log?.Error("play_session.launch_failed", "启动游戏失败。", new Dictionary<string, object?> { ["game_id"] = record.GameId }, exception);
            api.Dispose();
            return null;
        }

        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult(true);
        if (process.HasExited)
        {
            exited.TrySetResult(true);
        }

        var session = new TrackedGamePlaySession
        {
            StartedAt = DateTimeOffset.Now,
        };
        try
        {
            var started = await api.StartGamePlaySessionAsync(
                record.GameId,
                record.ReleaseId > 0 ? record.ReleaseId : null,
                Path.GetFileName(executablePath),
                process.Id,
                TrackingMode,
                session.StartedAt.ToString("O"),
                cancellationToken).ConfigureAwait(false);
            session.SessionId = started.Id;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            log?.Warning("play_session.start_failed", "游玩会话未能在服务端建立，游戏仍会继续运行。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["message"] = exception.Message,
            });
        }

        _activeSessions[record.GameId] = session;
        log?.Info("play_session.started", "游戏已启动并开始跟踪游玩会话。", new Dictionary<string, object?>
        {
            ["game_id"] = record.GameId,
            ["process_id"] = process.Id,
            ["session_id"] = session.SessionId,
        });
        _ = Task.Run(() => TrackUntilExitAsync(api, record, process, exited.Task, session, baselineHash, log, cancellationToken));
        return session;
    }

    private async Task TrackUntilExitAsync(
        ApiClient api,
        InstalledGameRecord record,
        Process process,
        Task exited,
        TrackedGamePlaySession session,
        string? baselineHash,
        ClientLogService? log,
        CancellationToken cancellationToken)
    {
        using (api)
        using (process)
        {
            try
            {
                while (!exited.IsCompleted)
                {
                    var delay = Task.Delay(_heartbeatInterval, cancellationToken);
                    if (await Task.WhenAny(exited, delay).ConfigureAwait(false) == exited)
                    {
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (session.SessionId is int heartbeatId)
                    {
                        await TryAsync(() => api.HeartbeatGamePlaySessionAsync(heartbeatId, DateTimeOffset.Now.ToString("O"), cancellationToken), "play_session.heartbeat_failed", log).ConfigureAwait(false);
                    }
                }

                int? exitCode = process.HasExited ? process.ExitCode : null;
                if (session.SessionId is int sessionId)
                {
                    await TryAsync(() => api.FinishGamePlaySessionAsync(sessionId, DateTimeOffset.Now.ToString("O"), "process_exited", exitCode, cancellationToken), "play_session.finish_failed", log).ConfigureAwait(false);
                }

                log?.Info("play_session.finished", "游戏已退出，游玩会话结束。", new Dictionary<string, object?>
                {
                    ["game_id"] = record.GameId,
                    ["session_id"] = session.SessionId,
                    ["exit_code"] = exitCode,
                });
                await QueueCloudSaveUploadIfChangedAsync(record, session, baselineHash, log).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Service stopping: the game runs on; the server times the session out.
            }
            catch (Exception exception)
            {
                log?.Error("play_session.tracking_failed", "跟踪游玩会话时出错。", new Dictionary<string, object?> { ["game_id"] = record.GameId }, exception);
            }
            finally
            {
                _activeSessions.TryRemove(record.GameId, out _);
            }
        }
    }

    private async Task QueueCloudSaveUploadIfChangedAsync(InstalledGameRecord record, TrackedGamePlaySession session, string? baselineHash, ClientLogService? log)
    {
        if (_cloudSaveUploadTaskHandler is null || string.IsNullOrWhiteSpace(record.SavePath))
        {
            return;
        }

        var currentHash = _cloudSaveService.GetLocalSaveContentHash(record);
        if (string.IsNullOrWhiteSpace(currentHash) || string.Equals(currentHash, baselineHash ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            log?.Info("play_session.cloud_save.unchanged", "游戏存档没有变化，无需上传云存档。", new Dictionary<string, object?> { ["game_id"] = record.GameId });
            return;
        }

        await _cloudSaveUploadTaskHandler(new CloudSaveUploadTaskRequest
        {
            TaskId = Guid.NewGuid().ToString("N"),
            Record = record,
            BaselineSaveContentHash = baselineHash,
            PlaySessionId = session.SessionId,
            CreatedAt = DateTimeOffset.Now.ToString("O"),
        }).ConfigureAwait(false);
    }

    private static async Task TryAsync(Func<Task> call, string failureEvent, ClientLogService? log)
    {
        try
        {
            await call().ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            log?.Warning(failureEvent, "游玩会话同步到服务端失败。", new Dictionary<string, object?> { ["message"] = exception.Message });
        }
    }
}
