namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// What an observed control would do. Classification only names the intent; whether it may be
/// dispatched is decided by ExplorationIntentPolicy or GtsRobActionPolicy.
/// </summary>
public enum ExplorationSemanticIntent
{
    Unknown,
    // Passive reads, navigation and local evidence.
    CaptureVisibleData,
    WriteAutoemateEvidence,
    PassiveReadKeepAlive,
    NavigateMainMenu,
    NavigateBack,
    OpenHamburgerMenu,
    OpenHealthCheck,
    ExpandHealthCheckController,
    RetrieveHealthCheckAdditionalInformation,
    DisplayPreviousHealthCheck,
    OpenSystemSelect,
    OpenControllerDtc,
    DismissControllerUnavailable,
    OpenControllerMonitors,
    OpenControllerDataList,
    OpenOrdinaryDtcFreezeFrame,
    OpenCanBusCheck,
    SelectCanBus,
    OpenCanBusDetail,
    OpenVehicleControlHistoryDirect,
    OpenStoredData,
    OpenStoredDataTree,
    OpenStoredDataItem,
    OpenAutoemateArtifact,
    // Saves that need a reviewed contract.
    SaveReviewedDtcEvidence,
    SaveReviewedOrdinaryFreezeFrameEvidence,
    SaveReviewedLiveDataDefaultSnapshot,
    SaveReviewedCanBusEvidence,
    // RoB read and owner-authorized clear steps.
    OpenRobCollectionFromHealthCheck,
    ConfirmRobCollectionPrompt,
    DismissRobCollectionFailurePrompt,
    CaptureRobHistory,
    ReturnFromRobHistorySurface,
    OpenRobClearWorkflow,
    ConfirmRobClearWorkflow,
    ConfirmRobClearRefresh,
    ConfirmRobClearRefreshScopeAllEcus,
    AnswerRefreshCompletionSkip,
    // Actions that are always refused.
    ContinueLowVoltageCaution,
    AcceptUnknownConfirmation,
    OpenPcsFreezeFrameRetrieval,
    OpenActiveTest,
    OpenPersonalInformation,
    OpenCustomization,
    SendVehicleInformation,
    OpenEcuSecurityKey,
    ClearRob,
    ClearDiagnosticTroubleCodes,
    OpenUtility,
    ConfigureEcu,
    SearchEcu,
    OpenSoftwareAsPart,
    OpenBlankEcu,
    ProgramOrReflashEcu,
    ActivateCalibrationOrUpdate,
    ChangeTirePressureRegistration,
    PerformDiagnosticIgnitionCycle,
    OpenOemHealthCheckReport,
    RunCommunicationMalfunctionCheck,
    SaveGtsData,
    RecordGtsData,
    TriggerGtsData,
    SnapshotGtsData,
    EditGtsMemo,
    GraphGtsData,
    ReduceGtsParameters,
    RefreshGtsData
}

/// <summary>Outcome of the authority decision for one classified action.</summary>
public enum ExplorationActionDisposition
{
    DeniedUnclassified,
    DeniedWrongScreen,
    DeniedMissingReview,
    ClassifiedOnly,
    RoutineReadAllowed,
    AllowedByOwnerWriteAuthorization
}

/// <summary>The diagnostic-app screen an exploration action was observed on.</summary>
public enum ExplorationScreen
{
    Unknown,
    ConnectedMainMenu,
    HamburgerMenu,
    HealthCheck,
    HealthCheckResult,
    HealthCheckAdditionalInformationPrompt,
    HealthCheckPreviousResultPrompt,
    BatteryVoltageCaution,
    SystemSelect,
    ControllerUnavailablePrompt,
    ControllerDtc,
    ControllerMonitors,
    ControllerDataList,
    OrdinaryDtcFreezeFrame,
    CanBusCheck,
    CanBusDetail,
    VehicleControlHistory,
    StoredData,
    StoredDataTree,
    AutoemateReport,
    ProhibitedSurface
}

/// <summary>Where the control that led to an action was reached from.</summary>
public enum ExplorationNavigationOrigin
{
    Unknown,
    MainMenu,
    HamburgerMenu,
    ControllerSurface,
    ReturnControl,
    Autoemate
}

/// <summary>Where the data of an exploration run came from.</summary>
public enum ExplorationSource
{
    Unknown,
    Mock,
    LiveGts,
    OfflineGtsBackup,
    GtsUia,
    GtsCdp
}
