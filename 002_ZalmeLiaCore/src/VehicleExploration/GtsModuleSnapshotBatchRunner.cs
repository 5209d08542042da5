/*
 * Immutable records describing a module snapshot batch: the request with its workflow definition,
 * source run, output directory and authorization, one outcome record per controller work item, and
 * the overall result with status, timing, issues and report paths. Because every property is
 * init-only, changing a status means creating a copy, for example with a with expression.
 */
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotBatchRequest(
    ModuleSnapshotWorkflowDefinition Definition,
    ExplorationRun SourceRun,
    string RunDirectory,
    GtsModuleSnapshotPilotAuthorization Authorization,
    bool ReverseInventoryOrder = false,
    GtsModuleSnapshotPilotWindowBinding? ExpectedWindowBinding = null);

public sealed record GtsModuleSnapshotBatchItem
{
    public ModuleSnapshotControllerWorkItem Selection { get; init; } = new();
    public string Status { get; init; } = "NotStarted";
    public string? Reason { get; init; }
    /// <summary>
    /// Nullable outcome fields stay null until a value is assigned, so null means not recorded
    /// rather than zero or false.
    /// </summary>
    public int? DispatchedActions { get; init; }
    public bool? ReturnedToHealthCheck { get; init; }
    public string? CheckpointPath { get; init; }
    public string? HtmlReportPath { get; init; }
}

public sealed record GtsModuleSnapshotBatchResult
{
    public string Schema { get; init; } = "autoemate.module-snapshot-engineering-batch.v1";
    /// <summary>
    /// StartedAt has no initializer, so it holds default(DateTimeOffset) unless set.
    /// </summary>
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string Status { get; init; } = "Running";
    public string? StopReason { get; init; }
    public string SourceFingerprint { get; init; } = string.Empty;
    public GtsModuleSnapshotPilotWindowBinding? WindowBinding { get; init; }
    /// <summary>
    /// Both lists default to empty arrays instead of null, so callers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<ModuleSnapshotResolutionIssue> ResolutionIssues { get; init; } = Array.Empty<ModuleSnapshotResolutionIssue>();
    public IReadOnlyList<GtsModuleSnapshotBatchItem> Items { get; init; } = Array.Empty<GtsModuleSnapshotBatchItem>();
    public string ManifestPath { get; init; } = string.Empty;
    public string HtmlReportPath { get; init; } = string.Empty;
}
