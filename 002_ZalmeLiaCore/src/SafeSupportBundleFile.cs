/*
 * Describes one bundle entry: its path, source kind, size, SHA-256 and optional write time.
 */
namespace ZalmeLia.Core;

public sealed record SafeSupportBundleFile(
    string EntryPath,
    string SourceKind,
    long SizeBytes,
    string Sha256,
    DateTimeOffset? SourceLastWriteTimeUtc);
