namespace ZalmeLia.Core;

/// <summary>A main step of a custom workflow, as the designer builds it.</summary>
public enum WorkflowStepKind
{
    HealthCheck,
    DtcClear,
    ModuleLiveData,
    RobData,
    FreezeFrameData
}

/// <summary>A child action a main step compiles into.</summary>
public enum CustomWorkflowExecutableStepKind
{
    StartHealthCheck,
    AnswerHealthCheckCompletionPrompt,
    CaptureStructuredHealthCheckData,
    PrintHealthCheckReport,
    ClickClearAllDtcs,
    AcceptDtcClearPrompts,
    CaptureModuleSnapshot
}

public enum CustomWorkflowExecutionPlanKind
{
    Default,
    HealthCheckOnly,
    HealthCheckDtcClear,
    BackEndAutomation
}

public enum CustomWorkflowLicenseAccess
{
    Allowed,
    SignInOrUpgradeRequired,
    LicenseActionRequired
}

public enum CustomWorkflowLicenseAction
{
    Execute
}

public enum GtsWorkflowStepExecutionStatus
{
    Planned,
    Succeeded,
    Partial,
    Skipped,
    Blocked,
    LegacyDelegated,
    Failed,
    Quarantined,
    Error
}

/// <summary>The answer given to the Health Check completion prompt about additional information.</summary>
public enum HealthCheckAdditionalInformationChoice
{
    Retrieve,
    Skip
}
