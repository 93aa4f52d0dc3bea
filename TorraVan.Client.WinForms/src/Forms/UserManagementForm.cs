/*
 * Manages user accounts through a shared admin list base: it supplies how to load users and how to
 * format a list line and a detail view, and it registers one button per action. Each action first
 * requires SelectedRecord. Edit and password reset then collect input in a dialog, and delete asks
 * for confirmation. Every action finally hands its API call to RunAndRefreshAsync from the base.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Helpers;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class UserManagementForm : AdminListFormBase<UserProfile>
{
    private readonly ApiClient _apiClient;

    public UserManagementForm(ApiClient apiClient)
        : base("用户管理", "用户列表", "用户详情")
    {
        _apiClient = apiClient;
        AddActionButton("刷新用户", RefreshRecordsAsync);
        AddActionButton("编辑用户", EditUserAsync);
        AddActionButton("重置密码", ResetPasswordAsync);
        AddActionButton("提升为 Admin", PromoteAsync);
        AddActionButton("撤销 Admin", DemoteAsync);
        AddActionButton("删除用户", DeleteUserAsync);
    }

    /// <summary>
    /// Supplies the records the base list shows. The refresh button reuses the base's
    /// RefreshRecordsAsync rather than calling this directly.
    /// </summary>
    protected override Task<List<UserProfile>> LoadRecordsAsync() => _apiClient.AdminListUsersAsync();

    protected override string FormatListItem(UserProfile record)
    {
        return JoinFields(
            ("用户ID", record.Id.ToString()),
            ("用户名", record.Username),
            ("角色", UiText.FriendlyRoleName(record.Role)),
            ("可上传", record.CanUpload ? "是" : "否"),
            ("上传/时", record.UploadLimitPerHour.ToString()),
            ("下载上限GB/时", UiText.FormatGiB(record.DownloadLimitBytesPerHour)),
            ("创建时间", UiText.FormatDateTime(record.CreatedAt)));
    }

    /// <summary>
    /// Every field gets its own line, including ones with empty values, so the detail pane keeps a
    /// fixed layout.
    /// </summary>
    protected override string FormatDetail(UserProfile record)
    {
        return string.Join(Environment.NewLine,
            $"用户ID：{record.Id}",
            $"用户名：{record.Username}",
            $"邮箱：{record.Email}",
            $"性别：{FriendlyGender(record.Gender)}",
            $"签名：{record.Signature}",
            $"角色：{UiText.FriendlyRoleName(record.Role)}",
            $"可上传：{(record.CanUpload ? "是" : "否")}",
            $"上传/时：{record.UploadLimitPerHour}",
            $"下载上限GB/时：{UiText.FormatGiB(record.DownloadLimitBytesPerHour)}",
            $"创建时间：{UiText.FormatDateTime(record.CreatedAt)}");
    }

    private async Task EditUserAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要编辑的用户。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new UserEditDialog(SelectedRecord);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The payload is checked only after the dialog closes with OK. A non-blank message stops
        // the update with nothing sent.
        var validationMessage = dialog.ValidatePayload();
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            MessageBox.Show(validationMessage, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await RunAndRefreshAsync(async () => await _apiClient.AdminUpdateUserAsync(SelectedRecord.Id, dialog.BuildApiPayload()));
    }

    private async Task ResetPasswordAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要重置密码的用户。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new TextInputDialog("重置密码", $"请为 {SelectedRecord.Username} 输入新密码", isPassword: true);
        // Cancelling, or entering an empty or whitespace-only password, ends the action silently
        // with no request sent.
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        await RunAndRefreshAsync(async () => await _apiClient.AdminSetUserPasswordAsync(SelectedRecord.Id, dialog.Value));
    }

    private async Task PromoteAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要提升的用户。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Promote and demote send a request straight away with no confirmation, unlike delete.
        await RunAndRefreshAsync(async () => await _apiClient.AdminPromoteUserAsync(SelectedRecord.Id));
    }

    private async Task DemoteAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要撤销 Admin 的用户。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await RunAndRefreshAsync(async () => await _apiClient.AdminDemoteUserAsync(SelectedRecord.Id));
    }

    private async Task DeleteUserAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要删除的用户。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The username is put into the prompt so the admin can check the target before this
        // permanent request.
        var confirm = MessageBox.Show(
            $"确定要删除用户 {SelectedRecord.Username} 吗？\n\n此操作不可恢复。",
            "zenrobex",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        await RunAndRefreshAsync(async () => await _apiClient.AdminDeleteUserAsync(SelectedRecord.Id));
    }

    /// <summary>
    /// The match is exact and case-sensitive: only "male", "female" and "other" map to labels.
    /// Anything else, such as "Male" or an empty string, shows as "保密".
    /// </summary>
    private static string FriendlyGender(string gender)
    {
        return gender switch
        {
            "male" => "男",
            "female" => "女",
            "other" => "其他",
            _ => "保密"
        };
    }
}
