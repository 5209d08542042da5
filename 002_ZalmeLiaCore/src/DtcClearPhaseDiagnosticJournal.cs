/*
 * Appends one JSON line per phase observation to a per-run file. The journal is bound to a run id
 * when it is built, and Append refuses entries whose run id, receipt run id or schema differ
 * before it writes and flushes.
 */
#nullable enable
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

internal sealed record DtcClearPhaseDiagnosticEntry(
    string Schema,
    Guid RunId,
    DateTimeOffset AtUtc,
    TimeSpan Elapsed,
    string Stage,
    DtcClearPhaseReceipt Receipt,
    DtcClearPhaseEvaluation? Evaluation,
    DtcClearWaitEvaluation? Wait,
    GtsObservationResponse Authority,
    DtcClearDestinationObservation Destination,
    GtsObservationResponse ScanTransition,
    string? ProbeDisposition = null);

/// <summary>Append-only forensic evidence. This sidecar never becomes validation authority.</summary>
internal sealed class DtcClearPhaseDiagnosticJournal
{
    /// <summary>
    /// Web defaults write camelCase property names without indentation, so each entry serializes to
    /// a single line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Guid _runId;
    internal const string Schema = "autoemate.dtc-clear-phase-observation.v1";

    public DtcClearPhaseDiagnosticJournal(Guid runId, string runDirectory)
    { _runId = runId; Path = System.IO.Path.Combine(runDirectory, "dtc-clear-phase-observations.jsonl"); }

    internal string Path { get; }
    internal void Append(DtcClearPhaseDiagnosticEntry entry)
    {
        // An empty run id fails this check even when the entry matches, so a journal built with
        // Guid.Empty can never write.
        if (_runId == Guid.Empty || entry.RunId != _runId || entry.Receipt.RunId != _runId || entry.Schema != Schema)
            throw new InvalidDataException("DTC phase diagnostic evidence must belong to the same run and schema.");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Append mode creates the file if needed and writes at its end, while FileShare.Read lets
        // readers open it during the write.
        using var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry, Json) + Environment.NewLine));
        // flushToDisk pushes the line through operating system buffers before Append returns.
        stream.Flush(flushToDisk: true);
    }
}

/// <summary>Destination A runtime identity, independent of dtc/current_status substring matching.</summary>
internal sealed record DtcClearDestinationObservation(
    GtsObservationResponse Response,
    string VehicleVin,
    bool HeaderVerified);
