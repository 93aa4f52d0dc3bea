/*
 * Lists games for administrators and lets them refresh the list or delete the selected game. Each
 * load fetches the category list before the game list and keeps it in _categories. The list and
 * detail formatters use that list to turn a game's category id into a name. Deletion asks for
 * confirmation, then runs the delete call and the owner's catalogChanged callback through
 * RunAndRefreshAsync.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.WinForms.Helpers;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class GameManagementForm : AdminListFormBase<GameSummary>
{
    private readonly ApiClient _apiClient;
    private readonly Func<Task> _catalogChanged;
    /// <summary>
    /// Starts empty, so until the first load every category shows as its raw id.
    /// </summary>
    private List<CategoryInfo> _categories = [];

    public GameManagementForm(ApiClient apiClient, Func<Task> catalogChanged)
        : base("游戏管理", "游戏列表", "游戏详情")
    {
        _apiClient = apiClient;
        _catalogChanged = catalogChanged;
        AddActionButton("刷新游戏", RefreshRecordsAsync);
        AddActionButton("删除选中游戏", DeleteGameAsync);
    }

    protected override async Task<List<GameSummary>> LoadRecordsAsync()
    {
        // The two calls are awaited one after the other; if the category call throws, the game
        // list is never requested.
        _categories = await _apiClient.AdminListCategoriesAsync();
        return await _apiClient.AdminListGamesAsync();
    }

    protected override string FormatListItem(GameSummary record)
        => JoinFields(
            ("游戏ID", record.Id.ToString()),
            ("标题", record.Title),
            ("分类", CategoryName(record.CategoryId)),
            ("可见", record.IsVisible ? "是" : "否"),
            ("作者ID", record.OwnerUserId?.ToString() ?? string.Empty),
            ("当前发布ID", record.CurrentReleaseId?.ToString() ?? string.Empty),
            ("更新时间", UiText.FormatDateTime(record.UpdatedAt)));

    protected override string FormatDetail(GameSummary record)
        => string.Join(Environment.NewLine, new[]
        {
            $"游戏ID：{record.Id}",
            $"标题：{record.Title}",
            $"分类：{CategoryName(record.CategoryId)}",
            $"介绍：{record.Description}",
            $"作者ID：{record.OwnerUserId?.ToString() ?? string.Empty}",
            $"当前发布ID：{record.CurrentReleaseId?.ToString() ?? string.Empty}",
            $"下载数：{record.DownloadCount}",
            $"可见：{(record.IsVisible ? "是" : "否")}",
            $"更新时间：{UiText.FormatDateTime(record.UpdatedAt)}"
        });

    private async Task DeleteGameAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要删除的游戏。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"确定删除游戏“{SelectedRecord.Title}”吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
        {
            await _apiClient.AdminDeleteGameAsync(SelectedRecord.Id);
            await _catalogChanged();
        });
    }

    /// <summary>
    /// Looks up the loaded category by id. With no match it falls back to the id's text, so 7 gives
    /// "7", and a null id with no match gives empty text.
    /// </summary>
    private string CategoryName(int? categoryId)
        => _categories.FirstOrDefault(item => item.Id == categoryId)?.Name ?? categoryId?.ToString() ?? string.Empty;
}
