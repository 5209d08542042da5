/*
 * Immutable records describe one vehicle exploration run: its schema tag and version, identity,
 * status and timing, where the evidence came from, and lists of collected evidence such as
 * controllers, trouble codes, live data and safety evidence. Unset lists default to empty arrays
 * and most nested records to fresh instances, so a partly built run holds no null lists.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record ExplorationRun
{
    /// <summary>
    /// Schema and SchemaVersion default to fixed values, so a run carries its format tag unless an
    /// initializer overrides it.
    /// </summary>
    public string Schema { get; init; } = "autoemate.vehicle-exploration";
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// RunId has no default; an unset run id is Guid.Empty.
    /// </summary>
    public Guid RunId { get; init; }
    public ExplorationRunStatus Status { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// CompletedAt stays null unless set, which lets an unfinished run be told apart.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; init; }
    public ExplorationProvenance Provenance { get; init; } = new();
    /// <summary>The capability release the run was made under and its matrix digest; null when unnamed.</summary>
    public string? CapabilityVersion { get; init; }
    public string? MatrixSourceDigest { get; init; }
    public ExplorationVehicle Vehicle { get; init; } = new();
    public ExplorationSession Session { get; init; } = new();
    /// <summary>
    /// HealthCheck is the one nested record left null by default; the others start as new
    /// instances.
    /// </summary>
    public HealthCheckRecord? HealthCheck { get; init; }
    public IReadOnlyList<ControllerRecord> Controllers { get; init; } = Array.Empty<ControllerRecord>();
    public IReadOnlyList<DiagnosticTroubleCodeRecord> DiagnosticTroubleCodes { get; init; } = Array.Empty<DiagnosticTroubleCodeRecord>();
    public IReadOnlyList<MonitorRecord> Monitors { get; init; } = Array.Empty<MonitorRecord>();
    public IReadOnlyList<FreezeFrameRecord> FreezeFrames { get; init; } = Array.Empty<FreezeFrameRecord>();
    public IReadOnlyList<LiveDataCapture> LiveDataCaptures { get; init; } = Array.Empty<LiveDataCapture>();
    public IReadOnlyList<RobRecord> RobRecords { get; init; } = Array.Empty<RobRecord>();
    public IReadOnlyList<CanBusRecord> CanBuses { get; init; } = Array.Empty<CanBusRecord>();
    public IReadOnlyList<VehicleControlHistoryRecord> VehicleControlHistory { get; init; } = Array.Empty<VehicleControlHistoryRecord>();
    public IReadOnlyList<StoredDataRecord> StoredData { get; init; } = Array.Empty<StoredDataRecord>();
    public IReadOnlyList<ArtifactReceipt> ArtifactReceipts { get; init; } = Array.Empty<ArtifactReceipt>();
    public IReadOnlyList<CompletenessEntry> Completeness { get; init; } = Array.Empty<CompletenessEntry>();
    public IReadOnlyList<SafetyActionEvidence> SafetyEvidence { get; init; } = Array.Empty<SafetyActionEvidence>();
    public ExplorationRedactionMetadata Redaction { get; init; } = new();
    public ExplorationReportPaths ReportPaths { get; init; } = new();
}

public sealed record ExplorationProvenance
{
    public ExplorationSource Source { get; init; }
    /// <summary>
    /// AdapterName defaults to an empty string, while the version and path fields below default to
    /// null.
    /// </summary>
    public string AdapterName { get; init; } = string.Empty;
    public string? AdapterVersion { get; init; }
    public string? AutoemateVersion { get; init; }
    public string? GtsVersion { get; init; }
    public string? EvidenceRootPath { get; init; }
    /// <summary>
    /// Provenance counts as local-only unless IsLocalOnly is set to false.
    /// </summary>
    public bool IsLocalOnly { get; init; } = true;
    public IReadOnlyList<string> SourceRunIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The initializer runs per construction, so each instance gets its own empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> SourceFields { get; init; } = new Dictionary<string, string>();
}
