/*
 * Declares plain data shapes for a workflow draft: a draft holds numbered steps, each step holds
 * sequenced substeps linked to source events, and the draft carries an optional suggested workflow
 * and a promotion status.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

public enum DeveloperRecordingDraftPromotionStatus
{
    DraftOnly,
    ReadyForReviewOnly,
    Blocked,
    ReviewOnly,
    DesignerCandidate,
    RuntimeCandidate,
    GuardedWrite
}

/// <summary>
/// SuggestedWorkflow and SuggestedWorkflowUnsupportedReason are both nullable, and nothing in the
/// record ties one to the other.
/// </summary>
public sealed record DeveloperRecordingWorkflowDraft(
    Guid SourceSessionId,
    string Name,
    DateTimeOffset CreatedAt,
    IReadOnlyList<DeveloperRecordingDraftStep> Steps,
    CustomWorkflow? SuggestedWorkflow,
    bool ExecutableByDefault,
    bool ProductionExecutionPlanSupported,
    string? SuggestedWorkflowUnsupportedReason,
    DeveloperRecordingDraftPromotionStatus PromotionStatus,
    IReadOnlyList<string> Notes);

public sealed record DeveloperRecordingDraftStep(
    int Number,
    string Label,
    WorkflowStepKind? ProposedKind,
    string? PromotionNote,
    IReadOnlyList<DeveloperRecordingDraftSubstep> Substeps);

/// <summary>
/// Confidence is a double with no range enforced here.
/// </summary>
public sealed record DeveloperRecordingDraftSubstep(
    int Sequence,
    Guid SourceEventId,
    DateTimeOffset Timestamp,
    DeveloperCapturePhase CapturePhase,
    DeveloperRecordingDraftSubstepKind Kind,
    string Label,
    string Notes,
    SelrozoWorkflowState DetectedState,
    double Confidence,
    string? ExpectedNextAction,
    AutomationEvidenceArtifacts Artifacts,
    DeveloperRecordingReplayHint ReplayHint);
