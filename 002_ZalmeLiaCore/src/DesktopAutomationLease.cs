namespace ZalmeLia.Core;

/// <summary>
/// System-wide ownership of the only visible GTS/TIS desktop during a real automation run. One app or
/// user process may host at most one lease, so a second end-to-end workflow is refused rather than
/// competing for the same vehicle-communication tool.
/// </summary>
public sealed class DesktopAutomationLease : IDisposable
{
    private readonly DesktopAutomationLeaseRetention _retention;
    public bool IsHeld => _retention.IsHeld;

    /// <summary>True once the desktop owner has been released.</summary>
    public bool IsExpired => !IsHeld;

    /// <summary>Checked between UI Automation calls: throws once the desktop owner is released.</summary>
    internal DesktopAutomationLeaseRetention Guard => _retention;

    private readonly ManualResetEvent _release = new(false);

    private DesktopAutomationLease() =>
        _retention = new(() => _release.Set());

    public static Task<DesktopAutomationLease> AcquireAsync(
        TimeSpan timeout, CancellationToken cancellationToken = default)
        => AcquireAsync("Global\\ZalmeLia.DesktopAutomation", timeout, cancellationToken);

    internal static Task<DesktopAutomationLease> AcquireAsync(
        string mutexName, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // The wait blocks a dedicated thread, so it is capped at 30 seconds; a zero timeout tries
        // once without waiting.
        if (timeout < TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30))
            throw new ArgumentOutOfRangeException(nameof(timeout));
        var ready = new TaskCompletionSource<DesktopAutomationLease>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A mutex must be released by the thread that acquired it, so a dedicated thread owns it
        // for the whole lease and parks until release.
        var thread = new Thread(() =>
        {
            Mutex? mutex = null;
            var owned = false;
            DesktopAutomationLease? lease = null;
            try
            {
                mutex = new(false, mutexName);
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    owned = WaitHandle.WaitAny([mutex, cancellationToken.WaitHandle], timeout) == 0;
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this thread, so the previous owner's
                    // crash does not block the new run.
                    owned = true;
                }
                // Cancellation still wins after acquisition; finally then releases the mutex so it
                // is not kept by a cancelled caller.
                cancellationToken.ThrowIfCancellationRequested();
                if (!owned)
                    throw new InvalidOperationException(
                        "Another automation owns the desktop; this workflow did not start.");
                lease = new();
                ready.SetResult(lease);
                // Blocks until the retention logic signals release; only then does finally give up
                // the mutex.
                lease._release.WaitOne();
            }
            catch (OperationCanceledException)
            {
                ready.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
            }
            finally
            {
                if (owned) mutex!.ReleaseMutex();
                mutex?.Dispose();
                lease?._release.Dispose();
            }
        }) { IsBackground = true, Name = "AutOEMate desktop ownership" };
        thread.Start();
        return ready.Task;
    }

    /// <summary>Retains the inter-process desktop owner until this process exits; used when a long-running
    /// background task deliberately outlives the caller.</summary>
    public void RetainUntilProcessExit() =>
        _retention.RetainUntilProcessExit();

    /// <summary>Keeps the owner alive until both this lease is disposed and the given worker task has
    /// finished.</summary>
    public void RetainUntilDrained(Task exactWorkerCompletion) =>
        _retention.RetainUntilDrained(exactWorkerCompletion);

    public void Dispose() =>
        _retention.Dispose();
}

internal sealed class DesktopAutomationLeaseRetention(Action release)
{
    private Action _release = release;
    private readonly object _gate = new();
    private int _drainingWorkers;
    private bool _ownerDisposed;
    private bool _retainedUntilExit;
    private bool _released;

    internal bool IsHeld
    {
        get { lock (_gate) return !_released; }
    }

    internal void ThrowIfInvalidated()
    {
        if (!IsHeld)
            throw new InvalidOperationException("The desktop automation lease was released; no further GTS action is allowed.");
    }

    internal void RetainUntilProcessExit()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_released, this);
            _retainedUntilExit = true;
        }
    }

    internal void RetainUntilDrained(Task exactWorkerCompletion)
    {
        ArgumentNullException.ThrowIfNull(exactWorkerCompletion);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ownerDisposed || _released, this);
            _drainingWorkers++;
        }
        exactWorkerCompletion.ContinueWith(completed =>
        {
            // Reading Exception marks a faulted task as observed; the owner is released whether
            // the worker succeeded, failed or was cancelled.
            _ = completed.Exception; // A drain task observes and carries its own failure; never strand the owner.
            lock (_gate)
            {
                _drainingWorkers--;
                TryReleaseLocked();
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    internal void Dispose()
    {
        lock (_gate)
        {
            _ownerDisposed = true;
            TryReleaseLocked();
        }
    }

    private void TryReleaseLocked()
    {
        // Release requires the owner disposed, no exit retention and no draining workers;
        // _released makes it happen at most once.
        if (!_ownerDisposed || _retainedUntilExit || _drainingWorkers != 0 || _released) return;
        _released = true;
        _release();
    }
}
