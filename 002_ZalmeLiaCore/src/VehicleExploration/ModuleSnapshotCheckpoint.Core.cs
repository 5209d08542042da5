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
