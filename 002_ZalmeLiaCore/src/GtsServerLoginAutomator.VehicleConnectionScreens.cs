/*
 * Drives the diagnostic app's vehicle-connection screens through UI Automation. It clicks Connect
 * to Vehicle, waits for the screen that follows, recovers from the "Unable to connect to VIM"
 * error by going Back and retrying, and fills placeholder Option dropdowns before pressing Next.
 * The resume entry point runs the connect-screen executor, waits for a post-connect state, may
 * hand off to the Health Check step, and folds the flags into one LoginAutomationResult. Detection
 * scans candidate top-level windows and their descendants for element names. The wait loops poll
 * at fixed delays, recheck the sensitive-action quarantine after actions and delays, and return
 * false or None once it is set or their deadline passes.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Automation;
using ZalmeLia.Core;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns null when the executor does not detect the connect screen. After a match it always
    /// returns a result, whether the executor's action failed or succeeded.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeConnectToVehicleViaExecutorAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        var executor = new ConnectToVehicleScreenExecutor();
        // One screen context is built and shared by DetectAsync and ExecuteAsync, so both calls
        // see the same entry and dispatch context.
        var screenContext = CreateResumeScreenExecutionContext(entry, context);
        var detection = await executor.DetectAsync(screenContext);
        if (!detection.Matched)
        {
            return null;
        }

        context.Progress?.Report($"Detected {entry.ContractName}; executing {entry.PrimaryAction}.");
        var outcome = await executor.ExecuteAsync(screenContext);

        // On failure no post-connect wait is done. The result carries only the executor's message,
        // with every other automation flag left at its empty value.
        if (!outcome.Succeeded)
        {
            return BuildResult(
                context.Launched,
                serverLoginClicked: false,
                loginPromptDetected: false,
                message: outcome.Message,
                launchTarget: context.LaunchTarget,
                loginAutomationResult: LoginAutomationResult.Empty with { Message = outcome.Message });
        }

        // None comes back on timeout, on quarantine, or after the VIM error outlasts its
        // Back-and-retry attempts. The Health Check branch below still runs for None.
        var postConnectState = await WaitForPostConnectStateAfterConnectAsync(context.Progress, context.CancellationToken);
        var vinWizardDetected = postConnectState == PostConnectState.VehicleVinWizard;
        var batteryWizardDetected = postConnectState == PostConnectState.BatteryVoltageLowWizard;
        // Only the TimeoutBudget of the VehicleConnection plan entry is used here, to build the
        // Health Check deadline below.
        var healthCheckEntry = GtsResumeDispatchPlan.For(GtsResumeDispatchHandler.VehicleConnection);
        bool healthCheckCompanionRequested;
        bool healthCheckCompanionAccepted;
        bool healthCheckCompanionPrintClicked;
        string? healthCheckCompanionMessage;
        // When either wizard is up, the Health Check step is not attempted, and all four companion
        // values are set to their empty defaults.
        if (vinWizardDetected || batteryWizardDetected)
        {
            healthCheckCompanionRequested = false;
            healthCheckCompanionAccepted = false;
            healthCheckCompanionPrintClicked = false;
            healthCheckCompanionMessage = null;
        }
        else
        {
            (healthCheckCompanionRequested, healthCheckCompanionAccepted, healthCheckCompanionPrintClicked, healthCheckCompanionMessage) =
                await TryAdvanceToHealthCheckAfterConnectAsync(
                    postConnectState == PostConnectState.VehicleConnection,
                    WorkflowStepExecution,
                    context.Progress,
                    DateTimeOffset.Now.Add(healthCheckEntry.TimeoutBudget),
                    context.CancellationToken);
        }

        // The battery wizard is checked again when Health Check was not requested. This catches a
        // wizard that became visible after the wait returned another state, for example None after
        // timeout.
        batteryWizardDetected = batteryWizardDetected
            || (!healthCheckCompanionRequested && IsBatteryVoltageLowWizardVisible());
        // The message follows a fixed precedence: VIN wizard, battery warning, accepted Health
        // Check (with or without Print), Health Check clicked, companion message, then Vehicle
        // Connection seen without Health Check, then the plain click. For example, state
        // VehicleConnection with companion (false, false, false, null) yields the "did not appear
        // before timeout" text.
        var loginAutomationResult = LoginAutomationResult.Empty with
        {
            ConnectToVehicleClicked = true,
            VehicleVinWizardDetected = vinWizardDetected,
            BatteryVoltageLowWizardDetected = batteryWizardDetected,
            HealthCheckClicked = healthCheckCompanionRequested,
            HealthCheckCompletionAccepted = healthCheckCompanionAccepted,
            HealthCheckPrintClicked = healthCheckCompanionPrintClicked,
            Message = vinWizardDetected
                ? "Clicked Connect to Vehicle and detected the VIN input wizard."
                : batteryWizardDetected
                    ? "Clicked Connect to Vehicle and the diagnostic app warned the battery voltage is less than 8 V."
                    : healthCheckCompanionAccepted
                        ? healthCheckCompanionPrintClicked
                            ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                            : "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, and answered the Health Check completion prompt."
                        : healthCheckCompanionRequested
                            ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, and clicked Health Check."
                            : healthCheckCompanionMessage is not null
                                ? $"Clicked Connect to Vehicle and detected the Vehicle Connection screen. {healthCheckCompanionMessage}"
                                : postConnectState == PostConnectState.VehicleConnection
                                    ? "Clicked Connect to Vehicle and detected the Vehicle Connection screen, but Main Menu/Health Check did not appear before timeout."
                                    : "Clicked Connect to Vehicle."
        };
        // Both server-login flags stay false on this path, and the top-level message mirrors the
        // automation result's message.
        return BuildResult(
            context.Launched,
            serverLoginClicked: false,
            loginPromptDetected: false,
            message: loginAutomationResult.Message,
            launchTarget: context.LaunchTarget,
            loginAutomationResult: loginAutomationResult);
    }

    /// <summary>
    /// Each pass clears known popups, then treats any visible post-connect state as success, even
    /// without a click. Next it may try the CDP click at most every 2 s, then the UIA click, then
    /// watches up to 4 s for the screen to change. It returns false on deadline or quarantine, and
    /// cancellation throws.
    /// </summary>
    private static async Task<bool> WaitForAndClickConnectToVehicleAsync(
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        bool preferLocalMockCdp = false)
    {
        // MinValue makes the first pass eligible for a CDP attempt at once.
        var nextLocalMockCdpAttempt = DateTimeOffset.MinValue;

        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            TryClearKnownBlockingPopups(progress);
            // Clearing popups can act on the UI, so quarantine is checked again before detection.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            if (DetectPostConnectState() != PostConnectState.None)
            {
                return true;
            }

            if (preferLocalMockCdp && DateTimeOffset.Now >= nextLocalMockCdpAttempt)
            {
                // The next attempt time is set before the call, so a slow or failing CDP click
                // still waits 2 s before it retries. When it returns false, the UIA click is still
                // tried in the same pass.
                nextLocalMockCdpAttempt = DateTimeOffset.Now.AddSeconds(2);
                var clickedWithCdp = await TryClickLocalMockConnectToVehicleWithCdpAsync(progress, cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                if (clickedWithCdp)
                {
                    return true;
                }
            }

            if (TryClickConnectToVehicle(progress))
            {
                // The transition window is 4 s but never past the outer deadline. If the deadline
                // is 3 s away, only 3 s are watched.
                var transitionDeadline = Min(deadline, DateTimeOffset.Now.AddSeconds(4));
                while (DateTimeOffset.Now < transitionDeadline)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return false;
                    }

                    if (DetectPostConnectState() != PostConnectState.None)
                    {
                        return true;
                    }

                    await Task.Delay(250, cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return false;
                    }
                }

                // The retry notice is skipped while the chassis component voltage warning window
                // is present. The outer loop retries either way.
                if (!TryFindChassisComponentVoltageWarningWindow(out _))
                {
                    progress?.Report("Connect to Vehicle click did not change screens yet; retrying.");
                }
            }

            await Task.Delay(500, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
        }

        // The final quarantine check's result is ignored; a timeout returns false regardless.
        _ = IsSensitiveUiaActionSessionQuarantined();
        return false;
    }

    /// <summary>
    /// Polls every 500 ms until the VIN wizard shows. It returns false on deadline or quarantine,
    /// and cancellation throws.
    /// </summary>
    private static async Task<bool> WaitForVehicleVinWizardAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            if (IsVehicleVinWizardVisible())
            {
                return true;
            }

            await Task.Delay(500, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
        }

        _ = IsSensitiveUiaActionSessionQuarantined();
        return false;
    }

    private static async Task<bool> WaitForVehicleVinWizardClearedAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        // Counts consecutive polls without the wizard. A single miss is not enough, because the
        // wizard can flicker between screens.
        var clearChecks = 0;

        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            if (IsVehicleVinWizardVisible())
            {
                // A reappearance resets the count. For example, the sequence visible, hidden,
                // visible, hidden, hidden returns true on the fifth poll.
                clearChecks = 0;
            }
            else
            {
                clearChecks++;
                if (clearChecks >= 2)
                {
                    return true;
                }
            }

            await Task.Delay(500, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
        }

        _ = IsSensitiveUiaActionSessionQuarantined();
        return false;
    }

    /// <summary>
    /// Waits up to PostConnectVinWizardTimeout for any post-connect state. The VIM error is handled
    /// before detection on every pass and allows at most three Back-and-retry recoveries.
    /// </summary>
    private static async Task<PostConnectState> WaitForPostConnectStateAfterConnectAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("Waiting for Vehicle Connection Wizard or Vehicle Connection screen.");

        var deadline = DateTimeOffset.Now.Add(PostConnectVinWizardTimeout);
        // The counter spans the whole wait. The fourth sighting of the error, after three
        // recoveries, reports the cable and ignition hint and returns None.
        var vimErrorRecoveries = 0;

        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return PostConnectState.None;
            }

            // "Unable to connect to VIM" takes precedence over everything else on the Vehicle
            // Connection wizard screen; the recovery is to click Back and retry.
            if (IsUnableToConnectVimErrorVisible())
            {
                if (vimErrorRecoveries >= 3)
                {
                    progress?.Report(
                        $"The 'Unable to connect to VIM' error persisted after {vimErrorRecoveries} " +
                        "Back-and-retry attempt(s). Check the vehicle interface cable and ignition, then use Continue Automation.");
                    return PostConnectState.None;
                }

                vimErrorRecoveries++;
                progress?.Report(
                    "Detected the 'Unable to connect to VIM' error; " +
                    $"clicking Back and retrying the vehicle connection (attempt {vimErrorRecoveries}/3).");
                // If Back cannot be clicked, the wait ends with None rather than polling on.
                if (!TryClickVehicleConnectionBackArrow(progress))
                {
                    return PostConnectState.None;
                }

                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return PostConnectState.None;
                }

                // Give the screen time to repaint before acting.
                await Task.Delay(VimConnectionErrorRecoverySettleDelay, cancellationToken);
                // Connect is clicked again only if the connect screen is back after the settle
                // delay. The click's result is ignored, and the next pass judges the outcome.
                if (IsConnectToVehicleScreenVisible())
                {
                    TryClickConnectToVehicle(progress);
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return PostConnectState.None;
                    }
                }

                await Task.Delay(500, cancellationToken);
                // The continue skips detection in this pass, so the retried connection is first
                // read after another 500 ms. Recoveries do not extend the deadline.
                continue;
            }

            // DetectPostConnectState returns the first match in the order VIN wizard, battery
            // wizard, Vehicle Connection screen.
            var state = DetectPostConnectState();
            if (state != PostConnectState.None)
            {
                return state;
            }

            await Task.Delay(500, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return PostConnectState.None;
            }
        }

        _ = IsSensitiveUiaActionSessionQuarantined();
        return PostConnectState.None;
    }

    /// <summary>
    /// Tries each candidate window in turn, and the first successful click wins. A window whose
    /// element cannot be clicked is reported and skipped, and false means no window yielded a
    /// click.
    /// </summary>
    private static bool TryClickConnectToVehicle(IProgress<string>? progress)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            var element = FindConnectToVehicleElement(window);
            if (element is null)
            {
                continue;
            }

            if (TryInvokeOrForegroundClick(
                    element,
                    window,
                    bringToForeground: true,
                    progress,
                    "Found Connect to Vehicle, but could not bring the diagnostic window to the foreground.",
                    GtsSensitiveActionSafety.SafeNavigation))
            {
                progress?.Report("Clicked Connect to Vehicle.");
                return true;
            }

            progress?.Report("Found Connect to Vehicle, but could not invoke or click it.");
        }

        return false;
    }

    /// <summary>
    /// Relies on FindConnectToVehicleElement, so only enabled, on-screen elements with a usable
    /// bounding rectangle count.
    /// </summary>
    private static bool IsConnectToVehicleScreenVisible()
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (FindConnectToVehicleElement(window) is not null)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsUnableToConnectVimErrorVisible()
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (ContainsUnableToConnectVimError(window))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Error text on a screen without an actionable Back arrow is ignored. Unnamed and off-screen
    /// elements are skipped, and a read that throws on one element only skips that element.
    /// </summary>
    private static bool ContainsUnableToConnectVimError(AutomationElement root)
    {
        // The error only counts while the wizard Back arrow is actionable.
        if (!IsVehicleConnectionBackArrowActionable(root))
        {
            return false;
        }

        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                if (!string.IsNullOrEmpty(name)
                    && !element.Current.IsOffscreen
                    && name.Contains(UnableToConnectVimErrorText, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// A Back arrow that is missing, off-screen, disabled or unreadable counts as not actionable.
    /// </summary>
    private static bool IsVehicleConnectionBackArrowActionable(AutomationElement root)
    {
        var back = FindByAutomationId(root, VehicleConnectionBackButtonAutomationId);
        if (back is null)
        {
            return false;
        }

        try
        {
            return !back.Current.IsOffscreen && back.Current.IsEnabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the same Back-arrow filter per window, skipping windows whose arrow is off-screen,
    /// disabled or unreadable. False means no window yielded a click.
    /// </summary>
    private static bool TryClickVehicleConnectionBackArrow(IProgress<string>? progress)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            var back = FindByAutomationId(window, VehicleConnectionBackButtonAutomationId);
            if (back is null)
            {
                continue;
            }

            try
            {
                if (back.Current.IsOffscreen || !back.Current.IsEnabled)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }

            if (TryInvokeOrForegroundClick(
                    back,
                    window,
                    bringToForeground: true,
                    progress,
                    "Found the Vehicle Connection Back arrow, but could not bring the diagnostic window to the foreground.",
                    GtsSensitiveActionSafety.SafeNavigation))
            {
                progress?.Report("Clicked the Back arrow to leave the vehicle-connection error.");
                return true;
            }

            progress?.Report("Found the Vehicle Connection Back arrow, but could not click it.");
        }

        return false;
    }

    /// <summary>
    /// The order matters when screens overlap. The VIN wizard wins over the battery wizard, and
    /// both win over the Vehicle Connection screen, whose own check also excludes the VIN wizard.
    /// </summary>
    private static PostConnectState DetectPostConnectState()
    {
        if (IsVehicleVinWizardVisible())
        {
            return PostConnectState.VehicleVinWizard;
        }

        if (IsBatteryVoltageLowWizardVisible())
        {
            return PostConnectState.BatteryVoltageLowWizard;
        }

        if (IsVehicleConnectionScreenVisible())
        {
            return PostConnectState.VehicleConnection;
        }

        return PostConnectState.None;
    }

    /// <summary>
    /// Ranks matches in four tiers: exact name and actionable, exact name and static, contained
    /// name and actionable, contained name and static. Within a tier, the first element in
    /// descendant order wins, and an exact name goes only into the exact tiers.
    /// </summary>
    private static AutomationElement? FindConnectToVehicleElement(AutomationElement root)
    {
        AutomationElement? exactActionable = null;
        AutomationElement? exactStatic = null;
        AutomationElement? looseActionable = null;
        AutomationElement? looseStatic = null;

        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var isExactName = name.Equals("Connect to Vehicle", StringComparison.OrdinalIgnoreCase);
                var containsName = name.Contains("Connect to Vehicle", StringComparison.OrdinalIgnoreCase);
                if (!isExactName && !containsName)
                {
                    continue;
                }

                // Disabled, off-screen, or rectangle-less matches are never returned, even as a
                // last resort.
                if (!element.Current.IsEnabled
                    || element.Current.IsOffscreen
                    || !HasUsableBoundingRectangle(element))
                {
                    continue;
                }

                var actionable = IsActionable(element);
                if (isExactName)
                {
                    // ??= keeps the first element found for a slot. Assigning null to an unset
                    // slot leaves it unset, so a static element never fills the actionable slot,
                    // and an actionable one never fills the static slot.
                    exactActionable ??= actionable ? element : null;
                    exactStatic ??= actionable ? null : element;
                }
                else
                {
                    looseActionable ??= actionable ? element : null;
                    looseStatic ??= actionable ? null : element;
                }
            }
            catch
            {
            }
        }

        // For example, a static label "Connect to Vehicle" and a button "Connect to Vehicle (USB)"
        // return the label, because an exact static match outranks a contained actionable one.
        return exactActionable ?? exactStatic ?? looseActionable ?? looseStatic;
    }

    /// <summary>
    /// True as soon as any candidate window contains the VIN wizard.
    /// </summary>
    private static bool IsVehicleVinWizardVisible()
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (ContainsVehicleVinWizard(window))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsVehicleConnectionScreenVisible()
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (ContainsVehicleConnectionScreen(window))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recognized only with no progress overlay, no VIN wizard and no VIM error present. It then
    /// needs a heading, an on-screen Next button, and either the confirm instruction or at least
    /// three confirmation field labels.
    /// </summary>
    private static bool ContainsVehicleConnectionScreen(AutomationElement root)
    {
        if (ContainsVehicleConnectionProgressOverlay(root))
        {
            return false;
        }

        if (ContainsVehicleVinWizard(root))
        {
            return false;
        }

        if (ContainsUnableToConnectVimError(root))
        {
            return false;
        }

        var hasVehicleConnectionHeading = false;
        var hasConfirmInstruction = false;
        var hasNextButton = false;
        var confirmationFieldCount = 0;

        try
        {
            // The root's own name can supply the heading. Names that mention the wizard or
            // "Connect to Vehicle" are excluded, so those screens do not pass as Vehicle
            // Connection.
            var rootName = root.Current.Name;
            if (rootName.Contains("Vehicle Connection", StringComparison.OrdinalIgnoreCase)
                && !rootName.Contains("Vehicle Connection Wizard", StringComparison.OrdinalIgnoreCase)
                && !rootName.Contains("Connect to Vehicle", StringComparison.OrdinalIgnoreCase))
            {
                hasVehicleConnectionHeading = true;
            }
        }
        catch
        {
        }

        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                if (name.Contains("Vehicle Connection", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Vehicle Connection Wizard", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Connect to Vehicle", StringComparison.OrdinalIgnoreCase))
                {
                    hasVehicleConnectionHeading = true;
                }

                if (name.Contains("Confirm the Information", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("press Next", StringComparison.OrdinalIgnoreCase))
                {
                    hasConfirmInstruction = true;
                }

                if (name.Equals("Next", StringComparison.OrdinalIgnoreCase)
                    && element.Current.ControlType == ControlType.Button
                    && !element.Current.IsOffscreen)
                {
                    hasNextButton = true;
                }

                // Each element whose name has one of these prefixes adds one. For example,
                // "Division:", "Model:" and "Engine:" reach the threshold of three without the
                // instruction text.
                if (name.StartsWith("Division:", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Model:", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Model Year:", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Engine:", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Option:", StringComparison.OrdinalIgnoreCase))
                {
                    confirmationFieldCount++;
                }
            }
            catch
            {
            }
        }

        // All three conditions must hold, so a heading with field labels but no visible Next
        // button is not the screen.
        return hasVehicleConnectionHeading
            && hasNextButton
            && (hasConfirmInstruction || confirmationFieldCount >= 3);
    }

    private static bool IsVehicleConnectionProgressOverlayVisible()
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (ContainsVehicleConnectionProgressOverlay(window))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the root name first, then every descendant, and returns on the first match.
    /// Unreadable names are skipped.
    /// </summary>
    private static bool ContainsVehicleConnectionProgressOverlay(AutomationElement root)
    {
        try
        {
            var rootName = root.Current.Name;
            if (IsVehicleConnectionProgressOverlayText(rootName))
            {
                return true;
            }
        }
        catch
        {
        }

        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                if (IsVehicleConnectionProgressOverlayText(name))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    internal static bool IsVehicleConnectionProgressOverlayText(string text)
    {
        // && binds tighter than ||, so a match is either the fixed code string alone, or both
        // "Vehicle Connection Wizard" and "Please Wait". "Vehicle Connection Wizard" by itself
        // returns false.
        return text.Contains("S301-DL-019", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Vehicle Connection Wizard", StringComparison.OrdinalIgnoreCase)
            && text.Contains("Please Wait", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Discards the obstruction message; the caller sees only whether Next was clicked.
    /// </summary>
    private static bool TryClickVehicleConnectionNext(IProgress<string>? progress)
    {
        return TryClickVehicleConnectionNext(progress, out _);
    }

    /// <summary>
    /// For each window showing the Vehicle Connection screen, it first settles the Option
    /// dropdowns. An obstruction message stops the whole search with false, while a false without a
    /// message only skips that window.
    /// </summary>
    private static bool TryClickVehicleConnectionNext(IProgress<string>? progress, out string? optionObstruction)
    {
        optionObstruction = null;
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (!ContainsVehicleConnectionScreen(window))
            {
                continue;
            }

            if (!TryEnsureVehicleConnectionOptionsSelected(window, progress, out optionObstruction))
            {
                if (optionObstruction is null)
                {
                    continue;
                }

                progress?.Report(optionObstruction);
                return false;
            }

            // Prefers a button named exactly "Next" and falls back to FindElementByNameContains.
            var next = FindButtonByExactName(window, "Next") ?? FindElementByNameContains(window, "Next", true);
            var waitDeadline = DateTimeOffset.Now.AddSeconds(3);
            while (next is null && DateTimeOffset.Now < waitDeadline)
            {
                // Thread.Sleep blocks the calling thread for up to about 3 s while Next is looked
                // up again every 250 ms.
                Thread.Sleep(250);
                next = FindButtonByExactName(window, "Next") ?? FindElementByNameContains(window, "Next", true);
            }

            if (next is null)
            {
                progress?.Report("Detected Vehicle Connection screen, but an enabled Next button was not found.");
                continue;
            }

            // Next uses the Conservative safety level, while the Connect and Back clicks use
            // SafeNavigation.
            if (TryInvokeOrForegroundClick(
                    next,
                    window,
                    bringToForeground: true,
                    progress,
                    "Detected Vehicle Connection screen, but could not bring the diagnostic app to the foreground.",
                    GtsSensitiveActionSafety.Conservative))
            {
                progress?.Report("Clicked Next on the Vehicle Connection screen.");
                return true;
            }

            progress?.Report("Detected Vehicle Connection screen, but could not click Next.");
        }

        return false;
    }

    /// <summary>
    /// Runs up to four passes. Each pass touches only enabled, on-screen combos whose value the
    /// policy calls a placeholder. A pass that selects nothing ends the method: true if nothing
    /// needed a retry, false with no obstruction otherwise. A pass that selects something waits 250
    /// ms and rescans. For example, pass 0 fills one combo and pass 1 finds no placeholders, so the
    /// result is true. Four passes that each select something end in false.
    /// </summary>
    private static bool TryEnsureVehicleConnectionOptionsSelected(
        AutomationElement window,
        IProgress<string>? progress,
        out string? optionObstruction)
    {
        optionObstruction = null;
        for (var pass = 0; pass < 4; pass++)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            var selectedAny = false;
            var retry = false;
            foreach (var combo in FindVehicleConnectionOptionCombos(window))
            {
                var current = TryReadComboValue(combo);
                if (!GtsVehicleConnectionOptionPolicy.IsPlaceholderValue(current))
                {
                    continue;
                }

                var options = ReadComboOptionNames(combo);
                // A combo is expanded only when no items can be read at first. Its items are then
                // polled every 400 ms for up to 5 s.
                if (options.Count == 0 && TryExpandWithDeadline(combo))
                {
                    var waitEnd = DateTimeOffset.Now.AddSeconds(5);
                    while (options.Count == 0 && DateTimeOffset.Now < waitEnd)
                    {
                        Thread.Sleep(400);
                        options = ReadComboOptionNames(combo);
                    }
                }

                // An unreadable list stops everything with an obstruction message. The combo is
                // collapsed first, so it is not left open.
                if (options.Count == 0)
                {
                    optionObstruction = "The Vehicle Connection screen has an Option dropdown whose choices could not "
                        + "be read from the screen. Select the correct option in the diagnostic app, then use "
                        + "Continue Automation.";
                    TryCollapseWithDeadline(combo);
                    return false;
                }

                // The policy chooses from the current value and the item names. Unrecognized stops
                // with its reason placed inside the user-facing message.
                var decision = GtsVehicleConnectionOptionPolicy.Decide(current, options);
                if (decision.Kind == GtsVehicleConnectionOptionDecisionKind.Unrecognized)
                {
                    optionObstruction = "The Vehicle Connection screen needs a manual Option choice. "
                        + decision.Reason + " Select the correct option in the diagnostic app, then use "
                        + "Continue Automation.";
                    TryCollapseWithDeadline(combo);
                    return false;
                }

                // Any other decision kind, or a null label, leaves this combo untouched and marks
                // neither a selection nor a retry.
                if (decision.Kind == GtsVehicleConnectionOptionDecisionKind.SelectWithVariant
                    && decision.LabelToSelect is not null)
                {
                    var target = FindComboOptionItem(combo, decision.LabelToSelect);
                    if (target is null)
                    {
                        progress?.Report($"Found the Vehicle Connection Option dropdown, but the '{decision.LabelToSelect}' entry was not reachable; retrying.");
                        retry = true;
                        // continue moves to the next combo, not the next pass. The retry flag
                        // makes this pass's outcome false when nothing else was selected.
                        continue;
                    }

                    if (!TrySelectWithDeadline(target))
                    {
                        progress?.Report($"Could not select '{decision.LabelToSelect}' in the Vehicle Connection Option dropdown; retrying.");
                        retry = true;
                        continue;
                    }

                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return false;
                    }

                    // The combo is collapsed before the value is read back, and readback waits up
                    // to 2 s.
                    TryCollapseWithDeadline(combo);
                    if (!WaitForComboValue(combo, decision.LabelToSelect, TimeSpan.FromSeconds(2)))
                    {
                        progress?.Report($"Selected '{decision.LabelToSelect}' in the Vehicle Connection Option dropdown, but the value did not read back; retrying.");
                        retry = true;
                        continue;
                    }

                    progress?.Report($"Selected '{decision.LabelToSelect}' on the Vehicle Connection screen (defaulting to the 'w/' option).");
                    selectedAny = true;
                }
            }

            if (!selectedAny)
            {
                return !retry;
            }

            Thread.Sleep(250);
        }

        return false;
    }

    /// <summary>
    /// Finds every ComboBox descendant and keeps the enabled, on-screen ones. A failing search
    /// yields an empty or partial list instead of throwing.
    /// </summary>
    private static List<AutomationElement> FindVehicleConnectionOptionCombos(AutomationElement window)
    {
        var combos = new List<AutomationElement>();
        try
        {
            var found = window.FindAll(TreeScope.Descendants, new PropertyCondition(
                AutomationElement.ControlTypeProperty,
                ControlType.ComboBox));
            foreach (AutomationElement element in found)
            {
                try
                {
                    if (element.Current.IsEnabled && !element.Current.IsOffscreen)
                    {
                        combos.Add(element);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return combos;
    }

    /// <summary>
    /// Reads ValuePattern first and falls back to the name of the selected ListItem. Null means
    /// neither way worked, and that null goes to the placeholder check unchanged.
    /// </summary>
    private static string? TryReadComboValue(AutomationElement combo)
    {
        try
        {
            if (combo.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern)
                && valuePattern is ValuePattern value)
            {
                return value.Current.Value;
            }
        }
        catch
        {
        }

        // Without a ValuePattern, the selection is read from the currently selected item child.
        try
        {
            foreach (var item in FindComboOptionItems(combo))
            {
                if (item.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selectionPattern)
                    && selectionPattern is SelectionItemPattern selection
                    && selection.Current.IsSelected)
                {
                    return item.Current.Name;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Collects every ListItem below the combo, nested ones included. Failures yield whatever was
    /// collected so far.
    /// </summary>
    private static List<AutomationElement> FindComboOptionItems(AutomationElement combo)
    {
        var items = new List<AutomationElement>();
        try
        {
            var found = combo.FindAll(TreeScope.Descendants, new PropertyCondition(
                AutomationElement.ControlTypeProperty,
                ControlType.ListItem));
            foreach (AutomationElement item in found)
            {
                items.Add(item);
            }
        }
        catch
        {
        }

        return items;
    }

    /// <summary>
    /// Blank and unreadable names are dropped, so an empty list can mean the items exist but are
    /// unnamed.
    /// </summary>
    private static List<string> ReadComboOptionNames(AutomationElement combo)
    {
        var names = new List<string>();
        foreach (var item in FindComboOptionItems(combo))
        {
            try
            {
                var name = item.Current.Name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name);
                }
            }
            catch
            {
            }
        }

        return names;
    }

    /// <summary>
    /// Names are compared trimmed and case-insensitively, and the first matching item is returned.
    /// </summary>
    private static AutomationElement? FindComboOptionItem(AutomationElement combo, string label)
    {
        foreach (var item in FindComboOptionItems(combo))
        {
            try
            {
                if (string.Equals(item.Current.Name?.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Polls every 100 ms. A null value never matches, so an unreadable combo waits out the full
    /// timeout.
    /// </summary>
    private static bool WaitForComboValue(AutomationElement combo, string expected, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.Now.Add(timeout);
        while (DateTimeOffset.Now < deadline)
        {
            var value = TryReadComboValue(combo);
            if (value is not null && string.Equals(value.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            Thread.Sleep(100);
        }

        return false;
    }

    /// <summary>
    /// Collapses through the sensitive-action lease, so the dispatch is guarded like a click.
    /// Returns true when the control was already collapsed or the collapse was dispatched.
    /// </summary>
    private static bool TryCollapseWithDeadline(AutomationElement element)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element, null);
        var alreadyCollapsed = false;

        var result = RunSensitiveUiaActionWithDeadline(
            lease =>
            {
                if (lease.IsTimedOut)
                {
                    return UiaActionDispatchResult.NotDispatched;
                }

                // Treats a control that is unusable or no longer expanded as already collapsed, so
                // a dropdown that closed on its own counts as success without sending another
                // action. Nothing is dispatched then, so the lease stays uncommitted.
                if (!IsElementEnabled(element)
                    || !IsControlCurrentlyExpanded(element))
                {
                    alreadyCollapsed = true;
                    return UiaActionDispatchResult.NotDispatched;
                }

                // The timeout and expansion checks repeat just before the collapse because the
                // state can change between the first check and the action.
                if (lease.IsTimedOut)
                {
                    return UiaActionDispatchResult.NotDispatched;
                }

                if (!IsElementEnabled(element)
                    || !IsControlCurrentlyExpanded(element))
                {
                    alreadyCollapsed = true;
                    return UiaActionDispatchResult.NotDispatched;
                }

                // A ComboBox is collapsed through ExpandCollapsePattern, and any other control is
                // toggled.
                var collapse = element.Current.ControlType == ControlType.ComboBox
                    ? TryCollapse(element)
                    : TryToggle(element);
                // A control without the needed pattern is not dispatched, so the method returns
                // false unless it had been seen as already collapsed.
                if (collapse is null)
                {
                    return UiaActionDispatchResult.NotDispatched;
                }

                // The wrapper lets an InvalidOperationException from the collapse count as success
                // when the control ends up collapsed.
                return TryDispatchSensitiveUiaAction(
                    lease,
                    actionBoundaryGuard,
                    () => CollapseWithVerifiedPostcondition(
                        collapse,
                        () => !IsControlCurrentlyExpanded(element)));
            },
            actionSafety: GtsSensitiveActionSafety.Conservative,
            actionName: "TryCollapseWithDeadline");

        // alreadyCollapsed is set inside the lambda and can be true even when the lease reports
        // nothing dispatched.
        return alreadyCollapsed || result == UiaActionDispatchResult.Dispatched;
    }

    /// <summary>The Collapse of the element's ExpandCollapsePattern, not yet called; null when it has none.</summary>
    private static Action? TryCollapse(AutomationElement element)
        => element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var pattern)
           && pattern is ExpandCollapsePattern expandCollapse
            ? expandCollapse.Collapse
            : null;

    /// <summary>The Toggle of the element's TogglePattern, not yet called; null when it has none.</summary>
    private static Action? TryToggle(AutomationElement element)
        => element.TryGetCurrentPattern(TogglePattern.Pattern, out var pattern)
           && pattern is TogglePattern toggle
            ? toggle.Toggle
            : null;

    /// <summary>Expanded or partly expanded through ExpandCollapsePattern; unreadable counts as not expanded.</summary>
    private static bool IsControlCurrentlyExpanded(AutomationElement element)
    {
        // A throw here counts as not expanded, so TryCollapseWithDeadline treats a control that
        // vanished as already collapsed.
        try
        {
            return element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var pattern)
                   && pattern is ExpandCollapsePattern expandCollapse
                   && expandCollapse.Current.ExpandCollapseState
                       is ExpandCollapseState.Expanded or ExpandCollapseState.PartiallyExpanded;
        }
        catch
        {
            return false;
        }
    }

    // Verify the exact control's exit state before treating a throwing collapse as success.
    internal static void CollapseWithVerifiedPostcondition(Action collapse, Func<bool> isExactControlCollapsed)
    {
        try
        {
            collapse();
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException is checked, and other exceptions propagate. The
            // rethrow keeps the original exception when the control is still expanded.
            if (!isExactControlCollapsed())
            {
                throw;
            }
        }
    }
}
