/*
 * Lets administrators inspect pending game submissions, download a submission's whole package to a
 * local file, and approve or reject it. Each load refreshes the category list before fetching the
 * pending submissions, and that list feeds the approve dialog so a category can be chosen.
 * Downloads go through ResumableDownloadService, given a delegate that streams the package from a
 * start offset. Meanwhile a TaskProgressManager session shows progress and lets the user cancel
 * through the shared TaskExecutionController. Approve and reject both call the same review
 * endpoint and then the owner's catalogChanged callback.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Tasks;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class SubmissionManagementForm : AdminListFormBase<SubmissionRecord>
{
    private readonly ApiClient _apiClient;
    private readonly Func<Task> _catalogChanged;
    private readonly ResumableDownloadService _downloadService = new();
    private readonly TaskProgressManager _taskProgressManager;
    /// <summary>
    /// Filled on each load and handed to the approve dialog; before the first load it is empty.
    /// </summary>
    private List<CategoryInfo> _categories = [];

    public SubmissionManagementForm(ApiClient apiClient, Func<Task> catalogChanged, TaskProgressManager taskProgressManager)
        : base("待审投稿", "待审投稿列表", "待审投稿详情")
    {
        _apiClient = apiClient;
        _catalogChanged = catalogChanged;
        _taskProgressManager = taskProgressManager;
        AddActionButton("刷新待审投稿", RefreshRecordsAsync);
        AddActionButton("下载压缩包", DownloadSubmissionAsync);
        AddActionButton("通过发布", () => ReviewSubmissionAsync(true));
        AddActionButton("拒绝", () => ReviewSubmissionAsync(false));
    }

    protected override async Task<List<SubmissionRecord>> LoadRecordsAsync()
    {
        _categories = await _apiClient.AdminListCategoriesAsync();
        return await _apiClient.AdminListPendingSubmissionsAsync();
    }

    protected override string FormatListItem(SubmissionRecord record)
        => JoinFields(
            ("投稿ID", record.Id.ToString()),
            ("用户ID", record.OwnerUserId.ToString()),
            ("游戏", record.Title),
            ("版本", record.Version),
            ("主程序", record.EntryExecutable),
            ("状态", UiText.FriendlyReviewStatus(record.Status)),
            ("提交时间", UiText.FormatDateTime(record.CreatedAt)));

    protected override string FormatDetail(SubmissionRecord record)
        => string.Join(Environment.NewLine, [
            $"投稿ID：{record.Id}",
            $"用户ID：{record.OwnerUserId}",
            $"关联游戏ID：{record.GameId?.ToString() ?? string.Empty}",
            $"游戏名称：{record.Title}",
            $"版本：{record.Version}",
            $"主程序：{record.EntryExecutable}",
            $"原始文件名：{record.PackageOriginalName ?? "chunked-content"}",
            $"压缩包大小MB：{((record.PackageSizeBytes ?? 0) / 1024d / 1024d):F2}",
            $"状态：{UiText.FriendlyReviewStatus(record.Status)}",
            $"审核备注：{record.ReviewComment}",
            $"简介：{record.Description}",
            $"更新说明：{record.Notes}",
            $"提交时间：{UiText.FormatDateTime(record.CreatedAt)}",
        ]);

    private async Task DownloadSubmissionAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要下载的投稿。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A missing or non-positive size means there is no whole package, so nothing is requested
        // from the server. This size is also the expected total handed to the download.
        if (SelectedRecord.PackageSizeBytes is null or <= 0)
        {
            MessageBox.Show("该投稿已改为块化内容，没有可直接下载的整包。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "保存待审投稿压缩包",
            FileName = string.IsNullOrWhiteSpace(SelectedRecord.PackageOriginalName) ? $"submission-{SelectedRecord.Id}.7z" : SelectedRecord.PackageOriginalName,
            Filter = "7z files (*.7z)|*.7z|All files (*.*)|*.*",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        // One controller serves both the progress session, for user cancellation, and the
        // download, which takes its token. Both usings end when the method returns, and the
        // session is disposed before the controller.
        using var executionController = new TaskExecutionController();
        using var progressSession = _taskProgressManager.CreateSession(this, new TaskProgressOptions
        {
            Title = "下载投稿压缩包",
            InitialMessage = "正在下载投稿压缩包",
            InitialStatus = "正在下载投稿压缩包",
            Kind = TaskProgressKind.Download,
            ResourceKey = $"admin:submission-download:{SelectedRecord.Id}",
            ExecutionController = executionController,
            ConfirmCancel = () =>
                MessageBox.Show("确定取消当前下载任务吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes,
        });

        // The id is taken now, so a selection changed while the download runs cannot redirect it.
        var submissionId = SelectedRecord.Id;
        try
        {
            await _downloadService.DownloadToFileAsync(
                (startOffset, cancellationToken) => _apiClient.StreamSubmissionDownloadAsync(submissionId, startOffset, cancellationToken),
                dialog.FileName,
                SelectedRecord.PackageSizeBytes.Value,
                progressInfo =>
                {
                    // The percent and detail from each progress report are repeated in the status
                    // text as well as passed on separately.
                    var status = $"正在下载投稿压缩包 {progressInfo.Percent}% {progressInfo.Detail}";
                    progressSession.Update("正在下载投稿压缩包", progressInfo.Percent, progressInfo.Detail, status);
                },
                executionController,
                executionController.CancellationToken);

            progressSession.Complete("待审投稿压缩包已保存。", "待审投稿压缩包已保存。");
            MessageBox.Show("待审投稿压缩包已保存。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as completion with a cancelled status, no notice and no error dialog.
            progressSession.Complete("下载已取消。", null);
        }
        catch (Exception ex)
        {
            progressSession.Fail($"下载失败：{ex.Message}");
            ShowApiError(ex);
        }
    }

    private async Task ReviewSubmissionAsync(bool approve)
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要审核的投稿。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (approve)
        {
            using var dialog = new SubmissionReviewDialog(_categories);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // An OK with no chosen category is refused before any request is made, since approval
            // sends the category id.
            if (dialog.SelectedCategoryId is null)
            {
                MessageBox.Show("请先为投稿选择分类。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            await RunAndRefreshAsync(async () =>
            {
                await _apiClient.AdminReviewSubmissionAsync(SelectedRecord.Id, true, dialog.SelectedCategoryId, dialog.Comment);
                await _catalogChanged();
            });
            return;
        }

        using var rejectDialog = new ReviewCommentDialog("拒绝游戏投稿");
        if (rejectDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
        {
            // Rejection passes null for the category, and it still awaits catalogChanged after the
            // call.
            await _apiClient.AdminReviewSubmissionAsync(SelectedRecord.Id, false, null, rejectDialog.Comment);
            await _catalogChanged();
        });
    }
}
