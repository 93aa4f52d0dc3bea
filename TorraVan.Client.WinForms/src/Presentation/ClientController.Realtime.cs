/*
 * Routes requests and realtime events from outside the client into UI actions, and works through
 * two persisted queues: pending realtime events and pending cloud save uploads. External launch
 * and detail requests store the game id in a pending field, then act at once if a user is signed
 * in, or else bring up the login form. The realtime bridge runs on a background task and hands
 * each envelope to HandleRealtimeEnvelopeAsync. That method turns the payload into a typed event
 * and passes the handler through InvokeOnUiAsync. Cloud save tasks are drained one run at a time
 * under a semaphore, and a task leaves the store only when its execution reports it finished. The
 * file also maintains the game library folder and index and syncs that index to the server.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.Realtime;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Application;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Tasks;
using System.Text.Json;

namespace TorraVan.Client.WinForms.Presentation;

public sealed partial class ClientController
{
    /// <summary>
    /// Records gameId as the pending launch before branching, so every branch leaves it stored.
    /// TryLaunchPendingGameAsync is called here only when a user is already signed in. Otherwise a
    /// login form is created, or the existing one is shown and brought to the front.
    /// </summary>
    internal async Task HandleExternalLaunchGameAsync(int gameId)
    {
        _pendingLaunchGameId = gameId;

        if (_currentUser is not null)
        {
            await TryLaunchPendingGameAsync().ConfigureAwait(true);
            return;
        }

        if (_loginForm is null || _loginForm.IsDisposed)
        {
            ShowLoginForm();
            return;
        }

        _applicationContext.ShowForm(_loginForm);
        _loginForm.BringToFront();
        _loginForm.Activate();
    }

    /// <summary>
    /// Same flow as the launch request, but for a detail page. The silent flag is cleared so the
    /// detail open is treated as non-silent. With a signed-in user, the main form is created if it
    /// is missing or disposed, or restored from the tray, before TryOpenPendingGameDetailAsync
    /// runs.
    /// </summary>
    internal async Task HandleExternalOpenGameDetailAsync(int gameId)
    {
        _pendingOpenGameDetailId = gameId;
        _pendingOpenGameDetailSilent = false;

        if (_currentUser is not null)
        {
            if (_mainForm is null || _mainForm.IsDisposed)
            {
                ShowMainForm(_currentUser);
            }
            else
            {
                _applicationContext.RestoreMainFormFromTray();
            }

            await TryOpenPendingGameDetailAsync().ConfigureAwait(true);
            return;
        }

        if (_loginForm is null || _loginForm.IsDisposed)
        {
            ShowLoginForm();
            return;
        }

        _applicationContext.ShowForm(_loginForm);
        _loginForm.BringToFront();
        _loginForm.Activate();
    }

    private void HandleLoginFormClosed(object? sender, FormClosedEventArgs eventArgs)
    {
        // The field is cleared only when the closing form is the current one. A different form
        // that closes later then cannot null out a newer login form.
        if (sender == _loginForm)
        {
            _loginForm = null;
        }

        // With no signed-in user and no main form, nothing else keeps the application open, so
        // closing login exits it.
        if (_currentUser is null && _mainForm is null)
        {
            _applicationContext.ExitApplication();
        }
    }

    /// <summary>
    /// Replays events saved in the local store, in the order Load returns them, through the same
    /// handler used for live events.
    /// </summary>
    private async Task ConsumePendingClientRealtimeEventsAsync()
    {
        List<RealtimeEnvelope> pendingEvents = _pendingClientEventStore.Load();
        _logService.Info("realtime.pending_client.consume_begin", "客户端开始处理本地待处理实时事件。", new Dictionary<string, object?> { ["count"] = pendingEvents.Count });
        foreach (RealtimeEnvelope pendingEvent in pendingEvents)
        {
            try
            {
                await HandleRealtimeEnvelopeAsync(pendingEvent).ConfigureAwait(true);
                // An event whose MessageId is blank is handled but never removed, so it stays in
                // the store after a successful run.
                if (!string.IsNullOrWhiteSpace(pendingEvent.MessageId))
                {
                    _pendingClientEventStore.Remove(pendingEvent.MessageId);
                    _logService.Info("realtime.pending_client.removed", "客户端已移除本地待处理实时事件。", new Dictionary<string, object?>
                    {
                        ["message_id"] = pendingEvent.MessageId,
                        ["type"] = pendingEvent.Type
                    });
                }
            }
            catch (Exception exception)
            {
                _logService.Warning("realtime.pending_client.consume_failed", "客户端处理本地待处理实时事件失败。", new Dictionary<string, object?>
                {
                    ["message_id"] = pendingEvent.MessageId,
                    ["type"] = pendingEvent.Type,
                    ["message"] = exception.Message
                });
                // Stops at the first failure. The failed event and every event after it stay in
                // the store untouched, which keeps their relative order for the next consume.
                break;
            }
        }
    }

    /// <summary>
    /// Ensures a game library folder exists and reloads the index from it. If no path is
    /// configured, the user picks one. Cancelling the dialog or picking nothing throws
    /// InvalidOperationException, so callers must handle a missing library.
    /// </summary>
    private void EnsureLibraryDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_settings.GameLibraryPath))
        {
            GameLibraryService.EnsureLibraryPath(_settings.GameLibraryPath);
            ReloadLibraryIndex();
            return;
        }

        using FolderBrowserDialog dialog = new() { Description = "请选择游戏库目录", ShowNewFolderButton = true };
        if (dialog.ShowDialog() != DialogResult.OK
            || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            throw new InvalidOperationException("未选择游戏库目录。");
        }

        // Stores the path returned by EnsureLibraryPath rather than the raw dialog selection, then
        // saves settings before reloading the index.
        _settings.GameLibraryPath = GameLibraryService.EnsureLibraryPath(dialog.SelectedPath);
        _settingsManager.Save(_settings);
        ReloadLibraryIndex();
    }

    public void RequestExitFromTray()
    {
        // Fire-and-forget: the exit runs without being awaited. With bypassActionCheck false,
        // HandleExitAsync gets to apply its action check.
        _ = HandleExitAsync(bypassActionCheck: false);
    }

    /// <summary>
    /// Starts the bridge only when no live token source exists. A source that is null or already
    /// cancelled means the bridge is treated as stopped, so it is cancelled, disposed and replaced.
    /// </summary>
    private void EnsureRealtimeBridgeStarted()
    {
        if (_realtimeBridgeCancellationSource is not null && !_realtimeBridgeCancellationSource.IsCancellationRequested)
        {
            return;
        }

        _realtimeBridgeCancellationSource?.Cancel();
        _realtimeBridgeCancellationSource?.Dispose();
        _realtimeBridgeCancellationSource = new CancellationTokenSource();

        var cancellationToken = _realtimeBridgeCancellationSource.Token;
        // The bridge runs on a thread-pool task and calls HandleRealtimeEnvelopeAsync from there.
        // That is why the handler routes UI work through InvokeOnUiAsync.
        _ = Task.Run(() => _localRealtimeBridgeClient.RunAsync(HandleRealtimeEnvelopeAsync, cancellationToken), cancellationToken);
    }

    private Task UpdateRealtimeClientStateAsync(string state)
    {
        // Uses the bridge's current token when one exists, and CancellationToken.None before the
        // bridge has ever started.
        return _localRealtimeBridgeClient.SendStatusAsync(state, _realtimeBridgeCancellationSource?.Token ?? CancellationToken.None);
    }

    private async Task HandleRealtimeEnvelopeAsync(RealtimeEnvelope envelope)
    {
        _logService.Info("realtime.event.received", "客户端收到实时事件。", new Dictionary<string, object?>
        {
            ["message_id"] = envelope.MessageId,
            ["type"] = envelope.Type
        });

        // The type is trimmed and lowercased, so " Ping " matches "ping". A null type becomes
        // empty, matches no case and is ignored, as is any unknown type.
        switch ((envelope.Type ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "game_release_published":
            {
                // The payload is serialized and deserialized again to turn whatever object the
                // envelope holds into the typed event. A null result drops the event silently. The
                // same round-trip and null check repeat in each typed case below.
                GameReleasePublishedEvent? gameEvent = JsonSerializer.Deserialize<GameReleasePublishedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (gameEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() => HandleGameReleasePublishedAsync(gameEvent)).ConfigureAwait(false);
                return;
            }
            case "platform_client_release_published":
            {
                PlatformClientReleasePublishedEvent? platformEvent = JsonSerializer.Deserialize<PlatformClientReleasePublishedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (platformEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() => HandlePlatformClientReleasePublishedAsync(platformEvent)).ConfigureAwait(false);
                return;
            }
            case "upload_permission_reviewed":
            {
                UploadPermissionReviewedEvent? permissionEvent = JsonSerializer.Deserialize<UploadPermissionReviewedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (permissionEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() => HandleUploadPermissionReviewedAsync(permissionEvent)).ConfigureAwait(false);
                return;
            }
            case "submission_reviewed":
            {
                SubmissionReviewedEvent? submissionEvent = JsonSerializer.Deserialize<SubmissionReviewedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (submissionEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() => HandleSubmissionReviewedAsync(submissionEvent)).ConfigureAwait(false);
                return;
            }
            case "followed_developer_game_published":
            {
                FollowedDeveloperGamePublishedEvent? followedDeveloperEvent = JsonSerializer.Deserialize<FollowedDeveloperGamePublishedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (followedDeveloperEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() => HandleFollowedDeveloperGamePublishedAsync(followedDeveloperEvent)).ConfigureAwait(false);
                return;
            }
            case "upload_task_updated":
            {
                UploadTaskUpdatedEvent? uploadTaskEvent = JsonSerializer.Deserialize<UploadTaskUpdatedEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (uploadTaskEvent is null)
                {
                    return;
                }

                // Synchronous handlers are wrapped in a lambda that returns Task.CompletedTask so
                // they fit InvokeOnUiAsync's Task-returning delegate.
                await InvokeOnUiAsync(() =>
                {
                    HandleUploadTaskUpdated(uploadTaskEvent);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                return;
            }
            case "integrity_repair_succeeded":
            {
                // Three notification types share ClientNotificationEvent and differ only in the
                // handler they reach.
                ClientNotificationEvent? notificationEvent = JsonSerializer.Deserialize<ClientNotificationEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (notificationEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() =>
                {
                    HandleIntegrityRepairSucceeded(notificationEvent);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                return;
            }
            case "cloud_save_upload_succeeded":
            {
                ClientNotificationEvent? cloudSaveSuccessEvent = JsonSerializer.Deserialize<ClientNotificationEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (cloudSaveSuccessEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() =>
                {
                    HandleCloudSaveUploadSucceeded(cloudSaveSuccessEvent);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                return;
            }
            case "cloud_save_transfer_failed":
            {
                ClientNotificationEvent? cloudSaveFailureEvent = JsonSerializer.Deserialize<ClientNotificationEvent>(JsonSerializer.Serialize(envelope.Payload));
                if (cloudSaveFailureEvent is null)
                {
                    return;
                }

                await InvokeOnUiAsync(() =>
                {
                    HandleCloudSaveTransferFailed(cloudSaveFailureEvent);
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
                return;
            }
            // Has no payload to parse. It only triggers a drain of the persisted cloud save queue
            // on the UI side.
            case "cloud_save_upload_requested":
                await InvokeOnUiAsync(async () =>
                {
                    await ConsumePendingCloudSaveTasksAsync().ConfigureAwait(true);
                }).ConfigureAwait(false);
                return;
            // Keep-alive messages are accepted with no action and no extra logging beyond the
            // received entry above.
            case "ping":
                return;
        }
    }

    private void HandleIntegrityRepairSucceeded(ClientNotificationEvent notificationEvent)
    {
        // A blank title or message falls back to a fixed default. This integrity notice always
        // goes to the tray with an Info icon and is logged first.
        string title = string.IsNullOrWhiteSpace(notificationEvent.Title) ? "zenrobex" : notificationEvent.Title;
        string message = string.IsNullOrWhiteSpace(notificationEvent.Message)
            ? "我们刚刚检测到您游戏库中的游戏被篡改，我们已自动修复。"
            : notificationEvent.Message;

        _logService.Info("notification.integrity_repair.show", "客户端准备显示游戏完整性自动修复通知。", new Dictionary<string, object?>
        {
            ["title"] = title,
            ["message"] = message
        });

        _applicationContext.ShowTrayNotification(title, message, ToolTipIcon.Info);
    }

    private void HandleCloudSaveUploadSucceeded(ClientNotificationEvent notificationEvent)
    {
        string title = string.IsNullOrWhiteSpace(notificationEvent.Title) ? "zenrobex" : notificationEvent.Title;
        string message = string.IsNullOrWhiteSpace(notificationEvent.Message)
            ? "云存档已上传成功。"
            : notificationEvent.Message;

        // Unlike the failure and integrity notices, success goes through NotifyUser, so the user's
        // notification mode setting decides how, or whether, it is shown.
        NotifyUser(_settings.CloudSaveUploadSuccessNotificationMode, title, message);
    }

    private void HandleCloudSaveTransferFailed(ClientNotificationEvent notificationEvent)
    {
        string title = string.IsNullOrWhiteSpace(notificationEvent.Title) ? "zenrobex" : notificationEvent.Title;
        string message = string.IsNullOrWhiteSpace(notificationEvent.Message)
            ? "云存档传输失败。"
            : notificationEvent.Message;

        // Failures skip the notification mode setting and always show a tray balloon with an Error
        // icon.
        _applicationContext.ShowTrayNotification(title, message, ToolTipIcon.Error);
    }

    private async Task ConsumePendingCloudSaveTasksAsync()
    {
        // WaitAsync(0) only tries to take the lock. If another drain is running, this request
        // returns at once and is dropped rather than queued.
        if (!await _cloudSaveTaskRunLock.WaitAsync(0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            List<CloudSaveUploadTaskRequest> pendingTasks = _pendingCloudSaveTaskStore.Load();
            _logService.Info("cloud_save.pending.consume_begin", "客户端开始处理待上传云存档任务。", new Dictionary<string, object?> { ["count"] = pendingTasks.Count });
            foreach (CloudSaveUploadTaskRequest task in pendingTasks)
            {
                // A task is removed only when execution returns true. A false result leaves it in
                // the store to be retried by a later drain.
                if (await ExecutePendingCloudSaveTaskAsync(task).ConfigureAwait(true))
                {
                    _pendingCloudSaveTaskStore.Remove(task.TaskId);
                    _logService.Info("cloud_save.pending.removed", "客户端已移除已完成的云存档任务。", new Dictionary<string, object?>
                    {
                        ["task_id"] = task.TaskId,
                        ["game_id"] = task.Record?.GameId
                    });
                }
            }
        }
        finally
        {
            // Released in finally, so an exception from Load or execution cannot leave the lock
            // held and block every later drain.
            _cloudSaveTaskRunLock.Release();
        }
    }

    /// <summary>
    /// Returns true when the task needs no retry: cloud saves disabled, invalid task, nothing to
    /// upload, uploaded, or cancelled. Returns false only when the upload throws something other
    /// than cancellation.
    /// </summary>
    private async Task<bool> ExecutePendingCloudSaveTaskAsync(CloudSaveUploadTaskRequest task)
    {
        if (!_settings.CloudSaveEnabled)
        {
            _pendingCloudSaveTaskStore.Remove(task.TaskId);
            _logService.Info("cloud_save.pending.skipped_disabled", "云存档已关闭，客户端跳过待上传云存档任务。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record?.GameId
            });
            return true;
        }

        // A task with no record or a non-positive GameId cannot be uploaded, so it is reported
        // done and dropped from the store. This check also lets the code below dereference
        // task.Record.
        if (task.Record is null || task.Record.GameId <= 0)
        {
            _logService.Warning("cloud_save.pending.invalid_task", "客户端检测到无效的待上传云存档任务。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId
            });
            return true;
        }

        // The progress session needs the main form as its owner, so without one the upload runs
        // silently even if the settings ask for a visible one.
        if (_settings.CloudSaveUploadDisplayMode == TransferDisplayMode.Silent || _mainForm is null)
        {
            return await ExecuteCloudSaveUploadSilentlyAsync(task).ConfigureAwait(true);
        }

        using var executionController = new TaskExecutionController();
        // ResourceKey ties the session to one game; for GameId 42 it is "cloud-save:42". Both
        // usings dispose the session and controller when the method returns, on every path.
        using var progressSession = _taskProgressManager.CreateSession(_mainForm, new TaskProgressOptions
        {
            Title = "上传云存档",
            InitialMessage = "正在上传云存档",
            InitialStatus = "正在上传 " + task.Record.Title + " 的云存档",
            Kind = TaskProgressKind.Upload,
            ResourceKey = $"cloud-save:{task.Record.GameId}",
            ExecutionController = executionController,
            ConfirmCancel = () => MessageBox.Show("确定取消当前云存档上传任务吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
        });

        try
        {
            CloudSaveUploadResult transferResult = await _cloudSaveService.UploadAfterPlayAsync(
                _apiClient,
                task.Record,
                task.BaselineSaveContentHash,
                _logService,
                async (percent, detail) =>
                {
                    // For percent 30 and a blank detail, the status ends in "30%". With a detail,
                    // the detail text is appended after the percent.
                    string nextStatus = string.IsNullOrWhiteSpace(detail)
                        ? $"正在上传《{task.Record.Title}》的云存档 {percent}%"
                        : $"正在上传《{task.Record.Title}》的云存档 {percent}% {detail}";
                    progressSession.Update("正在上传云存档", percent, detail, nextStatus);
                    // Only makes the lambda async so it matches the callback type; no real waiting
                    // happens.
                    await Task.CompletedTask;
                },
                executionController,
                executionController.CancellationToken).ConfigureAwait(true);

            // Uploaded false means the save content did not change since the baseline hash. The
            // task still counts as done.
            if (!transferResult.Uploaded)
            {
                _logService.Info("cloud_save.pending.noop", "待上传云存档任务执行完成，但本地存档无变化，无需上传。", new Dictionary<string, object?>
                {
                    ["task_id"] = task.TaskId,
                    ["game_id"] = task.Record.GameId
                });
                progressSession.Complete("云存档无需上传。");
                return true;
            }

            _logService.Info("cloud_save.pending.uploaded", "客户端已完成待上传云存档任务。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record.GameId,
                ["release_id"] = task.Record.ReleaseId
            });
            progressSession.Complete("云存档上传完成。", "《" + task.Record.Title + "》的云存档已上传完成。");
            NotifyUser(_settings.CloudSaveUploadSuccessNotificationMode, "zenrobex", "《" + task.Record.Title + "》的云存档已上传成功。");
            return true;
        }
        catch (OperationCanceledException)
        {
            _logService.Warning("cloud_save.pending.canceled", "客户端取消了待上传云存档任务。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record.GameId
            });
            progressSession.Fail("云存档上传已取消。");
            _applicationContext.ShowTrayNotification("zenrobex", "《" + task.Record.Title + "》的云存档上传已取消。", ToolTipIcon.Error);
            return true;
        }
        catch (Exception exception)
        {
            _logService.Warning("cloud_save.pending.failed", "客户端执行待上传云存档任务失败。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record.GameId,
                ["message"] = exception.Message
            });
            progressSession.Fail("云存档上传失败：" + exception.Message);
            _applicationContext.ShowTrayNotification("zenrobex", "《" + task.Record.Title + "》的云存档上传失败：" + exception.Message, ToolTipIcon.Error);
            // False keeps the task in the store. The next cloud_save_upload_requested event or
            // drain will try it again.
            return false;
        }
    }

    /// <summary>
    /// Runs the upload with no progress callback or execution controller, so there is no UI and no
    /// way for the user to cancel. The caller has already ensured Record is non-null with a
    /// positive GameId.
    /// </summary>
    private async Task<bool> ExecuteCloudSaveUploadSilentlyAsync(CloudSaveUploadTaskRequest task)
    {
        try
        {
            CloudSaveUploadResult transferResult = await _cloudSaveService.UploadAfterPlayAsync(
                _apiClient,
                task.Record,
                task.BaselineSaveContentHash,
                _logService).ConfigureAwait(true);

            if (!transferResult.Uploaded)
            {
                _logService.Info("cloud_save.pending.noop_silent", "客户端静默执行待上传云存档任务时发现无需上传。", new Dictionary<string, object?>
                {
                    ["task_id"] = task.TaskId,
                    ["game_id"] = task.Record.GameId
                });
                return true;
            }

            _logService.Info("cloud_save.pending.uploaded_silent", "客户端已静默完成待上传云存档任务。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record.GameId,
                ["release_id"] = task.Record.ReleaseId
            });
            NotifyUser(_settings.CloudSaveUploadSuccessNotificationMode, "zenrobex", "《" + task.Record.Title + "》的云存档已上传成功。");
            return true;
        }
        catch (Exception exception)
        {
            _logService.Warning("cloud_save.pending.failed_silent", "客户端静默执行待上传云存档任务失败。", new Dictionary<string, object?>
            {
                ["task_id"] = task.TaskId,
                ["game_id"] = task.Record.GameId,
                ["message"] = exception.Message
            });
            _applicationContext.ShowTrayNotification("zenrobex", "《" + task.Record.Title + "》的云存档上传失败：" + exception.Message, ToolTipIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Does nothing when no main form exists. Otherwise it hides to the tray and sets the tray text
    /// to a background-task notice while HasBlockingTasks is true, or to empty otherwise.
    /// </summary>
    private void HideMainFormToTray()
    {
        if (_mainForm is null)
        {
            return;
        }

        _applicationContext.HideMainFormToTray();
        _applicationContext.SetTrayText(HasBlockingTasks ? "后台任务进行中" : string.Empty);
    }

    private void ReloadLibraryIndex()
    {
        // With no library path configured, the index becomes an empty dictionary rather than being
        // loaded, so later lookups see no installed games.
        _libraryIndex = string.IsNullOrWhiteSpace(_settings.GameLibraryPath)
            ? new Dictionary<int, InstalledGameRecord>()
            : _libraryIndexService.LoadLibraryIndex(_settings.GameLibraryPath);
        // Runs after every reload so the action state matches the new index.
        UpdateActionState();
    }

    /// <summary>
    /// Sends the full local index to replace the server's copy. Without an access token, nothing is
    /// sent.
    /// </summary>
    private async Task SyncLibraryIndexToServerAsync()
    {
        if (string.IsNullOrWhiteSpace(_apiClient.AccessToken))
        {
            return;
        }

        try
        {
            // Sorting by GameId gives the server the same entry order for the same index contents.
            var entries = _libraryIndex.Values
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
                    InstalledAt = item.InstalledAt
                })
                .ToList();
            await _apiClient.ReplaceMyLibraryIndexAsync(entries).ConfigureAwait(true);
            _logService.Info("library.sync.uploaded", "本地游戏库索引已同步到服务器。", new Dictionary<string, object?>
            {
                ["game_count"] = entries.Count,
                ["release_ids"] = entries.Select(item => item.InstalledReleaseId).Distinct().OrderBy(item => item).ToArray()
            });
        }
        catch (Exception exception)
        {
            _logService.Warning("library.sync.upload_failed", "本地游戏库索引同步到服务器失败。", new Dictionary<string, object?>
            {
                ["game_count"] = _libraryIndex.Count,
                ["message"] = exception.Message
            });
        }
    }
}
