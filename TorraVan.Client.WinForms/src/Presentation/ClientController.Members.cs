/*
 * Handles startup, sign-in, registration and password reset, the game list and its primary action,
 * game detail and developer dialogs, server-side library reconciliation, cloud-save restore before
 * launch, and uploading a new game release. Start registers the token refresh handler, restores a
 * saved session on the pool, and then shows the login window, starts a protocol launch with no
 * window, or opens the main window. The shared _libraryIndex, the task progress manager and
 * _actionInProgress drive every row status and action label. UpdateActionState re-renders the list
 * whenever those statuses drift from what ShowGames last drew. Upload progress crosses threads
 * through a locked snapshot that a UI timer renders.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.CloudSaves;
using TorraVan.Client.Services.Shell;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Tasks;

namespace TorraVan.Client.WinForms.Presentation;

/// <summary>
/// The latest chunked-upload progress, written from pool threads and rendered by the UI timer.
/// </summary>
internal sealed record UploadProgressSnapshot(int Percent, string Detail, string Message);

public sealed partial class ClientController
{
    /// <summary>
    /// Bumped by every list load, so a slower earlier response never overwrites a newer one.
    /// </summary>
    private int _gamesLoadVersion;
    /// <summary>
    /// Together with the two lists below, this records what ShowGames last rendered and on which
    /// window, so UpdateActionState can detect stale row statuses.
    /// </summary>
    private MainForm? _gamesShownOn;
    private List<GameSummary> _gamesShown = [];
    private List<string> _gameStatusesShown = [];
    /// <summary>
    /// Set only while SetGames runs, so an UpdateActionState reached during rendering does not
    /// start a nested ShowGames.
    /// </summary>
    private bool _renderingGames;

    /// <summary>
    /// True while a foreground action runs or any tracked task is active.
    /// </summary>
    private bool HasBlockingTasks => _actionInProgress || _taskProgressManager.HasActiveTasks;

    /// <summary>
    /// A protocol launch is recognised solely by the SuppressUserInterface launch option.
    /// </summary>
    private bool IsProtocolLaunchRequest => _applicationContext.LaunchOptions.SuppressUserInterface;

    /// <summary>
    /// Runs inside the application context's constructor, before the message loop. Session restore
    /// runs on the pool and is waited for, so the first window shown is already the right one.
    /// </summary>
    public void Start()
    {
        // Registered before the session restore below, which calls the same
        // RefreshMainApiSessionAsync.
        _apiClient.SetAccessTokenRefreshHandler(RefreshMainApiSessionAsync);
        _pendingLaunchGameId = _applicationContext.LaunchOptions.LaunchGameId;
        _pendingOpenGameDetailId = _applicationContext.LaunchOptions.OpenGameDetailId;
        // A detail page requested on the command line only reports failures in the status bar.
        _pendingOpenGameDetailSilent = _pendingOpenGameDetailId.HasValue;
        _settings = _settingsManager.Load();
        _logService.Info("app.start", "客户端启动。", new Dictionary<string, object?>
        {
            ["launch_game_id"] = _pendingLaunchGameId,
            ["open_game_detail_id"] = _pendingOpenGameDetailId,
            ["auto_login"] = _settings.AutoLogin
        });

        // Each bootstrap step is wrapped so that a failure is logged under its own event type and
        // startup continues.
        RunBestEffort("protocol.register_failed", "注册 torravan 协议失败。", () => _protocolRegistrationService.EnsureRegistered());
        RunBestEffort("background.bootstrap_failed", "启动后台服务失败。", EnsureBackgroundServiceBootstrap);
        RunBestEffort("library.index_load_failed", "读取本地游戏库索引失败。", ReloadLibraryIndex);

        UserProfile? user = null;
        if (_settings.AutoLogin && !string.IsNullOrWhiteSpace(_settings.RefreshToken))
        {
            try
            {
                // The async work runs on the pool and the constructor blocks on it, so no
                // continuation needs the thread that is waiting. A refresh that returns false
                // yields a null user.
                user = Task.Run(async () => await RefreshMainApiSessionAsync(CancellationToken.None).ConfigureAwait(false)
                    ? await _apiClient.GetMeAsync().ConfigureAwait(false)
                    : null).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                // Any failure leaves user null, which leads to the login window below.
                _logService.Warning("auth.restore_failed", "恢复登录会话失败。", new Dictionary<string, object?> { ["message"] = exception.Message });
            }
        }

        // No restored session: only the login window is shown, and a pending protocol launch waits
        // for a later sign-in.
        if (user is null)
        {
            ShowLoginForm();
            return;
        }

        // A protocol launch with a live session starts the game without any window and exits.
        if (IsProtocolLaunchRequest)
        {
            // _currentUser must be set first, because TryLaunchPendingGameAsync returns at once
            // without it; the task is deliberately not awaited.
            _currentUser = user;
            _ = TryLaunchPendingGameAsync();
            return;
        }

        ShowMainForm(user);
    }

    /// <summary>
    /// Runs an action and logs only the exception message on failure; the exception never reaches
    /// the caller.
    /// </summary>
    private void RunBestEffort(string eventType, string message, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _logService.Warning(eventType, message, new Dictionary<string, object?> { ["message"] = exception.Message });
        }
    }

    /// <summary>
    /// Tasks for a game are matched by the resource key game:{id}.
    /// </summary>
    private bool IsGameTaskActive(int gameId) => _taskProgressManager.IsResourceActive($"game:{gameId}");

    private bool IsFollowingDeveloper(int developerUserId) => _followedDeveloperIds.Contains(developerUserId);

    /// <summary>
    /// Example: installed ReleaseId 7 with CurrentReleaseId 9 gives update; a null CurrentReleaseId
    /// or an equal one gives launch; no record gives download. The action is disabled while any
    /// action runs or this game has an active task.
    /// </summary>
    private (string Text, bool Enabled) DescribePrimaryAction(GameSummary game)
    {
        var text = !_libraryIndex.TryGetValue(game.Id, out var record)
            ? "下载"
            : game.CurrentReleaseId is int releaseId && releaseId != record.ReleaseId ? "更新" : "启动";
        return (text, !_actionInProgress && !IsGameTaskActive(game.Id));
    }

    /// <summary>
    /// A running task takes precedence over the installed state, and the update check matches
    /// DescribePrimaryAction.
    /// </summary>
    private string DescribeGameStatus(GameSummary game)
    {
        if (IsGameTaskActive(game.Id))
        {
            return "任务进行中";
        }

        if (!_libraryIndex.TryGetValue(game.Id, out var record))
        {
            return "未安装";
        }

        return game.CurrentReleaseId is int releaseId && releaseId != record.ReleaseId ? "有可用更新" : $"已安装 {record.Version}";
    }

    private void UpdateActionState()
    {
        var mainForm = _mainForm;
        if (mainForm is null || mainForm.IsDisposed)
        {
            return;
        }

        // Row statuses (installed, update, running task) are redrawn when an install, update,
        // removal or task change has made them stale.
        if (!_renderingGames && ReferenceEquals(mainForm, _gamesShownOn) && !_gamesShown.Select(DescribeGameStatus).SequenceEqual(_gameStatusesShown))
        {
            // The re-render keeps the current selection by game Id and index, and only happens for
            // the window the list was drawn on.
            ShowGames(mainForm, _gamesShown, mainForm.SelectedGame?.Id, mainForm.SelectedGameIndex);
        }

        var game = mainForm.SelectedGame;
        if (game is null)
        {
            // With nothing selected the button shows download and stays disabled.
            mainForm.SetPrimaryAction("下载", false);
            return;
        }

        var (text, enabled) = DescribePrimaryAction(game);
        mainForm.SetPrimaryAction(text, enabled);
    }

    /// <summary>
    /// Three flags: a game is selected, it is in the local index, and it has a positive owner id.
    /// </summary>
    private MainFormContextState GetSelectedGameContextState()
    {
        var game = _mainForm?.SelectedGame;
        return new MainFormContextState(
            game is not null,
            game is not null && _libraryIndex.ContainsKey(game.Id),
            game?.OwnerUserId is > 0);
    }

    /// <summary>
    /// Not installed: download (asking for a library folder first); installed with another current
    /// release: update; otherwise launch.
    /// </summary>
    private async Task HandleGameActionAsync(GameSummary game)
    {
        // A library folder is only needed for a game that is not installed; if
        // EnsureLibraryDirectory throws, its message is shown as information and nothing else
        // runs.
        if (!_libraryIndex.ContainsKey(game.Id))
        {
            try
            {
                EnsureLibraryDirectory();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        // The index is queried again instead of reusing the first check; the three-way choice is
        // the same as in DescribePrimaryAction.
        if (!_libraryIndex.TryGetValue(game.Id, out var record))
        {
            await DownloadAndInstallGameAsync(game).ConfigureAwait(true);
        }
        else if (game.CurrentReleaseId is int releaseId && releaseId != record.ReleaseId)
        {
            await UpdateInstalledGameAsync(game).ConfigureAwait(true);
        }
        else
        {
            await LaunchInstalledGameAsync(game).ConfigureAwait(true);
        }

        // Redraws the row statuses and the button once the action has finished, whatever its
        // outcome.
        UpdateActionState();
    }

    private async Task<bool> HandleLoginAsync(string username, string password, bool rememberLogin, bool autoLogin)
    {
        try
        {
            // The username is trimmed and the password is sent exactly as typed.
            var payload = await _apiClient.LoginAsync(username.Trim(), password, "windows-winforms").ConfigureAwait(true);
            _currentRefreshToken = payload.RefreshToken;
            // The refresh token is always stored: the background service signs in with it.
            _settings.RememberLogin = rememberLogin || autoLogin;
            _settings.AutoLogin = autoLogin;
            // The last username is cleared when login is not remembered.
            _settings.LastUsername = _settings.RememberLogin ? payload.User.Username : string.Empty;
            _settings.RefreshToken = payload.RefreshToken;
            _settingsManager.Save(_settings);
            _logService.Info("auth.login.succeeded", "用户登录成功。", new Dictionary<string, object?> { ["username"] = payload.User.Username });

            // Captured before ShowMainForm and closed after it, so the main window is up before
            // the login window goes away.
            var loginForm = _loginForm;
            ShowMainForm(payload.User);
            if (loginForm is not null && !loginForm.IsDisposed)
            {
                loginForm.Close();
            }

            return true;
        }
        catch (ApiException exception)
        {
            // The failure log records only the username and HTTP status, never the password.
            _logService.Warning("auth.login.failed", "用户登录失败。", new Dictionary<string, object?> { ["username"] = username, ["status"] = (int)exception.StatusCode });
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    private async Task HandleRegisterAsync()
    {
        // Each prompt only appears if the previous one returned a value; cancelling or leaving any
        // step empty ends registration.
        var username = PromptText("注册账号", "请输入用户名", "用户名不能为空。");
        var email = username is null ? null : PromptText("注册账号", "请输入邮箱", "邮箱不能为空。");
        var password = email is null ? null : PromptText("注册账号", "请输入密码", "密码不能为空。", isPassword: true);
        if (username is null || email is null || password is null)
        {
            return;
        }

        try
        {
            var codeResponse = await _apiClient.SendRegisterEmailCodeAsync(username, email, password).ConfigureAwait(true);
            // Any server message about the sent code is placed above the code prompt.
            var code = PromptText("注册账号", JoinMessage(codeResponse.Message, $"请输入发送到 {email} 的邮箱验证码"), "验证码不能为空。");
            if (code is null)
            {
                return;
            }

            var response = await _apiClient.RegisterAsync(username, email, password, code).ConfigureAwait(true);
            // Falls back to a fixed success text when the server sends no message.
            MessageBox.Show(string.IsNullOrWhiteSpace(response.Message) ? "注册成功，请登录。" : response.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task HandleResetPasswordAsync()
    {
        // The prompt is prefilled with the last remembered username, which is empty when login is
        // not remembered.
        var username = PromptText("找回密码", "请输入用户名", "用户名不能为空。", value: _settings.LastUsername);
        if (username is null)
        {
            return;
        }

        try
        {
            var codeResponse = await _apiClient.SendResetPasswordEmailCodeAsync(username).ConfigureAwait(true);
            var code = PromptText("找回密码", JoinMessage(codeResponse.Message, "请输入邮箱验证码"), "验证码不能为空。");
            var newPassword = code is null ? null : PromptText("找回密码", "请输入新密码", "新密码不能为空。", isPassword: true);
            if (code is null || newPassword is null)
            {
                return;
            }

            var response = await _apiClient.ResetPasswordAsync(username, code, newPassword).ConfigureAwait(true);
            MessageBox.Show(string.IsNullOrWhiteSpace(response.Message) ? "密码已重置，请使用新密码登录。" : response.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Example: ("Code sent", "Enter code") gives "Code sent\nEnter code"; a null or blank server
    /// message gives the prompt alone.
    /// </summary>
    private static string JoinMessage(string? serverMessage, string prompt)
        => string.IsNullOrWhiteSpace(serverMessage) ? prompt : serverMessage + "\n" + prompt;

    /// <summary>
    /// Asks for one value over the login window. Returns null when cancelled or left empty (the
    /// empty case shows emptyMessage). Passwords are returned as typed, other values trimmed.
    /// </summary>
    private string? PromptText(string title, string prompt, string emptyMessage, bool isPassword = false, string value = "")
    {
        using var dialog = new TextInputDialog(title, prompt, value: value, isPassword: isPassword);
        // The dialog is owned by the login window while it is open, otherwise by the main window,
        // which may be null.
        var owner = _loginForm is { IsDisposed: false } ? _loginForm : (IWin32Window?)_mainForm;
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // Whitespace-only input counts as empty even for passwords, although passwords are not
        // trimmed.
        var text = isPassword ? dialog.Value : dialog.Value.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show(emptyMessage, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }

        return text;
    }

    private void HandleLoginPreferencesChanged(bool rememberLogin, bool autoLogin)
    {
        // Uses the same rule as login, where auto-login forces remember-login.
        _settings.RememberLogin = rememberLogin || autoLogin;
        _settings.AutoLogin = autoLogin;
        // Saved with RefreshTokenSaveMode.PreserveExisting, whereas the login path writes the new
        // token.
        _settingsManager.Save(_settings, RefreshTokenSaveMode.PreserveExisting);
    }

    private async Task InitializeMainScreenAsync()
    {
        // The status is set before loading starts; the window may already be gone, hence the null
        // check.
        _mainForm?.SetStatus("正在加载游戏列表…");
        await InitializeWorkspaceAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Installed: launch (cloud-save check first). Not installed: open the detail page instead. A
    /// protocol launch without a main window exits once the game has been handed over.
    /// </summary>
    private async Task TryLaunchPendingGameAsync()
    {
        // Needs both a pending id and a signed-in user.
        if (_pendingLaunchGameId is not int gameId || _currentUser is null)
        {
            return;
        }

        // The id is cleared before any await, so the launch request is consumed once.
        _pendingLaunchGameId = null;
        if (!_libraryIndex.ContainsKey(gameId))
        {
            // On a miss the index is reloaded from disk before the game is treated as not
            // installed.
            ReloadLibraryIndex();
        }

        if (!_libraryIndex.TryGetValue(gameId, out var record))
        {
            // A game that is not installed opens its detail page instead, and that request reports
            // failures in a message box.
            _pendingOpenGameDetailId = gameId;
            _pendingOpenGameDetailSilent = false;
            if (_mainForm is null)
            {
                // With no main window yet, the main window is shown and the pending detail id is
                // left set.
                ShowMainForm(_currentUser);
                return;
            }

            await TryOpenPendingGameDetailAsync().ConfigureAwait(true);
            return;
        }

        // The summary is built from the record with CurrentReleaseId equal to the installed
        // release, so it is treated as up to date and launched.
        await LaunchInstalledGameAsync(new GameSummary { Id = gameId, Title = record.Title, CurrentReleaseId = record.ReleaseId }).ConfigureAwait(true);
        if (IsProtocolLaunchRequest && _mainForm is null)
        {
            // A window-less protocol launch exits once the game has been handed over, bypassing
            // the running-action check.
            await HandleExitAsync(bypassActionCheck: true).ConfigureAwait(true);
        }
    }

    private async Task TryOpenPendingGameDetailAsync()
    {
        // The dialog flag stops a second detail dialog from opening while one is open or being
        // loaded.
        if (_mainForm is null || _currentUser is null || _gameDetailDialogOpen || _pendingOpenGameDetailId is not int gameId)
        {
            return;
        }

        // The id and the silent flag are consumed before the await, so each request runs at most
        // once.
        _pendingOpenGameDetailId = null;
        var silent = _pendingOpenGameDetailSilent;
        _pendingOpenGameDetailSilent = false;
        GameSummary game;
        var runPrimaryAction = false;
        // Set before the network call so a call made during the fetch returns early; the finally
        // below clears it on every path.
        _gameDetailDialogOpen = true;
        try
        {
            game = await _apiClient.GetGameSummaryAsync(gameId).ConfigureAwait(true);
            // The main window may have closed while the summary was loading.
            if (_mainForm is null)
            {
                return;
            }

            var (text, enabled) = DescribePrimaryAction(game);
            // The dialog only records the choice; the action runs after it has closed, with the
            // main window as owner of the progress window.
            using var dialog = new GameDetailDialog(
                game.Title,
                game.Description,
                text,
                enabled,
                () =>
                {
                    // Only records the choice; the action is read and run after the dialog has
                    // closed.
                    runPrimaryAction = true;
                    return Task.FromResult(true);
                },
                () => CopyShareLink(game));
            dialog.ShowDialog(_mainForm);
        }
        catch (Exception exception)
        {
            // Server errors use the server's wording, and other errors use the exception message.
            var message = exception is ApiException apiException ? ApiClient.ExtractErrorMessage(apiException) : exception.Message;
            _logService.Warning("game_detail.open_failed", "打开游戏详情失败。", new Dictionary<string, object?> { ["game_id"] = gameId, ["message"] = message });
            _mainForm?.SetStatus($"打开游戏详情失败：{message}");
            if (!silent)
            {
                MessageBox.Show(message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return;
        }
        finally
        {
            _gameDetailDialogOpen = false;
        }

        // Rechecked after the dialog closes, because an action or task may have started while it
        // was open.
        if (runPrimaryAction && !_actionInProgress && !IsGameTaskActive(game.Id))
        {
            await HandleGameActionAsync(game).ConfigureAwait(true);
        }
    }

    private async Task LoadGamesAsync(int? preferredGameId = null, int? preferredIndex = null)
    {
        var mainForm = _mainForm;
        if (mainForm is null)
        {
            return;
        }

        // Without a preference (filter change, refresh) the current selection is kept.
        preferredGameId ??= mainForm.SelectedGame?.Id;
        preferredIndex ??= mainForm.SelectedGameIndex;
        // Example: load 5 starts, then load 6; when 5 returns, _gamesLoadVersion is 6, so the
        // older result is dropped.
        var version = ++_gamesLoadVersion;
        mainForm.SetStatus("正在加载游戏列表…");
        // The second argument is always "all".
        var games = await _apiClient.ListGamesAsync(
            mainForm.SelectedCategoryId,
            "all",
            mainForm.SortKey,
            mainForm.SortOrder,
            mainForm.SearchText).ConfigureAwait(true);
        // Results are also dropped if the window was replaced or disposed during the request.
        if (version != _gamesLoadVersion || !ReferenceEquals(mainForm, _mainForm) || mainForm.IsDisposed)
        {
            return;
        }

        ShowGames(mainForm, games, preferredGameId, preferredIndex);
        mainForm.SetStatus(games.Count == 0 ? "没有找到游戏。" : $"共 {games.Count} 个游戏。");
        UpdateActionState();
    }

    private void ShowGames(MainForm mainForm, List<GameSummary> games, int? preferredGameId, int? preferredIndex)
    {
        // Stores the rendered list and the statuses computed by the same function passed to
        // SetGames, so later comparisons match what is on screen.
        _gamesShownOn = mainForm;
        _gamesShown = games;
        _gameStatusesShown = games.Select(DescribeGameStatus).ToList();
        _renderingGames = true;
        try
        {
            mainForm.SetGames(games, DescribeGameStatus, preferredGameId, preferredIndex);
        }
        finally
        {
            // Reset in finally so a throwing SetGames does not block later re-renders.
            _renderingGames = false;
        }
    }

    private async Task ViewSelectedGameDescriptionAsync()
    {
        var game = _mainForm?.SelectedGame;
        if (game is null)
        {
            return;
        }

        // Errors from the fetch are shown by RunUiActionAsync instead of propagating.
        await RunUiActionAsync(async () =>
        {
            // A fresh summary is fetched so the description reflects the server, not the listed
            // item.
            var detail = await _apiClient.GetGameSummaryAsync(game.Id).ConfigureAwait(true);
            using var dialog = new GameDescriptionDialog(detail.Title, detail.Description);
            dialog.ShowDialog(_mainForm);
        }).ConfigureAwait(true);
    }

    private async Task ViewSelectedGameReleaseHistoryAsync()
    {
        var game = _mainForm?.SelectedGame;
        if (game is null)
        {
            return;
        }

        await RunUiActionAsync(async () =>
        {
            var history = await _apiClient.GetGameReleaseHistoryAsync(game.Id).ConfigureAwait(true);
            // The current version is marked with a suffix, and a null changelog becomes empty
            // text.
            using var dialog = new SimpleRecordDialog(
                $"版本历史 - {game.Title}",
                ["版本", "发布时间", "更新日志"],
                history.Select(item => new[]
                {
                    item.IsCurrent ? $"{item.Version}（当前）" : item.Version,
                    UiText.FormatDateTime(item.CreatedAt),
                    item.Changelog ?? string.Empty
                }).ToList());
            dialog.ShowDialog(_mainForm);
        }).ConfigureAwait(true);
    }

    private async Task OpenSelectedDeveloperProfileAsync()
    {
        // Only a positive owner id opens a profile.
        if (_mainForm?.SelectedGame?.OwnerUserId is int developerUserId && developerUserId > 0)
        {
            await OpenDeveloperProfileAsync(developerUserId).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Fetches the profile and shows it with two callbacks: one lists the developer's games and one
    /// toggles following.
    /// </summary>
    private Task OpenDeveloperProfileAsync(int developerUserId) => RunUiActionAsync(async () =>
    {
        var profile = await _apiClient.GetDeveloperProfileAsync(developerUserId).ConfigureAwait(true);
        // The second argument is true only when the profile is not the current user's own.
        using var dialog = new DeveloperProfileDialog(
            profile,
            developerUserId != _currentUser?.Id,
            () => RunUiActionAsync(async () =>
            {
                var games = await _apiClient.ListDeveloperGamesAsync(developerUserId).ConfigureAwait(true);
                using var gamesDialog = new SimpleRecordDialog(
                    $"{profile.Username} 的发布",
                    ["游戏名", "下载量", "更新时间"],
                    games.Select(item => new[] { item.Title, item.DownloadCount.ToString(), UiText.FormatDateTime(item.UpdatedAt) }).ToList());
                gamesDialog.ShowDialog(_mainForm);
            }),
            async isFollowing =>
            {
                try
                {
                    // isFollowing is the state before the click, so true means unfollow.
                    var response = isFollowing
                        ? await _apiClient.UnfollowDeveloperAsync(developerUserId).ConfigureAwait(true)
                        : await _apiClient.FollowDeveloperAsync(developerUserId).ConfigureAwait(true);
                    // The local follow set changes only after the server call has succeeded.
                    if (isFollowing)
                    {
                        _followedDeveloperIds.Remove(developerUserId);
                    }
                    else
                    {
                        _followedDeveloperIds.Add(developerUserId);
                    }

                    // Clearing the personal center cache makes its next use fetch fresh data.
                    _personalCenterItemsCache = [];
                    // Reassigns the captured profile, so later toggles and errors return the
                    // refreshed one.
                    profile = await _apiClient.GetDeveloperProfileAsync(developerUserId).ConfigureAwait(true);
                    var fallback = isFollowing ? "已取消关注该开发者。" : "已关注该开发者。";
                    return new DeveloperFollowToggleResult(profile, string.IsNullOrWhiteSpace(response.Message) ? fallback : response.Message!);
                }
                catch (ApiException exception)
                {
                    MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // An API error returns the unchanged profile with an empty message; other
                    // exceptions leave the callback.
                    return new DeveloperFollowToggleResult(profile, string.Empty);
                }
            });
        dialog.ShowDialog(_mainForm);
    });

    /// <summary>
    /// Runs a UI job, showing server errors as the server words them.
    /// </summary>
    private static async Task RunUiActionAsync(Func<Task> action)
    {
        // ConfigureAwait(true) keeps the message boxes below on the UI thread.
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenSelectedGameDirectory()
    {
        var game = _mainForm?.SelectedGame;
        // No selection, no index record and a missing folder all lead to the same information box.
        if (game is null || !_libraryIndex.TryGetValue(game.Id, out var record) || !Directory.Exists(record.InstallDir))
        {
            MessageBox.Show("未找到该游戏的安装目录。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // With shell execute, a directory path opens in the system file browser.
            Process.Start(new ProcessStartInfo { FileName = record.InstallDir, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void CopySelectedGameShareLink()
    {
        var game = _mainForm?.SelectedGame;
        if (game is not null)
        {
            CopyShareLink(game);
        }
    }

    private void CopyShareLink(GameSummary game)
    {
        try
        {
            // The link is built from the game id alone.
            Clipboard.SetText(ProtocolRegistrationService.BuildGameDetailUrl(game.Id));
            _mainForm?.SetStatus($"已复制《{game.Title}》的分享链接。");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RemoveSelectedGameAsync()
    {
        var mainForm = _mainForm;
        var game = mainForm?.SelectedGame;
        if (mainForm is null || game is null)
        {
            return;
        }

        // Removal is refused while any action runs or this game has a download or update task.
        if (_actionInProgress || IsGameTaskActive(game.Id))
        {
            MessageBox.Show("当前游戏已有下载或更新任务正在执行。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // A cancellation from RemoveGameAsync is treated as backing out: focus returns to the
            // list and the state is not refreshed.
            await RemoveGameAsync(game, mainForm.FocusGameList).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            mainForm.FocusGameList();
            return;
        }

        UpdateActionState();
    }

    private async Task RefreshMainAsync()
    {
        if (_mainForm is null)
        {
            return;
        }

        // Order matters: the cache is cleared, then the local index and follows are reloaded, so
        // the new list's statuses use the fresh index.
        _personalCenterItemsCache = [];
        ReloadLibraryIndex();
        await RefreshFollowedDevelopersAsync().ConfigureAwait(true);
        await ReloadCategoriesAndGamesAsync().ConfigureAwait(true);
    }

    private async Task RefreshFollowedDevelopersAsync()
    {
        try
        {
            var follows = await _apiClient.ListFollowedDevelopersAsync().ConfigureAwait(true);
            // The set is replaced wholesale; on failure the previous set is kept.
            _followedDeveloperIds = follows.Select(item => item.UserId).ToHashSet();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logService.Warning("follows.refresh_failed", "刷新关注的开发者列表失败。", new Dictionary<string, object?> { ["message"] = exception.Message });
        }
    }

    /// <summary>
    /// Adds server index entries that this machine lacks but whose game folder is still present,
    /// and saves them into the local index. Local records always win.
    /// </summary>
    private async Task ReconcileLibraryIndexFromServerAsync()
    {
        // Without a library path there is nowhere to save records, so nothing is reconciled.
        if (string.IsNullOrWhiteSpace(_settings.GameLibraryPath))
        {
            return;
        }

        try
        {
            var entries = await _apiClient.GetMyLibraryIndexAsync().ConfigureAwait(true);
            var restored = new List<int>();
            foreach (var entry in entries)
            {
                // Skipped: invalid ids, games already in the local index (local wins), a missing
                // install folder, or an executable path that is given but absent. An empty
                // executable path is accepted.
                if (entry.GameId <= 0 || _libraryIndex.ContainsKey(entry.GameId) ||
                    string.IsNullOrWhiteSpace(entry.InstallDir) || !Directory.Exists(entry.InstallDir) ||
                    (!string.IsNullOrWhiteSpace(entry.ExecutablePath) && !File.Exists(entry.ExecutablePath)))
                {
                    continue;
                }

                // SaveRecord returns the updated index, which replaces _libraryIndex after each
                // restored entry.
                _libraryIndex = _libraryIndexService.SaveRecord(_settings.GameLibraryPath, new InstalledGameRecord
                {
                    GameId = entry.GameId,
                    ReleaseId = entry.InstalledReleaseId,
                    Title = entry.Title,
                    Version = entry.InstalledVersion,
                    EntryExecutable = entry.EntryExecutable,
                    InstallDir = entry.InstallDir,
                    ExecutablePath = entry.ExecutablePath,
                    SavePath = entry.SavePath,
                    PackageSha256 = entry.PackageSha256 ?? string.Empty,
                    InstalledAt = entry.InstalledAt
                });
                restored.Add(entry.GameId);
            }

            // The log is written even when no entry was restored.
            _logService.Info("library.sync.reconciled", "已根据服务器游戏库索引校对本地索引。", new Dictionary<string, object?>
            {
                ["server_count"] = entries.Count,
                ["restored_game_ids"] = restored.ToArray()
            });
            // Redraws any row whose installed status changed through the restored records.
            UpdateActionState();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logService.Warning("library.sync.reconcile_failed", "根据服务器游戏库索引校对本地索引失败。", new Dictionary<string, object?> { ["message"] = exception.Message });
        }
    }

    private void HandleUploadTaskUpdated(UploadTaskUpdatedEvent uploadTaskEvent)
    {
        // The cache is cleared for every status update, including queued and running ones.
        _personalCenterItemsCache = [];
        // Normalised before comparing, so " Failed " becomes "failed" and null becomes empty.
        var status = (uploadTaskEvent.Status ?? string.Empty).Trim().ToLowerInvariant();
        _logService.Info("realtime.upload_task.updated", "客户端收到上传任务状态更新。", new Dictionary<string, object?>
        {
            ["task_id"] = uploadTaskEvent.TaskId,
            ["task_type"] = uploadTaskEvent.TaskType,
            ["status"] = status
        });
        // Only finished tasks are worth a notification; queued and running updates are logged.
        if (status is not ("succeeded" or "failed"))
        {
            return;
        }

        var taskText = UiText.FriendlyUploadTaskType(uploadTaskEvent.TaskType);
        // A failure shows ErrorMessage, or StatusDetail when that is null, or an unknown-error
        // text.
        var message = status == "failed"
            ? $"你的{taskText}任务处理失败：{uploadTaskEvent.ErrorMessage ?? uploadTaskEvent.StatusDetail ?? "未知错误"}"
            : $"你的{taskText}任务已处理完成。{uploadTaskEvent.StatusDetail}";
        // Trimmed because a success message ends with an empty detail when none is given.
        NotifyUser(_settings.SubmissionStatusNotificationMode, "汪汪游戏平台", message.Trim());
    }

    /// <summary>
    /// Synchronous on purpose (the launch path calls it without awaiting): the check runs on the
    /// pool and is waited for; a restore shows a modal progress window whose own message loop keeps
    /// the UI alive. Returns false to abort the launch.
    /// </summary>
    private bool PrepareCloudSaveBeforeLaunch(InstalledGameRecord record)
    {
        // No check when cloud saves are off or the game declares no save path.
        if (!_settings.CloudSaveEnabled || string.IsNullOrWhiteSpace(record.SavePath))
        {
            return true;
        }

        CloudSaveSyncDecision decision;
        try
        {
            // The service call runs on the pool and is waited for synchronously, as described
            // above; any exception falls through to launching with the local save.
            decision = Task.Run(() => _cloudSaveService.PrepareBeforeLaunchAsync(_apiClient, record, _logService)).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            // An unreachable cloud never blocks playing with the local save.
            _logService.Warning("cloud_save.before_launch.failed", "启动前云存档检查失败，将使用本地存档启动。", new Dictionary<string, object?>
            {
                ["game_id"] = record.GameId,
                ["message"] = exception.Message
            });
            return true;
        }

        // Launch goes ahead unchanged without a remote record, or when there is neither a conflict
        // nor a restore to do.
        if (decision.Remote is not CloudSaveRecord remote || !(decision.HasConflict || decision.ShouldRestoreRemote))
        {
            return true;
        }

        // On a conflict the user chooses; keeping the local save launches without restoring.
        if (decision.HasConflict)
        {
            using var conflictDialog = new CloudSaveConflictDialog(record.Title, decision.LocalHash, remote);
            conflictDialog.ShowDialog(_mainForm);
            if (!conflictDialog.UseCloud)
            {
                return true;
            }
        }

        // The controller supplies pause, resume and cancel for the restore and is disposed when
        // this method returns.
        using var executionController = new TaskExecutionController();
        var result = RestoreCloudSave(record, remote, executionController);
        if (result.Restored)
        {
            _logService.Info("cloud_save.before_launch.restored", "启动前已恢复云端存档。", new Dictionary<string, object?> { ["game_id"] = record.GameId });
            return true;
        }

        _logService.Warning("cloud_save.before_launch.restore_failed", "启动前恢复云端存档失败。", new Dictionary<string, object?>
        {
            ["game_id"] = record.GameId,
            ["status"] = result.Status,
            ["message"] = result.Message
        });
        // No error box after a user cancel, but false is still returned, so the launch is aborted
        // either way.
        if (!executionController.IsCancellationRequested)
        {
            MessageBox.Show($"云存档恢复失败：{result.Message}", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        return false;
    }

    private CloudSaveRestoreResult RestoreCloudSave(InstalledGameRecord record, CloudSaveRecord remote, TaskExecutionController executionController)
    {
        ProgressDialog? dialog = null;
        // Called from the pool; progress is queued to the dialog and dropped when there is no
        // dialog, it is disposed, or its handle does not exist yet.
        void ReportProgress(string phase, int percent, string detail)
        {
            var target = dialog;
            if (target is null || target.IsDisposed || !target.IsHandleCreated)
            {
                return;
            }

            try
            {
                target.BeginInvoke(new Action(() =>
                {
                    // Rechecked inside the queued call because the dialog can close between
                    // queuing and running.
                    if (!target.IsDisposed)
                    {
                        target.UpdateProgress(percent, detail);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        // In silent display mode no window is created and the call below blocks until the restore
        // finishes.
        var silent = _settings.CloudSaveDownloadDisplayMode == TransferDisplayMode.Silent;
        if (!silent)
        {
            dialog = new ProgressDialog("恢复云存档", $"正在恢复《{record.Title}》的云存档");
        }

        var restoreTask = Task.Run(() => _cloudSaveService.RestoreFromCloudAsync(
            _apiClient,
            record,
            remote,
            ReportProgress,
            executionController,
            executionController.CancellationToken));
        if (dialog is null)
        {
            return restoreTask.GetAwaiter().GetResult();
        }

        using (dialog)
        {
            // Both pause and cancel are enabled; the pause callback toggles the controller and
            // mirrors the new state on the dialog.
            dialog.EnableTaskControls(
                true,
                true,
                () =>
                {
                    if (executionController.IsPaused)
                    {
                        executionController.Resume();
                    }
                    else
                    {
                        executionController.Pause();
                    }

                    dialog.SetPauseState(executionController.IsPaused);
                },
                executionController.Cancel);
            // Attached on Shown so the handle exists for BeginInvoke; if the restore has already
            // finished, the continuation runs at once and closes the dialog.
            dialog.Shown += (_, _) => restoreTask.ContinueWith(_ =>
            {
                try
                {
                    if (!dialog.IsDisposed)
                    {
                        dialog.BeginInvoke(new Action(dialog.CloseProgrammatically));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            });
            // The modal loop keeps the UI responsive while the pool task runs.
            dialog.ShowDialog(_mainForm);
        }

        // Closing the window by hand cancels the restore, which then ends without touching saves.
        if (!restoreTask.IsCompleted)
        {
            executionController.Cancel();
        }

        // After a cancel this still waits for the task to end and returns its result.
        return restoreTask.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Existing data means the save target is a file, or a directory with at least one entry; an
    /// empty directory or a null target counts as none.
    /// </summary>
    private static bool HasExistingSaveData(InstalledGameRecord record)
    {
        var target = ResolveSaveTarget(record);
        return target is not null &&
            (File.Exists(target) || (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()));
    }

    /// <summary>
    /// Any other value, including null, maps to the undisclosed label.
    /// </summary>
    private static string GenderLabel(string? gender) => gender switch
    {
        "male" => "男",
        "female" => "女",
        "other" => "其他",
        _ => "保密"
    };

    private async Task UploadLogsAsync()
    {
        try
        {
            // Uses CancellationToken.None, so the upload cannot be cancelled from here.
            await _clientLogUploadCoordinator.UploadCurrentSessionAsync(_apiClient, _logService, CancellationToken.None).ConfigureAwait(true);
            MessageBox.Show("日志已上传，感谢你的反馈。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ApiException exception)
        {
            MessageBox.Show("日志上传失败：" + ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            MessageBox.Show("日志上传失败：" + exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// A UI timer pushes the latest reported snapshot into the session, so pool-thread progress
    /// never touches the window directly and repeated identical snapshots are skipped.
    /// </summary>
    private void StartUploadProgressLoop(TaskProgressSession progressSession, string title)
    {
        // Any previous loop is stopped first, so only one timer renders upload progress at a time.
        StopUploadProgressLoop();
        // A UI timer ticks on the UI thread, every 150 ms here.
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) =>
        {
            UploadProgressSnapshot? snapshot;
            // Shares the lock with ReportUploadProgress. Record equality compares values, so a
            // snapshot equal to the last rendered one is skipped.
            lock (_uploadProgressSync)
            {
                snapshot = _uploadProgressSnapshot;
                if (snapshot is null || snapshot == _lastRenderedUploadProgress)
                {
                    return;
                }

                _lastRenderedUploadProgress = snapshot;
            }

            // Example: title "Uploading", 40 and empty detail give "Uploading 40%"; with detail
            // "3/10" it becomes "Uploading 40% 3/10".
            var statusText = string.IsNullOrWhiteSpace(snapshot.Detail)
                ? $"{title} {snapshot.Percent}%"
                : $"{title} {snapshot.Percent}% {snapshot.Detail}";
            // The session is updated outside the lock, so pool threads never wait on UI work.
            progressSession.Update(snapshot.Message, snapshot.Percent, snapshot.Detail, statusText);
        };
        _uploadProgressTimer = timer;
        timer.Start();
    }

    private void ReportUploadProgress(int percent, string detail, string message)
    {
        lock (_uploadProgressSync)
        {
            // Only the newest report is kept; a null detail becomes empty so equal reports compare
            // equal.
            _uploadProgressSnapshot = new UploadProgressSnapshot(percent, detail ?? string.Empty, message);
        }
    }

    /// <summary>
    /// Clears both snapshots, so a later loop never renders a leftover value.
    /// </summary>
    private void StopUploadProgressLoop()
    {
        _uploadProgressTimer?.Stop();
        _uploadProgressTimer?.Dispose();
        _uploadProgressTimer = null;
        lock (_uploadProgressSync)
        {
            _uploadProgressSnapshot = null;
            _lastRenderedUploadProgress = null;
        }
    }

    /// <summary>
    /// Maps 0–100 into start–end: 50 in 0–96 gives 48; 150 is clamped to 100 and gives 96; -5 gives
    /// 0.
    /// </summary>
    private static int MapUploadStageProgress(int percent, int start, int end)
        => start + (int)Math.Round((end - start) * Math.Max(0, Math.Min(100, percent)) / 100d);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the digest ApiClient sends for a manifest.
    /// </summary>
    private static string ComputeSha256Hex(string value)
    {
        // Null text hashes as empty, and each byte becomes two lowercase hex digits.
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return string.Concat(hash.Select(item => item.ToString("x2")));
    }

    /// <summary>
    /// ToList materialises the rows once, so later enumerations do not re-run the projection.
    /// </summary>
    private static IEnumerable<string[]> BuildSubmissionRows(IReadOnlyList<SubmissionRecord> records)
        => records.Select(item => new[]
        {
            item.Title,
            item.Version,
            UiText.FriendlyReviewStatus(item.Status),
            item.ReviewComment ?? string.Empty
        }).ToList();

    /// <summary>
    /// The submissions are fetched and then converted into display rows.
    /// </summary>
    private async Task<IEnumerable<string[]>> LoadSubmissionRowsAsync()
        => BuildSubmissionRows(await _apiClient.ListMySubmissionsAsync().ConfigureAwait(true));

    /// <summary>
    /// Uploads a new version of an approved game: the release dialog, then the chunked content and
    /// the release metadata under one upload task. True when submitted, so the list reloads.
    /// </summary>
    private async Task<bool> PrepareSubmissionUpdateDraftAsync(SubmissionRecord submission)
    {
        // Needs an open main window and a submission that already has a game id.
        if (_mainForm is null || submission.GameId is not int gameId)
        {
            return false;
        }

        var currentVersion = submission.Version;
        string? currentSavePath = null;
        try
        {
            // The current release prefills version and save path; an API error aborts before the
            // dialog opens.
            var release = await _apiClient.GetReleaseInfoAsync(gameId).ConfigureAwait(true);
            currentVersion = release.Version;
            currentSavePath = release.SavePath;
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        using var dialog = new GameReleaseDialog(currentVersion, currentSavePath, submission.Title, _uploadPackageInspector);
        if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return false;
        }

        // The payload is validated only after the dialog closes with OK; an error aborts without
        // uploading.
        var validationError = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            MessageBox.Show(validationError, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        var logData = new Dictionary<string, object?>
        {
            ["game_id"] = gameId,
            ["title"] = submission.Title,
            ["version"] = dialog.VersionText,
            ["package_path"] = dialog.PackagePath
        };
        using var executionController = new TaskExecutionController();
        // The session is keyed by upload:release:{gameId} and asks for confirmation before a
        // cancel.
        using var progressSession = _taskProgressManager.CreateSession(
            _mainForm,
            new TaskProgressOptions
            {
                Title = "上传游戏更新",
                InitialMessage = "正在上传游戏更新",
                InitialStatus = $"正在上传《{submission.Title}》的新版本",
                Kind = TaskProgressKind.Upload,
                ResourceKey = $"upload:release:{gameId}",
                ExecutionController = executionController,
                ConfirmCancel = () =>
                    MessageBox.Show("确定取消当前上传任务吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            });
        // Started before the upload and stopped in finally, so the timer never outlives this
        // method.
        StartUploadProgressLoop(progressSession, "正在上传游戏更新");
        try
        {
            _logService.Info("release.upload.begin", "开始上传游戏新版本。", logData);
            // The content stage fills 0–96 of the bar, and 97 marks the metadata submission.
            var manifest = await _chunkedContentUploadService.UploadPackageContentAsync(
                    _apiClient,
                    dialog.PackagePath,
                    (percent, detail) => ReportUploadProgress(MapUploadStageProgress(percent, 0, 96), detail, "正在上传文件清单和内容块"),
                    executionController,
                    _logService,
                    executionController.CancellationToken)
                .ConfigureAwait(true);
            // The manifest's hash is logged, not the manifest itself.
            logData["manifest_sha256"] = ComputeSha256Hex(manifest);
            ReportUploadProgress(97, "正在提交版本元数据…", "正在上传游戏更新");
            await _apiClient.CreateGameReleaseChunkedAsync(
                gameId,
                dialog.VersionText,
                dialog.SelectedEntryExecutable,
                dialog.SavePathText,
                dialog.AllowFileModifications,
                manifest,
                dialog.Changelog,
                executionController.CancellationToken).ConfigureAwait(true);
            _logService.Info("release.upload.succeeded", "游戏新版本提交成功。", logData);
            progressSession.Complete("游戏更新已提交。", "游戏更新已提交。");
            MessageBox.Show("游戏更新已提交。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        catch (OperationCanceledException)
        {
            _logService.Warning("release.upload.canceled", "游戏新版本上传已取消。", logData);
            // A cancel completes the session with no status text and returns false.
            progressSession.Complete("上传已取消。", null);
            return false;
        }
        catch (Exception exception)
        {
            var message = exception is ApiException apiException ? ApiClient.ExtractErrorMessage(apiException) : exception.Message;
            _logService.Error("release.upload.failed", "游戏新版本上传失败。", logData, exception);
            // The session shows the same message the user sees in the box.
            progressSession.Fail("上传失败：" + message);
            MessageBox.Show(message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // Runs on every exit path, so the timer stops and the row statuses are redrawn.
            StopUploadProgressLoop();
            UpdateActionState();
        }
    }
}
