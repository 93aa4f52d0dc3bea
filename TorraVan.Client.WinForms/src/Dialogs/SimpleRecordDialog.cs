using TorraVan.Client.WinForms.Styling;

namespace TorraVan.Client.WinForms.Dialogs;

/// <summary>
/// Read-only table of string rows. With a row action, a button runs it on the selected row and
/// reloads the rows when the action reports success.
/// </summary>
public sealed class SimpleRecordDialog : Form
{
    private readonly ListView _listView;
    private readonly Button? _actionButton;
    private readonly Func<Task<IEnumerable<string[]>>>? _reloadRowsAsync;
    private readonly Func<int, bool>? _canRunRowAction;
    private readonly Func<int, Task<bool>>? _runRowActionAsync;
    private bool _running;

    public SimpleRecordDialog(
        string title,
        string[] columns,
        IEnumerable<string[]> rows,
        Func<Task<IEnumerable<string[]>>>? reloadRowsAsync = null,
        string? rowActionText = null,
        Func<int, bool>? canRunRowAction = null,
        Func<int, Task<bool>>? runRowActionAsync = null)
    {
        _reloadRowsAsync = reloadRowsAsync;
        _canRunRowAction = canRunRowAction;
        _runRowActionAsync = runRowActionAsync;
        UiTheme.ApplyWindow(this, title);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(720, 420);
        MinimumSize = new Size(520, 320);

        _listView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            GridLines = true,
            AccessibleName = title
        };
        var columnWidth = Math.Max(120, 640 / Math.Max(1, columns.Length));
        foreach (var column in columns)
        {
            _listView.Columns.Add(column, columnWidth);
        }

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(12, 8, 12, 12)
        };
        var closeButton = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, AutoSize = true, AccessibleName = "关闭" };
        UiTheme.StyleButton(closeButton);
        footer.Controls.Add(closeButton);
        if (runRowActionAsync is not null && !string.IsNullOrWhiteSpace(rowActionText))
        {
            _actionButton = new Button { Text = rowActionText, AutoSize = true, AccessibleName = rowActionText, Margin = new Padding(0, 3, 8, 3) };
            UiTheme.StyleButton(_actionButton, primary: true);
            _actionButton.Click += async (_, _) => await RunRowActionAsync().ConfigureAwait(true);
            _listView.DoubleClick += async (_, _) => await RunRowActionAsync().ConfigureAwait(true);
            footer.Controls.Add(_actionButton);
        }

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 12, 12, 0) };
        listHost.Controls.Add(_listView);
        Controls.Add(listHost);
        Controls.Add(footer);
        CancelButton = closeButton;

        _listView.SelectedIndexChanged += (_, _) => UpdateActionState();
        FillRows(rows);
    }

    private int SelectedRowIndex => _listView.SelectedIndices.Count > 0 ? _listView.SelectedIndices[0] : -1;

    private void FillRows(IEnumerable<string[]> rows)
    {
        var selectedIndex = SelectedRowIndex;
        _listView.BeginUpdate();
        _listView.Items.Clear();
        foreach (var row in rows)
        {
            _listView.Items.Add(new ListViewItem(row.Length > 0 ? row : [string.Empty]));
        }

        _listView.EndUpdate();
        if (_listView.Items.Count > 0)
        {
            var index = Math.Min(Math.Max(selectedIndex, 0), _listView.Items.Count - 1);
            _listView.Items[index].Selected = true;
            _listView.Items[index].Focused = true;
        }

        UpdateActionState();
    }

    private void UpdateActionState()
    {
        if (_actionButton is null)
        {
            return;
        }

        var index = SelectedRowIndex;
        _actionButton.Enabled = !_running && index >= 0 && (_canRunRowAction?.Invoke(index) ?? true);
    }

    private async Task RunRowActionAsync()
    {
        var index = SelectedRowIndex;
        if (_running || _runRowActionAsync is null || index < 0 || !(_canRunRowAction?.Invoke(index) ?? true))
        {
            return;
        }

        _running = true;
        UpdateActionState();
        try
        {
            if (await _runRowActionAsync(index).ConfigureAwait(true) && _reloadRowsAsync is not null && !IsDisposed)
            {
                var rows = await _reloadRowsAsync().ConfigureAwait(true);
                if (!IsDisposed)
                {
                    FillRows(rows);
                }
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _running = false;
            if (!IsDisposed)
            {
                UpdateActionState();
            }
        }
    }
}
