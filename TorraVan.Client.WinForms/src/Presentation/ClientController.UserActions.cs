/*
 * Handles the signed-in user's account actions and keeps game save paths confined to an install
 * folder. OpenPersonalCenterAsync shows a dialog built from items that
 * LoadPersonalCenterItemsAsync fetches from the API and caches in _personalCenterItemsCache. It
 * maps each clicked action key to a handler: profile edit, password change, upload request, game
 * upload, and the record viewers. Every handler reports API failures in a message box.
 * UploadGameAsync uploads the package content, then submits the metadata with the resulting
 * manifest, and its progress session and cancellation token are shared across both steps.
 * ResolveSaveTarget and NormalizeRelativeGamePath turn a stored relative save path into an
 * absolute one, but only if it stays inside the install directory.
 */
using System.Threading;
using TorraVan.Client.Core.Configuration;
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.GameLibrary;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Forms;
using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Tasks;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace TorraVan.Client.WinForms.Presentation;

public sealed partial class ClientController
{
    /// <summary>
    /// Returns null if either path is blank, if the save path fails normalisation, or if the result
    /// lands outside the install root. Example: InstallDir C:\Games\Foo and SavePath " saves/slot1
    /// " normalise to saves\slot1, giving C:\Games\Foo\saves\slot1.
    /// </summary>
    private static string? ResolveSaveTarget(InstalledGameRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.SavePath) || string.IsNullOrWhiteSpace(record.InstallDir))
        {
            return null;
        }

        var installRoot = Path.GetFullPath(record.InstallDir);
        var relativePath = NormalizeRelativeGamePath(record.SavePath);
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        // Normalisation has already rejected rooted paths and "." or "..", so Path.Combine cannot
        // drop the root here. GetFullPath then makes the result comparable to installRoot for the
        // containment test below.
        var candidate = Path.GetFullPath(Path.Combine(installRoot, relativePath));
        var installRootWithSlash = installRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The trailing separator stops a sibling folder from passing the prefix test. With root
        // C:\Games\Foo, the path C:\Games\FooBar\save starts with "C:\Games\Foo" but not with
        // "C:\Games\Foo\", so it is rejected. A root stored with its separator keeps just the one.
        // The second test still accepts the root itself. The comparison ignores case, as Windows
        // paths do.
        if (!candidate.StartsWith(installRootWithSlash, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(candidate, installRoot, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return candidate;
    }

    /// <summary>
    /// Yields an empty string for anything that is not a plain relative path, and callers treat
    /// empty as "no usable path". Example: "/saves//slot1/" becomes "saves\slot1", while "C:save"
    /// and "..\x" both become empty.
    /// </summary>
    private static string NormalizeRelativeGamePath(string? value)
    {
        // Forward slashes become backslashes so both separator styles split the same way below.
        var normalized = (value ?? string.Empty).Trim().Replace('/', '\\');
        // The colon test rejects drive-relative forms such as "C:save" and any other colon, like
        // "save:stream", that IsPathRooted alone would not catch.
        if (string.IsNullOrWhiteSpace(normalized) ||
            Path.IsPathRooted(normalized) ||
            normalized.Contains(':', StringComparison.Ordinal))
        {
            return string.Empty;
        }

        // Each segment is trimmed and empty ones are dropped, so doubled, leading or trailing
        // separators vanish and " .. " is reduced to ".." for the next check.
        var segments = normalized.Split('\\').Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        // Dot segments are refused rather than resolved, so the joined result can never climb
        // above the folder it is combined with.
        if (segments.Count == 0 || segments.Any(part => part == "." || part == ".."))
        {
            return string.Empty;
        }

        return string.Join('\\', segments);
    }

    /// <summary>
    /// Requires both a main form and a signed-in user. Items are fetched only when the cache is
    /// empty; later opens reuse the cache until the dialog's refresh callback replaces it. A load
    /// failure shows its message and the dialog is not opened.
    /// </summary>
    private async Task OpenPersonalCenterAsync()
    {
        if (_mainForm is null || _currentUser is null)
        {
            return;
        }

        // A successful load always returns at least thirteen items, so after the first open this
        // branch runs again only if the cache is emptied elsewhere.
        if (_personalCenterItemsCache.Count == 0)
        {
            try
            {
                _personalCenterItemsCache = await LoadPersonalCenterItemsAsync().ConfigureAwait(true);
            }
            catch (ApiException exception)
            {
                MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }
        // Declared apart from the using variable so the action callback can reach the dialog that
        // is being constructed. By the time ShowDialog runs callbacks, the variable is already
        // assigned.
        PersonalCenterDialog? dialog = null;
        using var personalCenterDialog = dialog = new PersonalCenterDialog(
            _personalCenterItemsCache,
            async () =>
            {
                _personalCenterItemsCache = await LoadPersonalCenterItemsAsync().ConfigureAwait(true);
                return _personalCenterItemsCache;
            },
            async actionKey =>
            {
                switch (actionKey)
                {
                    case "edit_profile":
                        await EditProfileAsync().ConfigureAwait(true);
                        break;
                    case "change_password":
                        await ChangePasswordAsync().ConfigureAwait(true);
                        // A password change ends in logout, so the dialog is closed instead of
                        // refreshed. The early return skips the refresh below. A cancelled or
                        // refused change leaves the user signed in, and the items refresh.
                        if (_currentUser is not null)
                        {
                            break;
                        }

                        if (dialog is not null && !dialog.IsDisposed)
                        {
                            dialog.Close();
                        }
                        return;
                    case "request_upload_permission":
                        await RequestUploadPermissionAsync().ConfigureAwait(true);
                        break;
                    case "upload_game":
                        await UploadGameAsync().ConfigureAwait(true);
                        break;
                    case "view_my_requests":
                        await ViewMyRequestsAsync().ConfigureAwait(true);
                        break;
                    case "view_my_follows":
                        await ViewMyFollowsAsync().ConfigureAwait(true);
                        break;
                    case "view_my_submissions":
                        await ViewMySubmissionsAsync().ConfigureAwait(true);
                        break;
                    case "upload_logs":
                        await UploadLogsAsync().ConfigureAwait(true);
                        break;
                    // After logout the session is gone, so the dialog is closed and the refresh is
                    // skipped.
                    case "logout":
                        await HandleLogoutAsync().ConfigureAwait(true);
                        if (dialog is not null && !dialog.IsDisposed)
                        {
                            dialog.Close();
                        }
                        return;
                }

                // Every other completed action refreshes the list, so counts such as follows or
                // submissions reflect what the action changed.
                if (dialog is not null && !dialog.IsDisposed)
                {
                    dialog.RefreshItemsAsync();
                }
            });

        personalCenterDialog.ShowDialog(_mainForm);
    }

    /// <summary>
    /// Refreshes _currentUser from the server only when an access token is present; otherwise it
    /// uses the stored user. The three list calls run one after another, and any exception reaches
    /// the caller, which shows it.
    /// </summary>
    private async Task<List<PersonalCenterItem>> LoadPersonalCenterItemsAsync()
    {
        var me = _currentUser;
        if (!string.IsNullOrWhiteSpace(_apiClient.AccessToken))
        {
            me = await _apiClient.GetMeAsync().ConfigureAwait(true);
            _currentUser = me;
        }

        var permissions = await _apiClient.ListMyUploadPermissionsAsync().ConfigureAwait(true);
        var follows = await _apiClient.ListFollowedDevelopersAsync().ConfigureAwait(true);
        var submissions = await _apiClient.ListMySubmissionsAsync().ConfigureAwait(true);
        // Admin and super_admin roles count as able to upload even when CanUpload is false.
        var isAdmin = me?.Role is "admin" or "super_admin";
        var canUpload = me?.CanUpload ?? false;
        // The first six entries carry false and display profile facts; the rest carry true and use
        // the action keys the personal center callback switches on. Their order matters for the
        // insert below.
        var items = new List<PersonalCenterItem>
        {
            new("username", "用户名：" + me?.Username, false),
            new("email", "邮箱：" + (string.IsNullOrWhiteSpace(me?.Email) ? "未设置" : me!.Email), false),
            new("gender", "性别：" + GenderLabel(me?.Gender), false),
            new("signature", "个性签名：" + (string.IsNullOrWhiteSpace(me?.Signature) ? "未设置" : me!.Signature), false),
            new("role", "身份：" + UiText.FriendlyRoleName(me?.Role ?? string.Empty), false),
            new("upload_status", "上传权限：" + (isAdmin || canUpload ? "已开通" : "未开通"), false),
            new("edit_profile", "编辑个人资料", true),
            new("change_password", "修改密码", true),
            new("view_my_follows", $"我的关注（{follows.Count}）", true),
            new("view_my_requests", $"我的上传申请（{permissions.Count}）", true),
            new("view_my_submissions", $"我的投稿（{submissions.Count}）", true),
            new("upload_logs", "上传日志", true),
            new("logout", "退出登录", true)
        };

        // Index 8 is view_my_follows, so the inserted entry lands right after change_password. A
        // user without upload rights who already has a request gets neither entry, so a second
        // request cannot start here.
        if (isAdmin || canUpload)
        {
            items.Insert(8, new PersonalCenterItem("upload_game", "上传游戏", true));
        }
        else if (permissions.Count == 0)
        {
            items.Insert(8, new PersonalCenterItem("request_upload_permission", "申请上传权限", true));
        }

        return items;
    }

    /// <summary>
    /// Validation runs after the dialog returns OK, so invalid input cancels the whole edit and the
    /// user must reopen the dialog.
    /// </summary>
    private async Task EditProfileAsync()
    {
        if (_currentUser is null || _mainForm is null)
        {
            return;
        }

        using var dialog = new ProfileEditDialog(_currentUser);
        if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }

        var validationError = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            MessageBox.Show(validationError, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            var user = await _apiClient.UpdateMeAsync(dialog.Username, dialog.Email, dialog.Signature, dialog.Gender).ConfigureAwait(true);
            // The server's returned user replaces the local copy, so the username shown in the
            // main form is whatever the server accepted.
            _currentUser = user;
            _mainForm.SetCurrentUsername(_currentUser.Username);
            // The remembered username is rewritten only when login is remembered, keeping saved
            // settings in step with the renamed account.
            if (_settings.RememberLogin)
            {
                _settings.LastUsername = _currentUser.Username;
                _settingsManager.Save(_settings, RefreshTokenSaveMode.PreserveExisting);
            }

            MessageBox.Show("个人资料已更新。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only a successful change logs the user out; a cancel, a validation error or an ApiException
    /// leaves the session intact. Other exception types are not caught here.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        if (_mainForm is null)
        {
            return;
        }

        using var dialog = new PasswordChangeDialog();
        if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }

        var validationError = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            MessageBox.Show(validationError, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            var response = await _apiClient.ChangePasswordAsync(dialog.CurrentPassword, dialog.NewPassword).ConfigureAwait(true);
            // The server's message is used when it has text, otherwise a default, and the re-login
            // notice is appended to either.
            var message = string.IsNullOrWhiteSpace(response.Message) ? "密码修改成功。" : response.Message!;
            MessageBox.Show(message + "\n请重新登录。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            await HandleLogoutAsync().ConfigureAwait(true);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Follows the same show, validate, call and report pattern as the other dialogs; it only
    /// submits the request and leaves review status to the server.
    /// </summary>
    private async Task RequestUploadPermissionAsync()
    {
        using var dialog = new UploadPermissionRequestDialog();
        if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }

        var validationError = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            MessageBox.Show(validationError, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            await _apiClient.RequestUploadPermissionAsync(dialog.GameName, dialog.Summary).ConfigureAwait(true);
            MessageBox.Show("上传权限申请已提交，请等待管理员审核。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task UploadGameAsync()
    {
        if (_mainForm is null)
        {
            return;
        }

        // The user is fetched again so a permission granted or revoked since the last load decides
        // access. This call sits outside the try, so its failures reach the caller.
        var me = await _apiClient.GetMeAsync().ConfigureAwait(true);
        _currentUser = me;
        if (me.Role is not ("admin" or "super_admin") && !me.CanUpload)
        {
            MessageBox.Show("你还没有上传权限，请先申请。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new GameUploadDialog(_uploadPackageInspector);
        if (dialog.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }

        var validationError = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            MessageBox.Show(validationError, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The controller's token is passed to both the content upload and the metadata submit, so
        // one cancel from the progress session stops whichever step is running.
        using var executionController = new TaskExecutionController();
        using var progressSession = _taskProgressManager.CreateSession(
            _mainForm,
            new TaskProgressOptions
            {
                Title = "上传游戏",
                InitialMessage = "正在上传游戏",
                InitialStatus = "正在上传游戏",
                Kind = TaskProgressKind.Upload,
                ResourceKey = "upload:submission",
                ExecutionController = executionController,
                ConfirmCancel = () =>
                    MessageBox.Show("确定取消当前上传任务吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
            });
        // Started before the try so the finally block stops it on every outcome, including
        // failures raised inside the try.
        StartUploadProgressLoop(progressSession, "正在上传游戏");
        try
        {
            _logService.Info(
                "submission.upload.begin",
                "开始上传新投稿。",
                new Dictionary<string, object?>
                {
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText,
                    ["package_path"] = dialog.PackagePath,
                    ["entry_executable"] = dialog.SelectedEntryExecutable,
                    ["save_path"] = dialog.SavePathText,
                    ["allow_file_modifications"] = dialog.AllowFileModifications
                });
            // Chunk progress goes through MapUploadStageProgress with 0 and 96, and the submit
            // step then reports 97, so the bar keeps moving forward across both stages.
            var manifest = await _chunkedContentUploadService.UploadPackageContentAsync(
                    _apiClient,
                    dialog.PackagePath,
                    (percent, detail) => ReportUploadProgress(MapUploadStageProgress(percent, 0, 96), detail, "正在上传文件清单和内容块"),
                    executionController,
                    _logService,
                    executionController.CancellationToken)
                .ConfigureAwait(true);
            // The manifest hash is logged with each later step, so the manifest_ready,
            // submit.begin and submit.succeeded entries can be matched to one upload.
            var manifestSha256 = ComputeSha256Hex(manifest);
            _logService.Info(
                "submission.upload.manifest_ready",
                "新投稿的文件清单和内容块已准备完成。",
                new Dictionary<string, object?>
                {
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText,
                    ["manifest_sha256"] = manifestSha256
                });
            _logService.Info(
                "submission.upload.submit.begin",
                "开始提交新投稿元数据。",
                new Dictionary<string, object?>
                {
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText,
                    ["manifest_sha256"] = manifestSha256
                });
            ReportUploadProgress(97, "正在提交投稿元数据…", "正在上传游戏");
            await _apiClient.SubmitGameAsync(
                dialog.TitleText,
                dialog.VersionText,
                dialog.DescriptionText,
                dialog.SelectedEntryExecutable,
                dialog.SavePathText,
                dialog.AllowFileModifications,
                manifest,
                dialog.NotesText,
                executionController.CancellationToken).ConfigureAwait(true);
            _logService.Info(
                "submission.upload.submit.succeeded",
                "新投稿提交成功。",
                new Dictionary<string, object?>
                {
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText,
                    ["manifest_sha256"] = manifestSha256
                });
            progressSession.Complete("投稿已提交。", "投稿已提交。");
            MessageBox.Show("投稿已提交。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            _logService.Warning(
                "submission.upload.canceled",
                "新投稿上传已取消。",
                new Dictionary<string, object?>
                {
                    ["package_path"] = dialog.PackagePath,
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText
                });
            progressSession.Complete("上传已取消。", null);
        }
        catch (ApiException exception)
        {
            _logService.Error(
                "submission.upload.failed",
                "新投稿上传失败。",
                new Dictionary<string, object?>
                {
                    ["package_path"] = dialog.PackagePath,
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText
                },
                exception);
            progressSession.Fail("上传失败：" + ApiClient.ExtractErrorMessage(exception));
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception exception)
        {
            _logService.Error(
                "submission.upload.failed",
                "新投稿上传失败。",
                new Dictionary<string, object?>
                {
                    ["package_path"] = dialog.PackagePath,
                    ["title"] = dialog.TitleText,
                    ["version"] = dialog.VersionText,
                },
                exception);
            progressSession.Fail("上传失败：" + exception.Message);
            MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // UpdateActionState runs after every outcome so controls reflect that the upload task
            // has ended.
            StopUploadProgressLoop();
            UpdateActionState();
        }
    }

    /// <summary>
    /// A null review comment is shown as an empty cell. Only ApiException is handled here.
    /// </summary>
    private async Task ViewMyRequestsAsync()
    {
        try
        {
            var items = await _apiClient.ListMyUploadPermissionsAsync().ConfigureAwait(true);
            using var dialog = new SimpleRecordDialog("我的上传申请",
                new[] { "游戏名", "状态", "审核备注" },
                items.Select(item => new[]
                {
                    item.GameName,
                    UiText.FriendlyReviewStatus(item.Status),
                    item.ReviewComment ?? string.Empty
                }));
            dialog.ShowDialog(_mainForm);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The row callbacks index into the records loaded when the dialog opened. The bounds check
    /// makes a row of -1 or one past the end return false instead of throwing.
    /// </summary>
    private async Task ViewMySubmissionsAsync()
    {
        try
        {
            var records = await _apiClient.ListMySubmissionsAsync().ConfigureAwait(true);
            using var dialog = new SimpleRecordDialog(
                "我的游戏投稿",
                ["游戏名", "版本", "状态", "审核备注"],
                BuildSubmissionRows(records),
                LoadSubmissionRowsAsync,
                "更新游戏",
                row => row >= 0 && row < records.Count && SubmissionUpdater.CanCreateUpdate(records[row]),
                async row => row >= 0 && row < records.Count && await PrepareSubmissionUpdateDraftAsync(records[row]).ConfigureAwait(true));
            dialog.ShowDialog(_mainForm);
        }
        catch (ApiException exception)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(exception), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Each followed developer the user picks in the dialog opens that developer's profile by user
    /// id. ApiException shows the server's text, and other exceptions show their own message.
    /// </summary>
    private async Task ViewMyFollowsAsync()
    {
        if (_mainForm is null)
        {
            return;
        }

        try
        {
            var records = await _apiClient.ListFollowedDevelopersAsync().ConfigureAwait(true);
            var dialog = new FollowedDevelopersDialog(
                records,
                async follow =>
                {
                    await OpenDeveloperProfileAsync(follow.UserId).ConfigureAwait(true);
                });
            using (dialog)
            {
                dialog.ShowDialog(_mainForm);
            }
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
}
