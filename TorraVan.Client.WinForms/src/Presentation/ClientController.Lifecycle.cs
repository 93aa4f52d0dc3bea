/*
 * Drives the client's lifecycle: it builds the services, switches between the login and main
 * windows, refreshes or clears the auth session, and exits the application. The access token on
 * _apiClient, _currentRefreshToken, _currentUser and _settings together form the session state;
 * refresh, logout and exit each rewrite them in a set order. A platform release event runs version
 * and duplicate checks, then starts CheckPlatformUpdateAsync, which may prompt the user, prepare
 * the updater and shut the client down. Game, permission, submission and developer events become
 * messages sent through NotifyUser, which plays a sound, shows a tray toast or only logs,
 * according to the per-event mode in settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.PlatformUpdate;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Application;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Tasks;
using TorraVan.Client.Core.Platform;
using TorraVan.Client.Core.Logging;
using TorraVan.Client.Core.Utilities;
using TorraVan.Client.Services.AutoUpdate;
using TorraVan.Client.Services.Authentication;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.Logging;
using TorraVan.Client.Services.PlaySessions;
using TorraVan.Client.Services.Processes;
using TorraVan.Client.Services.Realtime;
using TorraVan.Client.Services.Shell;
using TorraVan.Client.WinForms.Services;
namespace TorraVan.Client.WinForms.Presentation;

/// <summary>
/// 汪汪 WinForms 客户端控制器。
/// 负责登录、主界面加载、投稿、下载、启动和更新等流程。
/// </summary>
public sealed partial class ClientController
{
/// <summary>
/// Replaced as a whole by whatever the session service returns, on refresh and on logout, so any
/// earlier reference to the old object goes stale.
/// </summary>
private ClientSettings _settings = new();
private ApiClient _apiClient = new(RuntimeInfo.ApiBaseUrl);
/// <summary>
/// An empty value means there is no server-side session to revoke, so HandleLogoutAsync skips the
/// logout call.
/// </summary>
private string _currentRefreshToken = string.Empty;
/// <summary>
/// Maps a game id to its local install record; HandleGameReleasePublishedAsync reloads the index
/// once when an id is missing.
/// </summary>
private Dictionary<int, InstalledGameRecord> _libraryIndex = [];
private HashSet<int> _followedDeveloperIds = [];
/// <summary>
/// Guards the update-in-progress flag and the last prompted and last notified platform versions;
/// checks can start both from startup and from realtime events.
/// </summary>
private readonly object _platformUpdateSync = new();
/// <summary>
/// Capacity 1 with an initial count of 1, so at most one caller holds it at a time.
/// </summary>
private readonly SemaphoreSlim _cloudSaveTaskRunLock = new(1, 1);
private readonly object _uploadProgressSync = new();
private List<PersonalCenterItem> _personalCenterItemsCache = [];

/// <summary>
/// 初始化控制器及其依赖的各项服务。
/// </summary>
/// <param name="applicationContext">WinForms 生命周期上下文。</param>
/// <param name="logService">统一运行日志服务。</param>
public ClientController(ClientApplicationContext applicationContext, ClientLogService? logService = null)
{
    // Services with constructor dependencies come after the objects they take: the auth session
    // service gets the settings manager, and the shortcut service gets the protocol registration
    // service.
    _applicationContext = applicationContext;
    _settingsManager = new SettingsManager();
    _authSessionService = new ClientAuthSessionService(_settingsManager);
    _logService = logService ?? new ClientLogService("winforms");
    _libraryIndexService = new LibraryIndexService();
    _gameInstallationService = new GameInstallationService();
    _uploadPackageInspector = new UploadPackageInspector();
    _chunkedContentUploadService = new ChunkedContentUploadService();
    _lockingProcessService = new LockingProcessService();
    _platformUpdateService = new PlatformUpdateService();
    _cloudSaveService = new CloudSaveService();
    _gamePlaySessionTracker = new GamePlaySessionTracker();
    _clientLogUploadCoordinator = new ClientLogUploadCoordinator();
    _autoUpdateBackgroundServiceClient = new AutoUpdateBackgroundServiceClient();
    _startupRegistrationService = new StartupRegistrationService();
    _localRealtimeBridgeClient = new LocalRealtimeBridgeClient();
    _pendingClientEventStore = new PendingClientRealtimeEventStore();
    _pendingCloudSaveTaskStore = new PendingCloudSaveTaskStore();
    _protocolRegistrationService = new ProtocolRegistrationService();
    _gameDesktopShortcutService = new GameDesktopShortcutService(_protocolRegistrationService);
    // The progress manager gets the UI marshalling helper and the action-state refresh as
    // callbacks; the status callback uses ?. because it can fire before the main form exists or
    // after it is gone.
    _taskProgressManager = new TaskProgressManager(
        _applicationContext,
        InvokeOnUi,
        UpdateActionState,
        status => _mainForm?.SetStatus(status));

}

/// <summary>
/// 展示登录窗口；非协议启动时先确保本机实时桥已启动。
/// </summary>
private void ShowLoginForm()
{
    // A protocol launch skips starting the local realtime bridge and does not report the
    // login_required state.
    if (!IsProtocolLaunchRequest)
    {
        EnsureRealtimeBridgeStarted();
    }

    // Any earlier login form is disposed before a new one is built, so only one login form is live
    // at a time.
    _loginForm?.Dispose();
    _loginForm = new LoginForm(
        _settings.LastUsername,
        _settings.RememberLogin,
        _settings.AutoLogin,
        () => HandleExitAsync(),
        HandleLoginAsync,
        HandleRegisterAsync,
        HandleResetPasswordAsync,
        HandleLoginPreferencesChanged);
    // Attached before the form is shown so the close handler also covers an immediate close.
    _loginForm.FormClosed += HandleLoginFormClosed;
    _applicationContext.ShowForm(_loginForm);
    if (!IsProtocolLaunchRequest)
    {
        _ = UpdateRealtimeClientStateAsync("login_required");
    }
}

/// <summary>
/// 加载主窗口并切换到主界面。
/// </summary>
private void ShowMainForm(UserProfile user)
{
    // Set before the form is built so the callbacks passed below, and the background tasks started
    // at the end, see the signed-in user.
    _currentUser = user;
    // Each call rebuilds the main form and disposes the old one; EnsureMainWindowVisibleAsync
    // relies on this when a user is already signed in.
    _mainForm?.Dispose();
    // Only these two role strings open the admin center, and the comparison is exact; "Admin"
    // would not match.
    var canAccessAdmin = user.Role is "admin" or "super_admin";
    _mainForm = new MainForm(
        user.Username,
        canAccessAdmin,
        () => HandleExitAsync(),
        () => LoadGamesAsync(),
        HandlePrimaryGameActionAsync,
        UpdateActionState,
        OpenPersonalCenterAsync,
        OpenAdminCenter,
        OpenTaskManager,
        OpenSettingsAsync,
        HideMainFormToTray,
        ViewSelectedGameDescriptionAsync,
        ViewSelectedGameReleaseHistoryAsync,
        OpenSelectedDeveloperProfileAsync,
        OpenSelectedGameDirectory,
        CopySelectedGameShareLink,
        RemoveSelectedGameAsync,
        RefreshMainAsync,
        GetSelectedGameContextState);
    // Closing the main window exits the whole application, not just the window.
    _mainForm.FormClosed += (_, _) => _applicationContext.ExitApplication();
    // Either the saved setting or the launch option is enough to start hidden in the tray.
    if (_settings.HideToTrayOnStartup || _applicationContext.LaunchOptions.StartHiddenToTray)
    {
        _applicationContext.ShowMainFormHiddenToTray(_mainForm);
    }
    else
    {
        _applicationContext.ShowForm(_mainForm);
    }
    // Runs after the form is shown, so the username is set again on the live form.
    _mainForm.SetCurrentUsername(user.Username);
    EnsureRealtimeBridgeStarted();
    // The state reported depends on whether blocking tasks already exist when the main form is
    // built, for example after switching accounts.
    _ = UpdateRealtimeClientStateAsync(HasBlockingTasks ? "busy" : "ready");
    // These startup tasks are fire-and-forget and are not awaited, so they run alongside each
    // other and their order of completion is not fixed.
    _ = InitializeMainScreenAsync();
    _ = EnsureBackgroundServiceStateAsync(false);
    _ = TryLaunchPendingGameAsync();
    _ = TryOpenPendingGameDetailAsync();
}

/// <summary>
/// 在图形化窗口启动阶段刷新访问凭证，避免主界面继续携带已经过期的 Bearer。
/// </summary>
/// <param name="cancellationToken">取消当前启动凭证刷新任务的令牌。</param>
/// <returns>刷新成功返回 true；需要回到登录页返回 false；短暂网络异常时保留本地会话返回 false。</returns>
private async Task<bool> RefreshMainApiSessionAsync(CancellationToken cancellationToken)
{
    // ConfigureAwait(false) means the rest of the method may run off the UI thread, so the
    // username update below goes through InvokeOnUi.
    var result = await _authSessionService
        .RefreshSessionAsync(_apiClient, "windows-winforms", cancellationToken)
        .ConfigureAwait(false);
    // Settings are taken from the result even when the refresh fails, so changes the session
    // service made to stored credentials are kept.
    _settings = result.Settings;

    if (result.Success && result.Payload is not null)
    {
        _currentRefreshToken = result.Payload.RefreshToken;
        // The user is only replaced when one is already set, so a refresh before login does not
        // create a signed-in state.
        if (_currentUser is not null)
        {
            _currentUser = result.Payload.User;
            InvokeOnUi(() => _mainForm?.SetCurrentUsername(_currentUser.Username));
        }
        return true;
    }

    // Only an invalidated session clears the token and user; a transient failure also returns
    // false but leaves the local session in place for a later retry.
    if (result.Invalidated)
    {
        _apiClient.SetAccessToken(string.Empty);
        _currentRefreshToken = string.Empty;
        _currentUser = null;
        _followedDeveloperIds = [];
    }

    return false;
}

/// <summary>
/// 确保主窗口可见：已登录时显示主界面，否则显示或激活登录窗口。
/// </summary>
/// <returns>主窗口显示完成后的异步任务。</returns>
internal async Task EnsureMainWindowVisibleAsync()
{
    // Once signed in, the main form is rebuilt rather than re-shown.
    if (_currentUser is not null)
    {
        ShowMainForm(_currentUser);
        return;
    }

    // A disposed login form cannot be shown again, so a new one is built in that case.
    if (_loginForm is null || _loginForm.IsDisposed)
    {
        ShowLoginForm();
        return;
    }

    _applicationContext.ShowForm(_loginForm);
    _loginForm.BringToFront();
    _loginForm.Activate();
    await Task.CompletedTask;
}

/// <summary>
/// 静默检查平台更新，并仅在发现新版本时弹窗确认。
/// </summary>
/// <param name="trigger">本次检查触发来源。</param>
/// <param name="announcedVersion">实时事件通知的平台客户端版本号。</param>
/// <returns>检查完成后的异步任务。</returns>
private async Task CheckPlatformUpdateAsync(string trigger = "startup", string? announcedVersion = null)
{
    // Reentrancy guard: a second trigger arriving while a check runs is logged and dropped instead
    // of queued.
    lock (_platformUpdateSync)
    {
        if (_platformUpdateCheckInProgress)
        {
            _logService.Info("platform_update.check.skipped", "平台更新检查已在进行中，忽略重复触发。",
            new Dictionary<string, object?>
            {
            ["trigger"] = trigger,
            ["announced_version"] = announcedVersion
            });
            return;
        }

        _platformUpdateCheckInProgress = true;
    }

    try
    {
        var currentVersion = GetCurrentPlatformClientVersion();
        _logService.Info("platform_update.check.begin", "开始检查平台客户端更新。", new Dictionary<string, object?>
        {
        ["trigger"] = trigger,
        ["announced_version"] = announcedVersion,
        ["current_version"] = currentVersion
        });

        // ConfigureAwait(true) keeps the continuation on the UI context, which the message box and
        // progress session below need.
        var latest = await _platformUpdateService.CheckForUpdateAsync(_apiClient, currentVersion).ConfigureAwait(true);
        // A check that finds a release still stops here if the main window is gone or another
        // blocking task is running.
        if (latest is null || _mainForm is null || HasBlockingTasks)
        {
            _logService.Info("platform_update.check.noop", "本次平台客户端更新检查无需继续。", new Dictionary<string, object?>
            {
                ["trigger"] = trigger,
                ["announced_version"] = announcedVersion,
                ["current_version"] = currentVersion,
                ["has_latest"] = latest is not null,
                ["has_main_form"] = _mainForm is not null,
                ["has_blocking_tasks"] = HasBlockingTasks
            });
            return;
        }

        if (VersionHelper.Compare(latest.Version, currentVersion) <= 0)
        {
            _logService.Info("platform_update.check.stale", "服务端返回的平台版本不高于当前客户端版本，忽略提示。",
            new Dictionary<string, object?>
            {
            ["trigger"] = trigger,
            ["announced_version"] = announcedVersion,
            ["current_version"] = currentVersion,
            ["latest_version"] = latest.Version
            });
            return;
        }

        lock (_platformUpdateSync)
        {
            // The version is recorded before the dialog is shown, so a declined prompt is not
            // shown again for the same version during this session.
            if (string.Equals(_lastPromptedPlatformUpdateVersion, latest.Version, StringComparison.OrdinalIgnoreCase))
            {
                _logService.Info("platform_update.prompt.skipped", "当前会话已提示过同版本平台更新，忽略重复弹框。",
                new Dictionary<string, object?>
                {
                ["trigger"] = trigger,
                ["announced_version"] = announcedVersion,
                ["latest_version"] = latest.Version
                });
                return;
            }

            _lastPromptedPlatformUpdateVersion = latest.Version;
        }

        // Size is shown in MB with two decimals; for example 52428800 bytes / 1024 / 1024 gives
        // 50.00.
        var promptResult = System.Windows.Forms.MessageBox.Show(
            $"检测到新的平台客户端版本 {latest.Version}。\n\n更新包大小：{latest.PackageSizeBytes / 1024d / 1024d:F2} MB\n\n是否现在更新？",
            "汪汪游戏平台",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Information);
        if (promptResult != System.Windows.Forms.DialogResult.Yes)
        {
            _logService.Info("platform_update.prompt.declined", "用户取消了平台客户端更新。", new Dictionary<string, object?>
            {
                ["trigger"] = trigger,
                ["latest_version"] = latest.Version,
                ["current_version"] = currentVersion
            });
            return;
        }

        // The controller supplies the cancellation token for the update and is disposed when this
        // try block leaves.
        using var executionController = new TaskExecutionController();
        var progressSession = _taskProgressManager.CreateSession(_mainForm, new TaskProgressOptions
        {
            Title = "更新平台客户端",
            InitialMessage = "正在准备更新平台客户端",
            InitialStatus = "正在准备平台更新",
            Kind = TaskProgressKind.Download,
            ResourceKey = "platform-update",
            ExecutionController = executionController,
            ConfirmCancel = () =>
                System.Windows.Forms.MessageBox.Show(
                    "确定取消当前平台更新任务吗？",
                    "汪汪游戏平台",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes
        });

        try
        {
            // An initial 0% update is made so the session shows progress before the updater
            // reports any phase.
            progressSession.Update("正在准备更新平台客户端", 0, "正在准备平台更新包…", "正在准备平台更新");
            await _platformUpdateService.PrepareAndLaunchUpdaterAsync(
                _apiClient,
                latest,
                (phase, percent, detail) =>
                {
                    // Each phase reported by the update service is mapped to a readable message;
                    // the detail text is appended to the display line only when it is not blank.
                    var message = GetProgressMessage(phase);
                    var displayMessage = string.IsNullOrWhiteSpace(detail) ? $"{message} {percent}%" : $"{message} {percent}% {detail}";
                    progressSession.Update(message, percent, detail, displayMessage);
                },
                executionController,
                executionController.CancellationToken).ConfigureAwait(true);
            _logService.Info("platform_update.prepare.succeeded", "平台客户端更新包已准备完成，准备退出并交给 updater。", new Dictionary<string, object?>
            {
                ["trigger"] = trigger,
                ["latest_version"] = latest.Version,
                ["current_version"] = currentVersion
            });

            // After a successful preparation the background service is shut down first, then the
            // app exits with the blocking-task prompt bypassed so the updater can take over
            // without a confirmation dialog.
            progressSession.Complete("平台更新包已准备完成。", "平台更新包已准备完成，正在重新启动软件。");
            await TryShutdownBackgroundServiceAsync().ConfigureAwait(true);
            await HandleExitAsync(bypassActionCheck: true).ConfigureAwait(true);
            return;
        }
        finally
        {
            // The progress session is disposed whether preparation succeeds, fails or is canceled.
            progressSession?.Dispose();
        }
    }
    catch (OperationCanceledException)
    {
        // A cancellation from the progress dialog ends up here and is logged as a warning, not an
        // error.
        _logService.Warning("platform_update.canceled", "平台客户端更新已取消。", new Dictionary<string, object?>
        {
            ["trigger"] = trigger,
            ["announced_version"] = announcedVersion
        });
    }
    catch (Exception exception)
    {
        _logService.Error("platform_update.failed", "平台客户端更新检查或准备失败。", new Dictionary<string, object?>
        {
            ["trigger"] = trigger,
            ["announced_version"] = announcedVersion
        }, exception);
    }
    finally
    {
        // The flag is cleared in finally under the same lock, so every exit path allows the next
        // check, including early returns and exceptions.
        lock (_platformUpdateSync)
        {
            _platformUpdateCheckInProgress = false;
        }
    }
}

/// <summary>
/// 登出当前账号，清空本地认证会话，并返回登录页等待下一次输入账号密码。
/// </summary>
/// <returns>登出完成后的异步任务。</returns>
private async Task HandleLogoutAsync()
{
    // The confirmation only appears when blocking tasks exist; otherwise logout goes ahead at
    // once.
    if (HasBlockingTasks)
    {
        var confirmResult = System.Windows.Forms.MessageBox.Show(
            "当前仍有任务正在运行。\n\n如果继续退出登录，正在进行的下载、上传和更新都会立即中止。\n\n是否仍然退出登录？",
            "汪汪游戏平台",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning);
        if (confirmResult != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }
    }

    try
    {
        // Server-side logout is only tried when a refresh token is held.
        if (!string.IsNullOrWhiteSpace(_currentRefreshToken))
        {
            await _apiClient.LogoutAsync(_currentRefreshToken).ConfigureAwait(true);
        }
    }
    catch
    {
        // 登出接口失败时仍然清空本地会话，避免用户卡在已登录界面。
    }

    // Local state is cleared after the server call whatever its outcome; the cached personal
    // center items and the admin form are dropped so the next account starts fresh.
    _apiClient.SetAccessToken(string.Empty);
    _currentRefreshToken = string.Empty;
    _currentUser = null;
    _followedDeveloperIds = [];
    _personalCenterItemsCache = [];
    // ClearSession returns the settings to use from now on, which replace the current object.
    _settings = _authSessionService.ClearSession(_settings);
    _adminForm?.Close();
    _adminForm = null;
    ShowLoginForm();
}

/// <summary>
/// 关闭窗口并退出整个应用程序。
/// </summary>
/// <returns>退出完成后的异步任务。</returns>
private async Task HandleExitAsync(bool bypassActionCheck = false)
{
    // The update flow passes bypassActionCheck so the exit it triggers does not stop on the
    // confirmation dialog.
    if (HasBlockingTasks && !bypassActionCheck)
    {
        var confirmResult = System.Windows.Forms.MessageBox.Show(
            "当前仍有任务正在运行。\n\n如果现在退出软件，正在进行的下载、上传和更新都会立即中止。\n\n是否仍然退出软件？",
            "汪汪游戏平台",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Warning);
        if (confirmResult != System.Windows.Forms.DialogResult.Yes)
        {
            return;
        }
    }

    // The shutdown state is reported before the bridge is canceled, and the call is not awaited.
    UpdateRealtimeClientStateAsync("shutting_down");
    _realtimeBridgeCancellationSource?.Cancel();
    _adminForm?.Close();
    // AllowClose is called before Close so the main form's close goes through.
    _mainForm?.AllowClose();
    _mainForm?.Close();
    _loginForm?.Close();
    // The application context is told to exit after all the forms have been closed.
    _applicationContext.ExitApplication();
    await Task.CompletedTask;
}

/// <summary>
/// Maps an update phase name to a progress message; for example "verify" gives the archive check
/// text, and any unknown phase falls back to the generic processing text.
/// </summary>
private string GetProgressMessage(string phase)
{
    return phase switch
    {
        "download" => "正在下载游戏",
        "verify" => "正在校验压缩包",
        "extract" => "正在解压游戏",
        "replace" => "正在替换游戏文件",
        "platform_download" => "正在下载平台更新",
        "platform_verify" => "正在校验平台更新包",
        "platform_extract" => "正在解压平台更新包",
        _ => "正在处理"
    };
}

/// <summary>
/// Calls from a background thread are queued to the main form with BeginInvoke and return at once;
/// when there is no main form, or the caller is already on the UI thread, the action runs inline.
/// </summary>
private void InvokeOnUi(Action action)
{
    if (_mainForm is not null && _mainForm.InvokeRequired)
    {
        _mainForm.BeginInvoke(action);
        return;
    }

    action();
}

/// <summary>
/// Returns a task that completes when the async action finishes on the UI thread;
/// RunContinuationsAsynchronously stops awaiters from resuming inline inside the completion call.
/// </summary>
private Task InvokeOnUiAsync(Func<Task> action)
{
    var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // The async lambda becomes an Action, so its exceptions are caught and moved onto the returned
    // task instead of escaping unobserved.
    InvokeOnUi(async () =>
    {
        try
        {
            await action().ConfigureAwait(true);
            completionSource.SetResult();
        }
        catch (Exception exception)
        {
            completionSource.SetException(exception);
        }
    });
    return completionSource.Task;
}

private async Task HandleGameReleasePublishedAsync(GameReleasePublishedEvent gameEvent)
{
    // A miss may only mean the in-memory index is stale, so it is reloaded once before the event
    // is treated as one for an uninstalled game.
    if (!_libraryIndex.TryGetValue(gameEvent.GameId, out var installedRecord))
    {
        ReloadLibraryIndex();
    }

    if (!_libraryIndex.TryGetValue(gameEvent.GameId, out installedRecord))
    {
        _logService.Info("realtime.game_update.skipped", "客户端忽略了未安装游戏的更新事件。", new Dictionary<string, object?>
        {
            ["game_id"] = gameEvent.GameId,
            ["title"] = gameEvent.Title
        });
        return;
    }

    // Release ids are compared, not version strings; an event with release 12 against installed
    // release 12 is skipped.
    if (gameEvent.ReleaseId <= installedRecord.ReleaseId)
    {
        _logService.Info("realtime.game_update.skipped", "客户端忽略了已安装最新版本的重复更新事件。", new Dictionary<string, object?>
        {
            ["game_id"] = gameEvent.GameId,
            ["title"] = gameEvent.Title,
            ["event_release_id"] = gameEvent.ReleaseId,
            ["installed_release_id"] = installedRecord.ReleaseId,
            ["installed_version"] = installedRecord.Version
        });
        return;
    }

    // A game that already has an active download or update task is left alone.
    if (IsGameTaskActive(gameEvent.GameId))
    {
        _logService.Info("realtime.game_update.skipped", "客户端忽略了正在执行任务的游戏更新事件。", new Dictionary<string, object?>
        {
            ["game_id"] = gameEvent.GameId,
            ["title"] = gameEvent.Title
        });
        return;
    }

    var isGameRunning = IsInstalledGameRunning(installedRecord);
    // The behavior text describes what will happen next and matches the checks below;
    // DownloadAndInstallWhenIdle with the game running only notifies.
    var behavior = _settings.AutoUpdateMode switch
    {
        AutoUpdateMode.NotifyOnly => "仅提醒，不会自动下载",
        AutoUpdateMode.DownloadAndInstallWhenIdle => isGameRunning ? "暂不自动更新，因为游戏仍在运行" : "开始下载并在游戏未运行时自动安装",
        _ => "暂不处理，因为自动更新已关闭"
    };
    // The message names the developer only when the user follows them.
    var sourceText = IsFollowingDeveloper(gameEvent.DeveloperUserId)
        ? $"你关注的开发者 {gameEvent.DeveloperUsername} 发布的"
        : "你游戏库中的";

    _logService.Info("realtime.game_update.notify", "客户端准备提示游戏更新。", new Dictionary<string, object?>
    {
        ["game_id"] = gameEvent.GameId,
        ["title"] = gameEvent.Title,
        ["version"] = gameEvent.Version,
        ["mode"] = _settings.GameUpdateNotificationMode.ToString(),
        ["auto_update_mode"] = _settings.AutoUpdateMode.ToString(),
        ["game_is_running"] = isGameRunning,
        ["has_blocking_tasks"] = HasBlockingTasks
    });

    NotifyUser(
        _settings.GameUpdateNotificationMode,
        "汪汪游戏平台",
        $"{sourceText}《{gameEvent.Title}》有更新了，版本号为 {gameEvent.Version}，已根据你的设置{behavior}。");

    // Installing automatically needs three things at once: the idle-install mode, the game not
    // running, and no blocking task.
    if (_settings.AutoUpdateMode != AutoUpdateMode.DownloadAndInstallWhenIdle || isGameRunning || HasBlockingTasks)
    {
        return;
    }

    // The selected game's summary is reused when it matches the event; otherwise a minimal summary
    // is built from the install record and the event's release id.
    var selectedGame = _mainForm?.SelectedGame;
    if (selectedGame?.Id == gameEvent.GameId)
    {
        await UpdateInstalledGameAsync(selectedGame, false).ConfigureAwait(true);
        return;
    }

    await UpdateInstalledGameAsync(
        new GameSummary
        {
            Id = gameEvent.GameId,
            Title = installedRecord.Title,
            CurrentReleaseId = gameEvent.ReleaseId
        },
        false).ConfigureAwait(true);
}

private Task HandlePlatformClientReleasePublishedAsync(PlatformClientReleasePublishedEvent platformEvent)
{
    var currentVersion = GetCurrentPlatformClientVersion();
    // Events for the current or an older version are dropped before any state changes.
    if (VersionHelper.Compare(platformEvent.Version, currentVersion) <= 0)
    {
        _logService.Info("platform_update.event.ignored", "客户端忽略了当前版本或更旧版本的平台更新事件。",
        new Dictionary<string, object?>
        {
        ["event_version"] = platformEvent.Version,
        ["current_version"] = currentVersion
        });
        return Task.CompletedTask;
    }

    lock (_platformUpdateSync)
    {
        // This duplicate check uses its own last-notified version, separate from the last-prompted
        // one, so the notice and the update dialog are each shown at most once per version.
        if (string.Equals(_lastNotifiedPlatformUpdateVersion, platformEvent.Version, StringComparison.OrdinalIgnoreCase))
        {
            _logService.Info("platform_update.event.duplicate", "客户端忽略了重复的平台更新事件通知。",
            new Dictionary<string, object?>
            {
            ["event_version"] = platformEvent.Version,
            ["current_version"] = currentVersion
            });
            return Task.CompletedTask;
        }

        _lastNotifiedPlatformUpdateVersion = platformEvent.Version;
    }

    NotifyUser(
        _settings.PlatformUpdateNotificationMode,
        "汪汪游戏平台",
        $"检测到新的平台客户端版本 {platformEvent.Version}，已根据你的设置开始检查平台更新。");
    // The check starts fire-and-forget with the realtime trigger, so this handler returns at once;
    // the in-progress guard absorbs overlapping calls.
    _ = CheckPlatformUpdateAsync("realtime", platformEvent.Version);
    return Task.CompletedTask;
}

private Task HandleUploadPermissionReviewedAsync(UploadPermissionReviewedEvent permissionEvent)
{
    // The personal center cache is cleared so the next open loads the new permission status.
    _personalCenterItemsCache = [];
    var resultText = permissionEvent.Approved ? "已通过" : "已被拒绝";
    // The review comment is appended only when it is not blank; Trim removes the trailing space
    // left by the sentence join when there is none.
    var commentText = string.IsNullOrWhiteSpace(permissionEvent.ReviewComment)
        ? string.Empty
        : $" 审核意见：{permissionEvent.ReviewComment}";

    NotifyUser(
        _settings.UploadPermissionNotificationMode,
        "汪汪游戏平台",
        $"你为《{permissionEvent.GameName}》提交的上传权限申请{resultText}。{commentText}".Trim());
    return Task.CompletedTask;
}

private Task HandleSubmissionReviewedAsync(SubmissionReviewedEvent submissionEvent)
{
    // Only an approved submission mentions the published version number.
    var resultText = submissionEvent.Approved
        ? $"已审核通过，并已发布版本 {submissionEvent.Version}"
        : "已被拒绝";
    var commentText = string.IsNullOrWhiteSpace(submissionEvent.ReviewComment)
        ? string.Empty
        : $" 审核意见：{submissionEvent.ReviewComment}";

    NotifyUser(
        _settings.SubmissionStatusNotificationMode,
        "汪汪游戏平台",
        $"你的投稿《{submissionEvent.Title}》{resultText}。{commentText}".Trim());
    return Task.CompletedTask;
}

private Task HandleFollowedDeveloperGamePublishedAsync(FollowedDeveloperGamePublishedEvent gameEvent)
{
    NotifyUser(
        _settings.FollowedDeveloperNotificationMode,
        "汪汪游戏平台",
        $"你关注的开发者 {gameEvent.DeveloperUsername} 发布了新游戏《{gameEvent.GameTitle}》。");
    return Task.CompletedTask;
}

/// <summary>
/// A game counts as running when any process locks its executable or its install folder; blank
/// paths are left out of the query.
/// </summary>
private bool IsInstalledGameRunning(InstalledGameRecord record)
{
    var paths = new List<string>();
    if (!string.IsNullOrWhiteSpace(record.ExecutablePath))
    {
        paths.Add(record.ExecutablePath);
    }

    if (!string.IsNullOrWhiteSpace(record.InstallDir))
    {
        paths.Add(record.InstallDir);
    }

    return _lockingProcessService.FindLockingProcesses(paths).Count > 0;
}

/// <summary>
/// Every notification is logged before dispatch, including those the mode then ignores.
/// </summary>
private void NotifyUser(NotificationMode mode, string title, string message)
{
    _logService.Info("notification.dispatch", "客户端准备处理通知。", new Dictionary<string, object?>
    {
        ["mode"] = mode.ToString(),
        ["title"] = title,
        ["message"] = message
    });

    // Only SoundOnly and Toast produce output; every other mode value just logs that the notice
    // was ignored.
    switch (mode)
    {
        case NotificationMode.SoundOnly:
            PlayNotificationSound();
            break;
        case NotificationMode.Toast:
            _applicationContext.ShowTrayNotification(title, message, System.Windows.Forms.ToolTipIcon.Info);
            break;
        default:
            _logService.Info("notification.ignored", "当前通知已按设置忽略。", new Dictionary<string, object?>
            {
                ["mode"] = mode.ToString()
            });
            break;
    }
}

private void PlayNotificationSound()
{
    Services.NotificationSoundPlayer.PlayDefault(_logService);
}

/// <summary>
/// The file version is tried first, then the product version, then a fixed fallback; blank
/// candidates, and any that throw while being parsed or formatted as four parts, are skipped.
/// </summary>
private static string GetCurrentPlatformClientVersion()
{
    var versionInfo = FileVersionInfo.GetVersionInfo(RuntimeInfo.ExecutablePath);
    foreach (var candidate in new[]
    {
        versionInfo.FileVersion,
        versionInfo.ProductVersion,
        "1.1.3.2"
    })
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            continue;
        }

        try
        {
            return VersionHelper.Parse(candidate).ToString(4);
        }
        catch
        {
            continue;
        }
    }

    // Reached only when every candidate fails, including the fallback string itself.
    return "1.1.3.2";
}
}
