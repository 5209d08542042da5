/*
 * Drives the diagnostic web app's post-login screens through a Playwright driver client, handing
 * each result to a later UIA resume step. DriveAsync polls the "GetResource/gts" tab until a
 * deadline, classifies each observation into a GtsWorkflowScreen, and acts on at most one screen
 * per pass by clicking through candidate selectors with TryClickAnyAsync. Local flags record which
 * actions have happened, and they are returned in a CdpPostLoginResult. Every returned result sets
 * RequiresUiAResume; cancellation and stop requests propagate as exceptions instead. Static
 * helpers decide the one-time Server Login re-click, check whether a failed click still moved the
 * page on, and record Health Check steps.
 */
namespace ZalmeLia.Core;

/// <summary>
/// Result of one DriveAsync call: which post-login actions this run performed, the last screen
/// classified, and a progress-style message explaining why CDP driving ended.
/// </summary>
public sealed record CdpPostLoginResult(
    bool LicenseCautionAccepted,
    bool ConnectToVehicleClicked,
    bool VehicleConnectionNextClicked,
    bool HealthCheckClicked,
    bool HealthCheckCompletionAccepted,
    bool RequiresUiAResume,
    GtsWorkflowScreen FinalScreen,
    string Message);

/// <summary>
/// Holds only constants; all per-run state lives in DriveAsync's locals, so each call starts fresh.
/// </summary>
public sealed class CdpPostLoginDriver
{
    /// <summary>
    /// Caps how many times Server Login is re-clicked after the license caution was accepted; with
    /// 1, a second return to Server Login ends driving.
    /// </summary>
    private const int MaxPostLoginServerLoginRecoveries = 1;
    /// <summary>
    /// Used when the caller passes no timeout; the deadline becomes now plus six minutes.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(6);
    /// <summary>
    /// Pause between polling passes, so the tab is observed about twice a second when nothing
    /// blocks.
    /// </summary>
    private static readonly TimeSpan StepPause = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// After a Server Login re-click, a Server Login screen seen within this window is treated as
    /// the app still loading rather than as a stopping point.
    /// </summary>
    private static readonly TimeSpan PostLoginServerLoginRecoveryWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Each pass observes the tab, classifies it and performs at most one action. The Next, Health
    /// Check and completion clicks are guarded by their flags so they happen once per run, while
    /// license caution OK and Connect to Vehicle are clicked again on each pass their screen
    /// persists.
    /// </summary>
    public async Task<CdpPostLoginResult> DriveAsync(
        PlaywrightDriverClient client,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        HealthCheckAdditionalInformationChoice healthCheckAdditionalInformationChoice = HealthCheckAdditionalInformationChoice.Retrieve,
        CancellationToken cancellationToken = default,
        Func<bool>? shouldStop = null,
        GtsWorkflowStepExecutionScope? workflowStepExecution = null)
    {
        var deadline = DateTimeOffset.Now + (timeout ?? DefaultTimeout);
        var licenseAccepted = false;
        var connectClicked = false;
        var vehicleNextClicked = false;
        var healthCheckClicked = false;
        var completionAccepted = false;
        // Kept outside the loop so the timeout result can report the screen seen on the final
        // pass.
        var lastScreen = GtsWorkflowScreen.Unknown;
        // Counts Server Login re-clicks; the timestamp stays null until the first re-click and
        // drives the wait window.
        var serverLoginRecoveries = 0;
        DateTimeOffset? serverLoginRecoveryStartedAt = null;

        while (DateTimeOffset.Now < deadline)
        {
            CdpLoginDriver.ThrowIfStopped(shouldStop, cancellationToken);
            // Called on every pass before observing, so a prompt of this kind cannot block the
            // observation.
            await CdpLoginDriver.TryAllowEdgeExternalAppAccessPromptAsync(client, progress, "CDP post-login", cancellationToken, shouldStop);

            DriverObservation observation;
            try
            {
                // Any failure other than cancellation ends CDP driving at once and returns the
                // flags gathered so far.
                observation = await client.ObserveAsync("GetResource/gts", null, cancellationToken);
                CdpLoginDriver.ThrowIfStopped(shouldStop, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                progress?.Report($"CDP post-login: observe failed; UIA resume will continue ({exception.Message}).");
                return new CdpPostLoginResult(
                    licenseAccepted,
                    connectClicked,
                    vehicleNextClicked,
                    healthCheckClicked,
                    completionAccepted,
                    RequiresUiAResume: true,
                    lastScreen,
                    "CDP post-login could not observe the diagnostic tab; UIA resume will continue.");
            }

            // Classification uses both the URL and the visible text; screens that match no case
            // below fall through to the pause and the next pass.
            var screen = CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText);
            lastScreen = screen;
            // The URL is passed through the redaction helper before it reaches progress output.
            progress?.Report($"CDP post-login: detected {screen} url={CdpLoginDriver.RedactUrlForProgress(observation.Url)}");

            switch (screen)
            {
                case GtsWorkflowScreen.LicenseCaution:
                    // Selectors are tried in order and the first successful click wins.
                    if (await TryClickAnyAsync(client, progress, "license caution OK", shouldStop, cancellationToken,
                            "#cautionOk", "button:has-text(\"OK\")"))
                    {
                        licenseAccepted = true;
                        progress?.Report("CDP post-login: accepted license caution.");
                    }
                    break;

                case GtsWorkflowScreen.ConnectToVehicle:
                    if (await TryClickAnyAsync(client, progress, "Connect to Vehicle", shouldStop, cancellationToken,
                            "#connect", "button:has-text(\"Connect to Vehicle\")", "#connect_vehicle", "#v_vehicle_connect"))
                    {
                        connectClicked = true;
                        progress?.Report("CDP post-login: clicked Connect to Vehicle.");
                    }
                    break;

                // While the connection progress overlay text is showing, nothing is done and the
                // loop waits for it to clear.
                case GtsWorkflowScreen.VehicleConnection:
                    if (!GtsServerLoginAutomator.IsVehicleConnectionProgressOverlayText(observation.VisibleText))
                    {
                        // A non-null stop message means an Option dropdown needs a manual choice,
                        // so driving ends and that message is returned as the result.
                        var (optionsResolved, optionStop) = await TryResolveVehicleConnectionOptionsAsync(client, progress, shouldStop, cancellationToken);
                        if (optionStop is not null)
                        {
                            progress?.Report($"CDP post-login: {optionStop}");
                            return new CdpPostLoginResult(licenseAccepted, connectClicked, vehicleNextClicked,
                                healthCheckClicked, completionAccepted, RequiresUiAResume: true, screen, optionStop);
                        }
                        // Next is clicked only when every placeholder dropdown is settled; a
                        // failed or unfinished resolution leaves it for a later pass.
                        if (optionsResolved && !vehicleNextClicked &&
                            await TryClickAnyAsync(client, progress, "Vehicle Connection Next", shouldStop, cancellationToken,
                                "#next", "button:has-text(\"Next\")", "#v_next_btn", "#v_cmn_btn_next"))
                        {
                            vehicleNextClicked = true;
                            progress?.Report("CDP post-login: clicked Vehicle Connection Next.");
                        }
                    }
                    break;

                case GtsWorkflowScreen.MainMenu:
                    // The flag keeps Health Check from being clicked twice if Main Menu is still
                    // classified on the next pass.
                    if (!healthCheckClicked &&
                        await TryClickAnyAsync(client, progress, "Main Menu Health Check", shouldStop, cancellationToken,
                            "#healthCheck", "button:has-text(\"Health Check\")", "a:has-text(\"Health Check\")", "#h_menu_btn_health_check"))
                    {
                        healthCheckClicked = true;
                        progress?.Report("CDP post-login: clicked Health Check.");
                        // Recorded only after the click succeeded, so the workflow log matches
                        // what was actually done.
                        await RecordHealthCheckStepAsync(
                            workflowStepExecution,
                            CustomWorkflowExecutableStepKind.StartHealthCheck,
                            "CDP started this run's initial Health Check from Main Menu.",
                            cancellationToken);
                    }
                    break;

                case GtsWorkflowScreen.HealthCheckCompletionPrompt:
                    // Skip maps to "#NO" and any other choice to "#YES"; the lower-case form, e.g.
                    // "#no", is tried first, then the original, then a button matched by its label
                    // text.
                    var promptButtonName = WorkflowStepKindInfo.PromptButtonName(healthCheckAdditionalInformationChoice);
                    var completionSelector = healthCheckAdditionalInformationChoice == HealthCheckAdditionalInformationChoice.Skip ? "#NO" : "#YES";
                    if (!completionAccepted &&
                        await TryClickAnyAsync(client, progress, $"Health Check completion {promptButtonName}", shouldStop, cancellationToken,
                            completionSelector.ToLowerInvariant(), completionSelector, $"button:has-text(\"{promptButtonName}\")"))
                    {
                        completionAccepted = true;
                        progress?.Report(
                            $"CDP post-login: accepted Health Check completion prompt " +
                            $"with {promptButtonName}.");
                        await RecordHealthCheckStepAsync(
                            workflowStepExecution,
                            CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt,
                            $"CDP accepted this run's initial Health Check completion prompt with {promptButtonName}.",
                            cancellationToken);
                    }
                    break;

                case GtsWorkflowScreen.HealthCheckResult:
                    // A result page that is still running is polled again; only a finished one
                    // hands off to UIA for print/save.
                    if (!IsHealthCheckInProgress(observation.Url, observation.VisibleText))
                    {
                        return new CdpPostLoginResult(licenseAccepted, connectClicked, vehicleNextClicked,
                            healthCheckClicked, completionAccepted,
                            RequiresUiAResume: true, screen,
                            $"{BuildRecoveryMessage(serverLoginRecoveries)}CDP post-login reached {screen}; UIA resume will continue through print/save.");
                    }

                    break;

                case GtsWorkflowScreen.ServerLogin:
                    // Example: license accepted, nothing else done, 0 recoveries gives a re-click;
                    // after that one re-click the count is 1, which is not below 1, so a later
                    // Server Login screen is not re-clicked.
                    if (ShouldRecoverServerLoginAfterPostLogin(licenseAccepted, connectClicked, vehicleNextClicked,
                            healthCheckClicked, completionAccepted, serverLoginRecoveries))
                    {
                        // This label matches no case in HasAdvancedAfterClickAttemptAsync, so a
                        // click error here is never counted as success.
                        if (await TryClickAnyAsync(client, progress, "post-login Server Login", shouldStop, cancellationToken,
                                "button:has-text(\"Server Login\"), a:has-text(\"Server Login\")", "#serverLogin"))
                        {
                            serverLoginRecoveries++;
                            serverLoginRecoveryStartedAt = DateTimeOffset.Now;
                            progress?.Report("CDP post-login: diagnostic app returned to Server Login after license caution; clicked Server Login again.");
                            // Leaves the switch so the loop keeps polling instead of returning
                            // below.
                            break;
                        }
                    }

                    // Example: re-click at T, Server Login seen at T+12s is within 20s, so polling
                    // continues; seen at T+25s, or with no re-click at all, driving ends here.
                    if (!ShouldWaitForServerLoginRecovery(serverLoginRecoveries, serverLoginRecoveryStartedAt, DateTimeOffset.Now))
                    {
                        return new CdpPostLoginResult(licenseAccepted, connectClicked, vehicleNextClicked,
                            healthCheckClicked, completionAccepted,
                            RequiresUiAResume: true, screen,
                            $"{BuildRecoveryMessage(serverLoginRecoveries)}CDP post-login found {screen}; UIA resume will continue from the detected state.");
                    }
                    break;

                // These screens are outside what this driver handles, so it stops at once and lets
                // UIA continue from them.
                case GtsWorkflowScreen.UsernameEntry:
                case GtsWorkflowScreen.PasswordEntry:
                case GtsWorkflowScreen.MfaEmailDelivery:
                case GtsWorkflowScreen.MfaCodePrompt:
                case GtsWorkflowScreen.UserInformationUnavailablePrompt:
                case GtsWorkflowScreen.UserConfiguration:
                case GtsWorkflowScreen.VehicleVinWizard:
                case GtsWorkflowScreen.BatteryVoltageLowWizard:
                case GtsWorkflowScreen.HealthCheckReusePrompt:
                case GtsWorkflowScreen.RobCollectionFailurePrompt:
                    return new CdpPostLoginResult(licenseAccepted, connectClicked, vehicleNextClicked,
                        healthCheckClicked, completionAccepted,
                        RequiresUiAResume: true, screen,
                        $"{BuildRecoveryMessage(serverLoginRecoveries)}CDP post-login found {screen}; UIA resume will continue from the detected state.");
            }

            // Cancellation during the pause throws rather than returning a result.
            await Task.Delay(StepPause, cancellationToken);
        }

        // Reached only when the deadline passes without any screen ending the run.
        return new CdpPostLoginResult(licenseAccepted, connectClicked, vehicleNextClicked,
            healthCheckClicked, completionAccepted,
            RequiresUiAResume: true, lastScreen,
            $"{BuildRecoveryMessage(serverLoginRecoveries)}CDP post-login timed out on {lastScreen}; UIA resume will continue.");
    }

