namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Displayable identity for one observed CAN bus family.
/// </summary>
public sealed record VehicleExplorationReportCanBus
{
    /// <summary>
    /// Gets the observed CAN bus family name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets whether this row is factual observation, planned-only data, or still pending.
    /// </summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>
    /// Gets the bounded reason explaining the row state.
    /// </summary>
    public string? Status { get; init; }

    /// <summary>
    /// Gets the source or scope for conditional enrichment.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Gets the sequenced display records observed and reconciled under this bus.
    /// </summary>
    public IReadOnlyList<VehicleExplorationReportCanNode> Nodes { get; init; } = Array.Empty<VehicleExplorationReportCanNode>();
}
