namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Screens the supervised pilot classifies. The order matters: RobCollectionPrompt and the seven
/// members after it are the modal prompts that may cover the VIN.
/// </summary>
public enum GtsModuleSnapshotPilotScreen
{
    Unknown,
    VehicleIdentityUnverified,
    UnclassifiedOverlay,
    ProhibitedSurface,
    BatteryVoltageCaution,
    ConnectedMainMenu,
    HamburgerMenu,
    SystemSelect,
    HealthCheckResult,
    HealthCheckPreviousResultPrompt,
    ControllerDtc,
    ControllerLiveData,
    RobVehicleControlHistory,
    RobCollectionPrompt,
    RobCollectionFailurePrompt,
    RobClearConfirmation,
    RobClearProgress,
    RobClearCompletionPrompt,
    RobClearRefreshScopePrompt,
    HealthCheckCompletionPrompt,
    ControllerUnavailablePrompt
}

/// <summary>The one side effect or read a prepared pilot action admits.</summary>
public enum GtsModuleSnapshotPilotActionKind
{
    None,
    OpenHamburger,
    OpenSystemSelect,
    OpenHealthCheckFromMenu,
    DisplayPreviousHealthCheck,
    OpenControllerDtc,
    OpenHealthCheckControllerDtc,
    DismissControllerUnavailable,
    CaptureControllerDtc,
    OpenControllerLiveData,
    CaptureControllerLiveData,
    OpenRobCollection,
    ConfirmRobCollection,
    DismissRobCollectionFailure,
    CaptureControllerRob,
    ReturnFromRobHistory,
    OpenRobClear,
    ConfirmRobClear,
    ConfirmRobClearCompletion,
    ConfirmRefreshScopeAllEcus,
    AnswerHealthCheckCompletionSkip
}

public enum GtsModuleSnapshotPilotOutcome
{
    Captured,
    Partial,
    Indeterminate
}