    /// <summary>
    /// Writes a Succeeded "initial" entry tagged with driver CDP; with a null scope it records
    /// nothing.
    /// </summary>
    internal static async Task RecordHealthCheckStepAsync(
        GtsWorkflowStepExecutionScope? scope,
        CustomWorkflowExecutableStepKind kind,
        string message,
        CancellationToken cancellationToken = default)
    {
        // Only the two Health Check step kinds may be recorded here; any other kind throws.
        if (kind is not (CustomWorkflowExecutableStepKind.StartHealthCheck or CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        if (scope is not null)
        {
            await scope.RecordAsync(
                kind,
                "initial",
                GtsWorkflowStepExecutionStatus.Succeeded,
                message,
                new Dictionary<string, string> { ["driver"] = "CDP" },
                cancellationToken);
        }
    }

    /// <summary>
    /// True only when the license caution was the sole action taken so far and the re-click budget
    /// is not spent.
    /// </summary>
    internal static bool ShouldRecoverServerLoginAfterPostLogin(
        bool licenseAccepted,
        bool connectClicked,
        bool vehicleNextClicked,
        bool healthCheckClicked,
        bool completionAccepted,
        int serverLoginRecoveries)
    {
        return licenseAccepted
            && !connectClicked
            && !vehicleNextClicked
            && !healthCheckClicked
            && !completionAccepted
            && serverLoginRecoveries < MaxPostLoginServerLoginRecoveries;
    }

    internal static bool ShouldWaitForServerLoginRecovery(int serverLoginRecoveries, DateTimeOffset? serverLoginRecoveryStartedAt, DateTimeOffset now)
    {
        // Needs both a prior re-click and its timestamp; the comparison is strict, so exactly 20
        // seconds no longer waits.
        return serverLoginRecoveries > 0
            && serverLoginRecoveryStartedAt.HasValue
            && now - serverLoginRecoveryStartedAt.Value < PostLoginServerLoginRecoveryWait;
    }

    /// <summary>
    /// The non-empty text ends with a space because callers prepend it directly to their own
    /// message.
    /// </summary>
    private static string BuildRecoveryMessage(int serverLoginRecoveries)
    {
        return serverLoginRecoveries <= 0
            ? string.Empty
            : "CDP post-login re-clicked Server Login after the diagnostic app returned to the landing screen. ";
    }

    /// <summary>
    /// Returns (true, null) once a pass finds nothing to select, (false, message) for a dropdown
    /// needing a manual choice, and (false, null) on any failure or when every pass still selected
    /// something.
    /// </summary>
    private static async Task<(bool Resolved, string? Stop)> TryResolveVehicleConnectionOptionsAsync(
        PlaywrightDriverClient client,
        IProgress<string>? progress,
        Func<bool>? shouldStop,
        CancellationToken cancellationToken)
    {
        // Scan the Vehicle Connection page for its Option dropdowns. Only a dropdown that still
        // reads its placeholder is resolved.
        for (var pass = 0; pass < 4; pass++)
        {
            IReadOnlyList<DriverSelectInventoryEntry> selects;
            try
            {
                // A fresh inventory on each pass means later passes see the dropdowns as they
                // stand after earlier selections.
                selects = await client.GetSelectInventoryAsync("GetResource/gts", null, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                progress?.Report($"CDP post-login: could not inventory the Vehicle Connection dropdowns ({exception.Message}); retrying.");
                // Returning no stop message lets DriveAsync retry on its next polling pass instead
                // of ending the run.
                return (false, null);
            }

            var selectedSomething = false;
            foreach (var entry in selects)
            {
                // Disabled, hidden or already-answered dropdowns are left untouched.
                if (entry.Disabled || !entry.Visible || !GtsVehicleConnectionOptionPolicy.IsPlaceholderValue(entry.Value))
                {
                    continue;
                }

                var decision = GtsVehicleConnectionOptionPolicy.Decide(entry.Value, entry.Options);
                // One unrecognized dropdown ends the whole scan, even if others earlier in the
                // list were already set.
                if (decision.Kind == GtsVehicleConnectionOptionDecisionKind.Unrecognized)
                {
                    return (false, "The Vehicle Connection screen needs a manual Option choice. " + decision.Reason
                        + " Select the correct option in the diagnostic app, then use Continue Automation.");
                }

                // Only a SelectWithVariant decision with a label causes a selection; other
                // decisions are skipped.
                if (decision.Kind != GtsVehicleConnectionOptionDecisionKind.SelectWithVariant || decision.LabelToSelect is null)
                {
                    continue;
                }

                // Without an id the dropdown is addressed by its inventory index, e.g. Index 2
                // gives "select >> nth=2".
                var selector = string.IsNullOrEmpty(entry.Id) ? $"select >> nth={entry.Index}" : $"#{entry.Id}";
                try
                {
                    // The selection runs through the guarded mutation helper, so stop requests are
                    // honoured around it.
                    await CdpLoginDriver.RunGuardedMutationAsync(
                        () => client.SelectOptionAsync(
                            selector,
                            decision.LabelToSelect,
                            "GetResource/gts",
                            5000,
                            null,
                            $"Vehicle Connection Option {decision.LabelToSelect}",
                            cancellationToken),
                        shouldStop,
                        cancellationToken);
                    progress?.Report($"CDP post-login: selected '{decision.LabelToSelect}' on Vehicle Connection. {decision.Reason}");
                    // A selection forces another pass to confirm no placeholder remains before
                    // reporting success.
                    selectedSomething = true;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    progress?.Report($"CDP post-login: could not select '{decision.LabelToSelect}' ({exception.Message}); retrying.");
                    // The choice did not land, so Next is not clicked on a stale selection.
                    return (false, null);
                }
            }

            if (!selectedSomething)
            {
                return (true, null);
            }
        }

        // All four passes selected something, so the page is not yet known to be settled and Next
        // must wait.
        return (false, null);
    }

    /// <summary>
    /// Returns true on the first selector whose click succeeds, or whose failure still left the
    /// page on a new screen; cancellation propagates.
    /// </summary>
    private static async Task<bool> TryClickAnyAsync(
        PlaywrightDriverClient client,
        IProgress<string>? progress,
        string label,
        Func<bool>? shouldStop,
        CancellationToken cancellationToken,
        params string[] selectors)
    {
        foreach (var selector in selectors)
        {
            try
            {
                await CdpLoginDriver.RunGuardedMutationAsync(
                    () => client.ClickAsync(selector, "GetResource/gts", 5000, null, label, cancellationToken),
                    shouldStop,
                    cancellationToken);
                // Later selectors are not tried once one click has landed.
                return true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // GTS redraws between page states, which can rebuild controls and cause transient driver/CDP errors on an otherwise successful click.
                // Before falling through to the next selector, check whether the page actually moved on to the expected state.
                if (await HasAdvancedAfterClickAttemptAsync(client, label, cancellationToken, shouldStop))
                {
                    progress?.Report($"CDP post-login: selector {selector} appears to have advanced {label} despite a transient click error.");
                    return true;
                }

                progress?.Report($"CDP post-login: selector {selector} did not click {label}: {exception.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Answers, for a known label, whether the page is now classified as some screen other than the
    /// one the click was meant to leave.
    /// </summary>
    private static async Task<bool> HasAdvancedAfterClickAttemptAsync(
        PlaywrightDriverClient client,
        string label,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop)
    {
        DriverObservation observation;
        try
        {
            observation = await client.ObserveAsync("GetResource/gts", null, cancellationToken);
            CdpLoginDriver.ThrowIfStopped(shouldStop, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is never turned into a "not advanced" answer.
            throw;
        }
        catch
        {
            // Any other observation failure counts as not advanced, so the caller moves to its
            // next selector.
            return false;
        }

        var screen = CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText);
        // These labels must match the strings DriveAsync passes exactly; the completion label
        // embeds the button name, so it is matched by prefix. Unknown counts as not advanced.
        return label switch
        {
            "license caution OK" => screen != GtsWorkflowScreen.LicenseCaution && screen != GtsWorkflowScreen.Unknown,
            "Connect to Vehicle" => screen != GtsWorkflowScreen.ConnectToVehicle && screen != GtsWorkflowScreen.Unknown,
            "Vehicle Connection Next" => screen != GtsWorkflowScreen.VehicleConnection && screen != GtsWorkflowScreen.Unknown,
            "Main Menu Health Check" => screen != GtsWorkflowScreen.MainMenu && screen != GtsWorkflowScreen.Unknown,
            _ when label.StartsWith("Health Check completion", StringComparison.OrdinalIgnoreCase) => screen != GtsWorkflowScreen.HealthCheckCompletionPrompt && screen != GtsWorkflowScreen.Unknown,
            _ => false
        };
    }

    /// <summary>
    /// Delegates to the shared resume policy so this driver and the resume path judge an
    /// in-progress Health Check the same way.
    /// </summary>
    private static bool IsHealthCheckInProgress(string? url, string? visibleText)
    {
        return GtsResumeLongRunningStatePolicy.IsHealthCheckInProgress(url, visibleText);
    }
}
