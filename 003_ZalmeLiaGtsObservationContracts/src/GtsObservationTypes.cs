/*
 * Defines the shared vocabulary for reporting what was observed in a GTS session: the target
 * environment, the outcome, prompt, origin, liveness, loader, screen, title and progress states,
 * plus the fixed UI strings used to recognise the existing-session "return to Home" flow. The
 * enums carry no logic. GtsExistingSessionResetContract matches raw visible text against its
 * constants only after collapsing whitespace on both sides, so line breaks and repeated spaces in
 * captured text do not prevent a match.
 */
using System;
using System.Linq;

namespace ZalmeLia.GtsObservation.Contracts;

public enum GtsObservationTargetEnvironment
{
    RealLocalGts,
    LocalMock,
}

public enum GtsObservationOutcome
{
    Complete,
    Indeterminate,
}

public enum GtsObservedBrowserChromePromptState
{
    Indeterminate,
    NoPromptObserved,
}

public enum GtsObservedOrigin
{
    Unknown,
    ConfiguredGts,
    SelrozoLogin,
}

public enum GtsObservedProcessLiveness
{
    Unknown,
    Responsive,
    Unresponsive,
}

public enum GtsObservedLoaderTextScope
{
    InsideDocument,
    OutsideDocument,
    Indeterminate,
}

public enum GtsObservedLoaderDocumentResolutionKind
{
    None,
    Resolved,
    Indeterminate,
}

public enum GtsObservedReloadPromptKind
{
    None,
    ConfirmFormResubmission,
    ReloadSite,
    Indeterminate,
}

public enum GtsObservedReloadPromptTopology
{
    NestedBrowserChrome,
    OwnedTopLevel,
}

public enum GtsObservedScreen
{
    Unknown,
    Loader,
    ServerLogin,
    UsernameEntry,
    PasswordEntry,
    MfaEmailDelivery,
    MfaCodePrompt,
    ConnectToVehicle,
    VehicleConnection,
    VehicleVinWizard,
    BatteryVoltageLowWizard,
    MainMenu,
    HealthCheckCompletionPrompt,
    HealthCheckResult,
    LicenseCaution,
    UserInformationUnavailablePrompt,
    UserConfiguration,
    HealthCheckReusePrompt,
    RobCollectionFailurePrompt,
    DtcClearInterimPrompt,
    AlreadyLaunchedFailure,
    FailedLaunch,
    ExistingSessionExitMenu,
    ReturnToHomeConfirmation,
    HealthCheckPreparation,
}

public enum GtsObservedTitleKind
{
    Unknown,
    Gts,
    SelrozoLogin,
    VehicleConnection,
    HealthCheck,
}

public enum GtsObservedProgressKind
{
    None,
    HealthCheck,
    VehicleConnection,
    Indeterminate,
}

/// <summary>
/// Exact labels, title and body text of the hamburger menu and the Return-to-Home confirmation,
/// kept together so the observing side and the matching helpers read the same strings.
/// </summary>
public static class GtsExistingSessionResetContract
{
    public const string HamburgerAutomationId = "h_common_btn_menu";
    public const string ExitToHomeLabel = "Exit to Home";
    public const string ReturnHomeTitle = "Return to the Home screen.";
    public const string ReturnHomeBody
        = "The connection between the GTS+ and the vehicle is disconnected, do you want to return to the home screen?";
    public const string AffirmativeButtonLabel = "Yes";
    public const string NegativeButtonLabel = "No";

    /// <summary>
    /// Both the title and the full body must appear in the normalized text, compared ordinally and
    /// so case-sensitively; the title alone is not enough. Empty or null input normalizes to an
    /// empty string, which contains neither, so the result is false.
    /// </summary>
    public static bool ContainsExactReturnHomePrompt(string visibleText)
    {
        var normalized = Normalize(visibleText);
        return normalized.Contains(Normalize(ReturnHomeTitle), StringComparison.Ordinal)
            && normalized.Contains(Normalize(ReturnHomeBody), StringComparison.Ordinal);
    }

    public static bool ContainsExitToHomeLabel(string visibleText)
        => Normalize(visibleText).Contains(Normalize(ExitToHomeLabel), StringComparison.Ordinal);

    /// <summary>
    /// Splitting with a null separator breaks on any whitespace, and the empty entries are dropped,
    /// so each run of spaces, tabs or newlines becomes one space, for example "  Exit\n to   Home "
    /// gives "Exit to Home". Null or all-whitespace input returns an empty string.
    /// </summary>
    public static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(
                ' ',
                value.Split((char[]?)null, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
}
