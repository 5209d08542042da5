namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Marked result of the explicit one-selected-module GTS current-state snapshot pilot.
/// </summary>
public sealed record GtsModuleSnapshotPilotResult(
    GtsModuleSnapshotPilotCheckpoint Checkpoint,
    ExplorationRun Run,
    string BaselinePath,
    string CheckpointPath,
    string JsonPath,
    string HtmlReportPath);

/// <summary>
/// Raised only when a test or controlled harness deliberately simulates an app crash.
/// Ordinary module/list/read failures stop or continue bounded modes through their
/// existing operation controls, never through this marked crash path.
/// </summary>
public sealed class GtsModuleSnapshotPilotControlledInterruptionException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception, because the interruption is simulated on
    /// purpose rather than caused by a real failure.
    /// </summary>
    public GtsModuleSnapshotPilotControlledInterruptionException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Raised when runtime started dispatch but the adapter could not prove whether the
/// system action executed. The runtime persists the read-only blocker and exits.
/// </summary>
public sealed class GtsModuleSnapshotPilotDispatchOutcomeUnknownException : Exception
{
    /// <summary>
    /// The optional inner exception keeps the failure that left the dispatch outcome unproven, so
    /// the persisted blocker can record its cause; null when no underlying exception exists.
    /// </summary>
    public GtsModuleSnapshotPilotDispatchOutcomeUnknownException(
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
