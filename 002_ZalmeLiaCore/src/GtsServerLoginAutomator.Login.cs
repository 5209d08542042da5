using System.Windows.Automation;

namespace ZalmeLia.Core;

/// <summary>
/// The UI Automation launch and Server Login path, the sign-in page origin checks, the versioned
/// workflow wrapper and the result mapping shared by the login, vehicle and health check steps.
/// </summary>
public sealed partial class GtsServerLoginAutomator
{
    private const string GtsPlusLicPath = @"C:\GTS\LIC";
    private const string GtsPlusEnvPath = @"C:\GTS\Env";
    private const ushort VK_TAB = 0x09;

    public Task<GtsServerLoginResult> LaunchAndClickServerLoginAsync(
        SelrozoLoginInput loginInput,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        bool closeExistingSessions = false)
    {
        // One handoff budget per public call, shared by every nested resume and gate check.
        var finalLaunchGateHandoffBudget = new GtsFinalLaunchGateHandoffBudget();
        return RunVersionedWorkflowAsync(
            () => LaunchAndClickServerLoginCoreAsync(
                loginInput,
                progress,
                timeout,
                cancellationToken,
                finalLaunchGateHandoffBudget,
                closeExistingSessions: closeExistingSessions),
            cancellationToken);
    }

    /// <summary>
    /// The UI Automation launch: an existing session is resumed unless the caller asked for a fresh
    /// one (pre-flight close) or already proved there is none; then one browser is launched through
    /// the observed gate and followed until a known state. A replacement launch passes the target
    /// of the session it replaces and the recovery budget it committed.
    /// </summary>
    private async Task<GtsServerLoginResult> LaunchAndClickServerLoginCoreAsync(
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        TimeSpan? timeout,
        CancellationToken cancellationToken,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget,
        bool replacingUnresponsiveSession = false,
        string? browserLaunchTargetOverride = null,
        bool requiresIsolatedNoSessionProof = false,
        GtsUnresponsiveRecoveryBudget? sharedRecoveryBudget = null,
        bool closeExistingSessions = false)
    {
        var launchTarget = browserLaunchTargetOverride ?? ResolveConfiguredLaunchTarget();
        // An inherited recovery budget can only shorten the deadline.
        var deadline = DateTimeOffset.Now + (timeout ?? FreshLaunchTimeout);
        if (sharedRecoveryBudget is not null)
        {
            deadline = Min(deadline, sharedRecoveryBudget.DeadlineUtc);
        }

        if (launchTarget is null)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "Could not find the diagnostic desktop shortcut or fallback URL.",
                null,
                new Dictionary<string, string>());
        }

        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(false, launchTarget);
        }

        if (closeExistingSessions)
        {
            var preflight = await CloseRedundantGtsSessionsCoreAsync(launchTarget, progress, cancellationToken);
            if (preflight is not null)
            {
                return preflight;
            }
        }
        else if (!replacingUnresponsiveSession && !requiresIsolatedNoSessionProof)
        {
            // A session that is already open is classified first and never gets a second browser.
            var handoffResult = await TryResumeExistingGtsAsync(
                launchTarget,
                deadline,
                allowDefaultResumeExtension: !timeout.HasValue,
                loginInput,
                progress,
                cancellationToken,
                finalLaunchGateHandoffBudget,
                sharedRecoveryBudget);
            if (handoffResult is not null)
            {
                return handoffResult;
            }
        }

        progress?.Report(requiresIsolatedNoSessionProof
            ? "Launching one replacement diagnostic session through the observed launch gate."
            : "Launching the diagnostic app.");
        var launch = await TryLaunchConfiguredTargetAfterObservedGateAsync(
            launchTarget,
            deadline,
            progress,
            cancellationToken);
        try
        {
            var observedGateOutcome = await ResolveObservedLaunchGateResultAsync(
                launch,
                deadline,
                allowDefaultResumeExtension: !timeout.HasValue,
                loginInput,
                progress,
                cancellationToken,
                finalLaunchGateHandoffBudget,
                sharedRecoveryBudget);
            if (observedGateOutcome is not null)
            {
                return observedGateOutcome;
            }

            CloseExistingSessionResetPreflightForActiveRun();
            return await WaitForKnownAutomationStateAfterLaunchAsync(
                true,
                launchTarget,
                deadline,
                !timeout.HasValue,
                loginInput,
                progress,
                cancellationToken,
                sharedRecoveryBudget ?? new GtsUnresponsiveRecoveryBudget(deadline.ToUniversalTime()),
                finalLaunchGateHandoffBudget);
        }
        finally
        {
            // Ownership of this launch ends on every exit after it, as on the CDP path.
            EndPendingBrowserOwnershipLaunch();
        }
    }

    /// <summary>
    /// Sets the start-page country and login type, clicks the bound Server Login control and, once
    /// the sign-in page shows, submits the credentials. Without complete credentials the run stops
    /// at the sign-in page.
    /// </summary>
    private async Task<GtsServerLoginResult?> ClickServerLoginAsync(
        BoundServerLoginTarget serverLogin,
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
        }

        var window = FindCandidateTopLevelWindows().FirstOrDefault(candidate =>
            TryCreateBrowserWindowIdentity(candidate, out var identity) && identity == serverLogin.WindowIdentity);
        if (window is null)
        {
            return null;
        }

        // The two start-page selects are cosmetic for the consultant flow; a failure is reported
        // and the login goes on.
        if (FindByAutomationId(window, "country_affiliate_list") is { } country)
        {
            EnsureComboBoxSelection(country, "United States", "Country", progress);
        }

        if (FindByAutomationId(window, "affiliate_type_list") is { } loginType)
        {
            EnsureComboBoxSelection(loginType, ResolveAffiliateTypeSelection(loginInput.LoginKind), "Login type", progress);
        }

        if (!TryInvokeOrForegroundClick(
                serverLogin.Element,
                window,
                bringToForeground: true,
                progress,
                "Detected Server Login, but could not bring the diagnostic window to the foreground.",
                GtsSensitiveActionSafety.SafeNavigation))
        {
            const string notClicked = "Detected Server Login, but could not click it.";
            return BuildResult(launched, false, false, notClicked, launchTarget, LoginAutomationResult.Empty with { Message = notClicked });
        }

        progress?.Report("Clicked Server Login.");
        var promptDeadline = ShortLoginFieldDeadline(deadline);
        var loginPromptDetected = false;
        while (DateTimeOffset.Now < promptDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            }

            if (IsSelrozoLoginBrowserWindowVisible())
            {
                loginPromptDetected = true;
                break;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        if (!loginPromptDetected)
        {
            const string noPrompt = "Clicked Server Login, but the sign-in page did not appear before timeout.";
            return BuildResult(launched, true, false, noPrompt, launchTarget, LoginAutomationResult.Empty with { Message = noPrompt });
        }

        progress?.Report("Detected the sign-in page.");
        if (string.IsNullOrWhiteSpace(loginInput?.Username) || string.IsNullOrWhiteSpace(loginInput.Password))
        {
            const string manual = "Clicked Server Login and the sign-in page is open. No complete credentials were given; sign in manually.";
            return BuildResult(launched, true, true, manual, launchTarget, LoginAutomationResult.Empty with { Message = manual });
        }

        var loginResult = await TrySubmitLoginAsync(loginInput, deadline, progress, cancellationToken);
        return BuildResult(launched, true, true, loginResult.Message, launchTarget, loginResult);
    }

    /// <summary>The start-page login type for the sign-in kind; only Dealer User 1 differs from the default.</summary>
    internal static string ResolveAffiliateTypeSelection(SelrozoLoginKind loginKind)
        => loginKind == SelrozoLoginKind.DealerUser1 ? "US Dealer 1" : "Public User";

    /// <summary>Whitespace-normalized, case-insensitive equality of a start-page option with its target.</summary>
    internal static bool GtsStartPageOptionNameMatches(string? name, string target)
        => !string.IsNullOrWhiteSpace(name)
           && string.Equals(NormalizeUiText(name), NormalizeUiText(target), StringComparison.OrdinalIgnoreCase);

    /// <summary>Only the local demo fixture may use the CDP path; real GTS targets stay on UI Automation.</summary>
    private static bool CanUseCdpLoginForLaunchTarget(string? launchTarget)
        => launchTarget is not null && IsLocalMockLaunchTarget(launchTarget);

    public bool CanUseCdpLoginForConfiguredTarget()
        => CanUseCdpLoginForLaunchTarget(ResolveConfiguredLaunchTarget());

    public GtsVersionDetection DetectVersion() => new GtsVersionDetector().Detect();

    /// <summary>
    /// Runs the workflow only for a GTS release the automation supports; the local demo fixture
    /// does not drive the real diagnostic app and skips the gate.
    /// </summary>
    private async Task<GtsServerLoginResult> RunVersionedWorkflowAsync(
        Func<Task<GtsServerLoginResult>> workflow,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return CheckWorkflowVersion(progress: null) ?? await workflow().ConfigureAwait(false);
    }

    /// <summary>Maps a login/step result onto the run result, with the current window evidence.</summary>
    private static GtsServerLoginResult BuildResult(
        bool launched,
        bool serverLoginClicked,
        bool loginPromptDetected,
        string message,
        string launchTarget,
        LoginAutomationResult loginAutomationResult)
        => new(
            launched,
            serverLoginClicked,
            loginPromptDetected,
            message,
            launchTarget,
            CaptureWindowEvidence(),
            loginAutomationResult.CredentialsSubmitted,
            loginAutomationResult.MfaRequired,
            loginAutomationResult.MfaSubmitted,
            loginAutomationResult.MfaCompleted,
            loginAutomationResult.ManualMfaCompleted,
            loginAutomationResult.LicenseCautionAccepted,
            loginAutomationResult.ConnectToVehicleClicked,
            loginAutomationResult.VehicleVinWizardDetected,
            loginAutomationResult.BatteryVoltageLowWizardDetected,
            loginAutomationResult.HealthCheckClicked,
            loginAutomationResult.HealthCheckCompletionAccepted,
            loginAutomationResult.HealthCheckPrintClicked);

    private static bool ContainsConfirmedSelrozoLoginOrigin(AutomationElement window, bool simulationTarget)
        => WindowContainsBrowserLocation(
            window,
            value => simulationTarget
                ? IsConfirmedLocalMockLoginLocation(value)
                : IsConfirmedRealSelrozoLoginLocation(value));

    /// <summary>The real sign-in service host; the local address of the diagnostic app never qualifies.</summary>
    internal static bool IsConfirmedRealSelrozoLoginLocation(string? value)
        => TryBuildBrowserLocation(value, out var location)
           && location is not null
           && !location.IsLoopback
           && string.IsNullOrEmpty(location.UserInfo)
           && location.Host.Contains("idm.selrozo", StringComparison.OrdinalIgnoreCase);

    /// <summary>The demo fixture's sign-in pages: loopback, the fixture port and an authentication path.</summary>
    internal static bool IsConfirmedLocalMockLoginLocation(string? value, int configuredMockPort = 35005)
        => TryBuildBrowserLocation(value, out var location)
           && location is not null
           && location.IsLoopback
           && location.Port == configuredMockPort
           && IsLocalMockAuthenticationPath(location.AbsolutePath);

    internal static bool IsSelrozoLoginBrowserTitle(string? title)
        => ContainsAny(title, "Selrozo - Sign In", "Selrozo Sign In", "ForgeRock", "Access Management", "Demo Portal Access");

    /// <summary>The sign-in form's own controls (ForgeRock callback field or login button).</summary>
    private static bool ContainsSelrozoLoginContractAnchor(AutomationElement window)
    {
        try
        {
            return FindByAutomationId(window, "idToken1") is not null
                   || FindByAutomationId(window, "loginButton_0") is not null;
        }
        catch
        {
            return false;
        }
    }

    private bool IsSelrozoLoginBrowserWindowVisible() => FindConfirmedSelrozoLoginBrowserWindows().Count > 0;

    private bool TryFocusSelrozoLoginBrowserWindow(IProgress<string>? progress)
    {
        var window = FindSelrozoLoginBrowserWindow();
        if (window is null)
        {
            return false;
        }

        if (TryBringWindowToForeground(window))
        {
            return true;
        }

        progress?.Report("Found the sign-in window, but could not bring it to the foreground.");
        return false;
    }

    /// <summary>
    /// Types the credentials the way a user would (username, Tab, password, Enter) into the
    /// foreground sign-in window when its fields are not exposed. Refused in a scoped resume, where a
    /// global keystroke could reach another window.
    /// </summary>
    private bool TrySubmitSelrozoLoginByBrowserFallback(SelrozoLoginInput input, IProgress<string>? progress)
    {
        if (!GtsResumeActionScopePolicy.CanUseGlobalLoginKeystroke(CurrentGtsResumeActionScope.Value is not null))
        {
            return false;
        }

        var window = FindSelrozoLoginBrowserWindow();
        if (window is null || !TryBringWindowToForeground(window))
        {
            return false;
        }

        progress?.Report("Sign-in fields were not exposed to UI Automation; typing the credentials into the sign-in page.");
        Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
        return TypeTextViaSendInput(input.Username)
               && PressKey(VK_TAB)
               && TypeTextViaSendInput(input.Password)
               && PressKey(VK_RETURN);
    }

    /// <summary>
    /// Allows the browser prompt that asks whether the page may reach the diagnostic app or its
    /// local services. Only a prompt with that wording is answered.
    /// </summary>
    private static bool TryAcceptExternalAppAccessPrompt(IProgress<string>? progress)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (!ContainsDescendantText(window, "apps and services on this device")
                && !ContainsDescendantText(window, "wants to open")
                && !ContainsDescendantText(window, "is trying to open"))
            {
                continue;
            }

            var allow = FindVisibleButtonByExactName(window, "Allow")
                        ?? FindVisibleActionByExactName(window, "Allow")
                        ?? FindVisibleButtonByExactName(window, "Open")
                        ?? FindVisibleActionByExactName(window, "Open");
            if (allow is not null && TryInvokeOrClick(allow, true, null, GtsSensitiveActionSafety.Conservative))
            {
                progress?.Report("Allowed the browser prompt for diagnostic app/service access.");
                return true;
            }
        }

        return false;
    }
}
