/*
 * Runs the pre-flight cleanup before a browser-hosted GTS diagnostic session is launched.
 * CloseRedundantGtsSessionsCoreAsync returns null when a launch may go ahead, or a
 * GtsServerLoginResult saying why it stopped. It first takes three snapshots: confirmed GTS
 * windows, automation-owned browser process roots and a broader set of potential GTS windows. It
 * stops if any snapshot is incomplete or doesn't match the others. It then closes confirmed
 * windows through identity-checked UIA closes, kills owned process trees and runs a timed close
 * loop. It finishes by requiring repeated clean scans; a quarantine or uncertain UIA outcome ends
 * the sequence at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Condition = System.Windows.Automation.Condition;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns null only on three paths: there are no known windows and no owned roots, there is a
    /// clean close confirmed by two scans, or there is a clean state after a forced kill. Every
    /// other exit returns a non-launched result. For example, with zero confirmed windows, zero
    /// roots and no unmatched potential window, it reports progress and returns null at the first
    /// check, without closing anything.
    /// </summary>
    private async Task<GtsServerLoginResult?> CloseRedundantGtsSessionsCoreAsync(
        string launchTarget,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Known browser-hosted surfaces are closed by graceful browser commands before any
        // browser process is signaled.
        var existingKnownGtsWindows = FindRedundantGtsSessionWindows(launchTarget);
        // Ownership of the browser process roots must be fully inspected before anything is
        // closed. An incomplete scan stops here, before any window or process is touched.
        var automationOwnedRootScan = FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget);
        if (!automationOwnedRootScan.Complete)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "Browser process ownership inspection was incomplete. ZalmeLia preserved every browser and stopped before launching a duplicate GTS session.",
                launchTarget,
                CaptureWindowEvidence());
        }

        var automationOwnedBrowserRoots = automationOwnedRootScan.Roots;
        // The potential-window scan is wider than the confirmed scan. It also counts browser
        // windows whose origin or content couldn't be resolved, so a false return means some
        // window could not be classified.
        if (!TryFindPotentialGtsSessionWindows(launchTarget, out var potentialGtsWindows))
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "Browser session inspection was incomplete. ZalmeLia stopped before launching because uncertainty cannot prove that no GTS session is open.",
                launchTarget,
                CaptureWindowEvidence());
        }

        // Both identity sets are captured up front. The compare-and-close step below can then
        // check that each window still has the identity it had when it was judged redundant.
        if (!TryCaptureBrowserWindowIdentitySet(existingKnownGtsWindows, out var redundantWindowIdentities) ||
            !TryCaptureBrowserWindowIdentitySet(potentialGtsWindows, out var exactDuplicateExclusionIdentities))
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "An existing or potential GTS window identity could not be captured exactly. ZalmeLia preserved it and stopped before launching a duplicate session.",
                launchTarget,
                CaptureWindowEvidence());
        }

        // Every potential window must also be a confirmed redundant window. For example, if the
        // confirmed identities are {A} and the potential identities are {A, B}, then B is an
        // unreviewed contender and the run stops without closing A either.
        if (exactDuplicateExclusionIdentities.Where(identity => !redundantWindowIdentities.Contains(identity)).ToArray().Length > 0)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "A possible GTS browser session is open, but its page is between reviewed states or its origin/content could not be fully confirmed. It was preserved; use Continue Automation or close only that GTS tab manually.",
                launchTarget,
                CaptureWindowEvidence());
        }

        // Nothing known and nothing process-owned means there is nothing to clean, so the launch
        // may proceed.
        if (existingKnownGtsWindows.Count == 0 && automationOwnedBrowserRoots.Count == 0)
        {
            progress?.Report("Pre-flight: no existing diagnostic session is open; launching exactly one fresh session.");
            return null;
        }

        // This check covers all windows before any close is dispatched. One unowned GTS window
        // therefore keeps every window open, not just itself.
        if (existingKnownGtsWindows.Where(window => GetBrowserOwnershipScope(window, launchTarget) == GtsBrowserOwnershipScope.ObservedOnly).ToList().Count > 0)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "An existing GTS page is open in an unowned browser window. ZalmeLia preserved it because UIA tab counts cannot prove exclusive ownership; use Continue Automation or close only the GTS tab manually.",
                launchTarget,
                CaptureWindowEvidence());
        }

        if (existingKnownGtsWindows.Count > 0)
        {
            progress?.Report($"Pre-flight: found {existingKnownGtsWindows.Count} existing diagnostic session window(s); closing them so exactly one fresh session launches.");
            // Windows are closed in snapshot order, and the first failure returns. Windows earlier
            // in the list may already be closed when a later one is preserved.
            foreach (var window in existingKnownGtsWindows)
            {
                // A stored start may be a file:// URI; browser titles expose navigation that
                // makes exact equality unreliable, so use the reviewed origin/page contract.
                var ownershipScope = GetBrowserOwnershipScope(window, launchTarget);
                // The identity is rebuilt and must still be in the set captured earlier. The scope
                // is also recomputed, so a window that became ObservedOnly since the first check
                // is preserved.
                if (!TryCreateBrowserWindowIdentity(window, out var expectedIdentity) ||
                    !redundantWindowIdentities.Contains(expectedIdentity) ||
                    ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    return new GtsServerLoginResult(
                        false,
                        false,
                        false,
                        "An existing GTS browser identity changed at compare-and-close. It was preserved and no replacement was launched.",
                        launchTarget,
                        CaptureWindowEvidence());
                }

                // Re-acquire and verify the exact same window, tab scope, and automation
                // ownership lease immediately before its single IUIAutomationWindowPattern::Close dispatch.
                var closeDispatch = TryCloseOwnedBoundWindowGracefully(expectedIdentity, ownershipScope);
                // An unknown UIA outcome is not retried; the whole session is quarantined rather
                // than risking a second action on the same window.
                if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                {
                    return CreateSensitiveUiaActionQuarantineResult(
                        launched: false,
                        launchTarget: launchTarget);
                }

                if (closeDispatch == GtsBoundWindowCloseDispatchResult.RequiresSupervision)
                {
                    return new GtsServerLoginResult(
                        false,
                        false,
                        false,
                        "An existing diagnostic browser close requires manual review. It was preserved and no replacement was launched.",
                        launchTarget,
                        CaptureWindowEvidence());
                }

                // Any remaining result other than Dispatched is treated the same as an identity
                // change at the close boundary.
                if (closeDispatch != GtsBoundWindowCloseDispatchResult.Dispatched)
                {
                    return new GtsServerLoginResult(
                        false,
                        false,
                        false,
                        "An existing GTS browser identity changed at compare-and-close. It was preserved and no replacement was launched.",
                        launchTarget,
                        CaptureWindowEvidence());
                }
            }
        }

        // Roots found in the first scan are killed even after graceful window closes, because an
        // owned process tree may have no visible confirmed window.
        if (automationOwnedBrowserRoots.Count > 0)
        {
            progress?.Report($"Pre-flight: found {automationOwnedBrowserRoots.Count} diagnostic browser process root(s); closing their session tree(s) before relaunch.");
            var processTreeResult = await KillBrowserProcessTreesAsync(
                automationOwnedBrowserRoots,
                progress,
                cancellationToken);
            if (processTreeResult == GtsSessionCleanupResult.UiaSessionQuarantined)
            {
                return CreateSensitiveUiaActionQuarantineResult(
                    launched: false,
                    launchTarget: launchTarget);
            }

            if (processTreeResult != GtsSessionCleanupResult.Completed)
            {
                return new GtsServerLoginResult(
                    false,
                    false,
                    false,
                    "A diagnostic browser process could not be closed safely. It was preserved and no replacement was launched.",
                    launchTarget,
                    CaptureWindowEvidence());
            }
        }

        // The deadline is ten seconds from now. The core loop waits 500 ms before each scan, so it
        // gets roughly twenty polling passes before it gives up.
        var cleanupResult = await CloseKnownGtsSessionWindowsAsync(launchTarget, DateTimeOffset.Now.AddSeconds(10), progress, cancellationToken);
        if (cleanupResult == GtsSessionCleanupResult.UiaSessionQuarantined)
        {
            return CreateSensitiveUiaActionQuarantineResult(
                launched: false,
                launchTarget: launchTarget);
        }

        if (cleanupResult == GtsSessionCleanupResult.RequiresSupervision)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "A diagnostic browser close confirmation requires manual review. ZalmeLia preserved the session and will not force-close or launch a replacement. Resolve the visible prompt, then use Continue Automation.",
                launchTarget,
                CaptureWindowEvidence());
        }

        // The three conditions are evaluated left to right with short-circuiting. The identity
        // presence check and the fresh root scan run only when cleanup reported Completed. The
        // root scan must be complete and find no roots.
        var cleanClose = cleanupResult == GtsSessionCleanupResult.Completed &&
            GetExpectedBrowserWindowPresence(redundantWindowIdentities, out var exactRemainingWindowsAfterClose) == GtsBrowserIdentityPresence.Absent &&
            FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget) is { Complete: true, Roots.Count: 0 };
        // Even a clean close must survive two spaced potential-window scans before the launch is
        // allowed.
        if (cleanClose &&
            await VerifyNoKnownGtsSessionWindowsAsync(launchTarget, cancellationToken))
        {
            progress?.Report("Pre-flight: all previous diagnostic browser sessions are closed.");
            return null;
        }

        // Only a renderer still identifying as a diagnostic browser session is a surviving
        // contender. Legitimate neighboring tabs and launching automation command windows
        // stay preserved; they are never escalated merely by sharing the browser root.
        automationOwnedRootScan = FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget);
        // A second root scan that can't finish makes the state after the close uncertain, so
        // nothing is killed and nothing is launched.
        if (!automationOwnedRootScan.Complete)
        {
            return new GtsServerLoginResult(
                false,
                false,
                false,
                "Browser process ownership inspection became incomplete after close. ZalmeLia preserved the uncertain state and did not launch a replacement.",
                launchTarget,
                CaptureWindowEvidence());
        }

        automationOwnedBrowserRoots = automationOwnedRootScan.Roots;
        // Only roots still reported as automation-owned after the graceful pass are force-killed
        // here.
        if (automationOwnedBrowserRoots.Count > 0)
        {
            progress?.Report("Pre-flight: diagnostic browser process tree survived graceful close; forcing it closed.");
            var processTreeResult = await KillBrowserProcessTreesAsync(
                automationOwnedBrowserRoots,
                progress,
                cancellationToken);
            if (processTreeResult == GtsSessionCleanupResult.UiaSessionQuarantined)
            {
                return CreateSensitiveUiaActionQuarantineResult(
                    launched: false,
                    launchTarget: launchTarget);
            }

            if (processTreeResult != GtsSessionCleanupResult.Completed)
            {
                return new GtsServerLoginResult(
                    false,
                    false,
                    false,
                    "The surviving diagnostic browser process could not be closed safely. It was preserved and no replacement was launched.",
                    launchTarget,
                    CaptureWindowEvidence());
            }
        }

        // The final check combines a fresh confirmed-window scan, a fresh root scan and absence of
        // every identity captured at the start.
        var remaining = FindRedundantGtsSessionWindows(launchTarget);
        var finalAutomationOwnedRootScan = FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget);
        // All five conditions must hold; the two-scan verification runs last, only after the
        // cheaper checks pass.
        if (GetExpectedBrowserWindowPresence(redundantWindowIdentities, out var exactRemainingWindowsAfterForced) == GtsBrowserIdentityPresence.Absent &&
            remaining.Count == 0 &&
            finalAutomationOwnedRootScan.Complete &&
            finalAutomationOwnedRootScan.Roots.Count == 0 &&
            await VerifyNoKnownGtsSessionWindowsAsync(launchTarget, cancellationToken))
        {
            progress?.Report("Pre-flight: all previous diagnostic browser sessions are closed.");
            return null;
        }

        // Builds a short list of titles for the failure message. For example, remaining windows
        // titled "GTS - Home", "GTS - Home" and a blank title give just "GTS - Home". At most
        // three distinct non-blank titles are joined with "; ".
        var remainingTitles = string.Join("; ", remaining.Concat(exactRemainingWindowsAfterForced).Select(SafeName).Where(title => !string.IsNullOrWhiteSpace(title)).Distinct().Take(3));
        // Unlike the other exits, this result carries a null launch target.
        return new GtsServerLoginResult(
            false,
            false,
            false,
            $"An existing diagnostic session would not close ({remainingTitles}). Launching a second session breaks Server Login, so the run was stopped. Close it manually and retry, or use Continue Automation to attach to it.",
            null,
            CaptureWindowEvidence());
    }

    /// <summary>
    /// Wraps the close loop in an automation operation lease bound to the current context. Without
    /// a lease it reports quarantine if the UIA session is quarantined, and NotCompleted otherwise.
    /// </summary>
    private async Task<GtsSessionCleanupResult> CloseKnownGtsSessionWindowsAsync(
        string launchTarget,
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsSessionCleanupResult.UiaSessionQuarantined
                : GtsSessionCleanupResult.NotCompleted;
        }

        // The lease is held for the whole loop, including its delays, and is disposed when the
        // core returns or throws.
        using (operationLease)
        {
            return await CloseKnownGtsSessionWindowsCoreAsync(launchTarget, deadline, progress, cancellationToken);
        }
    }

    private async Task<GtsSessionCleanupResult> CloseKnownGtsSessionWindowsCoreAsync(
        string launchTarget,
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Polls until the deadline. Each pass rescans from scratch, so windows that closed after a
        // dispatch in an earlier pass simply disappear from the list.
        while (DateTimeOffset.Now < deadline)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            // Quarantine is checked both before and after the wait, so a quarantine raised during
            // the delay stops the loop before another scan or close. A cancelled token makes the
            // delay throw out of the loop.
            await Task.Delay(500, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            // Success is measured only by the confirmed-window scan returning nothing.
            var windows = FindRedundantGtsSessionWindows(launchTarget);
            if (windows.Count == 0)
            {
                return GtsSessionCleanupResult.Completed;
            }

            foreach (var window in windows)
            {
                var expectedOwnership = GetBrowserOwnershipScope(window, launchTarget);
                // ObservedOnly windows are never acted on. If they remain, the loop runs until the
                // deadline and ends with NotCompleted.
                if (expectedOwnership == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    continue;
                }

                // For a process-owned window, the browser's close-all-tabs prompt is handled
                // first. Only then is the exact window Close dispatched.
                if (expectedOwnership == GtsBrowserOwnershipScope.ProcessOwned)
                {
                    // A tab-level close inside a multi-tab browser instance prompts for all
                    // tabs. Confirm that owned browser prompt first, then use exact Close.
                    var promptResult = TryConfirmBrowserCloseAllTabsPrompt(
                        window,
                        expectedOwnership);
                    // An unknown prompt outcome ends the loop as quarantine, so no further UIA
                    // action is stacked on the uncertain state.
                    if (promptResult == BrowserClosePromptActionResult.OutcomeUnknown)
                    {
                        progress?.Report("The browser close confirmation had an unknown UI Automation outcome. Preserving the session instead of stacking another action or launching a replacement.");
                        return GtsSessionCleanupResult.UiaSessionQuarantined;
                    }

                    if (promptResult == BrowserClosePromptActionResult.RequiresSupervision)
                    {
                        return GtsSessionCleanupResult.RequiresSupervision;
                    }

                    // Only an unknown outcome from the OK click stops the loop; any other result
                    // lets the exact close below proceed.
                    if (TryClickOkButton(window) == UiaActionDispatchResult.OutcomeUnknown)
                    {
                        progress?.Report("The browser acknowledgement had an unknown UI Automation outcome. Preserving the session instead of stacking another action or launching a replacement.");
                        return GtsSessionCleanupResult.UiaSessionQuarantined;
                    }
                }

                // A window whose identity can't be built is skipped for this pass and is seen
                // again on the next poll if it is still open.
                if (TryCreateBrowserWindowIdentity(window, out var expectedIdentity))
                {
                    var closeDispatch = TryCloseOwnedBoundWindowGracefully(expectedIdentity, expectedOwnership);
                    if (closeDispatch == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
                    {
                        progress?.Report("The browser close had an unknown UI Automation outcome. Preserving the session instead of retrying, terminating, or launching a replacement.");
                        return GtsSessionCleanupResult.UiaSessionQuarantined;
                    }

                    if (closeDispatch == GtsBoundWindowCloseDispatchResult.RequiresSupervision)
                    {
                        // A "Save changes?" modal belonging to this exact automation-owned
                        // window is a significant recovery signal. Preserve the state and
                        // stop distinctly; do not relaunch beside an unsaved session.
                        return GtsSessionCleanupResult.RequiresSupervision;
                    }
                }
            }
        }

        // After the deadline, quarantine still takes precedence over a final scan result.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return GtsSessionCleanupResult.UiaSessionQuarantined;
        }

        return FindRedundantGtsSessionWindows(launchTarget).Count == 0
            ? GtsSessionCleanupResult.Completed
            : GtsSessionCleanupResult.NotCompleted;
    }

    /// <summary>
    /// Requires two consecutive clean potential-window scans, each preceded by a 250 ms wait, so
    /// the whole check spans at least about half a second. A failed scan, any remaining window or a
    /// quarantine returns false immediately, and cancellation throws.
    /// </summary>
    private async Task<bool> VerifyNoKnownGtsSessionWindowsAsync(string launchTarget, CancellationToken cancellationToken)
    {
        const int consecutiveCleanScans = 2;
        for (var scan = 0; scan < consecutiveCleanScans; scan++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(250, cancellationToken);

            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            // Post-close verification consumes exactly the established "potential window"
            // contract. Partially inspected or unresolved-origin/content windows keep the
            // session blocked rather than being treated as clean merely because no title or
            // confirmed origin still matches.
            if (!TryFindPotentialGtsSessionWindows(launchTarget, out var remainingWindows) ||
                remainingWindows.Count > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds redundant GTS session windows using exact process identity plus an
    /// independently confirmed session context. A page URL or GTS DOM signal alone is
    /// never sufficient (for example a Techstream protocol command can return browser
    /// content after launch).
    /// </summary>
    private IReadOnlyList<AutomationElement> FindRedundantGtsSessionWindows(string launchTarget)
    {
        // Without a lease the scan is skipped and an empty list is returned, the same value as
        // when nothing matches.
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return [];
        }

        using (operationLease)
        {
            var matches = new List<AutomationElement>();
            var currentProcessId = Environment.ProcessId;

            // Only direct children of the UIA root are scanned, which means top-level windows;
            // tabs are judged through their top-level window.
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                try
                {
                    var windowProcessId = window.Current.ProcessId;
                    // Windows of this process are skipped so the automation's own UI is never
                    // treated as a GTS session.
                    if (windowProcessId == currentProcessId)
                    {
                        continue;
                    }

                    // GetProcessById throws when the process has already exited. That exception,
                    // like any other thrown for this window, is swallowed by the catch below and
                    // the window is left out.
                    var process = Process.GetProcessById(windowProcessId);
                    var processName = process.ProcessName;
                    if (IsConfirmedBrowserHostedGtsSessionWindow(window, processName, launchTarget))
                    {
                        matches.Add(window);
                    }
                }
                catch
                {
                    // Ignore windows that disappear while they are being enumerated.
                }
            }

            return matches;
        }
    }

    /// <summary>
    /// Unlike FindRedundantGtsSessionWindows, a missing lease or a partial scan is reported as
    /// false, so callers can't mistake uncertainty for an empty result.
    /// </summary>
    private bool TryFindPotentialGtsSessionWindows(
        string launchTarget,
        out IReadOnlyList<AutomationElement> windows)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            windows = [];
            return false;
        }

        using (operationLease)
        {
            return TryFindPotentialGtsSessionWindowsWithinReservedOperation(
                launchTarget,
                out windows);
        }
    }

    /// <summary>
    /// Plain scan inside a lease the caller already holds, with no prompt window excluded.
    /// </summary>
    private bool TryFindPotentialGtsSessionWindowsWithinReservedOperation(
        string launchTarget,
        out IReadOnlyList<AutomationElement> windows)
    {
        return TryFindPotentialGtsSessionWindowsWithinReservedOperationCore(
            launchTarget,
            allowedOwnedTopLevelPrompt: null,
            out windows);
    }

    /// <summary>
    /// Scan variant for callers that expect one known owned prompt window among the top-level
    /// windows. That window is excluded from the results only when it matches exactly.
    /// </summary>
    private bool TryFindPotentialGtsSessionWindowsAllowingOwnedTopLevelPromptWithinReservedOperation(
        string launchTarget,
        GtsBrowserWindowIdentity allowedOwnedTopLevelPrompt,
        out IReadOnlyList<AutomationElement> windows)
    {
        return TryFindPotentialGtsSessionWindowsWithinReservedOperationCore(
            launchTarget,
            allowedOwnedTopLevelPrompt,
            out windows);
    }

    /// <summary>
    /// Any exception, whether from the enumeration or from a single window, fails the whole scan
    /// with an empty list. A window that only cannot be fully inspected does the same. This is
    /// stricter than FindRedundantGtsSessionWindows, which skips windows that fail.
    /// </summary>
    private bool TryFindPotentialGtsSessionWindowsWithinReservedOperationCore(
        string launchTarget,
        GtsBrowserWindowIdentity? allowedOwnedTopLevelPrompt,
        out IReadOnlyList<AutomationElement> windows)
    {
        var matches = new List<AutomationElement>();
        var allowedTopLevelPromptFound = false;
        try
        {
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                try
                {
                    var windowProcessId = window.Current.ProcessId;
                    if (windowProcessId == Environment.ProcessId)
                    {
                        continue;
                    }
                    // The process handle is disposed at the end of each iteration.
                    using var process = Process.GetProcessById(windowProcessId);
                    var windowTitle = window.Current.Name ?? string.Empty;
                    // A window is matched to the allowed prompt by its native handle first. It is
                    // accepted only if it belongs to a browser process and rebuilds to an equal
                    // identity, and only once. For example, a second window with the same handle
                    // fails the whole scan.
                    if (allowedOwnedTopLevelPrompt is not null &&
                        window.Current.NativeWindowHandle == allowedOwnedTopLevelPrompt.NativeWindowHandle)
                    {
                        if (allowedTopLevelPromptFound ||
                            !IsBrowserProcess(process.ProcessName) ||
                            !TryCreateBrowserWindowIdentity(window, out var identity) ||
                            identity != allowedOwnedTopLevelPrompt)
                        {
                            windows = [];
                            return false;
                        }

                        allowedTopLevelPromptFound = true;
                        continue;
                    }

                    if (!IsPotentialBrowserHostedGtsSessionWindow(
                            window,
                            process.ProcessName,
                            launchTarget,
                            windowTitle,
                            out var inspectionComplete))
                    {
                        if (!inspectionComplete)
                        {
                            windows = [];
                            return false;
                        }

                        continue;
                    }

                    matches.Add(window);
                }
                catch
                {
                    windows = [];
                    return false;
                }
            }
        }
        catch
        {
            windows = [];
            return false;
        }

        windows = matches;
        // When an allowed prompt was named, the scan succeeds only if that prompt was actually
        // seen. The matches are still handed back either way.
        return allowedOwnedTopLevelPrompt is null || allowedTopLevelPromptFound;
    }

    /// <summary>
    /// Inspects a window already in the snapshot. Browser telemetry is used only to decide
    /// whether a window must be retained/closed; portal validation remains separate.
    /// </summary>
    private static bool IsPotentialBrowserHostedGtsSessionWindow(
        AutomationElement window,
        string processName,
        string launchTarget,
        string? windowTitle,
        out bool inspectionComplete)
    {
        // Defaults to complete, so the early returns for non-browser processes mean "not a GTS
        // window" rather than uncertainty.
        inspectionComplete = true;
        if (!IsBrowserProcess(processName))
        {
            return false;
        }

        // A launcher UIA root may not expose Edge's rich Document. Requiring the native
        // document first made such a process invisible to existing-session detection and
        // orphan cleanup even with exact process identity.
        if (!TryIsAutomationOwnedBrowserWindow(window, out var processOwnershipAuthorized))
        {
            inspectionComplete = false;
            return false;
        }

        // Here a GTS-like title or process ownership alone is enough to count the window as
        // potential. The confirmed check below demands more evidence.
        if (IsPotentialGtsSessionBrowserTitle(windowTitle) || processOwnershipAuthorized)
        {
            return true;
        }

        // The launch target picks which login predicate applies: the local mock login location for
        // simulation, or the real Selrozo login location otherwise.
        bool simulationTarget = IsLocalMockLaunchTarget(launchTarget);
        var locationEvidence = GetWindowBrowserLocationEvidence(window, value =>
            IsConfirmedConfiguredGtsSessionLocation(value, simulationTarget) ||
            (simulationTarget
                ? IsConfirmedLocalMockLoginLocation(value)
                : IsConfirmedRealSelrozoLoginLocation(value)));
        if (locationEvidence == GtsBrowserLocationEvidence.Matched)
        {
            return true;
        }

        // An indeterminate location reading always marks the inspection incomplete. A missing
        // browser-chrome signal does so too, except for msedgewebview2 windows, which are treated
        // as simply not matching.
        if (locationEvidence == GtsBrowserLocationEvidence.Indeterminate ||
            (!processName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase) &&
             locationEvidence == GtsBrowserLocationEvidence.NoBrowserChromeSignal))
        {
            inspectionComplete = false;
        }

        return false;
    }

    /// <summary>
    /// Gathers the prompt container's name and every descendant's cached name as text signals and
    /// lets GtsBrowserReloadPromptPolicy decide which reload contract the prompt shows.
    /// </summary>
    private static bool TryResolveBrowserReloadPromptContractAtDispatchBoundary(
        AutomationElement promptContainer,
        out GtsBrowserReloadPromptContract contract)
    {
        try
        {
            var promptSignals = new List<string?>();
            promptSignals.Add(promptContainer.Current.Name);
            // Activating the cache request makes the FindAll results carry a cached Name, which is
            // read through Cached rather than Current.
            var buttonRequest = new CacheRequest();
            {
                buttonRequest.Add(AutomationElement.NameProperty);
                using var activation = buttonRequest.Activate();
                foreach (AutomationElement body in promptContainer.FindAll(
                             TreeScope.Descendants,
                             Condition.TrueCondition))
                {
                    promptSignals.Add(body.Cached.Name);
                }
            }

            return GtsBrowserReloadPromptPolicy.TryResolve(promptSignals, out contract);
        }
        catch
        {
            // UIA text is portal/modal-controlled chrome. An inspection failure means
            // the prompt cannot be resolved, not permission to choose a button arbitrarily.
        }

        // On failure the out value is still set to ConfirmFormResubmission, but the false return
        // marks it as unresolved.
        contract = GtsBrowserReloadPromptContract.ConfirmFormResubmission;
        return false;
    }

    /// <summary>
    /// The title is trimmed, then compared case-insensitively against the exact "GTS" and the GTS
    /// prefixes before the substring list goes through ContainsAny. For example, "  gts - Home "
    /// trims to "gts - Home" and matches the "GTS -" prefix.
    /// </summary>
    internal static bool IsPotentialGtsSessionBrowserTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        var normalizedTitle = title.Trim();
        return normalizedTitle.Equals("GTS", StringComparison.OrdinalIgnoreCase) ||
               normalizedTitle.StartsWith("GTS -", StringComparison.OrdinalIgnoreCase) ||
               normalizedTitle.StartsWith("GTS |", StringComparison.OrdinalIgnoreCase) ||
               normalizedTitle.StartsWith("GTS:", StringComparison.OrdinalIgnoreCase) ||
               ContainsAny(normalizedTitle, [
                   "GTS+",
                   "Techstream",
                   "Vehicle Connection",
                   "Health Check",
                   "Selrozo - Sign In",
                   "Selrozo Sign In",
                   "ForgeRock",
                   "Access Management"
               ]);
    }

    /// <summary>
    /// Evidence is layered by ownership. For a process-owned window, any one of a redundant title,
    /// a loading screen or a GTS document anchor is enough. For other browser windows, a confirmed
    /// configured GTS origin plus one of those signals is required, or a confirmed Selrozo login
    /// origin plus a login title or login anchor.
    /// </summary>
    private static bool IsConfirmedBrowserHostedGtsSessionWindow(
        AutomationElement window,
        string processName,
        string launchTarget,
        string? knownWindowTitle = null)
    {
        if (!IsBrowserProcess(processName))
        {
            return false;
        }

        var windowTitle = knownWindowTitle ?? SafeName(window);
        // The title and document probes are evaluated before the ownership check, so they run even
        // for windows that are then rejected.
        var titleMatchesRedundantSession = IsRedundantGtsSessionWindow(windowTitle, processName);
        var documentContainsLoadingScreen = ContainsGtsLoadingScreen(window);
        var documentContainsGtsAnchor = ContainsStrongGtsDocumentAnchor(window) ||
                                        ContainsGtsAlreadyLaunchedPrompt(window) ||
                                        ContainsGtsFailedLaunchPrompt(window);
        // A failed ownership inspection rejects the window outright here. The potential-window
        // check instead marks such a window as incomplete.
        if (!TryIsAutomationOwnedBrowserWindow(window, out var processOwnershipAuthorized))
        {
            return false;
        }

        // A root already launched by this browser process tree is process-owned. Missing
        // single-tab UIA child-window telemetry cannot erase that exact ownership proof,
        // while ordinary user browser roots still require a reviewed location floor.
        if (processOwnershipAuthorized)
        {
            return titleMatchesRedundantSession || documentContainsLoadingScreen || documentContainsGtsAnchor;
        }

        bool simulationTarget = IsLocalMockLaunchTarget(launchTarget);
        if (ContainsConfirmedConfiguredGtsSessionOrigin(window, simulationTarget) &&
            (titleMatchesRedundantSession || documentContainsLoadingScreen || documentContainsGtsAnchor))
        {
            return true;
        }

        return ContainsConfirmedSelrozoLoginOrigin(window, simulationTarget) &&
               (IsSelrozoLoginBrowserTitle(windowTitle) || ContainsSelrozoLoginContractAnchor(window));
    }

    private static bool ContainsConfirmedConfiguredGtsSessionOrigin(AutomationElement window, bool simulationTarget)
    {
        return WindowContainsBrowserLocation(
            window,
            value => IsConfirmedConfiguredGtsSessionLocation(value, simulationTarget));
    }

    /// <summary>
    /// Accepts only loopback locations. Simulation requires the configured mock port, a
    /// non-authentication path, and a /GetResource/gts/ or /demo/ prefix; the real target requires
    /// port 50005 with /GetResource/gts/. For example, a loopback location on port 50005 under
    /// /GetResource/gts/ matches for the real target but not for simulation at the default port
    /// 35005.
    /// </summary>
    internal static bool IsConfirmedConfiguredGtsSessionLocation(
        string? value,
        bool simulationTarget,
        int configuredMockPort = 35005)
    {
        if (!TryBuildBrowserLocation(value, out var location) ||
            location is null ||
            !location.IsLoopback)
        {
            return false;
        }

        if (simulationTarget)
        {
            return location.Port == configuredMockPort &&
                   !IsLocalMockAuthenticationPath(location.AbsolutePath) &&
                   (location.AbsolutePath.StartsWith("/GetResource/gts/", StringComparison.OrdinalIgnoreCase) ||
                    location.AbsolutePath.StartsWith("/demo/", StringComparison.OrdinalIgnoreCase));
        }

        return location.Port == 50005 &&
               location.AbsolutePath.StartsWith("/GetResource/gts/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Automation host processes are excluded before the browser check. The list passed to
    /// ContainsAny here includes bare "GTS" and "Main Menu", which the potential-title check lacks.
    /// </summary>
    internal static bool IsRedundantGtsSessionWindow(string title, string processName)
    {
        if (IsAutomationHostProcess(processName))
        {
            return false;
        }

        if (!IsBrowserProcess(processName))
        {
            return false;
        }

        return ContainsAny(title, [
            "GTS",
            "Techstream",
            "Vehicle Connection",
            "Main Menu",
            "Health Check",
            "Selrozo - Sign In",
            "Selrozo Sign In",
            "ForgeRock",
            "Access Management"
        ]);
    }

    /// <summary>
    /// Executes the established Edge/UIA tiers for one exact top-level identity. The half-open
    /// 1.0–1.5 second window is the caller's contract; callers must not busy-wait and repeatedly
    /// enter this single close attempt.
    /// </summary>
    private GtsBoundWindowCloseDispatchResult TryCloseOwnedBoundWindowGracefully(
        GtsBrowserWindowIdentity expectedIdentity,
        GtsBrowserOwnershipScope expectedOwnershipScope,
        Func<GtsStalledLoaderActionBoundaryResult>? additionalActionBoundaryGuard = null,
        Func<GtsStalledLoaderActionBoundaryResult>? additionalDispatchBoundaryGuard = null)
    {
        // If an action guard is supplied without a dispatch guard, the dispatch boundary defaults
        // to RequiresSupervision rather than Clear. Supplying one guard therefore never leaves
        // the dispatch step unguarded.
        var effectiveDispatchBoundaryGuard = additionalDispatchBoundaryGuard;
        if (additionalActionBoundaryGuard is not null && effectiveDispatchBoundaryGuard is null)
        {
            effectiveDispatchBoundaryGuard = () =>
                GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }
        // Both boundary guards first re-run the ownership revalidation. On failure they return
        // RequiresSupervision; on success they defer to the supplied guard, or report Clear when
        // none was given.
        return TryCloseBoundWindowGracefully(
            expectedIdentity,
            () => TryRevalidateBrowserOwnershipAtCloseBoundary(expectedIdentity, expectedOwnershipScope)
                ? (additionalActionBoundaryGuard?.Invoke() ?? GtsStalledLoaderActionBoundaryResult.Clear)
                : GtsStalledLoaderActionBoundaryResult.RequiresSupervision,
            () => TryRevalidateBrowserOwnershipAtCloseBoundary(expectedIdentity, expectedOwnershipScope)
                ? (effectiveDispatchBoundaryGuard?.Invoke() ?? GtsStalledLoaderActionBoundaryResult.Clear)
                : GtsStalledLoaderActionBoundaryResult.RequiresSupervision);
    }

    /// <summary>
    /// Passes only when exactly one present window matches the identity and its ownership can be
    /// inspected. A process-owned window must be expected as ProcessOwned. Any other window must be
    /// expected as TabOwned, show exactly one tab and hold a matching active lease.
    /// </summary>
    private bool TryRevalidateBrowserOwnershipAtCloseBoundary(
        GtsBrowserWindowIdentity expectedIdentity,
        GtsBrowserOwnershipScope expectedOwnershipScope)
    {
        if (GetExpectedBrowserWindowPresence(
                new HashSet<GtsBrowserWindowIdentity> { expectedIdentity },
                out var expectedWindows) != GtsBrowserIdentityPresence.Present ||
            expectedWindows.Count != 1 ||
            !TryIsAutomationOwnedBrowserWindow(expectedWindows[0], out var processOwnershipAuthorized))
        {
            return false;
        }

        // Process-root roles are themselves a complete launch proof for the single-tab
        // diagnostic browser. Revalidate the exact role rather than insisting that a
        // window-local ownership lease was acquired.
        if (processOwnershipAuthorized)
        {
            return expectedOwnershipScope == GtsBrowserOwnershipScope.ProcessOwned;
        }

        if (expectedOwnershipScope != GtsBrowserOwnershipScope.TabOwned ||
            GetBrowserTabCountEvidence(expectedWindows[0]) !=
            GtsBrowserTabCountEvidence.ExactlyOne)
        {
            return false;
        }

        // The lease fields are read under _browserOwnershipGate. The lease must grant ownership
        // with TabOwned scope and this exact identity, and it must be unexpired; the expiry
        // compare is strict, so a lease expiring exactly now fails.
        lock (_browserOwnershipGate)
        {
            var lease = _activeBrowserOwnershipLease;
            return lease is not null &&
                   lease.GrantsOwnership &&
                   lease.Scope == GtsBrowserOwnershipScope.TabOwned &&
                   lease.Identity == expectedIdentity &&
                   DateTimeOffset.UtcNow < lease.ExpiresAtUtc;
        }
    }

    /// <summary>
    /// Guard-free overload: it passes null for both boundary guards.
    /// </summary>
    private static GtsBoundWindowCloseDispatchResult TryCloseBoundWindowGracefully(
        GtsBrowserWindowIdentity expectedIdentity)
    {
        return TryCloseBoundWindowGracefully(
            expectedIdentity,
            actionBoundaryGuard: null,
            closeDispatchBoundaryGuard: null);
    }
}
