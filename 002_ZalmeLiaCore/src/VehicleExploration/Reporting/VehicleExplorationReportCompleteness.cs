namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Displayable controller-level CAN completion and reconciliation evidence row.
/// </summary>
public sealed record VehicleExplorationReportCompleteness
{
    /// <summary>
    /// Gets the completion target.
    /// </summary>
    public string? Surface { get; init; }

    /// <summary>
    /// Gets the controller, bus family, or evidence source.
    /// </summary>
    public string? Controller { get; init; }

    /// <summary>
    /// Gets whether the row is factual, planned-only, or still pending.
    /// </summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>
    /// Gets the bounded completeness or reconciliation status.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Gets the material evidence supporting the status.
    /// </summary>
    public string? Evidence { get; init; }
}
