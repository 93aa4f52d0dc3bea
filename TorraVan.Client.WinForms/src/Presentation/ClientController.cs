/*
 * Coordinates the settings dialog, the companion background service, game installs and updates,
 * and the admin and task-manager windows. Settings changes follow a fixed order: compare the
 * dialog against `_settings`, optionally migrate the library, save, reapply startup entries,
 * ensure the background service is running, then refresh the library index. Installs and updates
 * fetch release info, open a progress session keyed by game, run the installation service with a
 * progress callback, store the resulting record in `_libraryIndex`, fix up the desktop shortcut
 * and sync the index to the server. `_actionInProgress`, `_settings`, `_libraryIndex` and
 * `_mainForm` are shared across these flows, and most entry points return early when `_mainForm`
 * is null.
 */
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.PlatformUpdate;
using TorraVan.Client.Services.Logging;
using TorraVan.Client.Services.Processes;
using TorraVan.Client.Services.Realtime;
using TorraVan.Client.Services.Shell;
using TorraVan.Client.WinForms.Application;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Tasks;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Services.Transfers;
using System.Diagnostics;
using System.IO;

namespace TorraVan.Client.WinForms.Presentation;

public sealed partial class ClientController
{
    private readonly ClientApplicationContext _applicationContext;
    private readonly SettingsManager _settingsManager;
    private readonly ClientAuthSessionService _authSessionService;
    private readonly ClientLogService _logService;
    private readonly LibraryIndexService _libraryIndexService;
    private readonly GameInstallationService _gameInstallationService;
    private readonly UploadPackageInspector _uploadPackageInspector;
    private readonly ChunkedContentUploadService _chunkedContentUploadService;
    private readonly LockingProcessService _lockingProcessService;
    private readonly PlatformUpdateService _platformUpdateService;
    private readonly CloudSaveService _cloudSaveService;
    private readonly GamePlaySessionTracker _gamePlaySessionTracker;
    private readonly ClientLogUploadCoordinator _clientLogUploadCoordinator;
    private readonly TaskProgressManager _taskProgressManager;
    private readonly AutoUpdateBackgroundServiceClient _autoUpdateBackgroundServiceClient;
    private readonly StartupRegistrationService _startupRegistrationService;
    private readonly LocalRealtimeBridgeClient _localRealtimeBridgeClient;
    private readonly PendingClientRealtimeEventStore _pendingClientEventStore;
    private readonly PendingCloudSaveTaskStore _pendingCloudSaveTaskStore;
    private readonly ProtocolRegistrationService _protocolRegistrationService;
    private readonly GameDesktopShortcutService _gameDesktopShortcutService;
    /// <summary>
    /// Windows are created on demand. The admin and task-manager forms are reused while they are
    /// not disposed, so at most one of each is open from here.
    /// </summary>
    private LoginForm? _loginForm;
    private MainForm? _mainForm;
    private AdminForm? _adminForm;
    private TaskManagerForm? _taskManagerForm;
    /// <summary>
    /// A null user is treated as having no upload permission and no admin role, because every check
    /// here uses `?.` with a `false` or non-matching fallback.
    /// </summary>
    private UserProfile? _currentUser;
    /// <summary>
    /// Set only for the duration of a library migration in `OpenSettingsAsync`. `OpenSettingsAsync`
    /// and `HandlePrimaryGameActionAsync` refuse to start while it is true.
    /// </summary>
    private bool _actionInProgress;
    private CancellationTokenSource? _realtimeBridgeCancellationSource;
    private int? _pendingLaunchGameId;
    private int? _pendingOpenGameDetailId;
    private bool _pendingOpenGameDetailSilent;
    private bool _gameDetailDialogOpen;
    private bool _platformUpdateCheckInProgress;
    private string _lastPromptedPlatformUpdateVersion = "";
    private string _lastNotifiedPlatformUpdateVersion = "";
    private System.Windows.Forms.Timer? _uploadProgressTimer;
    private UploadProgressSnapshot? _uploadProgressSnapshot;
    private UploadProgressSnapshot? _lastRenderedUploadProgress;
	    /// <summary>
	    /// Registration comes before the liveness check, so the startup entry is written even when
	    /// the service is already running. Both steps log a warning and do nothing more when the
	    /// bundled executable is missing.
	    /// </summary>
	    private void EnsureBackgroundServiceBootstrap()
	    {
	        _logService.Info("background.bootstrap.begin", "客户端正在检查后台服务状态。");
	        ApplyBackgroundServiceStartupSetting();
	        StartBackgroundServiceIfNeeded();
	    }

