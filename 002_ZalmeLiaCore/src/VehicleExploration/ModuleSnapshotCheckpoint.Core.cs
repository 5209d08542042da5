namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Status of a module snapshot checkpoint; Active is the default value, so a new or unset
/// checkpoint reads as Active.
/// </summary>
public enum ModuleSnapshotCheckpointStatus
{
    Active,
    FinalizedPartial
}

public enum ModuleSnapshotCheckpointPhase
{
    InProgress,
    Completed
}

/// <summary>Outcome of one attempt at one controller of a Module Snapshot.</summary>
public enum ModuleSnapshotAttemptStatus
{
    InProgress,
    Complete,
    Partial,
    Unavailable,
    TimedOut,
    Failed,
    Interrupted
}
