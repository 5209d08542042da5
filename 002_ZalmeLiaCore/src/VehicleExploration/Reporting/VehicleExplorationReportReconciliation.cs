namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Presentation-ready count reconciliation for CAN, VCH, diagnostic, and downstream evidence.
/// </summary>
public sealed record VehicleExplorationReportReconciliation
{
    /// <summary>
    /// Gets the bounded reconciliation surface.
    /// </summary>
    public string? Surface { get; init; }

    /// <summary>
    /// Gets the preferred or primary evidence source.
    /// </summary>
    public string? PrimarySource { get; init; }

    /// <summary>
    /// Gets the primary source count.
    /// </summary>
    public int? PrimaryCount { get; init; }

    /// <summary>
    /// Gets the secondary evidence source.
    /// </summary>
    public string? ComparisonSource { get; init; }

    /// <summary>
    /// Gets the secondary source count.
    /// </summary>
    public int? ComparisonCount { get; init; }

    /// <summary>
    /// Gets whether the reconciliation is factually aligned, planned, or pending.
    /// </summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>
    /// Gets the delta or evidence caveat.
    /// </summary>
    public string? Detail { get; init; }
}
