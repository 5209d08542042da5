using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private static bool TryScrollIntoViewWithDeadline(AutomationElement element)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element);
        return RunSensitiveUiaActionWithDeadline(dispatchLease => TryDispatchSensitiveUiaAction(dispatchLease, actionBoundaryGuard, () =>
        {
            // The element is re-resolved on the worker thread. If it is gone, the throw happens
            // before dispatch commits and is classified as NotDispatched.
            var actionElement = resolveActionElement() ?? throw new InvalidOperationException(
                "The GTS action element disappeared before its deadline-bounded dispatch.");
            actionElement.SetFocus();
            var scrollItemPattern =
                actionElement.GetCurrentPattern(ScrollItemPattern.Pattern) as ScrollItemPattern
                ?? throw new InvalidOperationException("Target element does not support ScrollItemPattern.");
            scrollItemPattern.ScrollIntoView();
        }), actionSafety: GtsSensitiveActionSafety.Conservative) == UiaActionDispatchResult.Dispatched;
    }

    private static bool TrySetValueWithDeadline(AutomationElement element, string value)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element);
        return RunSensitiveUiaActionWithDeadline(dispatchLease =>
        {
            var actionElement = resolveActionElement();
            // A missing element, a missing ValuePattern or a read-only field is refused before the
            // dispatch boundary, so nothing reaches the target.
            if (actionElement is null ||
                !actionElement.TryGetCurrentPattern(ValuePattern.Pattern, out var patternObject) ||
                patternObject is not ValuePattern valuePattern ||
                valuePattern.Current.IsReadOnly)
            {
                return UiaActionDispatchResult.NotDispatched;
            }

            return TryDispatchSensitiveUiaAction(dispatchLease, actionBoundaryGuard, () => valuePattern.SetValue(value));
        }, actionSafety: GtsSensitiveActionSafety.Conservative) == UiaActionDispatchResult.Dispatched;
    }

    private static bool TrySetFocusWithDeadline(AutomationElement element)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element);
        return RunSensitiveUiaActionWithDeadline(dispatchLease => TryDispatchSensitiveUiaAction(dispatchLease, actionBoundaryGuard, () =>
        {
            var actionElement = resolveActionElement() ?? throw new InvalidOperationException(
                "The GTS field disappeared before its deadline-bounded focus request.");
            actionElement.SetFocus();
        }), actionSafety: GtsSensitiveActionSafety.Conservative) == UiaActionDispatchResult.Dispatched;
    }

    private static bool TryMaximizeWithDeadline(AutomationElement element)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element);
        var alreadyMaximized = false;
        var result = RunSensitiveUiaActionWithDeadline(dispatchLease =>
        {
            var actionElement = resolveActionElement();
            if (actionElement is null ||
                !actionElement.TryGetCurrentPattern(WindowPattern.Pattern, out var patternObject) ||
                patternObject is not WindowPattern windowPattern ||
                !windowPattern.Current.CanMaximize)
            {
                return UiaActionDispatchResult.NotDispatched;
            }

            if (windowPattern.Current.WindowVisualState == WindowVisualState.Maximized)
            {
                alreadyMaximized = true;
                return UiaActionDispatchResult.NotDispatched;
            }

            return TryDispatchSensitiveUiaAction(
                dispatchLease,
                actionBoundaryGuard,
                () => windowPattern.SetWindowVisualState(WindowVisualState.Maximized));
        }, actionSafety: GtsSensitiveActionSafety.Conservative);

        // A window that is already maximized counts as success, even though no action was
        // dispatched.
        return alreadyMaximized || result == UiaActionDispatchResult.Dispatched;
    }

    /// <summary>
    /// Runs one cross-process UI Automation action on a pool thread under a deadline and classifies
    /// it as Dispatched, NotDispatched or OutcomeUnknown. Only one such action may be pending at a
    /// time. Any result that cannot be proven consistent with the lease's commit state quarantines
    /// every later sensitive action.
    /// </summary>
    private static UiaActionDispatchResult RunSensitiveUiaActionWithDeadline(
        Func<SensitiveUiaActionDispatchLease, UiaActionDispatchResult> action,
        TimeSpan? timeout = null,
        Action completedBeforeClassification = null,
        GtsSensitiveActionSafety actionSafety = GtsSensitiveActionSafety.Conservative,
        [CallerMemberName] string actionName = "")
    {
        SensitiveUiaActionDispatchLease dispatchLease;
        SensitiveUiaActionRegistration registration;
        string actionError = null;
        var actionTimeout = timeout ?? SensitiveUiaActionTimeout;
        var deadline = DateTimeOffset.UtcNow.Add(actionTimeout);
        lock (SensitiveUiaActionQuarantineGate)
        {
            // While module read workers are draining, new actions are refused as not dispatched,
            // unless quarantine is already set. In that case the checks below report
            // OutcomeUnknown instead.
            if (_drainingModuleReadWorkers > 0 && _sensitiveUiaActionQuarantined == 0)
            {
                return UiaActionDispatchResult.NotDispatched;
            }
            // Waits for a conflicting GTS operation to finish, bounded by this action's own
            // deadline. Timing out here quarantines the session, because the other mutation's
            // outcome is still in flight.
            while (HasConflictingGtsAutomationOperationLocked() && _sensitiveUiaActionQuarantined == 0)
            {
                var receiptWait = deadline - DateTimeOffset.UtcNow;
                if (receiptWait <= TimeSpan.Zero ||
                    !Monitor.Wait(SensitiveUiaActionQuarantineGate, receiptWait))
                {
                    SetSensitiveUiaActionQuarantineLocked(
                        "A sensitive UI Automation action was refused because another GTS mutation was still in flight at its action deadline.");
                    return UiaActionDispatchResult.OutcomeUnknown;
                }
            }
            if (_sensitiveUiaActionQuarantined != 0)
            {
                return UiaActionDispatchResult.OutcomeUnknown;
            }
            // An earlier action revoked before dispatch may still be running on its worker.
            // Waiting lets its completion continuation clear the pending slot. Timing out only
            // refuses this action, since nothing was dispatched.
            while (_pendingSensitiveUiaAction is { } revokedPending &&
                revokedPending.DispatchLease.WasRevokedBeforeDispatch &&
                _sensitiveUiaActionQuarantined == 0)
            {
                var revokedWait = deadline - DateTimeOffset.UtcNow;
                if (revokedWait <= TimeSpan.Zero || !Monitor.Wait(SensitiveUiaActionQuarantineGate, revokedWait))
                {
                    return UiaActionDispatchResult.NotDispatched;
                }
            }
            if (_sensitiveUiaActionQuarantined != 0)
            {
                return UiaActionDispatchResult.OutcomeUnknown;
            }
            // Any other pending action has an unresolved outcome. Starting a second one could
            // interleave with it, so the earlier registration is quarantined.
            if (_pendingSensitiveUiaAction is not null)
            {
                SetSensitiveUiaActionQuarantineLocked(
                    _pendingSensitiveUiaAction,
                    "A second sensitive UI Automation action was refused while an earlier cross-process action was still outstanding.");
                return UiaActionDispatchResult.OutcomeUnknown;
            }

            dispatchLease = new SensitiveUiaActionDispatchLease { Deadline = deadline };
            // Suppressing flow keeps the worker from inheriting the caller's ambient operation
            // context. The action runs only with the lease it is handed.
            using (ExecutionContext.SuppressFlow())
            {
                var dispatchTask = Task.Run(() =>
                {
                    try
                    {
                        return action(dispatchLease);
                    }
                    catch (Exception ex)
                    {
                        // Records just the exception type and HRESULT for the quarantine reason.
                        // The message text is left out.
                        actionError = $"{ex.GetType().Name} (0x{ex.HResult:X8})";
                        // A throw after the lease committed dispatch may already have reached the
                        // target process, so it becomes OutcomeUnknown rather than NotDispatched.
                        return dispatchLease.WasDispatchCommitted
                            ? UiaActionDispatchResult.OutcomeUnknown
                            : UiaActionDispatchResult.NotDispatched;
                    }
                });
                // The registration is published under the gate before the lock is released.
                // Competing callers therefore see the slot taken as soon as the task exists.
                registration = new SensitiveUiaActionRegistration(dispatchTask, dispatchLease, new ManualResetEventSlim());
                _pendingSensitiveUiaAction = registration;
            }
        }

        try
        {
            var remaining = deadline - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero || !registration.Task.Wait(remaining))
            {
                var revoked = false;
                lock (SensitiveUiaActionQuarantineGate)
                {
                    if (_sensitiveUiaActionQuarantined == 0 && ReferenceEquals(_pendingSensitiveUiaAction, registration))
                    {
                        // Revocation succeeds only if the worker has not yet committed dispatch.
                        // When it succeeds, the action is guaranteed never to reach the target.
                        revoked = registration.DispatchLease.TryRevokeBeforeDispatch();
                    }
                    if (!revoked)
                    {
                        // Re-occupies the slot if it was cleared, so later callers still see this
                        // unresolved action while quarantined.
                        if (_pendingSensitiveUiaAction is null)
                        {
                            _pendingSensitiveUiaAction = registration;
                        }
                        SetSensitiveUiaActionQuarantineLocked(
                            registration,
                            $"A sensitive cross-process UI Automation action ({actionName}) exceeded its {actionTimeout.TotalSeconds:0.###}-second deadline after dispatch may have begun.");
                    }
                }
                if (!revoked)
                {
                    return UiaActionDispatchResult.OutcomeUnknown;
                }
                // The revoked task keeps the slot until it actually finishes. Observing Exception
                // keeps a fault from going unobserved.
                _ = registration.Task.ContinueWith(
                    (completed, state) =>
                    {
                        _ = completed.Exception;
                        TryReleaseRevokedSensitiveUiaAction((SensitiveUiaActionRegistration)state);
                    },
                    registration,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // Revoked before dispatch, so the caller may treat this as a clean refusal even
                // though the worker is still running.
                return UiaActionDispatchResult.NotDispatched;
            }

            var result = registration.Task.GetAwaiter().GetResult();
            // Test hook that runs after the task completes but before classification takes the
            // gate. It lets tests race quarantine against classification.
            completedBeforeClassification?.Invoke();
            lock (SensitiveUiaActionQuarantineGate)
            {
                if (_sensitiveUiaActionQuarantined != 0)
                {
                    return UiaActionDispatchResult.OutcomeUnknown;
                }
                var dispatchCommitted = registration.DispatchLease.WasDispatchCommitted;
                // Dispatched without a committed lease, or NotDispatched with one, contradicts the
                // boundary. Either case is treated as unknown outcome.
                var committedButUnowned = result == UiaActionDispatchResult.Dispatched && !dispatchCommitted;
                var abortedAfterDispatchCommitted =
                    result == UiaActionDispatchResult.NotDispatched && dispatchCommitted;
                // An unknown outcome is tolerated only for SafeNavigation actions. For every other
                // safety level it quarantines.
                var unknownOutsideVerifiedNavigation =
                    result == UiaActionDispatchResult.OutcomeUnknown &&
                    actionSafety != GtsSensitiveActionSafety.SafeNavigation;
                if (committedButUnowned || abortedAfterDispatchCommitted || unknownOutsideVerifiedNavigation)
                {
                    var invariantViolation = registration;
                    SetSensitiveUiaActionQuarantineLocked(
                        invariantViolation,
                        $"A sensitive cross-process UI Automation action ({actionName}; {actionError ?? "dispatch invariant"}) threw or reported a dispatch result inconsistent with its committed action boundary.");
                    return UiaActionDispatchResult.OutcomeUnknown;
                }
                // The slot may already belong to another registration after a quarantine
                // re-occupied it, so it is cleared only when it is still ours.
                if (ReferenceEquals(_pendingSensitiveUiaAction, registration))
                {
                    _pendingSensitiveUiaAction = null;
                }
                return result;
            }
        }
        catch
        {
            QuarantineSensitiveUiaAction(
                registration,
                "A sensitive cross-process UI Automation action failed after it may have dispatched.");
            return UiaActionDispatchResult.OutcomeUnknown;
        }
        finally
        {
            // Marking classification complete must precede the release attempt. Release requires
            // task completion, revocation and classification all at once, so whichever of the
            // continuation and this finally runs last frees the slot.
            registration.MarkClassificationCompleted();
            TryReleaseRevokedSensitiveUiaAction(registration);
        }
    }

    private static void TryReleaseRevokedSensitiveUiaAction(SensitiveUiaActionRegistration registration)
    {
        // Cheap unlocked pre-check. The same conditions are re-checked under the gate because they
        // can change in between.
        if (!registration.DispatchLease.WasRevokedBeforeDispatch ||
            !registration.Task.IsCompleted ||
            !registration.IsClassificationCompleted)
        {
            return;
        }

        lock (SensitiveUiaActionQuarantineGate)
        {
            if (_sensitiveUiaActionQuarantined != 0 ||
                !ReferenceEquals(_pendingSensitiveUiaAction, registration) ||
                !registration.DispatchLease.WasRevokedBeforeDispatch ||
                !registration.Task.IsCompleted ||
                !registration.IsClassificationCompleted)
            {
                return;
            }
            _pendingSensitiveUiaAction = null;
            // Wakes callers blocked in the revoked-pending wait loop.
            Monitor.PulseAll(SensitiveUiaActionQuarantineGate);
        }
    }

    internal static bool HasExactMockGtsServerCommandLine(
        string commandLine,
        string expectedServerScriptPath,
        int expectedPort)
    {
        // Accepts only exactly three tokens: node.exe, the script path, and --port=35005. Any
        // other port is rejected even if it matches the command line.
        if (string.IsNullOrWhiteSpace(commandLine) ||
            expectedPort != 35005 ||
            !GtsBrowserCommandLineValidator.TryTokenizeWindowsCommandLine(commandLine, out var arguments) ||
            arguments.Count != 3 ||
            !Path.GetFileName(arguments[0]).Equals("node.exe", StringComparison.OrdinalIgnoreCase) ||
            !arguments[2].Equals($"--port={expectedPort}", StringComparison.Ordinal))
        {
            return false;
        }
        try
        {
            // GetFullPath can throw on malformed paths. Such input counts as a mismatch rather
            // than an error.
            return Path.GetFullPath(arguments[1]).Equals(
                Path.GetFullPath(expectedServerScriptPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void QuarantineSensitiveUiaAction(
        SensitiveUiaActionRegistration registration,
        string reason)
    {
        lock (SensitiveUiaActionQuarantineGate)
        {
            if (_pendingSensitiveUiaAction is null)
            {
                _pendingSensitiveUiaAction = registration;
            }
            SetSensitiveUiaActionQuarantineLocked(registration, reason);
        }
    }

    private static void SetSensitiveUiaActionQuarantineLocked(
        SensitiveUiaActionRegistration registration,
        string reason)
    {
        // Revoking first stops a not-yet-committed worker from dispatching once quarantine is set.
        registration.DispatchLease.TryRevokeBeforeDispatch();
        // The first reason wins. Later quarantines never overwrite the original cause.
        if (_sensitiveUiaActionQuarantineReason is null)
        {
            _sensitiveUiaActionQuarantineReason = reason;
        }
        Interlocked.Exchange(ref _sensitiveUiaActionQuarantined, 1);
        Monitor.PulseAll(SensitiveUiaActionQuarantineGate);
        // Observes a later fault so a quarantined task's exception is not left unobserved.
        _ = registration.Task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void SetSensitiveUiaActionQuarantineLocked(string reason)
    {
        if (_sensitiveUiaActionQuarantineReason is null)
        {
            _sensitiveUiaActionQuarantineReason = reason;
        }
        Interlocked.Exchange(ref _sensitiveUiaActionQuarantined, 1);
        Monitor.PulseAll(SensitiveUiaActionQuarantineGate);
    }

    private static void ReleaseGtsAutomationOperationContextIfIdleLocked(
        GtsAutomationOperationContext context)
    {
        // The global lease is released exactly once, and only after the operation ended and no
        // mutation or nested lease remains. Math.Max keeps the count from going negative.
        if (context.IsActive ||
            context.ActiveMutationCount != 0 ||
            context.ActiveNestedLeaseCount != 0 ||
            context.GlobalLeaseReleased)
        {
            return;
        }

        context.GlobalLeaseReleased = true;
        _activeGtsAutomationOperationLeases = Math.Max(0, _activeGtsAutomationOperationLeases - 1);
        Monitor.PulseAll(SensitiveUiaActionQuarantineGate);
    }

    private static bool TryRunMutationInGtsAutomationOperationContext(
        GtsAutomationOperationContext context,
        Func<bool> mutation,
        bool quarantineOnThrow)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        var mutationGateEntered = false;
        var enteredBoundary = false;
        try
        {
            // Forks of one operation serialize through MutationGate. Failing to enter within the
            // action timeout is quarantined, because the holder's mutation is still unresolved.
            mutationGateEntered = Monitor.TryEnter(context.MutationGate, SensitiveUiaActionTimeout);
            if (!mutationGateEntered)
            {
                lock (SensitiveUiaActionQuarantineGate)
                {
                    SetSensitiveUiaActionQuarantineLocked(
                        "A fork of the current GTS operation could not enter its serialized mutation boundary before the action deadline.");
                }
                return false;
            }

            lock (SensitiveUiaActionQuarantineGate)
            {
                // Rechecked after entering the gate. State may have changed while this thread
                // waited, and exactly one global lease must be the bound one.
                if (_sensitiveUiaActionQuarantined != 0 ||
                    _drainingModuleReadWorkers > 0 ||
                    _pendingSensitiveUiaAction is not null ||
                    !context.IsActive ||
                    context.GlobalLeaseReleased ||
                    _activeGtsAutomationOperationLeases != 1)
                {
                    return false;
                }
                context.ActiveMutationCount++;
                enteredBoundary = true;
            }

            // A thread-local depth marks this thread as inside a mutation boundary for nested
            // checks. It is decremented in finally so a throw cannot leave it raised.
            _currentThreadGtsMutationBoundaryDepth++;
            try
            {
                return mutation();
            }
            catch
            {
                // Once inside the boundary a throw may have partly reached GTS. Callers opting in
                // quarantine before rethrowing.
                if (quarantineOnThrow)
                {
                    lock (SensitiveUiaActionQuarantineGate)
                    {
                        SetSensitiveUiaActionQuarantineLocked(
                            "A reserved GTS mutation threw after entering its dispatch boundary; its external outcome cannot be proven.");
                    }
                }
                throw;
            }
            finally
            {
                _currentThreadGtsMutationBoundaryDepth--;
            }
        }
        finally
        {
            // The count is dropped only if it was incremented, and the gate is exited only if it
            // was entered, so a failed TryEnter never unbalances either.
            if (enteredBoundary)
            {
                lock (SensitiveUiaActionQuarantineGate)
                {
                    context.ActiveMutationCount = Math.Max(0, context.ActiveMutationCount - 1);
                    ReleaseGtsAutomationOperationContextIfIdleLocked(context);
                }
            }
            if (mutationGateEntered)
            {
                Monitor.Exit(context.MutationGate);
            }
        }
    }

    private static bool TryRunMutationWhenSensitiveUiaAvailable(Func<bool> mutation)
    {
        // The resume-window guard is captured before locking. It is evaluated inside the mutation
        // boundary, just ahead of the mutation.
        var resumeActionBoundaryGuard = CaptureResumeWindowActionBoundaryGuard();
        GtsAutomationOperationLease localOperationLease = null;
        GtsAutomationOperationContext boundContext = null;
        lock (SensitiveUiaActionQuarantineGate)
        {
            if (_sensitiveUiaActionQuarantined != 0 || _drainingModuleReadWorkers > 0)
            {
                return false;
            }
            if (_pendingSensitiveUiaAction is not null)
            {
                if (_pendingSensitiveUiaAction.DispatchLease.WasRevokedBeforeDispatch)
                {
                    return false;
                }
                SetSensitiveUiaActionQuarantineLocked(
                    _pendingSensitiveUiaAction,
                    "A GTS mutation was refused while a sensitive cross-process UI Automation action was still unresolved.");
                return false;
            }
            var currentOperation = CurrentGtsAutomationOperation.Value;
            // A context flowed from an operation that already ended must not mutate. It is
            // quarantined rather than silently given a new lease.
            if (currentOperation is not null && !currentOperation.IsActive)
            {
                SetSensitiveUiaActionQuarantineLocked("A stale execution-context fork tried to mutate GTS after its owning operation had ended.");
                return false;
            }
            // An async continuation may resume on a different substitute thread with a restored
            // per-operation ExecutionContext. Never turn that fork into a second mutation owner.
            if (IsCurrentGtsAutomationOperationOwnerLocked() && _activeGtsAutomationOperationLeases == 1)
            {
                boundContext = currentOperation;
            }
            else
            {
                // Another lease exists that this context does not own. Mutating alongside it would
                // interleave, so the session is quarantined.
                if (_activeGtsAutomationOperationLeases > 0)
                {
                    SetSensitiveUiaActionQuarantineLocked(
                        "A GTS mutation was refused because another reserved GTS operation was still in flight.");
                    return false;
                }
                var context = new GtsAutomationOperationContext();
                _activeGtsAutomationOperationLeases++;
                CurrentGtsAutomationOperation.Value = context;
                boundContext = context;
                localOperationLease = new GtsAutomationOperationLease(
                    context,
                    releaseGlobalLease: true,
                    restoreExecutionContext: true,
                    detachedFromCreatingContext: false);
            }
        }

        try
        {
            return boundContext is not null &&
                TryRunMutationInGtsAutomationOperationContext(
                    boundContext,
                    () => (resumeActionBoundaryGuard?.Invoke() ?? true) && mutation(),
                    quarantineOnThrow: true);
        }
        finally
        {
            // Only a lease created here is disposed. A bound owner's context stays with its owner.
            localOperationLease?.Dispose();
        }
    }

    private static bool TryAcquireGtsAutomationOperationLease(
        out GtsAutomationOperationLease lease,
        bool bindToCurrentContext = true)
    {
        lease = null;
        lock (SensitiveUiaActionQuarantineGate)
        {
            if (_sensitiveUiaActionQuarantined != 0 || _drainingModuleReadWorkers > 0)
            {
                return false;
            }
            if (_pendingSensitiveUiaAction is not null)
            {
                if (_pendingSensitiveUiaAction.DispatchLease.WasRevokedBeforeDispatch)
                {
                    return false;
                }
                SetSensitiveUiaActionQuarantineLocked(
                    _pendingSensitiveUiaAction,
                    "A GTS operation was refused while a sensitive cross-process UI Automation action was still unresolved.");
                return false;
            }
            var currentOperation = CurrentGtsAutomationOperation.Value;
            if (currentOperation is not null && !currentOperation.IsActive)
            {
                SetSensitiveUiaActionQuarantineLocked(
                    "A stale execution-context fork tried to acquire a GTS operation receipt after its owning operation had ended.");
                return false;
            }
            // There are three shapes. A nested lease shares the live ambient operation. A detached
            // lease is a separate global lease beside it. A fresh lease is created when nothing is
            // active.
            var ambientOperationIsLive = currentOperation is not null && currentOperation.IsActive;
            if (bindToCurrentContext && ambientOperationIsLive)
            {
                // Nesting is allowed only while the ambient operation holds the sole global lease.
                // An extra detached lease means a concurrent worker exists.
                if (_activeGtsAutomationOperationLeases != 1)
                {
                    SetSensitiveUiaActionQuarantineLocked(
                        "A nested GTS operation was refused while a detached worker receipt was still active.");
                    return false;
                }
                currentOperation.ActiveNestedLeaseCount++;
                lease = new GtsAutomationOperationLease(
                    currentOperation,
                    releaseGlobalLease: false,
                    restoreExecutionContext: true,
                    detachedFromCreatingContext: true);
                return true;
            }
            if (!bindToCurrentContext && ambientOperationIsLive)
            {
                // A detached worker may add just a second lease beside the ambient one, never a
                // third.
                if (_activeGtsAutomationOperationLeases != 1)
                {
                    return false;
                }
                var context = new GtsAutomationOperationContext();
                _activeGtsAutomationOperationLeases++;
                lease = new GtsAutomationOperationLease(
                    context,
                    releaseGlobalLease: true,
                    restoreExecutionContext: false,
                    detachedFromCreatingContext: false);
                return true;
            }
            // With no live ambient operation, any existing lease belongs to someone else, so
            // acquisition is refused without quarantine.
            if (_activeGtsAutomationOperationLeases > 0)
            {
                return false;
            }
            var localContext = new GtsAutomationOperationContext();
            _activeGtsAutomationOperationLeases++;
            if (bindToCurrentContext)
            {
                CurrentGtsAutomationOperation.Value = localContext;
            }
            lease = new GtsAutomationOperationLease(
                localContext,
                releaseGlobalLease: true,
                restoreExecutionContext: bindToCurrentContext,
                detachedFromCreatingContext: false);
            return true;
        }
    }

    private static bool TryAcquireTransferableGtsAutomationOperationLease(out GtsAutomationOperationLease lease)
    {
        lease = null;
        lock (SensitiveUiaActionQuarantineGate)
        {
            // Unlike the ordinary lease path, draining workers do not block this acquisition. It
            // does require no leases at all.
            if (_sensitiveUiaActionQuarantined != 0 ||
                _pendingSensitiveUiaAction is not null ||
                _activeGtsAutomationOperationLeases > 0)
            {
                return false;
            }

            var context = new GtsAutomationOperationContext();
            _activeGtsAutomationOperationLeases++;
            CurrentGtsAutomationOperation.Value = context;
            lease = new GtsAutomationOperationLease(
                context,
                releaseGlobalLease: true,
                restoreExecutionContext: true,
                detachedFromCreatingContext: false);
            return true;
        }
    }

    internal static UiaActionDispatchResult RunSensitiveUiaActionForTesting(
        Func<Func<Action, bool>, UiaActionDispatchResult> action,
        TimeSpan timeout,
        Action completedBeforeClassification = null)
    {
        // Exposes TryDispatch directly so tests control when the commit boundary is crossed.
        return RunSensitiveUiaActionWithDeadline(
            dispatchLease => action(dispatchLease.TryDispatch),
            timeout,
            completedBeforeClassification,
            GtsSensitiveActionSafety.Conservative,
            nameof(RunSensitiveUiaActionForTesting));
    }

    internal static UiaActionDispatchResult RunSensitiveUiaActionForTesting(
        Func<Func<Action, bool>, UiaActionDispatchResult> action,
        TimeSpan timeout,
        GtsSensitiveActionSafety actionSafety,
        Action completedBeforeClassification = null)
    {
        return RunSensitiveUiaActionWithDeadline(
            dispatchLease => action(dispatchLease.TryDispatch),
            timeout,
            completedBeforeClassification,
            actionSafety,
            nameof(RunSensitiveUiaActionForTesting));
    }

    internal static (UiaActionDispatchResult Result, GtsStalledLoaderActionBoundaryResult BoundaryResult)
        RunGuardedSensitiveUiaActionForTesting(
            Func<GtsStalledLoaderActionBoundaryResult> dispatchBoundaryGuard,
            Action mutation,
            TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(dispatchBoundaryGuard);
        ArgumentNullException.ThrowIfNull(mutation);

        // Stays Clear if the worker never evaluates the guard, for example when the action was
        // revoked first.
        var observedBoundary = GtsStalledLoaderActionBoundaryResult.Clear;
        var result = RunSensitiveUiaActionWithDeadline(
            dispatchLease => TryDispatchSensitiveUiaAction(dispatchLease, () =>
            {
                observedBoundary = dispatchBoundaryGuard();
                return observedBoundary == GtsStalledLoaderActionBoundaryResult.Clear;
            }, mutation),
            timeout,
            actionName: nameof(RunGuardedSensitiveUiaActionForTesting));
        return (result, observedBoundary);
    }

    internal static bool TryRunUiaMutationForTesting(Action mutation) =>
        TryRunMutationWhenSensitiveUiaAvailable(() =>
        {
            mutation();
            return true;
        });

    internal static bool PasteValueViaClipboardForTesting(string value) =>
        PasteValueViaClipboard(value, null, null);

    internal static bool PasteValueViaClipboardForTesting(
        string value,
        Func<bool> preparePasteTarget) =>
        PasteValueViaClipboard(value, preparePasteTarget, null);

    internal static bool PasteValueViaClipboardForTesting(
        string value,
        Func<bool> preparePasteTarget,
        Func<bool> validatePasteTarget) =>
        PasteValueViaClipboard(value, preparePasteTarget, validatePasteTarget);

    internal static bool ContainsUnsupportedVirtualClipboardFormatForTesting(params string[] formats) =>
        ContainsUnsupportedVirtualClipboardFormat(formats);

    internal static bool TypeTextViaSendInputForTesting(string value) => TypeTextViaSendInput(value);

    internal static bool IsSensitiveUiaActionSessionUnavailableForTesting() =>
        IsSensitiveUiaActionSessionUnavailable();

    internal static IReadOnlyDictionary<string, string> CaptureWindowEvidenceForTesting() =>
        CaptureWindowEvidence();

    internal static int ActiveGtsAutomationOperationLeaseCountForTesting
    {
        get
        {
            lock (SensitiveUiaActionQuarantineGate)
            {
                return _activeGtsAutomationOperationLeases;
            }
        }
    }
}
