/*
 * Declares four immutable positional records grouping product, run, privacy and size-bound
 * details; they hold no logic, and each gets value equality and init-only properties from its
 * parameters.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed record SafeSupportBundleProduct(
    string Name,
    string AppVersion,
    string Runtime,
    string OperatingSystem,
    string OsArchitecture,
    string ProcessArchitecture);

/// <summary>
/// Both timestamps are nullable, so a run can be recorded without a start or completion time.
/// </summary>
public sealed record SafeSupportBundleRun(
    string RunId,
    string WorkflowKind,
    string Status,
    string State,
    string Summary,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    string VehicleIdentifierHash);

public sealed record SafeSupportBundlePrivacy(
    bool ScreenshotsIncluded,
    bool ReportsIncluded,
    bool DownloadsIncluded,
    bool DomSnapshotsIncluded,
    bool RawFilesIncluded,
    string IdentifierProtection,
    string ContentPolicy);

/// <summary>
/// Totals and the archive size use long so they can exceed int.MaxValue, while per-file and count
/// fields stay int.
/// </summary>
public sealed record SafeSupportBundleBounds(
    int MaxDiagnosticFiles,
    int MaxCandidateFilesInspected,
    int MaxBytesPerSourceFile,
    long MaxTotalSourceBytes,
    long MaxTotalSanitizedBytes,
    long MaxArchiveBytes,
    int DiagnosticFilesIncluded,
    long SourceBytesRead,
    long SanitizedBytesWritten);
