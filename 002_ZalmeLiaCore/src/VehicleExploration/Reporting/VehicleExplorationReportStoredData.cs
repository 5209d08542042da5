namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Displayable identity for one data artifact available for review.
/// </summary>
public sealed record VehicleExplorationReportStoredData
{
    /// <summary>
    /// Gets the artifact file or logical record name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the material kind or source type.
    /// </summary>
    public string? Kind { get; init; }

    /// <summary>
    /// Gets the capture timestamp when known.
    /// </summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>
    /// Gets the measured size when the artifact exists.
    /// </summary>
    public string? Size { get; init; }

    /// <summary>
    /// Gets whether the row represents real stored data, a known gap, or remains displayable pending input.
    /// </summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>
    /// Gets the bounded source or absence reason.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Gets the session-relative location when the artifact exists.
    /// </summary>
    public string? RelativePath { get; init; }
}
