using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Health Check resume handlers, the stale menu error, report printing (the legacy call and the
/// CDP Print click) and the DTC Clear prompts met while waiting for a Health Check.
/// </summary>
public sealed partial class GtsServerLoginAutomator
{
    private const string DtcClearExecutorDriver = "uia";
    private const string HealthCheckPrintExecutorDriver = "uia";

    /// <summary>Set once the single allowed S30101-DL-001 recovery has been used by this instance.</summary>
    private bool _userInformationUnavailablePromptHandled;

    /// <summary>
    /// Answers a visible completion prompt only when the run's plan binds it to one phase and
    /// choice; otherwise the prompt is preserved for manual review.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeHealthCheckCompletionPromptAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        if (!IsHealthCheckCompletionPromptVisible())
        {
            return null;
        }

        if (!TryResolveHealthCheckCompletionResumeContext(WorkflowStepExecution, out var choice, out var reason) || choice is null)
        {
            var preservedMessage = "Preserving the Health Check completion prompt for manual review. " + reason;
            return BuildResult(context.Launched, false, false, preservedMessage, context.LaunchTarget,
                LoginAutomationResult.Empty with { Message = preservedMessage });
        }

        context.Progress?.Report($"Detected {entry.ContractName}; executing {entry.PrimaryAction}.");
        var (accepted, printClicked) = await WaitForAndAcceptHealthCheckCompletionAndPrintAsync(
            DateTimeOffset.Now.Add(HealthCheckCompletionTimeout),
            WorkflowStepExecution,
            choice.Phase,
            context.Progress,
            context.CancellationToken,
            choice.AdditionalInformationChoice,
            printReport: choice.PrintReport,
            reportFileName: choice.ReportFileName);
        var message = accepted
            ? printClicked ? "Answered the Health Check completion prompt and printed/saved its report."
            : choice.PrintReport ? "Answered the Health Check completion prompt, but print/save was not verified."
            : "Answered the Health Check completion prompt; printing is disabled in this workflow."
            : "Could not answer the Health Check completion prompt.";
        return BuildResult(context.Launched, false, false, message, context.LaunchTarget,
            LoginAutomationResult.Empty with { HealthCheckCompletionAccepted = accepted, HealthCheckPrintClicked = printClicked, Message = message });
    }

    /// <summary>
    /// Prints a visible Health Check Result only when this run's receipts show it is the current
    /// run's completed scan; any other result is preserved.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeHealthCheckResultAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        if (!IsHealthCheckResultVisible() && !await IsHealthCheckResultVisibleOverCdpAsync(context.CancellationToken))
        {
            return null;
        }

        if (!TryResolveHealthCheckResultResumeContext(WorkflowStepExecution, out var resultContext, out var reason) || resultContext is null)
        {
            var preservedMessage = "Preserving the visible Health Check Result for manual review. " + reason;
            return BuildResult(context.Launched, false, false, preservedMessage, context.LaunchTarget,
                LoginAutomationResult.Empty with { Message = preservedMessage });
        }

        if (!resultContext.PrintReport)
        {
            const string noPrint = "The current run's Health Check Result is visible; printing is disabled in this workflow.";
            return BuildResult(context.Launched, false, false, noPrint, context.LaunchTarget,
                LoginAutomationResult.Empty with { HealthCheckCompletionAccepted = true, Message = noPrint });
        }

        context.Progress?.Report($"Detected {entry.ContractName}; executing {entry.PrimaryAction}.");
        var printed = await WaitForAndClickHealthCheckResultPrintAsync(
            DateTimeOffset.Now.Add(HealthCheckResultPrintTimeout),
            WorkflowStepExecution,
            resultContext.Phase,
            context.Progress,
            context.CancellationToken,
            resultContext.AdditionalInformationChoice,
            resultContext.ReportFileName);
        var message = printed
            ? "Printed/saved the current run's Health Check Result."
            : "The current run's Health Check Result is visible, but print/save did not complete.";
        return BuildResult(context.Launched, false, false, message, context.LaunchTarget,
            LoginAutomationResult.Empty with { HealthCheckCompletionAccepted = true, HealthCheckPrintClicked = printed, Message = message });
    }

    /// <summary>
    /// An error dialog left over from an earlier Main Menu attempt (error and menu wording with an
    /// OK button) in a Health Check phase window.
    /// </summary>
    private static bool HasHealthCheckMenuOpportunityStaleError()
        => TryFindHealthCheckMenuOpportunityStaleError(out _, out _);

    private static bool TryAcceptHealthCheckMenuOpportunityStaleError(IProgress<string>? progress)
    {
        if (!TryFindHealthCheckMenuOpportunityStaleError(out var window, out var okButton))
        {
            return false;
        }

        if (TryInvokeOrForegroundClick(
                okButton,
                window,
                bringToForeground: true,
                progress,
                "Detected the stale Health Check menu error, but could not bring the diagnostic app to the foreground.",
                GtsSensitiveActionSafety.Conservative))
        {
            progress?.Report("Dismissed the stale Health Check menu error with OK.");
            return true;
        }

        progress?.Report("Detected the stale Health Check menu error, but could not click OK.");
        return false;
    }

    private static bool TryFindHealthCheckMenuOpportunityStaleError(out AutomationElement window, out AutomationElement okButton)
    {
        foreach (var candidate in FindHealthCheckPhaseWindows())
        {
            var foundError = false;
            var foundMenu = false;
            foreach (var element in FindDescendants(candidate))
            {
                try
                {
                    var name = element.Current.Name;
                    foundError |= name.Contains("error", StringComparison.OrdinalIgnoreCase);
                    foundMenu |= name.Contains("menu", StringComparison.OrdinalIgnoreCase)
                                 && !name.Equals("Main Menu", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                }
            }

            var ok = foundError && foundMenu
                ? FindVisibleButtonByExactName(candidate, "OK") ?? FindVisibleActionByExactName(candidate, "OK")
                : null;
            if (ok is not null)
            {
                window = candidate;
                okButton = ok;
                return true;
            }
        }

        window = null!;
        okButton = null!;
        return false;
    }

    /// <summary>
    /// An explicit printReport wins; otherwise the report is printed when the prompt was answered
    /// No, since Yes goes on to retrieve additional information before the result settles.
    /// </summary>
    private static bool ShouldPrintHealthCheckReport(
        HealthCheckAdditionalInformationChoice additionalInformationChoice,
        bool? printReport)
        => printReport ?? additionalInformationChoice == HealthCheckAdditionalInformationChoice.Skip;

    /// <summary>
    /// Prints the visible Health Check Result to its PDF through the dedicated print/save executor.
    /// The executor runs on the thread pool, so this synchronous call never waits on its caller's
    /// context.
    /// </summary>
    private static bool PrintHealthCheckResultsReport(IProgress<string>? progress, string? reportFileName)
    {
        var request = new HealthCheckPrintExecutionRequest(
            DateTimeOffset.Now.Add(HealthCheckResultPrintTimeout),
            "initial",
            HealthCheckAdditionalInformationChoice.Retrieve,
            ResolveHealthCheckReportFileName("initial", reportFileName, null));
        var result = Task.Run(() => ExecuteHealthCheckPrintSaveAsync(request, null, progress, CancellationToken.None))
            .GetAwaiter()
            .GetResult();
        progress?.Report(result.Message);
        return result.Succeeded;
    }

    /// <summary>
    /// Clicks Print on the Health Check Result page through the browser's debug endpoint, once the
    /// final module read has finished. Used only after the UI Automation click failed.
    /// </summary>
    private static async Task<bool> TryClickHealthCheckResultPrintOverCdpAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (IsSensitiveUiaActionSessionQuarantined()
            || !await IsCdpPageOpenAsync(GtsBrowserDebugPort, "health-check-result.html", cancellationToken))
        {
            return false;
        }

        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, true) || operationLease is null)
        {
            return false;
        }

        using (operationLease)
        {
            PlaywrightDriverClient? client = null;
            try
            {
                client = PlaywrightDriverClient.CreateDefault(ResolveNodeExecutable());
                if (!TryRunMutationWhenSensitiveUiaAvailable(() =>
                    {
                        client.Start();
                        return true;
                    }))
                {
                    return false;
                }

                await client.ConnectOverCdpAsync(
                    $"http://127.0.0.1:{GtsBrowserDebugPort}",
                    "health-check-result.html",
                    cancellationToken: cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined()
                    || !await WaitForHealthCheckResultReadyToPrintOverCdpAsync(client, progress, cancellationToken))
                {
                    return false;
                }

                await CdpLoginDriver.RunGuardedMutationAsync(
                    () => client.ClickAsync(
                        "#v_c_health_btn_vdr_print, #h_common_btn_print",
                        "health-check-result.html",
                        timeoutMs: 5000,
                        title: null,
                        label: "Health Check Result Print",
                        cancellationToken),
                    IsSensitiveUiaActionSessionQuarantined,
                    cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                progress?.Report("Clicked Print on the Health Check Result screen through CDP.");
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                progress?.Report($"Health Check Result Print over CDP failed: {TruncateForProgress(error.Message, 140)}");
                return false;
            }
            finally
            {
                if (client is not null)
                {
                    await client.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Accepts an interim DTC Clear prompt of the active clear episode, whose journal takes the
    /// write-ahead entry; outside an episode nothing is accepted. With an authority observer the
    /// prompt is acted on only under a fresh authority snapshot, and an accepted prompt is followed
    /// by the destination check.
    /// </summary>
    private static async Task<bool> TryAcceptDtcClearPromptsAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>>? verifyDtcDestination = null,
        Func<CancellationToken, Task<GtsObservationResponse>>? observeDtcAuthority = null)
    {
        var episode = CurrentDtcClearEpisode.Value;
        if (episode is null || IsSensitiveUiaActionSessionQuarantined() || !IsDtcClearInterimPromptVisible())
        {
            return false;
        }

        var authority = observeDtcAuthority is null ? null : await observeDtcAuthority(cancellationToken);
        if (observeDtcAuthority is not null && authority is null)
        {
            return false;
        }

        using var observationEvidenceScope = authority is null ? null : EnterObservationEvidenceScope(authority);
        var (accepted, _, _) = TryAcceptDtcClearInterimPrompt(progress, episode.Journal);
        if (accepted && verifyDtcDestination is not null)
        {
            await verifyDtcDestination(cancellationToken);
        }

        return accepted;
    }
}
