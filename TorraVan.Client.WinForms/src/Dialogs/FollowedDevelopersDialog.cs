/*
 * A dialog lists followed developers by username and opens the chosen one's profile through an
 * async callback supplied by the caller. List items are added in record order, so a list index is
 * also an index into the records. Double-clicking an item, pressing Enter in the list and clicking
 * the button all lead to OpenSelectedDeveloperAsync. That method uses the `_opening` flag to
 * ignore requests that overlap a running one, and it disables the list while the callback runs.
 * UpdateActionState keeps the button's enabled state and the hint text in line with the selection
 * and that flag.
 */
using System.Drawing;
using System.Windows.Forms;
using TorraVan.Client.Core.Models;

namespace TorraVan.Client.WinForms.Dialogs;

public sealed class FollowedDevelopersDialog : Form
{
    private readonly ListBox _listBox;
    private readonly Label _actionHintLabel;
    private readonly Button _openButton;
    /// <summary>
    /// Item i in the list box shows `_records[i].DeveloperUsername`, so `SelectedIndex` can index
    /// this list directly.
    /// </summary>
    private readonly IReadOnlyList<FollowedDeveloperRecord> _records;
    private readonly Func<FollowedDeveloperRecord, Task> _openDeveloperProfileAsync;
    /// <summary>
    /// Set to true while the profile callback is awaited, so a second double-click, Enter or click
    /// does nothing until the first one finishes.
    /// </summary>
    private bool _opening;

    public FollowedDevelopersDialog(
        IReadOnlyList<FollowedDeveloperRecord> records,
        Func<FollowedDeveloperRecord, Task> openDeveloperProfileAsync,
        int preferredIndex = 0)
    {
        _records = records;
        _openDeveloperProfileAsync = openDeveloperProfileAsync;

        Text = "我的关注";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 360);
        MinimumSize = new Size(460, 360);
        KeyPreview = true;

        var root = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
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

        _listBox = new ListBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = "我的关注",
            TabIndex = 0,
        };

        var actionsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Margin = new Padding(0, 12, 0, 0),
            Padding = new Padding(12, 10, 12, 10),
            BackColor = Color.FromArgb(243, 247, 252),
        };
        actionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        actionsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _actionHintLabel = new Label
        {
            AutoSize = true,
            Text = "双击列表项、按回车或点击按钮即可打开开发者主页。",
            ForeColor = Color.FromArgb(51, 65, 85),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 12, 8),
        };

        _openButton = CreateActionButton("打开主页", "打开所选开发者主页", isPrimary: true);
        // The lambda is an async event handler, and `ConfigureAwait(true)` brings it back to the
        // UI thread before any controls are touched.
        _openButton.Click += async (_, _) => await OpenSelectedDeveloperAsync().ConfigureAwait(true);

        actionsLayout.Controls.Add(_actionHintLabel, 0, 0);
        actionsLayout.Controls.Add(_openButton, 1, 0);

        foreach (var record in _records)
        {
            _listBox.Items.Add(record.DeveloperUsername);
        }

        if (_listBox.Items.Count > 0)
        {
            // Out-of-range indexes are clamped to the list: with 3 items, a preferredIndex of 7
            // selects 2 and -1 selects 0. With no records nothing is selected, SelectedIndex stays
            // -1, and the button ends up disabled.
            _listBox.SelectedIndex = Math.Clamp(preferredIndex, 0, _listBox.Items.Count - 1);
        }

        _listBox.DoubleClick += async (_, _) => await OpenSelectedDeveloperAsync().ConfigureAwait(true);
        _listBox.SelectedIndexChanged += (_, _) => UpdateActionState();
        _listBox.KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Enter)
            {
                // Marking Enter as handled and suppressed keeps the key from being processed
                // further by the list box once the open has been started.
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
                await OpenSelectedDeveloperAsync().ConfigureAwait(true);
                return;
            }

            if (eventArgs.KeyCode == Keys.Escape)
            {
                eventArgs.Handled = true;
                eventArgs.SuppressKeyPress = true;
                // DialogResult is set before Close so a ShowDialog caller sees Cancel when the
                // user presses Escape.
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };

        layout.Controls.Add(_listBox, 0, 0);
        layout.Controls.Add(actionsLayout, 0, 1);
        root.Controls.Add(layout);
        Controls.Add(root);
        // The selection above was set before `SelectedIndexChanged` was subscribed, so the button
        // and hint are synced here once.
        UpdateActionState();
        // The list is focused once the form is visible, so keyboard selection and Enter work
        // straight away.
        Shown += (_, _) => _listBox.Focus();
    }

    private async Task OpenSelectedDeveloperAsync()
    {
        // This guard returns early while an open is in progress, and also when nothing valid is
        // selected (-1, or an index past the records).
        if (_opening || _listBox.SelectedIndex < 0 || _listBox.SelectedIndex >= _records.Count)
        {
            return;
        }

        try
        {
            _opening = true;
            // Disabling the list stops the selection from being changed while the callback runs.
            _listBox.Enabled = false;
            await _openDeveloperProfileAsync(_records[_listBox.SelectedIndex]).ConfigureAwait(true);
        }
        finally
        {
            _opening = false;
            // The callback may close and dispose this dialog. Controls are only restored if the
            // form still exists.
            if (!IsDisposed)
            {
                _listBox.Enabled = true;
                // This runs after `_opening` is cleared, so the button is recomputed from the
                // current selection alone.
                UpdateActionState();
                _listBox.Focus();
            }
        }
    }

    private void UpdateActionState()
    {
        // The index is checked against the records as well as against -1, so the button is only
        // enabled for an index that OpenSelectedDeveloperAsync would accept.
        var hasSelection = _listBox.SelectedIndex >= 0 && _listBox.SelectedIndex < _records.Count;
        _openButton.Enabled = hasSelection && !_opening;
        _actionHintLabel.Text = hasSelection
            ? "双击列表项、按回车或点击“打开主页”即可查看开发者主页。"
            : "请选择一个开发者后再打开主页。";
    }

    /// <summary>
    /// Builds a button with shared padding and auto-sizing. A primary button gets a wider minimum
    /// width (108 instead of 88). Because TabStop is false, Tab skips the button, and the list's
    /// Enter key is the keyboard route.
    /// </summary>
    private static Button CreateActionButton(string text, string accessibleName, bool isPrimary = false)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = isPrimary ? new Size(108, 34) : new Size(88, 34),
            Padding = new Padding(10, 4, 10, 4),
            Margin = new Padding(8, 0, 0, 0),
            TabStop = false,
            AccessibleName = accessibleName,
            FlatStyle = FlatStyle.System,
        };
    }
}
