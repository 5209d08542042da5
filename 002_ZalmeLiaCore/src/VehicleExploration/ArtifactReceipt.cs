/*
 * An immutable record that describes one file produced during vehicle exploration: its kind, which
 * producer made it, its local path and creation time, plus an optional size, hash, ControllerId
 * and DtcRecordId.
 */
namespace ZalmeLia.Core.VehicleExploration;

public enum ExplorationArtifactKind
{
    Screenshot,
    RawTelemetry,
    Report,
    Model,
    ConfidenceMap,
    CoveragePlan,
    Metadata,
    Unknown,
    ExplorationJson,
    ScreenshotPng,
    ScreenshotGif,
    DtcEvidence,
    OrdinaryFreezeFrameEvidence,
    LiveDataDefaultSnapshot,
    CanBusEvidence
}

public enum ExplorationArtifactProducer
{
    Unspecified,
    VehicleExplorer,
    EcoTextAgent,
    Adapter,
    PlatformReference,
    Tool,
    Autoemate
}

public sealed record ArtifactReceipt
{
    public Guid ArtifactReceiptId { get; init; }
    /// <summary>
    /// Kind and Producer have no explicit numbers, so an unset Kind reads as Screenshot (0), not
    /// Unknown (7), and an unset Producer reads as Unspecified (0).
    /// </summary>
    public ExplorationArtifactKind Kind { get; init; }
    public ExplorationArtifactProducer Producer { get; init; }
    public string LocalPath { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public long? SizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public string? ControllerId { get; init; }
    public Guid? DtcRecordId { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary, but record equality compares this reference, so
    /// two receipts with equal entries in separate dictionaries are unequal.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}
