namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// The supervised pilot's view of the diagnostic app: observe a screen, prove one exact action
/// against a fresh observation, then execute only that prepared action.
/// </summary>
public interface IGtsModuleSnapshotPilotSession
{
    /// <summary>A null binding finds the single eligible window and binds to it.</summary>
    Task<GtsModuleSnapshotPilotObservation> ObserveAsync(
        GtsModuleSnapshotPilotWindowBinding? binding,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken = default);

    Task<GtsModuleSnapshotPilotPreparedAction> PrepareActionAsync(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        int attemptNumber,
        string evidenceDirectory,
        CancellationToken cancellationToken = default);

    /// <summary>The expected counts come from the baseline Health Check and are null when unknown.</summary>
    Task<GtsModuleSnapshotPilotActionExecution> ExecutePreparedActionAsync(
        GtsModuleSnapshotPilotPreparedAction prepared,
        string controllerId,
        string controllerName,
        int? expectedDtcCount,
        int? expectedRobCount,
        string evidenceDirectory,
        CancellationToken cancellationToken = default);
}
