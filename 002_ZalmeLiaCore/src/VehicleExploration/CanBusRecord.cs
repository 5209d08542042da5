/*
 * Immutable snapshot of one bus at a capture time, holding its controllers' status entries and any
 * leftover source fields.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record CanBusRecord
{
    public string BusId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public DateTimeOffset CapturedAt { get; init; }
    public string? JunctionOrSegment { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by its elements.
    /// </summary>
    public IReadOnlyList<CanControllerStatusRecord> Controllers { get; init; } = Array.Empty<CanControllerStatusRecord>();
    public IReadOnlyDictionary<string, string> RawFields { get; init; } = new Dictionary<string, string>();
}
