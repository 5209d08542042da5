/*
 * Immutable records describe a vehicle under exploration, a connection session, and the activity
 * entries each session holds in its VehicleActivity list. All values are set only at creation
 * through init properties, and collections default to empty rather than null unless an initializer
 * sets them otherwise.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record ExplorationVehicle
{
    public string FullVin { get; init; } = string.Empty;

    public string? Year { get; init; }

    public string? Make { get; init; }

    public string? Model { get; init; }

    public string? Engine { get; init; }

    public string? ProductionDate { get; init; }

    /// <summary>
    /// The mileage is a bare number, and its unit is carried separately in MileageUnit.
    /// </summary>
    public decimal? Mileage { get; init; }

    public string? MileageUnit { get; init; }

    public decimal? VoltageVolts { get; init; }

    /// <summary>
    /// This is kept apart from the numeric VoltageVolts, so either one may be present without the
    /// other.
    /// </summary>
    public string? VoltageDisplayText { get; init; }

    public string? ConnectionState { get; init; }

    /// <summary>
    /// Record equality compares this dictionary by reference, not by its contents.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceFields { get; init; } = new Dictionary<string, string>();
}

public sealed record ExplorationSession
{
    public Guid SessionId { get; init; }

    public DateTimeOffset ConnectedAt { get; init; }

    /// <summary>
    /// This is nullable, unlike ConnectedAt, so a session can be built without an end time.
    /// </summary>
    public DateTimeOffset? DisconnectedAt { get; init; }

    public string? ConnectionMode { get; init; }

    public string? VehicleInterface { get; init; }

    public bool AuthenticatedOemSession { get; init; }

    public bool OfflineMode { get; init; }

    public TimeSpan? PassiveKeepAliveTarget { get; init; }

    public IReadOnlyList<VehicleActivityRecord> VehicleActivity { get; init; } = Array.Empty<VehicleActivityRecord>();

    public IReadOnlyDictionary<string, string> SourceFields { get; init; } = new Dictionary<string, string>();
}

public sealed record VehicleActivityRecord
{
    public Guid ActivityId { get; init; }

    public DateTimeOffset OccurredAt { get; init; }

    public VehicleActivityKind Kind { get; init; }

    public ExplorationSurface Surface { get; init; }

    public string? ControllerId { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// This is recorded independently of Kind, so an activity of any kind can be flagged as having
    /// altered the vehicle.
    /// </summary>
    public bool ChangedVehicleState { get; init; }

    public IReadOnlyList<string> EvidencePaths { get; init; } = Array.Empty<string>();
}
