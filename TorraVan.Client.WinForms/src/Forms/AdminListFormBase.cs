/*
 * Generic base for admin list windows, with an action-button strip on top, a record list in the
 * middle and a read-only detail box at the bottom. Subclasses supply loading and text through
 * three abstract methods and add buttons with AddActionButton. The base keeps the loaded records
 * in _records, indexed the same as the list items, so the selected index maps straight back to a
 * record. Records load when the form is first shown, on F5, and after each action run through
 * RunAndRefreshAsync. Failures appear in an error message box instead of propagating.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using TorraVan.Client.Services.Api;

namespace TorraVan.Client.WinForms.Forms;

internal abstract class AdminListFormBase<TRecord> : Form
{
    private readonly ListBox _listBox;
    private readonly TextBox _detailBox;
    private readonly FlowLayoutPanel _buttonPanel;
    /// <summary>
    /// Must stay index-aligned with _listBox.Items, because SelectedRecord reads it by the list's
    /// selected index.
    /// </summary>
    private List<TRecord> _records = [];

    protected AdminListFormBase(string title, string listAccessibleName, string detailAccessibleName)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(980, 620);
        MinimumSize = new Size(980, 620);
        KeyPreview = true;

        _buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(12, 12, 12, 0)
        };

        _listBox = new ListBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = listAccessibleName,
            IntegralHeight = false
        };

        _detailBox = new TextBox
        {
            Dock = DockStyle.Fill,
            AccessibleName = detailAccessibleName,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both
        };

        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The detail box is fixed at 180 pixels, and the list absorbs all remaining height when
        // the window is resized.
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
        mainLayout.Controls.Add(_buttonPanel, 0, 0);
        mainLayout.Controls.Add(_listBox, 0, 1);
        mainLayout.Controls.Add(_detailBox, 0, 2);

        Controls.Add(mainLayout);

        _listBox.SelectedIndexChanged += (_, _) => RenderDetail();
        KeyDown += async (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.F5)
            {
                // Marked handled so the focused control does not also process F5.
                eventArgs.Handled = true;
                await RefreshRecordsAsync();
                return;
            }

            if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
        Shown += async (_, _) =>
        {
            await RefreshRecordsAsync();
            _listBox.Focus();
        };
    }

    protected TRecord? SelectedRecord => _listBox.SelectedIndex >= 0 && _listBox.SelectedIndex < _records.Count
        ? _records[_listBox.SelectedIndex]
        : default;

    protected void AddActionButton(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Text = text,
            AccessibleName = text,
            AutoSize = true
        };
        button.Click += async (_, _) => await onClick();
        _buttonPanel.Controls.Add(button);
    }

    protected async Task RefreshRecordsAsync()
    {
        try
        {
            // If loading throws, the assignment never happens, so the previous records and list
            // contents stay as they were.
            _records = await LoadRecordsAsync();
            // The old selection is restored by position, not by record identity. For example, if
            // index 3 was selected and the reload returns 2 records, 3 is out of range and the
            // first item is selected.
            var selectedIndex = _listBox.SelectedIndex;
            _listBox.BeginUpdate();
            _listBox.Items.Clear();
            foreach (var record in _records)
            {
                _listBox.Items.Add(FormatListItem(record));
            }

            _listBox.EndUpdate();
            if (_listBox.Items.Count > 0)
            {
                // Items.Clear has already reset the index to -1, so this assignment always raises
                // SelectedIndexChanged and redraws the detail box.
                _listBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < _listBox.Items.Count ? selectedIndex : 0;
            }
            else
            {
                _detailBox.Clear();
            }
        }
        catch (Exception exception)
        {
            ShowApiError(exception);
        }
    }

    protected async Task RunAndRefreshAsync(Func<Task> action)
    {
        try
        {
            // If the action throws, the refresh is skipped and only the error is shown.
            await action();
            await RefreshRecordsAsync();
        }
        catch (Exception exception)
        {
            ShowApiError(exception);
        }
    }

    /// <summary>
    /// Blank or whitespace values are dropped. For example, ("Name","A") and ("Note"," ") yield
    /// "Name：A", with full-width colon and semicolon separators.
    /// </summary>
    protected static string JoinFields(params (string Label, string Value)[] fields)
        => string.Join("；", fields.Where(item => !string.IsNullOrWhiteSpace(item.Value)).Select(item => item.Label + "：" + item.Value));

    protected abstract Task<List<TRecord>> LoadRecordsAsync();
    protected abstract string FormatListItem(TRecord record);
    protected abstract string FormatDetail(TRecord record);

    private void RenderDetail()
    {
        _detailBox.Text = SelectedRecord is null ? string.Empty : FormatDetail(SelectedRecord);
    }

    /// <summary>
    /// ApiException messages go through ApiClient.ExtractErrorMessage, and any other exception
    /// shows its raw Message. Being public and static, it can be called without an instance of the
    /// form.
    /// </summary>
    public static void ShowApiError(Exception exception)
    {
        if (exception is ApiException apiException)
        {
            MessageBox.Show(ApiClient.ExtractErrorMessage(apiException), "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show(exception.Message, "zenrobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
