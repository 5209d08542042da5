using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// This record is immutable. Inventory progress replaces it through with-expressions, and ReceiptId
/// identifies it across those copies.
/// </summary>
internal sealed record GtsObservedActionReceipt(
    Guid ReceiptId,
    GtsBrowserWindowIdentity Identity,
    GtsObservedOrigin Origin,
    GtsWorkflowScreen Screen,
    string Action,
    DateTimeOffset DispatchedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int ConfirmedAbsenceInventories = 0,
    string? LastInventoryRequestId = null,
    DateTimeOffset LastInventoryObservedAtUtc = default,
    IReadOnlyList<GtsBrowserWindowIdentity>? BrowserWindowBaseline = null);

/// <summary>
/// Process-wide stop latch for a committed workflow action whose bounded
/// observation has not yet reached stable success or stable non-success.
/// </summary>
internal sealed class GtsObservedActionReceiptLedger
{
    private readonly object _gate = new();
    /// <summary>
    /// This is the number of consecutive, strictly newer inventories without the window that are
    /// needed to clear the receipt.
    /// </summary>
    internal const int RequiredAbsenceInventories = 2;
    /// <summary>
    /// When null, dispatch is allowed. All reads and writes happen under _gate.
    /// </summary>
    private GtsObservedActionReceipt? _pending;

    internal bool CanDispatch()
    {
        lock (_gate)
            return _pending is null;
    }

    internal bool TryRecordCommittedDispatch(
        GtsBrowserWindowIdentity identity,
        GtsObservedOrigin origin,
        GtsWorkflowScreen screen,
        string action,
        TimeSpan timeoutBudget,
        out GtsObservedActionReceipt receipt,
        IReadOnlyCollection<GtsBrowserWindowIdentity>? browserWindowBaseline = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The baseline is copied to an array so the stored receipt does not follow later changes
        // to the caller's collection.
        var baseline = browserWindowBaseline?.ToArray();
        // Validation runs before taking the lock. Invalid input returns false with a null receipt,
        // which callers can tell apart from the occupied case.
        if (!identity.IsUsable
            || origin == GtsObservedOrigin.Unknown
            || !Enum.IsDefined(origin)
            || screen == GtsWorkflowScreen.Unknown
            || string.IsNullOrWhiteSpace(action)
            || timeoutBudget <= TimeSpan.Zero
            || baseline is not null
               && (baseline.Any(candidate => !candidate.IsUsable)
                   || baseline.Distinct().Count() != baseline.Length))
        {
            receipt = null!;
            return false;
        }

        lock (_gate)
        {
            // Only one receipt may be pending. When another is pending, its receipt is returned
            // with false, so the caller can see what blocks it.
            if (_pending is not null)
            {
                receipt = _pending;
                return false;
            }
            var now = DateTimeOffset.UtcNow;
            receipt = new GtsObservedActionReceipt(
                Guid.NewGuid(),
                identity,
                origin,
                screen,
                action,
                now,
                now.Add(timeoutBudget),
                BrowserWindowBaseline: baseline);
            _pending = receipt;
        }
        return true;
    }

    /// <summary>
    /// Records ownership and invokes exactly one caller-supplied committed
    /// browser action before releasing the single process-wide receipt lock.
    /// If the committed action throws after mutation may already have begun,
    /// the receipt deliberately remains pending for bounded causal observation.
    /// </summary>
    internal GtsObservedActionReceipt RecordCommittedDispatchAndInvoke(
        GtsBrowserWindowIdentity identity,
        GtsObservedOrigin origin,
        GtsWorkflowScreen screen,
        string action,
        TimeSpan timeoutBudget,
        Action invoke,
        IReadOnlyCollection<GtsBrowserWindowIdentity>? browserWindowBaseline = null)
    {
        ArgumentNullException.ThrowIfNull(invoke);
        return RecordCommittedDispatchAndInvoke(
            identity,
            origin,
            screen,
            action,
            timeoutBudget,
            _ => invoke(),
            browserWindowBaseline);
    }

