/*
 * Drives one launch-and-login workflow for a diagnostic app target, using a browser debugging
 * (CDP) connection where the target allows it and falling back to a UI Automation resume
 * otherwise. The public entry creates a final-launch-gate handoff budget for the operation and
 * runs the core inside RunVersionedWorkflowAsync. The core first resolves a launch target and
 * tries to resume an existing session. It then launches, and lets the launch-gate result re-enter
 * the UI Automation resume at most once through the shared budget. After the debug endpoint
 * answers, it holds an operation lease and drives login and post-login through one Playwright
 * driver client. It ends either in a UI Automation handoff with a reason or in a UIA verification
 * merged with the CDP results, and it re-checks sensitive-UIA quarantine after each awaited step.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Resolves a launch-gate result. Results that are not an echo of an
    /// existing diagnostic session are returned unchanged. When the launch gate
    /// found an existing session, the session is re-observed once through the
    /// resume/reset path, bounded by the workflow deadline and by the
    /// operation's single final-launch-gate handoff budget.
    /// </summary>
    private async Task<GtsServerLoginResult?> ResolveObservedLaunchGateResultAsync(
        GtsServerLoginResult gateResult,
        DateTimeOffset deadline,
        bool allowDefaultResumeExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget,
        GtsUnresponsiveRecoveryBudget? unresponsiveRecoveryBudget = null)
    {
        // A null gate result gives the caller nothing to return, so the core goes on to the CDP
        // attach path.
        if (gateResult is null)
        {
            return null;
        }

        // Only an existing-session echo triggers re-observation; any other gate outcome is
        // returned as is, and the core returns it in place of attaching.
        if (!gateResult.ExistingSessionDetectedAtLaunchGate)
        {
            return gateResult;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // This can be negative: with a deadline of 10:00:05 and a current time of 10:00:07, the
        // remaining time is -2s.
        var remainingAtHandoff = deadline - DateTimeOffset.Now;
        // An expired deadline stops the handoff only when the caller set its own timeout. With the
        // default extension, the resume still runs, with a null timeout.
        if (!allowDefaultResumeExtension && remainingAtHandoff <= TimeSpan.Zero)
        {
            // The record copy keeps every flag and the evidence from the gate result and only
            // appends to the message.
            return gateResult with
            {
                Message = gateResult.Message +
                    " The bounded workflow deadline expired before the handoff could re-observe the session."
            };
        }

        // The existing-session re-observation consumes the operation's
        // at-most-once final-launch-gate handoff budget before attaching, so
        // the reappearing session is re-observed once rather than repeatedly.
        if (!finalLaunchGateHandoffBudget.TryCommit())
        {
            // The evidence is copied into a new ordinal dictionary, so the gate result's map is
            // not mutated. Both keys are set by indexer, which overwrites any earlier values.
            var evidence = new Dictionary<string, string>(
                gateResult.Evidence,
                StringComparer.Ordinal)
            {
                ["launchObservation.action"] = "PreserveSessionAndWithholdRepeatedHandoff",
                ["launchObservation.finalGateHandoffBudgetExhausted"] = bool.TrueString
            };
            return gateResult with
            {
                Message = gateResult.Message +
                    " This operation already consumed its one final-launch-gate handoff, so the reappearing session was preserved without another recursive resume.",
                Evidence = evidence
            };
        }

        progress?.Report(
            "The final launch gate found an existing diagnostic session. Its launch lease is released; re-observing once through the workflow-scoped resume/reset state machine.");
        // The default resume extension applies only when the caller did not
        // tighten the workflow deadline; otherwise the resume is bounded by the
        // time remaining at the handoff.
        var resumeTimeout = allowDefaultResumeExtension ? (TimeSpan?)null : remainingAtHandoff;
        // The same budget is passed down, and it is already committed here, so any nested resume
        // that reaches TryCommit again takes the exhausted branch instead of recursing.
        var resumeResult = await ResumeCurrentAutomationCoreAsync(
            loginInput,
            progress,
            resumeTimeout,
            cancellationToken,
            finalLaunchGateHandoffBudget,
            unresponsiveRecoveryBudget).ConfigureAwait(false);
        return resumeResult;
    }

    public async Task<GtsServerLoginResult> LaunchAndClickServerLoginWithCdpAsync(
        SelrozoLoginInput loginInput,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        HealthCheckAdditionalInformationChoice initialHealthCheckAdditionalInformationChoice = HealthCheckAdditionalInformationChoice.Retrieve,
        CancellationToken cancellationToken = default)
    {
        // A fresh budget is created for each public call and shared by every nested resume in this
        // operation, which caps the final-gate handoffs at one per call.
        var finalLaunchGateHandoffBudget = new GtsFinalLaunchGateHandoffBudget();
        // The core runs as a lambda inside the versioned workflow wrapper, and the same
        // cancellation token goes both to the wrapper and to the core.
        return await RunVersionedWorkflowAsync(
            () => LaunchAndClickServerLoginWithCdpCoreAsync(
                loginInput,
                progress,
                timeout,
                initialHealthCheckAdditionalInformationChoice,
                cancellationToken,
                finalLaunchGateHandoffBudget),
            cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<GtsServerLoginResult> LaunchAndClickServerLoginWithCdpCoreAsync(
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        TimeSpan? timeout,
        HealthCheckAdditionalInformationChoice initialHealthCheckAdditionalInformationChoice,
        CancellationToken cancellationToken,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget)
    {
        var launchTarget = ResolveConfiguredLaunchTarget();
        // The deadline is fixed once here. Every later "remaining time" is this value minus the
        // current time, so time spent in each step shrinks what the next step gets.
        var deadline = DateTimeOffset.Now + (timeout ?? CdpLoginTimeout);
        var isLocalMockLaunch = IsLocalMockLaunchTarget(launchTarget);

        // This null check follows IsLocalMockLaunchTarget, which has already been given the
        // possibly null target.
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

        // Only the local demo fixture may use the CDP automation path. Every
        // real GTS target remains on the UI Automation launch/resume path.
        if (!CanUseCdpLoginForLaunchTarget(launchTarget))
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "CDP launch/login is disabled for the real local GTS target; use the shell/UIA launch path.",
                launchTarget,
                new Dictionary<string, string>());
        }

        // Quarantine is checked before anything is launched, so the result reports launched as
        // false.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(
                launched: false,
                launchTarget);
        }

        // Fixed CDP launch/login deadline (CdpLoginTimeout by default). An
        // existing diagnostic session is inspected and classified first; a
        // classified result is returned without launching another browser.
        var handoffResult = await TryResumeExistingGtsAsync(
            launchTarget,
            deadline,
            allowDefaultResumeExtension: !timeout.HasValue,
            loginInput,
            progress,
            cancellationToken,
            finalLaunchGateHandoffBudget);
        // A non-null result means an existing session was found and classified, and the workflow
        // ends without launching.
        if (handoffResult is not null)
        {
            progress?.Report(
                "Existing-session inspection returned a classified result; no additional diagnostic browser was launched.");
            return handoffResult;
        }

        progress?.Report(isLocalMockLaunch
            ? "Preparing the demo simulator CDP launch."
            : "Preparing the diagnostic app CDP launch.");
        var launch = await TryLaunchConfiguredTargetAfterObservedGateAsync(
            launchTarget,
            deadline,
            progress,
            cancellationToken);
        // allowDefaultResumeExtension is true only when the caller passed no timeout. The same
        // rule was used for the existing-session resume above.
        var observedGateOutcome = await ResolveObservedLaunchGateResultAsync(
            launch,
            deadline,
            allowDefaultResumeExtension: !timeout.HasValue,
            loginInput,
            progress,
            cancellationToken,
            finalLaunchGateHandoffBudget);
        // A non-null outcome is either the unchanged gate result or the result of its single
        // resume, and both end the workflow before any CDP attach.
        if (observedGateOutcome is not null)
        {
            return observedGateOutcome;
        }

        // This runs only once the gate has produced no outcome. It runs again before the final UIA
        // verification.
        CloseExistingSessionResetPreflightForActiveRun();

        try
        {
            // The endpoint wait is capped at 30 seconds or the workflow deadline, whichever comes
            // first: with 12s left, it waits at most 12s.
            var cdpEndpointDeadline = Min(deadline, DateTimeOffset.Now.AddSeconds(30));
            if (!await WaitForCdpEndpointAsync(GtsBrowserDebugPort, cdpEndpointDeadline, cancellationToken))
            {
                // No login was attempted, so the handoff carries a null CDP result.
                return await ResumeAfterCdpAttemptAsync(
                    null,
                    "CDP login could not attach because the diagnostic debug endpoint did not come up.",
                    launchTarget,
                    loginInput,
                    progress,
                    deadline,
                    cancellationToken,
                    finalLaunchGateHandoffBudget);
            }

            // After the lease block, at most one of two things decides the path: a handoff reason,
            // or a post-login result to verify.
            CdpLoginResult? cdpResult = null;
            CdpPostLoginResult? postLoginResult = null;
            string? resumeAfterCdpReason = null;

            // One driver client is used for both the login page action and the
            // post-login verification below.
            if (!TryAcquireGtsAutomationOperationLease(out var cdpLease, bindToCurrentContext: true) || cdpLease is null)
            {
                return IsSensitiveUiaActionSessionQuarantined()
                    ? CreateSensitiveUiaActionQuarantineResult(launched: true, launchTarget)
                    : new GtsServerLoginResult(
                        true,
                        false,
                        false,
                        "CDP login was withheld because another GTS operation is still in flight.",
                        launchTarget,
                        new Dictionary<string, string>());
            }

            // Disposing the lease comes after the client is disposed and after the catch blocks
            // run, so the lease covers the whole driver session.
            using (cdpLease)
            {
                try
                {
                    var client = PlaywrightDriverClient.CreateDefault(
                        ResolveNodeExecutable());
                    try
                    {
                        // Starting the client counts as a mutation and runs only through the
                        // sensitive-UIA gate. A refusal, or quarantine raised meanwhile, returns
                        // early, and the inner finally still disposes the client.
                        if (!TryRunMutationWhenSensitiveUiaAvailable(() =>
                        {
                            client.Start();
                            return true;
                        }) || IsSensitiveUiaActionSessionQuarantined())
                        {
                            return CreateSensitiveUiaActionQuarantineResult(
                                launched: true,
                                launchTarget);
                        }

                        // The connection goes to the loopback debug port, and a presentation is
                        // given only for the local mock target.
                        await client.ConnectOverCdpAsync(
                            $"http://127.0.0.1:{GtsBrowserDebugPort}",
                            "GetResource/gts",
                            presentation: isLocalMockLaunch ? LocalMockCdpPresentation : null,
                            cancellationToken: cancellationToken);
                        if (IsSensitiveUiaActionSessionQuarantined())
                        {
                            return CreateSensitiveUiaActionQuarantineResult(
                                launched: true,
                                launchTarget);
                        }

                        // A remaining time of zero or less skips the login mutation entirely and
                        // records a non-extending handoff reason.
                        var above = deadline - DateTimeOffset.Now;
                        if (above <= TimeSpan.Zero)
                        {
                            resumeAfterCdpReason =
                                "The fixed CDP launch/login deadline elapsed before login mutation; " +
                                "handing off to a non-extending UI Automation resume.";
                        }
                        else
                        {
                            // The login driver gets the remaining time and the quarantine check as
                            // a delegate, so it can poll quarantine while it runs.
                            cdpResult = await new CdpLoginDriver(_mfaCodeProvider).DriveLoginAsync(
                                client,
                                loginInput,
                                progress,
                                above,
                                cancellationToken,
                                IsSensitiveUiaActionSessionQuarantined);
                            if (IsSensitiveUiaActionSessionQuarantined())
                            {
                                return CreateSensitiveUiaActionQuarantineResult(
                                    launched: true,
                                    launchTarget);
                            }

                            // A result that needs the user is handed to UIA together with the CDP
                            // result, and post-login is not attempted.
                            if (cdpResult.RequiresUser)
                            {
                                resumeAfterCdpReason =
                                    "CDP login needs manual takeover or did not complete; handing off to UI Automation resume.";
                            }
                            else
                            {
                                // Remaining time is measured again because the login has used part
                                // of the budget.
                                above = deadline - DateTimeOffset.Now;
                                if (above <= TimeSpan.Zero)
                                {
                                    resumeAfterCdpReason =
                                        "The fixed CDP launch/login deadline elapsed before post-login automation; " +
                                        "handing off to a non-extending UI Automation resume.";
                                }
                                else
                                {
                                    progress?.Report(
                                        $"CDP login reached {cdpResult.FinalScreen}; resuming the existing post-login automation.");
                                    // The post-login phase is capped at six minutes: 10 minutes
                                    // left gives 6, and 2 minutes left gives 2.
                                    var resumeTimeout = above < TimeSpan.FromMinutes(6) ? above : TimeSpan.FromMinutes(6);
                                    postLoginResult = await new CdpPostLoginDriver().DriveAsync(
                                        client,
                                        progress,
                                        resumeTimeout,
                                        initialHealthCheckAdditionalInformationChoice,
                                        cancellationToken,
                                        IsSensitiveUiaActionSessionQuarantined,
                                        WorkflowStepExecution);
                                    if (IsSensitiveUiaActionSessionQuarantined())
                                    {
                                        return CreateSensitiveUiaActionQuarantineResult(
                                            launched: true,
                                            launchTarget);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // The client is disposed on every exit from the inner try, including the
                        // quarantine early returns.
                        await client.DisposeAsync();
                    }
                }
                catch (OperationCanceledException) when (IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateSensitiveUiaActionQuarantineResult(
                        launched: true,
                        launchTarget);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return CreateSensitiveUiaActionQuarantineResult(
                            launched: true,
                            launchTarget);
                    }

                    resumeAfterCdpReason = "CDP login failed (" + ex.Message + "); handing off to UI Automation resume.";
                }
            }

            // Quarantine is checked again once the lease has been released, before any resume is
            // started.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(
                    launched: true,
                    launchTarget);
            }

            // A handoff reason, including one recorded for a CDP-attempt
            // exception, resumes through UI Automation with the CDP-phase result.
            if (resumeAfterCdpReason is not null)
            {
                // The handoff gets the same fixed deadline and shared budget, plus whatever CDP
                // result exists.
                return await ResumeAfterCdpAttemptAsync(
                    cdpResult,
                    resumeAfterCdpReason,
                    launchTarget,
                    loginInput,
                    progress,
                    deadline,
                    cancellationToken,
                    finalLaunchGateHandoffBudget);
            }

            // CDP returned no handoff reason and no post-login result; hand off
            // to the UI Automation resume.
            if (postLoginResult is null)
            {
                // This path hands off with a fixed message when no reason was recorded and
                // post-login produced nothing.
                return await ResumeAfterCdpAttemptAsync(
                    cdpResult,
                    "CDP login ended without a verified post-login result; handing off to UI Automation resume.",
                    launchTarget,
                    loginInput,
                    progress,
                    deadline,
                    cancellationToken,
                    finalLaunchGateHandoffBudget);
            }

            // This closes the preflight again before UIA verifies the completed CDP run, with a
            // timeout taken from the time left before the deadline.
            CloseExistingSessionResetPreflightForActiveRun();
            var uiaVerifyResult = await ResumeCurrentAutomationCoreAsync(
                loginInput,
                progress,
                timeout: RemainingAutomationTimeout(deadline),
                cancellationToken,
                finalLaunchGateHandoffBudget);
            // The login, post-login and UIA verification results are combined with the target into
            // the single returned result.
            return MergeCdpAndResumeResults(cdpResult, postLoginResult, uiaVerifyResult, launchTarget, "CDP login completed.");
        }
        finally
        {
            // This runs on every exit after the launch, including the endpoint-wait handoff.
            // Returns before the launch do not reach it.
            EndPendingBrowserOwnershipLaunch();
        }
    }

    /// <summary>
    /// Delegates to ResumeObservedAutomationStateAsync and ends the pending browser-ownership
    /// launch whether that call returns or throws.
    /// </summary>
    private async Task<GtsServerLoginResult> WaitForKnownAutomationStateAfterLaunchAsync(
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        bool allowDeadlineExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        GtsUnresponsiveRecoveryBudget unresponsiveRecoveryBudget,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget)
    {
        try
        {
            return await ResumeObservedAutomationStateAsync(
                launched,
                launchTarget,
                deadline,
                allowDeadlineExtension,
                loginInput,
                progress,
                cancellationToken,
                unresponsiveRecoveryBudget,
                finalLaunchGateHandoffBudget);
        }
        finally
        {
            EndPendingBrowserOwnershipLaunch();
        }
    }
}
