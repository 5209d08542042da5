/*
 * Runs one GTS UIA action at a time on its own long-running thread and limits how long the caller
 * waits, while still tracking the action until it truly ends. RunAsync registers the operation
 * under _gate, starts the worker, and races it against a deadline delay. A result counts only if
 * the worker finished within budget and the caller did not cancel; otherwise the registration is
 * abandoned and its token cancelled. The worker continuation, the cancellation continuation and
 * classification each call TryFinishDrain, and the last to find everything settled frees the slot.
 * Failed or abandoned input-capable work sets a quarantine flag that keeps later RunAsync calls
 * rejected.
 */
using System.Diagnostics;

namespace ZalmeLia.Core.VehicleExploration;

// Ordinary GTS UIA calls have no enforceable cancellation or liveness contract.
// A dedicated thread lets a deadline and the caller's cancellation limit the
// caller. Orphaned input-capable calls are runtime-quarantined until explicitly
// reconciled; orphaned reads must drain before later work may start.
internal sealed class GtsUiaWorkerLifecycle
{
    /// <summary>
    /// Guards every field below and the mutable Registration properties; the worker and
    /// cancellation continuations take it from other threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every operation id ever started, so an id stays spent even after its operation finished or
    /// timed out; the set only grows.
    /// </summary>
    private readonly HashSet<Guid> _operationIds = [];
    private Registration? _active;
    /// <summary>
    /// Bound by the first RunAsync call; any later call with another run id is rejected.
    /// </summary>
    private Guid? _runId;
    private GtsUiaWorkerSnapshot _snapshot = new(
        GtsUiaWorkerState.Available, null, null, null, null, null, false, null);
    /// <summary>
    /// Once set, RunAsync refuses all work, and TryFinishDrain keeps the quarantined state instead
    /// of returning to Available.
    /// </summary>
    private bool _quarantined;
    /// <summary>
    /// Completes with the final snapshot when the current registration drains; it starts as an
    /// already completed task holding the initial Available snapshot.
    /// </summary>
    private Task<GtsUiaWorkerSnapshot> _drainCompletion;

    internal GtsUiaWorkerLifecycle()
    {
        _drainCompletion = Task.FromResult(_snapshot);
    }

    internal GtsUiaWorkerSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    internal Task<GtsUiaWorkerSnapshot> DrainCompletion
    {
        get { lock (_gate) return _drainCompletion; }
    }