    /// <summary>
    /// Records ownership, exposes the unique committed receipt, and invokes a
    /// committed action while holding the single process-wide receipt/action
    /// lock. The exposed receipt is therefore identical to the pending ledger
    /// state.
    /// </summary>
    internal GtsObservedActionReceipt RecordCommittedDispatchAndInvoke(
        GtsBrowserWindowIdentity identity,
        GtsObservedOrigin origin,
        GtsWorkflowScreen screen,
        string action,
        TimeSpan timeoutBudget,
        Action<GtsObservedActionReceipt> invoke,
        IReadOnlyCollection<GtsBrowserWindowIdentity>? browserWindowBaseline = null)
    {
        ArgumentNullException.ThrowIfNull(invoke);
        // The lock is re-entrant, so the inner lock taken by TryRecordCommittedDispatch succeeds
        // on this thread, and no other thread can record or resolve a receipt between recording
        // and invoking. Holding it across invoke keeps the receipt handed to invoke identical to
        // the pending state.
        lock (_gate)
        {
            // Since the lock is already held, a failure here means the validation above rejected
            // the input or another receipt was already pending.
            if (!TryRecordCommittedDispatch(
                identity, origin, screen, action, timeoutBudget,
                out var recorded, browserWindowBaseline)
                || recorded is null)
                throw new InvalidOperationException(
                    "The process-wide observed action receipt changed after its final action-boundary guard.");
            // If invoke throws, the exception propagates and the receipt stays pending. It is then
            // cleared only by a reviewed transition or by two absence inventories.
            invoke(recorded);
            return recorded;
        }
    }

    /// <summary>
    /// Advances the two-inventory liveness budget from a complete observer
    /// result. A dispatch/request boundary is excluded by the caller; observer/
    /// process/Windows/window uncertainty is never a successful clear. A fresh
    /// Windows snapshot must prove absence; two such snapshots are required.
    /// The same observer request, an old snapshot, a reused PID, or an unrelated
    /// process therefore cannot clear the receipt. Completion proves only
    /// absence of the reviewed browser window.
    /// </summary>
    internal GtsObservedActionReceipt? ObserveCompleteInventory(
        string requestId,
        DateTimeOffset observedAtUtc,
        IReadOnlyCollection<GtsBrowserWindowIdentity> browserWindows)
    {
        ArgumentNullException.ThrowIfNull(browserWindows);
        lock (_gate)
        {
            if (_pending is null)
                return null;
            var pending = _pending;
            // A rejected inventory leaves the receipt untouched and does not count. Rejected
            // inventories include a blank or repeated request id, a non-UTC or MinValue timestamp,
            // a timestamp not after dispatch, and a timestamp not after the previous accepted
            // inventory. The strict ordering stops an old or replayed snapshot from advancing the
            // count.
            if (string.IsNullOrWhiteSpace(requestId)
                || observedAtUtc.Offset != TimeSpan.Zero
                || observedAtUtc <= DateTimeOffset.MinValue
                || observedAtUtc <= pending.DispatchedAtUtc
                || string.Equals(
                    requestId,
                    pending.LastInventoryRequestId,
                    StringComparison.Ordinal)
                || observedAtUtc <= pending.LastInventoryObservedAtUtc)
                return pending;
            // Any inventory that still lists the window resets the count to zero, so the absences
            // must be consecutive. For example, absent then absent clears the receipt, while
            // absent, present, absent leaves the count at 1.
            if (browserWindows.Contains(pending.Identity))
            {
                pending = pending with
                {
                    ConfirmedAbsenceInventories = 0,
                    LastInventoryRequestId = requestId,
                    LastInventoryObservedAtUtc = observedAtUtc
                };
                _pending = pending;
                return pending;
            }

            // checked makes an overflow throw instead of wrapping, but the receipt is cleared once
            // the count reaches RequiredAbsenceInventories.
            pending = pending with
            {
                ConfirmedAbsenceInventories = checked(
                    pending.ConfirmedAbsenceInventories + 1),
                LastInventoryRequestId = requestId,
                LastInventoryObservedAtUtc = observedAtUtc
            };
            // The second consecutive accepted absence clears the latch and returns null, the same
            // result as when nothing was pending.
            if (pending.ConfirmedAbsenceInventories
                >= RequiredAbsenceInventories)
            {
                _pending = null;
                return null;
            }
            _pending = pending;
            return pending;
        }
    }

