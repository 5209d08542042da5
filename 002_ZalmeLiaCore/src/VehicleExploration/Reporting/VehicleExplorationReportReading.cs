namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// A literal freeze-frame leaf from the observed <c>FreezeframeData</c> table.
/// </summary>
public sealed record VehicleExplorationReportFreezeFrame
{
    /// <summary>The DTC code observed by ZalmeLia, never inferred from its numeric value.</summary>
    public string? DtcCode { get; init; }

    /// <summary>The neutral capture state compiled from that DTC's paired child record.</summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>The observed capture time, if known.</summary>
    public DateTimeOffset? CapturedAt { get; init; }

    /// <summary>The availability or failure message emitted by ZalmeLia.</summary>
    public string? Detail { get; init; }

    /// <summary>The child rows linked from <c>FreezeframeParameters</c> to this DTC.</summary>
    public IReadOnlyList<VehicleExplorationReportFreezeFrameParameter> Parameters { get; init; } =
        Array.Empty<VehicleExplorationReportFreezeFrameParameter>();
}

/// <summary>
/// A raw parameter from a DTC's own freeze-frame record.
/// </summary>
public sealed record VehicleExplorationReportFreezeFrameParameter
{
    /// <summary>The parameter name ZalmeLia emitted for the DTC.</summary>
    public string? Name { get; init; }

    /// <summary>The unit ZalmeLia emitted, never supplied by an adapter dictionary.</summary>
    public string? Unit { get; init; }

    /// <summary>The raw snapshot index, which is distinct from a parameter's occurrence count.</summary>
    public string? Sample { get; init; }

    /// <summary>The raw payload value.</summary>
    public string? Value { get; init; }
}
