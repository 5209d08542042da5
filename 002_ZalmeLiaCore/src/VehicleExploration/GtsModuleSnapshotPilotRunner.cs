/*
 * Immutable records hold the results of a pilot action. An execution result pairs a postcondition
 * observation that is never left null with optional captures and an optional clear receipt, while
 * an action receipt records sequence, attempt number and safety evidence.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotPilotRobClearReceipt
{
    public DateTimeOffset ConfirmedAt { get; init; }
    public IReadOnlyList<string> ProgressSamples { get; init; } =
        Array.Empty<string>();
    /// <summary>
    /// Its default is null despite the non-nullable type, so every initializer must set it or
    /// readers will see null.
    /// </summary>
    public string FinalProgressSample { get; init; } = null!;
    public bool CompletionPromptObserved { get; init; }
    public bool RefreshConfirmed { get; init; }
    public string PostClearEvidencePath { get; init; } = string.Empty;
    /// <summary>
    /// The values are nullable, so a key can be present without a count.
    /// </summary>
    public IReadOnlyDictionary<string, int?> PostClearDisplayedRobCounts { get; init; } =
        new Dictionary<string, int?>();
}

public sealed record GtsModuleSnapshotPilotActionExecution
{
    /// <summary>
    /// This defaults to an empty observation rather than null, unlike the optional members that
    /// follow.
    /// </summary>
    public GtsModuleSnapshotPilotObservation Postcondition { get; init; } = new();
    public GtsModuleSnapshotPilotDtcCapture? DtcCapture { get; init; }
    public GtsModuleSnapshotPilotLiveDataCapture? LiveDataCapture { get; init; }
    public GtsModuleSnapshotPilotRobCapture? RobCapture { get; init; }
    public GtsModuleSnapshotPilotRobClearReceipt? RobClearReceipt { get; init; }
}

public sealed record GtsModuleSnapshotPilotActionReceipt
{
    public int Sequence { get; init; }

    public GtsModuleSnapshotPilotActionKind Action { get; init; }

    public int AttemptNumber { get; init; }

    public DateTimeOffset CompletedAt { get; init; }

    public string ContractId { get; init; } = string.Empty;

    public bool RecoveredAfterUnknownOutcome { get; init; }

    public SafetyActionEvidence SafetyEvidence { get; init; } = new();
}
