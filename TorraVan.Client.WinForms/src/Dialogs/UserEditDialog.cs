/*
 * A modal form that edits a user's name, upload permission, hourly upload count and hourly
 * download cap, starting from a UserProfile. The download cap is shown and typed in GiB. After OK,
 * the caller should call ValidatePayload, and only when it returns null call BuildApiPayload.
 * BuildApiPayload parses the download text with double.Parse, which throws on text that the
 * validation would have rejected. The payload is an anonymous object with camel-case property
 * names, and the cap goes back to bytes.
 */
using System;
using System.Windows.Forms;
using TorraVan.Client.Core.Models;
using TorraVan.Client.WinForms.Helpers;

namespace TorraVan.Client.WinForms.Dialogs;

internal sealed class UserEditDialog : Form
{
    private readonly TextBox _usernameBox;
    private readonly CheckBox _canUploadBox;
    private readonly NumericUpDown _uploadLimitBox;
    /// <summary>
    /// The cap is free text rather than a spinner, so it is parsed twice: once to validate and once
    /// to build.
    /// </summary>
    private readonly TextBox _downloadLimitBox;

    public UserEditDialog(UserProfile user)
    {
        Text = "编辑用户";
        StartPosition = FormStartPosition.CenterParent;
        Width = 460;
        Height = 260;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new System.Windows.Forms.Padding(12),
            ColumnCount = 2
        };
        // The label column is fixed at 160 pixels, and the input column takes the remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _usernameBox = new TextBox { Text = user.Username, Dock = DockStyle.Fill };
        _canUploadBox = new CheckBox { Text = "允许上传", Checked = user.CanUpload };
        // The spinner only accepts 1 to 9999, so a stored limit of 0 or less is shown as 1 and one
        // above 9999 as 9999.
        _uploadLimitBox = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 9999,
            Value = Math.Min(9999, Math.Max(1, user.UploadLimitPerHour)),
            Dock = DockStyle.Fill
        };
        // Whatever FormatGiB produces must also pass double.TryParse in ValidatePayload; otherwise
        // saving an untouched value is rejected.
        _downloadLimitBox = new TextBox
        {
            Text = UiText.FormatGiB(user.DownloadLimitBytesPerHour),
            Dock = DockStyle.Fill
        };
        // Cells are addressed as (column, row): labels go in column 0 and inputs in column 1, on
        // rows 0 to 3.
        layout.Controls.Add(new Label { Text = "用户名", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
        layout.Controls.Add(_usernameBox, 1, 0);
        layout.Controls.Add(new Label { Text = "上传权限", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 1);
        layout.Controls.Add(_canUploadBox, 1, 1);
        layout.Controls.Add(new Label { Text = "每小时上传次数", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
        layout.Controls.Add(_uploadLimitBox, 1, 2);
        layout.Controls.Add(new Label { Text = "每小时下载上限(GB)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 3);
        layout.Controls.Add(_downloadLimitBox, 1, 3);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new System.Windows.Forms.Padding(12, 0, 12, 12)
        };
        var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88 };
        footer.Controls.Add(ok);
        footer.Controls.Add(cancel);
        // The grid is added before the footer so that the footer docks at the bottom first.
        Controls.Add(layout);
        Controls.Add(footer);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// This returns the message for the first failed check, or null when all checks pass. The
    /// upload count is not checked here because the spinner already holds it within 1 to 9999.
    /// </summary>
    public string? ValidatePayload()
    {
        if (string.IsNullOrWhiteSpace(_usernameBox.Text))
        {
            return "用户名不能为空。";
        }

        // Text that does not parse, or a value of zero or less, is rejected. Parsing follows the
        // current culture, so the decimal separator depends on the user's locale.
        if (!double.TryParse(_downloadLimitBox.Text, out var downloadGiB) || downloadGiB <= 0)
        {
            return "请输入合法的下载上限 GB 数值。";
        }

        return null;
    }

    public object BuildApiPayload()
    {
        // This uses the same culture as the validation, and throws FormatException if it is called
        // on text that failed validation.
        var downloadGiB = double.Parse(_downloadLimitBox.Text);
        // The username is trimmed here. The cap is converted as GiB × 1024³, truncated to a long
        // and raised to at least 1. For example, 1.5 gives 1610612736 bytes, while 0.0000000001
        // gives about 0.107, which truncates to 0 and becomes 1.
        return new
        {
            username = _usernameBox.Text.Trim(),
            canUpload = _canUploadBox.Checked,
            uploadLimitPerHour = (int)_uploadLimitBox.Value,
            downloadLimitBytesPerHour = Math.Max(1L, (long)(downloadGiB * 1024 * 1024 * 1024))
        };
    }
}
