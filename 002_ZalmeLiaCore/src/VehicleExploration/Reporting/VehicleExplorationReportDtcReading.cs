namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Raw live data for a GTS <c>Adx_LiveData</c> context.
/// </summary>
public sealed record VehicleExplorationReportLiveDataCapture
{
    /// <summary>The neutral capture state: captured, supported but not capturable, or unavailable.</summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>The instant at which capture began, if known.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>The instant at which capture completed, if known.</summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>The raw ZalmeLia message or diagnostic.</summary>
    public string? Detail { get; init; }

    /// <summary>The exported observations, without interpretation, rounding, or guessed parameter identity.</summary>
    public IReadOnlyList<VehicleExplorationReportLiveDataObservation> Observations { get; init; } =
        Array.Empty<VehicleExplorationReportLiveDataObservation>();
}

/// <summary>
/// One raw, structured data row from a GTS <c>Adx_LiveData</c> context.
/// The export exposes item, value string, and unit text and preserves
/// no interpreted value type, state, or rounding value.
/// </summary>
public sealed record VehicleExplorationReportLiveDataObservation
{
    /// <summary>The row number in the ZalmeLia exported data table.</summary>
    public int Sequence { get; init; }

    /// <summary>The raw parameter name, which is not claimed to be a stable scientific identifier.</summary>
    public string? Parameter { get; init; }

    /// <summary>The raw value string from the structured source.</summary>
    public string? Value { get; init; }

    /// <summary>Unit text from that same observation; absence is not inferred by the adapter.</summary>
    public string? Unit { get; init; }

    /// <summary>Optional status or flag text exactly as ZalmeLia emitted it.</summary>
    public string? StatusOrFlag { get; init; }

    /// <summary>The observation timestamp, if known.</summary>
    public DateTimeOffset? ObservedAt { get; init; }
}
