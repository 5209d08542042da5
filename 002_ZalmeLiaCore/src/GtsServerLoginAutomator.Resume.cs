using System.Collections.ObjectModel;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    // The new-workflow reset of an already-connected session belongs to one run: its entry
    // decision is made once per run id, and a committed reset click latches its run and window.
    private Guid? _existingSessionResetPreflightRunId;
    private GtsExistingSessionResetEntryState _existingSessionResetPreflightState = GtsExistingSessionResetEntryState.Unresolved;
    private GtsBrowserWindowIdentity? _existingSessionResetCandidateIdentity;
    private GtsWorkflowScreen? _existingSessionResetCandidateScreen;
    private Guid? _existingSessionResetAttemptedRunId;
    private GtsBrowserWindowIdentity? _existingSessionResetIdentity;

    /// <summary>
    /// The in-process resume dispatcher: the plan's entries are tried in order and the first
    /// handler that recognizes its screen owns the result. Null when no reviewed state was found.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeKnownAutomationStateAsync(
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var context = new GtsResumeDispatchContext(
            launched,
            launchTarget,
            deadline,
            loginInput,
            progress,
            cancellationToken);
        // Plan order is priority. When more than one entry could match, the earlier entry's
        // handler claims the screen.
        foreach (var entry in GtsResumeDispatchPlan.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This is checked before each handler, since a handler that declined may still have
            // quarantined the session.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            }

            // A null result means "not this screen" and moves on to the next entry. Any non-null
            // result ends the dispatch.
            var result = entry.Handler switch
            {
                GtsResumeDispatchHandler.LocalMockCdpConnectToVehicle =>
                    await TryResumeLocalMockCdpConnectToVehicleAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.UserInformationUnavailablePrompt =>
                    await TryResumeUserInformationUnavailablePromptAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.UserConfiguration =>
                    await TryResumeUserConfigurationAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.HealthCheckPreparation =>
                    await TryResumeHealthCheckPreparationAsync(context).ConfigureAwait(false),
                GtsResumeDispatchHandler.HealthCheckCompletionPrompt =>
                    await TryResumeHealthCheckCompletionPromptAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.HealthCheckResult =>
                    await TryResumeHealthCheckResultAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.LicenseCaution => TryResumeLicenseCaution(context),
                GtsResumeDispatchHandler.MainMenu =>
                    await TryResumeMainMenuAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.VehicleConnection =>
                    await TryResumeVehicleConnectionAsync(entry, context).ConfigureAwait(false),
                GtsResumeDispatchHandler.ConnectToVehicle =>
                    await TryResumeConnectToVehicleAsync(entry, context).ConfigureAwait(false),
                // Sign-in pages are driven by the Server Login scan of the caller; wizards and the
                // session reset have no in-process route.
                _ => null
            };
            if (result is not null)
            {
                return result;
            }
        }

        return null;
    }

    private GtsServerLoginResult? TryResumeLicenseCaution(GtsResumeDispatchContext context)
    {
        // Null when no caution dialog was accepted, which lets the dispatcher try the next entry.
        if (!TryAcceptLicenseCaution(context.Progress))
        {
            return null;
        }

        const string message = "Accepted the diagnostic app license expiration caution dialog.";
        return BuildResult(
            context.Launched,
            false,
            false,
            message,
            context.LaunchTarget,
            LoginAutomationResult.Empty with { LicenseCautionAccepted = true, Message = message });
    }

    /// <summary>
    /// Resumes at the Main Menu: detected through <see cref="MainMenuHealthCheckScreenExecutor"/>,
    /// then Health Check is started and its completion and print are followed.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeMainMenuAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        // A non-match returns null before any click, so detection alone never acts on the screen.
        var detection = await new MainMenuHealthCheckScreenExecutor()
            .DetectAsync(CreateResumeScreenExecutionContext(entry, context))
            .ConfigureAwait(false);
        if (!detection.Matched)
        {
            return null;
        }

        context.Progress?.Report($"Detected {entry.ContractName}; executing {entry.PrimaryAction}.");
        // Passing false skips the Vehicle Connection Next branch. The deadline comes from the
        // entry's own TimeoutBudget, not from the context deadline.
        var (healthCheckClicked, healthCheckCompletionAccepted, healthCheckPrintClicked, postConnectError) =
            await TryAdvanceToHealthCheckAfterConnectAsync(
                false,
                WorkflowStepExecution,
                context.Progress,
                DateTimeOffset.Now.Add(entry.TimeoutBudget),
                context.CancellationToken).ConfigureAwait(false);
        var result = LoginAutomationResult.Empty with
        {
            HealthCheckClicked = healthCheckClicked,
            HealthCheckCompletionAccepted = healthCheckCompletionAccepted,
            HealthCheckPrintClicked = healthCheckPrintClicked,
            Message = healthCheckClicked
                ? healthCheckCompletionAccepted
                    ? healthCheckPrintClicked
                        ? "Detected the Main Menu, clicked Health Check, answered the Health Check completion prompt, and clicked Print."
                        : "Detected the Main Menu, clicked Health Check, and answered the Health Check completion prompt."
                    : "Detected the Main Menu and clicked Health Check."
                : postConnectError is not null
                    ? "Detected the Main Menu. " + postConnectError
                    : "Detected the Main Menu, but Health Check could not be started before timeout."
        };
        return BuildResult(context.Launched, false, false, result.Message, context.LaunchTarget, result);
    }

    private GtsScreenExecutionContext CreateResumeScreenExecutionContext(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
        => new(
            WorkflowStepExecution,
            executableStep: null,
            resumeDispatchEntry: entry,
            launchTarget: context.LaunchTarget,
            simulationMode: IsLocalMockLaunchTarget(context.LaunchTarget),
            deadline: context.Deadline,
            progress: context.Progress,
            cancellationToken: context.CancellationToken);

    /// <summary>The result with the receipt's evidence added; the receipt's keys win.</summary>
    private static GtsServerLoginResult AttachResumeDecisionEvidence(
        GtsServerLoginResult result,
        GtsResumeDecisionReceipt receipt)
    {
        // The copy leaves result.Evidence unchanged. The ordinal comparer treats keys that differ
        // only in case as different keys.
        var evidence = new Dictionary<string, string>(result.Evidence, StringComparer.Ordinal);
        foreach (var pair in receipt.ToEvidence())
        {
            // The indexer overwrites, so on a shared key the receipt's value replaces the result's
            // value.
            evidence[pair.Key] = pair.Value;
        }

        return result with { Evidence = new ReadOnlyDictionary<string, string>(evidence) };
    }

    /// <summary>
    /// Hands a session whose browser is not responding to the resume state machine, which owns the
    /// reviewed unresponsive fallback, inside the same deadline and recovery budget.
    /// </summary>
    private async Task<GtsServerLoginResult> RouteObservedUnresponsiveStateToResumeAsync(
        GtsObservationResponse snapshot,
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        bool allowDeadlineExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        GtsUnresponsiveRecoveryBudget unresponsiveRecoveryBudget,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget,
        string reason)
    {
        // Null passes no limit when extension is allowed. Otherwise the remaining time is passed
        // on: a deadline 40 s ahead gives a 40 s timeout.
        var timeout = allowDeadlineExtension ? (TimeSpan?)null : deadline - DateTimeOffset.Now;
        // A null timeout makes this lifted comparison false, so an extendable deadline never takes
        // the preserve path.
        if (timeout <= TimeSpan.Zero)
        {
            return CreateObservedSnapshotPreserveResult(
                snapshot,
                launched,
                launchTarget,
                reason + " The deadline passed before the session could be handed to the unresponsive-session resume; it was preserved.");
        }

        progress?.Report(reason + " Handing the session to the bounded unresponsive-session resume.");
        return await ResumeCurrentAutomationCoreAsync(
            loginInput,
            progress,
            timeout,
            cancellationToken,
            finalLaunchGateHandoffBudget,
            unresponsiveRecoveryBudget).ConfigureAwait(false);
    }
}
