namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// A neutral monitor status translated from a GTS <c>Adx_Monitor</c> leaf.
/// Each label and status must come from an observed record.
/// </summary>
public sealed record VehicleExplorationReportMonitor
{
    /// <summary>The monitor update-class label, exactly as ZalmeLia reports it.</summary>
    public string? Name { get; init; }

    /// <summary>Raw status text such as Complete, Incomplete, or Reset.</summary>
    public string? Status { get; init; }

    /// <summary>Additional raw detail text, so downstream adapters need not infer meaning.</summary>
    public string? Detail { get; init; }
}
