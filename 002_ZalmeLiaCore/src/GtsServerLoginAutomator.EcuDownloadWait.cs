/*
 * Polls the GTS Health Check screens until this run may go on to print/save, and returns true when
 * a completion prompt is accepted, a supplied DTC verifier succeeds, or a result screen has
 * settled. It returns false on a session quarantine, a VIN mismatch warning, a refused
 * data-selection prompt, or when the deadline passes; cancellation throws instead. Each pass may
 * first take an observation and hold its evidence scope for that pass only. It then checks the
 * screens in a fixed order: preparation, completion prompt, VIN mismatch, reuse or all-ECU
 * prompts, DTC clear prompts, verifier, and finally the result screen. Three locals carry state
 * between passes: the time the result was first seen, whether the scan-start prompt was accepted,
 * and whether a prompt was accepted in verify mode.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private static async Task<bool> WaitForEcuDownloadCompletionAsync(
        string workflowPhase,
        IProgress<string>? progress,
        DateTimeOffset deadline,
        bool allowDeadlineExtension,
        Func<CancellationToken, Task<GtsObservationResponse>>? observeDtcAuthority,
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        HealthCheckAdditionalInformationChoice additionalInformationChoice,
        Func<CancellationToken, Task<bool>>? verifyDtcDestination,
        bool acceptDtcClearPrompts,
        CancellationToken cancellationToken)
    {
        progress?.Report("Waiting for Health Check completion prompt or final result.");
        // Null means the result screen has not been seen on consecutive passes; every other
        // matched screen resets it, so the grace period starts again.
        var firstObservedHealthCheckResultAt = (DateTimeOffset?)null;
        var dtcClearConfirmationObserved = false;

        // Seeds the flag from records already in this step's execution scope, so a scan-start
        // prompt accepted earlier in the step is not answered again; a null scope gives false.
        var healthCheckScanStartPromptAccepted = workflowStepExecution?.ExecutionRecords.Any(static record =>
            string.Equals(
                record.IntentId,
                DestinationDtcHealthCheckSystemAuthority.GtsHealthCheckScanStartPromptIntentId,
                StringComparison.OrdinalIgnoreCase)) ?? false;

        // The deadline is tested only at the top of a pass, so a pass that is awaiting callbacks
        // or delays can finish after it.
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Quarantine is checked here and again after each call that acts on the UI, so no
            // further action follows once the session is quarantined.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            var observationResponse = observeDtcAuthority is null
                ? null
                : await observeDtcAuthority(cancellationToken);
            // An observer that returns nothing causes a retry after one second with no UI checks;
            // with no observer at all, the response stays null and the pass goes on.
            if (observeDtcAuthority is not null && observationResponse is null)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // The scope is disposed at the end of this pass, including passes that end with
            // continue.
            using var observationEvidenceScope = observationResponse is null
                ? null
                : EnterObservationEvidenceScope(observationResponse);
            if (IsHealthCheckPreparationVisible())
            {
                firstObservedHealthCheckResultAt = null;
                if (!healthCheckScanStartPromptAccepted)
                {
                    var preparationAccepted = await ExecuteHealthCheckCompletionPromptAsync(
                        workflowStepExecution,
                        workflowPhase,
                        additionalInformationChoice,
                        progress,
                        cancellationToken);
                    // A refused data selection ends the whole wait with false rather than
                    // retrying.
                    healthCheckScanStartPromptAccepted = preparationAccepted;
                    if (!healthCheckScanStartPromptAccepted)
                    {
                        return false;
                    }

                    progress?.Report("Health Check data selection accepted; waiting for the scan to finish.");
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            if (IsHealthCheckCompletionPromptVisible())
            {
                // When a verifier is supplied, its success wins over answering the prompt.
                if (verifyDtcDestination is not null)
                {
                    if (await verifyDtcDestination(cancellationToken))
                    {
                        progress?.Report("Verified this run's DTC Clear phase and the same-vehicle post-clear result.");
                        return true;
                    }
                }

                // After a prompt has been accepted in verify mode, a prompt that is still visible
                // is not answered again; the loop waits for verifyDtcDestination to succeed.
                if (dtcClearConfirmationObserved)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }

                // Reached in plain mode, or in verify mode before any prompt has been accepted.
                var promptAccepted = await ExecuteHealthCheckCompletionPromptAsync(
                    workflowStepExecution,
                    workflowPhase,
                    additionalInformationChoice,
                    progress,
                    cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                if (promptAccepted)
                {
                    // Without a verifier, accepting the prompt is enough; with one, the loop keeps
                    // polling until the verifier succeeds.
                    if (verifyDtcDestination is null)
                    {
                        return true;
                    }

                    dtcClearConfirmationObserved = true;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // A VIN mismatch is a hard stop, and the message tells the user how to resume.
            if (IsExactHealthCheckVinMismatchWarningVisible())
            {
                progress?.Report(
                    "GTS reported a VIN mismatch (S30700-DL-014): the connected vehicle's VIN does not match " +
                    "the vehicle type GTS is using, so the Health Check may target the wrong ECUs. " +
                    "Automation stopped for manual review; confirm the vehicle/VIN in GTS, then use Continue Automation.");
                return false;
            }

            // Because of the short-circuit, the all-ECUs prompt is tried only on passes where the
            // reuse prompt was not answered.
            if (TryAnswerHealthCheckReusePromptForWorkflowScan(workflowStepExecution, progress) ||
                TryAnswerHealthCheckAllEcusPromptForWorkflowScan(workflowStepExecution, progress))
            {
                firstObservedHealthCheckResultAt = null;
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            var dtcClearPromptAccepted = false;
            // DTC clear prompts are attempted only when the caller allows it; an accepted prompt
            // restarts the result grace timer.
            if (acceptDtcClearPrompts)
            {
                dtcClearPromptAccepted = await ExecuteDtcClearPromptAcceptanceAsync(
                    workflowStepExecution,
                    progress,
                    cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }
            }

            if (dtcClearPromptAccepted)
            {
                firstObservedHealthCheckResultAt = null;
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // In verify mode the result screen below is never consulted, so only the verifier can
            // yield true and the loop otherwise runs until the deadline.
            if (verifyDtcDestination is not null)
            {
                if (await verifyDtcDestination(cancellationToken))
                {
                    progress?.Report("Verified this run's DTC Clear phase and the same-vehicle post-clear result.");
                    return true;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            if (IsHealthCheckResultVisible())
            {
                var observedAt = DateTimeOffset.Now;
                firstObservedHealthCheckResultAt ??= observedAt;
                // If the scan-start prompt was accepted, the first sighting is enough. Otherwise
                // the result must stay visible for the grace period. For example, with a 5 s grace
                // and first sighting at t=0, passes at about one-second spacing keep waiting until
                // one at t≥5 s returns true, unless another screen intervenes and resets the
                // timer.
                if (healthCheckScanStartPromptAccepted ||
                    observedAt - firstObservedHealthCheckResultAt.Value >= HealthCheckResultBeforePromptGrace)
                {
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return false;
                    }

                    progress?.Report(healthCheckScanStartPromptAccepted
                        ? "Verified the completed result after this run's pre-scan data selection; continuing to print/save."
                        : "Health Check Result is ready and no completion prompt is visible; continuing to print/save.");
                    return true;
                }
                else
                {
                    progress?.Report("Health Check Result is visible; checking for the additional-information prompt before print/save.");
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }
            }
            else
            {
                // Any pass without the result screen restarts the grace timer.
                firstObservedHealthCheckResultAt = null;
            }

            // When nothing matched, passes are spaced two seconds apart instead of one.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }

        // The deadline expired without any success condition being met.
        return false;
    }
}
