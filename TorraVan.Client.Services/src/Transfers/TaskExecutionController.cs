/*
 * Shared pause and cancel switch for a transfer, checked through WaitIfPausedAsync between reads.
 * Pause swaps in an uncompleted task for waiters to await; Resume completes it and puts back an
 * already completed one. Cancel resumes first, then cancels the token, which also ends pending
 * waits.
 */
namespace TorraVan.Client.Services.Transfers;

public sealed class TaskExecutionController : IDisposable
{
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Holds a completed task whenever not paused; replaced only under _sync.
    /// </summary>
    private TaskCompletionSource _resumeSignal = CompletedSignal();
    private bool _isPaused;

    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _isPaused;
            }
        }
    }

    public bool IsCancellationRequested => _cancellationTokenSource.IsCancellationRequested;

    public void Pause()
    {
        lock (_sync)
        {
            if (_isPaused || _cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            _isPaused = true;
            // Asynchronous continuations keep woken waiters from running inline on the thread that
            // calls Resume.
            _resumeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource? signalToComplete = null;
        lock (_sync)
        {
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            signalToComplete = _resumeSignal;
            _resumeSignal = CompletedSignal();
        }

        signalToComplete.TrySetResult();
    }

    public async Task WaitIfPausedAsync(CancellationToken cancellationToken = default)
    {
        // Loops because a new Pause can follow the Resume that woke this waiter; it then waits on
        // the new signal.
        while (true)
        {
            Task waitTask;
            lock (_sync)
            {
                if (!_isPaused)
                {
                    return;
                }

                waitTask = _resumeSignal.Task;
            }

            // Linking the controller's token lets Cancel end the wait with
            // OperationCanceledException even when the caller's token is not canceled.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationTokenSource.Token);
            await waitTask.WaitAsync(linked.Token).ConfigureAwait(false);
        }
    }

    public void Cancel()
    {
        // Resume runs first so paused waiters wake; a waiter that sees the pause lifted can return
        // normally before the token is canceled.
        Resume();
        _cancellationTokenSource.Cancel();
    }

    public void Dispose()
    {
        _cancellationTokenSource.Dispose();
    }

    private static TaskCompletionSource CompletedSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult();
        return signal;
    }
}
