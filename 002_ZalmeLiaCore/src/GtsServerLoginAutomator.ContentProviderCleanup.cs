/*
 * Closes a browser window stuck on a content-provider failure page in a local mock target, and
 * handles the health-check completion and report prompts at the end of a workflow. The close path
 * re-observes the desktop out of process and checks that fresh boundary against the earlier
 * confirmed samples. It then takes an automation operation lease and dispatches a UIA close. Once
 * the window is gone, it needs two absence observations before it drops the matching browser
 * ownership lease under _browserOwnershipGate. Both methods check whether the sensitive UIA action
 * session is quarantined and return early when it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns Completed only after the window has been closed and its absence confirmed. Every
    /// earlier exit maps to NotCompleted, RequiresSupervision or UiaSessionQuarantined, so callers
    /// can tell an uncertain state from a plain no-op.
    /// </summary>
    internal async Task<GtsSessionCleanupResult> TryCleanupContentProviderFailurePageAsync(
        string launchTarget,
        IReadOnlyList<GtsContentProviderUnavailableObservation> confirmedSamples,
        DateTimeOffset outerDeadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(confirmedSamples);
        // The close is only attempted for the local mock target, with stable confirmed samples, no
        // pending recovery mutation and no quarantine.
        if (!IsLocalMockLaunchTarget(launchTarget) ||
            !GtsContentProviderRecoveryPolicy.HasStableConfirmation(confirmedSamples) ||
            HasPendingObservedRecoveryMutation() ||
            IsSensitiveUiaActionSessionQuarantined())
        {
            // Quarantine is checked again here so that, when it was the reason for bailing out,
            // the caller sees UiaSessionQuarantined rather than NotCompleted.
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsSessionCleanupResult.UiaSessionQuarantined
                : GtsSessionCleanupResult.NotCompleted;
        }

        // A fresh observation is taken so the close decision rests on the current desktop, not
        // only on the earlier samples.
        var freshResult = await ObserveDesktopOutOfProcessAsync(
            launchTarget,
            outerDeadline,
            cancellationToken).ConfigureAwait(false);
        GtsContentProviderUnavailableObservation freshBoundary;
        // The chain short-circuits, so freshOwnershipScope is only compared once the scope lookup
        // has succeeded. Closing needs exactly one browser window, a process-owned scope and the
        // policy's approval at the current UTC time.
        if (!TryCreateContentProviderUnavailableObservation(freshResult, out freshBoundary) ||
            freshResult.Response is not { BrowserWindows.Count: 1 } ||
            !TryGetExistingContentProviderRecoveryOwnershipScope(
                freshBoundary,
                launchTarget,
                out var freshOwnershipScope) ||
            freshOwnershipScope != GtsBrowserOwnershipScope.ProcessOwned ||
            !GtsContentProviderRecoveryPolicy.CanCloseAtFreshBoundary(
                confirmedSamples,
                freshBoundary,
                GtsObservationTargetEnvironment.LocalMock,
                freshOwnershipScope,
                HasPendingObservedRecoveryMutation(),
                IsSensitiveUiaActionSessionQuarantined(),
                DateTimeOffset.UtcNow))
        {
            progress?.Report(
                "The fresh content-provider compare-and-close boundary changed or became uncertain; " +
                "preserving the exact browser window.");
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsSessionCleanupResult.UiaSessionQuarantined
                : GtsSessionCleanupResult.NotCompleted;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The lease is bound to the current context. If it can't be taken, another automation
        // operation may be running, so the result is RequiresSupervision.
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsSessionCleanupResult.UiaSessionQuarantined
                : GtsSessionCleanupResult.RequiresSupervision;
        }

        // The lease is disposed on every exit from this block, including early returns and
        // cancellation exceptions.
        using (operationLease)
        {
            var requiredIdentity = freshBoundary.Identity;
            // The boundary is re-evaluated on each call, which lets the close routine check it
            // again around the dispatch.
            GtsStalledLoaderActionBoundaryResult EvaluateActionBoundary() =>
                EvaluateStalledLoaderActionBoundary(
                    freshBoundary.Identity,
                    ExpectedAutomationTargetEnvironment);
            // The expected identity must be present as exactly one window, and the action boundary
            // must be clear.
            if (GetExpectedBrowserWindowPresence(
                    new HashSet<GtsBrowserWindowIdentity> { requiredIdentity },
                    out var browserWindows) != GtsBrowserIdentityPresence.Present ||
                browserWindows.Count != 1 ||
                EvaluateActionBoundary() != GtsStalledLoaderActionBoundaryResult.Clear)
            {
                return GtsSessionCleanupResult.RequiresSupervision;
            }

            cancellationToken.ThrowIfCancellationRequested();
            var actionResult = TryCloseWindowPatternWithDeadline(
                browserWindows[0],
                EvaluateActionBoundary);
            // The order of these checks matters. An unknown dispatch outcome means the close may
            // or may not have happened, so it quarantines first. A changed boundary then needs
            // supervision, and only a plain non-dispatch counts as NotCompleted.
            if (actionResult.DispatchResult == UiaActionDispatchResult.OutcomeUnknown)
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            if (actionResult.ActionBoundary != GtsStalledLoaderActionBoundaryResult.Clear)
            {
                return GtsSessionCleanupResult.RequiresSupervision;
            }

            if (actionResult.DispatchResult != UiaActionDispatchResult.Dispatched)
            {
                return GtsSessionCleanupResult.NotCompleted;
            }

            var closePhaseStarted = DateTimeOffset.UtcNow;
            var identitiesToClear = new HashSet<GtsBrowserWindowIdentity> { requiredIdentity };
            // Polls every 250 ms for up to 5 seconds, which is about 20 checks, and stops early
            // once the identity is absent.
            var closeDeadline = DateTimeOffset.UtcNow.AddSeconds(5);
            while (DateTimeOffset.UtcNow < closeDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (GetExpectedBrowserWindowPresence(
                        identitiesToClear,
                        out _) == GtsBrowserIdentityPresence.Absent)
                {
                    break;
                }

                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }

            // The loop can also end by timeout, so absence is checked once more here.
            if (GetExpectedBrowserWindowPresence(
                    identitiesToClear,
                    out _) != GtsBrowserIdentityPresence.Absent)
            {
                return GtsSessionCleanupResult.RequiresSupervision;
            }

            // Two samples are taken, each after a 250 ms pause. A missing response yields
            // pessimistic values: empty id, MinValue time, false flags, truncated true and counts
            // of int.MaxValue. A failed probe therefore cannot pass as a clean absence.
            var absenceObservations = new List<GtsContentProviderAbsenceObservation>(2);
            for (var attempt = 0; attempt < 2; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                var absenceResult = await ObserveDesktopOutOfProcessAsync(
                    launchTarget,
                    outerDeadline,
                    cancellationToken).ConfigureAwait(false);
                var absenceResponse = absenceResult.Response;
                absenceObservations.Add(new GtsContentProviderAbsenceObservation(
                    absenceResponse?.RequestId ?? string.Empty,
                    absenceResponse?.ObservedAtUtc ?? DateTimeOffset.MinValue,
                    absenceResult.Disposition == GtsObservationProbeRunDisposition.Completed &&
                        absenceResponse?.Outcome ==
                            GtsObservationOutcome.Complete,
                    absenceResponse?.InventoryComplete ?? false,
                    absenceResponse?.TraversalComplete ?? false,
                    absenceResponse?.Truncated != false,
                    GetExpectedBrowserWindowPresence(identitiesToClear, out _) ==
                        GtsBrowserIdentityPresence.Absent,
                    absenceResponse?.Windows.Count ?? int.MaxValue,
                    absenceResponse?.ContentProviderUnavailable.Count ?? int.MaxValue));
            }

            // closePhaseStarted is passed so the policy can relate the sample times to when the
            // close phase began.
            if (!GtsContentProviderRecoveryPolicy.HasStableAbsence(
                    absenceObservations,
                    closePhaseStarted))
            {
                return GtsSessionCleanupResult.NotCompleted;
            }

            // The ownership lease is invalidated only if it still belongs to the closed identity.
            // A lease for any other window is left in place.
            lock (_browserOwnershipGate)
            {
                var ownership = _activeBrowserOwnershipLease;
                if (ownership is not null && ownership.Identity == requiredIdentity)
                {
                    _browserSessionOwnership.Invalidate(ownership);
                    _activeBrowserOwnershipLease = null;
                }
            }

            return GtsSessionCleanupResult.Completed;
        }
    }

    /// <summary>
    /// Accepts the health-check completion prompts and then, if wanted, prints the result report.
    /// Returns (false, false) when acceptance fails or the session is quarantined. Otherwise
    /// returns true with whether the report became ready.
    /// </summary>
    private static async Task<(bool CleanupRequired, bool ReportReady)>
        TryCleanupWorkflowOutcomeReportPromptsAsync(
            string workflowPhase,
            DateTimeOffset deadline,
            GtsWorkflowStepExecutionScope? workflowStepExecution,
            IProgress<string>? progress,
            CancellationToken cancellationToken,
            HealthCheckAdditionalInformationChoice additionalInformationChoice,
            bool acceptDtcClearPrompts,
            Func<CancellationToken, Task<bool>>? verifyDtcDestination,
            Func<CancellationToken, Task<GtsObservationResponse>>? observeDtcAuthority,
            bool? printReport,
            string? reportFileName)
    {
        var accepted = await WaitForAndAcceptHealthCheckCompletionAsync(
            deadline,
            workflowStepExecution,
            workflowPhase,
            progress,
            cancellationToken,
            additionalInformationChoice,
            acceptDtcClearPrompts,
            verifyDtcDestination,
            observeDtcAuthority);
        // Quarantine is checked before acceptance, so a quarantined session yields (false, false)
        // even when the prompts were accepted.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return (false, false);
        }

        if (!accepted)
        {
            return (false, false);
        }

        // An explicit printReport wins. Otherwise printing happens unless a step scope exists and
        // none of its steps is PrintHealthCheckReport. With no scope, Any is skipped, null !=
        // false is true, and the report prints.
        var shouldPrintReport = printReport ??
                                workflowStepExecution?.ExecutableSteps.Any(
                                    step => step.Kind == CustomWorkflowExecutableStepKind.PrintHealthCheckReport) != false;
        if (!shouldPrintReport)
        {
            progress?.Report("Health Check Result printing disabled by workflow step configuration.");
            return (true, false);
        }

        // This deadline is computed from the current time plus HealthCheckResultPrintTimeout,
        // independent of the deadline passed in.
        var reportReady = await WaitForAndClickHealthCheckResultPrintAsync(
            DateTimeOffset.Now.Add(HealthCheckResultPrintTimeout),
            workflowStepExecution,
            workflowPhase,
            progress,
            cancellationToken,
            additionalInformationChoice,
            ResolveHealthCheckReportFileName(
                workflowPhase,
                reportFileName,
                workflowStepExecution?.Context.RunId));
        // The print step may itself quarantine the session, so the check is repeated before
        // reporting success.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return (false, false);
        }

        return (true, reportReady);
    }
}