    /// <summary>
    /// Exactly resolves the committed workflow action only when one complete
    /// observation proves the same browser process/origin produced a reviewed
    /// non-modal destination through correlated URL, label, DOM, and layout
    /// evidence. This deliberately excludes title-only and button-disappearance
    /// inference; no progress-dialog or action-history state can call it.
    /// </summary>
    internal bool TryResolveReviewedScreenTransition(
        GtsObservedActionReceipt expectedReceipt,
        GtsBrowserWindowIdentity observedIdentity,
        GtsObservedOrigin observedOrigin,
        GtsObservedProcessLiveness observedLiveness,
        GtsWorkflowScreen observedScreen,
        bool hasExactlyOneBrowserTab,
        bool screenAmbiguous,
        DateTimeOffset observedAtUtc,
        bool observationComplete)
    {
        ArgumentNullException.ThrowIfNull(expectedReceipt);
        ArgumentNullException.ThrowIfNull(observedIdentity);

        // A brokered OpenServerLogin can receive its process-bound authority
        // before process start is observed.  The exact PID/direct-origin launch
        // receipt is deliberately keyed at the browser that exists now, so a
        // later transition may move from that pending origin to the ordinary
        // server origin.  Keep that widening impossible for every other action,
        // and keep the exact PID plus ToolServer/Login correlation identical.
        var launchOriginTransition = expectedReceipt.Screen
                                         == GtsWorkflowScreen.ServerLogin
                                     && string.Equals(
                                         expectedReceipt.Action,
                                         "OpenServerLogin",
                                         StringComparison.Ordinal)
                                     && expectedReceipt.Origin
                                         == GtsObservedOrigin.ConfiguredGts
                                     && observedOrigin == GtsObservedOrigin.SelrozoLogin
                                     && observedScreen is
                                         GtsWorkflowScreen.ToolServer
                                         or GtsWorkflowScreen.ServerLogin;
        // The observed screen must differ from the receipt's screen and be an allowed destination
        // for that screen and action. An unchanged screen never clears the receipt, however good
        // the other evidence.
        if (!observationComplete
            || !IsReviewedCausalObservation(
                expectedReceipt,
                observedIdentity,
                observedOrigin,
                observedLiveness,
                hasExactlyOneBrowserTab,
                screenAmbiguous,
                observedAtUtc,
                launchOriginTransition)
            || observedScreen == expectedReceipt.Screen
            || !GtsResumeDispatchPlan.IsReviewedPostconditionDestination(
                expectedReceipt.Screen, observedScreen, expectedReceipt.Action))
            return false;

        // Clearing a receipt and making another resume dispatch are separate
        // decisions.  Final observation and every bounded dispatch remain on
        // the caller's single executor; this method only removes the exact,
        // still-current receipt it was shown.
        return TryResolveExactReceipt(expectedReceipt);
    }

    /// <summary>
    /// Exactly resolves the same committed browser action when one complete
    /// observation watched one allowlisted in-page progress presentation and
    /// the observer classified a bounded reviewed progress control.  Unlike a
    /// reviewed screen transition the destination can be the inert
    /// satus_progress shell, so this overload never requires a non-modal DOM
    /// destination. It is still causal and action-specific; removed dialogs,
    /// page disappearance, title, ordinary results, cancellation, and a
    /// replaced navigated fingerprint cannot resume anything here.
    /// </summary>
    internal bool TryResolveReviewedProgressTransition(
        GtsObservedActionReceipt expectedReceipt,
        GtsBrowserWindowIdentity observedIdentity,
        GtsObservedOrigin observedOrigin,
        GtsObservedProcessLiveness observedLiveness,
        GtsObservedScreen observedScreen,
        bool hasExactlyOneBrowserTab,
        bool screenAmbiguous,
        GtsObservedProgressKind progressKind,
        DateTimeOffset observedAtUtc,
        bool observationComplete)
    {
        ArgumentNullException.ThrowIfNull(expectedReceipt);
        ArgumentNullException.ThrowIfNull(observedIdentity);
        // Each action accepts exactly one progress kind. StartHealthCheck on MainMenu needs
        // HealthCheck. ConnectToVehicle and AdvanceVehicleConnection need
        // VehicleConnection. Any other combination never resolves here.
        var reviewedProgressControl = observedScreen
                                          != GtsObservedScreen.Unknown
                                      && ((expectedReceipt.Screen
                                               == GtsWorkflowScreen.MainMenu
                                           && string.Equals(
                                               expectedReceipt.Action,
                                               "StartHealthCheck",
                                               StringComparison.Ordinal)
                                           && progressKind
                                               == GtsObservedProgressKind
                                                   .HealthCheck)
                                          || (expectedReceipt.Screen
                                                  == GtsWorkflowScreen.ConnectToVehicle
                                              && string.Equals(
                                                  expectedReceipt.Action,
                                                  "ConnectToVehicle",
                                                  StringComparison.Ordinal)
                                              && progressKind
                                                  == GtsObservedProgressKind
                                                      .VehicleConnection)
                                          || (expectedReceipt.Screen
                                                  == GtsWorkflowScreen
                                                      .VehicleConnection
                                              && string.Equals(
                                                  expectedReceipt.Action,
                                                  "AdvanceVehicleConnection",
                                                  StringComparison.Ordinal)
                                              && progressKind
                                                  == GtsObservedProgressKind
                                                      .VehicleConnection));
        // Progress resolution never relaxes identity or origin, unlike the launch case of the
        // screen transition.
        if (!observationComplete
            || !reviewedProgressControl
            || !IsReviewedCausalObservation(
                expectedReceipt,
                observedIdentity,
                observedOrigin,
                observedLiveness,
                hasExactlyOneBrowserTab,
                screenAmbiguous,
                observedAtUtc,
                allowSiblingWindowAndCrossOrigin: false))
            return false;
        return TryResolveExactReceipt(expectedReceipt);
    }

