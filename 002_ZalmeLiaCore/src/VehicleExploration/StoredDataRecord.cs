/*
 * Holds one stored-data item read for a vehicle, tagged with its VehicleVin, flags for the current
 * vehicle and current session, and an optional ArtifactReceiptId.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record StoredDataRecord
{
    public string ItemId { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? ControllerId { get; init; }
    public string? DataType { get; init; }
    public string? Memo { get; init; }
    public string VehicleVin { get; init; } = string.Empty;
    public DateTimeOffset? RecordedAt { get; init; }
    public bool IsCurrentVehicle { get; init; }
    public bool IsCurrentSession { get; init; }
    public Guid? ArtifactReceiptId { get; init; }
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Values and RawFields start as separate empty dictionaries for each instance. Record equality
    /// compares their references, not their entries.
    /// </summary>
    public IReadOnlyDictionary<string, string> RawFields { get; init; } = new Dictionary<string, string>();
}
