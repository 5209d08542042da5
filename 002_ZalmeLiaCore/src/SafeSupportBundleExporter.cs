/*
 * Packages a run folder's diagnostic text files into a ZIP support bundle. A request, built from a
 * WorkflowRun or from a bare folder path, goes to ExportAsync. ExportAsync walks the folder in
 * ordinal path order and keeps files that have a diagnostic extension and no dom-snapshot path
 * segment. It passes each kept file through SensitiveTextRedactor.Redact under file-count and byte
 * limits. Kept contents stay in memory, paired by index with their manifest entries, until the
 * archive is written under a .tmp name, checked against the archive size limit and then moved to
 * its final name.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using ZalmeLia.Core.Application;

namespace ZalmeLia.Core;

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
    /// <summary>
    /// Enum values become their ToString names. Vehicle.Vin becomes VehicleIdentifier, which the
    /// exporter writes only as a SHA-256 hash.
    /// </summary>
    public static SafeSupportBundleRequest FromRun(
        WorkflowRun run,
        string? appVersion = null,
        string? outputDirectory = null)
    {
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
    /// Used when no run object exists. With empty kind, status and state strings replaced by
    /// "unknown" and an empty summary, the case summary traces to "unknown run (folder only) ended
    /// unknown in state unknown.".
    /// </summary>
    public static SafeSupportBundleRequest ForDirectory(
        string runDirectory,
        string? appVersion = null,
        string? outputDirectory = null) =>
        new(runDirectory, null, "unknown", "unknown", "unknown", string.Empty, null, null, null, appVersion, outputDirectory);
}

/// <summary>
/// CaseSummary is already redacted. Warnings is the same list the manifest carries.
/// </summary>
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

/// <summary>
/// Writes a run folder's diagnostic text files (JSON, JSON lines, logs, text), each redacted, into
/// a local ZIP with a manifest. Screenshots, reports, downloads, DOM snapshots and raw files stay
/// out; the vehicle identifier travels only as a hash.
/// </summary>
public static class SafeSupportBundleExporter
{
    public const string Schema = "zalmelia.safe-support-bundle/1";
    /// <summary>
    /// Caps every enumerated file examined, including ones later skipped for extension or path. It
    /// is reported in the manifest bounds next to the limits taken from SafeSupportBundleLimits.
    /// </summary>
    internal const int MaxCandidateFilesInspected = 1024;
    /// <summary>
    /// Matched case-insensitively, so "trace.LOG" qualifies.
    /// </summary>
    private static readonly string[] DiagnosticExtensions = [".json", ".jsonl", ".log", ".txt"];

    public static async Task<SafeSupportBundleResult> ExportAsync(
        SafeSupportBundleRequest request,
        string outputDirectory,
        CancellationToken cancellationToken = default)
    {
        var limits = SafeSupportBundleLimits.Default;
        if (!Directory.Exists(request.RunDirectory))
        {
            throw new DirectoryNotFoundException("The run folder of this support bundle no longer exists.");
        }

        // Builds "ZL-" plus a UTC yyyyMMdd-HHmmss stamp plus eight uppercase hex digits from four
        // random bytes. The same id names the ZIP, so two exports in the same second differ only
        // in the random part.
        var correlationId = $"ZL-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";
        var warnings = new List<string>();
        var files = new List<SafeSupportBundleFile>();
        // Index i here holds the sanitized bytes for files[i]; the write loop relies on this
        // pairing.
        var contents = new List<byte[]>();
        var inspected = 0;
        long sourceBytes = 0;
        long sanitizedBytes = 0;
        // Order sorts the whole listing before the first file is inspected. The same folder is
        // always walked in the same sequence, which decides which files survive the caps.
        // IgnoreInaccessible skips unreadable directories instead of throwing.
        var candidates = Directory.EnumerateFiles(request.RunDirectory, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Order(StringComparer.Ordinal);
        foreach (var path in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The counter also rises for files that will be skipped, so the loop stops at the cap
            // regardless of how many were kept.
            if (++inspected > MaxCandidateFilesInspected)
            {
                warnings.Add($"Only the first {MaxCandidateFilesInspected} files of the run folder were inspected.");
                break;
            }

            // Forward slashes keep entry paths and the dom-snapshot test the same on every
            // platform.
            var relative = Path.GetRelativePath(request.RunDirectory, path).Replace('\\', '/');
            if (!DiagnosticExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                || relative.Contains("dom-snapshot", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Checked only once a file qualifies, so exactly MaxDiagnosticFiles qualifying files
            // produce no warning; one more triggers it.
            if (files.Count >= limits.MaxDiagnosticFiles)
            {
                warnings.Add($"The bundle holds at most {limits.MaxDiagnosticFiles} diagnostic files; the rest were left out.");
                break;
            }

            var info = new FileInfo(path);
            // Uses the on-disk length before reading. Skipping with continue lets a smaller later
            // file still fit the totals. The warning redacts the path because file names may carry
            // sensitive text.
            if (info.Length > limits.MaxBytesPerSourceFile || sourceBytes + info.Length > limits.MaxTotalSourceBytes)
            {
                warnings.Add($"{SensitiveTextRedactor.Redact(relative)} was left out: it exceeds the bundle's size limits.");
                continue;
            }

            // Counted before the sanitized check, so a file dropped there still uses up source
            // budget.
            sourceBytes += info.Length;
            // Redaction can change the length, so the sanitized byte count may differ from the
            // source size.
            var sanitized = Encoding.UTF8.GetBytes(SensitiveTextRedactor.Redact(await File.ReadAllTextAsync(path, cancellationToken)));
            if (sanitizedBytes + sanitized.Length > limits.MaxTotalSanitizedBytes)
            {
                warnings.Add($"{SensitiveTextRedactor.Redact(relative)} was left out: the sanitized total would exceed its limit.");
                continue;
            }

            sanitizedBytes += sanitized.Length;
            contents.Add(sanitized);
            // The SHA-256 is taken over the sanitized bytes actually stored, letting each entry be
            // verified against the manifest.
            files.Add(new SafeSupportBundleFile(
                "diagnostics/" + SensitiveTextRedactor.Redact(relative),
                Path.GetExtension(path).TrimStart('.').ToLowerInvariant(),
                sanitized.Length,
                Convert.ToHexStringLower(SHA256.HashData(sanitized)),
                info.LastWriteTimeUtc));
        }

        // Trim drops the trailing space when RunSummary is empty. The whole sentence is redacted,
        // not just the summary.
        var caseSummary = SensitiveTextRedactor.Redact(
            $"{request.WorkflowKind} run {request.RunId?.ToString("D") ?? "(folder only)"} ended {request.RunStatus} in state {request.RunState}. {request.RunSummary}".Trim());
        // The vehicle identifier is trimmed and upper-cased before hashing, so " abc " and "ABC"
        // give the same hash; null or whitespace yields an empty string.
        var manifest = new SafeSupportBundleManifest(
            Schema,
            correlationId,
            DateTimeOffset.UtcNow,
            new SafeSupportBundleProduct(
                "ZalmeLia",
                request.AppVersion ?? "unknown",
                RuntimeInformation.FrameworkDescription,
                RuntimeInformation.OSDescription,
                RuntimeInformation.OSArchitecture.ToString(),
                RuntimeInformation.ProcessArchitecture.ToString()),
            new SafeSupportBundleRun(
                request.RunId?.ToString("D") ?? string.Empty,
                request.WorkflowKind,
                request.RunStatus,
                request.RunState,
                SensitiveTextRedactor.Redact(request.RunSummary),
                request.StartedAt?.ToUniversalTime(),
                request.CompletedAt?.ToUniversalTime(),
                string.IsNullOrWhiteSpace(request.VehicleIdentifier)
                    ? string.Empty
                    : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.VehicleIdentifier.Trim().ToUpperInvariant())))),
            new SafeSupportBundlePrivacy(
                ScreenshotsIncluded: false,
                ReportsIncluded: false,
                DownloadsIncluded: false,
                DomSnapshotsIncluded: false,
                RawFilesIncluded: false,
                IdentifierProtection: "sha256",
                ContentPolicy: "Diagnostic text files only; credential values, tokens, e-mail addresses and VINs are redacted."),
            new SafeSupportBundleBounds(
                limits.MaxDiagnosticFiles,
                MaxCandidateFilesInspected,
                limits.MaxBytesPerSourceFile,
                limits.MaxTotalSourceBytes,
                limits.MaxTotalSanitizedBytes,
                limits.MaxArchiveBytes,
                files.Count,
                sourceBytes,
                sanitizedBytes),
            files,
            warnings);

        Directory.CreateDirectory(outputDirectory);
        var bundlePath = Path.Combine(outputDirectory, correlationId + ".zip");
        // Writing under a .tmp name means the final .zip appears only after the size check passes.
        var temporaryPath = bundlePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // The manifest is the first entry and is serialized with relaxed escaping so redacted
            // text stays readable.
            await using (var manifestStream = archive.CreateEntry("manifest.json").Open())
            {
                await JsonSerializer.SerializeAsync(
                    manifestStream,
                    manifest,
                    new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping },
                    cancellationToken);
            }

            for (var i = 0; i < files.Count; i++)
            {
                await using var entryStream = archive.CreateEntry(files[i].EntryPath).Open();
                await entryStream.WriteAsync(contents[i], cancellationToken);
            }
        }

        // Measured after the using block has disposed the archive, so the central directory is
        // already in the file size.
        if (new FileInfo(temporaryPath).Length > limits.MaxArchiveBytes)
        {
            File.Delete(temporaryPath);
            throw new SafeSupportBundleLimitException($"The support bundle would exceed {limits.MaxArchiveBytes} bytes.");
        }

        // File.Move without overwrite throws if a bundle of that name exists; the random id part
        // makes that unlikely.
        File.Move(temporaryPath, bundlePath);
        return new SafeSupportBundleResult(bundlePath, correlationId, caseSummary, files.Count, sanitizedBytes, warnings);
    }
}
