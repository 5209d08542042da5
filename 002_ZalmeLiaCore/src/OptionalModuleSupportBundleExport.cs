/*
 * Size caps for building a support bundle, with a default set and an exception type for limit
 * failures.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalmeLia.Core;

internal sealed record SafeSupportBundleLimits(
    int MaxDiagnosticFiles,
    int MaxBytesPerSourceFile,
    long MaxTotalSourceBytes,
    long MaxTotalSanitizedBytes,
    long MaxArchiveBytes)
{
    /// <summary>
    /// The defaults allow 128 files, 2 MiB per source file, 16 MiB each of source and sanitized
    /// data, and a 20 MiB archive.
    /// </summary>
    internal static SafeSupportBundleLimits Default { get; } = new(
        MaxDiagnosticFiles: 128,
        MaxBytesPerSourceFile: 2 * 1024 * 1024,
        MaxTotalSourceBytes: 16L * 1024 * 1024,
        MaxTotalSanitizedBytes: 16L * 1024 * 1024,
        MaxArchiveBytes: 20L * 1024 * 1024);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// </summary>
public sealed class SafeSupportBundleLimitException : InvalidOperationException
{
    public SafeSupportBundleLimitException(string message)
        : base(message)
    {
    }

    public SafeSupportBundleLimitException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
