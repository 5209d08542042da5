using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace ZalmeLia.Core;

/// <summary>
/// Vehicle connection: the VIN and low-voltage wizards, Vehicle Connection Next, the way on to the
/// Main Menu Health Check, and the resume handlers and public retries of that phase.
/// </summary>
public sealed partial class GtsServerLoginAutomator
{
    private const string UnableToConnectVimErrorText = "Unable to connect to VIM";
    private const string VehicleConnectionBackButtonAutomationId = "v_cmn_btn_back";

    /// <summary>
    /// Word boundaries keep VIN inside a longer word, such as "Vinyl", from matching.
    /// CultureInvariant keeps the case-insensitive match the same under any culture.
    /// </summary>
    private static readonly Regex VinWord = new(@"\bVIN\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public Task<GtsServerLoginResult> SubmitVehicleVinAndContinueAsync(
        string vin,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Quarantine is checked before the executor starts, and the result reports launched as
        // false.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return Task.FromResult(CreateSensitiveUiaActionQuarantineResult(false, ResolveConfiguredLaunchTarget()));
        }

        return SubmitVehicleVinAndContinueViaExecutorAsync(vin, progress, timeout, cancellationToken);
    }

    public Task<GtsServerLoginResult> RetryConnectToVehicleFromVinWizardAsync(
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return Task.FromResult(CreateSensitiveUiaActionQuarantineResult(false, ResolveConfiguredLaunchTarget()));
        }

        return RetryConnectToVehicleFromVinWizardViaExecutorAsync(progress, timeout, cancellationToken);
    }

    /// <summary>The demo fixture is connected over CDP; otherwise, and when that declines, through the screen executor.</summary>
    private async Task<GtsServerLoginResult?> TryResumeConnectToVehicleAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
        => await TryResumeLocalMockCdpConnectToVehicleAsync(entry, context)
           ?? await TryResumeConnectToVehicleViaExecutorAsync(entry, context);

    private Task<GtsServerLoginResult?> TryResumeVehicleConnectionAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
        => TryResumeVehicleConnectionViaExecutorAsync(entry, context);

    /// <summary>VIN input wording: the word VIN or the spelled-out vehicle identification number.</summary>
    internal static bool ContainsVinInputSignal(string? text)
        => !string.IsNullOrEmpty(text)
           && (VinWord.IsMatch(text) || text.Contains("Vehicle Identification Number", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Vehicle Connection Wizard asking for a VIN: its title and VIN input wording, with no
    /// low-voltage caution.
    /// </summary>
    private static bool ContainsVehicleVinWizard(AutomationElement root)
    {
        // The low-voltage caution wins. A window showing it is never treated as the VIN wizard,
        // even if VIN wording is present.
        if (ContainsChassisComponentVoltageWarning(root))
        {
            return false;
        }

        var hasWizardTitle = false;
        var hasVinInput = false;
        // A UIA read can throw when an element goes away. A failed read counts as no signal
        // instead of ending the check.
        try
        {
            var rootName = root.Current.Name;
            hasWizardTitle = rootName.Contains("Vehicle Connection Wizard", StringComparison.OrdinalIgnoreCase);
            hasVinInput = ContainsVinInputSignal(rootName);
        }
        catch
        {
        }

        // The title and the VIN wording may come from different elements. The scan stops once both
        // have been seen.
        foreach (var element in FindDescendants(root))
        {
            try
            {
                var name = element.Current.Name;
                hasWizardTitle |= name.Contains("Vehicle Connection Wizard", StringComparison.OrdinalIgnoreCase);
                hasVinInput |= ContainsVinInputSignal(name);
                if (hasWizardTitle && hasVinInput)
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

    /// <summary>The low-voltage wizard is the chassis-component battery voltage warning.</summary>
    private static bool IsBatteryVoltageLowWizardVisible()
        => TryFindChassisComponentVoltageWarningWindow(out _);

    private static bool TryCancelVehicleVinWizard(IProgress<string>? progress)
    {
        // Only the first matching window is cancelled.
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (ContainsVehicleVinWizard(window)
                && TryClickWizardCancel(window, progress, "VIN input wizard"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TryCancelBatteryVoltageLowWizard(IProgress<string>? progress)
        => TryFindChassisComponentVoltageWarningWindow(out var window)
           && TryClickWizardCancel(window, progress, "low battery voltage wizard");

    private static bool TryClickWizardCancel(AutomationElement window, IProgress<string>? progress, string wizard)
    {
        // When no visible button has this exact name, any visible action named Cancel is used.
        var cancel = FindVisibleButtonByExactName(window, "Cancel") ?? FindVisibleActionByExactName(window, "Cancel");
        if (cancel is null)
        {
            progress?.Report($"Found the {wizard}, but its Cancel button was not found.");
            return false;
        }

        if (TryInvokeOrForegroundClick(
                cancel,
                window,
                bringToForeground: true,
                progress,
                $"Found the {wizard}, but could not bring the diagnostic window to the foreground.",
                GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report($"Cancelled the {wizard}.");
            return true;
        }

        progress?.Report($"Found the {wizard}, but could not click Cancel.");
        return false;
    }

    private static bool TryClickVehicleWizardNextOrContinue(AutomationElement window, IProgress<string>? progress)
    {
        // Next is preferred over Continue. For each name, a button is tried before any other
        // action.
        var action = FindVisibleButtonByExactName(window, "Next")
                     ?? FindVisibleActionByExactName(window, "Next")
                     ?? FindVisibleButtonByExactName(window, "Continue")
                     ?? FindVisibleActionByExactName(window, "Continue");
        if (action is null)
        {
            progress?.Report("The Vehicle Connection Wizard shows no enabled Next or Continue button.");
            return false;
        }

        if (TryInvokeOrForegroundClick(
                action,
                window,
                bringToForeground: true,
                progress,
                "Found Next/Continue in the Vehicle Connection Wizard, but could not bring the diagnostic window to the foreground.",
                GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Clicked Next/Continue in the Vehicle Connection Wizard.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// After Connect to Vehicle: confirms the Vehicle Connection screen with Next when asked to,
    /// waits for the Main Menu until the deadline, starts Health Check, then answers its completion
    /// prompt and prints. A wizard that appears stops the advance without an error (the caller
    /// reports it); an Option the policy cannot choose is returned as the error.
    /// </summary>
    private static async Task<(bool HealthCheckClicked, bool HealthCheckCompletionAccepted, bool HealthCheckPrintClicked, string? Error)>
        TryAdvanceToHealthCheckAfterConnectAsync(
            bool vehicleConnectionVisible,
            GtsWorkflowStepExecutionScope? workflowStepExecution,
            IProgress<string>? progress,
            DateTimeOffset deadline,
            CancellationToken cancellationToken)
    {
        var vehicleConnectionNextClicked = false;
        var healthCheckClicked = false;
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A wizard stops the advance with no error, so the caller can report it. This loop
            // never cancels the wizard itself.
            if (IsSensitiveUiaActionSessionQuarantined()
                || IsVehicleVinWizardVisible()
                || IsBatteryVoltageLowWizardVisible())
            {
                return (false, false, false, null);
            }

            // The Main Menu is checked before Vehicle Connection on each pass. If Health Check
            // does not start, polling continues until the deadline.
            if (IsMainMenuVisible())
            {
                healthCheckClicked = await ExecuteStartHealthCheckFromMainMenuAsync(workflowStepExecution, progress, cancellationToken);
                if (healthCheckClicked)
                {
                    break;
                }
            }
            else if (vehicleConnectionVisible && !vehicleConnectionNextClicked && IsVehicleConnectionScreenVisible())
            {
                // Next is clicked at most once. An Option obstruction ends the advance with its
                // text as the error; any other failure is retried on the next pass.
                vehicleConnectionNextClicked = TryClickVehicleConnectionNext(progress, out var optionObstruction);
                if (!vehicleConnectionNextClicked && optionObstruction is not null)
                {
                    return (false, false, false, optionObstruction);
                }
            }

            await Task.Delay(500, cancellationToken);
        }

        // Completion and print only follow a Health Check that started. A quarantine after the
        // click skips them and reports only the click.
        if (!healthCheckClicked || IsSensitiveUiaActionSessionQuarantined())
        {
            return (healthCheckClicked, false, false, null);
        }

        // The run's own completion-prompt step gives the answer; a run with print steps prints only
        // when one belongs to the initial phase.
        var completionStep = workflowStepExecution?.ExecutableSteps.FirstOrDefault(step =>
            step.Kind == CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt);
        // This is null without a workflow scope. Any print step whose phase option is "initial"
        // makes it true.
        var printReport = workflowStepExecution?.ExecutableSteps.Any(step =>
            step.Kind == CustomWorkflowExecutableStepKind.PrintHealthCheckReport
            && StepOptionEquals(step, "phase", "initial"));
        // The completion wait gets its own HealthCheckCompletionTimeout, starting now, independent
        // of the advance deadline.
        var (accepted, printed) = await WaitForAndAcceptHealthCheckCompletionAndPrintAsync(
            DateTimeOffset.Now.Add(HealthCheckCompletionTimeout),
            workflowStepExecution,
            "initial",
            progress,
            cancellationToken,
            ResolveHealthCheckCompletionChoice(completionStep),
            printReport: printReport,
            reportFileName: CreateHealthCheckReportFileName("initial", workflowStepExecution?.Context.RunId));
        // The click is reported as true even when the completion prompt or the print did not
        // succeed.
        return (true, accepted, printed, null);
    }
}
