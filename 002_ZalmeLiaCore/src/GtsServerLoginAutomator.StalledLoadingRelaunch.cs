/*
 * Recovers a browser-hosted GTS loading screen that has stalled. It first re-proves that the same
 * loader is still showing the same status text, enabled and with no prompt. It then closes the
 * matching windows gracefully, escalates to killing the browser process only when every window is
 * process-owned, waits for local web resources, and relaunches once the launch gate finds no other
 * session. It also keeps per-launch ownership state under `_browserOwnershipGate`: generation,
 * launch target, baseline window set, acquisition deadline and active lease. Windows are
 * identified by process id, process start ticks and native window handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows;
using System.Windows.Automation;
using Condition = System.Windows.Automation.Condition;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using UiAutomationPoint = System.Windows.Point;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Runs the recovery as a chain of guarded stages, and each stage can stop the chain.
    /// PromptRequiresSupervision means a prompt, an incomplete scan or a disabled loader was seen.
    /// UiaSessionQuarantined means a UI Automation action had an unknown outcome. None means the
    /// loader changed, ownership was not proven or the relaunch preconditions failed.
    /// BrowserRelaunched comes only after LaunchConfiguredTarget succeeds. Quarantine is checked
    /// again after every await, so no later action is stacked on a quarantined session.
    /// </summary>
    private async Task<GtsLoadingRecoveryResult> TryCleanRelaunchStalledGtsLoadingAsync(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Without the operation lease, nothing is touched. The result still reports a quarantine
        // so that callers can tell it apart from an ordinary skip.
        if (!TryAcquireGtsAutomationOperationLease(out var recoveryOperation, bindToCurrentContext: true) ||
            recoveryOperation is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsLoadingRecoveryResult.UiaSessionQuarantined
                : GtsLoadingRecoveryResult.None;
        }

        // The lease stays held across every await below and is released on every return path,
        // including exceptions from cancellation.
        using (recoveryOperation)
        {
            // Both this check and the prompt check must pass before any candidate is collected. A
            // status text that has advanced means the load is progressing, so recovery stops.
            if (!IsExpectedStalledLoaderStillVisible(launchTarget, loadingWindowIdentity, expectedLoadingSignature, progress))
            {
                return GtsLoadingRecoveryResult.None;
            }

            // A prompt linked to the loader's owner, or a loader that is not natively enabled,
            // blocks the close. Closing such a window could dismiss a dialog that a person should
            // answer.
            if (ObserveExactOwnerLinkedTopLevelBrowserPrompt(loadingWindowIdentity, progress) !=
                    BrowserReloadPromptConfirmationResult.None ||
                !IsExactGtsLoadingWindowNativeEnabled(loadingWindowIdentity))
            {
                progress?.Report(
                    "The stalled loader could not be proven enabled and free of exact owner-linked top-level prompts immediately before close; preserving it.");
                return GtsLoadingRecoveryResult.PromptRequiresSupervision;
            }

            // Collects every top-level loader window that matches both the captured loader
            // identity and the exact expected signature, together with the ownership scope of
            // each.
            var loadingWindowCount = 0;
            var identityCaptureFailed = false;
            var ownershipScopesByIdentity = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
            var loadingWindowIdentities = new HashSet<GtsBrowserWindowIdentity>();
            foreach (var candidate in FindGtsLoadingTopLevelWindows(launchTarget))
            {
                // Windows whose signature cannot be built, or whose signature differs even by
                // case, are skipped rather than counted.
                if (!IsSameGtsLoadingWindow(candidate, loadingWindowIdentity) ||
                    !TryBuildGtsLoadingScreenSignature(candidate, out var candidateSignature) ||
                    !string.Equals(candidateSignature, expectedLoadingSignature, StringComparison.Ordinal))
                {
                    continue;
                }

                loadingWindowCount++;
                // One failed identity capture ends the scan. A partial window set must never be
                // closed.
                if (!TryCreateBrowserWindowIdentity(candidate, out var candidateIdentity))
                {
                    identityCaptureFailed = true;
                    break;
                }

                loadingWindowIdentities.Add(candidateIdentity);
                ownershipScopesByIdentity[candidateIdentity] = GetBrowserOwnershipScope(candidate, launchTarget);
            }

            // No matching window means the loader is already gone, so there is nothing to recover.
            if (loadingWindowCount == 0)
            {
                return GtsLoadingRecoveryResult.None;
            }

            // The HashSet collapses duplicates. For example, two matching windows that produce a
            // single identity give counts of 2 and 1, so the set cannot be trusted and recovery
            // stops.
            if (identityCaptureFailed ||
                loadingWindowIdentities.Count != loadingWindowCount)
            {
                progress?.Report(
                    "The stalled GTS loader identity changed while ownership was being established; preserving it instead of closing.");
                return GtsLoadingRecoveryResult.None;
            }

            // True only when no scope is ObservedOnly, so one unowned window blocks the graceful
            // close. The second flag requires every scope to be ProcessOwned and later gates the
            // process kill.
            var hasOwnedLoadingWindow = ownershipScopesByIdentity.Values
                .All(scope => scope != GtsBrowserOwnershipScope.ObservedOnly);
            var allLoadingWindowsProcessOwned = ownershipScopesByIdentity.Values
                .All(scope => scope == GtsBrowserOwnershipScope.ProcessOwned);
            if (!hasOwnedLoadingWindow)
            {
                progress?.Report(
                    "The stalled GTS loader is in an unowned browser window; preserving it because UIA tab counts cannot prove exclusive ownership.");
                return GtsLoadingRecoveryResult.None;
            }

            progress?.Report("Diagnostic loading appears stuck; closing the stalled browser load window and relaunching instead of using the in-page retry link.");
            // Each window gets two boundary callbacks: one before the close action and one at its
            // dispatch. The loop stops at the first window whose close is not cleanly dispatched,
            // and the later windows are left open.
            foreach (var windowIdentity in loadingWindowIdentities)
            {
                var closeDispatch = TryCloseOwnedBoundWindowGracefully(
                    windowIdentity,
                    ownershipScopesByIdentity[windowIdentity],
                    () => GetStalledLoaderActionBoundary(launchTarget, loadingWindowIdentity, expectedLoadingSignature, progress),
                    () => GetStalledLoaderActionBoundaryAtDispatch(
                        launchTarget,
                        loadingWindowIdentity,
                        expectedLoadingSignature,
                        progress,
                        out _));
                // Each non-dispatched outcome maps to its own result: supervision, quarantine, or
                // identity change (None). Only Dispatched lets the loop continue.
                if (closeDispatch == GtsBoundWindowCloseDispatchResult.RequiresSupervision)
                {
                    progress?.Report(
                        "A late top-level prompt, incomplete prompt scan, or disabled loader was observed at the graceful-close action boundary; preserving the browser.");
                    return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                }

                if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                {
                    progress?.Report(
                        "The graceful-close UI Automation action had an unknown outcome. This process is quarantined; no close, confirmation, termination, or relaunch action will be stacked behind it.");
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                if (closeDispatch != GtsBoundWindowCloseDispatchResult.Dispatched)
                {
                    progress?.Report(
                        "The stalled loader identity changed at graceful close; preserving it and refusing to relaunch.");
                    return GtsLoadingRecoveryResult.None;
                }
            }

            // Polls every 250 ms for up to 8 seconds, which is about 32 checks, waiting for every
            // recorded identity to disappear.
            var windowsClosed = false;
            var closeDeadline = DateTimeOffset.Now.AddSeconds(8);
            while (DateTimeOffset.Now < closeDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(250, cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                // Absent is the only state that counts as closed. Indeterminate keeps the wait
                // going without taking any action.
                var remainingPresence = GetExpectedBrowserWindowPresence(loadingWindowIdentities, out var expectedBrowserWindows);
                if (remainingPresence == GtsBrowserIdentityPresence.Absent)
                {
                    windowsClosed = true;
                    break;
                }

                // Prompt handling runs only when presence is known and windows remain. Each pass
                // re-proves the loader is prompt-free and enabled before it confirms any close
                // dialog.
                if (remainingPresence != GtsBrowserIdentityPresence.Indeterminate &&
                    expectedBrowserWindows.Count > 0)
                {
                    if (ObserveExactOwnerLinkedTopLevelBrowserPrompt(loadingWindowIdentity, progress) !=
                            BrowserReloadPromptConfirmationResult.None ||
                        !IsExactGtsLoadingWindowNativeEnabled(loadingWindowIdentity))
                    {
                        progress?.Report(
                            "A top-level prompt or disabled loader appeared while waiting for graceful close; preserving the browser instead of escalating.");
                        return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                    }

                    // Only ProcessOwned windows may have their close-all-tabs prompt confirmed.
                    // Windows owned in any other scope are waited on without interaction.
                    foreach (var browserWindow in expectedBrowserWindows)
                    {
                        if (GetBrowserOwnershipScope(browserWindow, launchTarget) !=
                            GtsBrowserOwnershipScope.ProcessOwned)
                        {
                            continue;
                        }

                        var closePromptResult = TryConfirmBrowserCloseAllTabsPrompt(
                            browserWindow,
                            GtsBrowserOwnershipScope.ProcessOwned,
                            () => GetStalledLoaderActionBoundary(
                                launchTarget,
                                loadingWindowIdentity,
                                expectedLoadingSignature,
                                progress),
                            () => GetStalledLoaderActionBoundaryAtDispatch(
                                launchTarget,
                                loadingWindowIdentity,
                                expectedLoadingSignature,
                                progress,
                                out _));
                        // Outcomes other than supervision or unknown are ignored, and polling
                        // continues until the deadline.
                        if (closePromptResult == BrowserClosePromptActionResult.RequiresSupervision)
                        {
                            progress?.Report(
                                "A late top-level prompt, incomplete prompt scan, or disabled loader was observed at the close-confirmation action boundary; preserving the browser.");
                            return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                        }

                        if (closePromptResult == BrowserClosePromptActionResult.OutcomeUnknown)
                        {
                            progress?.Report(
                                "The close-confirmation UI Automation action had an unknown outcome. This process is quarantined; no termination or relaunch will follow it.");
                            return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                        }
                    }
                }
            }

            // The graceful close timed out. Before a process is killed, the loader must once more
            // be enabled and prompt-free.
            if (!windowsClosed)
            {
                if (ObserveExactOwnerLinkedTopLevelBrowserPrompt(loadingWindowIdentity, progress) !=
                        BrowserReloadPromptConfirmationResult.None ||
                    !IsExactGtsLoadingWindowNativeEnabled(loadingWindowIdentity))
                {
                    progress?.Report(
                        "Force-close was withheld because the exact loader was no longer enabled and prompt-free at the final escalation check.");
                    return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                }

                // A window-scoped ownership can close a window but never kill a process. Without
                // full process ownership, recovery ends here.
                if (!allLoadingWindowsProcessOwned)
                {
                    progress?.Report(
                        "The window-owned default-browser GTS session did not close gracefully; preserving the browser process because window ownership never authorizes a process kill.");
                    return GtsLoadingRecoveryResult.None;
                }

                progress?.Report(
                    "Stalled loading window is stuck open after the graceful close; force-closing the browser-hosted diagnostic session.");
                // This flag stays true once any boundary check inside the kill reports
                // RequiresSupervision. That lets the failure branch below explain why the kill was
                // withheld.
                var forceCloseRequiresSupervision = false;
                var killedOwnedBrowser = await TryKillExactOwnedBrowserProcessesAsync(
                    loadingWindowIdentities,
                    progress,
                    cancellationToken,
                    () =>
                    {
                        var boundary = GetStalledLoaderActionBoundary(
                            launchTarget,
                            loadingWindowIdentity,
                            expectedLoadingSignature,
                            progress);
                        forceCloseRequiresSupervision = forceCloseRequiresSupervision ||
                            boundary == GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
                        return boundary;
                    });
                // Checked before the kill result is read, so a quarantine raised during the kill
                // takes precedence over success or failure.
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                // Failure reasons are ranked: quarantine first, then a supervision boundary, then
                // a plain revalidation failure (None).
                if (!killedOwnedBrowser)
                {
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                    }

                    if (forceCloseRequiresSupervision)
                    {
                        progress?.Report(
                            "Force-close stopped at its final action boundary because a top-level prompt was present, its scan was incomplete, or the exact loader was disabled.");
                        return GtsLoadingRecoveryResult.PromptRequiresSupervision;
                    }

                    progress?.Report(
                        "The exact isolated browser process could not be revalidated; skipping this relaunch attempt.");
                    return GtsLoadingRecoveryResult.None;
                }

                // After a successful kill, waits up to 4 seconds, polling every 250 ms, for the
                // killed windows to vanish.
                var killDeadline = DateTimeOffset.Now.AddSeconds(4);
                while (DateTimeOffset.Now < killDeadline && GetExpectedBrowserWindowPresence(loadingWindowIdentities, out _) != GtsBrowserIdentityPresence.Absent)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(250, cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                    }
                }

                // A final presence check after the loop. Any state other than Absent, including
                // Indeterminate, cancels the relaunch.
                if (GetExpectedBrowserWindowPresence(loadingWindowIdentities, out _) != GtsBrowserIdentityPresence.Absent)
                {
                    progress?.Report("Stalled loading window is still stuck open after the force-close; skipping this relaunch attempt.");
                    return GtsLoadingRecoveryResult.None;
                }
            }

            // Uses the stricter post-stall pass count and warm-up timeout, so the relaunch waits
            // until the local web resources have stayed stable across several consecutive checks.
            var resourcesReady = await WaitForRealGtsWebResourcesReadyAsync(
                launchTarget,
                progress,
                cancellationToken,
                RealGtsWebResourcePostStallStablePasses,
                RealGtsWebResourcePostStallWarmupTimeout);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            }

            if (!resourcesReady)
            {
                progress?.Report("Stalled-loader recovery stopped before relaunch because local web resources were not stable.");
                return GtsLoadingRecoveryResult.None;
            }

            // The closed identities are passed in so the gate also re-proves that they are still
            // absent.
            var safeToLaunch = await VerifyImmediateBrowserLaunchGateAsync(
                launchTarget,
                loadingWindowIdentities,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsLoadingRecoveryResult.UiaSessionQuarantined;
            }

            if (!safeToLaunch)
            {
                progress?.Report(
                    "Stalled-loader recovery found another diagnostic browser session after close; skipping relaunch to avoid a duplicate GTS session.");
                return GtsLoadingRecoveryResult.None;
            }

            // The last cancellation point before launch. The finalMutationGuard lets
            // LaunchConfiguredTarget re-check cancellation just before it acts.
            cancellationToken.ThrowIfCancellationRequested();
            // A false result is rethrown as cancellation when cancellation caused it. Otherwise it
            // is reported as a quarantine, or as None when another session was found at handoff.
            if (!LaunchConfiguredTarget(launchTarget, finalMutationGuard: () => !cancellationToken.IsCancellationRequested))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return GtsLoadingRecoveryResult.UiaSessionQuarantined;
                }

                progress?.Report("Stalled-loader recovery found another diagnostic browser session at the final handoff; no replacement was launched.");
                return GtsLoadingRecoveryResult.None;
            }

            progress?.Report("Relaunched after closing the stalled loading window.");
            return GtsLoadingRecoveryResult.BrowserRelaunched;
        }
    }

    /// <summary>
    /// Returns true only when three checks pass in order: the expected identities are absent
    /// (skipped when null), the scan of automation-owned browser root processes is complete and
    /// empty, and no known GTS session window is found.
    /// </summary>
    private async Task<bool> VerifyImmediateBrowserLaunchGateAsync(
        string launchTarget,
        IReadOnlySet<GtsBrowserWindowIdentity>? expectedClosedIdentities,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expectedClosedIdentities is not null &&
            GetExpectedBrowserWindowPresence(expectedClosedIdentities, out _) != GtsBrowserIdentityPresence.Absent)
        {
            return false;
        }

        var scan = FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget);
        // An incomplete scan counts as unsafe, the same as finding a root process.
        if (!scan.Complete || scan.Roots.Count > 0)
        {
            return false;
        }

        return await VerifyNoKnownGtsSessionWindowsAsync(launchTarget, cancellationToken);
    }

    /// <summary>
    /// Resets all ownership state before the baseline capture. If the capture fails, generation
    /// stays 0 and ownership checks return ObservedOnly until the next launch. The capture runs
    /// outside the lock, and the new state is published under the lock afterwards.
    /// </summary>
    private void BeginBrowserOwnershipLaunch(string launchTarget)
    {
        lock (_browserOwnershipGate)
        {
            _browserOwnershipGeneration = 0;
            _browserOwnershipLaunchTarget = null;
            _activeBrowserOwnershipLease = null;
            _browserOwnershipBaseline = new HashSet<GtsBrowserWindowIdentity>();
            _browserOwnershipAcquisitionDeadlineUtc = DateTimeOffset.MinValue;
        }

        if (!TryCaptureBrowserWindowIdentityBaseline(out var baseline))
        {
            return;
        }

        // The generation returned here ties later lease evaluations to this launch. The stored
        // deadline limits how long a new window can still be claimed.
        var generation = _browserSessionOwnership.BeginLaunch(
            baseline,
            DateTimeOffset.UtcNow,
            BrowserWindowOwnershipLeaseLifetime);
        lock (_browserOwnershipGate)
        {
            _browserOwnershipGeneration = generation;
            _browserOwnershipLaunchTarget = launchTarget;
            _browserOwnershipBaseline = baseline.ToHashSet();
            _browserOwnershipAcquisitionDeadlineUtc = DateTimeOffset.UtcNow
                .Add(BrowserWindowOwnershipAcquisitionLifetime);
        }
    }

    /// <summary>
    /// Returns false when no launch is pending, when the capture fails, or when the current set of
    /// browser windows differs from the recorded baseline. The baseline is copied under the lock
    /// and compared outside it.
    /// </summary>
    private bool BrowserOwnershipLaunchBaselineRemainsStable()
    {
        IReadOnlySet<GtsBrowserWindowIdentity> owned;
        lock (_browserOwnershipGate)
        {
            if (_browserOwnershipGeneration <= 0)
            {
                return false;
            }

            owned = _browserOwnershipBaseline.ToHashSet();
        }
        return TryCaptureBrowserWindowIdentityBaseline(out var current) && owned.SetEquals(current);
    }

    /// <summary>
    /// Claims ownership early while a launch is pending and no lease exists yet.
    /// GetBrowserOwnershipScope stores a lease as a side effect, so the scan stops at the first
    /// window that is not ObservedOnly.
    /// </summary>
    private void TryEagerlyBindBrowserOwnership(string launchTarget)
    {
        lock (_browserOwnershipGate)
        {
            // The lock is released before the UI Automation scan. GetBrowserOwnershipScope takes
            // it again for each candidate.
            if (_activeBrowserOwnershipLease is not null ||
                _browserOwnershipGeneration <= 0 ||
                DateTimeOffset.UtcNow >= _browserOwnershipAcquisitionDeadlineUtc)
            {
                return;
            }
        }

        foreach (var candidate in FindLikelyGtsBrowserSessionWindows(launchTarget))
        {
            if (GetBrowserOwnershipScope(candidate, launchTarget) != GtsBrowserOwnershipScope.ObservedOnly)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Clears pending launch state only when no lease was granted. Once a lease is active, the
    /// generation, target and baseline are kept for revalidation.
    /// </summary>
    private void EndPendingBrowserOwnershipLaunch()
    {
        lock (_browserOwnershipGate)
        {
            if (_activeBrowserOwnershipLease is null)
            {
                _browserOwnershipGeneration = 0;
                _browserOwnershipLaunchTarget = null;
                _browserOwnershipBaseline = new HashSet<GtsBrowserWindowIdentity>();
                _browserOwnershipAcquisitionDeadlineUtc = DateTimeOffset.MinValue;
            }
        }
    }

    /// <summary>
    /// Records every top-level window that belongs to a browser process. The capture is
    /// all-or-nothing: any exception or failed identity returns false with an empty list, so a
    /// partial baseline never enters an ownership comparison.
    /// </summary>
    private static bool TryCaptureBrowserWindowIdentityBaseline(out IReadOnlyList<GtsBrowserWindowIdentity> baseline)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var baselineOperation, bindToCurrentContext: true) ||
            baselineOperation is null)
        {
            baseline = Array.Empty<GtsBrowserWindowIdentity>();
            return false;
        }

        using (baselineOperation)
        {
            var identities = new List<GtsBrowserWindowIdentity>();
            try
            {
                var windows = AutomationElement.RootElement.FindAll(
                    TreeScope.Children,
                    Condition.TrueCondition);
                foreach (AutomationElement window in windows)
                {
                    try
                    {
                        // GetProcessById throws if the process has exited. The catch below treats
                        // that case as a failed capture.
                        using var process = Process.GetProcessById(window.Current.ProcessId);
                        if (!IsBrowserProcess(process.ProcessName))
                        {
                            continue;
                        }

                        if (!TryCreateBrowserWindowIdentity(window, out var identity))
                        {
                            baseline = Array.Empty<GtsBrowserWindowIdentity>();
                            return false;
                        }

                        identities.Add(identity);
                    }
                    catch
                    {
                        baseline = Array.Empty<GtsBrowserWindowIdentity>();
                        return false;
                    }
                }
            }
            catch
            {
                baseline = Array.Empty<GtsBrowserWindowIdentity>();
                return false;
            }

            baseline = identities;
            return true;
        }
    }

    /// <summary>
    /// Builds a window identity from the process id, the process start time as UTC ticks, and the
    /// native handle. The start time separates a reused process id from the original process. A
    /// zero handle or a non-positive id fails at once.
    /// </summary>
    private static bool TryCreateBrowserWindowIdentity(
        AutomationElement window,
        out GtsBrowserWindowIdentity identity)
    {
        try
        {
            var processId = window.Current.ProcessId;
            var nativeWindowHandle = window.Current.NativeWindowHandle;
            if (processId <= 0 || nativeWindowHandle == 0)
            {
                identity = new GtsBrowserWindowIdentity(0, 0, 0);
                return false;
            }

            using var process = Process.GetProcessById(processId);
            identity = new GtsBrowserWindowIdentity(
                processId,
                process.StartTime.ToUniversalTime().Ticks,
                nativeWindowHandle);
            // Returns the identity's own usability check, so a constructed identity can still be
            // rejected.
            return identity.IsUsable;
        }
        catch
        {
            identity = new GtsBrowserWindowIdentity(0, 0, 0);
            return false;
        }
    }

    /// <summary>
    /// Resolves ownership in this order. A window whose identity, process or automation-ownership
    /// check fails is ObservedOnly. A confirmed GTS session window that is automation-owned is
    /// ProcessOwned without any lease. Any other window goes through the active lease, or through a
    /// new lease evaluation for the pending launch.
    /// </summary>
    private GtsBrowserOwnershipScope GetBrowserOwnershipScope(AutomationElement window, string launchTarget)
    {
        if (!TryCreateBrowserWindowIdentity(window, out var identity)) return GtsBrowserOwnershipScope.ObservedOnly;
        string processName;
        try
        {
            using var process = Process.GetProcessById(identity.ProcessId);
            processName = process.ProcessName;
        }
        catch { return GtsBrowserOwnershipScope.ObservedOnly; }
        if (!TryIsAutomationOwnedBrowserWindow(window, out var automationOwned))
        {
            return GtsBrowserOwnershipScope.ObservedOnly;
        }
        var exactMatch = IsConfirmedBrowserHostedGtsSessionWindow(window, processName, launchTarget)
            ? GtsBrowserCandidateMatch.Exact : GtsBrowserCandidateMatch.None;
        if (exactMatch == GtsBrowserCandidateMatch.Exact && automationOwned)
        {
            return GtsBrowserOwnershipScope.ProcessOwned;
        }

        // The tab-count evidence lets the ownership policy tell a single-tab GTS window apart from
        // a shared browser window.
        var candidate = new GtsBrowserSessionCandidate(
            identity,
            exactMatch,
            GetBrowserTabCountEvidence(window),
            automationOwned);
        lock (_browserOwnershipGate)
        {
            // An existing lease is revalidated against this window. A lease that degrades to
            // ObservedOnly is dropped, so a later call has to re-acquire ownership.
            if (_activeBrowserOwnershipLease is not null)
            {
                var activeScope = _browserSessionOwnership.Revalidate(
                    _activeBrowserOwnershipLease,
                    candidate,
                    DateTimeOffset.UtcNow);
                if (activeScope == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    _activeBrowserOwnershipLease = null;
                }

                return activeScope;
            }

            // A new lease needs a pending generation, an unexpired deadline and the same launch
            // target, compared case-insensitively. Otherwise the window is only observed.
            if (_browserOwnershipGeneration <= 0 ||
                DateTimeOffset.UtcNow >= _browserOwnershipAcquisitionDeadlineUtc ||
                string.IsNullOrWhiteSpace(_browserOwnershipLaunchTarget) ||
                !string.Equals(
                    _browserOwnershipLaunchTarget,
                    launchTarget,
                    StringComparison.OrdinalIgnoreCase))
            {
                return GtsBrowserOwnershipScope.ObservedOnly;
            }

            var lease = _browserSessionOwnership.Evaluate(
                _browserOwnershipGeneration,
                candidate,
                DateTimeOffset.UtcNow);
            // Only a lease that grants ownership is stored. Its scope is returned either way.
            if (lease.GrantsOwnership)
            {
                _activeBrowserOwnershipLease = lease;
            }

            return lease.Scope;
        }
    }

    /// <summary>
    /// Counts TabItem elements that sit outside any page document, which are the browser's own tab
    /// strip. For example, three TabItems with two inside a page and one outside give ExactlyOne.
    /// More than 512 items, any indeterminate ancestry, zero tabs or any exception give Unknown.
    /// </summary>
    private static GtsBrowserTabCountEvidence GetBrowserTabCountEvidence(AutomationElement window)
    {
        try
        {
            var tabItems = window.FindAll(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));
            if (tabItems.Count > 512)
            {
                return GtsBrowserTabCountEvidence.Unknown;
            }

            var fixedChromeTabCount = 0;
            foreach (var value in tabItems)
            {
                var item = (AutomationElement)value;
                var ancestry = GetDocumentAncestry(item);
                if (ancestry == GtsDocumentAncestry.Indeterminate)
                {
                    return GtsBrowserTabCountEvidence.Unknown;
                }

                if (ancestry == GtsDocumentAncestry.OutsideDocument)
                {
                    fixedChromeTabCount++;
                }
            }

            return fixedChromeTabCount switch
            {
                0 => GtsBrowserTabCountEvidence.Unknown,
                1 => GtsBrowserTabCountEvidence.ExactlyOne,
                _ => GtsBrowserTabCountEvidence.Multiple
            };
        }
        catch
        {
            return GtsBrowserTabCountEvidence.Unknown;
        }
    }

    private static bool HasExactlyOneBrowserTab(AutomationElement window)
    {
        return GetBrowserTabCountEvidence(window) == GtsBrowserTabCountEvidence.ExactlyOne;
    }

    /// <summary>
    /// The first window with the matching loader identity decides the result. A signature that
    /// cannot be built falls through to the navigated-away report. A changed signature reports the
    /// new text, cut to 140 characters.
    /// </summary>
    private static bool IsExpectedStalledLoaderStillVisible(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        IProgress<string>? progress)
    {
        foreach (var candidate in FindGtsLoadingTopLevelWindows(launchTarget))
        {
            if (!IsSameGtsLoadingWindow(candidate, loadingWindowIdentity))
            {
                continue;
            }

            if (!TryBuildGtsLoadingScreenSignature(candidate, out var candidateSignature))
            {
                break;
            }
            if (!string.Equals(candidateSignature, expectedLoadingSignature, StringComparison.Ordinal))
            {
                progress?.Report("Stalled-loader recovery was cancelled because status text advanced to: " +
                    TruncateForProgress(candidateSignature, 140));
                return false;
            }

            return true;
        }

        progress?.Report("Stalled-loader recovery was cancelled because the loader navigated away before the recovery action.");
        return false;
    }

    /// <summary>
    /// A lazy iterator, so each enumeration rescans the desktop. A window qualifies when its
    /// process is a browser, its session origin is confirmed (not checked when launchTarget is
    /// null), and a loading signature can be built. A per-window exception only skips that window.
    /// </summary>
    private static IEnumerable<AutomationElement> FindGtsLoadingTopLevelWindows(string? launchTarget = null)
    {
        foreach (var candidate in FindCandidateTopLevelWindows())
        {
            var isGtsLoadingWindow = false;
            try
            {
                using var process = Process.GetProcessById(candidate.Current.ProcessId);
                isGtsLoadingWindow = IsBrowserProcess(process.ProcessName) &&
                                     (launchTarget is null ||
                                      ContainsConfirmedConfiguredGtsSessionOrigin(
                                          candidate,
                                          IsLocalMockLaunchTarget(launchTarget))) &&
                                     TryBuildGtsLoadingScreenSignature(candidate, out _);
            }
            catch
            {
                isGtsLoadingWindow = false;
            }

            if (isGtsLoadingWindow)
            {
                yield return candidate;
            }
        }
    }
}