    private bool TryResolveExactReceipt(
        GtsObservedActionReceipt expectedReceipt)
    {
        lock (_gate)
        {
            // The identifying fields are compared one by one rather than with record equality.
            // ObserveCompleteInventory replaces _pending with updated inventory fields, so a
            // receipt captured before an inventory would no longer equal the pending record, yet
            // it must still resolve it.
            if (_pending is null
                || _pending.ReceiptId != expectedReceipt.ReceiptId
                || _pending.Identity != expectedReceipt.Identity
                || _pending.Origin != expectedReceipt.Origin
                || _pending.Screen != expectedReceipt.Screen
                || !string.Equals(
                    _pending.Action,
                    expectedReceipt.Action,
                    StringComparison.Ordinal)
                || _pending.DispatchedAtUtc != expectedReceipt.DispatchedAtUtc)
                return false;
            _pending = null;
            return true;
        }
    }

    private static bool IsReviewedCausalObservation(
        GtsObservedActionReceipt expectedReceipt,
        GtsBrowserWindowIdentity observedIdentity,
        GtsObservedOrigin observedOrigin,
        GtsObservedProcessLiveness observedLiveness,
        bool hasExactlyOneBrowserTab,
        bool screenAmbiguous,
        DateTimeOffset observedAtUtc,
        bool allowSiblingWindowAndCrossOrigin)
    {
        // When the sibling flag is set, only the process id and process start ticks must match, so
        // another window of the same browser process is accepted. The start ticks guard against a
        // reused PID. When the flag is clear, the full identity and the origin must match exactly.
        var identityMatches = observedIdentity.IsUsable
                          && (allowSiblingWindowAndCrossOrigin
                              ? observedIdentity.ProcessId
                                    == expectedReceipt.Identity.ProcessId
                                && observedIdentity.ProcessStartedAtUtcTicks
                                    == expectedReceipt.Identity
                                        .ProcessStartedAtUtcTicks
                              : observedIdentity == expectedReceipt.Identity)
                          && observedOrigin != GtsObservedOrigin.Unknown
                          && (allowSiblingWindowAndCrossOrigin
                              || observedOrigin == expectedReceipt.Origin);
        // A pass also requires a live process, exactly one tab, an unambiguous screen, and a UTC
        // timestamp strictly after dispatch.
        return identityMatches
               && observedLiveness == GtsObservedProcessLiveness.Responsive
               && hasExactlyOneBrowserTab
               && !screenAmbiguous
               && observedAtUtc.Offset == TimeSpan.Zero
               && observedAtUtc > expectedReceipt.DispatchedAtUtc;
    }

    /// <summary>
    /// This returns the current record, or null when no receipt is pending. The value can be
    /// outdated as soon as the lock is released.
    /// </summary>
    internal GtsObservedActionReceipt? Snapshot()
    {
        lock (_gate)
            return _pending;
    }

    /// <summary>
    /// This clears the latch without any observation.
    /// </summary>
    internal void ResetForTesting()
    {
        lock (_gate)
            _pending = null;
    }
}