    private async Task OpenSettingsAsync()
    {
        // A busy controller gets an explanation, but a missing main form returns silently, since
        // there is no window to parent a message to.
        if (_actionInProgress || _mainForm is null)
        {
            if (_actionInProgress)
            {
                MessageBox.Show("当前有任务正在处理，请稍后再修改设置。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        // The startup checkbox is seeded from the live registration check rather than a stored
        // setting. The upload-permission notification option is shown only to users who cannot
        // upload yet, including when no user is loaded.
        var dialog = new SettingsDialog(
            _settings.GameLibraryPath,
            _settings.AutoUpdateMode,
            HasValidAppStartupRegistration(),
            _settings.AllowBackgroundServiceToLaunchClient,
            _settings.HideToTrayOnStartup,
            _settings.CloudSaveEnabled,
            _settings.CloudSaveDownloadDisplayMode,
            _settings.CloudSaveUploadDisplayMode,
            _settings.GameUpdateNotificationMode,
            _settings.PlatformUpdateNotificationMode,
            _settings.SubmissionStatusNotificationMode,
            _settings.UploadPermissionNotificationMode,
            _settings.FollowedDeveloperNotificationMode,
            _settings.CloudSaveUploadSuccessNotificationMode,
            showUploadPermissionNotificationSetting: !(_currentUser?.CanUpload ?? false));
        // The try/finally disposes the dialog on every exit, including the early returns, the
        // migration branch and exceptions.
        try
        {
            if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
            {
                return;
            }

            // An empty or blank library path is rejected before anything is compared or saved.
            if (string.IsNullOrWhiteSpace(dialog.GameLibraryPath))
            {
                MessageBox.Show("请先选择游戏库目录。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The new path is normalised by `EnsureLibraryPath`, and the old path is expanded with
            // `GetFullPath` below, so the two sides are compared in the same form.
            var newPath = GameLibraryService.EnsureLibraryPath(dialog.GameLibraryPath);
            var autoUpdateModeChanged = dialog.AutoUpdateMode != _settings.AutoUpdateMode;
            // Compares against the same live registration check the dialog was seeded from.
            // Leaving the checkbox untouched therefore yields no change.
            var startupChanged = dialog.AutoStartApp != HasValidAppStartupRegistration();
            var backgroundLaunchChanged = dialog.AllowBackgroundServiceToLaunchClient != _settings.AllowBackgroundServiceToLaunchClient;
            var hideToTrayChanged = dialog.HideToTrayOnStartup != _settings.HideToTrayOnStartup;
            // The upload-permission mode only counts when that option was shown, which mirrors the
            // `showUploadPermissionNotificationSetting` argument above.
            var notificationChanged = dialog.GameUpdateNotificationMode != _settings.GameUpdateNotificationMode ||
                dialog.PlatformUpdateNotificationMode != _settings.PlatformUpdateNotificationMode ||
                dialog.SubmissionStatusNotificationMode != _settings.SubmissionStatusNotificationMode ||
                dialog.FollowedDeveloperNotificationMode != _settings.FollowedDeveloperNotificationMode ||
                dialog.CloudSaveUploadSuccessNotificationMode != _settings.CloudSaveUploadSuccessNotificationMode ||
                (!(_currentUser?.CanUpload ?? false) && dialog.UploadPermissionNotificationMode != _settings.UploadPermissionNotificationMode);
            var cloudSaveChanged = dialog.CloudSaveEnabled != _settings.CloudSaveEnabled ||
                dialog.CloudSaveDownloadDisplayMode != _settings.CloudSaveDownloadDisplayMode ||
                dialog.CloudSaveUploadDisplayMode != _settings.CloudSaveUploadDisplayMode;
            // An unset library path becomes an empty string. This never equals a real new path,
            // and it skips the migration branch below, so a first-time setup saves directly.
            var oldPath = string.IsNullOrWhiteSpace(_settings.GameLibraryPath) ? string.Empty : Path.GetFullPath(_settings.GameLibraryPath);

            // Paths are compared case-insensitively, so "D:\Games" and "d:\games" count as
            // unchanged. When nothing differs, nothing is saved and no service is touched.
            if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) && !autoUpdateModeChanged && !startupChanged && !backgroundLaunchChanged && !hideToTrayChanged && !notificationChanged && !cloudSaveChanged)
            {
                _mainForm.SetStatus("设置未发生变化。");
                return;
            }

            // Migration is only considered when a previous library existed and the location
            // actually moved.
            if (!string.IsNullOrWhiteSpace(oldPath) && !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
            {
                // Content counts if the old folder has any entry or the in-memory index has any
                // record. An index with a missing folder still triggers the prompt.
                var hasExistingContent = (Directory.Exists(oldPath) && Directory.EnumerateFileSystemEntries(oldPath).Any()) || _libraryIndex.Count > 0;
                if (hasExistingContent)
                {
                    var migrationResult = MessageBox.Show(
                        "检测到当前游戏库中存在已下载的游戏或安装索引。\n\n是：迁移已有游戏文件和安装索引\n否：仅修改设置，不迁移\n取消：放弃本次修改",
                        "zenrobex",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);

                    // Cancel abandons every change in the dialog, not just the path change.
                    if (migrationResult == DialogResult.Cancel)
                    {
                        return;
                    }

                    // Yes migrates here. No skips this block and falls through to the plain save
                    // below, which switches the path without moving any files.
                    if (migrationResult == DialogResult.Yes)
                    {
                        using var progressDialog = new ProgressDialog("迁移游戏库", "正在迁移已登记游戏");
                        progressDialog.Show(_mainForm);
                        progressDialog.UpdateProgress(0, "正在准备迁移已登记游戏…");
                        // The busy flag is raised before `UpdateActionState` is called, so that
                        // call already sees the migration as running.
                        _actionInProgress = true;
                        UpdateActionState();
                        try
                        {
                            // Migration runs on the thread pool, and each progress report is
                            // marshalled back through `InvokeOnUi`. `ConfigureAwait(true)` resumes
                            // on the UI thread, so the following lines can touch forms and
                            // settings.
                            var migratedIndex = await Task.Run(() => _libraryIndexService.MigrateLibraryStorage(oldPath, newPath, (percent, detail) =>
                            {
                                InvokeOnUi(() => progressDialog.UpdateProgress(percent, detail));
                            })).ConfigureAwait(true);
                            var migratedCount = migratedIndex.Count;
                            // Settings are written only after the migration returns. A throw
                            // leaves `_settings` and the saved file on the old path.
                            _settings.GameLibraryPath = newPath;
                            _settings.AutoUpdateMode = dialog.AutoUpdateMode;
                            _settings.AllowBackgroundServiceToLaunchClient = dialog.AllowBackgroundServiceToLaunchClient;
                            _settings.HideToTrayOnStartup = dialog.HideToTrayOnStartup;
                            _settings.CloudSaveEnabled = dialog.CloudSaveEnabled;
                            _settings.CloudSaveDownloadDisplayMode = dialog.CloudSaveDownloadDisplayMode;
                            _settings.CloudSaveUploadDisplayMode = dialog.CloudSaveUploadDisplayMode;
                            _settings.GameUpdateNotificationMode = dialog.GameUpdateNotificationMode;
                            _settings.PlatformUpdateNotificationMode = dialog.PlatformUpdateNotificationMode;
                            _settings.SubmissionStatusNotificationMode = dialog.SubmissionStatusNotificationMode;
                            _settings.FollowedDeveloperNotificationMode = dialog.FollowedDeveloperNotificationMode;
                            _settings.CloudSaveUploadSuccessNotificationMode = dialog.CloudSaveUploadSuccessNotificationMode;
                            if (!(_currentUser?.CanUpload ?? false))
                            {
                                _settings.UploadPermissionNotificationMode = dialog.UploadPermissionNotificationMode;
                            }
                            _settingsManager.Save(_settings);
                            ApplyBackgroundServiceStartupSetting();
                            ApplyAppStartupSetting(dialog.AutoStartApp);
                            // Always requests a refresh here, because the library location has
                            // changed.
                            await EnsureBackgroundServiceStateAsync(true).ConfigureAwait(true);
                            // The index returned by the migration replaces the in-memory index
                            // directly instead of being reloaded from disk, and is then pushed to
                            // the server.
                            _libraryIndex = migratedIndex;
                            await SyncLibraryIndexToServerAsync().ConfigureAwait(true);
                            _mainForm.SetStatus($"游戏库目录已更新，已迁移 {migratedCount} 个游戏记录。");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // A failed migration shows only the exception text. No setting is
                            // saved.
                            MessageBox.Show(ex.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        finally
                        {
                            // Runs on success, failure and the early return alike: clears the busy
                            // flag, closes the progress dialog, then updates action state with the
                            // flag already cleared.
                            _actionInProgress = false;
                            progressDialog.CloseProgrammatically();
                            UpdateActionState();
                        }
                    }
                }
            }

            // Reached when the path is unchanged, the old library was empty, there was no old
            // path, or the user chose No.
            _settings.GameLibraryPath = newPath;
            _settings.AutoUpdateMode = dialog.AutoUpdateMode;
            _settings.AllowBackgroundServiceToLaunchClient = dialog.AllowBackgroundServiceToLaunchClient;
            _settings.HideToTrayOnStartup = dialog.HideToTrayOnStartup;
            _settings.CloudSaveEnabled = dialog.CloudSaveEnabled;
            _settings.CloudSaveDownloadDisplayMode = dialog.CloudSaveDownloadDisplayMode;
            _settings.CloudSaveUploadDisplayMode = dialog.CloudSaveUploadDisplayMode;
            _settings.GameUpdateNotificationMode = dialog.GameUpdateNotificationMode;
            _settings.PlatformUpdateNotificationMode = dialog.PlatformUpdateNotificationMode;
            _settings.SubmissionStatusNotificationMode = dialog.SubmissionStatusNotificationMode;
            _settings.FollowedDeveloperNotificationMode = dialog.FollowedDeveloperNotificationMode;
            _settings.CloudSaveUploadSuccessNotificationMode = dialog.CloudSaveUploadSuccessNotificationMode;
            if (!(_currentUser?.CanUpload ?? false))
            {
                _settings.UploadPermissionNotificationMode = dialog.UploadPermissionNotificationMode;
            }
            _settingsManager.Save(_settings);
            ApplyBackgroundServiceStartupSetting();
            ApplyAppStartupSetting(dialog.AutoStartApp);
            // A service refresh is requested only when the auto-update mode, the startup entry or
            // the path changed. For example, changing only a notification mode passes `false`, so
            // only the bootstrap runs.
            await EnsureBackgroundServiceStateAsync(autoUpdateModeChanged || startupChanged || !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)).ConfigureAwait(true);
            // The index is reloaded from the (possibly new) library path instead of being carried
            // over.
            ReloadLibraryIndex();
            _mainForm.SetStatus("游戏库目录已更新。");
        }
        finally
        {
            dialog.Dispose();
        }
    }

    /// <summary>
    /// The bootstrap always runs. `triggerRefresh` only adds the refresh request, whose failure is
    /// ignored because the service may not be accepting requests yet.
    /// </summary>
    private async Task EnsureBackgroundServiceStateAsync(bool triggerRefresh)
    {
        EnsureBackgroundServiceBootstrap();
        if (!triggerRefresh)
        {
            return;
        }

        try
        {
            await _autoUpdateBackgroundServiceClient.RequestRefreshAsync().ConfigureAwait(true);
        }
        catch
        {
            // 后台服务可能尚未启动。
        }
    }

    /// <summary>
    /// No setting is consulted here: whenever the bundled executable exists, the startup entry is
    /// ensured with `--autorun`. When it does not exist, a warning with the path is logged and
    /// nothing is registered.
    /// </summary>
    private void ApplyBackgroundServiceStartupSetting()
    {
	        var bgPath = RuntimeInfo.BundledPath("torravan-background-service.exe");
        if (!File.Exists(bgPath))
        {
            _logService.Warning(
                "background.startup_registration.skipped",
                "未找到后台服务可执行文件，无法写入启动项。",
                new Dictionary<string, object?>
                {
                    ["path"] = bgPath
                });
            return;
        }

        _startupRegistrationService.EnsureEnabled(
            "TorraVanGamePlatformBackgroundService",
            bgPath,
            "--autorun");
        _logService.Info(
            "background.startup_registration.applied",
            "已确保后台服务启动项存在。",
            new Dictionary<string, object?>
            {
                ["path"] = bgPath
            });
    }

    /// <summary>
    /// Blocks on the ping synchronously. Only a successful ping stops the launch. An unsuccessful
    /// result falls through without a log entry, while an exception is logged first and also falls
    /// through.
    /// </summary>
    private void StartBackgroundServiceIfNeeded()
    {
        try
        {
            var pingResult = _autoUpdateBackgroundServiceClient.PingAsync().GetAwaiter().GetResult();
            if (pingResult.Success)
            {
                _logService.Info("background.already_running", "检测到后台服务已在运行。");
                return;
            }
        }
        catch (Exception ex)
        {
            _logService.Warning(
                "background.ping_failed",
                "检测后台服务状态失败，将尝试重新启动。",
                new Dictionary<string, object?>
                {
                    ["message"] = ex.Message
                });
        }

        // The executable is checked again, because a failed ping does not mean the file is
        // present.
        var startPath = RuntimeInfo.BundledPath("torravan-background-service.exe");
        if (!File.Exists(startPath))
        {
            _logService.Warning(
                "background.start.skipped",
                "未找到后台服务可执行文件，无法启动后台服务。",
                new Dictionary<string, object?>
                {
                    ["path"] = startPath
                });
            return;
        }

        // Started through the shell with its own folder as the working directory. The process
        // handle is not kept or awaited, so it is released at once.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = startPath,
            Arguments = "--autorun",
            WorkingDirectory = Path.GetDirectoryName(startPath) ?? RuntimeInfo.ApplicationRoot,
            UseShellExecute = true
        });

        _logService.Info(
            "background.started",
            "客户端已主动拉起后台服务。",
            new Dictionary<string, object?>
            {
                ["path"] = startPath,
                ["arguments"] = "--autorun"
            });
    }

    /// <summary>
    /// Any failure is swallowed, so shutting down the service never blocks the client from exiting.
    /// </summary>
    private async Task TryShutdownBackgroundServiceAsync()
    {
        try
        {
            await _autoUpdateBackgroundServiceClient.RequestShutdownAsync().ConfigureAwait(true);
        }
        catch
        {
            // 忽略退出阶段的后台服务关闭失败，避免影响用户主程序正常退出。
        }
    }

    /// <summary>
    /// A valid entry requires the client executable to exist and the entry to match its path with
    /// empty arguments, the same values `ApplyAppStartupSetting` writes.
    /// </summary>
    private bool HasValidAppStartupRegistration()
    {
        var expectedPath = RuntimeInfo.ExecutablePath;
        return File.Exists(expectedPath) && _startupRegistrationService.HasValidEntry(
            "TorraVanGamePlatform",
            expectedPath,
            string.Empty);
    }

    /// <summary>
    /// When the executable is missing, the method returns before either branch, so a request to
    /// disable leaves any existing entry in place.
    /// </summary>
    private void ApplyAppStartupSetting(bool enabled)
    {
        var appExecutable = RuntimeInfo.ExecutablePath;
        if (!File.Exists(appExecutable))
        {
            return;
        }

        if (enabled)
        {
            _startupRegistrationService.EnsureEnabled(
                "TorraVanGamePlatform",
                appExecutable,
                string.Empty);
            return;
        }

        _startupRegistrationService.Disable("TorraVanGamePlatform");
    }

    /// <summary>
    /// Returns silently when nothing is selected, a migration is running, or that game already has
    /// an active task.
    /// </summary>
    private async Task HandlePrimaryGameActionAsync()
    {
        var game = _mainForm?.SelectedGame;
        if (game is null || _actionInProgress || IsGameTaskActive(game.Id))
        {
            return;
        }

        await HandleGameActionAsync(game).ConfigureAwait(true);
    }

    /// <summary>
    /// Shortcut failures are logged and swallowed, so a finished install is never reported as
    /// failed because of the shortcut.
    /// </summary>
    private void EnsureDesktopShortcutBestEffort(InstalledGameRecord record)
    {
        try
        {
            _gameDesktopShortcutService.EnsureGameShortcut(record);
        }
        catch (Exception ex)
        {
            _logService.Warning(
                "shortcut.create_failed",
                "创建游戏桌面快捷方式失败。",
                new Dictionary<string, object?>
                {
                    ["game_id"] = record.GameId,
                    ["title"] = record.Title,
                    ["message"] = ex.Message
                });
        }
    }

    /// <summary>
    /// `previousRecord` may be null. The shortcut service gets both the old and the new record, so
    /// it can replace a shortcut whose target or title changed. Failures are only logged.
    /// </summary>
    private void RefreshDesktopShortcutBestEffort(InstalledGameRecord? previousRecord, InstalledGameRecord currentRecord)
    {
        try
        {
            _gameDesktopShortcutService.RefreshGameShortcut(previousRecord, currentRecord);
        }
        catch (Exception ex)
        {
            _logService.Warning(
                "shortcut.refresh_failed",
                "刷新游戏桌面快捷方式失败。",
                new Dictionary<string, object?>
                {
                    ["game_id"] = currentRecord.GameId,
                    ["title"] = currentRecord.Title,
                    ["message"] = ex.Message
                });
        }
    }

    /// <summary>
    /// Flow: guard against a duplicate task, fetch release info, open a progress session, install,
    /// record the result, create the shortcut, sync the index, then complete the session. Every
    /// error path reports through the session when one exists.
    /// </summary>
    private async Task DownloadAndInstallGameAsync(GameSummary game)
    {
        if (_mainForm is null)
        {
            return;
        }

        if (IsGameTaskActive(game.Id))
        {
            MessageBox.Show("当前游戏已有下载或更新任务正在执行。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Every branch completes or fails the session and then sets it to null. The `finally`
        // block therefore disposes it only if one of those calls itself threw.
        TaskProgressSession? progressSession = null;
        // One controller supplies both the cancellation token and the pause or cancel hooks used
        // by the session. It is disposed when the method exits.
        using var executionController = new TaskExecutionController();
        try
        {
            // This call runs before any session exists. An API error here reaches the catch blocks
            // with a null session and shows only a message box.
            var release = await _apiClient.GetReleaseInfoAsync(game.Id).ConfigureAwait(true);
            // The resource key has the form "game:{id}" and is shared with the update flow. The
            // cancel confirmation runs before the controller is cancelled.
            progressSession = _taskProgressManager.CreateSession(_mainForm, new TaskProgressOptions
            {
                Title = "下载游戏",
                InitialMessage = "正在下载游戏",
                InitialStatus = $"正在下载 {release.Title}",
                Kind = TaskProgressKind.Download,
                ResourceKey = $"game:{game.Id}",
                ExecutionController = executionController,
                ConfirmCancel = () => MessageBox.Show(
                    "确定取消当前下载任务吗？",
                    "zenrobex",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes
            });
            progressSession.Update("正在下载游戏", 0, "正在准备下载游戏包…", $"正在下载 {release.Title}");
            UpdateActionState();

            var result = await _gameInstallationService.InstallGameAsync(
                _apiClient,
                _settings.GameLibraryPath,
                game,
                release,
                (phase, percent, detail) =>
                {
                    // Builds the status line from the phase label and percent, adding the detail
                    // only when present. For example, 40 percent with no detail gives "label 40%",
                    // and with detail "a.zip" gives "label 40% a.zip".
                    var message = GetProgressMessage(phase);
                    var statusMessage = string.IsNullOrWhiteSpace(detail) ? $"{message} {percent}%" : $"{message} {percent}% {detail}";
                    progressSession.Update(
                        message,
                        percent,
                        detail,
                        statusMessage);
                },
                executionController,
                executionController.CancellationToken).ConfigureAwait(true);
            // Overwrites any existing entry for the same game id, so a reinstall replaces the old
            // record.
            _libraryIndex[result.Record.GameId] = result.Record;
            EnsureDesktopShortcutBestEffort(result.Record);
            await SyncLibraryIndexToServerAsync().ConfigureAwait(true);
            _mainForm.SetStatus($"已安装 {result.Record.Title} {result.Record.Version}");
            progressSession.Complete($"已安装 {result.Record.Title}", $"{result.Record.Title} 已下载并安装完成。");
            progressSession = null;
        }
        catch (OperationCanceledException)
        {
            progressSession?.Complete("下载已取消。");
            progressSession = null;
        }
        catch (ApiException ex)
        {
            // API errors are turned into a readable message, which is shown both in the session
            // and in a message box.
            var errorMessage = ApiClient.ExtractErrorMessage(ex);
            progressSession?.Fail($"下载失败：{errorMessage}");
            progressSession = null;
            MessageBox.Show(errorMessage, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            progressSession?.Fail($"下载失败：{ex.Message}");
            progressSession = null;
            MessageBox.Show(ex.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            progressSession?.Dispose();
            UpdateActionState();
        }
    }

    /// <summary>
    /// With `interactive` set to false, the busy, not-installed and already-current cases return
    /// without a message box. Failures inside the update itself still show one.
    /// </summary>
    private async Task UpdateInstalledGameAsync(GameSummary game, bool interactive = true)
    {
        if (_mainForm is null)
        {
            return;
        }

        if (IsGameTaskActive(game.Id))
        {
            if (interactive)
            {
                MessageBox.Show("当前游戏已有下载或更新任务正在执行。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        // An update requires an existing local record, which is also passed to the service as the
        // base to update from.
        if (!_libraryIndex.TryGetValue(game.Id, out var record))
        {
            if (interactive)
            {
                MessageBox.Show("未找到本地已安装记录，无法执行更新。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        TaskProgressSession? progressSession = null;
        using var executionController = new TaskExecutionController();
        try
        {
            // The pre-update record is kept so the shortcut can be refreshed from old to new
            // values. The selection is captured before any await so the game list can restore it
            // afterwards.
            var previousRecord = record;
            var preferredGameId = _mainForm.SelectedGame?.Id;
            var preferredIndex = _mainForm.SelectedGameIndex;
            var release = await _apiClient.GetReleaseInfoAsync(game.Id).ConfigureAwait(true);
            // Matching release ids mean the game is already current. The method returns before a
            // session or any download is created.
            if (release.ReleaseId == record.ReleaseId)
            {
                if (interactive)
                {
                    MessageBox.Show("当前已经是最新版本。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }

            progressSession = _taskProgressManager.CreateSession(_mainForm, new TaskProgressOptions
            {
                Title = "更新游戏",
                InitialMessage = "正在下载游戏更新",
                InitialStatus = $"正在更新 {release.Title}",
                Kind = TaskProgressKind.Download,
                ResourceKey = $"game:{game.Id}",
                ExecutionController = executionController,
                ConfirmCancel = () => MessageBox.Show(
                    "确定取消当前更新任务吗？",
                    "zenrobex",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) == DialogResult.Yes
            });
            progressSession.Update("正在下载游戏更新", 0, "正在准备下载更新包…", $"正在更新 {release.Title}");
            UpdateActionState();

            var result = await _gameInstallationService.UpdateGameAsync(
                _apiClient,
                _settings.GameLibraryPath,
                game,
                release,
                record,
                (phase, percent, detail) =>
                {
                    var message = GetProgressMessage(phase);
                    var statusMessage = string.IsNullOrWhiteSpace(detail) ? $"{message} {percent}%" : $"{message} {percent}% {detail}";
                    progressSession.Update(
                        message,
                        percent,
                        detail,
                        statusMessage);
                },
                HandleLockedGameFiles,
                executionController,
                executionController.CancellationToken).ConfigureAwait(true);
            // The record is replaced under its game id before the shortcut refresh, the server
            // sync and the list reload, so the reload sees the new version.
            _libraryIndex[result.Record.GameId] = result.Record;
            RefreshDesktopShortcutBestEffort(previousRecord, result.Record);
            await SyncLibraryIndexToServerAsync().ConfigureAwait(true);
            // Reloads the game list while keeping the previously selected game, or its position,
            // selected.
            await LoadGamesAsync(preferredGameId, preferredIndex).ConfigureAwait(true);
            _mainForm.SetStatus($"{result.Record.Title} 已更新到 {result.Record.Version}");
            progressSession.Complete($"已更新 {result.Record.Title}", $"{result.Record.Title} 已更新完成。");
            progressSession = null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation completes the session without an error box, matching the install flow.
            progressSession?.Complete("更新已取消。");
            progressSession = null;
        }
        catch (ApiException ex)
        {
            var errorMessage = ApiClient.ExtractErrorMessage(ex);
            progressSession?.Fail($"更新失败：{errorMessage}");
            progressSession = null;
            MessageBox.Show(errorMessage, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            progressSession?.Fail($"更新失败：{ex.Message}");
            progressSession = null;
            MessageBox.Show(ex.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            progressSession?.Dispose();
            UpdateActionState();
        }
    }

    /// <summary>
    /// Returns true for retry. If terminating the processes that lock the file stops at least one
    /// of them, it retries without asking. Otherwise the user chooses: Yes retries, No returns
    /// false and cancels the update.
    /// </summary>
    private bool HandleLockedGameFiles(string lockedPath, string errorMessage)
    {
        var terminatedProcesses = _lockingProcessService.TerminateLockingProcesses([lockedPath]);
        if (terminatedProcesses.Count > 0)
        {
            return true;
        }

        var result = MessageBox.Show(
            $"更新时无法替换文件。\n\n占用位置：{lockedPath}\n错误信息：{errorMessage}\n\n点击“是”重试，点击“否”取消更新。",
            "zenrobex",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        return result == DialogResult.Yes;
    }

    private void OpenAdminCenter()
    {
        // Only the roles "admin" and "super_admin" pass. A null user fails both comparisons and
        // gets the error.
        if (_currentUser?.Role != "admin" && _currentUser?.Role != "super_admin")
        {
            MessageBox.Show("当前账号不是管理员。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // An open admin window is brought forward instead of creating a second one.
        if (_adminForm is not null && !_adminForm.IsDisposed)
        {
            _adminForm.BringToFront();
            _adminForm.Focus();
            return;
        }

        // The refresh callback reloads categories only while a main form exists, but always
        // reloads the game list.
        _adminForm = new AdminForm(_apiClient, _currentUser, _uploadPackageInspector, _taskProgressManager, async () =>
        {
            var currentMainForm = _mainForm;
            if (currentMainForm is not null)
            {
                var freshCategories = await _apiClient.GetCategoriesAsync().ConfigureAwait(true);
                currentMainForm.SetCategories(freshCategories);
            }
            await LoadGamesAsync().ConfigureAwait(true);
        });
        _adminForm.Show(_mainForm);
        // Data is refreshed right after the window is shown.
        _adminForm.RefreshAll();
    }

    private void OpenTaskManager()
    {
        if (_mainForm is null)
        {
            return;
        }

        // An open task manager is brought forward and refreshed. A new one is refreshed right
        // after it is shown, so both paths display current tasks.
        if (_taskManagerForm is not null && !_taskManagerForm.IsDisposed)
        {
            _taskManagerForm.BringToFront();
            _taskManagerForm.Focus();
            _taskManagerForm.RefreshTasks();
            return;
        }

        _taskManagerForm = new TaskManagerForm(_taskProgressManager);
        _taskManagerForm.Show(_mainForm);
        _taskManagerForm.RefreshTasks();
    }

}
