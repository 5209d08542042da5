/*
 * Immutable records describe teaching sessions and module scans. A session holds an ordered list
 * of events, each pairing an intent and label with a browser observation and an optional state
 * observation.
 */
namespace ZalmeLia.Core;

public sealed record TeachingEvent(
    Guid Id,
    DateTimeOffset Timestamp,
    TeachingIntent Intent,
    string Label,
    string? Notes,
    BrowserObservation Observation,
    StateObservation? StateObservation);

public sealed record TeachingSession(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string Name,
    string SessionDirectory,
    IReadOnlyList<TeachingEvent> Events);

public sealed record ModuleScan(
    string Name,
    string Address,
    string? Status,
    string? MonitorStatus = null,
    string? CalibrationId = null,
    string? UpdateAvailable = null,
    int? RobCount = null,
    int? DtcCount = null)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check; it is set only through an object initializer.
    /// </summary>
    public IReadOnlyList<CalibrationUpdate> Calibrations { get; init; } = Array.Empty<CalibrationUpdate>();
    public string? Configure { get; init; }
    public string? RobDisplay { get; init; }
}

public sealed record CalibrationUpdate(string CalibrationId, string Update);

public sealed record HealthCheckDisplayField(string Group, string Label, string Value);
