/*
 * A modal form that collects one free-text comment under a title the caller passes in. The caller
 * shows it, checks for DialogResult.OK, which the OK button sets, and then reads Comment.
 */
using System.Windows.Forms;

namespace TorraVan.Client.WinForms.Dialogs;

internal sealed class ReviewCommentDialog : Form
{
    private readonly TextBox _commentBox;

    public ReviewCommentDialog(string title)
    {
        _commentBox = new TextBox
        {
            Multiline = true,
            Dock = DockStyle.Fill
        };
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        Width = 520;
        Height = 320;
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
        // WinForms lays out docked controls in reverse order of adding. The footer therefore
        // claims the bottom strip first, and the text box fills the rest.
        Controls.Add(_commentBox);
        Controls.Add(footer);
        // The box does not accept Enter as a new line, so Enter presses OK and closes the dialog.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// The comment is trimmed, so whitespace-only input gives an empty string.
    /// </summary>
    public string Comment => _commentBox.Text.Trim();
}
