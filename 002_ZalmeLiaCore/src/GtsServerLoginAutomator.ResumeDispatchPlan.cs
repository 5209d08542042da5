/*
 * Declares the nested enums, callback delegates and native-layout structs that
 * GtsServerLoginAutomator uses, alongside the resume dispatch plan. The plan is a fixed, ordered
 * table that ties each resume handler to one workflow screen and the primary action taken there.
 * ForScreen turns an observed screen into exactly one of three outcomes: dispatch a single
 * matching route, preserve a recognized screen for manual handling, or preserve an unknown or
 * ambiguous one. Context-only fallback handlers stay in the table but are excluded from screen
 * resolution and from the probe order. IsReviewedPostconditionDestination decides which
 * screen-to-screen transitions count as an accepted result after an action.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using Microsoft.Win32.SafeHandles;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// The result keeps NotInvoked apart from RequiresSupervision and OutcomeUnknown, so a caller
    /// can tell an action that did not run from one whose effect is uncertain.
    /// </summary>
    private enum BrowserClosePromptActionResult
    {
        NotInvoked,
        Invoked,
        RequiresSupervision,
        OutcomeUnknown
    }

    /// <summary>
    /// None is the only member that reports no supervision need and no indeterminate inspection.
    /// </summary>
    private enum BrowserReloadPromptConfirmationResult
    {
        None,
        LoaderTreeRequiresSupervision,
        ExactOwnerLinkedTopLevelRequiresSupervision,
        TopLevelInspectionIndeterminate
    }

    /// <summary>
    /// LoaderTree is the only topology this enum defines.
    /// </summary>
    private enum BrowserReloadPromptTopology
    {
        LoaderTree
    }

    /// <summary>
    /// NotVerified is separate from both maximized outcomes, so a caller cannot assume the
    /// diagnostic window was maximized when the check did not confirm it.
    /// </summary>
    internal enum DiagnosticWindowPreparation
    {
        AlreadyMaximized,
        Maximized,
        NotVerified
    }

    /// <summary>
    /// Unknown is the first member, so it is the default value of an unassigned field of this type.
    /// </summary>
    internal enum DiagnosticWindowState
    {
        Unknown,
        Normal,
        Minimized,
        Maximized
    }

    /// <summary>
    /// Signature of the Win32 EnumWindows callback, which receives one top-level window handle per
    /// call; returning false stops the enumeration early.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// The same four-way split as the browser close-prompt result: not dispatched, dispatched,
    /// needs supervision, or outcome unknown.
    /// </summary>
    private enum GtsBoundWindowCloseDispatchResult
    {
        NotDispatched,
        Dispatched,
        RequiresSupervision,
        OutcomeUnknown
    }

    private enum GtsBrowserIdentityPresence
    {
        Absent,
        Present,
        Indeterminate
    }

    /// <summary>
    /// Gone sits beside Indeterminate as its own case, so a vanished window is not counted as
    /// either a match or a non-match.
    /// </summary>
    private enum GtsBrowserLocationEvidence
    {
        NotMatched,
        NoBrowserChromeSignal,
        Matched,
        Indeterminate,
        Gone
    }

    private enum GtsDocumentAncestry
    {
        InsideDocument,
        OutsideDocument,
        Indeterminate
    }

    /// <summary>
    /// Each non-None member names a different recovery path, so a caller can tell a relaunch, an
    /// in-page retry, a prompt hold and a quarantine apart.
    /// </summary>
    private enum GtsLoadingRecoveryResult
    {
        None,
        BrowserRelaunched,
        InPageRetryClicked,
        PromptRequiresSupervision,
        UiaSessionQuarantined
    }

    /// <summary>
    /// TransitionVerified is the only success member; every other non-default member is a
    /// supervision or indeterminate outcome.
    /// </summary>
    private enum GtsLoadingRetryDispatchResult
    {
        NotVerified,
        TransitionVerified,
        ExactOwnerLinkedTopLevelRequiresSupervision,
        TopLevelPromptInspectionIndeterminate,
        ActionOutcomeUnknownRequiresSupervision
    }

    /// <summary>
    /// WindowClosedOrReplaced is kept apart from ChangedWhileBound, so a change inside the same
    /// bound window is not confused with losing that window.
    /// </summary>
    private enum GtsLoadingRetryPostcondition
    {
        Unchanged,
        ChangedWhileBound,
        WindowClosedOrReplaced,
        Indeterminate
    }

    /// <summary>
    /// Unknown is the default, so activity reads as neither Active nor Static until something
    /// assigns it.
    /// </summary>
    private enum GtsLoadingVisualActivity
    {
        Unknown,
        Active,
        Static
    }

    /// <summary>
    /// Indeterminate is distinct from NotObserved, so a failed probe is not read as proof that no
    /// progress occurred.
    /// </summary>
    private enum GtsResumeProgressProbeStatus
    {
        NotObserved,
        Observed,
        Indeterminate
    }

    /// <summary>
    /// Conservative is the first member and therefore the default value.
    /// </summary>
    internal enum GtsSensitiveActionSafety
    {
        Conservative,
        SafeNavigation
    }

    /// <summary>
    /// Completed is the first member, so a default-initialized result reads as Completed.
    /// </summary>
    internal enum GtsSessionCleanupResult
    {
        Completed,
        NotCompleted,
        RequiresSupervision,
        UiaSessionQuarantined
    }

    /// <summary>
    /// Clear is the default member; the other two report either a changed loader or a need for
    /// supervision.
    /// </summary>
    internal enum GtsStalledLoaderActionBoundaryResult
    {
        Clear,
        LoaderChanged,
        RequiresSupervision
    }

    /// <summary>
    /// The members run from the lightest recovery (an in-page retry) through a clean relaunch to
    /// GiveUp.
    /// </summary>
    internal enum GtsStalledLoadingRecoveryPlan
    {
        InPageRetryOnly,
        InPageRetryAfterStableWarmup,
        CleanRelaunch,
        GiveUp
    }

    /// <summary>
    /// Fields follow the Win32 GUITHREADINFO layout in order (size, flags, six window handles,
    /// caret rectangle), so reordering or retyping them breaks marshalling.
    /// </summary>
    private struct GuiThreadInfo
    {
        internal uint Size;
        internal uint Flags;
        internal nint ActiveWindow;
        internal nint FocusWindow;
        internal nint CaptureWindow;
        internal nint MenuOwnerWindow;
        internal nint MoveSizeWindow;
        internal nint CaretWindow;
        internal NativeRect CaretRectangle;
    }

    /// <summary>
    /// Explicit layout places both members at offset 0, as in the native INPUT union; the union is
    /// as large as its larger member, MouseInputData.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputDataUnion
    {
        [FieldOffset(0)]
        public MouseInputData Mouse;

        [FieldOffset(0)]
        public KeyboardInputData Keyboard;
    }

    /// <summary>
    /// Field order and widths follow Win32 KEYBDINPUT, with ExtraInfo pointer-sized to match
    /// ULONG_PTR.
    /// </summary>
    private struct KeyboardInputData
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// Field order and widths follow Win32 MOUSEINPUT, with X and Y as signed 32-bit values.
    /// </summary>
    private struct MouseInputData
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// Type selects which overlapped member of Data the native side reads, so it must match
    /// whichever member was filled.
    /// </summary>
    private struct NativeInput
    {
        public uint Type;
        public InputDataUnion Data;
    }

    /// <summary>
    /// Follows Win32 RECT: Right and Bottom are edge coordinates, not width or height, so the width
    /// is Right minus Left.
    /// </summary>
    private struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    /// <summary>
    /// None is the default, so an unset field of this type reads as no post-connect state.
    /// </summary>
    private enum PostConnectState
    {
        None,
        VehicleVinWizard,
        BatteryVoltageLowWizard,
        VehicleConnection
    }

    /// <summary>
    /// Follows Win32 FILETIME: one 64-bit count split into low and high 32-bit halves, where the
    /// high half holds the upper bits.
    /// </summary>
    private struct ProcessFileTime
    {
        internal uint LowDateTime;
        internal uint HighDateTime;
    }

    /// <summary>
    /// Returns the candidate windows through the out list alongside the bool result.
    /// </summary>
    private delegate bool TryFindPotentialResumeWindows(
        string launchTarget,
        out IReadOnlyList<AutomationElement> windows);

    /// <summary>
    /// OutcomeUnknown is kept apart from NotDispatched, so an uncertain UIA action is not treated
    /// as one that never ran.
    /// </summary>
    internal enum UiaActionDispatchResult
    {
        NotDispatched,
        Dispatched,
        OutcomeUnknown
    }
}

/// <summary>
/// Contract is re-derived from Screen through GtsScreenContracts.For on every access, and
/// ContractName and TimeoutBudget each call it again; nothing is cached on the record.
/// </summary>
public sealed record GtsResumeDispatchEntry(
    int Sequence,
    GtsResumeDispatchHandler Handler,
    GtsWorkflowScreen Screen,
    GtsScreenAction PrimaryAction,
    bool RequiresPostconditionVerification,
    string Notes)
{
    public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

    public string ContractName => Contract.ContractName;

    public TimeSpan TimeoutBudget => Contract.TimeoutBudget;
}

/// <summary>
/// Reason carries the human-readable explanation chosen by ForScreen for the kind it returned.
/// </summary>
public sealed record GtsResumeScreenResolution(
    GtsWorkflowScreen Screen,
    GtsResumeScreenResolutionKind Kind,
    GtsResumeDispatchEntry? DispatchEntry,
    string Reason)
{
    /// <summary>
    /// Null whenever no entry was matched, which covers both preserve kinds as returned by
    /// ForScreen.
    /// </summary>
    public GtsScreenAction? PrimaryAction => DispatchEntry?.PrimaryAction;

    /// <summary>
    /// Both conditions are required, so a Dispatch kind built elsewhere with a null entry still
    /// refuses to dispatch.
    /// </summary>
    public bool MayDispatch => Kind == GtsResumeScreenResolutionKind.Dispatch && DispatchEntry is not null;
}

/// <summary>
/// PreserveKnownManual means a recognized screen with no normal route; PreserveUnknown covers
/// ambiguous, Unknown, undefined or multiply-routed screens.
/// </summary>
public enum GtsResumeScreenResolutionKind
{
    Dispatch,
    PreserveKnownManual,
    PreserveUnknown,
}

public static class GtsResumeDispatchPlan
{
    /// <summary>
    /// Sequence numbers run 1 to 22 in list order, and every entry requires postcondition
    /// verification. Four screens appear twice: ConnectToVehicle (1 and 12), UsernameEntry (14 and
    /// 17), HealthCheckResult (6 and 19) and MainMenu (10 and 20). In each pair, one entry uses a
    /// context-only fallback handler, so ForScreen still finds a single normal route per screen.
    /// List order also sets ContractProbeOrder.
    /// </summary>
    public static readonly IReadOnlyList<GtsResumeDispatchEntry> Entries =
    [
        Create(
            sequence: 1,
            handler: GtsResumeDispatchHandler.LocalMockCdpConnectToVehicle,
            screen: GtsWorkflowScreen.ConnectToVehicle,
            primaryAction: GtsScreenAction.ClickConnectToVehicle,
            requiresPostconditionVerification: true,
            notes: "Mock-only CDP fast path before UIA resume probes."),
        Create(
            sequence: 2,
            handler: GtsResumeDispatchHandler.UserInformationUnavailablePrompt,
            screen: GtsWorkflowScreen.UserInformationUnavailablePrompt,
            primaryAction: GtsScreenAction.DismissUserInformationUnavailablePrompt,
            requiresPostconditionVerification: true,
            notes: "Dismiss exact S30101-DL-001 once, then take two redacted User Configuration snapshots; never alter profile values."),
        Create(
            sequence: 3,
            handler: GtsResumeDispatchHandler.UserConfiguration,
            screen: GtsWorkflowScreen.UserConfiguration,
            primaryAction: GtsScreenAction.PauseForManualTakeover,
            requiresPostconditionVerification: true,
            notes: "Read two redacted stability snapshots. Decision remains disabled until required default and validation-marker IDs are evidence-backed."),
        Create(
            sequence: 4,
            handler: GtsResumeDispatchHandler.HealthCheckPreparation,
            screen: GtsWorkflowScreen.HealthCheckPreparation,
            primaryAction: GtsScreenAction.AnswerHealthCheckCompletionPrompt,
            requiresPostconditionVerification: true,
            notes: "Select the workflow-configured data option, confirm OK, wait for scan completion, then print when configured."),
        Create(
            sequence: 5,
            handler: GtsResumeDispatchHandler.HealthCheckCompletionPrompt,
            screen: GtsWorkflowScreen.HealthCheckCompletionPrompt,
            primaryAction: GtsScreenAction.AnswerHealthCheckCompletionPrompt,
            requiresPostconditionVerification: true,
            notes: "Accept prompt with workflow-configured choice, then verify Health Check Result print/save when configured."),
        Create(
            sequence: 6,
            handler: GtsResumeDispatchHandler.HealthCheckResult,
            screen: GtsWorkflowScreen.HealthCheckResult,
            primaryAction: GtsScreenAction.ClickHealthCheckResultPrint,
            requiresPostconditionVerification: true,
            notes: "Resume from a result screen by completing the native print/save postcondition, not just clicking Print."),
        Create(
            sequence: 7,
            handler: GtsResumeDispatchHandler.BatteryVoltageLowWizard,
            screen: GtsWorkflowScreen.BatteryVoltageLowWizard,
            primaryAction: GtsScreenAction.PauseForManualTakeover,
            requiresPostconditionVerification: true,
            notes: "Safety branch for the <8V chassis-component warning; Cancel/Retry only from the operator panel."),
        Create(
            sequence: 8,
            handler: GtsResumeDispatchHandler.VehicleVinWizard,
            screen: GtsWorkflowScreen.VehicleVinWizard,
            primaryAction: GtsScreenAction.PauseForManualTakeover,
            requiresPostconditionVerification: true,
            notes: "VIN wizard branch shows the operator panel instead of guessing the next click."),
        Create(
            sequence: 9,
            handler: GtsResumeDispatchHandler.LicenseCaution,
            screen: GtsWorkflowScreen.LicenseCaution,
            primaryAction: GtsScreenAction.AcceptLicenseCaution,
            requiresPostconditionVerification: true,
            notes: "Cross-cutting caution accepted once, then resume."),
        Create(
            sequence: 10,
            handler: GtsResumeDispatchHandler.MainMenu,
            screen: GtsWorkflowScreen.MainMenu,
            primaryAction: GtsScreenAction.ClickMainMenuHealthCheck,
            requiresPostconditionVerification: true,
            notes: "Start Health Check and verify completion/print flow."),
        Create(
            sequence: 11,
            handler: GtsResumeDispatchHandler.VehicleConnection,
            screen: GtsWorkflowScreen.VehicleConnection,
            primaryAction: GtsScreenAction.ClickVehicleConnectionNext,
            requiresPostconditionVerification: true,
            notes: "Advance to Main Menu/Health Check with the long vehicle-connection timeout."),
        Create(
            sequence: 12,
            handler: GtsResumeDispatchHandler.ConnectToVehicle,
            screen: GtsWorkflowScreen.ConnectToVehicle,
            primaryAction: GtsScreenAction.ClickConnectToVehicle,
            requiresPostconditionVerification: true,
            notes: "Click Connect to Vehicle and classify VIN/battery/confirmation branches."),
        Create(
            sequence: 13,
            handler: GtsResumeDispatchHandler.PasswordEntry,
            screen: GtsWorkflowScreen.PasswordEntry,
            primaryAction: GtsScreenAction.EnterPassword,
            requiresPostconditionVerification: true,
            notes: "Submit saved password only when credentials are available."),
        Create(
            sequence: 14,
            handler: GtsResumeDispatchHandler.UsernameEntry,
            screen: GtsWorkflowScreen.UsernameEntry,
            primaryAction: GtsScreenAction.EnterUsername,
            requiresPostconditionVerification: true,
            notes: "Submit saved username/email only when credentials are available."),
        Create(
            sequence: 15,
            handler: GtsResumeDispatchHandler.MfaEmailDelivery,
            screen: GtsWorkflowScreen.MfaEmailDelivery,
            primaryAction: GtsScreenAction.ClickMfaEmailContinue,
            requiresPostconditionVerification: true,
            notes: "Request email MFA code, then wait for code prompt/clearance."),
        Create(
            sequence: 16,
            handler: GtsResumeDispatchHandler.MfaCodePrompt,
            screen: GtsWorkflowScreen.MfaCodePrompt,
            primaryAction: GtsScreenAction.WaitForManualMfaCode,
            requiresPostconditionVerification: true,
            notes: "Wait for manual or configured mailbox MFA completion; never log codes."),
        Create(
            sequence: 17,
            handler: GtsResumeDispatchHandler.SelrozoLoginBrowser,
            screen: GtsWorkflowScreen.UsernameEntry,
            primaryAction: GtsScreenAction.EnterUsername,
            requiresPostconditionVerification: true,
            notes: "Fallback for a visible sign-in browser whose exact field step has not been classified yet."),
        Create(
            sequence: 18,
            handler: GtsResumeDispatchHandler.ServerLogin,
            screen: GtsWorkflowScreen.ServerLogin,
            primaryAction: GtsScreenAction.ClickServerLogin,
            requiresPostconditionVerification: true,
            notes: "Click Server Login and verify the sign-in prompt appears."),
        Create(
            sequence: 19,
            handler: GtsResumeDispatchHandler.ExistingSessionResetOpenHealthCheckResultMenu,
            screen: GtsWorkflowScreen.HealthCheckResult,
            primaryAction: GtsScreenAction.OpenConnectedSessionMenu,
            requiresPostconditionVerification: true,
            notes: "New-workflow-only reset: open the exact connected-session Hamburger from a stale Health Check Result."),
        Create(
            sequence: 20,
            handler: GtsResumeDispatchHandler.ExistingSessionResetOpenMainMenu,
            screen: GtsWorkflowScreen.MainMenu,
            primaryAction: GtsScreenAction.OpenConnectedSessionMenu,
            requiresPostconditionVerification: true,
            notes: "New-workflow-only reset: open the exact connected-session Hamburger from an already-connected Main Menu."),
        Create(
            sequence: 21,
            handler: GtsResumeDispatchHandler.ExistingSessionResetExitToHome,
            screen: GtsWorkflowScreen.ExistingSessionExitMenu,
            primaryAction: GtsScreenAction.ClickExitToHome,
            requiresPostconditionVerification: true,
            notes: "New-workflow-only reset: select the sole exact Exit to Home item after its Hamburger postcondition."),
        Create(
            sequence: 22,
            handler: GtsResumeDispatchHandler.ExistingSessionResetConfirmReturnHome,
            screen: GtsWorkflowScreen.ReturnToHomeConfirmation,
            primaryAction: GtsScreenAction.ConfirmReturnToHome,
            requiresPostconditionVerification: true,
            notes: "New-workflow-only reset: accept only the exact disconnect-and-return Yes/No prompt, then verify Connect to Vehicle.")
    ];

    /// <summary>
    /// First throws InvalidOperationException when no entry carries the handler. That includes four
    /// handlers named in IsContextOnlyFallback that have no entry in this table.
    /// </summary>
    public static GtsResumeDispatchEntry For(GtsResumeDispatchHandler handler) =>
        Entries.First(entry => entry.Handler == handler);

    /// <summary>
    /// Checks run in a fixed order: the ambiguity flag, then Unknown or undefined screens, then a
    /// single-match scan over the non-fallback entries.
    /// </summary>
    public static GtsResumeScreenResolution ForScreen(
        GtsWorkflowScreen screen,
        bool isAmbiguous = false)
    {
        // Checked first, so even a screen with a normal route is preserved when the caller flags
        // the evidence as ambiguous.
        if (isAmbiguous)
        {
            return new GtsResumeScreenResolution(
                screen,
                GtsResumeScreenResolutionKind.PreserveUnknown,
                null,
                "The observed screen evidence was ambiguous; preserve the session without action.");
        }

        // Enum.IsDefined catches integer values cast into GtsWorkflowScreen that name no member,
        // which would otherwise match nothing and be reported as a known manual screen.
        if (screen == GtsWorkflowScreen.Unknown ||
            !Enum.IsDefined(typeof(GtsWorkflowScreen), screen))
        {
            return new GtsResumeScreenResolution(
                screen,
                GtsResumeScreenResolutionKind.PreserveUnknown,
                null,
                "No unambiguous reviewed workflow screen was resolved; preserve the session without action.");
        }

        // Example: MainMenu matches entry 10, while entry 20 is skipped as a fallback, so the
        // result is Dispatch with entry 10. UsernameEntry likewise resolves to entry 14, with
        // entry 17 skipped.
        GtsResumeDispatchEntry? matchedEntry = null;
        foreach (var entry in Entries)
        {
            if (entry.Screen != screen || IsContextOnlyFallback(entry.Handler))
            {
                continue;
            }

            // A second normal match returns at once without finishing the scan, so adding a
            // duplicate route for a screen turns that screen into PreserveUnknown.
            if (matchedEntry is not null)
            {
                return new GtsResumeScreenResolution(
                    screen,
                    GtsResumeScreenResolutionKind.PreserveUnknown,
                    null,
                    "More than one normal production resume route matched; preserve the session without action.");
            }

            matchedEntry = entry;
        }

        if (matchedEntry is not null)
        {
            return new GtsResumeScreenResolution(
                screen,
                GtsResumeScreenResolutionKind.Dispatch,
                matchedEntry,
                "One normal production resume route matched the recognized screen.");
        }

        // Reached only for a defined, non-Unknown screen that no non-fallback entry covers.
        return new GtsResumeScreenResolution(
            screen,
            GtsResumeScreenResolutionKind.PreserveKnownManual,
            null,
            "The screen is recognized but has no normal production resume route; preserve it for manual or context-owned handling.");
    }

    /// <summary>
    /// Yields the 18 non-fallback screens in table order, from UserInformationUnavailablePrompt to
    /// ReturnToHomeConfirmation, and builds a new array on each access.
    /// </summary>
    public static IReadOnlyList<GtsWorkflowScreen> ContractProbeOrder =>
        Entries.Where(entry => !IsContextOnlyFallback(entry.Handler)).Select(entry => entry.Screen).ToArray();


    /// <summary>
    /// Passing a null action always falls through to the ordinary origin-based rules.
    /// </summary>
    internal static bool IsReviewedPostconditionDestination(
        GtsWorkflowScreen originatingScreen,
        GtsWorkflowScreen destinationScreen)
        => IsReviewedPostconditionDestination(originatingScreen, destinationScreen, action: null);

    /// <summary>
    /// The action string is matched exactly, and any unlisted string falls to the ordinary rules.
    /// Example: ExistingSessionExitMenu to ReturnToHomeConfirmation is true with
    /// "ExitExistingSessionToHome" but false with a null action, because the ordinary rules have no
    /// case for ExistingSessionExitMenu. The reset steps are therefore accepted only when their
    /// action name is supplied.
    /// </summary>
    internal static bool IsReviewedPostconditionDestination(
        GtsWorkflowScreen originatingScreen,
        GtsWorkflowScreen destinationScreen,
        string? action)
        => action switch
        {
            "OpenExistingSessionMenu" =>
                (originatingScreen == GtsWorkflowScreen.MainMenu ||
                    originatingScreen == GtsWorkflowScreen.HealthCheckResult) &&
                destinationScreen == GtsWorkflowScreen.ExistingSessionExitMenu,
            "ExitExistingSessionToHome" =>
                originatingScreen == GtsWorkflowScreen.ExistingSessionExitMenu &&
                destinationScreen == GtsWorkflowScreen.ReturnToHomeConfirmation,
            "ConfirmExistingSessionReturnHome" =>
                originatingScreen == GtsWorkflowScreen.ReturnToHomeConfirmation &&
                destinationScreen == GtsWorkflowScreen.ConnectToVehicle,
            _ => IsOrdinaryReviewedPostconditionDestination(originatingScreen, destinationScreen)
        };

    /// <summary>
    /// Any origin not listed returns false, so screens such as UserConfiguration, the two wizards
    /// and PasswordEntry never accept a destination here. LicenseCaution is the broadest rule:
    /// ServerLogin returns true, while LicenseCaution or Unknown return false. For ConnectToVehicle
    /// and VehicleConnection, staying on the same screen also counts as a reviewed outcome.
    /// </summary>
    private static bool IsOrdinaryReviewedPostconditionDestination(
        GtsWorkflowScreen originatingScreen,
        GtsWorkflowScreen destinationScreen)
        => originatingScreen switch
        {
            GtsWorkflowScreen.UserInformationUnavailablePrompt =>
                destinationScreen == GtsWorkflowScreen.UserConfiguration,
            GtsWorkflowScreen.HealthCheckCompletionPrompt =>
                destinationScreen == GtsWorkflowScreen.HealthCheckResult,
            GtsWorkflowScreen.HealthCheckPreparation =>
                destinationScreen == GtsWorkflowScreen.HealthCheckResult,
            // License Caution commonly clears into Server Login; after Accept
            // completes, Connect to Vehicle is also a reviewed outcome.
            GtsWorkflowScreen.LicenseCaution => destinationScreen is not GtsWorkflowScreen.Unknown and not GtsWorkflowScreen.LicenseCaution,
            // A Main Menu router may hand ownership to HealthCheckPreparation
            // or directly to Health Check Result.
            GtsWorkflowScreen.MainMenu =>
                destinationScreen is GtsWorkflowScreen.HealthCheckCompletionPrompt or
                    GtsWorkflowScreen.HealthCheckResult or
                    GtsWorkflowScreen.HealthCheckPreparation,
            // Vehicle Connection may stay in place, fall back to Connect to
            // Vehicle, or advance to Main Menu.
            GtsWorkflowScreen.VehicleConnection =>
                destinationScreen is GtsWorkflowScreen.ConnectToVehicle or
                    GtsWorkflowScreen.VehicleConnection or
                    GtsWorkflowScreen.MainMenu,
            // Connect-to-Vehicle's reviewed completions can be VIN, battery,
            // Vehicle Connection, or the progress-completion Next prompt.
            // Keep every other origin's authority deliberately strict.
            GtsWorkflowScreen.ConnectToVehicle =>
                destinationScreen is GtsWorkflowScreen.VehicleVinWizard or
                    GtsWorkflowScreen.BatteryVoltageLowWizard or
                    GtsWorkflowScreen.VehicleConnection or
                    GtsWorkflowScreen.ConnectToVehicle,
            // Email choice is an MFA handoff. The generic prompt title and
            // focused control are not authoritative until the verified Email
            // exchange has established the observed code-prompt state.
            GtsWorkflowScreen.MfaEmailDelivery => destinationScreen == GtsWorkflowScreen.MfaCodePrompt,
            // A new visible OEM window may appear during ServerLogin. Trust
            // only its reviewed sign-in continuations; an unrelated OEM
            // window must remain indeterminate, not claimed.
            GtsWorkflowScreen.ServerLogin => destinationScreen is GtsWorkflowScreen.UsernameEntry or GtsWorkflowScreen.PasswordEntry,
            _ => false
        };

    /// <summary>
    /// A plain forwarding factory; the named arguments at its call sites keep the boolean and the
    /// two similar enum parameters from being swapped silently.
    /// </summary>
    private static GtsResumeDispatchEntry Create(
        int sequence,
        GtsResumeDispatchHandler handler,
        GtsWorkflowScreen screen,
        GtsScreenAction primaryAction,
        bool requiresPostconditionVerification,
        string notes) =>
        new(sequence, handler, screen, primaryAction, requiresPostconditionVerification, notes);

    /// <summary>
    /// Handlers listed here are skipped by both ForScreen and ContractProbeOrder, so they are
    /// chosen only through caller context. Adding a handler here removes its screen from probing
    /// unless another entry covers it, and removing one can make ForScreen see two routes and
    /// preserve the screen.
    /// </summary>
    private static bool IsContextOnlyFallback(GtsResumeDispatchHandler handler) =>
        handler is GtsResumeDispatchHandler.LocalMockCdpConnectToVehicle
            or GtsResumeDispatchHandler.SelrozoLoginBrowser
            or GtsResumeDispatchHandler.ClearVehicleExistingSessionDialog
            or GtsResumeDispatchHandler.CloseExistingSessionExitMenu
            or GtsResumeDispatchHandler.ActivateLoginBrowser
            or GtsResumeDispatchHandler.ActivateLowPaperWarningPrompt
            or GtsResumeDispatchHandler.ExistingSessionResetOpenHealthCheckResultMenu
            or GtsResumeDispatchHandler.ExistingSessionResetOpenMainMenu;
}
