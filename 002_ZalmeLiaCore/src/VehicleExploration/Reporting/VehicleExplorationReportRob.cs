namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// A raw report record from a manufacturer-specific GTS <c>ROB...Data</c> table.
/// The adapter owns all manufacturer field naming and interpretation.
/// </summary>
public sealed record VehicleExplorationReportRob
{
    /// <summary>The normalized observed table label, for example <c>ROB31 Data</c>.</summary>
    public string? Label { get; init; }

    /// <summary>The capture state for that exact report family.</summary>
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;

    /// <summary>A displayed count, if the ZalmeLia context reports one.</summary>
    public int? DisplayedCount { get; init; }

    /// <summary>The manual, request, network, or record failure message from ZalmeLia.</summary>
    public string? Detail { get; init; }

    /// <summary>The observed fields, exposed without adapter-owned field names.</summary>
    public IReadOnlyDictionary<string, string> RawFields { get; init; } =
        new Dictionary<string, string>();
}
