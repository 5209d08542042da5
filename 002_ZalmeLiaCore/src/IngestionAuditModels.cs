/*
 * Defines immutable record shapes for vehicle module knowledge: a module with optional capability
 * flags, a stored per-vehicle module list with source, timestamps and sync bookkeeping, and a
 * lookup result.
 */
namespace ZalmeLia.Core;

/// <summary>
/// A null flag leaves the capability unset, which is distinct from false.
/// </summary>
public sealed record KnownVehicleModule(
    string Name,
    bool? SupportsRobData = null,
    bool? SupportsFreezeFrame = null);

public sealed record VehicleModuleListRecord(
    Guid Id,
    string Year,
    string Make,
    string Model,
    string? VinPrefix,
    string? SourceVin,
    string Source,
    DateTimeOffset CapturedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<KnownVehicleModule> Modules,
    string SyncState,
    Guid? SyncEventId = null,
    long SyncRevision = 0,
    string? SyncLicenseId = null,
    string? LastSyncError = null);

public sealed record VehicleModuleLookup(
    bool HasData,
    bool VinAccurate,
    IReadOnlyList<KnownVehicleModule> Modules,
    IReadOnlyList<string> VinPrefixes)
{
    /// <summary>
    /// Shared no-match result: both flags false, with empty module and prefix lists.
    /// </summary>
    public static VehicleModuleLookup Empty { get; } = new(false, false, Array.Empty<KnownVehicleModule>(), Array.Empty<string>());
}
