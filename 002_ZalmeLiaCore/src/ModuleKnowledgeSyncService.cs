/*
 * Drains two durable outboxes for one license: the module-knowledge store, and an optional
 * live-data outbox. Rows are uploaded through the license client, and each row is marked synced or
 * rejected according to the per-item answer from the server. SyncPendingAsync does one bounded
 * pass over both queues. SyncAllPendingAsync repeats passes and sums their counters until a pass
 * finds nothing pending. Live-data rows are further split into requests under a serialized byte
 * budget. When a mark call returns false, the row is counted as superseded rather than synced or
 * quarantined.
 */
using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>Result of one durable module-list outbox drain.</summary>
public sealed record ModuleKnowledgeSyncResult(
    int PendingFound,
    int Attempted,
    int Acknowledged,
    int MarkedSynced,
    int Quarantined,
    int SupersededDuringUpload,
    IReadOnlyList<ModuleKnowledgeCaptureRejection> Rejected);

/// <summary>
/// Uploads one bounded batch of durable module-list captures. This service is
/// deliberately separate from the live offline queue because replaying a stale
/// current-state snapshot could otherwise overwrite newer cloud knowledge.
/// </summary>
public sealed class ModuleKnowledgeSyncService
{
    /// <summary>
    /// The default equals the maximum, so callers that pass nothing request the largest allowed
    /// module batch of 10 rows.
    /// </summary>
    public const int DefaultBatchSize = 10;
    public const int MaximumBatchSize = 10;
    /// <summary>
    /// Caps the live-data rows read per pass below the module batch size. Batch size 10 reads 5
    /// live-data rows, and batch size 3 reads 3.
    /// </summary>
    public const int MaximumLiveDataRowsPerDrain = 5;
    /// <summary>
    /// Upper bound on the estimated JSON size of one live-data upload request, as counted by
    /// CreateLiveDataBatches.
    /// </summary>
    public const int MaximumSerializedRequestBytes = 8_000_000;

    private readonly VehicleModuleKnowledgeStore _store;
    /// <summary>
    /// When this is null, the live-data path reads nothing and only module-knowledge rows are
    /// drained.
    /// </summary>
    private readonly VehicleLiveDataCaptureOutboxStore? _liveDataOutbox;
    private readonly LicenseClient _client;

    public ModuleKnowledgeSyncService(
        VehicleModuleKnowledgeStore store,
        LicenseClient client,
        VehicleLiveDataCaptureOutboxStore? liveDataOutbox = null)
    {
        _store = store;
        _client = client;
        _liveDataOutbox = liveDataOutbox;
    }

    /// <summary>Drains both durable queues until nothing is pending.</summary>
    public async Task<ModuleKnowledgeSyncResult> SyncAllPendingAsync(
        string licenseToken,
        string licenseId,
        int batchSize = DefaultBatchSize,
        CancellationToken cancellationToken = default)
    {
        var found = 0;
        var attempted = 0;
        var acknowledged = 0;
        var synced = 0;
        var quarantined = 0;
        var superseded = 0;
        var rejected = new List<ModuleKnowledgeCaptureRejection>();

        // Each pass reads both queues afresh. Rows marked in one pass should not be returned again
        // as pending in the next.
        while (true)
        {
            var pass = await SyncPendingAsync(
                licenseToken,
                licenseId,
                batchSize,
                cancellationToken);
            found += pass.PendingFound;
            attempted += pass.Attempted;
            acknowledged += pass.Acknowledged;
            synced += pass.MarkedSynced;
            quarantined += pass.Quarantined;
            superseded += pass.SupersededDuringUpload;
            rejected.AddRange(pass.Rejected);

            // The only normal exit: a pass that read no pending rows from either queue.
            if (pass.PendingFound == 0)
            {
                break;
            }

            // Acknowledged is deliberately not counted here, only outcomes of store mark calls. A
            // pass that finds rows but changes none of them would otherwise loop forever on the
            // same rows.
            if (pass.MarkedSynced + pass.Quarantined + pass.SupersededDuringUpload == 0)
            {
                throw new InvalidOperationException("The module/live-data drain made no durable progress.");
            }

            // A network/API error intentionally propagated above; an
            // item-level authorization rejection is quarantined and therefore
            // changes durable state on the next pass.
            await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken);
        }

