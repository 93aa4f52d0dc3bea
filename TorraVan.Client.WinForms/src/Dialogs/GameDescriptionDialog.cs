/*
 * A read-only modal dialog shows a game's description under a fixed heading, in a scrollable text
 * box with a single Close button that dismisses it with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class GameDescriptionDialog : Form
{
    public GameDescriptionDialog(string title, string description)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 320);
        MinimumSize = new Size(480, 320);

        var root = new Panel
        {
            Dock = DockStyle.Fill,
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The heading row and the button row size to their content, and the middle row takes all
        // remaining height, so the text box grows when the dialog is resized.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var heading = new Label
        {
            Text = "游戏介绍",
            AutoSize = true,
            Padding = new Padding(12),
            AccessibleName = "游戏介绍",
        };

        var descriptionTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Text = description,
            Margin = new Padding(12, 0, 12, 12),
            AccessibleName = "游戏介绍",
        };

        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Top,
            Margin = new Padding(12, 0, 12, 12),
        };

        var closeButton = new Button
        {
            Text = "关闭",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            AccessibleName = "关闭",
        };

        actions.Controls.Add(closeButton);

        layout.Controls.Add(heading, 0, 0);
        layout.Controls.Add(descriptionTextBox, 0, 1);
        layout.Controls.Add(actions, 0, 2);
        root.Controls.Add(layout);
        Controls.Add(root);
        // Enter and Escape both map to the same button, so either key closes the dialog with OK.
        AcceptButton = closeButton;
        CancelButton = closeButton;
    }
}
