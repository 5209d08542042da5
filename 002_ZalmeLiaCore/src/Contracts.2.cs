/*
 * Defines shared name constants and immutable positional records that carry a diagnostic
 * workflow's data: the workstation environment, vehicle scans with their modules and trouble
 * codes, before/after comparisons, and the inputs and result of a code-clear audit. Apart from a
 * few computed properties on the environment snapshot, the types only hold data. A ScanData wraps
 * one VehicleSnapshot with optional comparisons, and DtcClearComparisonEvidence ties an
 * environment snapshot and a comparison to summary counts. Run states are plain strings, so
 * nothing here checks that WorkflowRun.State or WorkflowEvent.CurrentState matches an entry in
 * RunStateNames.Order.
 */
namespace ZalmeLia.Core;

public static class CoreIdentity
{
    /// <summary>
    /// These are const, so each assembly that uses them copies the values in when it compiles, and
    /// changing one needs those assemblies rebuilt.
    /// </summary>
    public const string CoreName = "ZalmeLia.Core";
    public const string WebName = "ZalmeLia.Web";
    public const string BrainstormDocumentName = "AUTOMATE_BRAINSTORM_PROMPT.md";

    public static Version CoreVersion { get; } = new(1, 0, 4, 0);
}

public static class RunStateNames
{
    /// <summary>
    /// Position in this list, counted from zero, gives each state's order, so Idle is 0 and
    /// HealthCheck is 3.
    /// </summary>
    public static IReadOnlyList<string> Order { get; } =
    [
        "Idle",
        "PreconditionCheck",
        "PreflightScan",
        "HealthCheck",
        "ModuleSnapshot",
        "PermissionDialogs",
        "OperatorPreflight",
        "SecurityAccess",
        "ClearDtcs",
        "PostScan",
        "ClearConfirmation",
        "Report",
        "Complete",
        "Failed",
        "Cancelled"
    ];
}

public sealed record StateObservation(
    string State,
    double Confidence,
    IReadOnlyList<string> Evidence,
    string? ExpectedNextAction,
    IReadOnlyList<string> MissingSignals);

public sealed record SelrozoEnvironmentSnapshot(
    DateTimeOffset CapturedAt,
    string MachineName,
    string UserName,
    IReadOnlyList<string> KnownSelrozoPaths,
    IReadOnlyList<SelrozoInstalledApplication> InstalledApplications,
    IReadOnlyList<SelrozoProcessObservation> RunningProcesses,
    IReadOnlyList<SelrozoServiceObservation> Services,
    IReadOnlyList<SelrozoJ2534DeviceObservation> J2534Devices,
    IReadOnlyList<SelrozoEnvironmentFinding> Findings)
{
    public bool HasGtsPlusInstall =>
        InstalledApplications.Any(service => service.IsGtsPlusLike);

    public bool IsGtsPlusRunning =>
        RunningProcesses.Any(process => process.IsGtsPlusLike);

    /// <summary>
    /// Only the first application flagged IsGtsPlusLike is consulted. The result is null when none
    /// is flagged, or when that first one has no InstallLocation even though a later flagged one
    /// has one.
    /// </summary>
    public string? GtsPlusInstallPath =>
        InstalledApplications.FirstOrDefault(service => service.IsGtsPlusLike)?.InstallLocation;

    /// <summary>
    /// True as soon as any device observation is present, whatever the entries contain.
    /// </summary>
    public bool HasJ2534Device =>
        J2534Devices.Count > 0;

    public bool HasRunningGtsServices =>
        Services.Count > 0;
}

public sealed record SelrozoInstalledApplication(
    string Name,
    string Category,
    string? Version,
    string? InstallLocation,
    bool IsGtsPlusLike);

public sealed record SelrozoProcessObservation(
    int ProcessId,
    string ProcessName,
    string? MainWindowTitle,
    bool IsGtsPlusLike);

public sealed record SelrozoServiceObservation(
    string Name,
    string DisplayName,
    string Status);

public sealed record SelrozoJ2534DeviceObservation(
    string Name,
    string Vendor,
    string RegistryPath);

public sealed record SelrozoEnvironmentFinding(
    string Category,
    string Severity,
    string Message);

