using System.Collections.ObjectModel;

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
    string Summary)
{
    /// <summary>The run folder's event log, one JSON entry a line (ReportFileManager.AppendEventAsync).</summary>
    public const string RunLogFileName = "events.jsonl";

    /// <summary>
    /// What Automation reported for the run: its step outcomes, the inputs it was given, its named
    /// outputs, and its artifacts (IDs in order, each ID mapped to its file). Empty unless set;
    /// the shared empty defaults keep runs that never set them equal.
    /// </summary>
    public IReadOnlyList<GtsWorkflowStepExecutionRecord> Steps { get; init; } = [];
    public IReadOnlyDictionary<string, string> Inputs { get; init; } = ReadOnlyDictionary<string, string>.Empty;
    public IReadOnlyDictionary<string, string> Outputs { get; init; } = ReadOnlyDictionary<string, string>.Empty;
    public IReadOnlyList<string> ArtifactIds { get; init; } = [];
    public IReadOnlyDictionary<string, string> Artifacts { get; init; } = ReadOnlyDictionary<string, string>.Empty;
}
