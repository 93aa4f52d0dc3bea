/*
 * A modal form that asks for one category, chosen from a list the caller passes in, plus a
 * free-text comment. The combo box lists the category names in list order, so the selected index
 * maps straight back to the matching CategoryInfo. After DialogResult.OK the caller reads that
 * entry's Id through SelectedCategoryId, along with the trimmed Comment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

internal sealed class SubmissionReviewDialog : Form
{
    private readonly ComboBox _categoryBox;
    private readonly TextBox _commentBox;
    private readonly List<CategoryInfo> _categories;

    public SubmissionReviewDialog(List<CategoryInfo> categories)
    {
        _categoryBox = new ComboBox
        {
            Dock = DockStyle.Top,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        _commentBox = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill
        };
        // The list reference is kept as given. SelectedCategoryId indexes into it by the combo box
        // position, so both must hold the same order.
        _categories = categories;
        Text = "通过游戏投稿";
        StartPosition = FormStartPosition.CenterParent;
        Width = 520;
        Height = 320;
        _categoryBox.Items.AddRange(categories.Select(item => item.Name).ToArray());
        // An empty list leaves SelectedIndex at -1, so SelectedCategoryId returns null.
        if (_categoryBox.Items.Count > 0)
        {
            _categoryBox.SelectedIndex = 0;
        }

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 0, 12, 12)
        };
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88 };
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);
        // The order of adding matters because docking runs in reverse. The footer takes the
        // bottom, the combo box takes the top, and the comment box fills the space between them.
        Controls.Add(_commentBox);
        Controls.Add(_categoryBox);
        Controls.Add(footer);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public int? SelectedCategoryId
    {
        get
        {
            // This guards both an empty or cleared selection (-1) and an index past the end of the
            // list. For example, with no categories the index is -1 and the property gives null
            // instead of throwing.
            if (_categoryBox.SelectedIndex < 0 || _categoryBox.SelectedIndex >= _categories.Count)
            {
                return null;
            }

            return _categories[_categoryBox.SelectedIndex].Id;
        }
    }

    public string Comment => _commentBox.Text.Trim();
}
