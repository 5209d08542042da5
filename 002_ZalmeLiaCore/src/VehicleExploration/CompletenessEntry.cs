/*
 * Records how far exploration of one surface got, within one ScopeKey and optionally one
 * controller. Each entry holds a state, when the attempt started and finished, expected versus
 * captured item counts, an optional reason, and paths to evidence files.
 */
namespace ZalmeLia.Core.VehicleExploration;

public enum ExplorationSurface
{
    VehicleInfo,
    StoredData,
    TroubleCodes,
    RawTelemetry,
    ControllerActuation,
    Adaptation,
    ServiceProcedure,
    DynamicDrivePerformanceFrsOverlay,
    DynamicDrivePerformancePmfOverlay,
    ManeuverDeployability,
    DriveSupportCapabilities,
    AdasFeatures,
    EcoTelemetry,
    VehicleIdentity,
    HealthCheck,
    ControllerInventory,
    ControllerDtc,
    ControllerMonitors,
    OrdinaryFreezeFrame,
    LiveData,
    Rob,
    CanBusCheck,
    VehicleControlHistory,
    ArtifactReceipts,
    SafetyEvidence,
    Report
}

public enum ExplorationCompletenessState
{
    // Unfinished states stay ahead of NotAttempted and Complete: readers compare by order.
    Unknown,
    NotStarted,
    InProgress,
    Planned,
    NotAttempted,
    /// <summary>
    /// Numbering is implicit: Unknown is 0, NotAttempted is 4 and Complete is 5. An entry whose
    /// State is never set reads as Unknown, and inserting a member renumbers every later one.
    /// </summary>
    Complete,
    Partial,
    Stopped,
    Unavailable,
    Excluded,
    Failed,
    SkippedByPolicy,
    TimedOut,
    Ambiguous,
    NotObserved,
    NotApplicable,
    UnknownSchema
}

public sealed record CompletenessEntry
{
    public Guid CompletenessEntryId { get; init; }
    public ExplorationSurface Surface { get; init; }
    public string ScopeKey { get; init; } = string.Empty;
    public string? ControllerId { get; init; }
    public ExplorationCompletenessState State { get; init; }
    public DateTimeOffset AttemptedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    /// <summary>
    /// Both counts are nullable, so null means no count was recorded, which is not the same as 0.
    /// </summary>
    public int? ExpectedItemCount { get; init; }
    public int? CapturedItemCount { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<string> EvidencePaths { get; init; } = Array.Empty<string>();
}
