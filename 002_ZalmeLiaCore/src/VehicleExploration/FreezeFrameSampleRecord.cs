using System;
using System.Runtime.CompilerServices;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// One sample within the optional, sequential Ford/Mazda live-data baseline. This carrier defines
/// only relative sample identity and compatibility values; a caller must separately attach live
/// context and independently verify any actionable identifiers or parameter-to-sample mapping.
/// </summary>
public sealed record FreezeFrameSampleRecord
{
    /// <summary>
    /// Column header as displayed; compare RelativeSampleIndex, not this label, for ordering.
    /// </summary>
    public string ColumnLabel { get; init; } = string.Empty;

    /// <summary>
    /// Relative sample-column position within the selected capture. This is not an absolute ECU
    /// timestamp or a Ford/Mazda parameter-name mapping.
    /// </summary>
    public int? RelativeSampleIndex { get; init; }

    public string? Value { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Null when no observation time was recorded; a present value is a capture time, not an ECU
    /// time.
    /// </summary>
    public DateTimeOffset? ObservedAt { get; init; }
}
