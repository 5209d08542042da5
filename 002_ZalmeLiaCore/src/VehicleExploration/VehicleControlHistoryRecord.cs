/*
 * Immutable entry in a control history: one event for a controller, with optional driver input,
 * value and unit, time, status, warning and artifact receipt link.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record VehicleControlHistoryRecord
{
    public Guid HistoryRecordId { get; init; }
    public string? Section { get; init; }
    public string? ControllerId { get; init; }
    public string? ControllerName { get; init; }
    public string Event { get; init; } = string.Empty;
    public string? DriverInput { get; init; }
    public string? Value { get; init; }
    public string? Unit { get; init; }
    public DateTimeOffset? OccurredAt { get; init; }
    public string? Status { get; init; }
    public string? Warning { get; init; }
    public Guid? ArtifactReceiptId { get; init; }
    /// <summary>
    /// Unless set, each instance gets its own empty dictionary, so this is not null.
    /// </summary>
    public IReadOnlyDictionary<string, string> RawFields { get; init; } = new Dictionary<string, string>();
}
