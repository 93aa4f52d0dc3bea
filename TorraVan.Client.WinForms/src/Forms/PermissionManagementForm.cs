/*
 * Shows pending upload permission requests to administrators and lets them approve or reject the
 * selected one. Records come only from the pending-list call. Both review buttons share
 * ReviewAsync and differ only in the approve flag. Unlike the category, game and submission forms,
 * this form takes no catalogChanged callback and notifies no owner after a review.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Helpers;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class PermissionManagementForm : AdminListFormBase<UploadPermissionRecord>
{
    private readonly ApiClient _apiClient;

    public PermissionManagementForm(ApiClient apiClient)
        : base("上传申请", "上传申请列表", "上传申请详情")
    {
        _apiClient = apiClient;
        AddActionButton("刷新上传申请", RefreshRecordsAsync);
        // Each lambda fixes the flag for its button: true approves and false rejects.
        AddActionButton("通过", () => ReviewAsync(true));
        AddActionButton("拒绝", () => ReviewAsync(false));
    }

    protected override Task<List<UploadPermissionRecord>> LoadRecordsAsync()
        => _apiClient.AdminListPendingUploadPermissionsAsync();

    protected override string FormatListItem(UploadPermissionRecord record)
        => JoinFields(
            ("申请ID", record.Id.ToString()),
            ("用户ID", record.UserId.ToString()),
            ("游戏名", record.GameName),
            ("状态", UiText.FriendlyReviewStatus(record.Status)),
            ("申请时间", UiText.FormatDateTime(record.CreatedAt)));

    protected override string FormatDetail(UploadPermissionRecord record)
        => string.Join(Environment.NewLine, new[]
        {
            $"申请ID：{record.Id}",
            $"用户ID：{record.UserId}",
            $"游戏名：{record.GameName}",
            $"摘要：{record.Summary}",
            $"状态：{UiText.FriendlyReviewStatus(record.Status)}",
            $"审核备注：{record.ReviewComment}",
            $"申请时间：{UiText.FormatDateTime(record.CreatedAt)}",
        });

    private async Task ReviewAsync(bool approve)
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要审核的上传申请。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog title is chosen from the approve flag.
        using var dialog = new ReviewCommentDialog(approve ? "通过上传申请" : "拒绝上传申请");
        // Only OK goes on. The comment is sent as the dialog returns it, with no trimming or
        // emptiness check here.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
            await _apiClient.AdminReviewUploadPermissionAsync(SelectedRecord.Id, approve, dialog.Comment));
    }
}
