/*
 * Holds the saved progress of a Module Snapshot run and decides whether that progress can be
 * resumed. A checkpoint is reused only when its workflow, step, source run and VIN match, the
 * source run comes from a mock source, and three SHA-256 fingerprints from
 * ModuleSnapshotFingerprint are unchanged. ModuleSnapshotResumePolicy then checks the checkpoint
 * against the database run.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Durable typed progress for a Module Snapshot run. It never exposes WebView or Win32 handles.</summary>
public sealed record ModuleSnapshotCheckpoint
{
    public string Schema { get; init; } = "autoemate.module-snapshot-checkpoint";
    public int SchemaVersion { get; init; } = 1;
    public long Revision { get; init; }
    public ModuleSnapshotCheckpointStatus Status { get; init; }
    public ModuleSnapshotCheckpointPhase Phase { get; init; }
    public ModuleSnapshotWorkflowDefinition Definition { get; init; } = new();
    public Guid WorkflowId { get; init; }
    public Guid StepId { get; init; }
    public Guid RunId { get; init; }
    public Guid SourceRunId { get; init; }
    public string FullVin { get; init; } = string.Empty;
    public string SourceFingerprint { get; init; } = string.Empty;
    public string InventoryFingerprint { get; init; } = string.Empty;
    public string SelectionFingerprint { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public IReadOnlyList<ModuleSnapshotControllerWorkItem> Queue { get; init; } =
        Array.Empty<ModuleSnapshotControllerWorkItem>();
    public IReadOnlyList<ModuleSnapshotResolutionIssue> ResolutionIssues { get; init; } =
        Array.Empty<ModuleSnapshotResolutionIssue>();
    public ExplorationRun Run { get; init; } = new();

    /// <summary>
    /// FinalizedPartial is the only status treated as terminal here.
    /// </summary>
    public bool IsTerminal => Status == ModuleSnapshotCheckpointStatus.FinalizedPartial;
    /// <summary>
    /// An empty queue means no pending work.
    /// </summary>
    public bool HasPendingWork => Queue.Any(item => !item.IsTerminal);

    /// <summary>
    /// The source and inventory digests are recomputed on every call, so any change to the run or
    /// its controllers rejects the checkpoint. The selection digest is compared with the value
    /// stored on the definition as it stands.
    /// </summary>
    public bool Matches(ModuleSnapshotWorkflowDefinition definition, ExplorationRun sourceRun)
        => definition is not null &&
           sourceRun is not null &&
           sourceRun.Provenance.Source == ExplorationSource.Mock &&
           WorkflowId == definition.WorkflowId &&
           StepId == definition.StepId &&
           SourceRunId == sourceRun.RunId &&
           string.Equals(FullVin, sourceRun.Vehicle.FullVin, StringComparison.Ordinal) &&
           string.Equals(SourceFingerprint, ModuleSnapshotFingerprint.ComputeSource(sourceRun), StringComparison.Ordinal) &&
           string.Equals(SelectionFingerprint, definition.SelectionFingerprint, StringComparison.Ordinal) &&
           string.Equals(InventoryFingerprint, ModuleSnapshotFingerprint.ComputeInventory(sourceRun.Controllers), StringComparison.Ordinal);
}

public static class ModuleSnapshotResumePolicy
{
    public static bool ShouldRecover(ModuleSnapshotCheckpoint checkpoint, WorkflowRun? databaseRun)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // A database run with another id is an error, not a reason to start over.
        if (databaseRun is not null && databaseRun.Id != checkpoint.RunId)
        {
            throw new InvalidDataException("The database run does not belong to this Module Snapshot checkpoint.");
        }

        // With no database run, null?.Status is null, which is not Completed, so recovery goes
        // ahead. Only a Completed run stops it.
        return databaseRun?.Status != WorkflowRunStatus.Completed;
    }
}

/// <summary>Stable digests used to reject checkpoints whose source or selected configuration changed.</summary>
internal static class ModuleSnapshotFingerprint
{
    public static string ComputeSelection(ModuleSnapshotWorkflowDefinition definition)
    {
        // Each row starts with its index, so reordering selections changes the digest. For
        // example, a first selection "abs " with no key and only live data gives "0|ABS||1|0|0".
        var rows = definition.Selections.Select((selection, index) => string.Join(
            '|',
            index.ToString(CultureInfo.InvariantCulture),
            selection.ModuleName.Trim().ToUpperInvariant(),
            selection.UniversalKey?.Trim().ToLowerInvariant() ?? string.Empty,
            selection.CaptureLiveData ? "1" : "0",
            selection.CaptureOrdinaryFreezeFrame ? "1" : "0",
            selection.RequestRobData ? "1" : "0"));
        return Hash(string.Join('\n', rows));
    }

    public static string ComputeInventory(IReadOnlyList<ControllerRecord> controllers)
    {
        // Values are trimmed but keep their case, and a null address or group becomes empty. An
        // empty list hashes the empty string.
        var rows = controllers.Select((controller, index) => string.Join(
            '|',
            index.ToString(CultureInfo.InvariantCulture),
            controller.ControllerId.Trim(),
            controller.Name.Trim(),
            controller.Address?.Trim() ?? string.Empty,
            controller.Group?.Trim() ?? string.Empty));
        return Hash(string.Join('\n', rows));
    }

    public static string ComputeSource(ExplorationRun sourceRun)
    {
        ArgumentNullException.ThrowIfNull(sourceRun);
        // The digest covers every serialized member of the run under the shared JSON options.
        var payload = JsonSerializer.Serialize(sourceRun, JsonDefaults.Options);
        return Hash(payload);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
