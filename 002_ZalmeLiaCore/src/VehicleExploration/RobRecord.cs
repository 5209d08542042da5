using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Request-only Ford/Mazda Rapid Response Remedy identity. Ford guidance names TIS RRR Request
/// Test; this does not claim GDS/Ford Diagnostics parity. The Rapid Response Remedy Status
/// carrier is intentionally deferred until a verified non-UI source exists.
/// </summary>
public sealed record RobRecord
{
    public Guid RobRecordId { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    /// <summary>
    /// Both link fields are nullable, so an entry may exist without any resolved fault code.
    /// </summary>
    public Guid? DtcRecordId { get; init; }
    public string? DtcCode { get; init; }
    public string SourceLabel { get; init; } = "RoB";
    public string? Code { get; init; }
    public string? Description { get; init; }
    public string? Status { get; init; }
    public DateTimeOffset? OccurredAt { get; init; }
    /// <summary>
    /// Defaults to true; fields here may change shape until a verified source confirms the layout.
    /// </summary>
    public bool IsProvisionalSchema { get; init; } = true;
    public IReadOnlyDictionary<string, string> RawFields { get; init; } =
        new Dictionary<string, string>();
}
