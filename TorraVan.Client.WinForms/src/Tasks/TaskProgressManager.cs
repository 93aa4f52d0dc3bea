/*
 * Tracks long-running client tasks by id in a lock-guarded dictionary and mirrors them in progress
 * dialogs, the tray text and the main status line. CreateSession registers a task, shows its
 * dialog and returns a TaskProgressSession. The worker reports progress through that session and
 * ends it once with Complete, Fail or Dispose. Each ending removes the entry, disposes the
 * execution controller, refreshes the UI text through the UI-invoke callback and raises
 * TasksChanged. Pause and cancel requests are passed to the optional execution controller.
 */
using TorraVan.Client.Services.Transfers;
using TorraVan.Client.WinForms.Application;
using TorraVan.Client.WinForms.Dialogs;

namespace TorraVan.Client.WinForms.Tasks;

public sealed class TaskProgressManager
{
    private readonly ClientApplicationContext _applicationContext;
    /// <summary>
    /// Supplied by the owner; every dialog, tray and status change is routed through it so that it
    /// reaches the UI thread.
    /// </summary>
    private readonly Action<Action> _invokeOnUi;
    private readonly Action _refreshActions;
    private readonly Action<string> _setMainStatus;
    /// <summary>
    /// Guards _tasks and the mutable TaskState fields. Callbacks, controller calls and UI
    /// invocations all happen outside the lock.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<int, TaskState> _tasks = new();
    /// <summary>
    /// Ids come from Interlocked.Increment, so the first is 1 and later ones grow; snapshots are
    /// sorted by them, which gives creation order.
    /// </summary>
    private int _nextTaskId;

    public TaskProgressManager(
        ClientApplicationContext applicationContext,
        Action<Action> invokeOnUi,
        Action refreshActions,
        Action<string> setMainStatus)
    {
        _applicationContext = applicationContext;
        _invokeOnUi = invokeOnUi;
        _refreshActions = refreshActions;
        _setMainStatus = setMainStatus;
    }

    /// <summary>
    /// Raised on whichever thread caused the change, which may be a worker thread.
    /// </summary>
    public event Action? TasksChanged;

    public bool HasActiveTasks
    {
        get
        {
            lock (_sync)
            {
                return _tasks.Count > 0;
            }
        }
    }

    /// <summary>
    /// Compares keys case-insensitively; a blank key always returns false.
    /// </summary>
    public bool IsResourceActive(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }

