namespace ZalmeLia.Core.VehicleExploration;

/// <summary>What a bounded UIA worker operation may do to the diagnostic app.</summary>
internal enum GtsUiaOperationKind
{
    ReadOnly,
    Observe,
    ReadStructure,
    InputMayDispatch
}

internal enum GtsUiaWorkerState
{
    Available,
    Running,
    ReadOnlyCompleted,
    ReadOnlyDrainRequired,
    QuarantinedInputReconciliationRequired
}
