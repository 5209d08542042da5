/*
 * Three immutable records hold sanitized capture results for a pilot module: diagnostic trouble
 * codes, a Live Data interval, and ROB records. Each carries the controller identity, a
 * completeness state with an optional reason, the captured records and an evidence path. The DTC
 * and Live Data records each derive a single verified-complete verdict from their state, integrity
 * flags and counts. The ROB record only stores its data and exposes no such check.
 */
namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Sanitized DTC capture for one already-attached pilot module.
/// </summary>
public sealed record GtsModuleSnapshotPilotDtcCapture
{
    public string ControllerId { get; init; } = string.Empty;
    public string ControllerName { get; init; } = string.Empty;
    public DateTimeOffset ObservedAt { get; init; }
    /// <summary>
    /// Null means no expected count is known, and IsVerifiedComplete then returns false whatever
    /// else the capture holds.
    /// </summary>
    public int? ExpectedDtcCount { get; init; }
    public ExplorationCompletenessState State { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<DiagnosticTroubleCodeRecord> Records { get; init; } = Array.Empty<DiagnosticTroubleCodeRecord>();
    public string EvidencePath { get; init; } = string.Empty;
    public IReadOnlyList<GtsModuleSnapshotPilotControl> DetectOnlyControls { get; init; }
        = Array.Empty<GtsModuleSnapshotPilotControl>();
    public bool StableReadVerified { get; init; }
    public bool WasTruncated { get; init; }
    public int ReadErrorCount { get; init; }

    /// <summary>
    /// Every condition must hold. Any read error, truncation, unstable read or missing expected
    /// count fails the check. The count reconciliation fails it only when it returns Mismatch, so
    /// any other reconciliation outcome passes.
    /// </summary>
    public bool IsVerifiedComplete()
        => State == ExplorationCompletenessState.Complete &&
           StableReadVerified &&
           !WasTruncated &&
           ReadErrorCount == 0 &&
           ExpectedDtcCount is { } expected &&
           DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(expected, Records)
               != DiagnosticTroubleCodeCountReconciliation.Mismatch;
}

/// <summary>
/// Sanitized Live Data capture for the already-selected ECU.
/// </summary>
public sealed record GtsModuleSnapshotPilotLiveDataCapture
{
    public string ControllerId { get; init; } = string.Empty;
    public string ControllerName { get; init; } = string.Empty;
    public DateTimeOffset IntervalStartedAt { get; init; }
    public DateTimeOffset IntervalEndedAt { get; init; }
    public ExplorationCompletenessState State { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<string> ItemIdentityInventory { get; init; } = Array.Empty<string>();
    public IReadOnlyList<LiveDataObservation> Observations { get; init; } = Array.Empty<LiveDataObservation>();
    public bool IdentityInventoryStable { get; init; }
    public bool CountReconciled { get; init; }
    public int ReadErrorCount { get; init; }
    public string EvidencePath { get; init; } = string.Empty;

    /// <summary>
    /// The inventory must be non-empty, with no blank ids and no duplicates under case-sensitive
    /// ordinal comparison. For example, ["A","a"] passes and ["A","A"] fails. Observations are
    /// compared with the inventory by count alone, not matched id by id.
    /// </summary>
    public bool IsVerifiedComplete()
        => State == ExplorationCompletenessState.Complete &&
           IdentityInventoryStable &&
           CountReconciled &&
           ReadErrorCount == 0 &&
           ItemIdentityInventory.Count > 0 &&
           ItemIdentityInventory.All(id => !string.IsNullOrWhiteSpace(id)) &&
           ItemIdentityInventory.Distinct(StringComparer.Ordinal).Count() == ItemIdentityInventory.Count &&
           Observations.Count == ItemIdentityInventory.Count;
}

/// <summary>
/// Sanitized ROB capture for one already-attached pilot module.
/// </summary>
public sealed record GtsModuleSnapshotPilotRobCapture
{
    public string ControllerId { get; init; } = string.Empty;
    public string ControllerName { get; init; } = string.Empty;
    public DateTimeOffset ObservedAt { get; init; }
    public ExplorationCompletenessState State { get; init; }
    public string? Reason { get; init; }
    public int? DisplayedRobCount { get; init; }
    public IReadOnlyList<RobRecord> Records { get; init; } = Array.Empty<RobRecord>();
    public bool CollectionFailedWrongState { get; init; }
    public string EvidencePath { get; init; } = string.Empty;
}
