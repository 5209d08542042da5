/*
 * Lets a running workflow be paused and resumed across threads: a pause swaps in an uncompleted
 * TaskCompletionSource, workers await it in WaitIfPausedAsync, and Resume completes it. All state
 * changes happen under one lock, and the signal starts completed so an unpaused workflow never
 * blocks.
 */
namespace ZalmeLia.Core;

public sealed class WorkflowControl
{
    private readonly object _sync = new();
    private TaskCompletionSource _resumeSignal = NewSignal(completed: true);

    public bool IsPaused { get; private set; }
    public bool ManualTakeoverRequested { get; private set; }
    public string PauseReason { get; private set; } = string.Empty;

    public void RequestPause(string reason = "Paused by user")
    {
        lock (_sync)
        {
            // A repeat pause keeps the first reason and signal, because replacing the signal would
            // leave earlier waiters on one that Resume never completes.
            if (IsPaused)
                return;

            IsPaused = true;
            PauseReason = reason;
            _resumeSignal = NewSignal(completed: false);
        }
    }

    public void RequestManualTakeover(string reason = "Manual takeover requested")
    {
        lock (_sync)
        {
            ManualTakeoverRequested = true;
        }

        RequestPause(reason);
    }

    public void Resume()
    {
        TaskCompletionSource signal;
        lock (_sync)
        {
            IsPaused = false;
            ManualTakeoverRequested = false;
            PauseReason = string.Empty;
            signal = _resumeSignal;
        }

        // TrySetResult tolerates Resume when nothing is paused and the signal is already complete.
        signal.TrySetResult();
    }

    public async Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task wait;
        lock (_sync)
        {
            wait = _resumeSignal.Task;
        }

        // Cancellation ends only this wait and leaves the pause in place.
        await wait.WaitAsync(cancellationToken);
    }

    private static TaskCompletionSource NewSignal(bool completed)
    {
        // Awaiting workers continue asynchronously instead of running inline on the thread that
        // calls Resume.
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed)
            source.SetResult();
        return source;
    }
}
