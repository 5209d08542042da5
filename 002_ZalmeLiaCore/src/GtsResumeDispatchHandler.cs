namespace ZalmeLia.Core;

/// <summary>A resume dispatch target: the screen or prompt a resumed session is routed to.</summary>
public enum GtsResumeDispatchHandler
{
    SelrozoLoginBrowser,
    ActivateLoginBrowser,
    ServerLogin,
    UsernameEntry,
    PasswordEntry,
    MfaEmailDelivery,
    MfaCodePrompt,
    UserConfiguration,
    UserInformationUnavailablePrompt,
    LicenseCaution,
    ActivateLowPaperWarningPrompt,
    ConnectToVehicle,
    LocalMockCdpConnectToVehicle,
    VehicleConnection,
    VehicleVinWizard,
    BatteryVoltageLowWizard,
    ClearVehicleExistingSessionDialog,
    CloseExistingSessionExitMenu,
    ExistingSessionResetOpenMainMenu,
    ExistingSessionResetOpenHealthCheckResultMenu,
    ExistingSessionResetExitToHome,
    ExistingSessionResetConfirmReturnHome,
    MainMenu,
    HealthCheckPreparation,
    HealthCheckCompletionPrompt,
    HealthCheckResult
}

public enum GtsResumeDispatchRouteKind
{
    Missing,
    ScreenExecutor,
    LegacyDelegate
}
