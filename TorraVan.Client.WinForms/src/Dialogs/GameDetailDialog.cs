/*
 * A themed modal dialog shows a game's title and description in read-only text, with a primary
 * action, a copy-share-link action and a Close button. The primary action runs an async callback
 * that returns a bool. True closes the dialog with OK; false leaves it open and re-enables the
 * button. The copy action calls a synchronous callback and then puts focus back on its button.
 * Enter triggers the primary button as the AcceptButton, and Escape closes the dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using TorraVan.Client.WinForms.Styling;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class GameDetailDialog : Form
{
    private readonly Button _downloadButton;
    private readonly Button _copyShareLinkButton;

    public GameDetailDialog(
        string title,
        string description,
        string primaryActionText,
        bool primaryActionEnabled,
        Func<Task<bool>> onDownloadAsync,
        Action onCopyShareLink)
    {
        Text = $"游戏详情 - {title}";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 420);
        MinimumSize = new Size(620, 420);
        KeyPreview = true;
        // This call is placed after Text is assigned, so the theme receives the final title with
        // the game name.
        UiTheme.ApplyWindow(this, Text);

        var root = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var contentTextBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            AccessibleName = "游戏详情",
            Text = $"游戏名：{title}{Environment.NewLine}游戏介绍：{Environment.NewLine}{description}",
            TabIndex = 0,
        };
        UiTheme.StyleInput(contentTextBox);

        // Right-to-left flow puts the first control added on the right. Adding close, copy, then
        // download shows them left to right as download, copy, close.
        var actions = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 12, 0, 0),
        };

        var closeButton = new Button
        {
            Text = "关闭",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
            AccessibleName = "关闭",
            TabIndex = 3,
        };
        UiTheme.StyleButton(closeButton);

        _copyShareLinkButton = new Button
        {
            Text = "复制分享链接",
            AutoSize = true,
            AccessibleName = "复制分享链接",
            Margin = new Padding(8, 0, 0, 0),
            TabIndex = 2,
        };
        UiTheme.StyleButton(_copyShareLinkButton);

        _downloadButton = new Button
        {
            Text = primaryActionText,
            AutoSize = true,
            AccessibleName = primaryActionText,
            Margin = new Padding(8, 0, 0, 0),
            Enabled = primaryActionEnabled,
            TabIndex = 1,
        };
        UiTheme.StyleButton(_downloadButton, primary: true);

        _copyShareLinkButton.Click += (_, _) =>
        {
            onCopyShareLink();
            // BeginInvoke queues the focus call until after the current click has been handled, so
            // the copy button ends up focused after the callback runs.
            BeginInvoke(new Action(() => _copyShareLinkButton.Focus()));
        };
        _downloadButton.Click += async (_, _) =>
        {
            try
            {
                // The button is disabled while the callback is awaited, which blocks repeated
                // clicks and repeated Enter presses.
                _downloadButton.Enabled = false;
                if (await onDownloadAsync().ConfigureAwait(true))
                {
                    // Only a true result closes the dialog, with OK. A false result leaves it open
                    // so the user can try again or cancel.
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            finally
            {
                // When the dialog has already closed after a success, its controls are no longer
                // touched.
                if (!IsDisposed)
                {
                    _downloadButton.Enabled = true;
                    BeginInvoke(new Action(() => _downloadButton.Focus()));
                }
            }
        };
        actions.Controls.Add(closeButton);
        actions.Controls.Add(_copyShareLinkButton);
        actions.Controls.Add(_downloadButton);

        layout.Controls.Add(contentTextBox, 0, 0);
        layout.Controls.Add(actions, 0, 1);
        root.Controls.Add(layout);
        Controls.Add(root);
        AcceptButton = _downloadButton;
        CancelButton = closeButton;
        // With KeyPreview on, the form sees Escape first even when a child control has focus, and
        // closes the dialog from there.
        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
    }
}
