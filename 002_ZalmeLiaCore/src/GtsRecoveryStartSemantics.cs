/*
 * Decides whether the connected-session reset click route may be dispatched for the current
 * screen. Plan first passes the execution scope through TryAuthorizeNewWorkflowPreflight. Only if
 * that succeeds does it map the screen and the two per-run flags to a single reset handler. Every
 * denial returns a decision with MayDispatch false, no dispatch entry and a reason string. The
 * file also declares a Health Check resume context record and a three-state reset-entry enum.
 */
using System;
using System.Linq;
using ZalmeLia.Core;

namespace ZalmeLia.Core;

/// <summary>
/// Explicit authority to execute the reviewed connected-session reset route.
/// It is deliberately separate from foreground ownership and from ordinary
/// Continue Automation: only an intentional new-workflow start may issue these
/// clicks, and only while the workflow is still at its untouched preflight stage.
/// </summary>
internal sealed record GtsExistingSessionResetDecision(
    bool MayDispatch,
    GtsResumeDispatchEntry? DispatchEntry,
    string Reason);

internal static class GtsExistingSessionResetPolicy
{
    internal const string OpenMenuAction = "OpenExistingSessionMenu";
    internal const string ExitToHomeAction = "ExitExistingSessionToHome";
    internal const string ConfirmReturnHomeAction = "ConfirmExistingSessionReturnHome";

    /// <summary>
    /// Returns a dispatch entry only when preflight authorization passes and the screen-and-flags
    /// tuple matches one of the reset stages.
    /// </summary>
    internal static GtsExistingSessionResetDecision Plan(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        GtsWorkflowScreen screen,
        bool resetStartedForRun,
        bool resetEntryEligibleForRun)
    {
        if (!TryAuthorizeNewWorkflowPreflight(workflowStepExecution, out string authorizationReason))
        {
            return Preserve(authorizationReason);
        }

        // Every row requires eligibility. Opening from HealthCheckResult or MainMenu needs the
        // reset not yet started, ExitToHome needs it started, and ReturnToHomeConfirmation accepts
        // either. For example, (MainMenu, true, true) falls through to null.
        GtsResumeDispatchHandler? handler = (screen, resetStartedForRun, resetEntryEligibleForRun) switch
        {
            (GtsWorkflowScreen.HealthCheckResult, false, true) =>
                GtsResumeDispatchHandler.ExistingSessionResetOpenHealthCheckResultMenu,
            (GtsWorkflowScreen.MainMenu, false, true) =>
                GtsResumeDispatchHandler.ExistingSessionResetOpenMainMenu,
            (GtsWorkflowScreen.ExistingSessionExitMenu, true, true) =>
                GtsResumeDispatchHandler.ExistingSessionResetExitToHome,
            (GtsWorkflowScreen.ReturnToHomeConfirmation, _, true) =>
                GtsResumeDispatchHandler.ExistingSessionResetConfirmReturnHome,
            _ => null,
        };

        // The reason for a null handler puts the started-reset case first, then the
        // ineligible-entry case, then the unsupported-screen case.
        if (handler is not GtsResumeDispatchHandler actionableHandler)
        {
            return Preserve(resetStartedForRun
                ? "The reset receipt is active, but this screen or browser identity is not its next reviewed stage."
                : !resetEntryEligibleForRun
                    ? "The current run did not enter through an eligible already-connected session; reset-to-Home authority is closed."
                    : "This screen is not an eligible stable connected-session reset origin.");
        }

        return new(
            true,
            GtsResumeDispatchPlan.For(actionableHandler),
            "An explicit new workflow has not started its first executable step; the exact connected-session reset route is authorized.");
    }

    /// <summary>
    /// Authorizes only a scope with a Default or BackEndAutomation plan, exactly one initial
    /// StartHealthCheck step and no execution records yet.
    /// </summary>
    internal static bool TryAuthorizeNewWorkflowPreflight(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        out string reason)
    {
        if (workflowStepExecution is null)
        {
            reason = "No explicit new-workflow execution scope is attached; ordinary Continue Automation must preserve the current session.";
            return false;
        }

        CustomWorkflowExecutionPlanKind planKind = workflowStepExecution.Context.PlanKind;
        if (planKind is not (CustomWorkflowExecutionPlanKind.Default or CustomWorkflowExecutionPlanKind.BackEndAutomation))
        {
            reason = "The active workflow plan kind is not reviewed for connected-session reset.";
            return false;
        }

        // The phase option is compared case-insensitively. Take(2) stops after a second match,
        // which is enough to tell one match from several. With three matches the array has length
        // 2 and is rejected.
        CustomWorkflowExecutableStep[] initialHealthCheckStarts = workflowStepExecution.ExecutableSteps
            .Where(step => step.Kind == CustomWorkflowExecutableStepKind.StartHealthCheck
                && step.Options.TryGetValue("phase", out string? phase)
                && phase.Equals("initial", StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        if (initialHealthCheckStarts.Length != 1)
        {
            reason = "The active workflow did not expose exactly one reviewed initial Health Check start step.";
            return false;
        }

        // Any recorded executable step, even one, means the workflow has moved past preflight, so
        // authority is refused.
        if (workflowStepExecution.ExecutionRecords.Count > 0)
        {
            reason = "The active workflow already has an executable-step record; reset-to-Home is no longer a pristine preflight action.";
            return false;
        }

        reason = "The explicit workflow is still at its untouched preflight boundary.";
        return true;
    }

    /// <summary>
    /// Builds a denial decision that carries no dispatch entry and keeps only the reason.
    /// </summary>
    private static GtsExistingSessionResetDecision Preserve(string reason)
        => new(false, null, reason);
}

internal sealed record GtsHealthCheckCompletionResumeContext(
    string Phase,
    HealthCheckAdditionalInformationChoice AdditionalInformationChoice,
    bool PrintReport,
    string ReportFileName);

/// <summary>
/// Per-run state of reset eligibility: still undecided, eligible, or closed.
/// </summary>
internal enum GtsExistingSessionResetEntryState
{
    Unresolved,
    Eligible,
    Closed,
}