public sealed record VehicleSnapshot(
    DateTimeOffset CapturedAt,
    string? Vin,
    double? Voltage,
    string ConnectionState,
    int? Year,
    string? Make,
    string? Model,
    IReadOnlyList<VehicleModuleResult> Modules,
    IReadOnlyList<DtcRecord> Dtcs,
    IReadOnlyList<VehicleValueObservation> CalibrationOrUpdateIndicators,
    IReadOnlyList<ReportFileReference> ReportFiles,
    IReadOnlyList<HealthCheckField> HealthCheckFields);

public sealed record VehicleModuleResult(
    string Module,
    string Name,
    string Status,
    IReadOnlyDictionary<string, string> Attributes);

public sealed record DtcRecord(
    string Code,
    string Module,
    string Description,
    IReadOnlyDictionary<string, string> Attributes);

public sealed record VehicleValueObservation(
    string Group,
    string Label,
    string Value);

public sealed record ReportFileReference(
    string Path,
    string Label);

public sealed record HealthCheckField(
    string Label,
    string? Value);

public static class ModuleSnapshotRealGtsPromotion
{
    /// <summary>
    /// Being const, this value is fixed into calling code when it compiles, while
    /// PassiveWorkflowEnabled is a property that is read at run time.
    /// </summary>
    public const bool Enabled = false;

    public static bool PassiveWorkflowEnabled => true;

    public const string GatedReason =
        "A connected Module Snapshot requires Health Check followed by one Module Snapshot step. Standalone module capture and RoB clear are not available. Simulation Mode can run the fixture workflow.";
}

public sealed record WorkflowRun(
    string Id,
    string State,
    bool IsMockRun,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string SessionDirectory);

public sealed record WorkflowEvent(
    string RunId,
    DateTimeOffset Timestamp,
    string Kind,
    string? CurrentState,
    StateObservation? Observation,
    object? Data);

public sealed record TeachingSession(
    string Id,
    string Name,
    string Path);

/// <summary>
/// Timestamp is a plain string, unlike the DateTimeOffset fields elsewhere, so this type enforces
/// no format on it.
/// </summary>
public sealed record ScanData(
    string RunId,
    string Timestamp,
    string Step,
    VehicleSnapshot Vehicle,
    IReadOnlyList<ScanComparison>? Comparison);

/// <summary>
/// Record equality compares these lists by reference, so two comparisons with equal contents but
/// separate list instances are not equal.
/// </summary>
public sealed record ScanComparison(
    List<DtcRecord> NewDtcs,
    List<string> NewModules,
    List<string> MissingModules,
    List<DtcRecord> ClearedDtcs,
    List<DtcRecord> RemainingDtcs);

/// <summary>
/// Seven of these fields pair with the seven Require flags of DtcClearAuditPolicy, and IsMockRun
/// has no matching flag.
/// </summary>
public sealed record DtcClearAuditContext(
    bool HasExplicitWorkflowScope,
    bool HasReviewedPromptAcceptance,
    bool OperatorConfirmed,
    string? OperatorId,
    string? RepairOrder,
    bool BeforeScanCaptured,
    bool AfterScanCaptured,
    bool IsMockRun);

public sealed record DtcClearAuditDecision(
    string Status,
    IReadOnlyList<string> MissingRequirements,
    bool IsAllowed);

public sealed record DtcClearAuditPolicy(
    bool RequireExplicitWorkflowScope,
    bool RequireReviewedPromptAcceptance,
    bool RequireOperatorConfirmation,
    bool RequireOperatorIdentity,
    bool RequireRepairOrder,
    bool RequireBeforeScan,
    bool RequireAfterScan);

/// <summary>
/// The counts are stored beside Comparison rather than computed from it, so they remain available
/// when Comparison is null.
/// </summary>
public sealed record DtcClearComparisonEvidence(
    string EvidenceId,
    SelrozoEnvironmentSnapshot Environment,
    string? RepairOrder,
    DateTimeOffset ComparedAt,
    string Outcome,
    int BeforeDtcCount,
    int AfterDtcCount,
    int ClearedDtcCount,
    int RemainingDtcCount,
    int NewDtcCount,
    ScanComparison? Comparison);
