/*
 * Decides whether a DTC clear may go ahead by checking a context of flags and identifiers against
 * a policy of required items. Each enabled requirement that the context fails adds one readable
 * label to a list. The result is Allowed only when that list is empty, and otherwise Blocked with
 * the list attached. Two preset policies are provided: a strict production policy and a looser
 * mock gate.
 */
using System.Collections.Generic;

namespace ZalmeLia.Core;

public enum DtcClearAuditDecisionStatus
{
    Allowed,
    Blocked,
}

public sealed record DtcClearAuditContext(
    bool HasExplicitWorkflowScope,
    bool HasReviewedPromptAcceptance,
    bool OperatorConfirmed,
    string? OperatorId,
    string? RepairOrder,
    bool BeforeScanCaptured,
    bool AfterScanCaptured,
    bool IsMockRun);

public sealed record DtcClearAuditDecision(
    DtcClearAuditDecisionStatus Status,
    IReadOnlyList<string> MissingRequirements)
{
    public bool IsAllowed => Status == DtcClearAuditDecisionStatus.Allowed;
}

public sealed record DtcClearAuditPolicy(
    bool RequireExplicitWorkflowScope,
    bool RequireReviewedPromptAcceptance,
    bool RequireOperatorConfirmation,
    bool RequireOperatorIdentity,
    bool RequireRepairOrder,
    bool RequireBeforeScan,
    bool RequireAfterScan)
{
    /// <summary>
    /// Requires all seven items, so any false flag, or any null or blank identifier, blocks the
    /// clear.
    /// </summary>
    public static DtcClearAuditPolicy ProductionDefault { get; } = new(
        RequireExplicitWorkflowScope: true,
        RequireReviewedPromptAcceptance: true,
        RequireOperatorConfirmation: true,
        RequireOperatorIdentity: true,
        RequireRepairOrder: true,
        RequireBeforeScan: true,
        RequireAfterScan: true);

    /// <summary>
    /// Still requires workflow scope, prompt acceptance and both scans, but drops operator
    /// confirmation, operator identity and repair order.
    /// </summary>
    public static DtcClearAuditPolicy MockGate { get; } = new(
        RequireExplicitWorkflowScope: true,
        RequireReviewedPromptAcceptance: true,
        RequireOperatorConfirmation: false,
        RequireOperatorIdentity: false,
        RequireRepairOrder: false,
        RequireBeforeScan: true,
        RequireAfterScan: true);

    /// <summary>
    /// Checks are independent and do not stop early, so every gap is reported. For example, under
    /// MockGate a context that has everything except the after scan returns Blocked with only
    /// "post-clear Health Check scan data".
    /// </summary>
    public DtcClearAuditDecision Evaluate(DtcClearAuditContext context)
    {
        var missing = new List<string>();

        if (RequireExplicitWorkflowScope && !context.HasExplicitWorkflowScope)
            missing.Add("explicit HealthCheckDtcClear workflow scope");
        if (RequireReviewedPromptAcceptance && !context.HasReviewedPromptAcceptance)
            missing.Add("reviewed DTC-clear prompt acceptance");
        if (RequireOperatorConfirmation && !context.OperatorConfirmed)
            missing.Add("operator confirmation");
        // A null, empty or whitespace-only identifier counts as missing.
        if (RequireOperatorIdentity && string.IsNullOrWhiteSpace(context.OperatorId))
            missing.Add("operator identity");
        if (RequireRepairOrder && string.IsNullOrWhiteSpace(context.RepairOrder))
            missing.Add("repair order");
        if (RequireBeforeScan && !context.BeforeScanCaptured)
            missing.Add("before-clear Health Check scan data");
        if (RequireAfterScan && !context.AfterScanCaptured)
            missing.Add("post-clear Health Check scan data");

        // The same list is handed to the decision, and its count alone sets the status.
        return new DtcClearAuditDecision(
            missing.Count == 0 ? DtcClearAuditDecisionStatus.Allowed : DtcClearAuditDecisionStatus.Blocked,
            missing);
    }
}
