/*
 * Recovers a browser-hosted diagnostic GTS session from three situations: the app reporting it is
 * already launched, a failed launch, and a loader that has stalled. Each recovery path takes an
 * automation operation lease and captures the identities of the windows it found. It acknowledges
 * and closes only windows whose identity and ownership still match at close time, then proves no
 * session remains and that local web resources are stable before relaunching the configured
 * target. The quarantine flag is checked again after each step that can act on UI Automation, and
 * any quarantine or uncertain outcome stops the flow. Whenever the proof is lost, the code leaves
 * the browser session in place rather than risk opening a duplicate session.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Closes the windows reporting "already launched" and relaunches the target, returning
    /// BrowserRelaunched only after every gate passes. An empty window list returns None without
    /// taking the lease. Every early exit returns None, UiaSessionQuarantined or
    /// PromptRequiresSupervision and leaves whatever is still open untouched.
    /// </summary>
    private async Task<GtsLoadingRecoveryResult> TryRecoverFromGtsAlreadyLaunchedAsync(
        string launchTarget,
        IReadOnlyList<AutomationElement> alreadyLaunchedWindows,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // With nothing to close there is nothing to recover, and no lease is requested.
        if (alreadyLaunchedWindows.Count == 0)
            return GtsLoadingRecoveryResult.None;
        // If the lease is
        // refused, the result depends only on whether the process is quarantined, so a refusal for
        // any other reason just means "not this time".
        if (!TryAcquireGtsAutomationOperationLease(out GtsAutomationOperationLease? recoveryOperation, bindToCurrentContext: true)
            || recoveryOperation is null)
        {
            // A refused lease is reported as quarantine only when the process is already
            // quarantined. Otherwise the caller may try again later.
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsLoadingRecoveryResult.UiaSessionQuarantined
                : GtsLoadingRecoveryResult.None;
        }

        // The using block disposes the lease on every return path, including the early
        // preserve-and-return cases inside the loop.
        using (recoveryOperation)
        {
            // The captured identity set is the reference that every later close and the final
            // absence checks compare against. If any window cannot be identified exactly, nothing
            // is touched.
            if (!TryCaptureBrowserWindowIdentitySet(alreadyLaunchedWindows, out IReadOnlySet<GtsBrowserWindowIdentity> alreadyLaunchedWindowIdentities))
            {
                progress?.Report("The already-launched GTS window identity could not be captured exactly; preserving it instead of risking a duplicate session.");
                return GtsLoadingRecoveryResult.None;
            }

            // This check runs over all windows before any click, so a single ObservedOnly window
            // aborts the whole recovery with no window acknowledged or closed.
            if (alreadyLaunchedWindows.Any(window =>
                    GetBrowserOwnershipScope(window, launchTarget) == GtsBrowserOwnershipScope.ObservedOnly))
            {
                progress?.Report("The already-launched GTS page is in an unowned browser window; preserving it because UIA tab counts cannot prove exclusive ownership.");
                return GtsLoadingRecoveryResult.None;
            }

            progress?.Report("Diagnostic app reported it is already launched; closing browser-hosted session(s) and retrying the shortcut.");
            foreach (AutomationElement alreadyLaunchedWindow in alreadyLaunchedWindows)
            {
                GtsBrowserOwnershipScope ownershipScope = GetBrowserOwnershipScope(alreadyLaunchedWindow, launchTarget);
                // The identity is taken again at close time and must still match the captured set.
                // A window whose ownership has dropped to ObservedOnly since the scan is kept open.
                if (!TryCreateBrowserWindowIdentity(alreadyLaunchedWindow, out GtsBrowserWindowIdentity expectedWindowIdentity)
                    || !alreadyLaunchedWindowIdentities.Contains(expectedWindowIdentity) ||
                    ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    progress?.Report("The already-launched browser identity changed at close; preserving it and refusing to relaunch.");
                    return GtsLoadingRecoveryResult.None;
                }

                // The OK button is dispatched before the close. An unknown outcome here stops the
                // loop, so later windows in the list are neither acknowledged nor closed.
                UiaActionDispatchResult okDispatch = TryClickOkButton(alreadyLaunchedWindow);
                if (okDispatch == UiaActionDispatchResult.OutcomeUnknown)
                {
                    progress?.Report("The already-launched acknowledgement action had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                // The close is addressed by the freshly taken identity plus the ownership scope,
                // not by the element. Any result other than Dispatched means the window no longer
                // matched and recovery stops.
                GtsBoundWindowCloseDispatchResult closeDispatch = TryCloseOwnedBoundWindowGracefully(
                    expectedWindowIdentity,
                    ownershipScope);
                if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                {
                    progress?.Report("The already-launched browser close had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }
                if (closeDispatch != GtsBoundWindowCloseDispatchResult.Dispatched)
                {
                    progress?.Report("The already-launched browser identity changed at compare-and-close; preserving it and refusing to relaunch.");
                    return GtsLoadingRecoveryResult.None;
                }
            }

            // The whole recovery shares a single 8-second deadline for closing the remaining known
            // session windows, counted from this moment.
            string app = launchTarget;
            DateTimeOffset closeDeadline = DateTimeOffset.Now.AddSeconds(8);
            GtsSessionCleanupResult cleanupResult = await CloseKnownGtsSessionWindowsAsync(
                app,
                closeDeadline,
                progress,
                cancellationToken);

            // Quarantine is checked before the cleanup result, so a quarantine raised during
            // cleanup wins even if the cleanup reported Completed.
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (cleanupResult == GtsSessionCleanupResult.UiaSessionQuarantined)
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (cleanupResult == GtsSessionCleanupResult.RequiresSupervision)
                return GtsLoadingRecoveryResult.PromptRequiresSupervision;

            // Present and Indeterminate both count as not closed. Only a definite Absent for the
            // captured identities lets the relaunch gate continue. The list of remaining windows
            // is discarded here.
            bool expectedWindowsClosed = GetExpectedBrowserWindowPresence(
                    alreadyLaunchedWindowIdentities,
                    out _) == GtsBrowserIdentityPresence.Absent;
            // This short-circuits: the extra session scan is awaited only when cleanup Completed
            // and the expected windows are definitely gone.
            bool targetSessionsClearedBeforeRelaunch = cleanupResult == GtsSessionCleanupResult.Completed
                                                        && expectedWindowsClosed
                                                        && await VerifyNoKnownGtsSessionWindowsAsync(
                                                            launchTarget,
                                                            cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (!targetSessionsClearedBeforeRelaunch)
            {
                progress?.Report("Already-launched recovery preserved the surviving browser session and will not open a duplicate GTS session.");
                return GtsLoadingRecoveryResult.None;
            }

            // This uses the default warmup settings, unlike the stalled-loader path, which passes
            // its own stable-pass count and timeout.
            bool webResourcesReadyBeforeRelaunch = await WaitForRealGtsWebResourcesReadyAsync(launchTarget, progress, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (!webResourcesReadyBeforeRelaunch)
            {
                progress?.Report("Already-launched recovery stopped before relaunch because local web resources were not stable.");
                return GtsLoadingRecoveryResult.None;
            }

            // The warmup can take time, so the no-session proof is repeated against the same
            // captured identities immediately before launching.
            bool zeroSessionAfterWarmup = await VerifyImmediateBrowserLaunchGateAsync(
                launchTarget,
                alreadyLaunchedWindowIdentities,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (!zeroSessionAfterWarmup)
            {
                progress?.Report("Already-launched recovery lost its exact no-session proof during warmup; no replacement was launched.");
                return GtsLoadingRecoveryResult.None;
            }

            // A cancellation is raised as an exception here rather than turned into a None result.
            cancellationToken.ThrowIfCancellationRequested();
            // The predicate tells the launcher to stop once the token is cancelled. A false result
            // is checked for cancellation first and then for quarantine, and only then is it
            // reported as a session found at handoff.
            if (!LaunchConfiguredTarget(launchTarget, null, () => !cancellationToken.IsCancellationRequested))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsSensitiveUiaActionSessionQuarantined())
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                progress?.Report("Already-launched recovery found another diagnostic browser session at the final handoff; no replacement was launched.");
                return GtsLoadingRecoveryResult.None;
            }

            progress?.Report("Relaunched after closing the already-open browser-hosted session.");
            return GtsLoadingRecoveryResult.BrowserRelaunched;
        }
    }

    /// <summary>
    /// Recovers from a failed launch by clearing the local launch cache, closing the failed
    /// windows, and polling until they are gone before running the same relaunch gates as the
    /// already-launched path. Windows that survive the first close are acknowledged and closed
    /// again on later polls. If they never disappear within 8 seconds, it returns None.
    /// </summary>
    private async Task<GtsLoadingRecoveryResult> TryRecoverFromGtsFailedLaunchAsync(
        string launchTarget,
        IReadOnlyList<AutomationElement> failedLaunchWindows,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (failedLaunchWindows.Count == 0)
            return GtsLoadingRecoveryResult.None;
        // The lease rules match the already-launched path: a refused lease returns quarantine only
        // if the process is already quarantined, and None otherwise.
        if (!TryAcquireGtsAutomationOperationLease(out GtsAutomationOperationLease? recoveryOperation, bindToCurrentContext: true)
            || recoveryOperation is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsLoadingRecoveryResult.UiaSessionQuarantined
                : GtsLoadingRecoveryResult.None;
        }

        using (recoveryOperation)
        {
            // All failed windows must be identified exactly before the cache is touched, so a
            // capture failure leaves both the cache and the windows as they were.
            if (!TryCaptureBrowserWindowIdentitySet(failedLaunchWindows, out IReadOnlySet<GtsBrowserWindowIdentity> failedLaunchWindowIdentities))
            {
                progress?.Report("The failed-launch GTS window identity could not be captured exactly; preserving it instead of risking a duplicate session.");
                return GtsLoadingRecoveryResult.None;
            }

            if (failedLaunchWindows.Any(window =>
                    GetBrowserOwnershipScope(window, launchTarget) == GtsBrowserOwnershipScope.ObservedOnly))
            {
                progress?.Report("The failed-launch GTS page is in an unowned browser window; preserving it because UIA tab counts cannot prove exclusive ownership.");
                return GtsLoadingRecoveryResult.None;
            }

        progress?.Report("Diagnostic launch failed with S30101-DL-002; clearing local launch cache before relaunch.");
        // Cache cleanup runs after the ownership checks but before any window is closed. A
        // non-empty error message aborts the recovery, while finding nothing to delete is only
        // reported and recovery continues.
        GtsLaunchFailureCleanupResult cleanup = TryClearGtsLaunchFailureState(progress);
        if (IsSensitiveUiaActionSessionQuarantined())
            return GtsLoadingRecoveryResult.UiaSessionQuarantined;
        if (!string.IsNullOrWhiteSpace(cleanup.ErrorMessage))
        {
            progress?.Report("Launch-failure cleanup was not completed safely: " + cleanup.ErrorMessage);
            return GtsLoadingRecoveryResult.None;
        }

        if (!cleanup.CleanedAnything)
            progress?.Report("Launch-failure cleanup did not find cache contents to delete (" + cleanup.BackupDirectory + ").");

            // This first close pass has the same compare-and-close rules as the already-launched
            // loop. The identity is taken again, it must be in the captured set, and the scope
            // must not have dropped to ObservedOnly.
            foreach (AutomationElement failedLaunchWindow in failedLaunchWindows)
            {
                GtsBrowserOwnershipScope ownershipScope = GetBrowserOwnershipScope(
                    failedLaunchWindow,
                    launchTarget);
                if (!TryCreateBrowserWindowIdentity(
                        failedLaunchWindow,
                        out GtsBrowserWindowIdentity expectedWindowIdentity)
                    || !failedLaunchWindowIdentities.Contains(expectedWindowIdentity)
                    || ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    progress?.Report("The failed-launch browser identity changed at close; preserving it and refusing to relaunch.");
                    return GtsLoadingRecoveryResult.None;
                }

                UiaActionDispatchResult okDispatch = TryClickOkButton(failedLaunchWindow);
                if (okDispatch == UiaActionDispatchResult.OutcomeUnknown)
                {
                    progress?.Report("The failed-launch acknowledgement action had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                GtsBoundWindowCloseDispatchResult closeDispatch = TryCloseOwnedBoundWindowGracefully(
                    expectedWindowIdentity,
                    ownershipScope);
                if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                {
                    progress?.Report("The failed-launch browser close had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }
                if (closeDispatch != GtsBoundWindowCloseDispatchResult.Dispatched)
                {
                    progress?.Report("The failed-launch browser identity changed at compare-and-close; preserving it and refusing to relaunch.");
                    return GtsLoadingRecoveryResult.None;
                }
            }

            // The loop polls every 250 ms for up to 8 seconds, which is about 32 passes. Each
            // delay can throw on cancellation, and the quarantine flag is read after every delay.
            DateTimeOffset closeDeadline = DateTimeOffset.Now.AddSeconds(8);
            while (DateTimeOffset.Now < closeDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(250, cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;

                GtsBrowserIdentityPresence failedWindowsStillOpen =
                    GetExpectedBrowserWindowPresence(
                        failedLaunchWindowIdentities,
                        out IReadOnlyList<AutomationElement> remainingFailedWindows);
                // When the failed windows are gone, the relaunch gates run in order: no other
                // session, stable web resources, then a fresh no-session proof after warmup. The
                // method returns from inside this branch whatever the outcome.
                if (failedWindowsStillOpen == GtsBrowserIdentityPresence.Absent)
                {
                    // Another diagnostic session still open counts as a reason not to relaunch,
                    // even though the failed windows themselves have closed.
                    bool targetSessionsCleared = await VerifyNoKnownGtsSessionWindowsAsync(launchTarget, cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                        return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                    if (!targetSessionsCleared)
                    {
                        progress?.Report("Launch-failure cleanup preserved another diagnostic browser session and will not open a duplicate GTS session.");
                        return GtsLoadingRecoveryResult.None;
                    }

                    bool webResourcesReadyBeforeRelaunch = await WaitForRealGtsWebResourcesReadyAsync(launchTarget, progress, cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                        return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                    if (!webResourcesReadyBeforeRelaunch)
                    {
                        progress?.Report("Launch-failure cleanup stopped before relaunch because local web resources were not stable.");
                        return GtsLoadingRecoveryResult.None;
                    }

                    bool zeroSessionAfterWarmup = await VerifyImmediateBrowserLaunchGateAsync(
                        launchTarget,
                        failedLaunchWindowIdentities,
                        cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                        return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                    if (!zeroSessionAfterWarmup)
                    {
                        progress?.Report("Launch-failure recovery lost its exact no-session proof during warmup; no replacement was launched.");
                        return GtsLoadingRecoveryResult.None;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The same handoff as the already-launched path: cancellation is raised first,
                    // then quarantine is checked, and otherwise a refused launch is reported as
                    // another session found.
                    if (!LaunchConfiguredTarget(launchTarget, null, () => !cancellationToken.IsCancellationRequested))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (IsSensitiveUiaActionSessionQuarantined())
                            return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                        progress?.Report("Launch-failure recovery found another diagnostic browser session at the final handoff; no replacement was launched.");
                        return GtsLoadingRecoveryResult.None;
                    }

                    progress?.Report("Relaunched after clearing launch-failure state.");
                    return GtsLoadingRecoveryResult.BrowserRelaunched;
                }

                // An Indeterminate scan does nothing on this pass and simply waits for the next
                // poll. Only a determinate result with surviving windows triggers another close
                // attempt.
                if (failedWindowsStillOpen != GtsBrowserIdentityPresence.Indeterminate
                    && remainingFailedWindows.Count > 0)
                {
                    // On this retry the OK click happens before the identity is taken again. After
                    // the click, the window must still match the captured set before the close is
                    // sent.
                    foreach (AutomationElement remainingFailedWindow in remainingFailedWindows)
                    {
                        GtsBrowserOwnershipScope ownershipScope = GetBrowserOwnershipScope(
                            remainingFailedWindow,
                            launchTarget);
                        if (ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
                        {
                            progress?.Report("The failed-launch browser ownership changed before close; preserving the session and refusing to relaunch.");
                            return GtsLoadingRecoveryResult.None;
                        }

                        UiaActionDispatchResult okDispatch = TryClickOkButton(remainingFailedWindow);
                        if (okDispatch == UiaActionDispatchResult.OutcomeUnknown)
                        {
                            progress?.Report("The surviving failed-launch acknowledgement had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                            return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                        }

                        if (!TryCreateBrowserWindowIdentity(
                                remainingFailedWindow,
                                out GtsBrowserWindowIdentity remainingWindowIdentity)
                            || !failedLaunchWindowIdentities.Contains(remainingWindowIdentity))
                        {
                            progress?.Report("The failed-launch window changed at compare-and-close; preserving it and refusing to relaunch.");
                            return GtsLoadingRecoveryResult.None;
                        }

                        GtsBoundWindowCloseDispatchResult closeDispatch = TryCloseOwnedBoundWindowGracefully(
                            remainingWindowIdentity,
                            ownershipScope);
                        if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                        {
                            progress?.Report("The surviving failed-launch browser close had an unknown UI Automation outcome; quarantining this process and preserving the session.");
                            return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                        }
                        if (closeDispatch != GtsBoundWindowCloseDispatchResult.Dispatched)
                        {
                            progress?.Report("The failed-launch window changed at compare-and-close; preserving it and refusing to relaunch.");
                            return GtsLoadingRecoveryResult.None;
                        }

                        // Only ProcessOwned windows get the close-all-tabs confirmation. Other
                        // scopes that are not ObservedOnly rely on the close dispatch alone.
                        if (ownershipScope == GtsBrowserOwnershipScope.ProcessOwned)
                        {
                            BrowserClosePromptActionResult promptResult = TryConfirmBrowserCloseAllTabsPrompt(
                                remainingFailedWindow,
                                ownershipScope);
                            // An unknown prompt outcome quarantines the process, while a prompt
                            // needing review returns PromptRequiresSupervision. Any other prompt
                            // result lets the loop continue to the next window or poll.
                            if (promptResult == BrowserClosePromptActionResult.OutcomeUnknown)
                            {
                                progress?.Report("The failed-launch close confirmation had an unknown UI Automation outcome. ZalmeLia preserved the browser and quarantined this process; inspect the browser, then restart ZalmeLia before resuming.");
                                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                            }
                            if (promptResult == BrowserClosePromptActionResult.RequiresSupervision)
                            {
                                progress?.Report("The failed-launch close confirmation requires supervised review. ZalmeLia preserved the browser and refused to relaunch.");
                                return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                            }
                        }
                    }
                }
            }

            // This point is reached only when the deadline expires. The cache has already been
            // cleared, but no relaunch happens.
            progress?.Report("Launch-failure cleanup completed, but the failed launch window did not close before timeout.");
            return GtsLoadingRecoveryResult.None;
        }
    }

    /// <summary>
    /// Chooses the stalled-loader strategy from whether the target is the real local GTS and how
    /// many earlier attempts were made. A target that is not real always gets InPageRetryOnly,
    /// whatever the counts. For a real target: with 1 prior in-page retry the plan is
    /// InPageRetryAfterStableWarmup. With 2 in-page retries and 2 clean relaunches it is
    /// CleanRelaunch. With 2 and 3 it is GiveUp. The in-page limit is checked first, so clean
    /// relaunches are only planned after two in-page retries.
    /// </summary>
    internal static GtsStalledLoadingRecoveryPlan PlanStalledLoadingRecovery(
        bool isRealLocalGtsTarget,
        int priorInPageRetryAttempts,
        int priorCleanRelaunchAttempts)
    {
        if (!isRealLocalGtsTarget)
            return GtsStalledLoadingRecoveryPlan.InPageRetryOnly;

        if (priorInPageRetryAttempts < 2)
            return GtsStalledLoadingRecoveryPlan.InPageRetryAfterStableWarmup;

        if (priorCleanRelaunchAttempts < 3)
            return GtsStalledLoadingRecoveryPlan.CleanRelaunch;

        return GtsStalledLoadingRecoveryPlan.GiveUp;
    }

    /// <summary>
    /// Carries out the plan from PlanStalledLoadingRecovery against the bound loader window. Before
    /// each action it confirms the same stalled loader, with the expected signature, is still
    /// visible. A GiveUp plan matches none of the branches and returns None. A warmup retry that
    /// does not verify a transition can escalate to a clean relaunch within the same call.
    /// </summary>
    private async Task<GtsLoadingRecoveryResult> TryRecoverFromStalledGtsLoadingAsync(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        int priorCleanRelaunchAttempts,
        int priorInPageRetryAttempts,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        GtsStalledLoadingRecoveryPlan plan = PlanStalledLoadingRecovery(
            IsRealLocalGtsConfiguredLaunchTarget(launchTarget),
            priorInPageRetryAttempts,
            priorCleanRelaunchAttempts);

        // The plan is computed first, but nothing is done unless the loader the caller saw is
        // still showing. If it is not, the call returns None for every plan.
        if (!IsExpectedStalledLoaderStillVisible(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress))
        {
            return GtsLoadingRecoveryResult.None;
        }

        if (plan == GtsStalledLoadingRecoveryPlan.InPageRetryOnly)
        {
            GtsLoadingRetryDispatchResult dispatchResult = await TryClickGtsLoadingRetryLinkAsync(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            // For a target that is not real there is no escalation. Any dispatch result not
            // listed, including a retry that did not verify a transition, ends as None.
            return dispatchResult switch
            {
                GtsLoadingRetryDispatchResult.TransitionVerified =>
                    GtsLoadingRecoveryResult.InPageRetryClicked,
                GtsLoadingRetryDispatchResult.ExactOwnerLinkedTopLevelRequiresSupervision =>
                    GtsLoadingRecoveryResult.PromptRequiresSupervision,
                GtsLoadingRetryDispatchResult.TopLevelPromptInspectionIndeterminate =>
                    GtsLoadingRecoveryResult.PromptRequiresSupervision,
                GtsLoadingRetryDispatchResult.ActionOutcomeUnknownRequiresSupervision =>
                    GtsLoadingRecoveryResult.UiaSessionQuarantined,
                _ => GtsLoadingRecoveryResult.None
            };
        }

        if (plan == GtsStalledLoadingRecoveryPlan.InPageRetryAfterStableWarmup)
        {
            progress?.Report("Diagnostic loading is stuck; waiting for the local backend to stabilize before clicking the in-page retry link.");
            // This warmup uses the post-stall stable-pass count and timeout instead of the
            // defaults used by the launch-recovery paths.
            bool webResourcesReady = await WaitForRealGtsWebResourcesReadyAsync(
                launchTarget,
                progress,
                cancellationToken,
                requiredStablePasses: RealGtsWebResourcePostStallStablePasses,
                warmupTimeout: RealGtsWebResourcePostStallWarmupTimeout);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            if (!webResourcesReady)
            {
                progress?.Report("Stalled-loader recovery is holding: local web resources are not stable yet.");
                return GtsLoadingRecoveryResult.None;
            }

            // The warmup may have taken long enough for the page to change, so the loader is
            // checked again before the retry link is clicked.
            if (!IsExpectedStalledLoaderStillVisible(
                    launchTarget,
                    loadingWindowIdentity,
                    expectedLoadingSignature,
                    progress))
            {
                return GtsLoadingRecoveryResult.None;
            }

            GtsLoadingRetryDispatchResult dispatchResult = await TryClickGtsLoadingRetryLinkAsync(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            // These checks give the same mapping as the InPageRetryOnly switch. The difference is
            // what happens to any other result, which falls through below.
            if (dispatchResult == GtsLoadingRetryDispatchResult.TransitionVerified)
                return GtsLoadingRecoveryResult.InPageRetryClicked;
            if (dispatchResult == GtsLoadingRetryDispatchResult.ExactOwnerLinkedTopLevelRequiresSupervision)
                return GtsLoadingRecoveryResult.PromptRequiresSupervision;
            if (dispatchResult == GtsLoadingRetryDispatchResult.TopLevelPromptInspectionIndeterminate)
                return GtsLoadingRecoveryResult.PromptRequiresSupervision;
            if (dispatchResult == GtsLoadingRetryDispatchResult.ActionOutcomeUnknownRequiresSupervision)
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;

            // An unverified retry escalates to a clean relaunch in this same call. For example,
            // with 0 prior in-page retries and 5 clean relaunches, the plan becomes CleanRelaunch
            // here, but the count check below stops it and the result is None.
            plan = GtsStalledLoadingRecoveryPlan.CleanRelaunch;
        }

        // The relaunch count is checked again because the warmup branch can switch the plan to
        // CleanRelaunch without the planner's limit having applied. The loader must still be
        // visible as well.
        if (plan == GtsStalledLoadingRecoveryPlan.CleanRelaunch
            && priorCleanRelaunchAttempts < 3
            && IsExpectedStalledLoaderStillVisible(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress))
        {
            // Both prompt observations run before the condition, so neither scan is skipped
            // because of the other's result.
            BrowserReloadPromptConfirmationResult topLevelPromptResult =
                ObserveExactOwnerLinkedTopLevelBrowserPrompt(loadingWindowIdentity, progress);
            BrowserReloadPromptConfirmationResult promptResult =
                ObserveLoaderTreeBrowserReloadPrompt(loadingWindowIdentity, progress);
            // Any prompt evidence from either scan, or a bound loader that is not natively
            // enabled, withholds the relaunch and hands the case to supervision.
            if (topLevelPromptResult != BrowserReloadPromptConfirmationResult.None ||
                promptResult != BrowserReloadPromptConfirmationResult.None ||
                !IsExactGtsLoadingWindowNativeEnabled(loadingWindowIdentity))
            {
                progress?.Report("Clean relaunch was withheld because loader-tree or owner-linked top-level prompt evidence was present, a prompt scan was incomplete, or the bound loader was not enabled. Preserve the browser and continue manually.");
                return GtsLoadingRecoveryResult.PromptRequiresSupervision;
            }

            GtsLoadingRecoveryResult relaunchResult = await TryCleanRelaunchStalledGtsLoadingAsync(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            // Any result other than None from the clean relaunch is passed on unchanged. None
            // falls through to the final return.
            if (relaunchResult != GtsLoadingRecoveryResult.None)
                return relaunchResult;
        }

        return GtsLoadingRecoveryResult.None;
    }
}
