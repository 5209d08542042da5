/*
 * Drives the diagnostic app after login through UI Automation and, for the local mock, through a
 * CDP browser session. It waits out post-login prompts, clicks Connect to Vehicle, classifies the
 * screen that follows and, when no VIN or low-battery wizard blocks the way, advances to Health
 * Check. The post-login, mock-CDP, VIN-retry, VIN-submit and Vehicle Connection entry points share
 * this sequence. Each folds its flags into a LoginAutomationResult whose Message comes from a
 * priority chain of conditions. The post-login and mock-CDP paths re-check the session quarantine
 * after each awaited stage, so a quarantine raised mid-flow stops further actions.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Threading;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Makes a combo box show target in up to three stages. It returns at once if the current value
    /// already matches. Otherwise it selects the matching list item and polls up to 2 seconds for
    /// the value. A final read follows in case the value changed after the poll gave up. Only when
    /// all three fail does it report a warning and return false; that warning says the flow
    /// continues to Server Login.
    /// </summary>
    private static bool EnsureComboBoxSelection(AutomationElement combo, string target, string label, IProgress<string>? progress)
    {
        // The value may be null when it can't be read, so the match helper must accept null.
        var current = TryGetElementValue(combo);
        if (GtsStartPageOptionNameMatches(current, target))
        {
            progress?.Report($"{label} already set to '{target}'.");
            return true;
        }

        // A null current value is shown as "(unknown)" in the report.
        progress?.Report($"{label} is '{current ?? "(unknown)"}'; selecting '{target}'.");
        if (TrySelectComboBoxOption(combo, target) && WaitForComboBoxValue(combo, target, TimeSpan.FromSeconds(2)))
        {
            progress?.Report($"{label} set to '{target}'.");
            return true;
        }

        // Selection can report failure even though the value did change, for example when the
        // click landed but the 2-second poll ran out, so one more read decides before warning.
        if (GtsStartPageOptionNameMatches(TryGetElementValue(combo), target))
        {
            progress?.Report($"{label} set to '{target}'.");
            return true;
        }

        progress?.Report($"WARNING: could not set {label} to '{target}' (still '{TryGetElementValue(combo) ?? "unknown"}'). " +
                         "Continuing to Server Login; confirm the dropdown manually.");
        return false;
    }

    /// <summary>
    /// Scans the items already present in the tree first. If none is selected, it expands the
    /// combo, waits 150 ms for the list to fill in, and scans again, so lists whose items appear
    /// only once open are still covered.
    /// </summary>
    private static bool TrySelectComboBoxOption(AutomationElement combo, string target)
    {
        if (TrySelectListItemByName(combo, target))
            return true;

        // The expand result is ignored; the second scan decides success.
        TryExpandWithDeadline(combo);
        Thread.Sleep(150);
        return TrySelectListItemByName(combo, target);
    }

    /// <summary>
    /// Walks every ListItem descendant of root and acts on each item whose name matches target, in
    /// tree order, until one succeeds. For each match it scrolls the item into view, tries
    /// selection within a deadline, then falls back to invoke or click under the conservative
    /// safety level. A failed match moves on to the next matching item.
    /// </summary>
    private static bool TrySelectListItemByName(AutomationElement root, string target)
    {
        try
        {
            foreach (AutomationElement item in root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)))
            {
                string? name;
                // Reading Current can throw once an element is gone; that item is skipped instead
                // of ending the scan.
                try { name = item.Current.Name; } catch { continue; }
                if (!GtsStartPageOptionNameMatches(name, target)) continue;

                // Scrolling first helps when the matching item sits outside the visible part of a
                // long list.
                TryScrollIntoView(item);
                if (TrySelectWithDeadline(item))
                    return true;
                if (TryInvokeOrClick(item, true, null, GtsSensitiveActionSafety.Conservative))
                    return true;
            }
        }
        catch
        {
            // Combo may have closed mid-scan.
        }

        return false;
    }

    /// <summary>
    /// Polls the combo's value every 50 ms until it matches target or the timeout passes. With the
    /// 2-second timeout used above that is about 40 reads. The check runs before each sleep, so a
    /// value that is already set returns on the first read. A zero or negative timeout returns
    /// false without reading.
    /// </summary>
    private static bool WaitForComboBoxValue(AutomationElement combo, string target, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.Now.Add(timeout);
        while (DateTimeOffset.Now < deadline)
        {
            if (GtsStartPageOptionNameMatches(TryGetElementValue(combo), target))
                return true;

            Thread.Sleep(50);
        }

        return false;
    }

    /// <summary>
    /// Continues a completed login through the rest of the diagnostic flow and returns the login
    /// result enriched with what happened. It waits up to two minutes for prompts to clear and
    /// Connect to Vehicle to be clicked. It classifies the post-connect state only if the click
    /// happened, and tries Health Check only when neither wizard appeared. After every stage a
    /// quarantine returns early, carrying only the flags gathered so far.
    /// </summary>
    private async Task<LoginAutomationResult> CompletePostLoginAsync(
        LoginAutomationResult loginResult,
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Checked before any UI action; on quarantine only the Message of the incoming result is
        // replaced.
        if (IsSensitiveUiaActionSessionQuarantined())
            return loginResult with { Message = GetSensitiveUiaActionQuarantineMessage() };

        // One fixed two-minute deadline covers the whole post-login wait, including license
        // caution handling. The local-mock MFA setting is passed on as the preference for the CDP
        // click path.
        var postLoginDeadline = DateTimeOffset.Now.AddMinutes(2);
        var (licenseAccepted, connectClicked) = await WaitForPostLoginAndClickConnectAsync(postLoginDeadline, progress, cancellationToken, ShouldAutoSubmitLocalMockMfa());

        if (IsSensitiveUiaActionSessionQuarantined())
            return loginResult with { Message = GetSensitiveUiaActionQuarantineMessage(), LicenseCautionAccepted = licenseAccepted };

        // Without a click there is nothing to classify, so the state stays None and the Health
        // Check step below is skipped.
        var postConnectState = connectClicked
            ? await WaitForPostConnectStateAfterConnectAsync(progress, cancellationToken)
            : PostConnectState.None;

        if (IsSensitiveUiaActionSessionQuarantined())
            return loginResult with
            {
                Message = GetSensitiveUiaActionQuarantineMessage(),
                LicenseCautionAccepted = licenseAccepted,
                ConnectToVehicleClicked = connectClicked
            };

        // These two states are mutually exclusive since both come from the same enum value.
        var vinWizardDetected = postConnectState == PostConnectState.VehicleVinWizard;
        var batteryWizardDetected = postConnectState == PostConnectState.BatteryVoltageLowWizard;
        // Health Check is attempted only after a click that led to neither wizard. The flag passed
        // in says whether the Vehicle Connection screen was already seen. The fallback tuple has
        // all flags false and no error, and its names must match the tuple returned by
        // TryAdvanceToHealthCheckAfterConnectAsync.
        var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, postConnectError) = connectClicked && !vinWizardDetected && !batteryWizardDetected
            ? await TryAdvanceToHealthCheckAfterConnectAsync(
                postConnectState == PostConnectState.VehicleConnection,
                workflowStepExecution,
                progress,
                DateTimeOffset.Now.Add(MainMenuAfterVehicleConnectionTimeout),
                cancellationToken)
            : (HealthCheckClicked: false, HealthCheckCompletionAccepted: false, HealthCheckPrintClicked: false, Error: null);

        if (IsSensitiveUiaActionSessionQuarantined())
            return loginResult with
            {
                Message = GetSensitiveUiaActionQuarantineMessage(),
                LicenseCautionAccepted = licenseAccepted,
                ConnectToVehicleClicked = connectClicked,
                VehicleVinWizardDetected = vinWizardDetected,
                BatteryVoltageLowWizardDetected = batteryWizardDetected
            };

        // A low-battery wizard can appear after the post-connect wait ended, so it is checked
        // again whenever Health Check was not reached. Once Health Check was clicked this check is
        // not made.
        batteryWizardDetected |= !healthCheckClicked && IsBatteryVoltageLowWizardVisible();

        // The message starts with the login text and appends sentences joined by single spaces.
        // Example: caution accepted, Connect clicked, Health Check clicked with no completion
        // prompt gives the login text, then the caution sentence, then the "clicked Health Check"
        // sentence.
        var messages = new List<string> { loginResult.Message };
        if (licenseAccepted)
            messages.Add("Accepted the diagnostic app license expiration caution dialog.");
        if (!connectClicked)
            messages.Add("Could not find or click Connect to Vehicle before timeout.");
        if (connectClicked)
        {
            // Only the first true case is reported, in this order: VIN wizard, low battery,
            // completion prompt (with or without Print), Health Check click, post-connect error,
            // Vehicle Connection seen but timed out, then the bare click.
            messages.Add(vinWizardDetected
                ? "Clicked Connect to Vehicle and detected the VIN input wizard."
                : batteryWizardDetected
                    ? "Clicked Connect to Vehicle and the diagnostic app warned the battery voltage is less than 8 V."
                    : healthCheckCompletionAccepted
                        ? healthCheckPrintClicked
                            ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                            : "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, and answered the Health Check completion prompt."
                    : healthCheckClicked
                        ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, and clicked Health Check."
                        : postConnectError != null
                            ? "Clicked Connect to Vehicle and detected the Vehicle Connection screen. " + postConnectError
                            : postConnectState == PostConnectState.VehicleConnection
                                ? "Clicked Connect to Vehicle and detected the Vehicle Connection screen, but Main Menu/Health Check did not appear before timeout."
                                : "Clicked Connect to Vehicle.");
        }
        // A VIN wizard therefore yields two sentences, the click sentence above and this screen
        // sentence.
        if (vinWizardDetected)
            messages.Add("Detected the Vehicle Connection Wizard VIN input screen.");

        return loginResult with
        {
            Message = string.Join(" ", messages),
            LicenseCautionAccepted = licenseAccepted,
            ConnectToVehicleClicked = connectClicked,
            VehicleVinWizardDetected = vinWizardDetected,
            BatteryVoltageLowWizardDetected = batteryWizardDetected,
            HealthCheckClicked = healthCheckClicked,
            HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
            HealthCheckPrintClicked = healthCheckPrintClicked
        };
    }

    /// <summary>
    /// Polls until the deadline for the app to settle after login. Each pass dismisses the
    /// save-password and external-app-access prompts, then tries the license caution. A pass that
    /// dismisses a caution skips the Connect attempt and polls again after UiSettleDelay. Any other
    /// pass spends at most 4 seconds looking for Connect to Vehicle. licenseAccepted stays true
    /// once set and is returned even when no click ever happens.
    /// </summary>
    private static async Task<(bool LicenseAccepted, bool ConnectClicked)> WaitForPostLoginAndClickConnectAsync(
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        bool preferLocalMockCdp = false)
    {
        var licenseAccepted = false;
        if (IsSensitiveUiaActionSessionQuarantined())
            return (licenseAccepted, false);

        progress?.Report("Waiting for post-login diagnostic state.");
        // A progress line every 10 seconds shows that a long wait is still alive; the timer
        // restarts after each report.
        var nextWaitingProgress = DateTimeOffset.Now.AddSeconds(10);

        while (DateTimeOffset.Now < deadline)
        {
            // Cancellation throws out of this method instead of returning a tuple; the Task.Delay
            // calls below behave the same way.
            cancellationToken.ThrowIfCancellationRequested();

            if (IsSensitiveUiaActionSessionQuarantined())
                return (licenseAccepted, false);

            if (DateTimeOffset.Now >= nextWaitingProgress)
            {
                progress?.Report("Still waiting for the diagnostic app to finish login handoff and show Connect to Vehicle.");
                nextWaitingProgress = DateTimeOffset.Now.AddSeconds(10);
            }

            // These prompts can appear at any point during the handoff, so both are tried on every
            // pass; their results don't affect the loop.
            TryDismissSavePasswordPrompt(progress);
            TryAcceptExternalAppAccessPrompt(progress);

            if (IsSensitiveUiaActionSessionQuarantined())
                return (licenseAccepted, false);

            // Accepting the caution is an action, so quarantine is checked again right after it.
            var dismissedLicenseCaution = TryAcceptLicenseCaution(progress);

            if (IsSensitiveUiaActionSessionQuarantined())
                return (licenseAccepted, false);

            // After a caution, more dialogs may follow, so the loop restarts instead of looking
            // for Connect on this pass.
            if (dismissedLicenseCaution)
            {
                licenseAccepted = true;
                await Task.Delay(UiSettleDelay, cancellationToken);

                if (IsSensitiveUiaActionSessionQuarantined())
                    return (licenseAccepted, false);

                continue;
            }

            // Min keeps the inner attempt inside the overall deadline. With 3 seconds left it gets
            // 3, not 4.
            var shortDeadline = Min(deadline, DateTimeOffset.Now.AddSeconds(4));
            var connectClicked = await WaitForAndClickConnectToVehicleAsync(shortDeadline, progress, cancellationToken, preferLocalMockCdp);

            if (IsSensitiveUiaActionSessionQuarantined())
                return (licenseAccepted, false);

            if (connectClicked)
                return (licenseAccepted, true);

            // A short pause between passes keeps the loop from polling continuously when Connect
            // wasn't found.
            await Task.Delay(FastPollDelay, cancellationToken);

            if (IsSensitiveUiaActionSessionQuarantined())
                return (licenseAccepted, false);
        }

        IsSensitiveUiaActionSessionQuarantined();
        return (licenseAccepted, false);
    }

    /// <summary>
    /// Returns the first candidate top-level window whose own name or descendants carry all four
    /// warning signals. When none match, window is null despite its type, so callers must test the
    /// bool first.
    /// </summary>
    private static bool TryFindChassisComponentVoltageWarningWindow(out AutomationElement window)
    {
        foreach (var candidate in FindCandidateTopLevelWindows())
        {
            if (ContainsChassisComponentVoltageWarning(candidate))
            {
                window = candidate;
                return true;
            }
        }

        window = null!;
        return false;
    }

    /// <summary>
    /// Signals accumulate across elements, so each can come from a different one. For example, a
    /// title holding "Chassis Component", one label holding "DTC", another "Learning Value" and a
    /// third "battery voltage" together count as a match. The scan returns as soon as all four are
    /// set, and an element that throws on read is skipped.
    /// </summary>
    private static bool ContainsChassisComponentVoltageWarning(AutomationElement root)
    {
        var foundChassisComponent = false;
        var foundDtc = false;
        var foundLearningValues = false;
        var foundBatteryVoltage = false;

        try
        {
            // The root's own name is tested first, so a window whose title carries every signal
            // needs no descendant walk.
            var current = root.Current;
            UpdateChassisComponentVoltageWarningSignals(current.Name, ref foundChassisComponent, ref foundDtc, ref foundLearningValues, ref foundBatteryVoltage);
            if (IsChassisComponentVoltageWarning(foundChassisComponent, foundDtc, foundLearningValues, foundBatteryVoltage))
                return true;
        }
        catch
        {
        }

        // Flags set by the root's name carry into this loop, so the root and its descendants count
        // together.
        foreach (var element in FindDescendants(root))
        {
            try
            {
                var current = element.Current;
                UpdateChassisComponentVoltageWarningSignals(current.Name, ref foundChassisComponent, ref foundDtc, ref foundLearningValues, ref foundBatteryVoltage);
                if (IsChassisComponentVoltageWarning(foundChassisComponent, foundDtc, foundLearningValues, foundBatteryVoltage))
                    return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Single-text form: all four signals must appear in the same string. "Chassis Component DTC
    /// and Learning Values need battery voltage" gives true; remove "DTC" and it gives false.
    /// </summary>
    internal static bool ContainsChassisComponentVoltageWarningSignal(string? text)
    {
        var foundChassisComponent = false;
        var foundDtc = false;
        var foundLearningValues = false;
        var foundBatteryVoltage = false;
        UpdateChassisComponentVoltageWarningSignals(text, ref foundChassisComponent, ref foundDtc, ref foundLearningValues, ref foundBatteryVoltage);
        return IsChassisComponentVoltageWarning(foundChassisComponent, foundDtc, foundLearningValues, foundBatteryVoltage);
    }

    /// <summary>
    /// All four flags are required; any false flag gives false.
    /// </summary>
    internal static bool IsChassisComponentVoltageWarning(
        bool foundChassisComponent,
        bool foundDtc,
        bool foundLearningValues,
        bool foundBatteryVoltage)
    {
        return foundChassisComponent
            && foundDtc
            && foundLearningValues
            && foundBatteryVoltage;
    }

    /// <summary>
    /// Only ever sets flags to true and never clears them, so repeated calls OR their results
    /// across texts. Matching is a case-insensitive substring test, so "Learning Value" also
    /// matches "Learning Values", and "DTC" matches inside longer words.
    /// </summary>
    internal static void UpdateChassisComponentVoltageWarningSignals(
        string? text,
        ref bool foundChassisComponent,
        ref bool foundDtc,
        ref bool foundLearningValues,
        ref bool foundBatteryVoltage)
    {
        if (text!.Contains("Chassis Component", StringComparison.OrdinalIgnoreCase))
            foundChassisComponent = true;

        if (text!.Contains("DTC", StringComparison.OrdinalIgnoreCase))
            foundDtc = true;

        if (text!.Contains("Learning Value", StringComparison.OrdinalIgnoreCase))
            foundLearningValues = true;

        // Any text containing "battery voltage", including the longer "sufficient battery
        // voltage", sets this flag.
        if (text!.Contains("sufficient battery voltage", StringComparison.OrdinalIgnoreCase) || text!.Contains("battery voltage", StringComparison.OrdinalIgnoreCase))
            foundBatteryVoltage = true;
    }

    /// <summary>
    /// Resume handler that clicks Connect to Vehicle through CDP, for the local mock target only.
    /// It returns null when the target isn't the mock or no click happened, and a quarantine result
    /// whenever a quarantine is seen. After the click it runs the same post-connect sequence as the
    /// post-login path, starting from an empty result with ConnectToVehicleClicked set and no
    /// license flag.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeLocalMockCdpConnectToVehicleAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        // A quarantined session refuses every further action, including a kind the mock CDP path normally owns.
        if (IsSensitiveUiaActionSessionQuarantined())
            return CreateSensitiveUiaActionQuarantineResult(context.Launched, context.LaunchTarget);

        if (!IsLocalMockLaunchTarget(context.LaunchTarget))
            return null;

        // The quarantine can be raised during this await, so it is checked before the null return
        // below.
        var connected = await TryClickLocalMockConnectToVehicleWithCdpAsync(context.Progress, context.CancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
            return CreateSensitiveUiaActionQuarantineResult(context.Launched, context.LaunchTarget);
        if (!connected)
            return null;

        context.Progress?.Report($"Detected {entry.ContractName} through mock CDP; executing {entry.PrimaryAction}.");

        var postConnectState = await WaitForPostConnectStateAfterConnectAsync(context.Progress, context.CancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
            return CreateSensitiveUiaActionQuarantineResult(context.Launched, context.LaunchTarget);
        var vinWizardDetected = postConnectState == PostConnectState.VehicleVinWizard;
        var batteryWizardDetected = postConnectState == PostConnectState.BatteryVoltageLowWizard;
        // The click is already known to have happened, so only a wizard state skips Health Check
        // here.
        var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, postConnectError) = vinWizardDetected || batteryWizardDetected
            ? (HealthCheckClicked: false, HealthCheckCompletionAccepted: false, HealthCheckPrintClicked: false, Error: null)
            : await TryAdvanceToHealthCheckAfterConnectAsync(
                postConnectState == PostConnectState.VehicleConnection,
                WorkflowStepExecution,
                context.Progress,
                DateTimeOffset.Now.Add(MainMenuAfterVehicleConnectionTimeout),
                context.CancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
            return CreateSensitiveUiaActionQuarantineResult(context.Launched, context.LaunchTarget);
        // Same late low-battery check as the post-login path, made only when Health Check was not
        // clicked.
        batteryWizardDetected |= !healthCheckClicked && IsBatteryVoltageLowWizardVisible();

        // Same message priority as the post-login path, but with no login-text prefix. The message
        // is copied into BuildResult and also kept on the result record.
        var result = LoginAutomationResult.Empty with
        {
            ConnectToVehicleClicked = true,
            VehicleVinWizardDetected = vinWizardDetected,
            BatteryVoltageLowWizardDetected = batteryWizardDetected,
            HealthCheckClicked = healthCheckClicked,
            HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
            HealthCheckPrintClicked = healthCheckPrintClicked,
            Message = vinWizardDetected
                ? "Clicked Connect to Vehicle and detected the VIN input wizard."
                : batteryWizardDetected
                    ? "Clicked Connect to Vehicle and the diagnostic app warned the battery voltage is less than 8 V."
                    : healthCheckCompletionAccepted
                        ? healthCheckPrintClicked
                            ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                            : "Clicked Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, and answered the Health Check completion prompt."
                    : healthCheckClicked
                        ? "Clicked Connect to Vehicle, advanced through Vehicle Connection, and clicked Health Check."
                    : postConnectError != null
                        ? "Clicked Connect to Vehicle and detected the Vehicle Connection screen. " + postConnectError
                        : postConnectState == PostConnectState.VehicleConnection
                            ? "Clicked Connect to Vehicle and detected the Vehicle Connection screen, but Main Menu/Health Check did not appear before timeout."
                            : "Clicked Connect to Vehicle."
        };

        return BuildResult(context.Launched, false, false, result.Message, context.LaunchTarget, result);
    }

    /// <summary>
    /// Queries the local mock's own CDP page for the Connect to Vehicle screen and clicks its <c>#connect</c>
    /// element. Returns false (no click) when a resume action scope is already active, the session is quarantined,
    /// the debug port is not listening, no operation lease is available, or the page is not the local mock's
    /// Connect to Vehicle screen.
    /// </summary>
    private static async Task<bool> TryClickLocalMockConnectToVehicleWithCdpAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (CurrentGtsResumeActionScope.Value != null)
            return false;

        if (IsSensitiveUiaActionSessionQuarantined())
            return false;

        // The port is checked first, so the Node driver is not started when nothing listens on the
        // debug port.
        if (!IsPortListening(GtsBrowserDebugPort))
            return false;

        // The using block disposes the lease on every return, including exceptions, so it is held
        // for the whole driver session.
        if (!TryAcquireGtsAutomationOperationLease(out var lease, true) || lease == null)
            return false;

        using (lease)
        {
            PlaywrightDriverClient? client = null;
            try
            {
                client = PlaywrightDriverClient.CreateDefault(ResolveNodeExecutable());
                // Starting the driver is run through the sensitive-UIA mutation gate; a false
                // result ends the attempt before any connection is made.
                var driverStarted = TryRunMutationWhenSensitiveUiaAvailable(() =>
                {
                    client.Start();
                    return true;
                });
                if (!driverStarted)
                    return false;

                var connectTarget = $"http://127.0.0.1:{GtsBrowserDebugPort}";
                // Connects over CDP on loopback. Both this connect and the observe below are
                // scoped to pages matching "GetResource/gts".
                await client.ConnectOverCdpAsync(connectTarget, targetUrl: "GetResource/gts", cancellationToken: cancellationToken, presentation: LocalMockCdpPresentation);
                if (IsSensitiveUiaActionSessionQuarantined())
                    return false;

                var observation = await client.ObserveAsync(targetUrl: "GetResource/gts", cancellationToken: cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                    return false;

                // Only the local mock page recognized by IsLocalMockGtsPageUrl is accepted here, so this path
                // cannot drive the real diagnostic app.
                if (!IsLocalMockGtsPageUrl(observation.Url))
                    return false;

                // The page is classified from its URL and visible text; a mock page on any screen
                // other than Connect to Vehicle is left untouched.
                if (CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText) != GtsWorkflowScreen.ConnectToVehicle)
                    return false;

                // The click uses a 2-second timeout and receives the quarantine predicate. A
                // quarantine raised after the click still turns the result into false below.
                await CdpLoginDriver.RunGuardedMutationAsync(
                    () => client.ClickAsync(
                        "#connect",
                        targetUrl: "GetResource/gts",
                        timeoutMs: 2000,
                        title: null,
                        label: "Connect to Vehicle",
                        cancellationToken),
                    IsSensitiveUiaActionSessionQuarantined,
                    cancellationToken);

                if (IsSensitiveUiaActionSessionQuarantined())
                    return false;

                progress?.Report("Clicked Connect to Vehicle in the local mock through CDP.");
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Local mock CDP not available — let the caller fall back to UIA discovery.
                return false;
            }
            finally
            {
                // The driver is disposed here, before the using block releases the lease.
                if (client != null)
                    await client.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// True when <paramref name="url"/> identifies the local mock's own ConnectToVehicle page, by its
    /// fixture port plus the GetResource/gts path, and is a loopback host.
    /// </summary>
    private static bool IsLocalMockGtsPageUrl(string? url)
    {
        // Null, empty or relative URLs fail parsing and return false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        // The path test is a case-insensitive substring match with a slash on each side. A path of
        // "/app/GetResource/gts/page" passes, while one ending in "/GetResource/gts" with no
        // trailing slash does not.
        return uri.Port == 35005
            && IsLoopbackHost(uri.Host)
            && uri.AbsolutePath.Contains("/GetResource/gts/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retries Connect to Vehicle from a VIN-wizard resume: cancels the VIN or low-battery wizard, clicks
    /// Connect to Vehicle again, and advances to Health Check when the Vehicle Connection screen follows.
    /// </summary>
    private async Task<GtsServerLoginResult> RetryConnectToVehicleFromVinWizardViaExecutorAsync(
        IProgress<string>? progress,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        var launchTarget = ResolveConfiguredLaunchTarget();
        // The deadline is fixed before the wizards are cancelled, so the cancel pause comes out of
        // the Connect wait. A null timeout uses DefaultTimeout.
        var deadline = DateTimeOffset.Now + (timeout ?? DefaultTimeout);

        // Because of short-circuiting, the battery wizard is cancelled only when no VIN wizard
        // was. The 1-second pause lets the previous screen return, and is skipped when neither
        // wizard was found.
        if (TryCancelVehicleVinWizard(progress) || TryCancelBatteryVoltageLowWizard(progress))
            await Task.Delay(1000, cancellationToken);

        // Unlike the post-login path, this gives the Connect wait the full deadline and dismisses
        // no prompts. The mock CDP path is preferred when the configured target is the local mock.
        var connectClicked = await WaitForAndClickConnectToVehicleAsync(deadline, progress, cancellationToken, preferLocalMockCdp: IsLocalMockLaunchTarget(launchTarget));
        var postConnectState = connectClicked
            ? await WaitForPostConnectStateAfterConnectAsync(progress, cancellationToken)
            : PostConnectState.None;
        var vinWizardDetected = postConnectState == PostConnectState.VehicleVinWizard;
        var batteryWizardDetected = postConnectState == PostConnectState.BatteryVoltageLowWizard;
        var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, postConnectError) = connectClicked && !vinWizardDetected && !batteryWizardDetected
            ? await TryAdvanceToHealthCheckAfterConnectAsync(
                postConnectState == PostConnectState.VehicleConnection,
                WorkflowStepExecution,
                progress,
                DateTimeOffset.Now.Add(MainMenuAfterVehicleConnectionTimeout),
                cancellationToken)
            : (HealthCheckClicked: false, HealthCheckCompletionAccepted: false, HealthCheckPrintClicked: false, Error: null);
        // Same late low-battery check, made only when Health Check was not clicked.
        batteryWizardDetected |= !healthCheckClicked && IsBatteryVoltageLowWizardVisible();
        // Same priority as the other paths, worded as a retry. A missed click gives the not-found
        // message whatever the other flags say.
        var message = connectClicked
            ? vinWizardDetected
                ? "Retried Connect to Vehicle and detected the VIN input wizard again."
                : batteryWizardDetected
                    ? "Retried Connect to Vehicle and the diagnostic app warned again that the battery voltage is less than 8 V."
                : healthCheckCompletionAccepted
                    ? healthCheckPrintClicked
                        ? "Retried Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                        : "Retried Connect to Vehicle, advanced through Vehicle Connection, clicked Health Check, and answered the Health Check completion prompt."
                    : healthCheckClicked
                    ? "Retried Connect to Vehicle, advanced through Vehicle Connection, and clicked Health Check."
                    : postConnectError != null
                        ? "Retried Connect to Vehicle and detected the Vehicle Connection screen. " + postConnectError
                        : postConnectState == PostConnectState.VehicleConnection
                            ? "Retried Connect to Vehicle and detected the Vehicle Connection screen, but Main Menu/Health Check did not appear before timeout."
                            : "Retried Connect to Vehicle."
            : "Could not retry Connect to Vehicle because the control was not found.";

        var loginResult = LoginAutomationResult.Empty with
        {
            ConnectToVehicleClicked = connectClicked,
            VehicleVinWizardDetected = vinWizardDetected,
            BatteryVoltageLowWizardDetected = batteryWizardDetected,
            HealthCheckClicked = healthCheckClicked,
            HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
            HealthCheckPrintClicked = healthCheckPrintClicked,
            Message = message
        };

        return BuildResult(false, false, false, message, launchTarget, loginResult);
    }

    /// <summary>
    /// Enters the VIN into the Vehicle Connection Wizard, clicks Next/Continue and, when the wizard clears,
    /// advances through the Vehicle Connection screen to Health Check.
    /// </summary>
    private async Task<GtsServerLoginResult> SubmitVehicleVinAndContinueViaExecutorAsync(
        string vin,
        IProgress<string>? progress,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        var launchTarget = ResolveConfiguredLaunchTarget();
        // The VIN is trimmed and upper-cased, so " abc123 " becomes "ABC123". No length or
        // character check happens here.
        var normalizedVin = vin.Trim().ToUpperInvariant();
        var deadline = DateTimeOffset.Now + (timeout ?? DefaultTimeout);

        // Only the first window holding the VIN wizard is handled. Every path inside the loop
        // returns, so later windows are never tried.
        foreach (var window in FindCandidateTopLevelWindows())
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!ContainsVehicleVinWizard(window))
                continue;

            // Each early failure sets VehicleVinWizardDetected, since the wizard was seen but not
            // passed.
            if (!TryBringWindowToForeground(window))
            {
                return BuildResult(false, false, false, "Found the VIN wizard, but could not bring the diagnostic window to the foreground.", launchTarget, LoginAutomationResult.Empty with
                {
                    VehicleVinWizardDetected = true,
                    Message = "Found the VIN wizard, but could not bring the diagnostic window to the foreground."
                });
            }

            var input = FindVehicleVinEditable(window);
            if (input == null)
            {
                return BuildResult(false, false, false, "Found the VIN wizard, but could not find an editable VIN field.", launchTarget, LoginAutomationResult.Empty with
                {
                    VehicleVinWizardDetected = true,
                    Message = "Found the VIN wizard, but could not find an editable VIN field."
                });
            }

            // TrySetValue gets the normalized VIN, not the raw input.
            if (!TrySetValue(input, normalizedVin))
            {
                return BuildResult(false, false, false, "Found the VIN field, but could not enter the VIN.", launchTarget, LoginAutomationResult.Empty with
                {
                    VehicleVinWizardDetected = true,
                    Message = "Found the VIN field, but could not enter the VIN."
                });
            }

            progress?.Report("Entered VIN into the Vehicle Connection Wizard.");

            var continued = TryClickVehicleWizardNextOrContinue(window, progress);
            // True when Next/Continue could not be clicked, or when it was clicked but the wizard
            // did not clear before the deadline. The clear-wait is awaited only after a successful
            // click.
            var wizardStillVisible = !continued || !await WaitForVehicleVinWizardClearedAsync(deadline, cancellationToken);
            // The low-battery wizard is checked only once the VIN wizard has cleared.
            var batteryWizardDetected = !wizardStillVisible && IsBatteryVoltageLowWizardVisible();
            // Health Check runs only when the VIN wizard cleared and no low-battery warning
            // showed. Whether the Vehicle Connection screen is visible right now is passed in.
            var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, wizardPostConnectError) = wizardStillVisible || batteryWizardDetected
                ? (HealthCheckClicked: false, HealthCheckCompletionAccepted: false, HealthCheckPrintClicked: false, Error: null)
                : await TryAdvanceToHealthCheckAfterConnectAsync(
                    IsVehicleConnectionScreenVisible(),
                    WorkflowStepExecution,
                    progress,
                    DateTimeOffset.Now.Add(MainMenuAfterVehicleConnectionTimeout),
                    cancellationToken);
            // A second low-battery check, made only when the wizard cleared but Health Check was
            // not clicked.
            batteryWizardDetected |= !wizardStillVisible && !healthCheckClicked && IsBatteryVoltageLowWizardVisible();
            // The message does not mention a Print click; HealthCheckPrintClicked still records
            // it.
            var message = continued
                ? wizardStillVisible
                    ? "Entered VIN and clicked Next/Continue, but the VIN wizard is still visible."
                    : batteryWizardDetected
                        ? "Entered VIN, but the diagnostic app warned the battery voltage is less than 8 V."
                    : healthCheckCompletionAccepted
                        ? "Entered VIN, advanced through Vehicle Connection, clicked Health Check, and answered the Health Check completion prompt."
                    : healthCheckClicked
                        ? "Entered VIN, advanced through Vehicle Connection, and clicked Health Check."
                    : wizardPostConnectError != null
                        ? "Entered VIN and reached the Vehicle Connection screen. " + wizardPostConnectError
                        : "Entered VIN and continued past the Vehicle Connection Wizard."
                : "Entered VIN, but could not click Next/Continue in the Vehicle Connection Wizard.";

            var loginResult = LoginAutomationResult.Empty with
            {
                VehicleVinWizardDetected = wizardStillVisible,
                BatteryVoltageLowWizardDetected = batteryWizardDetected,
                HealthCheckClicked = healthCheckClicked,
                HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
                HealthCheckPrintClicked = healthCheckPrintClicked,
                Message = message
            };

            return BuildResult(false, false, false, message, launchTarget, loginResult);
        }

        // Reached only when no candidate window holds the VIN wizard.
        return BuildResult(false, false, false, "Vehicle Connection Wizard VIN input screen was not found.", launchTarget, LoginAutomationResult.Empty with
        {
            Message = "Vehicle Connection Wizard VIN input screen was not found."
        });
    }

    /// <summary>
    /// Resumes at the Vehicle Connection screen through <see cref="VehicleConnectionScreenExecutor"/>, then
    /// advances to Health Check through <see cref="TryAdvanceToHealthCheckAfterConnectAsync"/>.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeVehicleConnectionViaExecutorAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        var executor = new VehicleConnectionScreenExecutor();
        var screenContext = CreateResumeScreenExecutionContext(entry, context);
        // Returns null without acting when the executor doesn't detect the Vehicle Connection
        // screen.
        var detection = await executor.DetectAsync(screenContext);
        if (!detection.Matched)
            return null;

        context.Progress?.Report($"Detected {entry.ContractName}; executing {entry.PrimaryAction}.");

        // A failed execution returns the executor's message with every flag false and no Health
        // Check attempt.
        var outcome = await executor.ExecuteAsync(screenContext);
        if (!outcome.Succeeded)
        {
            var failureResult = LoginAutomationResult.Empty with { Message = outcome.Message };
            return BuildResult(context.Launched, false, false, failureResult.Message, context.LaunchTarget, failureResult);
        }

        // Passes false for the Vehicle Connection flag. The deadline uses the entry's own
        // TimeoutBudget instead of MainMenuAfterVehicleConnectionTimeout.
        var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, postConnectError) =
            await TryAdvanceToHealthCheckAfterConnectAsync(
                false,
                WorkflowStepExecution,
                context.Progress,
                DateTimeOffset.Now.Add(entry.TimeoutBudget),
                context.CancellationToken);
        // Low battery is looked for only when Health Check was not clicked.
        var batteryWizardDetected = !healthCheckClicked && IsBatteryVoltageLowWizardVisible();
        // The priority here differs from the other paths. Health Check outcomes come first, then
        // low battery, then an error, then the timeout text. There is no bare-click case, since
        // the screen was already detected.
        var result = LoginAutomationResult.Empty with
        {
            BatteryVoltageLowWizardDetected = batteryWizardDetected,
            HealthCheckClicked = healthCheckClicked,
            HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
            HealthCheckPrintClicked = healthCheckPrintClicked,
            Message = healthCheckClicked
                    ? healthCheckCompletionAccepted
                        ? healthCheckPrintClicked
                            ? "Detected the Vehicle Connection screen, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                            : "Detected the Vehicle Connection screen, clicked Health Check, and answered the Health Check completion prompt."
                        : "Detected the Vehicle Connection screen and clicked Health Check."
                    : batteryWizardDetected
                        ? "Detected the Vehicle Connection screen, but the diagnostic app warned the battery voltage is less than 8 V."
                    : postConnectError != null
                        ? "Detected the Vehicle Connection screen. " + postConnectError
                        : "Detected the Vehicle Connection screen, but Main Menu/Health Check did not appear before timeout."
        };

        return BuildResult(context.Launched, false, false, result.Message, context.LaunchTarget, result);
    }
}
