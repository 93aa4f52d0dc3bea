/*
 * Lists the download and upload tasks held by a TaskProgressManager in a three-column view and
 * lets the user pause, resume or cancel the selected one. The constructor subscribes to the
 * manager's TasksChanged event and OnFormClosed unsubscribes from it. Each notification is queued
 * onto the UI thread and rebuilds the whole list through RefreshTasks. Rows are rebuilt in the
 * same order as _snapshots, so a selected row index maps straight to its snapshot. The buttons are
 * re-evaluated after every rebuild and every selection change. F5 refreshes the list by hand and
 * Escape closes the window.
 */
using TorraVan.Client.WinForms.Helpers;
using TorraVan.Client.WinForms.Styling;
using TorraVan.Client.WinForms.Tasks;

namespace TorraVan.Client.WinForms.Forms;

/// <summary>
/// Modeless list of running download and upload tasks with pause / resume and cancel.
/// </summary>
public sealed class TaskManagerForm : Form
{
    private readonly TaskProgressManager _taskProgressManager;
    private readonly ListView _listView;
    private readonly Button _pauseButton;
    private readonly Button _cancelButton;
    private readonly Label _summaryLabel;
    /// <summary>
    /// Kept in the same order as the list rows; SelectedSnapshot depends on row i matching
    /// _snapshots[i].
    /// </summary>
    private List<TaskProgressSnapshot> _snapshots = [];

    public TaskManagerForm(TaskProgressManager taskProgressManager)
    {
        _taskProgressManager = taskProgressManager;
        UiTheme.ApplyWindow(this, UiText.AppTitle("任务管理器"));
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 380);
        MinimumSize = new Size(520, 300);
        KeyPreview = true;

        _listView = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            AccessibleName = "任务列表"
        };
        _listView.Columns.Add("类型", 70);
        _listView.Columns.Add("任务", 250);
        _listView.Columns.Add("状态", 290);
        // A selection change re-derives both buttons' enabled state and the pause/resume caption.
        _listView.SelectedIndexChanged += (_, _) => UpdateButtons();

        _summaryLabel = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Anchor = AnchorStyles.Left, Margin = new Padding(0, 9, 12, 0) };
        _pauseButton = new Button { Text = "暂停", AutoSize = true, AccessibleName = "暂停或继续" };
        _cancelButton = new Button { Text = "取消", AutoSize = true, AccessibleName = "取消任务", Margin = new Padding(8, 3, 0, 3) };
        UiTheme.StyleButton(_pauseButton);
        UiTheme.StyleButton(_cancelButton);
        _pauseButton.Click += (_, _) =>
        {
            // The pattern re-reads the selection at click time and only acts when that snapshot
            // allows pausing.
            if (SelectedSnapshot is { CanPause: true } snapshot)
            {
                _taskProgressManager.TogglePause(snapshot.Id);
            }
        };
        _cancelButton.Click += (_, _) =>
        {
            if (SelectedSnapshot is { CanCancel: true } snapshot)
            {
                _taskProgressManager.Cancel(snapshot.Id);
            }
        };

        // With right-to-left flow the first control added sits at the right edge, so cancel ends
        // up rightmost, pause to its left and the summary label leftmost.
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(12, 8, 12, 12) };
        footer.Controls.Add(_cancelButton);
        footer.Controls.Add(_pauseButton);
        footer.Controls.Add(_summaryLabel);

        var listHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 12, 12, 0) };
        listHost.Controls.Add(_listView);
        // WinForms docks controls from the last added to the first, so the footer takes the bottom
        // strip first and the fill panel gets what remains; swapping these two adds would let the
        // list run under the footer.
        Controls.Add(listHost);
        Controls.Add(footer);

        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Escape)
            {
                Close();
            }
            else if (eventArgs.KeyCode == Keys.F5)
            {
                RefreshTasks();
            }
        };
        // Must be matched by the removal in OnFormClosed, or the manager keeps calling into a
        // closed window.
        _taskProgressManager.TasksChanged += HandleTasksChanged;
        UpdateButtons();
    }

    /// <summary>
    /// Returns null when nothing is selected or when the selected index is past the end of
    /// _snapshots.
    /// </summary>
    private TaskProgressSnapshot? SelectedSnapshot =>
        _listView.SelectedIndices.Count > 0 && _listView.SelectedIndices[0] < _snapshots.Count ? _snapshots[_listView.SelectedIndices[0]] : null;

    public void RefreshTasks()
    {
        if (IsDisposed)
        {
            return;
        }

        // The selection is remembered by task Id, not row index, so it follows the same task when
        // others finish; a task that moves from row 2 to row 1 stays selected.
        var selectedId = SelectedSnapshot?.Id;
        // Downloads are listed first, then uploads.
        _snapshots = _taskProgressManager.GetSnapshots(TaskProgressKind.Download)
            .Concat(_taskProgressManager.GetSnapshots(TaskProgressKind.Upload))
            .ToList();
        // Suppresses redrawing while every row is cleared and rebuilt.
        _listView.BeginUpdate();
        _listView.Items.Clear();
        foreach (var snapshot in _snapshots)
        {
            var status = snapshot.IsPaused ? "已暂停 · " + snapshot.StatusText : snapshot.StatusText;
            var item = new ListViewItem([snapshot.Kind == TaskProgressKind.Download ? "下载" : "上传", snapshot.Title, status]);
            _listView.Items.Add(item);
            item.Selected = snapshot.Id == selectedId;
        }

        _listView.EndUpdate();
        // If the previously selected task is gone, the first row is selected so the buttons have a
        // target; an empty list leaves nothing selected.
        if (_listView.SelectedIndices.Count == 0 && _listView.Items.Count > 0)
        {
            _listView.Items[0].Selected = true;
        }

        _summaryLabel.Text = _snapshots.Count == 0 ? "当前没有正在进行的任务。" : $"共 {_snapshots.Count} 个任务";
        UpdateButtons();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _taskProgressManager.TasksChanged -= HandleTasksChanged;
        base.OnFormClosed(e);
    }

    private void HandleTasksChanged()
    {
        // TasksChanged may arrive before the handle exists or after disposal, where BeginInvoke
        // would throw, so those events are dropped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            // BeginInvoke queues the refresh on the UI thread and returns at once, so the thread
            // raising the event never waits for the window.
            BeginInvoke(new Action(RefreshTasks));
        }
        catch (InvalidOperationException)
        {
            // The window closed between the check and the post.
        }
    }

    private void UpdateButtons()
    {
        var snapshot = SelectedSnapshot;
        // With no selection every null-conditional falls back to false: both buttons are disabled
        // and the caption stays on pause.
        _pauseButton.Enabled = snapshot?.CanPause ?? false;
        _pauseButton.Text = (snapshot?.IsPaused ?? false) ? "继续" : "暂停";
        _cancelButton.Enabled = snapshot?.CanCancel ?? false;
        // Mono draws flat buttons the same when disabled, so grey the text by hand.
        _pauseButton.ForeColor = _pauseButton.Enabled ? UiTheme.TextPrimary : UiTheme.TextMuted;
        _cancelButton.ForeColor = _cancelButton.Enabled ? UiTheme.TextPrimary : UiTheme.TextMuted;
    }
}