        return new ModuleKnowledgeSyncResult(
            found,
            attempted,
            acknowledged,
            synced,
            quarantined,
            superseded,
            rejected);
    }

    /// <summary>
    /// Drains one legacy module batch and one independent bounded live-data
    /// batch for the signed-in license. The two paths have different
    /// request contracts, limits and response topology.
    /// </summary>
    public async Task<ModuleKnowledgeSyncResult> SyncPendingAsync(
        string licenseToken,
        string licenseId,
        int batchSize = DefaultBatchSize,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
        {
            throw new ArgumentException("A license token is required.", nameof(licenseToken));
        }
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            throw new ArgumentException("A license id is required.", nameof(licenseId));
        }
        // Upper bound is MaximumBatchSize, so 0 and 11 both throw before any store read.
        if (batchSize is < 1 or > MaximumBatchSize)
        {
            throw new ArgumentOutOfRangeException(
                nameof(batchSize),
                $"Batch size must be between 1 and {MaximumBatchSize}.");
        }

        // The trimmed id is used for every read and mark, so both queues are filtered and updated
        // for the same license string.
        var normalizedLicenseId = licenseId.Trim();
        var pending = await _store.GetPendingSyncForLicenseAsync(
            normalizedLicenseId,
            batchSize,
            cancellationToken);
        var attempted = 0;
        var acknowledged = 0;
        var synced = 0;
        var quarantined = 0;
        var superseded = 0;
        var rejected = new List<ModuleKnowledgeCaptureRejection>();

        if (pending.Count > 0)
        {
            // One upload item per pending row, sent together in a single request.
            var captures = pending.Select(ModuleKnowledgeCaptureUpload.FromOutbox).ToArray();
            // Server answers refer to items by SyncEventId string, compared ignoring case. The !
            // means a module row without a SyncEventId throws here, and two rows with the same id
            // make ToDictionary throw.
            var recordsByEventId = pending.ToDictionary(
                static record => record.SyncEventId!.Value.ToString(),
                StringComparer.OrdinalIgnoreCase);
            var result = await _client.UploadModuleKnowledgeCapturesAsync(
                licenseToken,
                captures,
                cancellationToken);
            // Attempted counts items sent, whether or not the server answered for each one.
            attempted += captures.Length;
            acknowledged += result.AcknowledgedIds.Count;
            rejected.AddRange(result.Rejected);

            foreach (var acknowledgedId in result.AcknowledgedIds)
            {
                // An acknowledged id that was not in this batch throws KeyNotFoundException and
                // ends the pass.
                var record = recordsByEventId[acknowledgedId];
                // The mark is keyed by row id, event id and license. A false result means the
                // store did not apply it, and the row is counted as superseded instead of synced.
                if (await _store.MarkSyncedForLicenseAsync(
                        record.Id,
                        record.SyncEventId!.Value,
                        normalizedLicenseId,
                        cancellationToken))
                {
                    synced++;
                }
                else
                {
                    superseded++;
                }
            }

            // Rejections are persisted as quarantined with the server's reason. A false result is
            // again counted as superseded.
            foreach (var rejectedCapture in result.Rejected)
            {
                var record = recordsByEventId[rejectedCapture.Id];
                if (await _store.MarkRejectedForLicenseAsync(
                        record.Id,
                        record.SyncEventId!.Value,
                        normalizedLicenseId,
                        rejectedCapture.Reason,
                        cancellationToken))
                {
                    quarantined++;
                }
                else
                {
                    superseded++;
                }
            }
        }

        // The live-data read happens even when the module batch was empty or fully processed.
        // Module marks above are already stored before this point.
        var pendingLiveData = _liveDataOutbox is null
            ? Array.Empty<VehicleLiveDataCaptureOutboxRecord>()
            : await _liveDataOutbox.GetPendingAsync(
                normalizedLicenseId,
                Math.Min(batchSize, MaximumLiveDataRowsPerDrain),
                cancellationToken);
        if (pendingLiveData.Count > 0)
        {
            // Checked once before any live-data request is sent. The last argument is 3 when at
            // least one capture carries a DiagnosticContext, and 2 otherwise. An exception here
            // ends the pass after module rows were already marked, but before any live-data
            // upload.
            await _client.EnsureModuleLiveDataUploadSupportedAsync(
                licenseToken,
                cancellationToken,
                pendingLiveData.Any(
                    static record => record.LiveDataCaptures.Any(
                        static capture => capture.DiagnosticContext is not null))
                    ? 3
                    : 2);
        }

        // Each batch is a separate request. If a later request fails, marks from earlier batches
        // remain stored.
        foreach (var liveBatch in CreateLiveDataBatches(pendingLiveData))
        {
            var captures = liveBatch.Select(ModuleKnowledgeCaptureUpload.FromOutbox).ToArray();
            var recordsByEventId = liveBatch.ToDictionary(
                static record => record.SyncEventId.ToString(),
                StringComparer.OrdinalIgnoreCase);
            var result = await _client.UploadModuleKnowledgeCapturesAsync(
                licenseToken,
                captures,
                cancellationToken);
            attempted += captures.Length;
            acknowledged += result.AcknowledgedIds.Count;
            rejected.AddRange(result.Rejected);

            foreach (var acknowledgedId in result.AcknowledgedIds)
            {
                var record = recordsByEventId[acknowledgedId];
                // _liveDataOutbox is non-null here, since batches come only from rows read from
                // it.
                if (await _liveDataOutbox!.MarkSyncedAsync(
                        record.SyncEventId,
                        normalizedLicenseId,
                        cancellationToken))
                {
                    synced++;
                }
                else
                {
                    superseded++;
                }
            }

            foreach (var rejectedCapture in result.Rejected)
            {
                var record = recordsByEventId[rejectedCapture.Id];
                if (await _liveDataOutbox!.MarkRejectedAsync(
                        record.SyncEventId,
                        normalizedLicenseId,
                        rejectedCapture.Reason,
                        cancellationToken))
                {
                    quarantined++;
                }
                else
                {
                    superseded++;
                }
            }
        }

        // PendingFound sums the rows read from both queues in this pass, which is what stops
        // SyncAllPendingAsync when it reaches zero.
        return new ModuleKnowledgeSyncResult(
            pending.Count + pendingLiveData.Count,
            attempted,
            acknowledged,
            synced,
            quarantined,
            superseded,
            rejected);
    }

    /// <summary>
    /// Greedily packs records in input order into consecutive batches, estimating each request's
    /// size from the serialized upload items.
    /// </summary>
    private static IEnumerable<IReadOnlyList<VehicleLiveDataCaptureOutboxRecord>> CreateLiveDataBatches(
        IReadOnlyList<VehicleLiveDataCaptureOutboxRecord> records)
    {
        var current = new List<VehicleLiveDataCaptureOutboxRecord>();
        // Each batch starts with a 32-byte allowance outside the records themselves.
        var currentBytes = 32;
        foreach (var record in records)
        {
            var upload = ModuleKnowledgeCaptureUpload.FromOutbox(record);
            // Each record adds its serialized UTF-8 length plus 2 bytes.
            var recordBytes = JsonSerializer.SerializeToUtf8Bytes(
                upload,
                JsonDefaults.Options).Length + 2;
            // Example with three records of 3,000,000 bytes each. After the first, the total is
            // 3,000,034, and after the second it is 6,000,036. Adding the third would give
            // 9,000,038, which is over 8,000,000, so the first two are yielded and the third
            // starts a new batch. The Count check means a single oversized record still goes out
            // alone.
            if (current.Count > 0 && currentBytes + recordBytes > MaximumSerializedRequestBytes)
            {
                yield return current;
                // A new list is needed because the yielded list is handed to the caller rather
                // than cleared.
                current = [];
                currentBytes = 32;
            }

            current.Add(record);
            currentBytes += recordBytes;
        }

        // An empty input yields no batches, so no live-data request is made.
        if (current.Count > 0)
        {
            yield return current;
        }
    }
}

/// <summary>
/// One uninterpreted row-indexed actual live-data value. The service transport
/// adds schema/ECU context from the enclosing capture without adding live-value
/// calibration semantics.
/// </summary>
public sealed record ModuleLiveDataObservationUpload(
    Guid ObservationId,
    string ControllerId,
    string Parameter,
    string? Value,
    string? Unit,
    string Status,
    DateTimeOffset ObservedAt,
    int RowIndex,
    int ValueColumnIndex,
    string ValueColumnLabel);
