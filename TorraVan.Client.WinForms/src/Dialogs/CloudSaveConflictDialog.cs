/*
 * Shows a modal choice between the local save and the cloud save of a game when the two differ,
 * with both content hashes and the cloud update time shown side by side. The caller reads UseCloud
 * after the dialog closes: the cloud button sets the result to Yes, and the local button sets it
 * to No. Enter and Escape are wired to those same two buttons.
 */
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class CloudSaveConflictDialog : Form
{
    private readonly Button _useLocalButton;
    private readonly Button _useCloudButton;

    public CloudSaveConflictDialog(string gameTitle, string localHash, CloudSaveRecord remote)
    {
        Text = "云存档冲突";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 280);
        MinimumSize = new Size(520, 280);
        MaximizeBox = false;
        MinimizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ShowInTaskbar = false;
        // With the dialog kept on top and no title-bar control box, there is no close button or
        // system menu, so the user normally decides by clicking one of the two buttons.
        TopMost = true;
        ControlBox = false;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        var title = new Label
        {
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
            Text = $"《{gameTitle}》的本地存档与云端存档不一致",
            Margin = new Padding(0, 0, 0, 12)
        };
        var detail = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Text = "为了避免误覆盖，平台需要你先决定以哪一份存档为准。\n\n" +
                   $"本地存档内容哈希：{(string.IsNullOrWhiteSpace(localHash) ? "无" : localHash)}\n" +
                   $"云端存档内容哈希：{(string.IsNullOrWhiteSpace(remote.SaveContentHash) ? "无" : remote.SaveContentHash)}\n" +
                   $"云端最后更新时间：{(string.IsNullOrWhiteSpace(remote.UpdatedAt) ? "未知" : remote.UpdatedAt)}\n\n" +
                   "选择“使用本地存档”会继续保留当前本地存档；选择“使用云端存档”会先下载、校验、备份，再覆盖到本地。"
        };
        var warning = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = Color.FromArgb(160, 80, 32),
            Text = "在你做出选择之前，当前所有汪汪游戏平台窗口都会暂时不可操作。",
            Margin = new Padding(0, 12, 0, 0)
        };

        // Because the panel flows right to left, the first button added (cloud) ends up rightmost
        // and the local button sits to its left.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            WrapContents = false,
            Padding = new Padding(0, 12, 0, 0)
        };

        _useCloudButton = new Button
        {
            Text = "使用云端存档",
            AutoSize = true,
            DialogResult = DialogResult.Yes,
            AccessibleName = "使用云端存档"
        };
        _useLocalButton = new Button
        {
            Text = "使用本地存档",
            AutoSize = true,
            DialogResult = DialogResult.No,
            AccessibleName = "使用本地存档",
            Margin = new Padding(8, 0, 0, 0)
        };

        buttons.Controls.Add(_useCloudButton);
        buttons.Controls.Add(_useLocalButton);

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(detail, 0, 1);
        layout.Controls.Add(warning, 0, 2);
        layout.Controls.Add(buttons, 0, 3);

        Controls.Add(layout);
        // Enter picks the cloud save and Escape picks the local save. Both reach the caller
        // through the buttons' DialogResult values.
        AcceptButton = _useCloudButton;
        CancelButton = _useLocalButton;
    }

    /// <summary>
    /// True only for a Yes result. Any other way of closing the dialog reads as keeping the local
    /// save.
    /// </summary>
    public bool UseCloud => DialogResult == DialogResult.Yes;
}
