namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Displayable identity and completion status for one CAN node.
/// </summary>
public sealed record VehicleExplorationReportCanNode
{
    /// <summary>
    /// Gets the CAN node display name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the hexadecimal display address and its source evidence.
    /// </summary>
    public string? Address { get; init; }

    /// <summary>
    /// Gets the CAN coverage code with a human-readable reason.
    /// </summary>
    public string? Status { get; init; }
}
