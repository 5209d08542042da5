namespace ZalmeLia.Core;

/// <summary>A GTS screen that a screen contract describes and a workflow step targets.</summary>
public enum GtsWorkflowScreen
{
    Unknown,
    ToolServer,
    ServerLogin,
    UsernameEntry,
    PasswordEntry,
    MfaEmailDelivery,
    MfaCodePrompt,
    ServerLoginCompleted,
    UserRegistration,
    UserConfiguration,
    UserInformationUnavailablePrompt,
    LicenseCaution,
    ConnectToVehicle,
    VehicleConnection,
    VehicleVinWizard,
    VehicleMismatch,
    BatteryVoltageLowWizard,
    MainMenu,
    ExistingSessionExitMenu,
    ReturnToHomeConfirmation,
    HealthCheckReusePrompt,
    HealthCheckPreparation,
    HealthCheckCompletionPrompt,
    HealthCheckResult,
    RobCollectionFailurePrompt,
    DtcClearInterimPrompt,
    WindowsPrintDialog,
    EdgePrintPreview,
    SavePrintOutputAs
}

/// <summary>An action a screen contract may allow on its screen.</summary>
public enum GtsScreenAction
{
    ReadState,
    ClickServerLogin,
    EnterUsername,
    EnterPassword,
    ClickMfaEmailContinue,
    WaitForManualMfaCode,
    DismissUserInformationUnavailablePrompt,
    AcceptLicenseCaution,
    ClickConnectToVehicle,
    ClickVehicleConnectionNext,
    SubmitVehicleVin,
    CancelVehicleWizard,
    OpenConnectedSessionMenu,
    ClickExitToHome,
    ConfirmReturnToHome,
    ClickMainMenuHealthCheck,
    DisplayLastHealthCheckResult,
    AnswerHealthCheckCompletionPrompt,
    ReadStructuredHealthCheckData,
    DismissRobCollectionFailure,
    ClickClearAllDtcs,
    AcceptDtcClearPrompt,
    ClickHealthCheckResultPrint,
    OpenWindowsSystemPrintDialog,
    SelectMicrosoftPrintToPdf,
    ClickWindowsPrint,
    SavePdfFile,
    PauseForManualTakeover
}

public enum GtsScreenContractCdpStatus
{
    NotTracked,
    MissingCapability,
    DetectOnly,
    DriveReady
}

public enum GtsScreenContractDispatcherRole
{
    TopLevelResume,
    CrossCuttingInterrupt,
    SpecializedLoopOnly
}

public enum GtsScreenDetectionStatus
{
    NoMatch,
    Matched,
    Ambiguous
}

public enum GtsScreenExecutionStatus
{
    Succeeded,
    Failed,
    Skipped,
    Ambiguous,
    ManualTakeover,
    LegacyDelegated
}

/// <summary>The dealer (SET) sign-in page the CDP login driver sees.</summary>
public enum DealerLoginScreen
{
    None,
    SetLoginLink,
    SetPasswordEntry,
    SetMethodSelection,
    SetCodePrompt
}

/// <summary>The screen workflow a detected GTS release follows.</summary>
public enum GtsWorkflowProfile
{
    Unknown,
    Unsupported,
    LegacyThrough20260300102,
    Release20260300202,
    Simulation
}
