/*
 * Immutable records hold one scan run's vehicle, modules, trouble codes and report files, plus
 * lists for comparing scans; they only carry data.
 */
namespace ZalmeLia.Core;

public sealed record DtcCode(string Code, string Module, string Description, string Status);

public sealed record ScanData(
    Guid RunId,
    VehicleSnapshot Vehicle,
    IReadOnlyList<ModuleScan> Modules,
    IReadOnlyList<DtcCode> Dtcs,
    IReadOnlyList<string> CalibrationOrUpdateIndicators,
    IReadOnlyList<string> ReportFiles)
{
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it when a creator leaves it out of the
    /// initializer.
    /// </summary>
    public IReadOnlyList<HealthCheckDisplayField> HealthCheckFields { get; init; } = Array.Empty<HealthCheckDisplayField>();
}

public sealed record ScanComparison(
    IReadOnlyList<DtcCode> ClearedDtcs,
    IReadOnlyList<DtcCode> RemainingDtcs,
    IReadOnlyList<DtcCode> NewDtcs,
    IReadOnlyList<ModuleScan> MissingModules,
    IReadOnlyList<ModuleScan> NewModules,
    IReadOnlyList<string> Notes)
{
}
