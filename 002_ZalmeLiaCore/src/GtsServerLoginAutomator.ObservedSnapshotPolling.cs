/*
 * Drives a polling loop that watches desktop state through out-of-process observation snapshots
 * until a deadline. Each completed snapshot is routed to one of several handlers: the empty-window
 * handler, the single-loader handler (status tracking, resource warmup, one bounded in-page
 * retry), the failure-screen checks, the long-running-progress classification, or the general
 * resume recognizer. Instance state carries loader context across iterations and calls: the
 * pending retry receipt, the reload-prompt dispatch gate, the loader status tracker and the retry
 * budget. That state is reset together whenever the loader context is abandoned. Every path ends
 * by returning a result, returning null to hand control back to the caller, or delaying and
 * polling again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns a result that preserves, fails, quarantines or reports a recognized state. It
    /// returns null only when an attached (not launched) session should go back to the caller's
    /// recognition or resume loop, as the two progress messages on those paths say. Handlers signal
    /// "keep polling" through a boolean text entry in the result's Evidence, and this loop honours
    /// that by delaying and continuing instead of returning.
    /// </summary>
    private async Task<GtsServerLoginResult> ResumeObservedAutomationStateAsync(
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        bool allowDeadlineExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        GtsUnresponsiveRecoveryBudget unresponsiveRecoveryBudget,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget)
    {
        // When extension is allowed, the overall cap is fixed once from the start time and later
        // limits any deadline extension after a retry. Otherwise the cap equals the given
        // deadline, and the deadline never moves because the extension step also requires
        // allowDeadlineExtension.
        var overallDeadline = allowDeadlineExtension
            ? DateTimeOffset.Now.Add(FreshLaunchOverallTimeout)
            : deadline;
        // Start of this call, used only to measure elapsed time for the observation-dropout retry
        // decision.
        var startedAt = DateTimeOffset.Now;
        // Local alias of the instance-wide tracker, so the Reset calls below clear state that
        // later calls also see.
        var observedLoaderStatusTracker = _observedLoaderStatusTracker;
        // Counts consecutive observation runs that did not complete. It is set back to zero as
        // soon as any run completes, so the policy judges only an unbroken streak of dropouts.
        var staleLoaderRetryReceiptCount = 0;
        // True when a loader retry receipt is pending or the tracker already holds a session from
        // an earlier call. It also becomes true once any window is seen. It decides whether empty
        // snapshots wipe loader state at once or only after the reset grace, and whether a dropout
        // counts as a fresh launch.
        var resumingPreservedLoaderSession =
            _pendingObservedLoaderRetry is not null
            || observedLoaderStatusTracker.HasActiveSession;
        // Accumulates ServerLoginClicked across resume results that asked to keep polling, so the
        // final result still reports a click made in an earlier iteration.
        var serverLoginClicked = false;
        // Ensures the "content not yet readable" progress message is reported at most once per
        // call.
        var unreadableContentReported = false;
        // Start of the current streak of snapshots with no windows; null whenever a snapshot shows
        // at least one window.
        DateTimeOffset? resumeWindowUnavailableSince = null;
        // Start of the current streak of snapshots that no handler recognized; cleared when a
        // loader is seen, on a keep-polling resume result, or when loader state is reset for an
        // empty snapshot.
        DateTimeOffset? unrecognizedSince = null;
        // Holds the last run that completed with a response, so the deadline result can preserve
        // the most recent snapshot.
        GtsObservationProbeRunResult? latestObservationRun = null;
        // Rolling resource-stability monitor, created lazily for real local targets. It is
        // disposed and nulled on every state reset and handoff, and disposed again in the outer
        // finally.
        var prewarmMonitor = default(GtsRealResourcePrewarmMonitor);

        try
        {
            // Uses the local clock against deadline, which the retry path may extend, so the loop
            // bound can move forward while running.
            while (DateTimeOffset.Now < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked before each observation so that no further observation or action runs
                // once a sensitive UI action has been quarantined.
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                }

                // The observation runs out of process and is bounded by the same deadline. A
                // non-completed run is handled below without any in-process fallback.
                var observationRun = await ObserveDesktopOutOfProcessAsync(launchTarget, deadline, cancellationToken).ConfigureAwait(false);
                if (observationRun.Disposition is not GtsObservationProbeRunDisposition.Completed ||
                    observationRun.Response is null)
                {
                    var observationEndedAt = DateTimeOffset.Now;
                    // Only ExitedWithoutResponse and MalformedResponse count as the observer
                    // process having ended. Other non-completed dispositions, or a completed run
                    // with a null response, go in with this flag false.
                    var observerProcessEnded = observationRun.Disposition is
                        GtsObservationProbeRunDisposition.ExitedWithoutResponse
                        or GtsObservationProbeRunDisposition.MalformedResponse;
                    // A dropout counts as a fresh launch only when this call launched the target
                    // and no preserved loader session was being resumed.
                    var freshLaunchOrigin = launched && !resumingPreservedLoaderSession;
                    var elapsedSinceStart = observationEndedAt - startedAt;
                    // Used only to choose the wording of the progress message; whether to retry is
                    // decided entirely by the policy call below.
                    var withinFreshLaunchStabilizationGrace =
                        freshLaunchOrigin
                        && elapsedSinceStart
                            < GtsLaunchReliabilityPolicy.FreshLaunchObservationStabilizationGrace;
                    // The policy receives the dropout shape, whether the child exit was confirmed,
                    // whether time remains, the consecutive-dropout count and the launch context.
                    // When it declines, the run is turned into a failure result.
                    if (GtsLaunchReliabilityPolicy.ShouldRetryIsolatedObservationDropout(
                        observerProcessEnded,
                        observationRun.ChildExitConfirmed,
                        observationEndedAt < deadline,
                        staleLoaderRetryReceiptCount,
                        freshLaunchOrigin,
                        elapsedSinceStart))
                    {
                        // The attempt number is the count plus one, read before the increment. For
                        // example, with a count of 0 outside the grace, the text reads "bounded
                        // re-detection 1/2".
                        var retryReason = withinFreshLaunchStabilizationGrace
                            ? $"fresh-launch stabilization re-detection {staleLoaderRetryReceiptCount + 1} within the {GtsLaunchReliabilityPolicy.FreshLaunchObservationStabilizationGrace.TotalSeconds:0}-second startup grace"
                            : $"bounded re-detection {staleLoaderRetryReceiptCount + 1}/2";
                        staleLoaderRetryReceiptCount++;
                        progress?.Report(
                            $"The isolated launch observation was {observationRun.Disposition}; {retryReason} will run without an in-process UIA fallback.");
                        // Waits the recognition poll delay before the next observation so that
                        // dropouts are not retried back to back.
                        await Task.Delay(ResumeRecognitionPollDelay, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    return CreateObservationProbeFailureResult(observationRun, launchTarget, launched);
                }

                // A completed run ends the dropout streak, so a later isolated dropout starts
                // counting from zero again.
                staleLoaderRetryReceiptCount = 0;
                var snapshot = observationRun.Response;
                latestObservationRun = observationRun;
                // Gives the retry budget the full set of browser window identities from this
                // snapshot. The budget uses complete inventories to prove that an earlier loader
                // identity is absent before it accepts a new one, as the identity-conflict message
                // describes.
                ObservedLoaderRetryBudget.ObserveCompleteInventory(
                    snapshot.RequestId,
                    snapshot.ObservedAtUtc,
                    snapshot.BrowserWindows
                        .Select(static window => new GtsBrowserWindowIdentity(
                            window.ProcessId,
                            window.ProcessStartedAtUtcTicks,
                            window.NativeWindowHandle))
                        .ToArray());
                ObservePendingObservedActionCompleteInventory(snapshot);
                TryEagerlyBindBrowserOwnershipFromObservation(snapshot, launchTarget);
                // The evidence scope is disposed in the inner finally, which runs on every
                // continue, return or exception within the iteration.
                var observationServerScope =
                    EnterObservationEvidenceScope(snapshot);
                try
                {
                    // UTC time, used only for the empty and unrecognized streak timestamps, which
                    // are also set from this value, so their differences stay consistent.
                    var now = DateTimeOffset.UtcNow;
                    // A snapshot with no windows at all: keep waiting, and decide whether the
                    // loader context should be dropped.
                    if (snapshot.Windows.Count == 0)
                    {
                        // Records only the first empty snapshot of a streak; later empty snapshots
                        // keep the original start.
                        _ = resumeWindowUnavailableSince ??= now;
                        // Expiry applies only to a preserved loader session, once the policy
                        // judges the empty streak long enough to reset the loading observation.
                        var expiredLoaderSession =
                            resumingPreservedLoaderSession
                            && GtsLaunchReliabilityPolicy.ShouldResetLoadingObservation(
                                now - resumeWindowUnavailableSince.Value);
                        // With no preserved session there is nothing to protect, so loader state
                        // is cleared on the first empty snapshot. A preserved session is cleared
                        // only after its grace expires.
                        if (!resumingPreservedLoaderSession || expiredLoaderSession)
                        {
                            _pendingObservedLoaderRetry = null;
                            _observedReloadPromptDispatchGate.Reset();
                            observedLoaderStatusTracker.Reset();
                            unrecognizedSince = null;
                            prewarmMonitor?.Dispose();
                            prewarmMonitor = null;
                        }
                        // An attached session whose loader vanished hands control back with null.
                        // A launched session keeps polling until the deadline instead.
                        if (!launched && expiredLoaderSession)
                        {
                            progress?.Report(
                                "The attached loader disappeared without exposing a reviewed destination during its bounded transition grace; returning to session recognition.");
                            return null;
                        }

                        await Task.Delay(LoadingStateProbeInterval, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Once a window is visible, the empty streak ends and the session counts as
                    // preserved, so a later empty snapshot gets the reset grace instead of an
                    // immediate reset.
                    resumeWindowUnavailableSince = null;
                    resumingPreservedLoaderSession = true;

                    var loaderWindows = snapshot.Windows
                        .Where(window => window.Screen == GtsObservedScreen.Loader)
                        .ToArray();

                    if (loaderWindows.Length > 0)
                    {
                        // A visible loader is a recognized state, so the unrecognized streak is
                        // cleared.
                        unrecognizedSince = null;
                        // Recovery is allowed only when the snapshot holds exactly one window,
                        // that window is the loader, and status text is present. Any other
                        // combination is preserved untouched.
                        if (loaderWindows.Length != 1
                            || snapshot.Windows.Count != 1
                            || snapshot.LoaderStatus is null)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "The isolated snapshot contained multiple or conflicting loader candidates. The sessions were preserved without retry, close, or relaunch.");
                        }

                        var loader = loaderWindows[0];
                        if (!loader.HasExactlyOneBrowserTab)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "The isolated loader snapshot did not prove exactly one browser tab. The session was preserved without retry, prompt confirmation, close, or relaunch.");
                        }

                        // The liveness policy has three outcomes here: handle the reviewed state,
                        // route to the unresponsive fallback, or preserve. Only the first
                        // continues into status-based recovery.
                        var livenessDisposition =
                            GtsLaunchReliabilityPolicy.DecideObservedAutomationLiveness(loader.Liveness);
                        if (livenessDisposition != GtsObservedAutomationLivenessDisposition.HandleReviewedState)
                        {
                            if (livenessDisposition == GtsObservedAutomationLivenessDisposition.RouteToUnresponsiveFallback)
                            {
                                // The monitor is disposed before handing off, because the
                                // unresponsive route returns from this call and does not come back
                                // to this loop.
                                prewarmMonitor?.Dispose();
                                prewarmMonitor = null;
                                return await RouteObservedUnresponsiveStateToResumeAsync(
                                    snapshot,
                                    launched,
                                    launchTarget,
                                    deadline,
                                    allowDeadlineExtension,
                                    loginInput,
                                    progress,
                                    cancellationToken,
                                    unresponsiveRecoveryBudget,
                                    finalLaunchGateHandoffBudget,
                                    "The exact loader process is not responding at the OS boundary.").ConfigureAwait(false);
                            }

                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "The exact loader process liveness was unreadable. Status-based recovery was withheld and the session was preserved without UI mutation.");
                        }

                        // Only a loader whose origin is the configured GTS target may receive a
                        // recovery action.
                        if (loader.Origin != GtsObservedOrigin.ConfiguredGts)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "The loader did not have one exact configured-GTS origin, so no recovery action was authorized.");
                        }

                        // Keys status history by process id, process start ticks and window
                        // handle, with invariant formatting, for example
                        // "4120:638000000000000000:65812". A restarted process or a new window
                        // yields a new key and so a fresh history.
                        var loaderStatusKey = string.Create(
                            CultureInfo.InvariantCulture,
                            $"{loader.ProcessId}:{loader.ProcessStartedAtUtcTicks}:{loader.NativeWindowHandle}");
                        var loaderIdentity = new GtsBrowserWindowIdentity(
                            loader.ProcessId,
                            loader.ProcessStartedAtUtcTicks,
                            loader.NativeWindowHandle);
                        // Registers this loader identity with the retry budget. The result also
                        // carries how many retries have already been committed for that identity.
                        var retryBudget = ObservedLoaderRetryBudget.ObserveLoader(loaderIdentity);
                        if (retryBudget.Disposition == GtsObservedLoaderRetryBudgetDisposition.IdentityConflict)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "A different loader identity appeared before two complete isolated inventories proved the prior retry-budget identity absent. Both identities were preserved without another 'Here' action.");
                        }

                        // Read before the pending receipt is handled, so the later two-attempt cap
                        // uses the budget as it stood for this snapshot.
                        var committedRetryAttempts = retryBudget.CommittedAttempts;
                        // When a retry receipt is pending, this call judges the snapshot against
                        // it. A non-null result ends the call unless its Evidence holds
                        // "loaderRetryContinuePolling" parsing to true. A missing, unparseable or
                        // false entry returns the result as is.
                        var pendingRetryResult = HandlePendingObservedLoaderRetry(
                            snapshot,
                            loader,
                            snapshot.LoaderStatus,
                            launched,
                            launchTarget,
                            cancellationToken);
                        if (pendingRetryResult is not null)
                        {
                            if (!(pendingRetryResult.Evidence.TryGetValue("loaderRetryContinuePolling", out var retryContinuePollingText)
                                  && bool.TryParse(retryContinuePollingText, out var retryContinuePolling)
                                  && retryContinuePolling))
                            {
                                return pendingRetryResult;
                            }

                            // The intermediate message is reported only when a reload prompt was
                            // dispatched in this step; other keep-polling results stay silent.
                            if (pendingRetryResult.Evidence.ContainsKey("reloadPromptDispatchedAtUtc"))
                            {
                                progress?.Report(pendingRetryResult.Message);
                            }
                            await Task.Delay(LoadingStateProbeInterval, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // Reaching here means no pending receipt produced a result. Any
                        // reload-prompt evidence, or indeterminate evidence, is therefore
                        // unexplained, and the loader is preserved.
                        if (loader.ReloadPromptEvidenceIndeterminate || loader.ReloadPrompt is not null)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "Browser reload-confirmation evidence appeared without a live page-retry receipt. The loader was preserved and no prompt or 'Here' action was dispatched.");
                        }

                        // Same keep-polling convention as the retry handler, but keyed on
                        // "resumeObservedContinuePolling". A non-null result without that flag set
                        // to true is returned.
                        var maximizeResult = EnsureObservedDiagnosticWindowMaximized(
                            snapshot,
                            loader,
                            launched,
                            launchTarget,
                            progress,
                            cancellationToken);
                        if (maximizeResult is not null)
                        {
                            if (!(maximizeResult.Evidence.TryGetValue("resumeObservedContinuePolling", out var maximizeContinuePollingText)
                                  && bool.TryParse(maximizeContinuePollingText, out var maximizeContinuePolling)
                                  && maximizeContinuePolling))
                            {
                                return maximizeResult;
                            }

                            await Task.Delay(LoadingStateProbeInterval, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // Feeds the status text and its UTC observation time into the keyed
                        // history. The disposition drives reporting, warmup and recovery below.
                        var statusEvaluation = observedLoaderStatusTracker.Observe(
                            loaderStatusKey,
                            snapshot.LoaderStatus,
                            snapshot.ObservedAtUtc);
                        if (statusEvaluation.Disposition == GtsLoaderStatusDisposition.Indeterminate)
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "The isolated loader status history became temporally or structurally indeterminate. Recovery was withheld.");
                        }

                        // Starts the rolling stability monitor as soon as the status is
                        // stabilizing or recovery is allowed, only for a real local target, and
                        // only once. This lets resource samples build up before a retry is needed.
                        if (IsRealLocalGtsConfiguredLaunchTarget(launchTarget)
                            && statusEvaluation.Disposition
                                is GtsLoaderStatusDisposition.Stabilizing
                                or GtsLoaderStatusDisposition.RecoveryAllowed
                            && prewarmMonitor is null)
                        {
                            prewarmMonitor = new GtsRealResourcePrewarmMonitor(launchTarget, cancellationToken);
                        }

                        // Progress is reported only while the loader is initializing or updating.
                        // Marker-only states explain that the one-shot retry becomes eligible
                        // after the tracker's marker-only period with no readable status.
                        if (statusEvaluation.Disposition
                            is GtsLoaderStatusDisposition.Initializing
                            or GtsLoaderStatusDisposition.StatusUpdating)
                        {
                            var statusDescription = statusEvaluation.IsAuthoritativeStatus
                                ? $"authoritative status update {statusEvaluation.AuthoritativeStatusChangeCount}"
                                : "loader marker; awaiting the first authoritative status update "
                                  + $"(a broken icon can accompany a healthy launch; the one-shot in-page retry becomes eligible after {GtsLoaderStatusTrackerOptions.Default.MarkerOnlyBeforeRecovery.TotalSeconds:0} seconds with no readable status)";
                            progress?.Report(
                                $"Diagnostic launch is active ({statusDescription}, elapsed {statusEvaluation.VisibleFor.TotalSeconds:0.0}s): {TruncateForProgress(snapshot.LoaderStatus, 140)}");
                        }

                        if (statusEvaluation.Disposition == GtsLoaderStatusDisposition.RecoveryAllowed)
                        {
                            if (loader.ReloadPromptEvidenceIndeterminate || loader.ReloadPrompt is not null)
                            {
                                return CreateObservedSnapshotPreserveResult(
                                    snapshot,
                                    launched,
                                    launchTarget,
                                    "Browser reload-confirmation evidence was already present before a page-retry receipt existed. The loader was preserved and another 'Here' action was withheld.");
                            }

                            // At most two committed retries per loader identity. With 1 committed,
                            // a second attempt may run and reports "attempt 2/2"; with 2
                            // committed, the loader is preserved for manual review.
                            if (committedRetryAttempts >= 2)
                            {
                                return CreateObservedSnapshotPreserveResult(
                                    snapshot,
                                    launched,
                                    launchTarget,
                                    $"The exact loader status remained unchanged after {committedRetryAttempts} bounded in-page retry attempt(s). It was preserved for manual prompt/reload review.");
                            }

                            // For real local targets, the retry waits until local web resources
                            // prove stable, so a retry is not fired while resources are still
                            // coming up.
                            if (IsRealLocalGtsConfiguredLaunchTarget(launchTarget))
                            {
                                // With a monitor running, polls its stability proof until the
                                // warmup timeout. It needs the configured number of stable passes,
                                // with samples no older than the maximum age, and reports the wait
                                // once.
                                if (prewarmMonitor is not null)
                                {
                                    var warmupDeadline = DateTimeOffset.UtcNow.Add(RealGtsWebResourcePostStallWarmupTimeout);
                                    var resourcesProvenStable = false;
                                    var warmupWaitReported = false;
                                    while (DateTimeOffset.UtcNow < warmupDeadline)
                                    {
                                        if (prewarmMonitor.IsProvenStable(
                                                RealGtsWebResourcePostStallStablePasses,
                                                RealGtsResourcePrewarmMaximumSampleAge,
                                                DateTimeOffset.UtcNow))
                                        {
                                            resourcesProvenStable = true;
                                            break;
                                        }

                                        if (!warmupWaitReported)
                                        {
                                            warmupWaitReported = true;
                                            progress?.Report(
                                                "The authoritative loader status is stalled; completing the rolling local-resource stability proof before the one-shot in-page retry.");
                                        }
                                        await Task.Delay(BrowserReloadPromptPollDelay, cancellationToken).ConfigureAwait(false);
                                    }

                                    if (!resourcesProvenStable)
                                    {
                                        return CreateObservedSnapshotPreserveResult(
                                            snapshot,
                                            launched,
                                            launchTarget,
                                            "The loader is stalled, but local GTS resources did not prove stable during the bounded warmup. The current session was preserved without retry or relaunch.");
                                    }

                                    // The wording tells whether the proof needed waiting or was
                                    // already satisfied on the first check.
                                    progress?.Report(
                                        warmupWaitReported
                                            ? "Local GTS web resources completed their rolling stability proof; dispatching the one-shot in-page retry."
                                            : "The loader is stalled and local GTS web resources were already proven stable during the wait; dispatching the one-shot in-page retry immediately.");
                                }
                                else
                                {
                                    // Without a monitor, the same pass count and timeout are
                                    // applied through the standalone readiness wait.
                                    progress?.Report(
                                        "The authoritative loader status is stalled; waiting for local GTS web resources to stabilize before the one-shot in-page retry.");
                                    if (!await WaitForRealGtsWebResourcesReadyAsync(
                                            launchTarget,
                                            progress,
                                            cancellationToken,
                                            RealGtsWebResourcePostStallStablePasses,
                                            RealGtsWebResourcePostStallWarmupTimeout).ConfigureAwait(false))
                                    {
                                        return CreateObservedSnapshotPreserveResult(
                                            snapshot,
                                            launched,
                                            launchTarget,
                                            "The loader is stalled, but local GTS resources did not prove stable during the bounded warmup. The current session was preserved without retry or relaunch.");
                                    }
                                }
                            }

                            // Tries one Invoke on the exact loader's retry link within a deadline.
                            // It outputs the navigation evidence and the attempt number used for
                            // the receipt.
                            var retryDispatchResult = TryInvokeObservedLoaderRetryWithDeadline(
                                snapshot,
                                loader,
                                launchTarget,
                                cancellationToken,
                                out var retryNavigationEvidence,
                                out var retryAttempt);
                            // An unknown outcome means the action may or may not have happened, so
                            // the session is quarantined instead of preserved or retried.
                            if (retryDispatchResult == UiaActionDispatchResult.OutcomeUnknown)
                            {
                                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                            }
                            // Checks for cancellation first, so a cancelled dispatch surfaces as
                            // an exception rather than as a preserve result.
                            if (retryDispatchResult != UiaActionDispatchResult.Dispatched)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                return CreateObservedSnapshotPreserveResult(
                                    snapshot,
                                    launched,
                                    launchTarget,
                                    "The exact loader or unique 'click here' Invoke target changed at its bounded action boundary. No retry was dispatched.");
                            }

                            // The receipt ties the retry to the exact loader identity and its
                            // pre-retry status text. Its postcondition deadline is dispatch time
                            // plus the navigation timeout, and later iterations route through the
                            // pending-retry handler using it.
                            var retryDispatchedAt = DateTimeOffset.UtcNow;
                            // The prompt dispatch gate is reset before the new receipt is stored,
                            // so prompt handling for this retry starts from a clean gate.
                            _observedReloadPromptDispatchGate.Reset();
                            _pendingObservedLoaderRetry = new ObservedLoaderRetryReceipt(
                                loader.ProcessId,
                                loader.ProcessStartedAtUtcTicks,
                                loader.NativeWindowHandle,
                                snapshot.LoaderStatus,
                                retryNavigationEvidence,
                                retryDispatchedAt,
                                retryDispatchedAt.Add(LoadingRetryNavigationPostconditionTimeout),
                                retryAttempt);
                            // Cancellation is checked only after the receipt is stored, so a
                            // dispatched retry is always recorded even if the call then throws.
                            cancellationToken.ThrowIfCancellationRequested();
                            // Clears the stalled status history so the post-retry status is judged
                            // from scratch, and drops the monitor, which the next stall recreates.
                            observedLoaderStatusTracker.Reset();
                            prewarmMonitor?.Dispose();
                            prewarmMonitor = null;
                            progress?.Report(
                                $"Invoked the exact bound loader retry link once (attempt {retryAttempt}/2); waiting for a new isolated snapshot to prove navigation or status change.");
                            // Gives the retry fresh time, but never past the overall cap. For
                            // example, if the cap is two minutes away and now plus
                            // FreshLaunchTimeout is later, the deadline becomes the cap.
                            if (allowDeadlineExtension)
                            {
                                deadline = Min(
                                    overallDeadline,
                                    DateTimeOffset.Now.Add(FreshLaunchTimeout));
                            }
                        }

                        // Every loader path that does not return, whether it is progressing,
                        // stabilizing or has just dispatched a retry, waits one probe interval and
                        // observes again.
                        await Task.Delay(LoadingStateProbeInterval, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Windows exist but none is a loader, so all loader-tracking state is dropped
                    // before the other screens are classified.
                    _pendingObservedLoaderRetry = null;
                    _observedReloadPromptDispatchGate.Reset();
                    observedLoaderStatusTracker.Reset();
                    prewarmMonitor?.Dispose();
                    prewarmMonitor = null;

                    // Failure screens are checked on any window before progress or resume
                    // recognition, and are preserved without closing or relaunching.
                    if (snapshot.Windows.Any(window => window.Screen == GtsObservedScreen.AlreadyLaunchedFailure))
                    {
                        return CreateObservedSnapshotPreserveResult(
                            snapshot,
                            launched,
                            launchTarget,
                            "GTS reported S30101-DL-002 with an already-launched session. The exact browser was preserved; no blind close or second launch was attempted.");
                    }

                    if (snapshot.Windows.Any(window => window.Screen == GtsObservedScreen.FailedLaunch))
                    {
                        return CreateObservedSnapshotPreserveResult(
                            snapshot,
                            launched,
                            launchTarget,
                            "GTS reported the exact S30101-DL-002 failed-launch state. It was preserved for reviewed cache/session recovery; no legacy ambient cleanup ran.");
                    }

                    // Progress markers are classified for both kinds. An unresponsive reviewed
                    // candidate of either kind wins over a responsive one, and at least one
                    // responsive candidate is required to treat the state as healthy.
                    if (snapshot.Windows.Any(window => window.ProgressKind != GtsObservedProgressKind.None))
                    {
                        var workflowMarkerDisposition = GtsObservedProgressPolicy.Classify(
                            snapshot,
                            GtsObservedProgressKind.HealthCheck,
                            out _);
                        var progressIndicatorDisposition = GtsObservedProgressPolicy.Classify(
                            snapshot,
                            GtsObservedProgressKind.VehicleConnection,
                            out _);
                        var progressDispositions = new[] { workflowMarkerDisposition, progressIndicatorDisposition };
                        if (progressDispositions.Contains(GtsObservedProgressCandidateDisposition.ReviewedUnresponsive))
                        {
                            prewarmMonitor?.Dispose();
                            prewarmMonitor = null;
                            return await RouteObservedUnresponsiveStateToResumeAsync(
                                snapshot,
                                launched,
                                launchTarget,
                                deadline,
                                allowDeadlineExtension,
                                loginInput,
                                progress,
                                cancellationToken,
                                unresponsiveRecoveryBudget,
                                finalLaunchGateHandoffBudget,
                                "The reviewed long-running workflow marker belongs to a browser process that is not responding at the OS boundary.").ConfigureAwait(false);
                        }

                        if (!progressDispositions.Contains(GtsObservedProgressCandidateDisposition.ReviewedResponsive))
                        {
                            return CreateObservedSnapshotPreserveResult(
                                snapshot,
                                launched,
                                launchTarget,
                                "A long-running workflow marker was visible, but its exact single-tab configured-GTS origin, unambiguous non-loader topology, and responsive process were not all proven. It was preserved without being reported healthy or receiving another action.");
                        }

                        // A responsive reviewed workflow settles any pending observed action and
                        // clears the loader retry budget, so a later loader starts with a fresh
                        // budget.
                        TryResolvePendingObservedActionForResponsiveProgress(snapshot);
                        TryClearObservedLoaderRetryBudgetForReviewedProgress(snapshot);
                        // Attached sessions return null so the caller's resume loop can track the
                        // workflow. Launched sessions get a preserve result marked healthy
                        // instead.
                        if (!launched)
                        {
                            progress?.Report(
                                "The attached loader reached a reviewed responsive long-running workflow; returning to the resume loop so it can track progress and navigate the next destination in the same operation.");
                            return null;
                        }

                        return CreateObservedSnapshotPreserveResult(
                            snapshot,
                            launched,
                            launchTarget,
                            "The launched session reached a reviewed long-running workflow state. It remains healthy and was handed back for Continue Automation tracking.");
                    }

                    // A null result means no reviewed state was recognized, which leads into the
                    // unrecognized-streak handling below.
                    var resumeResult = await TryResumeObservedAutomationStateAsync(
                        snapshot,
                        launched,
                        launchTarget,
                        deadline,
                        loginInput,
                        progress,
                        cancellationToken).ConfigureAwait(false);
                    if (resumeResult is not null)
                    {
                        // Same keep-polling convention. The click flag is kept and the
                        // unrecognized streak is cleared, because the state was recognized.
                        if (resumeResult.Evidence.TryGetValue("resumeObservedContinuePolling", out var resumeContinuePollingText)
                            && bool.TryParse(resumeContinuePollingText, out var resumeContinuePolling)
                            && resumeContinuePolling)
                        {
                            serverLoginClicked |= resumeResult.ServerLoginClicked;
                            unrecognizedSince = null;
                            await Task.Delay(ResumeRecognitionPollDelay, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // Returns the result unchanged unless an earlier iteration clicked and
                        // this one did not. In that case a copy is made with ServerLoginClicked
                        // set to true.
                        return !serverLoginClicked || resumeResult.ServerLoginClicked
                            ? resumeResult
                            : resumeResult with { ServerLoginClicked = true };
                    }

                    // Starts the unrecognized streak on its first snapshot and keeps that start
                    // for as long as the streak lasts.
                    _ = unrecognizedSince ??= now;
                    // The fresh-launch grace applies only to a launched session showing exactly
                    // one responsive window with configured origin. Every other case uses the
                    // existing-session timeout.
                    var recognitionGrace =
                        launched
                        && snapshot.Windows.Count == 1
                        && snapshot.Windows[0].Origin == GtsObservedOrigin.ConfiguredGts
                        && snapshot.Windows[0].Liveness == GtsObservedProcessLiveness.Responsive
                            ? FreshLaunchUnknownContentRecognitionGrace
                            : ExistingSessionRecognitionTimeout;
                    // Once the streak reaches the chosen grace, the session is preserved as is
                    // instead of being polled further.
                    if (now - unrecognizedSince.Value >= recognitionGrace)
                    {
                        return CreateObservedSnapshotPreserveResult(
                            snapshot,
                            launched,
                            launchTarget,
                            "The diagnostic browser remained responsive but did not expose one unambiguous reviewed state during the bounded recognition grace. It was preserved without mutation or relaunch.");
                    }

                    // Under the fresh-launch grace, once the streak has lasted as long as the
                    // existing-session timeout, the unreadable-content message is reported a
                    // single time.
                    if (recognitionGrace == FreshLaunchUnknownContentRecognitionGrace
                        && now - unrecognizedSince.Value >= ExistingSessionRecognitionTimeout
                        && !unreadableContentReported)
                    {
                        unreadableContentReported = true;
                        progress?.Report(
                            "The launched diagnostic page is responsive but its content is not yet readable to automation (a hung load can hide the page until it settles); continuing bounded observation so recovery can run once the loader becomes readable.");
                    }

                    // Unrecognized snapshots are polled again at the recognition poll delay.
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    observationServerScope?.Dispose();
                }
            }

            // latestObservationRun is set only after a completed run with a non-null Response, so
            // the null-forgiving access is sound. With no such run, a bare result marked
            // PreserveAtMonitorDeadline is built. Otherwise the last snapshot is preserved and the
            // accumulated click flag is carried over.
            return latestObservationRun is null
                ? new GtsServerLoginResult(
                    launched,
                    false,
                    false,
                    "The isolated launch monitor reached its deadline before any complete diagnostic snapshot was available.",
                    launchTarget,
                    new Dictionary<string, string>
                    {
                        ["launchObservation.action"] = "PreserveAtMonitorDeadline"
                    },
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false)
                : CreateObservedSnapshotPreserveResult(
                    latestObservationRun.Response!,
                    launched,
                    launchTarget,
                    "The isolated launch monitor reached its deadline without a verified destination. The last exact session snapshot was preserved.") with { ServerLoginClicked = serverLoginClicked };
        }
        finally
        {
            // Disposes the monitor on every exit, including returns from inside the loop and
            // exceptions thrown by cancellation.
            prewarmMonitor?.Dispose();
        }
    }
}