    internal async Task<T> RunAsync<T>(
        GtsUiaOperationDescriptor descriptor,
        Func<CancellationToken, T> action,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(action);
        if (descriptor.RunId == Guid.Empty || descriptor.OperationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(descriptor.Name) || descriptor.Name.Length > 160 ||
            descriptor.Name.Any(char.IsControl) ||
            !Enum.IsDefined(descriptor.Kind))
        {
            throw new ArgumentException(
                "A UIA worker requires explicit run/operation identity, a bounded name and a known operation class.",
                nameof(descriptor));
        }

        // Task.Delay accepts at most uint.MaxValue - 1 milliseconds (about 49.7 days), so longer
        // budgets are rejected up front.
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > uint.MaxValue - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // A caller that is already cancelled never registers, so no operation id is consumed.
        cancellationToken.ThrowIfCancellationRequested();
        Registration registration;
        Task<T> worker;
        lock (_gate)
        {
            // The whole runtime shares one GTS tree and input queue.
            if (_quarantined || _active is not null)
            {
                throw new InvalidOperationException(
                    $"UIA work is unavailable: {_snapshot.State}. {_snapshot.Reason}");
            }

            if (_runId is Guid knownRun && descriptor.RunId != knownRun)
            {
                throw new InvalidOperationException(
                    "A UIA worker lifecycle cannot adopt a different owning run.");
            }

            if (!_operationIds.Add(descriptor.OperationId))
            {
                throw new InvalidOperationException("A UIA operation identity cannot be reused.");
            }

            _runId = descriptor.RunId;
            registration = new Registration(descriptor);
            _active = registration;
            // Swapped in before the worker starts, so DrainCompletion observers wait on this
            // registration, which TryFinishDrain completes.
            _drainCompletion = registration.Drained.Task;
            _snapshot = BuildSnapshot(registration, GtsUiaWorkerState.Running);
            // LongRunning gives the action a dedicated thread, so a hung UIA call does not hold a
            // pool thread; CancellationToken.None means StartNew itself never skips the delegate.
            worker = Task.Factory.StartNew(() =>
            {
                try
                {
                    // If the registration was already cancelled, the body never runs and
                    // BodyEntered stays 0, so the failure is not treated as possible input.
                    registration.Cancellation.Token.ThrowIfCancellationRequested();
                    Volatile.Write(ref registration.BodyEntered, 1);
                    return action(registration.Cancellation.Token);
                }
                finally
                {
                    // Recorded even when the action throws; TryClassifyCompleted compares it with
                    // the start timestamp to decide whether completion fell within the budget.
                    Interlocked.Exchange(
                        ref registration.CompletedTimestamp,
                        Stopwatch.GetTimestamp());
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning |
                TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
            // Assigned inside the lock, so TryFinishDrain, which takes the same lock, can rely on
            // Worker being set.
            registration.Worker = worker;
        }

        // Observe every abandoned result/fault, so a late UIA exception can
        // neither surface as unobserved nor corrupt a later execution's state.
        _ = worker.ContinueWith(
            _ => WorkerCompleted(registration),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        using var deadlineCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // The budget counts from the registration's start, so registering and starting the thread
        // use part of it; with a 2 s timeout and 5 ms already spent, the delay is 1.995 s.
        var remaining = timeout - Stopwatch.GetElapsedTime(registration.StartedTimestamp);
        // The delay is linked to the caller's token, so cancellation ends it early and the
        // abandonment path below runs.
        Task delay = remaining <= TimeSpan.Zero
            ? Task.CompletedTask
            : Task.Delay(remaining, deadlineCancellation.Token);
        var completed = await Task.WhenAny(worker, delay).ConfigureAwait(false);
        if (ReferenceEquals(completed, worker))
        {
            // Stops the pending delay timer; cancelling the linked source does not cancel the
            // caller's token.
            await deadlineCancellation.CancelAsync().ConfigureAwait(false);
            T result = default!;
            Exception? failure = null;
            try
            {
                result = await worker.ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                failure = exception;
            }

            // Only an input-capable action that actually entered its body counts as a possible
            // external effect; other failures just rethrow.
            bool inputFault = failure is not null &&
                descriptor.Kind == GtsUiaOperationKind.InputMayDispatch &&
                Volatile.Read(ref registration.BodyEntered) != 0;
            // Returns false when the caller cancelled meanwhile or the worker's own completion
            // time reached the budget; with a 2 s timeout, a worker finishing at 2.1 s that still
            // wins the race is handled as a timeout.
            if (TryClassifyCompleted(
                    registration,
                    inputFault,
                    failure is null
                        ? null
                        : (inputFault
                            ? "The input-capable worker failed after entering its body; the external outcome requires reconciliation."
                            : "The read worker completed without a usable result."),
                    timeout, cancellationToken))
            {
                if (failure is null) return result;
                if (inputFault)
                {
                    // Snapshot.Reason now holds the input-fault message stored by
                    // TryClassifyCompleted.
                    throw new GtsModuleSnapshotPilotDispatchOutcomeUnknownException(
                        Snapshot.Reason, failure);
                }

                // Rethrows the worker's exception with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
            }
        }

        // Reached on timeout, on caller cancellation, or when a completed result was rejected as
        // late.
        bool cancelled = cancellationToken.IsCancellationRequested;
        var reason = cancelled
            ? "The caller cancelled while the exact UIA worker was outstanding."
            : $"The exact UIA worker exceeded its {timeout.TotalSeconds:0.###}-second budget.";
        lock (_gate)
        {
            // Classified lets TryFinishDrain proceed once the worker has ended and cancellation
            // has finished; AbandonedAtUtc and ResultDiscarded show up in snapshots.
            registration.Classified = true;
            registration.AbandonedAtUtc = DateTimeOffset.UtcNow;
            registration.ResultDiscarded = true;
            registration.Reason = reason;
            // Holds the drain back until the continuation in StartCancellation clears it.
            registration.CancellationPending = true;
            if (descriptor.Kind == GtsUiaOperationKind.InputMayDispatch)
            {
                // An abandoned input-capable action may still act, so the whole lifecycle stops
                // accepting work.
                _quarantined = true;
            }

            _snapshot = BuildSnapshot(registration,
                _quarantined
                    ? GtsUiaWorkerState.QuarantinedInputReconciliationRequired
                    : GtsUiaWorkerState.ReadOnlyDrainRequired);
        }

        // Cancelled outside the lock because CancelAsync runs the token's callbacks, which may be
        // slow or throw.
        StartCancellation(registration);
        if (descriptor.Kind == GtsUiaOperationKind.InputMayDispatch)
        {
            throw new GtsModuleSnapshotPilotDispatchOutcomeUnknownException(
                reason + " Input may still occur; the session remains quarantined until exact-state reconciliation.");
        }

        if (cancelled)
        {
            throw new OperationCanceledException(reason, cancellationToken);
        }

        // The read keeps _active set until it drains, so RunAsync rejects new work meanwhile.
        throw new TimeoutException(reason + " The known read is draining; no later work may start until it finishes.");
    }

    private bool TryClassifyCompleted(
        Registration registration, bool inputFault, string? reason,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (cancellationToken.IsCancellationRequested ||
                Stopwatch.GetElapsedTime(
                    registration.StartedTimestamp,
                    Interlocked.Read(ref registration.CompletedTimestamp)) >= timeout)
            {
                return false;
            }

            registration.Classified = true;
            registration.Reason = reason;
            if (inputFault) _quarantined = true;
            // Keeps the earlier time if WorkerCompleted already set it.
            registration.CompletedAtUtc ??= DateTimeOffset.UtcNow;
            _snapshot = BuildSnapshot(registration,
                _quarantined
                    ? GtsUiaWorkerState.QuarantinedInputReconciliationRequired
                    : GtsUiaWorkerState.ReadOnlyCompleted);
        }

        // On success this normally completes the drain at once, since the worker is done and no
        // cancellation is pending.
        TryFinishDrain(registration);
        return true;
    }

    private void WorkerCompleted(Registration registration)
    {
        // Reading Exception marks a faulted task as observed, so an abandoned fault never raises
        // UnobservedTaskException.
        _ = registration.Worker!.Exception;
        lock (_gate)
        {
            registration.CompletedAtUtc ??= DateTimeOffset.UtcNow;
            // Refreshes the snapshot only while this registration is current, adding completion
            // time and task status but keeping the state.
            if (ReferenceEquals(_active, registration))
            {
                _snapshot = BuildSnapshot(registration, _snapshot.State);
            }
        }

        TryFinishDrain(registration);
    }

    private void StartCancellation(Registration registration)
    {
        Task cancellation;
        try
        {
            // CancelAsync can throw synchronously from a callback; wrapping that as a faulted task
            // sends both outcomes through the same continuation.
            cancellation = registration.Cancellation.CancelAsync();
        }
        catch (Exception exception)
        {
            cancellation = Task.FromException(exception);
        }

        _ = cancellation.ContinueWith(completed =>
        {
            _ = completed.Exception;
            lock (_gate)
            {
                registration.CancellationPending = false;
                if (completed.IsFaulted)
                {
                    registration.Reason += " A cancellation callback faulted; worker termination was still required.";
                }
            }

            TryFinishDrain(registration);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void TryFinishDrain(Registration registration)
    {
        GtsUiaWorkerSnapshot finalSnapshot;
        lock (_gate)
        {
            // Each finishing path calls this; only the call that finds all conditions met
            // completes the drain, and clearing _active makes later calls return early.
            if (!ReferenceEquals(_active, registration) || !registration.Classified ||
                registration.CancellationPending || !registration.Worker!.IsCompleted ||
                registration.CompletedAtUtc is null)
            {
                return;
            }

            // A quarantine survives draining: _active becomes null, but RunAsync still rejects
            // work.
            finalSnapshot = BuildSnapshot(registration,
                _quarantined
                    ? GtsUiaWorkerState.QuarantinedInputReconciliationRequired
                    : GtsUiaWorkerState.Available);
            _snapshot = finalSnapshot;
            _active = null;
        }

        // Disposed only after the worker and the cancellation have finished with the token.
        registration.Cancellation.Dispose();
        // TrySetResult ignores a second attempt.
        registration.Drained.TrySetResult(finalSnapshot);
    }

    /// <summary>
    /// Worker is still null for the Running snapshot taken before the task starts.
    /// </summary>
    private static GtsUiaWorkerSnapshot BuildSnapshot(
        Registration registration, GtsUiaWorkerState state) => new(
        state, registration.Descriptor, registration.StartedAtUtc,
        registration.AbandonedAtUtc, registration.CompletedAtUtc,
        registration.Worker?.Status, registration.ResultDiscarded,
        registration.Reason);

    private sealed class Registration
    {
        /// <summary>
        /// Plain fields because Volatile and Interlocked need ref access; the worker thread sets
        /// this 0/1 flag.
        /// </summary>
        internal int BodyEntered;
        /// <summary>
        /// Stopwatch ticks written by the worker thread, 0 until the action finishes.
        /// </summary>
        internal long CompletedTimestamp;

        public Registration(GtsUiaOperationDescriptor descriptor)
        {
            Descriptor = descriptor;
            StartedAtUtc = DateTimeOffset.UtcNow;
            StartedTimestamp = Stopwatch.GetTimestamp();
            Cancellation = new CancellationTokenSource();
            // RunContinuationsAsynchronously keeps DrainCompletion awaiters from running inline
            // inside TryFinishDrain.
            Drained = new TaskCompletionSource<GtsUiaWorkerSnapshot>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal GtsUiaOperationDescriptor Descriptor { get; }
        internal DateTimeOffset StartedAtUtc { get; }
        internal long StartedTimestamp { get; }
        internal CancellationTokenSource Cancellation { get; }
        internal TaskCompletionSource<GtsUiaWorkerSnapshot> Drained { get; }
        internal Task? Worker { get; set; }
        internal bool Classified { get; set; }
        internal bool CancellationPending { get; set; }
        internal bool ResultDiscarded { get; set; }
        internal DateTimeOffset? AbandonedAtUtc { get; set; }
        internal DateTimeOffset? CompletedAtUtc { get; set; }
        internal string? Reason { get; set; }
    }
}
