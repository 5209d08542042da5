using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

using ZalmeLia.Core.Application;

namespace ZalmeLia.Core;

/// <summary>
/// When OutputDirectory is null, the exporter chooses where the bundle is written.
/// </summary>
public sealed record SafeSupportBundleRequest(
    string RunDirectory,
    Guid? RunId,
    string WorkflowKind,
    string RunStatus,
    string RunState,
    string RunSummary,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? VehicleIdentifier,
    string? AppVersion,
    string? OutputDirectory = null)
{
    public static SafeSupportBundleRequest FromRun(
        WorkflowRun run,
        string? appVersion = null,
        string? outputDirectory = null)
    {
        // FromRun dereferences run for every field, so a null run fails here with a clear argument
        // name instead of a NullReferenceException partway through.
        ArgumentNullException.ThrowIfNull(run);
        return new(
            run.RunDirectory,
            run.Id,
            run.Kind.ToString(),
            run.Status.ToString(),
            run.CurrentState.ToString(),
            run.Summary,
            run.StartedAt,
            run.CompletedAt,
            run.Vehicle.Vin,
            appVersion,
            outputDirectory);
    }

    /// <summary>
    /// A bare folder has no run record, so the run id, times and vehicle identifier stay null, the
    /// summary is empty and kind, status and state read "unknown".
    /// </summary>
    public static SafeSupportBundleRequest ForDirectory(
        string runDirectory,
        string? appVersion = null,
        string? outputDirectory = null) =>
        new(runDirectory, null, "unknown", "unknown", "unknown", string.Empty, null, null, null, appVersion, outputDirectory);
}

public sealed record SafeSupportBundleResult(
    string BundlePath,
    string CorrelationId,
    string CaseSummary,
    int DiagnosticFileCount,
    long SanitizedBytes,
    IReadOnlyList<string> Warnings);

public sealed record SafeSupportBundleManifest(
    string Schema,
    string CorrelationId,
    DateTimeOffset CreatedAtUtc,
    SafeSupportBundleProduct Product,
    SafeSupportBundleRun Run,
    SafeSupportBundlePrivacy Privacy,
    SafeSupportBundleBounds Bounds,
    IReadOnlyList<SafeSupportBundleFile> Files,
    IReadOnlyList<string> Warnings);
