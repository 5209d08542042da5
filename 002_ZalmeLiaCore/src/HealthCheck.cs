/*
 * Immutable records for a saved health check: a labelled page with its report document, module
 * scans and an optional string table, plus a timed module capture.
 */
using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.Core;

public sealed record SavedHealthCheckPage(
    string Label,
    VehicleExplorationReportDocument Document,
    IReadOnlyList<ModuleScan> Modules,
    SavedHealthCheckTable? OriginalTable = null)
{
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when no fields are set.
    /// </summary>
    public IReadOnlyList<HealthCheckDisplayField> Fields { get; init; } = Array.Empty<HealthCheckDisplayField>();
}

public sealed record SavedHealthCheckTable(
    string Title,
    string Hint,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record SavedModuleCapture(
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    VehicleExplorationReportController Controller,
    IReadOnlyList<VehicleExplorationReportCompleteness> Completeness);
