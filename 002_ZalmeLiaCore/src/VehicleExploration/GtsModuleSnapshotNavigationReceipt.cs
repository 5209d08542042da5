namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Exact evidence for the one approved Module Snapshot navigation click.</summary>
public sealed record GtsModuleSnapshotNavigationReceipt(
    GtsModuleSnapshotPilotPreparedAction Prepared,
    GtsModuleSnapshotPilotActionExecution Execution);
