namespace ZalmeLia.Core;

/// <summary>The workflow state a run or an observation is in.</summary>
public enum SelrozoWorkflowState
{
    Unknown,
    Idle,
    SelrozoAppNotRunning,
    SelrozoEnvironmentReady,
    GtsPlusLaunching,
    GtsPlusReady,
    LoginRequired,
    AuthExpired,
    AuthenticatedHome,
    VciDisconnected,
    VehicleConnectionRequired,
    VoltageDetected,
    VinDetected,
    HealthCheckReady,
    HealthCheckRunning,
    HealthCheckResults,
    HealthCheckPrinted,
    ScanDataCaptured,
    ReportReady,
    DtcClearConfirmation,
    ClearingDtcs,
    DtcClearBlocked,
    DtcsCleared,
    PostClearHealthCheckReady,
    SelrozoDatabaseOpen,
    CalibrationLookupResults,
    UnexpectedDialog,
    NeedsUser,
    WaitingForUser,
    ManualTakeoverRequired,
    RecoveryRequired,
    ServiceRequired,
    SafeExitRequired,
    WorkflowError,
    Aborted,
    CompletedSuccessfully
}

public enum ScanWorkflowKind
{
    Inspection,
    Completion,
    HealthCheck,
    HealthCheckDtcClear,
    ControllerScan
}

public enum WorkflowRunStatus
{
    Running,
    WaitingForUser,
    Completed,
    Partial,
    Cancelled,
    Failed
}

/// <summary>The sign-in path used for the OEM login.</summary>
public enum SelrozoLoginKind
{
    Public,
    DealerSet,
    DealerUser1
}

/// <summary>What the technician meant by a taught event.</summary>
public enum TeachingIntent
{
    Other,
    OtherObservation
}

public enum WorkflowEventSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>How a GTS automation run ended, before it is mapped to a WorkflowRunStatus.</summary>
public enum GtsAutomationRunDisposition
{
    Completed,
    Partial,
    WaitingForUser,
    ManualTakeover,
    Failed
}
