namespace ZalmeLia.Core;

/// <summary>
/// CompletedAt stays null until the run finishes; Summary and RunDirectory are plain strings.
/// </summary>
public sealed record WorkflowRun(
    Guid Id,
    ScanWorkflowKind Kind,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    WorkflowRunStatus Status,
    VehicleSnapshot Vehicle,
    SelrozoWorkflowState CurrentState,
    string RunDirectory,
    string Summary);
