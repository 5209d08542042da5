namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Displayable point-in-time or summary VCH/power observation.
/// </summary>
public sealed record VehicleExplorationReportVchEvent
{
    /// <summary>
    /// Gets the event timestamp when the source supplies one.
    /// </summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>
    /// Gets the source controller or module name.
    /// </summary>
    public string? Controller { get; init; }

    /// <summary>
    /// Gets the wake, sleep, shutdown, or power event name.
    /// </summary>
    public string? Event { get; init; }

    /// <summary>
    /// Gets the bounded detail describing the live event, unavailable telemetry, or summary fallback.
    /// </summary>
    public string? Detail { get; init; }

    /// <summary>
    /// Gets whether this event is factual, planned-only, or still pending.
    /// </summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;
}
