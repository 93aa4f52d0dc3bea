/*
 * Wraps the shared admin list form for categories: records come from the admin category list call,
 * and each is shown as one list line and as a multi-line detail. Three actions create, rename or
 * delete a category. Each action first checks its input or selection and asks the user through a
 * dialog or message box, then hands the API call to RunAndRefreshAsync. After the create, rename
 * or delete call returns, it awaits the catalogChanged callback supplied by the owner so the owner
 * can reload its own catalog view.
 */
using TorraVan.Client.Core.Models;
using TorraVan.Client.Services.Api;
using TorraVan.Client.WinForms.Dialogs;
using TorraVan.Client.WinForms.Helpers;

namespace TorraVan.Client.WinForms.Forms;

internal sealed class CategoryManagementForm : AdminListFormBase<CategoryInfo>
{
    private readonly ApiClient _apiClient;
    /// <summary>
    /// Awaited right after each change call inside the same delegate, so it is skipped whenever
    /// that call throws.
    /// </summary>
    private readonly Func<Task> _catalogChanged;

    public CategoryManagementForm(ApiClient apiClient, Func<Task> catalogChanged)
        : base("分类管理", "分类列表", "分类详情")
    {
        _apiClient = apiClient;
        _catalogChanged = catalogChanged;
        AddActionButton("刷新分类", RefreshRecordsAsync);
        AddActionButton("新建分类", CreateCategoryAsync);
        AddActionButton("重命名", RenameCategoryAsync);
        AddActionButton("删除分类", DeleteCategoryAsync);
    }

    protected override Task<List<CategoryInfo>> LoadRecordsAsync()
        => _apiClient.AdminListCategoriesAsync();

    protected override string FormatListItem(CategoryInfo record)
        => JoinFields(
            ("分类ID", record.Id.ToString()),
            ("分类名称", record.Name),
            ("创建时间", UiText.FormatDateTime(record.CreatedAt)));

    protected override string FormatDetail(CategoryInfo record)
        => string.Join(Environment.NewLine, new[]
        {
            $"分类ID：{record.Id}",
            $"分类名称：{record.Name}",
            $"创建时间：{UiText.FormatDateTime(record.CreatedAt)}"
        });

    private async Task CreateCategoryAsync()
    {
        using var dialog = new TextInputDialog("新建分类", "请输入新分类名称");
        // Cancel, or a name that is empty or only whitespace, ends the action with no request; a
        // name typed as "  Puzzle " is sent trimmed as "Puzzle".
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
        {
            await _apiClient.AdminCreateCategoryAsync(dialog.Value.Trim());
            await _catalogChanged();
        });
    }

    private async Task RenameCategoryAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要重命名的分类。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog starts filled with the current name, so the user edits it rather than typing
        // it again.
        using var dialog = new TextInputDialog("重命名分类", "请输入新的分类名称", value: SelectedRecord.Name);
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
        {
            await _apiClient.AdminUpdateCategoryAsync(SelectedRecord.Id, dialog.Value.Trim());
            await _catalogChanged();
        });
    }

    private async Task DeleteCategoryAsync()
    {
        if (SelectedRecord is null)
        {
            MessageBox.Show("请先选择要删除的分类。", "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Anything but Yes, including closing the box, leaves the category untouched.
        if (MessageBox.Show($"确定删除分类“{SelectedRecord.Name}”吗？", "zenrobex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await RunAndRefreshAsync(async () =>
        {
            await _apiClient.AdminDeleteCategoryAsync(SelectedRecord.Id);
            await _catalogChanged();
        });
    }
}
