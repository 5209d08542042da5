/*
 * Describes one saved state of a module snapshot pilot run: its links to the source run, workflow,
 * step and controller, the window binding, any pending action, receipts of finished actions, and
 * whichever DTC, live data and ROB captures exist so far. The properties are init-only, so a
 * changed state is a new record instance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotPilotCheckpoint
{
    /// <summary>
    /// Schema name and version default to fixed values, so a checkpoint built without setting them
    /// is stamped with this format.
    /// </summary>
    public string Schema { get; init; } = "autoemate.gts-module-snapshot-pilot-checkpoint";
    public int SchemaVersion { get; init; } = 3;
    public long Revision { get; init; }
    public ModuleSnapshotCheckpointStatus Status { get; init; }
    public Guid RunId { get; init; }
    public Guid SourceRunId { get; init; }
    public Guid WorkflowId { get; init; }
    public Guid StepId { get; init; }
    public string FullVin { get; init; } = string.Empty;
    public string SourceFingerprint { get; init; } = string.Empty;
    public string SelectionFingerprint { get; init; } = string.Empty;
    public string ControllerId { get; init; } = string.Empty;
    public string ControllerName { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public GtsModuleSnapshotPilotWindowBinding? WindowBinding { get; init; }
    public GtsModuleSnapshotPilotPreparedAction? PendingAction { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the list is not null unless it is set to null explicitly.
    /// </summary>
    public IReadOnlyList<GtsModuleSnapshotPilotActionReceipt> ActionReceipts { get; init; } =
        Array.Empty<GtsModuleSnapshotPilotActionReceipt>();
    public GtsModuleSnapshotPilotDtcCapture? DtcCapture { get; init; }
    public GtsModuleSnapshotPilotLiveDataCapture? LiveDataCapture { get; init; }
    public GtsModuleSnapshotPilotRobCapture? RobCapture { get; init; }
    public GtsModuleSnapshotPilotRobClearReceipt? RobClearReceipt { get; init; }
    public GtsModuleSnapshotPilotOutcome? Outcome { get; init; }
    public string? StopReason { get; init; }

    /// <summary>
    /// Only FinalizedPartial counts as terminal; every other status reports false.
    /// </summary>
    public bool IsTerminal => Status == ModuleSnapshotCheckpointStatus.FinalizedPartial;
}
