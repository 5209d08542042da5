/*
 * Classifies a finished diagnostic automation run into Completed, Partial, WaitingForUser or
 * Failed, each paired with a workflow run status, workflow state and metadata tag. Classify checks
 * in a fixed order. A quarantined UI Automation session in the main result or the DTC Clear stage
 * result fails the run outright. Otherwise the run is Completed if every required postcondition
 * holds. If one is missing, waiting-for-user signals are consulted, and the run fails when there
 * are none. ApplyModuleSnapshot takes a Completed assessment and, using a module snapshot step
 * record, keeps it, downgrades it to Partial, or fails it.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed record GtsAutomationRunDispositionContext(
    bool InitialHealthCheckPrintExpected,
    bool DtcClearExpected,
    bool PostClearHealthCheckPrintExpected,
    GtsServerLoginResult? DtcClearStageResult = null,
    bool PostClearHealthCheckExpected = true,
    Guid? ExpectedRunId = null);

public sealed record GtsAutomationRunDispositionAssessment(
    GtsAutomationRunDisposition Disposition,
    string Reason,
    WorkflowRunStatus WorkflowRunStatus,
    SelrozoWorkflowState WorkflowState,
    string MetadataStatus)
{
    /// <summary>
    /// Every outcome except Completed requires diagnostic evidence, including Partial and
    /// WaitingForUser.
    /// </summary>
    public bool RequiresDiagnosticEvidence => Disposition is not GtsAutomationRunDisposition.Completed;
}

public static class GtsAutomationRunDispositionPolicy
{
    public static GtsAutomationRunDispositionAssessment ApplyModuleSnapshot(
        GtsAutomationRunDispositionAssessment healthCheck,
        GtsWorkflowStepExecutionRecord? module)
    {
        // Only a Completed assessment is refined; failed, partial or waiting assessments pass
        // through unchanged.
        if (healthCheck.Disposition is not GtsAutomationRunDisposition.Completed)
        {
            return healthCheck;
        }

        var moduleStatus = module?.Data.GetValueOrDefault("moduleStatus");
        // Continuation counts as verified only for a CaptureModuleSnapshot step whose data value
        // equals bool.TrueString exactly. A null module or a lowercase "true" leaves it false.
        var moduleContinuationVerified = module?.StepKind == CustomWorkflowExecutableStepKind.CaptureModuleSnapshot
            && module.Data.GetValueOrDefault("moduleContinuationVerified") == bool.TrueString;
        if (moduleContinuationVerified
            && moduleStatus == "Complete"
            && module?.Status == GtsWorkflowStepExecutionStatus.Succeeded)
        {
            return healthCheck;
        }

        // A Partial module status must pair with a Partial step status; a Partial module status on
        // a Succeeded step falls through to failure.
        if (moduleContinuationVerified
            && moduleStatus == "Partial"
            && module?.Status == GtsWorkflowStepExecutionStatus.Partial)
        {
            return new GtsAutomationRunDispositionAssessment(
                GtsAutomationRunDisposition.Partial,
                "Health Check and available module captures completed. Unavailable or unsupported requests are flagged in the saved module report.",
                WorkflowRunStatus.Partial,
                SelrozoWorkflowState.HealthCheckResults,
                "partial");
        }

        // Every other combination fails the run, including a null module, mismatched status pairs
        // and unverified continuation. The module's message is appended, or a fixed note when
        // there is no record.
        return new GtsAutomationRunDispositionAssessment(
            GtsAutomationRunDisposition.Failed,
            "Health Check completed, but Module Snapshot did not verify a reusable result. " +
            (module?.Message ?? "No module execution receipt was saved."),
            WorkflowRunStatus.Failed,
            SelrozoWorkflowState.ManualTakeoverRequired,
            "failed");
    }

    /// <summary>
    /// Matched case-insensitively as substrings of the result message, as the last check in
    /// FindWaitingForUserReason.
    /// </summary>
    private static readonly string[] ManualTakeoverMessageSignals =
    [
        "manual",
        "waiting for operator",
        "requires operator",
        "decision was left untouched",
        "leaving the prompt",
        "leaving it untouched"
    ];

    public static GtsAutomationRunDispositionAssessment Classify(
        GtsServerLoginResult result,
        GtsAutomationRunDispositionContext context)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(context);

        // Quarantine overrides everything, so even a run with all postconditions met fails with
        // UnexpectedDialog. The main result is checked before the DTC Clear stage result.
        var quarantineReason = FindUiaSessionQuarantineReason(result)
            ?? FindUiaSessionQuarantineReason(context.DtcClearStageResult);
        if (quarantineReason is not null)
        {
            return new GtsAutomationRunDispositionAssessment(
                GtsAutomationRunDisposition.Failed,
                quarantineReason,
                WorkflowRunStatus.Failed,
                SelrozoWorkflowState.UnexpectedDialog,
                "failed");
        }

        var incomplete = FindIncompleteTerminalPostcondition(result, context);
        if (incomplete is null)
        {
            // The state names the furthest verified step: DtcsCleared whenever a clear was
            // expected, otherwise HealthCheckPrinted if print was clicked, else
            // HealthCheckResults.
            var state = context.DtcClearExpected
                ? SelrozoWorkflowState.DtcsCleared
                : result.HealthCheckPrintClicked
                    ? SelrozoWorkflowState.HealthCheckPrinted
                    : SelrozoWorkflowState.HealthCheckResults;

            return new GtsAutomationRunDispositionAssessment(
                GtsAutomationRunDisposition.Completed,
                "All required diagnostic workflow postconditions were verified.",
                WorkflowRunStatus.Completed,
                state,
                "completed");
        }

        // Waiting reasons are read only after a postcondition is missing. A completed run whose
        // message contains "manual" is therefore still reported as Completed.
        var waitingReason = FindWaitingForUserReason(result)
            ?? FindWaitingForUserReason(context.DtcClearStageResult);
        if (waitingReason is not null)
        {
            return new GtsAutomationRunDispositionAssessment(
                GtsAutomationRunDisposition.WaitingForUser,
                waitingReason,
                WorkflowRunStatus.WaitingForUser,
                SelrozoWorkflowState.ManualTakeoverRequired,
                "waiting-for-user");
        }

        // The first missing postcondition found becomes the failure reason.
        return new GtsAutomationRunDispositionAssessment(
            GtsAutomationRunDisposition.Failed,
            incomplete,
            WorkflowRunStatus.Failed,
            SelrozoWorkflowState.UnexpectedDialog,
            "failed");
    }

    private static string? FindUiaSessionQuarantineReason(GtsServerLoginResult? result)
    {
        // The evidence value must be present and parse as true; an absent key, an unparsable value
        // such as "yes", or "false" all mean the session was not quarantined.
        if (result is null ||
            !result.Evidence.TryGetValue("uiaSessionQuarantined", out var raw) ||
            !bool.TryParse(raw, out var quarantined) ||
            !quarantined)
        {
            return null;
        }

        // A blank or whitespace-only reason is replaced with generic wording.
        var reason = result.Evidence.TryGetValue("quarantineReason", out var detail) && !string.IsNullOrWhiteSpace(detail)
            ? detail.Trim()
            : "A sensitive cross-process UI Automation action has an unknown outcome.";
        return "The UI Automation session was quarantined: " + reason + " Restart ZalmeLia before resuming automation.";
    }

    /// <summary>
    /// Returns the first unmet postcondition as text, or null when all required ones hold. The
    /// checks follow workflow order: initial Health Check, then DTC Clear start, click and receipt,
    /// then the post-clear Health Check.
    /// </summary>
    private static string? FindIncompleteTerminalPostcondition(
        GtsServerLoginResult result,
        GtsAutomationRunDispositionContext context)
    {
        if (context.InitialHealthCheckPrintExpected && !result.HealthCheckPrintClicked)
        {
            return "The required initial Health Check print/save postcondition was not verified.";
        }

        // When no initial print is required, either an accepted completion or a print click
        // satisfies the Health Check.
        if (!context.InitialHealthCheckPrintExpected &&
            !result.HealthCheckCompletionAccepted &&
            !result.HealthCheckPrintClicked)
        {
            return "The Health Check did not reach a verified result postcondition.";
        }

        // Without an expected DTC Clear, the stage result is never examined.
        if (!context.DtcClearExpected)
        {
            return null;
        }

        var dtcClear = context.DtcClearStageResult;
        if (dtcClear is null)
        {
            return "DTC Clear was required, but its workflow stage did not start.";
        }

        if (!dtcClear.DtcClearClicked)
        {
            return "DTC Clear was required, but the guarded clear action was not verified.";
        }

        var receipt = dtcClear.DtcClearReceipt;
        // The receipt must carry the context's run id. A missing ExpectedRunId or Guid.Empty fails
        // this check even when a receipt exists. IsCompleteFor is told whether a post-clear Health
        // Check was expected.
        if (context.ExpectedRunId is not { } expectedRunId ||
            expectedRunId == Guid.Empty ||
            receipt is null ||
            receipt.RunId != expectedRunId ||
            !receipt.IsCompleteFor(context.PostClearHealthCheckExpected))
        {
            return "DTC Clear lacks its same-run verified clear-completion, refresh-choice and destination receipt.";
        }

        // When the post-clear Health Check was declined, any expectation or evidence of a
        // post-clear scan or print contradicts that choice and fails the run.
        if (!context.PostClearHealthCheckExpected)
        {
            return context.PostClearHealthCheckPrintExpected ||
                   dtcClear.HealthCheckCompletionAccepted ||
                   dtcClear.HealthCheckPrintClicked
                ? "A declined post-clear Health Check cannot claim a refreshed scan or post-clear print."
                : null;
        }

        if (context.PostClearHealthCheckPrintExpected && !dtcClear.HealthCheckPrintClicked)
        {
            return "The required post-clear Health Check print/save postcondition was not verified.";
        }

        if (!context.PostClearHealthCheckPrintExpected &&
            !dtcClear.HealthCheckCompletionAccepted &&
            !dtcClear.HealthCheckPrintClicked)
        {
            return "The post-clear Health Check did not reach a verified result postcondition.";
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed priority (low voltage, VIN wizard, unfinished MFA, login prompt,
    /// license caution, then message phrases), and the first match wins.
    /// </summary>
    private static string? FindWaitingForUserReason(GtsServerLoginResult? result)
    {
        if (result is null)
        {
            return null;
        }

        if (result.BatteryVoltageLowWizardDetected)
        {
            return "The low-voltage safety branch requires technician correction and retry.";
        }

        if (result.VehicleVinWizardDetected)
        {
            return "The Vehicle Connection Wizard requires technician VIN or retry input.";
        }

        if (result.MfaRequired && !result.MfaCompleted)
        {
            return "Selrozo MFA still requires user completion.";
        }

        // A login prompt counts as waiting only when no credentials were submitted and no Health
        // Check progress followed it.
        if (result.LoginPromptDetected &&
            !result.CredentialsSubmitted &&
            !result.HealthCheckClicked &&
            !result.HealthCheckCompletionAccepted &&
            !result.HealthCheckPrintClicked)
        {
            return "The Selrozo sign-in prompt requires user credentials or manual completion.";
        }

        // A handled license caution means waiting only when no later step, from connecting to the
        // vehicle through DTC Clear, was reached.
        if (result.LicenseCautionAccepted &&
            !result.ConnectToVehicleClicked &&
            !result.HealthCheckClicked &&
            !result.HealthCheckCompletionAccepted &&
            !result.HealthCheckPrintClicked &&
            !result.DtcClearClicked)
        {
            return "The license caution was handled, but the interrupted diagnostic state still needs to be resumed.";
        }

        // For example, the message "Waiting For Operator input" matches the "waiting for operator"
        // signal, because the comparison ignores case.
        return ManualTakeoverMessageSignals.Any(signal => result.Message.Contains(
            signal,
            StringComparison.OrdinalIgnoreCase))
            ? "The diagnostic automation explicitly stopped for manual takeover."
            : null;
    }
}
