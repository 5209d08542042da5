using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

/// <summary>One locally-stored moduleAddress -> moduleSystem scanner listing, as uploaded.</summary>
public sealed record ModuleKnowledgeCaptureUpload(
    string Id,
    string? Vin,
    string? VinPrefix,
    string Year,
    string Make,
    string Model,
    string Source,
    DateTimeOffset CapturedAt,
    IReadOnlyList<KnownVehicleModule> Modules,
    // Schema 2 adds the read-only live-data shape; schema 3 adds the diagnostic context.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SchemaVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ModuleLiveDataCaptureUpload>? LiveDataCaptures = null)
{
    /// <summary>
    /// Maps a locally committed record + its immutable CP-4b sync event id to the wire
    /// shape. The stable event id — not the mutable local Vehicle row — is the
    /// idempotency key; the server never trusts a client-supplied license id.
    /// </summary>
    public static ModuleKnowledgeCaptureUpload FromOutbox(VehicleModuleListRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A row without a sync event id cannot be deduplicated by the server, so it is refused
        // rather than sent under a fresh id.
        if (record.SyncEventId is not { } syncEventId)
        {
            throw new ArgumentException(
                "A module-knowledge outbox row requires an immutable sync event id.",
                nameof(record));
        }

        // The license id is required to be present locally but is not put on the wire; the server
        // resolves ownership itself.
        if (string.IsNullOrWhiteSpace(record.SyncLicenseId))
        {
            throw new ArgumentException(
                "A module-knowledge outbox row requires an owning license id.",
                nameof(record));
        }

        // SchemaVersion and LiveDataCaptures stay null here, so both are omitted from the JSON and
        // the payload keeps the original module-list shape.
        return new ModuleKnowledgeCaptureUpload(
            syncEventId.ToString(),
            record.SourceVin,
            record.VinPrefix,
            record.Year,
            record.Make,
            record.Model,
            record.Source,
            record.UpdatedAt,
            record.Modules);
    }

    public static ModuleKnowledgeCaptureUpload FromOutbox(VehicleLiveDataCaptureOutboxRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (string.IsNullOrWhiteSpace(record.SyncLicenseId))
        {
            throw new ArgumentException(
                "A live-data outbox row requires an owning license id.",
                nameof(record));
        }

        // The live-data record carries a non-nullable event id, so only the license id needs
        // checking here; the same event id is the idempotency key as in the module-list overload.
        return new ModuleKnowledgeCaptureUpload(
            record.SyncEventId.ToString(),
            record.FullVin,
            record.VinPrefix,
            record.Year,
            record.Make,
            record.Model,
            record.Source,
            record.CapturedAt,
            record.Modules,
            SchemaVersion: record.LiveDataCaptures.Any(capture => capture.DiagnosticContext is not null) ? 3 : 2,
            LiveDataCaptures: record.LiveDataCaptures);
    }
}

/// <summary>One per-Id rejection in a batch — Id-keyed so it is actionable (CP-4a).</summary>
public sealed record ModuleKnowledgeCaptureRejection(string Id, string Reason);

/// <summary>The server's per-batch answer: counts plus per-Id rejections for re-capture.</summary>
public sealed record ModuleKnowledgeCaptureUploadResult(
    int Accepted,
    int Duplicates,
    IReadOnlyList<ModuleKnowledgeCaptureRejection> Rejected,
    DateTimeOffset ServerTime,
    IReadOnlyList<string> AcknowledgedIds);
