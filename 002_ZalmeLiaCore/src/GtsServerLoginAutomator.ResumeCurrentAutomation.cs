/*
 * Resumes automation against a diagnostic session that may already be open. It polls an isolated,
 * out-of-process desktop observation until a deadline and either waits and re-detects, returns a
 * preserve or failure result, or hands off to a single replacement launch. Each pass first handles
 * the content-provider-unavailable case. Otherwise it checks probe failures, then an observed
 * resumable state, an active loader, Health Check and Vehicle Connection progress, and finally a
 * policy fallback decision. The loop shares its deadlines, sample lists, dropout counters,
 * progress flags and the last decision receipt across passes. The sensitive-UIA quarantine is
 * checked again after each awaited observation, resume, loader or close step.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using MimeKit;
using MailKit;
using UiaElement = System.Windows.Automation.AutomationElement;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Gets its result by looping until the deadline passes. Within each pass, the first branch
    /// that matches either returns, or continues after a delay. If the loop ends without a return,
    /// the code after it checks quarantine first, then indeterminate long-running progress, and
    /// otherwise returns a generic timeout result. An inherited unresponsive recovery budget both
    /// bounds the deadline and limits how many replacement launches may be committed.
    /// </summary>
    private async Task<GtsServerLoginResult>
        ResumeCurrentAutomationCoreAsync(
            SelrozoLoginInput loginInput,
            IProgress<string>? progress,
            TimeSpan? timeout,
            CancellationToken cancellationToken,
            GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget,
            GtsUnresponsiveRecoveryBudget? unresponsiveRecoveryBudget = null)
    {
        // Resolved once and used for every observation, close and launch in this call. It may be
        // null: the eager ownership binding and the loader branch are skipped when it is.
        var launchTarget = ResolveConfiguredLaunchTarget();
        // A session already quarantined returns at once, before any observation or timing starts.
        // This return is not wrapped by the local result feeder.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(false, launchTarget);
        }

        // With no caller timeout the default span applies. For example, a 2-minute timeout started
        // now gives a deadline 2 minutes out on the local clock.
        var deadline = DateTimeOffset.Now + (timeout ?? DefaultTimeout);
        if (unresponsiveRecoveryBudget is not null)
        {
            // An inherited recovery budget also limits this pass. Comparisons between
            // DateTimeOffset values use the absolute instant, so the local and UTC offsets mix
            // correctly.
            deadline = Min(deadline, unresponsiveRecoveryBudget.DeadlineUtc);
        }

        // A shorter window for recognizing an existing session. Grace waits, dropout retries and
        // redetection checks run against it. Branches that see live progress refresh it to now
        // plus the recognition timeout, still capped by the overall deadline.
        var recognitionDeadline = Min(deadline, DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
        // These four flags make each "detected" progress message and each one-time deadline
        // extension happen at most once per progress kind. A binding reset can repeat the message
        // but never the extension.
        var healthCheckProgressReported = false;
        var vehicleConnectionProgressReported = false;
        var healthCheckProgressDeadlineExtended = false;
        var vehicleConnectionProgressDeadlineExtended = false;
        // Stays true once any pass sees evidence of a diagnostic session. It makes a LaunchFresh
        // decision wait out the recognition window instead of opening a new browser during a
        // transition.
        var sawDiagnosticSession = false;
        // One tracker is shared by Health Check and Vehicle Connection observations, so its
        // binding and no-advance clock carry across passes and across a switch between the two
        // kinds.
        var longRunningProgressTracker = new GtsResumeProgressTracker(null);
        // Remembered so that a deadline reached while progress identity is still ambiguous ends in
        // the indeterminate-progress result, not the generic timeout.
        var unresolvedLongRunningProgressIndeterminate = false;
        var longRunningProgressIndeterminateReported = false;
        GtsResumeProgressStateKind? indeterminateLongRunningProgressKind = null;
        // Counts consecutive failed probes that are eligible for a retry. It resets whenever a
        // probe completes with a response.
        var observationProbeDropouts = 0;
        // Holds consecutive all-unresponsive observations. Any other kind of observation clears
        // it, so three matching samples in a row are needed before a close decision.
        var unresponsiveObservationSamples = new List<GtsResumeSessionObservation>(3);
        // Holds consecutive content-provider-unavailable observations for the stability check. Any
        // pass without that condition clears it.
        var contentProviderUnavailableSamples = new List<GtsContentProviderUnavailableObservation>(3);
        // Set only inside the fallback switch, at the moment a fallback action is taken.
        GtsResumeDecisionReceipt? lastResumeDecisionReceipt = null;
        // Every exit carries the latest resume-decision receipt, and records whether the vehicle
        // connection was confirmed without a blocking wizard.
        GtsServerLoginResult ResumeFeedResult(GtsServerLoginResult result)
        {
            // Set on the instance as a side effect of wrapping, so the most recently wrapped exit
            // decides the property. It is true only when Connect to Vehicle was clicked and
            // neither the VIN nor the low-battery wizard was detected.
            LastReadyForWorkflowWasConfirmed = result.ConnectToVehicleClicked
                && !result.VehicleVinWizardDetected
                && !result.BatteryVoltageLowWizardDetected;
            // The local function captures the variable rather than copying it. A receipt recorded
            // later in the loop is therefore the one attached when the result is wrapped.
            var state = new GtsOperationState { lastResumeDecisionReceipt = lastResumeDecisionReceipt };
            return With(result, ref state);
        }

        progress?.Report("Detecting current diagnostic automation state.");

        // Uses the local clock against a deadline that some branches extend, so the number of
        // passes is not fixed.
        while (DateTimeOffset.Now < deadline)
        {
            // Cancellation throws OperationCanceledException rather than returning a result.
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
            }

            // The observation runs in a separate helper process, bounded by the overall deadline.
            var observationProbeResult = await ObserveDesktopOutOfProcessAsync(launchTarget, deadline, cancellationToken);
            // Checked again after the await, since the quarantine can be raised while the
            // observation is running.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
            }

            // When Response is null, the null-conditional yields a null count and the comparison
            // is false. Such a probe falls into the else branch and its failure handling.
            if (observationProbeResult.Response?.ContentProviderUnavailable.Count > 0)
            {
                // Content-provider evidence proves a session exists and is not a probe dropout or
                // a hang sample. The other counters reset and the recognition window restarts.
                sawDiagnosticSession = true;
                observationProbeDropouts = 0;
                unresponsiveObservationSamples.Clear();
                recognitionDeadline = Min(
                    deadline,
                    DateTimeOffset.Now + ExistingSessionRecognitionTimeout);

                // This and every other content-provider exit return a preserve result without the
                // local wrapper. They carry no decision receipt and leave
                // LastReadyForWorkflowWasConfirmed unchanged.
                if (!IsLocalMockLaunchTarget(launchTarget))
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        null,
                        "Real GTS content-provider unavailability is diagnostic evidence only and cannot prove a renderer hang or authorize automatic recovery");
                }

                // Automatic recovery needs exactly one browser window in the inventory. Zero or
                // several windows are preserved.
                if (observationProbeResult.Response.BrowserWindows.Count != 1)
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        null,
                        "The complete browser inventory did not contain exactly the one local-mock browser window required for automatic recovery");
                }

                // Short-circuit order: the eligibility policy sees the typed observation only when
                // its creation succeeded.
                if (!TryCreateContentProviderUnavailableObservation(
                        observationProbeResult,
                        out var contentProviderObservation) ||
                    !GtsContentProviderRecoveryPolicy.IsEligible(contentProviderObservation))
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        null,
                        "The isolated helper reported content-provider uncertainty without the one exact typed chrome/content contract");
                }

                // Only an existing ProcessOwned lease allows a close. A missing scope, or any
                // other scope, is preserved.
                if (!TryGetExistingContentProviderRecoveryOwnershipScope(
                        contentProviderObservation,
                        launchTarget,
                        out var contentProviderScope) ||
                    contentProviderScope != GtsBrowserOwnershipScope.ProcessOwned)
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        contentProviderObservation,
                        "The exact local-mock window does not retain an existing dedicated-profile ProcessOwned lease; observed/default-profile and WindowOwned sessions are preserve-only");
                }

                // A still-pending earlier UI action or loader retry blocks recovery, even when the
                // page content is unavailable.
                if (HasPendingObservedRecoveryMutation())
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        contentProviderObservation,
                        "A prior observed UI action or loader retry is still pending and cannot be reconciled through unavailable page content");
                }

                // Appended before the stability check. The first pass therefore has one sample,
                // reports 1/3, waits and continues. The continue skips the else branch, so the
                // list survives to the next pass.
                contentProviderUnavailableSamples.Add(contentProviderObservation);
                if (!GtsContentProviderRecoveryPolicy.HasStableConfirmation(
                        contentProviderUnavailableSamples))
                {
                    // Caps the attempt at three samples. If the third still fails the stable
                    // confirmation, the session is preserved rather than sampled again.
                    if (contentProviderUnavailableSamples.Count >= 3)
                    {
                        return CreateContentProviderUnavailablePreserveResult(
                            launchTarget,
                            contentProviderObservation,
                            "The content-provider samples changed identity, chronology, origin, tab, prompt, or completeness evidence");
                    }

                    progress?.Report(
                        "The responsive browser shell retained exact configured-origin single-tab chrome while its page-content UIA provider remained unavailable; confirming isolated sample " +
                        $"{contentProviderUnavailableSamples.Count}/3. This is not a renderer-hung verdict.");
                    await Task.Delay(
                        GtsContentProviderRecoveryPolicy.ConfirmationSampleDelay,
                        cancellationToken);
                    continue;
                }

                // The commit time is taken in UTC because the reserve check and the budget both
                // compare against UTC instants.
                var contentProviderCommitTimeUtc = DateTimeOffset.UtcNow;
                // Without a caller timeout, the deadline is pushed out to cover cleanup plus
                // replacement. With an explicit timeout it is never extended. For example, 30
                // seconds left against a larger reserve is preserved instead.
                if (!timeout.HasValue)
                {
                    deadline = Max(
                        deadline,
                        contentProviderCommitTimeUtc + OwnedRecoveryCleanupAndReplacementReserve);
                }
                else if (deadline.ToUniversalTime() - contentProviderCommitTimeUtc <
                        OwnedRecoveryCleanupAndReplacementReserve)
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        contentProviderObservation,
                        "The explicit caller deadline cannot reserve both the bounded cleanup and a full replacement-launch budget");
                }

                // Without an inherited budget, a fresh one is built at the current deadline with
                // zero attempts. A failed commit, or a null launch budget, stops before the close.
                if (!(unresponsiveRecoveryBudget ??
                      new GtsUnresponsiveRecoveryBudget(deadline.ToUniversalTime(), committedReplacementAttempts: 0))
                        .TryCommitReplacement(
                            contentProviderCommitTimeUtc,
                            OwnedRecoveryCleanupAndReplacementReserve,
                            out var contentProviderLaunchBudget) ||
                    contentProviderLaunchBudget is null)
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        contentProviderObservation,
                        "The inherited one-operation unresponsive replacement budget was exhausted before the close boundary; the current window was preserved");
                }

                progress?.Report(
                    "The exact ProcessOwned local-mock window produced three stable content-provider-unavailable samples spanning at least 20 seconds. Taking a fresh isolated compare-and-close boundary before a WindowPattern-only close.");
                // All confirmed samples go to the close routine, which takes its own fresh
                // boundary before acting.
                var contentProviderCleanup = await TryCloseContentProviderUnavailableSessionAsync(
                    contentProviderUnavailableSamples,
                    launchTarget,
                    deadline,
                    progress,
                    cancellationToken);

                // A quarantine, reported either by the cleanup or by the flag, wins over every
                // other cleanup outcome.
                if (contentProviderCleanup == GtsSessionCleanupResult.UiaSessionQuarantined || IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateSensitiveUiaActionQuarantineResult(false, launchTarget);
                }

                // Anything but Completed is preserved. Only the reason text tells
                // RequiresSupervision apart from the other incomplete outcomes.
                if (contentProviderCleanup != GtsSessionCleanupResult.Completed)
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        contentProviderObservation,
                        contentProviderCleanup == GtsSessionCleanupResult.RequiresSupervision
                            ? "The graceful exact-window close reached an uncertain boundary or left the window present"
                            : "The fresh boundary, close, exact absence, or isolated no-session proof did not remain complete");
                }

                progress?.Report(
                    "The exact current-run window closed gracefully and remained absent across two complete isolated no-session scans; starting one replacement through the normal launch gate.");
                // The remaining time is passed on only when the caller gave a timeout. Null leaves
                // the launch to apply its own limit.
                var contentProviderLaunchTimeout = timeout.HasValue ? deadline - DateTimeOffset.Now : (TimeSpan?)null;
                if (contentProviderLaunchTimeout is null || contentProviderLaunchTimeout > TimeSpan.Zero)
                {
                    // Unlike the other launch paths, this one reuses the observed launch target as
                    // the override and passes the budget committed above.
                    return await LaunchAndClickServerLoginCoreAsync(
                        loginInput,
                        progress,
                        contentProviderLaunchTimeout,
                        cancellationToken,
                        finalLaunchGateHandoffBudget,
                        replacingUnresponsiveSession: false,
                        browserLaunchTargetOverride: launchTarget,
                        requiresIsolatedNoSessionProof: true,
                        sharedRecoveryBudget: contentProviderLaunchBudget);
                }

                // Time ran out after the close. This break leaves the while loop, so the
                // after-loop checks produce the result.
                break;
            }
            else
            {
            // The content-provider streak is broken, so its stability confirmation must restart
            // from one sample.
            contentProviderUnavailableSamples.Clear();

            if (observationProbeResult.Disposition != GtsObservationProbeRunDisposition.Completed ||
                observationProbeResult.Response is null)
            {
                // The pattern binds as "ExitedWithoutResponse or MalformedResponse", and the
                // other conditions are joined with &&. A retry needs a confirmed helper exit,
                // fewer than two earlier dropouts in a row, and time left to recognize. Every
                // other probe failure returns at once, with no in-process fallback.
                if (observationProbeResult.Disposition is
                        GtsObservationProbeRunDisposition.ExitedWithoutResponse or
                        GtsObservationProbeRunDisposition.MalformedResponse &&
                    observationProbeResult.ChildExitConfirmed &&
                    observationProbeDropouts < 2 &&
                    DateTimeOffset.Now < recognitionDeadline)
                {
                    // For example, the first eligible failure takes dropouts from 0 to 1 and the
                    // second to 2. A third consecutive failure fails the "fewer than two" test and
                    // returns the probe failure result.
                    observationProbeDropouts++;
                    progress?.Report(
                        $"The isolated GTS observation was {observationProbeResult.Disposition}; " +
                        "its exact helper exited, so bounded read-only re-detection " +
                        $"{observationProbeDropouts}/2 " +
                        "will run without any in-process UIA fallback.");
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                    continue;
                }

                // Reached for failures that cannot be retried, or once retries or the recognition
                // window are used up.
                return ResumeFeedResult(CreateObservationProbeFailureResult(observationProbeResult, launchTarget, false));
            }

            observationProbeDropouts = 0;
            var observationResponse = observationProbeResult.Response;
            // Runs on every complete response, before ownership binding and pending-action
            // resolution, so both of those see the updated inventory state.
            ObservePendingObservedActionCompleteInventory(observationResponse);
            if (launchTarget is not null)
            {
                TryEagerlyBindBrowserOwnershipFromObservation(observationResponse, launchTarget);
            }

            TryResolvePendingObservedActionForResponsiveProgress(observationResponse);

            // When any window shows progress, the resume attempt is skipped and the progress
            // branches further down handle the pass.
            var resumedObservation = observationResponse.Windows.Any(static window =>
                window.ProgressKind != ZalmeLia.GtsObservation.Contracts.GtsObservedProgressKind.None)
                ? null
                : await TryResumeObservedAutomationStateAsync(
                    observationResponse,
                    false,
                    launchTarget,
                    deadline,
                    loginInput,
                    progress,
                    cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
            }

            if (resumedObservation is not null)
            {
                // The recognition window is not refreshed here. Repeated redetection results are
                // therefore bounded, and once the window passes the redetection result itself is
                // returned.
                if (IsResumeActionScopeRedetectionResult(resumedObservation))
                {
                    sawDiagnosticSession = true;
                    if (DateTimeOffset.Now < recognitionDeadline)
                    {
                        progress?.Report(
                            "The reviewed diagnostic browser topology is being re-detected before any further resume action.");
                        await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                        continue;
                    }

                    return ResumeFeedResult(resumedObservation);
                }

                // The resume step can ask to keep polling through an evidence flag. Only the text
                // "true", as parsed by bool.TryParse, counts, and it also restarts the recognition
                // window.
                if (resumedObservation.Evidence.TryGetValue(
                        "resumeObservedContinuePolling",
                        out var continuePollingText) &&
                    bool.TryParse(continuePollingText, out var continuePolling) &&
                    continuePolling)
                {
                    sawDiagnosticSession = true;
                    recognitionDeadline = Min(
                        deadline,
                        DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                    continue;
                }

                // A cleared license caution is not final. The loop re-detects the page in the same
                // call with a refreshed recognition window.
                if (IsLicenseCautionOnlyResult(resumedObservation))
                {
                    sawDiagnosticSession = true;
                    progress?.Report(
                        "License caution cleared; re-detecting the diagnostic page in the same resume attempt.");
                    recognitionDeadline = Min(
                        deadline,
                        DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                    continue;
                }

                return ResumeFeedResult(resumedObservation);
            }

            // Monitoring applies only to a launch target with an active loader status in exactly
            // one window whose liveness the policy treats as a reviewed state.
            if (launchTarget is not null &&
                observationResponse.LoaderStatus is { } activeLoaderStatus &&
                observationResponse.Windows.Count == 1 &&
                GtsLaunchReliabilityPolicy.DecideObservedAutomationLiveness(
                    observationResponse.Windows[0].Liveness) ==
                    GtsObservedAutomationLivenessDisposition.HandleReviewedState)
            {
                sawDiagnosticSession = true;
                progress?.Report(
                    "Detected the already-open diagnostic loading screen; monitoring its changing status before recovery: " +
                    TruncateForProgress(activeLoaderStatus, 140));
                // A caller timeout or an inherited budget keeps the overall deadline and forbids
                // extension. Otherwise the loader gets a fresh launch-length window and may extend
                // it.
                var loaderDeadline = timeout.HasValue || unresponsiveRecoveryBudget is not null
                    ? deadline
                    : DateTimeOffset.Now + FreshLaunchTimeout;
                var activeLoaderResult = await WaitForKnownAutomationStateAfterLaunchAsync(
                    launched: false,
                    launchTarget,
                    loaderDeadline,
                    allowDeadlineExtension: !timeout.HasValue && unresponsiveRecoveryBudget is null,
                    loginInput,
                    progress,
                    cancellationToken,
                    unresponsiveRecoveryBudget,
                    finalLaunchGateHandoffBudget);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
                }

                // A null result means the loader stopped being observable without reaching a known
                // state. Any non-null result is final.
                if (activeLoaderResult is not null)
                {
                    return ResumeFeedResult(activeLoaderResult);
                }

                progress?.Report(
                    "The existing loader stopped being observable; re-detecting its destination before deciding whether the session is usable.");
                // The deadline is extended only when neither a caller timeout nor an inherited
                // budget bounds it. The recognition window is then restarted so the destination is
                // re-detected.
                if (!timeout.HasValue && unresponsiveRecoveryBudget is null)
                {
                    deadline = Max(
                        deadline,
                        DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                }

                recognitionDeadline = Min(
                    deadline,
                    DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                continue;
            }

            var healthCheckProgressProbe = TryGetProgressObservation(
                observationResponse,
                GtsResumeProgressStateKind.HealthCheck,
                out var healthCheckProgress);
            var vehicleConnectionProgressProbe = TryGetProgressObservation(
                observationResponse,
                GtsResumeProgressStateKind.VehicleConnection,
                out var vehicleConnectionProgress);
            // Both kinds visible at once is treated as ambiguous, the same as an indeterminate
            // probe.
            var bothLongRunningProgressSignalsVisible =
                healthCheckProgressProbe is GtsResumeProgressProbeStatus.Observed &&
                vehicleConnectionProgressProbe is GtsResumeProgressProbeStatus.Observed;
            if (healthCheckProgressProbe is GtsResumeProgressProbeStatus.Indeterminate ||
                vehicleConnectionProgressProbe is GtsResumeProgressProbeStatus.Indeterminate ||
                bothLongRunningProgressSignalsVisible)
            {
                sawDiagnosticSession = true;
                unresolvedLongRunningProgressIndeterminate = true;
                // A kind is named only when exactly one probe is indeterminate and both are not
                // observed. For example, Health Check indeterminate with Vehicle Connection
                // observed gives HealthCheck, while both indeterminate gives null.
                indeterminateLongRunningProgressKind = healthCheckProgressProbe is GtsResumeProgressProbeStatus.Indeterminate &&
                                                       vehicleConnectionProgressProbe is not GtsResumeProgressProbeStatus.Indeterminate &&
                                                       bothLongRunningProgressSignalsVisible is false
                    ? GtsResumeProgressStateKind.HealthCheck
                    : vehicleConnectionProgressProbe is GtsResumeProgressProbeStatus.Indeterminate &&
                      healthCheckProgressProbe is not GtsResumeProgressProbeStatus.Indeterminate &&
                      bothLongRunningProgressSignalsVisible is false
                        ? GtsResumeProgressStateKind.VehicleConnection
                        : null;
                // The dropout is recorded so the tracker's clock sees the gap. Its result is not
                // used in this branch.
                longRunningProgressTracker.ObserveDropout(DateTimeOffset.UtcNow);
                // Reported once per indeterminate streak. The flag resets only when a progress
                // kind is cleanly observed.
                if (!longRunningProgressIndeterminateReported)
                {
                    progress?.Report(
                        "Long-running diagnostic progress signals are visible, but their exact session/state identity is indeterminate; preserving the session while bounded re-detection continues.");
                    longRunningProgressIndeterminateReported = true;
                }

                if (DateTimeOffset.Now < recognitionDeadline)
                {
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                    continue;
                }

                return ResumeFeedResult(CreateLongRunningProgressIndeterminateResult(indeterminateLongRunningProgressKind, launchTarget));
            }

            if (healthCheckProgressProbe == GtsResumeProgressProbeStatus.Observed)
            {
                sawDiagnosticSession = true;
                unresolvedLongRunningProgressIndeterminate = false;
                longRunningProgressIndeterminateReported = false;
                indeterminateLongRunningProgressKind = null;
                // The observation is timestamped in UTC for the tracker's advance and stall
                // clocks. Its disposition decides between preserving the session, reporting
                // progress, and rebinding.
                var evaluation = longRunningProgressTracker.Observe(
                    healthCheckProgress.ToObservation(DateTimeOffset.UtcNow));
                if (evaluation.Disposition == GtsResumeProgressDisposition.Indeterminate)
                {
                    progress?.Report(
                        "The already-open Health Check progress sequence regressed or lost its stable binding; preserving the session for manual review.");
                    return ResumeFeedResult(CreateLongRunningProgressEvaluationIndeterminateResult(
                        evaluation,
                        launchTarget));
                }

                if (evaluation.Disposition == GtsResumeProgressDisposition.Stalled)
                {
                    progress?.Report(
                        "The already-open Health Check status remained static beyond its defensive no-advance budget; preserving the session for manual review.");
                    return ResumeFeedResult(CreateLongRunningProgressStallResult(evaluation, launchTarget));
                }

                // The full message appears on first detection or after a binding reset. The
                // deadline extension happens only once, and only when no caller timeout or
                // inherited budget bounds the run.
                if (!healthCheckProgressReported || evaluation.BindingReset)
                {
                    progress?.Report(
                        "Detected a Health Check already in progress; bound its exact session and status signature while waiting for the next resumable state: " +
                        TruncateForProgress(healthCheckProgress.ProgressText, 140));
                    healthCheckProgressReported = true;
                    if (!timeout.HasValue && unresponsiveRecoveryBudget is null && !healthCheckProgressDeadlineExtended)
                    {
                        deadline = Max(
                            deadline,
                            DateTimeOffset.Now + HealthCheckCompletionTimeout);
                        healthCheckProgressDeadlineExtended = true;
                    }
                }
                else if (evaluation.Disposition == GtsResumeProgressDisposition.Advanced)
                {
                    progress?.Report(
                        "The already-open Health Check status advanced: " +
                        TruncateForProgress(healthCheckProgress.ProgressText, 140));
                }

                recognitionDeadline = Min(
                    deadline,
                    DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                // Progress is polled every second, not at the recognition poll delay used
                // elsewhere.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // Reached only when Health Check was not observed, so Health Check takes precedence on
            // the same pass.
            if (vehicleConnectionProgressProbe == GtsResumeProgressProbeStatus.Observed)
            {
                sawDiagnosticSession = true;
                unresolvedLongRunningProgressIndeterminate = false;
                longRunningProgressIndeterminateReported = false;
                indeterminateLongRunningProgressKind = null;
                var evaluation = longRunningProgressTracker.Observe(
                    vehicleConnectionProgress.ToObservation(DateTimeOffset.UtcNow));
                if (evaluation.Disposition == GtsResumeProgressDisposition.Indeterminate)
                {
                    progress?.Report(
                        "The already-open Vehicle Connection progress sequence regressed or lost its stable binding; preserving the session for manual review.");
                    return ResumeFeedResult(CreateLongRunningProgressEvaluationIndeterminateResult(
                        evaluation,
                        launchTarget));
                }

                if (evaluation.Disposition == GtsResumeProgressDisposition.Stalled)
                {
                    progress?.Report(
                        "The already-open Vehicle Connection status remained static beyond its defensive no-advance budget; preserving the session for manual review.");
                    return ResumeFeedResult(CreateLongRunningProgressStallResult(evaluation, launchTarget));
                }

                // Mirrors the Health Check handling, but extends the deadline by the Main Menu
                // wait instead of the Health Check completion timeout.
                if (!vehicleConnectionProgressReported || evaluation.BindingReset)
                {
                    progress?.Report(
                        "Detected Vehicle Connection still processing; bound its exact session and status signature while waiting for its VIN, battery-warning, confirmation, or Main Menu state: " +
                        TruncateForProgress(vehicleConnectionProgress.ProgressText, 140));
                    vehicleConnectionProgressReported = true;
                    if (!timeout.HasValue && unresponsiveRecoveryBudget is null && !vehicleConnectionProgressDeadlineExtended)
                    {
                        deadline = Max(
                            deadline,
                            DateTimeOffset.Now + MainMenuAfterVehicleConnectionTimeout);
                        vehicleConnectionProgressDeadlineExtended = true;
                    }
                }
                else if (evaluation.Disposition == GtsResumeProgressDisposition.Advanced)
                {
                    progress?.Report(
                        "The already-open Vehicle Connection status advanced: " +
                        TruncateForProgress(vehicleConnectionProgress.ProgressText, 140));
                }

                recognitionDeadline = Min(
                    deadline,
                    DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // When neither kind is visible, the tracker decides whether a recent binding keeps its
            // clock through a short UIA gap. Only a preserved dropout keeps polling here.
            if (longRunningProgressTracker.ObserveDropout(DateTimeOffset.UtcNow) is
                { ObservationDropoutPreserved: true })
            {
                sawDiagnosticSession = true;
                progress?.Report(
                    "The bound long-running progress status is briefly unavailable through UI Automation; preserving its clock during the bounded observation dropout.");
                recognitionDeadline = Min(
                    deadline,
                    DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // Built with restart authority, so the fallback policy may choose an owned restart for
            // this observation.
            var currentGenerationObservation = CreateResumeSessionObservation(
                observationResponse,
                launchTarget,
                allowRestartAuthority: true);
            // A single hung or dropped observation must not decide a terminal close.
            // Repeat the same exact UIA identity over real elapsed time before starting
            // the one owned recovery operation.
            GtsResumeSessionObservation resumeObservation;
            // A sample counts only when a browser-hosted session has no responsive and no unknown
            // processes but at least one unresponsive process. For example, samples 1 and 2 wait a
            // second each, and the third is aggregated and the list cleared.
            if (currentGenerationObservation.HasBrowserHostedSession &&
                currentGenerationObservation.ResponsiveProcessCount == 0 &&
                currentGenerationObservation.UnresponsiveProcessCount > 0 &&
                currentGenerationObservation.UnknownProcessCount == 0)
            {
                unresponsiveObservationSamples.Add(currentGenerationObservation);
                if (unresponsiveObservationSamples.Count < 3)
                {
                    progress?.Report(
                        $"The isolated OS observation found the same possible unresponsive diagnostic session; confirming sample {unresponsiveObservationSamples.Count}/3 before any close decision.");
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }

                resumeObservation = GtsLaunchReliabilityPolicy.AggregateResumeSessionObservations(
                    unresponsiveObservationSamples);
                unresponsiveObservationSamples.Clear();
            }
            else
            {
                unresponsiveObservationSamples.Clear();
                resumeObservation = currentGenerationObservation;
            }

            // Or-assigned, so an earlier sighting is never cleared by a later empty observation.
            sawDiagnosticSession |=
                resumeObservation.HasBrowserHostedSession ||
                resumeObservation.LoadingScreenVisible;
            var fallbackAction = GtsLaunchReliabilityPolicy.DecideResumeFallback(resumeObservation);
            switch (fallbackAction)
            {
                case GtsResumeFallbackAction.LaunchFresh:
                    // The grace applies only when a session was seen earlier in this call. A call
                    // that never saw one launches at once.
                    if (sawDiagnosticSession && DateTimeOffset.Now < recognitionDeadline)
                    {
                        progress?.Report(
                            "The observed diagnostic session is between UIA states; honoring its bounded transition grace before opening anything new.");
                        await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                        continue;
                    }

                    lastResumeDecisionReceipt = GtsResumeDecisionReceipt.Create(
                        resumeObservation,
                        fallbackAction,
                        DateTimeOffset.UtcNow);
                    progress?.Report(
                        "No browser-hosted diagnostic session is open; starting one fresh session.");
                    // Null when the caller gave no timeout. A non-positive remainder skips the
                    // launch.
                    var freshLaunchTimeout = timeout.HasValue
                        ? deadline - DateTimeOffset.Now
                        : (TimeSpan?)null;
                    if (freshLaunchTimeout is null || freshLaunchTimeout > TimeSpan.Zero)
                    {
                        // Without an inherited budget, null is passed on as the shared budget.
                        // With one, a replacement must be committed for the fresh-launch span, or
                        // no browser is opened.
                        var freshLaunchBudget = unresponsiveRecoveryBudget;
                        if (unresponsiveRecoveryBudget is not null &&
                            !unresponsiveRecoveryBudget.TryCommitReplacement(
                                DateTimeOffset.UtcNow,
                                FreshLaunchTimeout,
                                out freshLaunchBudget))
                        {
                            return ResumeFeedResult(new GtsServerLoginResult(
                                false,
                                false,
                                false,
                                "The inherited unresponsive recovery already consumed its one replacement. No additional browser was launched after the session disappeared.",
                                launchTarget,
                                CaptureWindowEvidence()));
                        }

                        return ResumeFeedResult(await LaunchAndClickServerLoginCoreAsync(
                            loginInput,
                            progress,
                            freshLaunchTimeout,
                            cancellationToken,
                            finalLaunchGateHandoffBudget,
                            replacingUnresponsiveSession: false,
                            browserLaunchTargetOverride: null,
                            requiresIsolatedNoSessionProof: true,
                            sharedRecoveryBudget: freshLaunchBudget));
                    }

                    // This break leaves only the switch. Since the remaining time was spent, the
                    // loop condition then fails.
                    break;

                // Records the decision and keeps watching with a refreshed recognition window. No
                // close or launch happens here.
                case GtsResumeFallbackAction.RecoverLoadingScreen:
                    lastResumeDecisionReceipt = GtsResumeDecisionReceipt.Create(
                        resumeObservation,
                        fallbackAction,
                        DateTimeOffset.UtcNow);
                    recognitionDeadline = Min(
                        deadline,
                        DateTimeOffset.Now + ExistingSessionRecognitionTimeout);
                    await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                    continue;

                case GtsResumeFallbackAction.RestartUnresponsiveSession:
                    lastResumeDecisionReceipt = GtsResumeDecisionReceipt.Create(resumeObservation, fallbackAction, DateTimeOffset.UtcNow);
                    // Without an inherited budget, an explicit timeout keeps the deadline.
                    // Otherwise the deadline is pushed out to cover recognition plus cleanup and
                    // replacement from now.
                    var recoveryBudget = unresponsiveRecoveryBudget ??
                                         new GtsUnresponsiveRecoveryBudget(
                            timeout.HasValue
                                ? deadline.ToUniversalTime()
                                : Max(
                                    deadline,
                                    DateTimeOffset.Now +
                                        (ExistingSessionRecognitionTimeout +
                                        OwnedRecoveryCleanupAndReplacementReserve)).ToUniversalTime(),
                            committedReplacementAttempts: 0);
                    // The commit must succeed before any close. A refused or null launch budget
                    // preserves the session untouched.
                    if (!recoveryBudget.TryCommitReplacement(
                            DateTimeOffset.UtcNow,
                            OwnedRecoveryCleanupAndReplacementReserve,
                            out var contentProviderLaunchBudget) ||
                        contentProviderLaunchBudget is null)
                    {
                        return ResumeFeedResult(new GtsServerLoginResult(
                            false,
                            false,
                            false,
                            "The exact owned diagnostic session remained non-responsive, but this operation already consumed its one replacement or reached its original deadline. It was preserved without another close or launch.",
                            launchTarget,
                            CaptureWindowEvidence()));
                    }

                    progress?.Report(
                        "The same owned diagnostic browser window remained non-responsive across repeated OS checks; revalidating its exact identity before close.");
                    // The close revalidates the exact identity from the aggregated observation
                    // before acting.
                    var closeResult = await TryCloseBoundOwnedBrowserSessionAsync(
                        resumeObservation,
                        launchTarget,
                        progress,
                        cancellationToken);
                    // Checked before the close result because the flag can be raised during the
                    // close, even if the close reports something else.
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
                    }

                    if (closeResult == GtsSessionCleanupResult.UiaSessionQuarantined)
                    {
                        return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
                    }

                    if (closeResult == GtsSessionCleanupResult.RequiresSupervision)
                    {
                        return ResumeFeedResult(new GtsServerLoginResult(
                            false,
                            false,
                            false,
                            "The non-responsive diagnostic session requires manual review at its close boundary. It was preserved and no replacement was launched.",
                            launchTarget,
                            CaptureWindowEvidence()));
                    }

                    // Covers every remaining non-Completed outcome: the identity changed, or
                    // ownership could not be proven at close.
                    if (closeResult != GtsSessionCleanupResult.Completed)
                    {
                        return ResumeFeedResult(new GtsServerLoginResult(
                            false,
                            false,
                            false,
                            "The non-responsive diagnostic session changed identity or could not be closed with its proven ownership scope. It was preserved, and no replacement was launched.",
                            launchTarget,
                            CaptureWindowEvidence()));
                    }

                    progress?.Report(
                        "The exact owned diagnostic session was removed and remained absent across stable verification scans; starting one replacement.");
                    var relaunchTimeout = timeout.HasValue
                        ? deadline - DateTimeOffset.Now
                        : (TimeSpan?)null;
                    if (relaunchTimeout is null || relaunchTimeout > TimeSpan.Zero)
                    {
                        return ResumeFeedResult(await LaunchAndClickServerLoginCoreAsync(
                            loginInput,
                            progress,
                            relaunchTimeout,
                            cancellationToken,
                            finalLaunchGateHandoffBudget,
                            replacingUnresponsiveSession: false,
                            browserLaunchTargetOverride: null,
                            requiresIsolatedNoSessionProof: true,
                            sharedRecoveryBudget: contentProviderLaunchBudget));
                    }

                    // Leaves the switch after the time ran out, so the loop condition ends the
                    // loop.
                    break;

                case GtsResumeFallbackAction.PreserveUnownedUnresponsiveSession:
                    lastResumeDecisionReceipt = GtsResumeDecisionReceipt.Create(
                        resumeObservation,
                        fallbackAction,
                        DateTimeOffset.UtcNow);
                    return ResumeFeedResult(new GtsServerLoginResult(
                        false,
                        false,
                        false,
                        "The diagnostic page appears non-responsive, but it is open in a browser session ZalmeLia does not exclusively own. It was preserved to avoid closing unrelated technician tabs; close only the GTS tab/window manually, then continue automation.",
                        launchTarget,
                        CaptureWindowEvidence()));

                // A responsive but unrecognized page is re-polled until the recognition window
                // ends. Only then is a receipt recorded and the session preserved.
                case GtsResumeFallbackAction.PreserveResponsiveUnknown:
                    if (DateTimeOffset.Now < recognitionDeadline)
                    {
                        await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                        continue;
                    }

                    lastResumeDecisionReceipt = GtsResumeDecisionReceipt.Create(
                        resumeObservation,
                        fallbackAction,
                        DateTimeOffset.UtcNow);
                    return ResumeFeedResult(new GtsServerLoginResult(
                        false,
                        false,
                        false,
                        "A responsive diagnostic browser is open, but its current page is not yet a reviewed resumable state. It was preserved instead of being closed; bounded UI evidence was captured for classification.",
                        launchTarget,
                        CaptureWindowEvidence()));
            }
            }
        }

        // Checked before the other after-loop results, so a quarantine raised in the last pass
        // takes precedence.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return ResumeFeedResult(CreateSensitiveUiaActionQuarantineResult(false, launchTarget));
        }

        // A deadline reached during unresolved progress ambiguity reports that ambiguity, with its
        // kind when one was determined.
        if (unresolvedLongRunningProgressIndeterminate)
        {
            return ResumeFeedResult(CreateLongRunningProgressIndeterminateResult(indeterminateLongRunningProgressKind, launchTarget));
        }

        return ResumeFeedResult(new GtsServerLoginResult(
            false,
            false,
            false,
            "Diagnostic resume did not reach a known actionable state before its bounded timeout.",
            launchTarget,
            CaptureWindowEvidence()));
    }
}
