/*
 * Immutable record for one observed parameter value, carrying its controller, observation time,
 * row and value-column position, and raw string fields.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record LiveDataObservation
{
    public Guid ObservationId { get; init; }

    public string ControllerId { get; init; } = string.Empty;

    public string Parameter { get; init; } = string.Empty;

    public string? Value { get; init; }

    public string? Unit { get; init; }

    public string? Status { get; init; }

    public DateTimeOffset ObservedAt { get; init; }

    public int RowIndex { get; init; }

    public int ValueColumnIndex { get; init; }

    public string? ValueColumnLabel { get; init; }

    /// <summary>
    /// Initialized to an empty map, so an initializer that omits it yields no null here.
    /// </summary>
    public IReadOnlyDictionary<string, string> RawFields { get; init; } =
        new Dictionary<string, string>();
}
