namespace ZalmeLia.Core;

/// <summary>
/// A complete observation of the current Selrozo application state,
/// including screen detection, vehicle data, evidence, and next actions.
/// </summary>
public sealed record StateObservation(
    Guid Id,
    DateTimeOffset CapturedAt,
    SelrozoWorkflowState State,
    double Confidence,
    VehicleSnapshot Vehicle,
    IReadOnlyList<string> Evidence,
    string ExpectedNextAction,
    string? ScreenshotPath,
    string? DomSnapshotPath)
{
    /// <summary>
    /// Creates a new unknown observation with default values.
    /// </summary>
    public static StateObservation Unknown(string expectedNextAction = "Observe the Selrozo workflow and identify the current screen.") =>
        new(
            Guid.NewGuid(),
            DateTimeOffset.Now,
            SelrozoWorkflowState.Unknown,
            0,
            VehicleSnapshot.Empty,
            Array.Empty<string>(),
            expectedNextAction,
            null,
            null);
}
