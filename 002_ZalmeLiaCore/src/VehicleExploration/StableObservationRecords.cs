/*
 * Immutable records hold observations read from vehicle controllers: trouble codes, monitor states
 * and freeze frames with their parameters. A freeze frame can point to its trouble code by id or
 * by code, and holds parameters that each hold samples. Each record keeps unparsed source values
 * in RawFields next to its typed properties.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record DiagnosticTroubleCodeRecord
{
    public Guid DtcRecordId { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Starts as a fresh instance rather than null.
    /// </summary>
    public DiagnosticTroubleCodeStatus Status { get; init; } = new();
    public bool OrdinaryFreezeFrameAvailable { get; init; }
    public DateTimeOffset ObservedAt { get; init; }
    public string? SourceTableId { get; init; }
    public IReadOnlyDictionary<string, string?> RawFields { get; init; } = new Dictionary<string, string?>();
}

public sealed record MonitorRecord
{
    public Guid MonitorRecordId { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? CumulativeStatus { get; init; }
    public string? CurrentStatus { get; init; }
    /// <summary>
    /// Nullable, so an unknown completion state stays distinct from false.
    /// </summary>
    public bool? IsComplete { get; init; }
    public DateTimeOffset ObservedAt { get; init; }
    public IReadOnlyDictionary<string, string?> RawFields { get; init; } = new Dictionary<string, string?>();
}

public sealed record FreezeFrameRecord
{
    public Guid FreezeFrameId { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    /// <summary>
    /// Both links are nullable, so a freeze frame can exist without a matching trouble code record.
    /// </summary>
    public Guid? DtcRecordId { get; init; }
    public string? DtcCode { get; init; }
    public DateTimeOffset CaptureStartedAt { get; init; }
    public DateTimeOffset CaptureCompletedAt { get; init; }
    /// <summary>
    /// Empty defaults let callers enumerate without null checks.
    /// </summary>
    public IReadOnlyList<FreezeFrameParameterRecord> Parameters { get; init; } = Array.Empty<FreezeFrameParameterRecord>();
    public IReadOnlyDictionary<string, string?> RawFields { get; init; } = new Dictionary<string, string?>();
}

public sealed record FreezeFrameParameterRecord
{
    public string Name { get; init; } = string.Empty;
    public string? Unit { get; init; }
    public string? Status { get; init; }
    public IReadOnlyList<FreezeFrameSampleRecord> Samples { get; init; } = Array.Empty<FreezeFrameSampleRecord>();
    public IReadOnlyDictionary<string, string?> RawFields { get; init; } = new Dictionary<string, string?>();
}
