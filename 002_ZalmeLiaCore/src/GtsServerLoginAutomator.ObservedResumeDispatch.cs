/*
 * Decides, from one out-of-process observation snapshot, whether a resumed GTS login run may
 * perform one in-process UI Automation action, and which one. The entry method first resolves the
 * workflow screen and lets any pending process-wide action receipt settle before anything new is
 * considered. It then checks window count, origin, tab count, liveness and existing-session-reset
 * ownership, and hands off to the start-page driver, a per-screen resume handler, or a one-shot
 * action ticket run under an operation lease. A successful reset click records the run id and
 * browser identity in two fields, which the next observation reads to decide whether that reset
 * may continue. A dispatched action leaves a receipt that only a later, strictly newer snapshot
 * can resolve, so the same action is never issued twice from one receipt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// A resume-time out-of-process observation has exactly one reviewed in-process owner and is
    /// authorized only by its bounded action scope. Unknown states, destructive branches,
    /// credential rejections and changed targets are preserved without a follow-up UIA action.
    /// </summary>
    private async Task<GtsServerLoginResult> TryResumeObservedAutomationStateAsync(
        GtsObservationResponse response,
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        SelrozoLoginInput loginInput,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Checked before any ledger or window work, so a cancelled run never reaches receipt
        // resolution or dispatch.
        cancellationToken.ThrowIfCancellationRequested();

        await Task.CompletedTask.ConfigureAwait(false);
        // An established Server Login destination takes precedence over normal screen
        // classification; when it is found, its window and screen replace response.Windows[0] and
        // the classified screen, and ambiguity is forced off.
        var selectedServerLoginDestination = GtsObservedActionPostconditionPolicy.TrySelectEstablishedServerLoginDestination(
            response,
            out var destinationWindow,
            out var destinationScreen);
        GtsWorkflowScreen screen;
        bool ambiguous;
        bool actionScreenResolved;
        if (selectedServerLoginDestination)
        {
            screen = destinationScreen;
            ambiguous = false;
            actionScreenResolved = true;
        }
        else
        {
            // Without that destination, the screen comes from the general classifier, which can
            // report the screen as ambiguous; a false return leaves screen unusable, so null is
            // passed on to the pending-receipt check.
            actionScreenResolved = TryGetObservedWorkflowScreen(response, out screen, out ambiguous);
        }
        // Any outstanding receipt is judged before a new action is considered; a non-null result
        // means the snapshot was consumed by that receipt (still pending or resolved) and no
        // further dispatch happens in this call.
        var pendingAction = HandlePendingObservedAction(
            response,
            launched,
            launchTarget,
            actionScreenResolved ? screen : null,
            ambiguous);
        if (pendingAction is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is rechecked here because receipt resolution may have committed a
            // ledger change; the caller still gets that result unless the token fired meanwhile.
            return pendingAction;
        }
        // An unresolved screen yields null rather than a preserve result, so this method does not
        // claim the snapshot.
        if (!actionScreenResolved)
            return null;
        // Exactly one window is required unless the Server Login destination already picked one;
        // for example, two candidate windows and no destination preserve the session with no
        // ticket.
        if (response.Windows.Count != 1 && !selectedServerLoginDestination)
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "More than one candidate window was present; no single action ticket was issued.");
        }
        var observedWindow = selectedServerLoginDestination
            ? destinationWindow
            : response.Windows[0];
        // An Unknown origin stops here, so every later branch can assume the origin is
        // ConfiguredGts or another reviewed value.
        if (observedWindow.Origin == GtsObservedOrigin.Unknown)
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "The candidate window did not have one exact reviewed origin.");
        }
        // A window that cannot prove a single tab gets no page action, because the target page
        // could not be tied to one tab.
        if (!observedWindow.HasExactlyOneBrowserTab)
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "The candidate browser did not prove exactly one tab, so no page action was authorized.");
        }
        // Process id, process start ticks and native handle together form the identity that the
        // loader budget, reset latch and receipts compare against; a reused handle under a
        // restarted process yields a different identity.
        var observedIdentity = new GtsBrowserWindowIdentity(
            observedWindow.ProcessId,
            observedWindow.ProcessStartedAtUtcTicks,
            observedWindow.NativeWindowHandle);

        // Screens that belong to the operator; they are preserved no matter what liveness or reset
        // state says.
        static bool IsOperatorTakeoverScreen(GtsWorkflowScreen observedScreen) => observedScreen
            is GtsWorkflowScreen.UserConfiguration
            or GtsWorkflowScreen.UserRegistration
            or GtsWorkflowScreen.VehicleMismatch;

        // Important operator branches are deliberately checked before stale-loader retry policy:
        // they must preserve the session even when the parent still classifies the loader as unavailable.
        if (IsOperatorTakeoverScreen(screen))
        {
            // Called before the preserve result is built, so the preflight state for the active
            // run is handled before control returns to the operator.
            CloseExistingSessionResetPreflightForActiveRun();
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "The recognized screen is an operator/manual-takeover branch.");
        }
        // Unknown liveness issues no action ticket and remains eligible for a later responsive observation.
        var liveness = GtsLaunchReliabilityPolicy.DecideObservedAutomationLiveness(observedWindow.Liveness);
        // RouteToUnresponsiveFallback returns null, leaving the snapshot unclaimed; any
        // disposition other than that or HandleReviewedState falls through to a manual preserve.
        if (liveness == GtsObservedAutomationLivenessDisposition.RouteToUnresponsiveFallback)
            return null;
        if (liveness != GtsObservedAutomationLivenessDisposition.HandleReviewedState)
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "The recognized browser process had indeterminate OS liveness, so no loader budget was cleared and no normal resume action was authorized.");
        }
        // WorkflowStepExecution may be null, giving a null runId; sameConfirmationRunAttempted is
        // then false and no reset latch applies.
        var runId = WorkflowStepExecution?.Context.RunId;
        // True only when the latch written by RememberExistingSessionResetDispatch holds the
        // current run id, meaning this run already committed a reset click.
        var sameConfirmationRunAttempted = runId.HasValue
            && _existingSessionResetAttemptedRunId == runId.GetValueOrDefault();
        // Computed separately from the latch so the policy sees both whether a reset was attempted
        // and whether this exact screen and identity may be its next entry.
        var expectedConfirmationEntry = IsExistingSessionResetEntryEligibleForObservation(
            launched,
            screen,
            observedIdentity,
            sameConfirmationRunAttempted);
        // Require every ownership predicate instead of trusting only a boolean latch, so an
        // unrelated later configured-GTS dialog cannot be answered merely because an old run
        // had already touched Home.
        var existingSessionReset = GtsExistingSessionResetPolicy.Plan(
            WorkflowStepExecution,
            screen,
            sameConfirmationRunAttempted,
            expectedConfirmationEntry);
        // Once this run has started a reset, a snapshot that is no longer its expected entry or no
        // longer ConfiguredGts is preserved rather than sent to the generic per-screen plan.
        if (sameConfirmationRunAttempted
            && (!expectedConfirmationEntry
                || observedWindow.Origin != GtsObservedOrigin.ConfiguredGts))
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                "The workflow-scoped reset no longer belongs to its exact configured-GTS browser identity and entry latch. The changed session was preserved without selecting a generic workflow action.");
        }
        // A dispatchable reset plan with an entry overrides the ordinary screen plan; otherwise
        // the screen's own plan is used, with ambiguity passed in so it can refuse.
        var resolvedPlan = existingSessionReset.MayDispatch && existingSessionReset.DispatchEntry is not null
            ? new GtsResumeScreenResolution(screen, GtsResumeScreenResolutionKind.Dispatch, existingSessionReset.DispatchEntry, existingSessionReset.Reason)
            : GtsResumeDispatchPlan.ForScreen(screen, ambiguous);
        // A plan that may not dispatch or lacks an entry is preserved with the plan's own reason
        // as the message.
        if (!resolvedPlan.MayDispatch || resolvedPlan.DispatchEntry is null)
        {
            return CreateObservedManualPreserveResult(response, launched, launchTarget, screen, resolvedPlan.Reason);
        }
        // A reset dispatch needs the configured-GTS origin, and, once attempted in this run, the
        // same identity that was latched; for example, a new native handle after a relaunch fails
        // the identity test.
        if (existingSessionReset.MayDispatch
            && (observedWindow.Origin != GtsObservedOrigin.ConfiguredGts
                || (sameConfirmationRunAttempted && _existingSessionResetIdentity != observedIdentity)))
        {
            return CreateObservedManualPreserveResult(
                response,
                launched,
                launchTarget,
                screen,
                observedWindow.Origin != GtsObservedOrigin.ConfiguredGts
                    ? "The workflow-scoped reset is authorized only inside the exact configured-GTS origin."
                    : "The workflow-scoped reset stage no longer belongs to the exact browser identity that opened its Hamburger menu.");
        }

        // A reviewed, responsive destination clears the one-shot loader retry budget for this exact identity.
        ObservedLoaderRetryBudget.TryClearForReviewedDestination(observedIdentity);
        if (observedWindow.Origin == GtsObservedOrigin.ConfiguredGts)
        {
            // Only configured-GTS windows go through diagnostic maximization; a non-null result
            // ends this call before any page action.
            var diagnosticMaximization = EnsureObservedDiagnosticWindowMaximized(
                response,
                observedWindow,
                launched,
                launchTarget,
                progress,
                cancellationToken);
            if (diagnosticMaximization is not null)
                return diagnosticMaximization;
        }

        // A minimized window is restored and the call ends without a page action, so the next
        // snapshot sees the restored layout first.
        if (TryRebindObservedWindowExactly(observedWindow, out var rebound)
            && rebound is not null
            && IsWindowMinimized(rebound))
        {
            var maximized = TryMaximizeWithDeadline(rebound);
            // Quarantine is checked after the maximize attempt, so a maximize that put the UIA
            // session into quarantine reports quarantine instead of the restore message.
            if (IsSensitiveUiaActionSessionQuarantined())
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            // resumeObservedContinuePolling mirrors the maximize outcome: "True" after a restore,
            // "False" when the window stayed minimized and needs the operator.
            return new GtsServerLoginResult(
                launched,
                false,
                false,
                maximized
                    ? $"The reviewed {screen} window was minimized; restored it and re-observing before any page action."
                    : $"The reviewed {screen} window is minimized and could not be restored. It was preserved; restore it manually, then use Continue Automation.",
                launchTarget,
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(CreateObservationEvidence(response), StringComparer.Ordinal)
                {
                    ["resumeObservedAction"] = "RestoreMinimizedDiagnosticWindow",
                    ["resumeObservedContinuePolling"] = maximized.ToString()
                }));
        }

        // With credentials, Server Login goes to the start-page driver; a null from it becomes a
        // redetection result instead of falling through to the ticket path.
        if (screen == GtsWorkflowScreen.ServerLogin && loginInput is not null)
        {
            return await TryClickServerLoginIfVisibleAsync(
                    launched, launchTarget, deadline, loginInput, progress, cancellationToken)
                    .ConfigureAwait(false)
                ?? CreateResumeActionScopeRedetectionResult(
                    launched,
                    launchTarget,
                    "The out-of-process observation selected ServerLogin, but the reviewed start-page driver could not re-bind the exact Server Login control in-process");
        }

        // These screens go through their in-process resume handlers unless a reset plan has
        // claimed the dispatch; the reset path always goes to the one-shot ticket instead.
        if (!existingSessionReset.MayDispatch && screen is
            GtsWorkflowScreen.MainMenu or GtsWorkflowScreen.ConnectToVehicle
            or GtsWorkflowScreen.VehicleConnection or GtsWorkflowScreen.HealthCheckPreparation
            or GtsWorkflowScreen.HealthCheckCompletionPrompt or GtsWorkflowScreen.HealthCheckResult)
        {
            // The guard limits the screen to six values, so the discard arm can only be
            // HealthCheckResult.
            var dispatchEntry = GtsResumeDispatchPlan.For(screen switch
            {
                GtsWorkflowScreen.MainMenu => GtsResumeDispatchHandler.MainMenu,
                GtsWorkflowScreen.HealthCheckCompletionPrompt => GtsResumeDispatchHandler.HealthCheckCompletionPrompt,
                GtsWorkflowScreen.HealthCheckPreparation => GtsResumeDispatchHandler.HealthCheckPreparation,
                GtsWorkflowScreen.ConnectToVehicle => GtsResumeDispatchHandler.ConnectToVehicle,
                GtsWorkflowScreen.VehicleConnection => GtsResumeDispatchHandler.VehicleConnection,
                _ => GtsResumeDispatchHandler.HealthCheckResult
            });
            // One context carries the launch values, deadline, credentials, progress and token to
            // whichever handler the next switch picks.
            var dispatchContext = new GtsResumeDispatchContext(
                launched,
                launchTarget,
                deadline,
                loginInput,
                progress,
                cancellationToken);
            // Each handler re-detects its screen in-process; a null return means that re-detection
            // failed.
            var action = screen switch
            {
                GtsWorkflowScreen.MainMenu =>
                    await TryResumeMainMenuAsync(dispatchEntry, dispatchContext)
                        .ConfigureAwait(false),
                GtsWorkflowScreen.HealthCheckCompletionPrompt =>
                    await TryResumeHealthCheckCompletionPromptAsync(dispatchEntry, dispatchContext)
                        .ConfigureAwait(false),
                GtsWorkflowScreen.HealthCheckPreparation =>
                    await TryResumeHealthCheckPreparationAsync(dispatchContext)
                        .ConfigureAwait(false),
                GtsWorkflowScreen.ConnectToVehicle =>
                    await TryResumeConnectToVehicleAsync(dispatchEntry, dispatchContext)
                        .ConfigureAwait(false),
                GtsWorkflowScreen.VehicleConnection =>
                    await TryResumeVehicleConnectionAsync(dispatchEntry, dispatchContext)
                        .ConfigureAwait(false),
                _ => await TryResumeHealthCheckResultAsync(dispatchEntry, dispatchContext)
                        .ConfigureAwait(false)
            };
            return action ?? CreateResumeActionScopeRedetectionResult(
                launched,
                launchTarget,
                $"The out-of-process observation selected {screen}, but the reviewed in-process handler could not re-detect it");
        }

        // The lease makes this path exclusive with other GTS operations; failing to get it reports
        // quarantine first when the session is quarantined, otherwise preserves with an ownership
        // message.
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) || operationLease is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? CreateSensitiveUiaActionQuarantineResult(launched, launchTarget)
                : CreateObservedManualPreserveResult(
                    response,
                    launched,
                    launchTarget,
                    screen,
                    "Another GTS operation owns the action receipt.");
        }

        // Disposing the lease at the end of this block releases it whatever branch returns.
        using (operationLease)
        {
            // The authority identity is built from the same three window fields, so the action
            // scope is bound to the exact window that was validated above.
            var authorityIdentity = new GtsBrowserWindowIdentity(
                observedWindow.ProcessId,
                observedWindow.ProcessStartedAtUtcTicks,
                observedWindow.NativeWindowHandle);
            // Unknown origins were rejected earlier, so every origin other than ConfiguredGts maps
            // to ApprovedHealthCheckResult here.
            var authorityOrigin = observedWindow.Origin == GtsObservedOrigin.ConfiguredGts
                ? GtsResumeAuthorizedOrigin.ConfiguredGts
                : GtsResumeAuthorizedOrigin.ApprovedHealthCheckResult;
            // The scope carries the launch target, the authority and the window-search callback
            // used while the operation is reserved, and can be invalidated while the action runs.
            var actionScope = new GtsResumeActionScope(
                launchTarget,
                new GtsResumeActionAuthority(authorityIdentity, authorityOrigin),
                TryFindPotentialGtsSessionWindowsWithinReservedOperation);
            // The evidence scope is entered before the action scope, so at the end of the block
            // the action scope is exited first and the evidence scope last.
            using var observationActivation = EnterObservationEvidenceScope(response);
            using var resumeActionActivation = EnterResumeActionScope(actionScope);
            var dispatchContext = new GtsResumeDispatchContext(
                launched,
                launchTarget,
                deadline,
                loginInput,
                progress,
                cancellationToken);
            // A null from the single-action method means the screen or handler has no ticket
            // mapping; that case is preserved for the operator rather than retried through another
            // path.
            var observedAction = TryExecuteObservedSingleAction(
                    response,
                    observedWindow,
                    screen,
                    resolvedPlan.DispatchEntry,
                    actionScope,
                    dispatchContext)
                ?? CreateObservedManualPreserveResult(
                    response,
                    launched,
                    launchTarget,
                    screen,
                    "This reviewed route does not yet have a one-shot bounded action-ticket implementation; the legacy ambient detector/action path was deliberately not used as an in-process fallback.");
            // Invalidation is checked after the action and wins over its result, so a scope broken
            // mid-action is reported as a redetection with the scope's own reason.
            if (actionScope.IsInvalidated)
            {
                return CreateResumeActionScopeRedetectionResult(
                    launched,
                    launchTarget,
                    actionScope.InvalidationReason);
            }
            return observedAction ?? CreateResumeActionScopeRedetectionResult(
                launched,
                launchTarget,
                $"The out-of-process observation selected {screen}, but its exact parent-side action revalidation no longer matched");
        }
    }

    /// <summary>
    /// Settles the process-wide receipt against the current snapshot: null when no receipt exists,
    /// a pending result while the receipt still stands, or a resolved result once a reviewed,
    /// responsive postcondition is committed through the ledger.
    /// </summary>
    private GtsServerLoginResult HandlePendingObservedAction(
        GtsObservationResponse response,
        bool launched,
        string launchTarget,
        GtsWorkflowScreen? observedScreen,
        bool ambiguous)
    {
        // Works on a snapshot of the ledger; the final resolution call passes that snapshot back,
        // so a concurrent change makes the commit fail instead of resolving a different receipt.
        var pending = ObservedActionReceiptLedger.Snapshot();
        if (pending is null)
            return null;

        // Expiry only changes the message and the continue-polling flag; an expired receipt is
        // still never repeated or released here.
        var expired = DateTimeOffset.UtcNow >= pending.ExpiresAtUtc;
        // The Server Login destination check is tied to the pending receipt; when it succeeds, the
        // window count, identity and origin checks below are skipped for that destination.
        var resolvedEstablishedServerLoginDestination =
            GtsObservedActionPostconditionPolicy.TrySelectServerLoginDestination(
                pending,
                response,
                out var establishedWindow,
                out var establishedScreen);
        // Without a destination, anything but one window keeps the receipt pending; for example,
        // zero windows in a snapshot leave it pending with the absence-inventory count in the
        // evidence.
        if (!resolvedEstablishedServerLoginDestination && response.Windows.Count != 1)
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedScreen,
                expired,
                "The current snapshot did not contain exactly one action-bound workflow window. The process-wide receipt remains pending until a reviewed postcondition or two complete absence inventories are observed.");
        }

        var observedWindow = resolvedEstablishedServerLoginDestination
            ? establishedWindow
            : response.Windows[0];
        var observedPostconditionScreen = resolvedEstablishedServerLoginDestination
            ? establishedScreen
            : observedScreen;
        // The destination path treats its screen as unambiguous; otherwise the caller's ambiguity
        // flag carries through.
        var postconditionAmbiguous = resolvedEstablishedServerLoginDestination ? false : ambiguous;
        var observedIdentity = new GtsBrowserWindowIdentity(
            observedWindow.ProcessId,
            observedWindow.ProcessStartedAtUtcTicks,
            observedWindow.NativeWindowHandle);
        // A different identity, such as a new process start tick for the same process id, keeps
        // the receipt pending, because one changed snapshot must not free at-most-once authority.
        if (!resolvedEstablishedServerLoginDestination && observedIdentity != pending.Identity)
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedScreen,
                expired,
                "The observed workflow identity differs from the exact " + pending.Action + " receipt. One changed snapshot cannot release at-most-once authority.");
        }
        // Unknown is rejected explicitly as well as any mismatch, so an Unknown receipt origin
        // could never match an Unknown window.
        if (!resolvedEstablishedServerLoginDestination && (observedWindow.Origin == GtsObservedOrigin.Unknown
            || observedWindow.Origin != pending.Origin))
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedPostconditionScreen,
                expired,
                "The action-bound window did not retain the receipt's exact reviewed origin. Its receipt was preserved.");
        }

        // All five conditions must hold; a snapshot captured at or before DispatchedAtUtc cannot
        // prove the action's effect, because the comparison is strictly greater.
        var completeSameIdentitySnapshot =
            response.Outcome == GtsObservationOutcome.Complete
            && response.InventoryComplete
            && response.TraversalComplete
            && !response.Truncated
            && response.ObservedAtUtc > pending.DispatchedAtUtc;
        if (!completeSameIdentitySnapshot)
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedPostconditionScreen,
                expired,
                "The candidate postcondition was not a complete observation captured strictly after the committed action. Its receipt was preserved.");
        }
        // A postcondition needs a responsive window, no ambiguity and a known screen; any failure
        // keeps the receipt and authorizes nothing.
        if (observedWindow.Liveness != GtsObservedProcessLiveness.Responsive
            || postconditionAmbiguous
            || !observedPostconditionScreen.HasValue)
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedPostconditionScreen,
                expired,
                "The action-bound window did not provide one responsive, unambiguous reviewed postcondition. Its receipt was preserved and no follow-up action was authorized.");
        }
        // Seeing the same screen as at dispatch means the action has not shown its effect yet, so
        // the receipt stays pending.
        if (observedPostconditionScreen == pending.Screen)
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedPostconditionScreen,
                expired,
                $"The same bound {observedPostconditionScreen} state is still visible.");
        }
        // Only transitions listed for the receipt's screen and action count; for example, a move
        // to an unrelated screen stays pending with both screen names in the reason.
        if (!GtsResumeDispatchPlan.IsReviewedPostconditionDestination(
                pending.Screen,
                observedPostconditionScreen.Value,
                pending.Action))
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedPostconditionScreen,
                expired,
                $"The responsive transition from {pending.Screen} to {observedPostconditionScreen} is not an approved postcondition for {pending.Action}.");
        }
        // The ledger recommits every checked fact together, so a receipt replaced or resolved
        // elsewhere since the snapshot fails here and stays pending.
        if (!ObservedActionReceiptLedger.TryResolveReviewedScreenTransition(
                pending,
                observedIdentity,
                observedWindow.Origin,
                observedWindow.Liveness,
                observedPostconditionScreen.Value,
                observedWindow.HasExactlyOneBrowserTab,
                postconditionAmbiguous,
                response.ObservedAtUtc,
                completeSameIdentitySnapshot))
        {
            return CreatePendingObservedActionResult(
                response,
                launched,
                launchTarget,
                pending,
                observedScreen,
                expired,
                "The process-wide action receipt changed while its reviewed postcondition was being committed.");
        }

        // Evidence records the action, its dispatch time in round-trip "O" format, the
        // postcondition screen and continued polling, so the next snapshot chooses the next step
        // afresh.
        var evidence = new Dictionary<string, string>(CreateObservationEvidence(response), StringComparer.Ordinal)
        {
            ["resumeObservedAction"] = pending.Action
        };
        evidence["resumeObservedActionDispatchedAtUtc"] = pending.DispatchedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        evidence["resumeObservedActionPostconditionObserved"] = true.ToString();
        evidence["resumeObservedActionPostconditionScreen"] = observedPostconditionScreen.Value.ToString();
        evidence["resumeObservedContinuePolling"] = true.ToString();
        return new GtsServerLoginResult(
            launched,
            false,
            false,
            $"The exact {pending.Action} action reached its reviewed responsive {observedPostconditionScreen} postcondition. The one-shot receipt was resolved; a fresh snapshot will select any next action.",
            launchTarget,
            new ReadOnlyDictionary<string, string>(evidence));
    }

    /// <summary>
    /// Builds the pending-receipt result; continue-polling is the inverse of expired, so an expired
    /// receipt stops polling and asks for review, while an unexpired one keeps bounded observation
    /// running.
    /// </summary>
    private static GtsServerLoginResult CreatePendingObservedActionResult(
        GtsObservationResponse response,
        bool launched,
        string launchTarget,
        GtsObservedActionReceipt pending,
        GtsWorkflowScreen? observedScreen,
        bool expired,
        string reason)
    {
        var evidence = new Dictionary<string, string>(CreateObservationEvidence(response), StringComparer.Ordinal)
        {
            ["resumeObservedAction"] = pending.Action
        };
        evidence["resumeObservedActionDispatchedAtUtc"] = pending.DispatchedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        evidence["resumeObservedActionPostconditionObserved"] = false.ToString();
        // A null screen is recorded as "Unavailable" so the key is always present.
        evidence["resumeObservedActionPostconditionScreen"] = observedScreen?.ToString() ?? "Unavailable";
        // The confirmed-absence count comes from the receipt, formatted with the invariant culture
        // so evidence strings do not depend on locale.
        evidence["resumeObservedActionAbsenceInventories"] = pending.ConfirmedAbsenceInventories.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        evidence["resumeObservedContinuePolling"] = (!expired).ToString();
        return new GtsServerLoginResult(
            launched,
            false,
            false,
            expired
                ? $"The exact {pending.Action} action remains pending after its postcondition deadline. {reason} The action was not repeated; the session was preserved for review."
                : $"The exact {pending.Action} action is pending. {reason} ZalmeLia will continue bounded observation without repeating it.",
            launchTarget,
            new ReadOnlyDictionary<string, string>(evidence));
    }

    /// <summary>
    /// Maps a reset handler or screen to one control name and operation name, invokes that control
    /// once under the action scope, and turns the dispatch outcome into a result; null means no
    /// mapping exists.
    /// </summary>
    private GtsServerLoginResult TryExecuteObservedSingleAction(
        GtsObservationResponse response,
        GtsObservationWindow observedWindow,
        GtsWorkflowScreen screen,
        GtsResumeDispatchEntry entry,
        GtsResumeActionScope actionScope,
        GtsResumeDispatchContext context)
    {
        string ownerAutomationId = null;
        string uniqueAutomationId = null;
        string operationName = null;
        bool sensitiveAction = false;
        // Flags set on this value in the screen switch flow into the matching booleans of the
        // dispatched result.
        var result = LoginAutomationResult.Empty;
        // The reset handlers come first and mark the action sensitive; the menu handlers target a
        // unique automation id, while the others name an owner control.
        switch (entry.Handler)
        {
            case GtsResumeDispatchHandler.ExistingSessionResetOpenHealthCheckResultMenu:
            case GtsResumeDispatchHandler.ExistingSessionResetOpenMainMenu:
                uniqueAutomationId = "h_common_btn_menu";
                operationName = "OpenExistingSessionMenu";
                sensitiveAction = true;
                break;
            case GtsResumeDispatchHandler.ExistingSessionResetExitToHome:
                ownerAutomationId = "Exit to Home";
                operationName = "ExitExistingSessionToHome";
                sensitiveAction = true;
                break;
            case GtsResumeDispatchHandler.ExistingSessionResetConfirmReturnHome:
                ownerAutomationId = "Yes";
                operationName = "ConfirmExistingSessionReturnHome";
                sensitiveAction = true;
                break;
        }

        // Screen mapping applies only when no reset handler matched, so a reset plan on any screen
        // always clicks its reset control.
        if (!sensitiveAction)
        {
            switch (screen)
        {
            case GtsWorkflowScreen.UserInformationUnavailablePrompt:
                ownerAutomationId = "OK";
                operationName = "DismissUserInformationUnavailablePrompt";
                break;
            case GtsWorkflowScreen.HealthCheckCompletionPrompt:
                // The completion prompt's answer comes from the workflow step context; a missing
                // context preserves the session with the resolver's failure text as the reason.
                if (!TryResolveHealthCheckCompletionResumeContext(
                        WorkflowStepExecution,
                        out var choiceContext,
                        out var promptChoiceFailure)
                    || choiceContext is null)
                {
                    return CreateObservedManualPreserveResult(
                        response,
                        context.Launched,
                        context.LaunchTarget,
                        screen,
                        promptChoiceFailure);
                }

                // The button name follows the stored additional-information choice and is added to
                // the operation name, so receipts tell the answers apart.
                ownerAutomationId = WorkflowStepKindInfo.PromptButtonName(
                    choiceContext.AdditionalInformationChoice);
                operationName = "AnswerHealthCheckCompletionPrompt:" + ownerAutomationId;
                result = result with { HealthCheckCompletionAccepted = true };
                break;
            case GtsWorkflowScreen.LicenseCaution:
                ownerAutomationId = "OK";
                operationName = "AcceptLicenseCaution";
                result = result with { LicenseCautionAccepted = true };
                break;
            case GtsWorkflowScreen.MainMenu:
                ownerAutomationId = "Health Check";
                operationName = "StartHealthCheck";
                result = result with { HealthCheckClicked = true };
                break;
            case GtsWorkflowScreen.VehicleConnection:
                ownerAutomationId = "Next";
                operationName = "AdvanceVehicleConnection";
                break;
            case GtsWorkflowScreen.ConnectToVehicle:
                ownerAutomationId = "Connect to Vehicle";
                operationName = "ConnectToVehicle";
                result = result with { ConnectToVehicleClicked = true };
                break;
            case GtsWorkflowScreen.MfaEmailDelivery:
                ownerAutomationId = "Continue";
                operationName = "RequestEmailMfa";
                result = result with { MfaRequired = true };
                break;
            case GtsWorkflowScreen.ServerLogin:
                // With resume credentials, the start-page driver handles Server Login; only
                // no-credential routing opens it here.
                if (context.LoginInput is not null)
                {
                    return CreateObservedManualPreserveResult(
                        response,
                        context.Launched,
                        context.LaunchTarget,
                        screen,
                        "Server Login requires reviewed Country and login-type selections before credential automation; the isolated v2 ticket does not yet carry those exact selection postconditions.");
                }
                ownerAutomationId = "Server Login";
                operationName = "OpenServerLogin";
                break;
            // Unmapped screens return null, and the caller then preserves the session for the
            // operator.
            default:
                return null;
        }
        }

        // Guards the case where no branch set an operation name, returning null instead of
        // invoking a control without one.
        if (string.IsNullOrWhiteSpace(operationName))
            return null;

        // The identities of every browser window in the snapshot are passed along with the target
        // identity for the invocation's final revalidation.
        var observedHandles = response.BrowserWindows
            .Select(window => new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle))
            .ToArray();
        // Sensitive reset actions use SafeNavigation; every other action uses Conservative.
        var dispatchResult = TryInvokeObservedControlWithDeadline(
            actionScope,
            new GtsBrowserWindowIdentity(
                observedWindow.ProcessId,
                observedWindow.ProcessStartedAtUtcTicks,
                observedWindow.NativeWindowHandle),
            observedWindow.Origin,
            screen,
            ownerAutomationId,
            uniqueAutomationId,
            operationName,
            entry.TimeoutBudget,
            observedHandles,
            context.CancellationToken,
            out var dispatchedReceipt,
            out var rejectionReason,
            sensitiveAction
                ? GtsSensitiveActionSafety.SafeNavigation
                : GtsSensitiveActionSafety.Conservative);
        // An unknown outcome is treated as possibly committed: only a sensitive action with a
        // receipt and no quarantine is kept as a pending receipt, and every other case returns the
        // quarantine result.
        if (dispatchResult == UiaActionDispatchResult.OutcomeUnknown)
        {
            if (sensitiveAction
                && dispatchedReceipt is not null
                && !IsSensitiveUiaActionSessionQuarantined())
            {
                // A reviewed navigation action may commit while its blocking UIA call fails to
                // return. Keep the exact ledger receipt pending and allow only action-bound
                // observation; its one-shot postcondition guard prevents a second dispatch.
                RememberExistingSessionResetDispatch(dispatchedReceipt, observedWindow);
                // Passes false for expired, so polling continues and the next snapshot decides the
                // postcondition through the receipt path.
                return CreatePendingObservedActionResult(
                    response,
                    context.Launched,
                    context.LaunchTarget,
                    dispatchedReceipt,
                    screen,
                    false,
                    "The exact reset action committed and its UIA call completed with an uncertain navigation return. The action will not be repeated; bounded re-observation will decide whether its reviewed postcondition appeared.");
            }
            return CreateSensitiveUiaActionQuarantineResult(context.Launched, context.LaunchTarget);
        }
        // Any other non-dispatched outcome means the control failed its final revalidation;
        // cancellation is thrown first so a cancelled run is not reported as a redetection.
        if (dispatchResult != UiaActionDispatchResult.Dispatched)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            return CreateResumeActionScopeRedetectionResult(
                context.Launched,
                context.LaunchTarget,
                $"The exact {entry.ContractName} control did not survive its final bounded revalidation ({rejectionReason})");
        }
        // A dispatch must leave a receipt, because later snapshots can only resolve a
        // postcondition through it.
        if (dispatchedReceipt is null)
            throw new InvalidOperationException("The observed action was dispatched without its process-wide receipt.");
        // The reset latch is written only after a confirmed dispatch with its receipt.
        if (sensitiveAction)
            RememberExistingSessionResetDispatch(dispatchedReceipt, observedWindow);
        context.CancellationToken.ThrowIfCancellationRequested();
        var evidence = new Dictionary<string, string>(CreateObservationEvidence(response), StringComparer.Ordinal)
        {
            ["resumeObservedAction"] = operationName,
            ["resumeObservedActionDispatchedAtUtc"] = dispatchedReceipt.DispatchedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["resumeObservedActionPostconditionObserved"] = false.ToString(),
            ["resumeObservedContinuePolling"] = true.ToString()
        };
        // The second argument is true only for the Server Login action; the other flags come from
        // the screen mapping above, so for example LicenseCaution sets only
        // LicenseCautionAccepted.
        return new GtsServerLoginResult(
            context.Launched,
            screen == GtsWorkflowScreen.ServerLogin,
            false,
            "Dispatched the exact " + operationName + " action once; awaiting a new isolated observation to prove its postcondition.",
            context.LaunchTarget,
            new ReadOnlyDictionary<string, string>(evidence),
            false,
            result.MfaRequired,
            false,
            false,
            false,
            result.LicenseCautionAccepted,
            result.ConnectToVehicleClicked,
            false,
            false,
            result.HealthCheckClicked,
            result.HealthCheckCompletionAccepted,
            false,
            false,
            false);
    }

    /// <summary>
    /// Latches the run id and browser identity after a committed reset click; the entry method
    /// reads both fields to tie later reset stages to this run and this window.
    /// </summary>
    private void RememberExistingSessionResetDispatch(
        GtsObservedActionReceipt receipt,
        GtsObservationWindow observedWindow)
    {
        // Only the menu-open and confirm-return-home actions latch; ExitExistingSessionToHome and
        // runs without a run id leave both fields unchanged.
        if (receipt.Action is not ("OpenExistingSessionMenu" or "ConfirmExistingSessionReturnHome")
            || WorkflowStepExecution?.Context.RunId is not { } runId)
        {
            return;
        }
        var identity = new GtsBrowserWindowIdentity(
            observedWindow.ProcessId,
            observedWindow.ProcessStartedAtUtcTicks,
            observedWindow.NativeWindowHandle);
        // A receipt for a different window than the one observed leaves the latch unchanged.
        if (receipt.Identity != identity)
            return;

        // The receipt means a real authorized click committed.
        _existingSessionResetAttemptedRunId = runId;
        // Both fields are written together, so a later identity check always compares against the
        // window from this same run.
        _existingSessionResetIdentity = receipt.Identity;
    }
}