        lock (_sync)
        {
            return _tasks.Values.Any(task => string.Equals(task.ResourceKey, resourceKey, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Snapshots are built under the lock as a new list. Paused is false when there is no
    /// controller, and the two trailing flags are true only when a controller exists.
    /// </summary>
    public IReadOnlyList<TaskProgressSnapshot> GetSnapshots(TaskProgressKind kind)
    {
        lock (_sync)
        {
            return _tasks.Values
                .Where(task => task.Kind == kind)
                .OrderBy(task => task.Id)
                .Select(task => new TaskProgressSnapshot(
                    task.Id,
                    task.Kind,
                    task.Title,
                    task.StatusText,
                    task.ExecutionController?.IsPaused ?? false,
                    task.ExecutionController is not null,
                    task.ExecutionController is not null))
                .ToList();
        }
    }

    public TaskProgressSession CreateSession(Form owner, TaskProgressOptions options)
    {
        var taskId = Interlocked.Increment(ref _nextTaskId);
        var dialog = new ProgressDialog(options.Title, options.InitialMessage);
        var state = new TaskState(taskId, options)
        {
            Dialog = dialog
        };

        lock (_sync)
        {
            _tasks[taskId] = state;
        }

        // Escape moves the task to the background: the dialog closes but the task stays
        // registered.
        dialog.EnableBackgroundOnEscape(() => MoveToBackground(taskId, dialog));
        // The pause and cancel controls are enabled only when the task has an execution
        // controller.
        dialog.EnableTaskControls(
            options.ExecutionController is not null,
            options.ExecutionController is not null,
            () => TogglePause(taskId),
            () => Cancel(taskId));
        // New dialogs start in the controller's state, so one passed in already paused shows
        // paused.
        dialog.SetPauseState(options.ExecutionController?.IsPaused ?? false);

        // If the owner has already been disposed, the dialog is not shown, but the task stays
        // registered and counts in the tray text.
        InvokeOnUi(() =>
        {
            if (!owner.IsDisposed)
            {
                dialog.Show(owner);
            }
        });

        RefreshUiState();
        NotifyTasksChanged();
        return new TaskProgressSession(this, taskId, dialog);
    }

    /// <summary>
    /// Does nothing for an unknown id or a task without a controller. The toggle runs outside the
    /// lock; the dialog is then updated on the UI thread after the task is looked up again.
    /// </summary>
    public void TogglePause(int taskId)
    {
        TaskExecutionController? executionController;
        lock (_sync)
        {
            executionController = _tasks.TryGetValue(taskId, out var task) ? task.ExecutionController : null;
        }

        if (executionController is null)
        {
            return;
        }

        if (executionController.IsPaused)
        {
            executionController.Resume();
        }
        else
        {
            executionController.Pause();
        }

        InvokeOnUi(() =>
        {
            // The task may already be removed, and then the dialog is left untouched.
            TaskState? currentTask;
            lock (_sync)
            {
                _tasks.TryGetValue(taskId, out currentTask);
            }

            if (currentTask is not null && !currentTask.Dialog.IsDisposed)
            {
                currentTask.Dialog.SetPauseState(executionController.IsPaused);
            }
        });
        NotifyTasksChanged();
    }

    public void Cancel(int taskId)
    {
        TaskState? task;
        lock (_sync)
        {
            _tasks.TryGetValue(taskId, out task);
        }

        // Cancel only signals the controller. The entry stays until the session calls Complete,
        // Fail or Dispose.
        if (task?.ExecutionController is null)
        {
            return;
        }

        // If the optional confirmation returns false, the request is dropped.
        if (task.ConfirmCancel is not null && !task.ConfirmCancel())
        {
            return;
        }

        task.ExecutionController.Cancel();
        NotifyTasksChanged();
    }

    internal TaskExecutionController? GetExecutionController(int taskId)
    {
        lock (_sync)
        {
            return _tasks.TryGetValue(taskId, out var task) ? task.ExecutionController : null;
        }
    }

    /// <summary>
    /// Only the status text is stored here; percent and message stay in the dialog.
    /// </summary>
    internal void UpdateProgress(int taskId, string statusText)
    {
        lock (_sync)
        {
            if (_tasks.TryGetValue(taskId, out var task))
            {
                task.StatusText = statusText;
            }
        }

        NotifyTasksChanged();
    }

    /// <summary>
    /// A tray notification appears only when NotifyOnCompletion is set, the task was backgrounded
    /// or the main form is hidden to tray, and the message is not blank. For an unknown id nothing
    /// is notified, but the UI is still refreshed.
    /// </summary>
    internal void Complete(int taskId, string? finalStatus, string? notificationMessage)
    {
        var showNotification = false;

        lock (_sync)
        {
            if (_tasks.Remove(taskId, out var task))
            {
                showNotification = task.NotifyOnCompletion && (task.IsBackgrounded || _applicationContext.IsMainFormHiddenToTray);
                task.ExecutionController?.Dispose();
            }
        }

        RefreshUiState(finalStatus);
        NotifyTasksChanged();

        if (showNotification && !string.IsNullOrWhiteSpace(notificationMessage))
        {
            _applicationContext.ShowTrayNotification("zenrobex", notificationMessage, System.Windows.Forms.ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Unlike Complete, this ignores NotifyOnCompletion: an error reaches the tray whenever the
    /// task was backgrounded or the main form is hidden.
    /// </summary>
    internal void Fail(int taskId, string errorMessage)
    {
        var showNotification = false;

        lock (_sync)
        {
            if (_tasks.Remove(taskId, out var task))
            {
                showNotification = task.IsBackgrounded || _applicationContext.IsMainFormHiddenToTray;
                task.ExecutionController?.Dispose();
            }
        }

        RefreshUiState(errorMessage);
        NotifyTasksChanged();
        if (showNotification)
        {
            _applicationContext.ShowTrayNotification("zenrobex", errorMessage, System.Windows.Forms.ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Ends the task with no notification and no status override.
    /// </summary>
    internal void Dispose(int taskId)
    {
        lock (_sync)
        {
            if (_tasks.Remove(taskId, out var task))
            {
                task.ExecutionController?.Dispose();
            }
        }

        RefreshUiState();
        NotifyTasksChanged();
    }

    internal void InvokeOnUi(Action action)
    {
        _invokeOnUi(action);
    }

    /// <summary>
    /// The IsBackgrounded flag set here is what lets Complete and Fail report through the tray
    /// later.
    /// </summary>
    private void MoveToBackground(int taskId, ProgressDialog dialog)
    {
        lock (_sync)
        {
            if (_tasks.TryGetValue(taskId, out var task))
            {
                task.IsBackgrounded = true;
            }
        }

        dialog.CloseProgrammatically();
        RefreshUiState();
        NotifyTasksChanged();
    }

    /// <summary>
    /// The text is computed under the lock and applied on the UI thread. With no tasks the tray
    /// text is empty and the main status changes only if an override is given. With one task the
    /// text is its status, or a fallback if that is blank. With three tasks it reports a count of
    /// 3. An override always takes the place of the computed main status.
    /// </summary>
    private void RefreshUiState(string? mainStatusOverride = null)
    {
        string trayText;
        var mainStatus = mainStatusOverride;

        lock (_sync)
        {
            if (_tasks.Count == 0)
            {
                trayText = string.Empty;
            }
            else if (_tasks.Count == 1)
            {
                var task = _tasks.Values.First();
                trayText = string.IsNullOrWhiteSpace(task.StatusText) ? "后台任务进行中" : task.StatusText;
                if (string.IsNullOrWhiteSpace(mainStatus))
                {
                    mainStatus = trayText;
                }
            }
            else
            {
                trayText = $"后台任务 {_tasks.Count} 个";
                if (string.IsNullOrWhiteSpace(mainStatus))
                {
                    mainStatus = trayText;
                }
            }
        }

        InvokeOnUi(() =>
        {
            _applicationContext.SetTrayText(trayText);
            if (!string.IsNullOrWhiteSpace(mainStatus))
            {
                _setMainStatus(mainStatus);
            }

            _refreshActions();
        });
    }

    private void NotifyTasksChanged()
    {
        TasksChanged?.Invoke();
    }

    /// <summary>
    /// Copies the options at creation; only StatusText, IsBackgrounded and Dialog change
    /// afterwards.
    /// </summary>
    private sealed class TaskState
    {
        public TaskState(int id, TaskProgressOptions options)
        {
            Id = id;
            Title = options.Title;
            StatusText = options.InitialStatus;
            ResourceKey = options.ResourceKey;
            Kind = options.Kind;
            ExecutionController = options.ExecutionController;
            ConfirmCancel = options.ConfirmCancel;
            NotifyOnCompletion = options.NotifyOnCompletion;
        }

        public int Id { get; }
        public string Title { get; }
        public string StatusText { get; set; }
        public string? ResourceKey { get; }
        public TaskProgressKind Kind { get; }
        public TaskExecutionController? ExecutionController { get; }
        public Func<bool>? ConfirmCancel { get; }
        public bool NotifyOnCompletion { get; }
        public bool IsBackgrounded { get; set; }
        /// <summary>
        /// Assigned in CreateSession's initializer right after construction, so it is never read
        /// while null.
        /// </summary>
        public ProgressDialog Dialog { get; set; } = null!;
    }
}

public sealed class TaskProgressOptions
{
    public required string Title { get; init; }
    public required string InitialMessage { get; init; }
    public required string InitialStatus { get; init; }
    public required TaskProgressKind Kind { get; init; }
    public string? ResourceKey { get; init; }
    public TaskExecutionController? ExecutionController { get; init; }
    public Func<bool>? ConfirmCancel { get; init; }
    /// <summary>
    /// Defaults to true; only Complete reads it.
    /// </summary>
    public bool NotifyOnCompletion { get; init; } = true;
}

/// <summary>
/// Handle given to the worker. It throttles dialog updates, and whichever of Complete, Fail or
/// Dispose is called first ends the task; later calls return at once.
/// </summary>
public sealed class TaskProgressSession : IDisposable
{
    private const long MinUpdateIntervalMs = 150;

    private readonly TaskProgressManager _manager;
    private readonly int _taskId;
    private readonly ProgressDialog _dialog;
    private bool _completed;
    private long _lastUiUpdateAt;
    private readonly object _sync = new();
    private string _lastMessage = string.Empty;
    private string _lastDetail = string.Empty;
    /// <summary>
    /// Starting at -1 makes the first update with any percent from 0 upward pass the change test.
    /// </summary>
    private int _lastPercent = -1;

    internal TaskProgressSession(TaskProgressManager manager, int taskId, ProgressDialog dialog)
    {
        _manager = manager;
        _taskId = taskId;
        _dialog = dialog;
    }

    public TaskExecutionController? ExecutionController => _manager.GetExecutionController(_taskId);

    /// <summary>
    /// The status text always goes to the manager, which raises TasksChanged on every call. The
    /// dialog is refreshed when the percent reaches 100, the message changes, the percent changes,
    /// or 150 ms have passed. With the same message and 42% again after 100 ms the call is skipped;
    /// after 160 ms it goes through. A change in detail alone does not force a refresh.
    /// </summary>
    public void Update(string message, int percent, string detail, string statusText)
    {
        _manager.UpdateProgress(_taskId, statusText);

        // Divides the raw stopwatch ticks by ticks per millisecond to get a millisecond timestamp.
        var now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        var shouldUpdateUi = false;
        lock (_sync)
        {
            if (percent >= 100
                || !string.Equals(message, _lastMessage, StringComparison.Ordinal)
                || Math.Abs(percent - _lastPercent) >= 1
                || now - _lastUiUpdateAt >= MinUpdateIntervalMs)
            {
                _lastUiUpdateAt = now;
                _lastMessage = message;
                _lastDetail = detail;
                _lastPercent = percent;
                shouldUpdateUi = true;
            }
        }

        if (!shouldUpdateUi)
        {
            return;
        }

        _manager.InvokeOnUi(() =>
        {
            if (!_dialog.IsDisposed)
            {
                _dialog.SetMessage(message);
                _dialog.UpdateProgress(percent, detail);
            }
        });
    }

    /// <summary>
    /// Not throttled, and it leaves the last-update fields as they were.
    /// </summary>
    public void StartPulse(string message, string detail, string statusText)
    {
        _manager.InvokeOnUi(() =>
        {
            if (!_dialog.IsDisposed)
            {
                _dialog.SetMessage(message);
                _dialog.StartPulse(detail);
            }
        });

        _manager.UpdateProgress(_taskId, statusText);
    }

    /// <summary>
    /// The dialog close is queued before the manager removes the task and refreshes the tray and
    /// status.
    /// </summary>
    public void Complete(string? finalStatus = null, string? notificationMessage = null)
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        _manager.InvokeOnUi(() =>
        {
            if (!_dialog.IsDisposed)
            {
                _dialog.CloseProgrammatically();
            }
        });
        _manager.Complete(_taskId, finalStatus, notificationMessage);
    }

    public void Fail(string errorMessage)
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        _manager.InvokeOnUi(() =>
        {
            if (!_dialog.IsDisposed)
            {
                _dialog.CloseProgrammatically();
            }
        });
        _manager.Fail(_taskId, errorMessage);
    }

    /// <summary>
    /// After Complete or Fail this returns at once, so wrapping a session in using adds no second
    /// ending.
    /// </summary>
    public void Dispose()
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        _manager.InvokeOnUi(() =>
        {
            if (!_dialog.IsDisposed)
            {
                _dialog.CloseProgrammatically();
            }
        });
        _manager.Dispose(_taskId);
    }
}
