/*
 * Holds one vehicle's live-data capture as an immutable record of identifiers, vehicle details,
 * modules, captures, sync state and timestamps.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>
/// LastSyncError is optional and defaults to null, while SyncedAt is nullable but must still be
/// passed when constructing.
/// </summary>
public sealed record VehicleLiveDataCaptureOutboxRecord(
    Guid SyncEventId,
    Guid RunId,
    string SyncLicenseId,
    string SourceRunId,
    string FullVin,
    string VinPrefix,
    string Year,
    string Make,
    string Model,
    string Source,
    DateTimeOffset CapturedAt,
    IReadOnlyList<KnownVehicleModule> Modules,
    IReadOnlyList<ModuleLiveDataCaptureUpload> LiveDataCaptures,
    string SyncState,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SyncedAt,
    string? LastSyncError = null);
