/*
 * Closes a browser session the automator launched itself, once that session has been judged
 * unresponsive, and re-proves before every step that each target window still belongs to the same
 * process and is still owned. Both close methods follow the same order. They take the automation
 * lease and fix a set of expected window identities (native handle, process id and process start
 * ticks). They reacquire those windows through the discovery helpers, then dispatch a graceful
 * close per window behind boundary callbacks. They poll up to five seconds for the windows to
 * disappear, and only then kill exactly the owned processes. Any drift, unreadable state or
 * ownership doubt ends in NotCompleted, RequiresSupervision or UiaSessionQuarantined rather than
 * widening what gets closed. The liveness and presence helpers compare the handle-to-process
 * binding and the process start time around each read, so a reused handle or PID is not taken for
 * the original session.
 */
using System.Diagnostics;
using System.Management;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Lazy iterator: nothing runs until it is enumerated, and each enumeration repeats both
    /// searches. The first pass yields tracked automation-owned windows. The second pass yields
    /// windows from the broader search that the process check does not prove owned. Both passes
    /// drop windows whose scope is ObservedOnly.
    /// </summary>
    private IEnumerable<AutomationElement> FindLikelyGtsBrowserSessionWindows(string launchTarget)
    {
        foreach (AutomationElement window in FindTrackedAutomationOwnedBrowserWindows())
        {
            if (GetBrowserOwnershipScope(window, launchTarget) != GtsBrowserOwnershipScope.ObservedOnly)
            {
                yield return window;
            }
        }

        // When the broad search fails, enumeration ends after the tracked windows and the caller
        // gets no separate failure signal.
        if (!TryFindPotentialGtsSessionWindows(launchTarget, out IReadOnlyList<AutomationElement> untrustedWindows))
        {
            yield break;
        }

        foreach (AutomationElement window in untrustedWindows)
        {
            // Only a readable, positive ownership answer skips a window here. A window whose
            // ownership cannot be read still goes on to the scope filter below.
            if (TryIsAutomationOwnedBrowserWindow(window, out bool isOwned) && isOwned)
            {
                continue;
            }

            if (GetBrowserOwnershipScope(window, launchTarget) != GtsBrowserOwnershipScope.ObservedOnly)
            {
                yield return window;
            }
        }
    }

    /// <summary>
    /// Returns true with the subset of the requested PIDs whose browser command line passes the
    /// exact automation-profile check. Empty input returns true with an empty set. The call returns
    /// false when any PID is non-positive, appears twice in the results, has no name, is a listed
    /// browser without a command line, or is not returned at all, and on any exception. Example:
    /// {100, 200}, where 100 is a listed browser with the profile and 200 is another program, gives
    /// true and {100}.
    /// </summary>
    private static bool TryFindAutomationOwnedBrowserProcessIds(
        IReadOnlySet<int> processIds,
        out HashSet<int> ownedProcessIds)
    {
        ownedProcessIds = [];
        if (processIds.Count == 0)
        {
            return true;
        }

        // Only positive integers ever reach the query text built below, so one bad id rejects the
        // whole request before WMI is touched.
        if (processIds.Any(processId => processId <= 0))
        {
            return false;
        }

        try
        {
            // PIDs are sorted and joined into a WQL predicate. For example, {40, 12} becomes
            // "ProcessId = 12 OR ProcessId = 40". They are integers, so no quoting is needed.
            string idPredicate = string.Join(
                " OR ",
                processIds.OrderBy(processId => processId).Select(processId => $"ProcessId = {processId}"));
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, Name, CommandLine FROM Win32_Process WHERE " + idPredicate);
            using ManagementObjectCollection matches = searcher.Get();
            // inspectedProcessIds records every requested PID that came back, so duplicate and
            // missing rows can both be detected.
            HashSet<int> inspectedProcessIds = [];
            HashSet<int> owned = [];
            foreach (ManagementBaseObject process in matches)
            {
                // Each WMI object is disposed right after its three properties are read.
                using (process)
                {
                    int processId = Convert.ToInt32(process["ProcessId"]);
                    // Rows for PIDs that were not requested are ignored rather than treated as
                    // errors.
                    if (!processIds.Contains(processId))
                    {
                        continue;
                    }

                    // A second row for the same PID makes the answer ambiguous, so the whole call
                    // fails instead of picking one row.
                    if (!inspectedProcessIds.Add(processId))
                    {
                        return false;
                    }

                    string? processName = process["Name"] as string;
                    if (string.IsNullOrWhiteSpace(processName))
                    {
                        return false;
                    }

                    // Only the four listed browser executable names can count as owned. Any other
                    // program is still counted as inspected, so a PID reused by another program
                    // reads as not owned rather than as a failure.
                    if (!processName.Equals("msedge.exe", StringComparison.OrdinalIgnoreCase)
                        && !processName.Equals("chrome.exe", StringComparison.OrdinalIgnoreCase)
                        && !processName.Equals("brave.exe", StringComparison.OrdinalIgnoreCase)
                        && !processName.Equals("opera.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // For a listed browser, a null or blank command line fails the whole call
                    // rather than being read as not owned.
                    string? commandLine = process["CommandLine"] as string;
                    if (string.IsNullOrWhiteSpace(commandLine))
                    {
                        return false;
                    }

                    if (HasExactAutomationBrowserProfileCommandLine(commandLine))
                    {
                        owned.Add(processId);
                    }
                }
            }

            // A process that has exited returns no row. That makes the sets differ, so a vanished
            // PID gives false, not "not owned".
            if (!inspectedProcessIds.SetEquals(processIds))
            {
                return false;
            }

            ownedProcessIds = owned;
            return true;
        }
        catch
        {
            // Any WMI, conversion or disposal failure resets the out set, so callers never see a
            // partial result.
            ownedProcessIds = [];
            return false;
        }
    }

    /// <summary>
    /// Looks up the window's process id through UI Automation and runs the single-PID ownership
    /// query on it. The return value says whether ownership could be read; isOwned means something
    /// only when the return is true. A non-positive id, a failed query or an exception (for example
    /// a window that has gone) gives false with isOwned false.
    /// </summary>
    private static bool TryIsAutomationOwnedBrowserWindow(AutomationElement window, out bool isOwned)
    {
        isOwned = false;
        try
        {
            int processId = window.Current.ProcessId;
            if (processId <= 0)
            {
                return false;
            }

            if (!TryFindAutomationOwnedBrowserProcessIds(new HashSet<int> { processId }, out HashSet<int> ownedProcessIds))
            {
                return false;
            }

            isOwned = ownedProcessIds.Contains(processId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Closes the session whose content frame three samples confirmed unavailable. Each step must
    /// pass before the next. Revalidate the frame identity, derive the expected identity from the
    /// samples, reacquire the windows as ProcessOwned, revalidate liveness, recheck native bindings
    /// and ownership, confirm the frame is unchanged, then dispatch the guarded graceful closes.
    /// After that it waits up to the earlier of five seconds or outerDeadline, kills the exact
    /// processes if windows remain, and requires two empty scans. Every failure returns at once
    /// without acting further.
    /// </summary>
    private async Task<GtsSessionCleanupResult> TryCloseContentProviderUnavailableSessionAsync(
        IReadOnlyList<GtsContentProviderUnavailableObservation> confirmedSamples,
        string launchTarget,
        DateTimeOffset outerDeadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The lease may be refused. A quarantined UIA session
        // takes precedence over the generic supervision result.
        if (!TryAcquireGtsAutomationOperationLease(out GtsAutomationOperationLease? cleanupOperation, bindToCurrentContext: true)
            || cleanupOperation is null)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            progress?.Report(
                "Another GTS operation still owns the automation receipt; preserving the non-responsive diagnostic session for supervised review.");
            return GtsSessionCleanupResult.RequiresSupervision;
        }

        using GtsAutomationOperationLease operationLease = cleanupOperation;
        // This check runs after the using declaration, so the lease is still disposed when
        // cancellation throws here.
        cancellationToken.ThrowIfCancellationRequested();
        AutomationElement? contentFrame = TryFindGtsContentFrame(launchTarget);
        // A missing frame, or a frame whose identity cannot be built with the fixed width and
        // height arguments, stops the close before anything is changed.
        if (contentFrame is null || !TryCreateContentFrameIdentity(contentFrame, width: 2000, height: 1080, out GtsBrowserWindowIdentity? confirmedIdentity)
            || confirmedIdentity is null)
        {
            progress?.Report("The proven-unavailable page identity could not be revalidated; preserving it for supervised review.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        // An expected identity exists only when there are exactly three samples and each holds the
        // very identity instance just created; the comparison is by reference, not by value. Two
        // samples, four samples, or one sample holding a different instance give an empty list,
        // and the method ends in RequiresSupervision.
        IReadOnlyList<GtsBrowserWindowIdentity> sourceSessionIdentities = confirmedSamples.Count == 3
            && confirmedSamples.All(sample => ReferenceEquals(sample.Identity, confirmedIdentity))
            ? [confirmedSamples[^1].Identity]
            : [];
        // At most one source identity exists, so after the usability filter and Distinct this
        // array has zero or one element.
        GtsBrowserWindowIdentity[] expectedIdentities = [.. sourceSessionIdentities.Where(identity => identity.IsUsable).Distinct()];
        if (expectedIdentities.Length == 0)
        {
            progress?.Report("The proven-unavailable window could not be matched exactly from its immutable pre-cleanup snapshot; preserving it for supervised review.");
            return GtsSessionCleanupResult.RequiresSupervision;
        }

        HashSet<GtsBrowserWindowIdentity> expectedIdentitySet = [.. expectedIdentities];
        // Reacquisition must find exactly the expected identities, and every one must be
        // ProcessOwned. A weaker scope such as window-only ownership sends control into the
        // fallback branch.
        if (!TryReacquireOwnedSessionWindows(
            expectedIdentitySet,
            launchTarget,
            out _,
            out IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> ownershipByIdentity)
            || ownershipByIdentity.Any(pair => pair.Value != GtsBrowserOwnershipScope.ProcessOwned))
        {
            // Every exit from this branch returns NotCompleted; the fallback only decides which
            // message is reported, and nothing is closed or killed here.
            GtsResumeSessionObservation? fallbackObservation = TryObserveConfirmedUnavailableSessionFallback(
                confirmedSamples,
                expectedIdentities);
            // Fallback liveness agrees only if it permits a restart and every process it reports
            // matches an expected PID and start ticks. An empty process map passes All trivially.
            bool fallbackLivenessIndicatesTermination = fallbackObservation is not null
                && fallbackObservation.CanSafelyRestartBrowserSession
                && fallbackObservation.SessionProcessIdentities.All(pair =>
                    expectedIdentities.Any(identity =>
                        identity.ProcessId == pair.Key
                        && identity.ProcessStartedAtUtcTicks == pair.Value));
            AutomationElement? contentFrameAfterFailedOwnership = TryFindGtsContentFrame(launchTarget);
            // The more specific message needs all of the following. The fallback agrees, the
            // expected windows read Absent with no elements found, and a content frame is still
            // present.
            if (!fallbackLivenessIndicatesTermination
                || GetExpectedBrowserWindowPresence(
                    expectedIdentitySet,
                    out IReadOnlyList<AutomationElement> remainingAfterFailedOwnership) != GtsBrowserIdentityPresence.Absent
                || remainingAfterFailedOwnership.Count != 0
                || contentFrameAfterFailedOwnership is null)
            {
                progress?.Report("The isolated browser process could not be revalidated exactly; preserving it instead of broadening termination authority.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            progress?.Report(
                "The diagnostic window identity but not its exact isolated process receipt was confirmed absent; no process was killed and no replacement browser will be launched.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The fresh observation must permit a restart and report exactly the expected (PID, start
        // ticks) pairs. Because SetEquals is used, an extra process and a missing process both
        // fail.
        GtsResumeSessionObservation? preMutationObservation = TryObserveConfirmedUnavailableSession(
            confirmedSamples,
            contentFrame,
            expectedIdentities,
            ownershipByIdentity);
        if (preMutationObservation is null
            || !preMutationObservation.CanSafelyRestartBrowserSession
            || !preMutationObservation.SessionProcessIdentities.SetEquals(
                expectedIdentities.Select(identity =>
                    new KeyValuePair<int, long>(identity.ProcessId, identity.ProcessStartedAtUtcTicks))))
        {
            progress?.Report("The proven-unavailable diagnostic predicate could not be independently revalidated before mutation; preserving the current page and session.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        // Identities whose handle has closed or now belongs to another PID are dropped, and the
        // order is kept. Comparing in sequence against the expected array therefore catches any
        // single drop.
        IReadOnlyList<GtsBrowserWindowIdentity> nativeWindowBindings =
            CaptureExactNativeWindowBindings(expectedIdentities);
        if (!nativeWindowBindings.SequenceEqual(expectedIdentities))
        {
            progress?.Report("One or more proven-unavailable browser windows was already absent or rebound before mutation; preserving the current page and session.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        // All ownership receipts are collected before the first close, so a lost receipt aborts
        // while nothing has been touched yet.
        var ownedBindings = new List<(GtsBrowserWindowIdentity Identity, GtsBrowserOwnershipScope Ownership)>(expectedIdentities.Length);
        foreach (GtsBrowserWindowIdentity expectedIdentity in expectedIdentities)
        {
            if (!ownershipByIdentity.TryGetValue(expectedIdentity, out GtsBrowserOwnershipScope ownership)
                || ownership == GtsBrowserOwnershipScope.ObservedOnly)
            {
                progress?.Report("The proven-unavailable owned window ownership receipt was lost before mutation; preserving the current page and session.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            ownedBindings.Add((expectedIdentity, ownership));
        }

        // Any element other than the instance found at the start, including null, stops the close
        // here.
        if (!ReferenceEquals(TryFindGtsContentFrame(launchTarget), contentFrame))
        {
            progress?.Report("The proven-unavailable page changed before its pinned close; preserving both frames for supervised review.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        // Liveness is re-proved just before each dispatch. A session that recovered after an
        // earlier window was closed stops the loop before the next close.
        foreach ((GtsBrowserWindowIdentity ownedBindingIdentity, GtsBrowserOwnershipScope ownedBindingScope) in ownedBindings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The observation covers the whole expected set, not only the window about to be
            // closed.
            GtsResumeSessionObservation stillStopped = ObserveBoundSessionLivenessAtCloseBoundary(expectedIdentitySet);
            if (!GtsLaunchReliabilityPolicy.CanCloseUnresponsiveSessionAtBoundary(
                expectedIdentitySet,
                stillStopped))
            {
                progress?.Report("The diagnostic browser became responsive, changed identity, or had unreadable OS liveness at the final close boundary; preserving it and refusing to launch a replacement.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            // The first callback re-verifies the pinned page. The second reports LoaderChanged
            // if the frame was replaced, and also LoaderChanged if the session no longer qualifies for
            // closing.
            GtsBoundWindowCloseDispatchResult closeResult = TryCloseOwnedBoundWindowGracefully(
                ownedBindingIdentity,
                ownedBindingScope,
                () => VerifyProvenUnavailableContentFrameIdentity(
                    launchTarget,
                    contentFrame,
                    confirmedIdentity),
                () =>
                {
                    // Cancellation raised inside this callback throws out of the close helper.
                    cancellationToken.ThrowIfCancellationRequested();
                    // A missing or replaced frame reports LoaderChanged before liveness is read
                    // again.
                    if (!ReferenceEquals(TryFindGtsContentFrame(launchTarget), contentFrame))
                    {
                        return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
                    }

                    GtsResumeSessionObservation liveness =
                        ObserveBoundSessionLivenessAtCloseBoundary(expectedIdentitySet);
                    return GtsLaunchReliabilityPolicy.CanCloseUnresponsiveSessionAtBoundary(
                        expectedIdentitySet,
                        liveness)
                            ? GtsStalledLoaderActionBoundaryResult.Clear
                            : GtsStalledLoaderActionBoundaryResult.LoaderChanged;
                });
            // Checked again after each dispatch, so no further window is closed once cancellation
            // is requested.
            cancellationToken.ThrowIfCancellationRequested();
            // Result mapping: OutcomeUnknown becomes quarantine, RequiresSupervision passes
            // through with no message, and any other result that is not Dispatched becomes
            // NotCompleted.
            if (closeResult == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
            {
                progress?.Report("The non-responsive-session close has an unknown UI Automation outcome. The process is quarantined; no force termination or replacement launch will follow.");
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            if (closeResult == GtsBoundWindowCloseDispatchResult.RequiresSupervision)
            {
                return GtsSessionCleanupResult.RequiresSupervision;
            }

            if (closeResult != GtsBoundWindowCloseDispatchResult.Dispatched)
            {
                progress?.Report("The diagnostic browser identity changed at graceful close; preserving it and refusing to launch a replacement.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        // The graceful wait ends five seconds after dispatch, clamped to outerDeadline. Dispatch
        // at t with outerDeadline at t+3s waits until t+3s; with outerDeadline at t+60s it waits
        // until t+5s. If outerDeadline has already passed, the loop does not run.
        DateTimeOffset completionAttemptedAt = DateTimeOffset.UtcNow;
        DateTimeOffset gracefulDeadline = (completionAttemptedAt.AddSeconds(5d) <= outerDeadline)
            ? completionAttemptedAt.AddSeconds(5d)
            : outerDeadline;
        // The loop polls every 250 ms, about twenty checks over five seconds. It leaves early on
        // Absent, but the result is always read again below.
        while (DateTimeOffset.UtcNow < gracefulDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetExpectedBrowserWindowPresence(expectedIdentitySet, out _) == GtsBrowserIdentityPresence.Absent)
            {
                break;
            }

            await Task.Delay(250, cancellationToken);
        }

        // The final presence read decides the path. Indeterminate stops, Present goes to forced
        // termination, and Absent goes straight to the confirmation scans.
        GtsBrowserIdentityPresence remainingPresence = GetExpectedBrowserWindowPresence(
            expectedIdentitySet,
            out IReadOnlyList<AutomationElement> remainingWindows);
        if (remainingPresence == GtsBrowserIdentityPresence.Indeterminate)
        {
            progress?.Report("The diagnostic browser identity could not be read during close verification; preserving it and refusing to launch a replacement.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        if (remainingPresence == GtsBrowserIdentityPresence.Present)
        {
            // Each remaining window maps to its identity, or to null when the identity cannot be
            // read.
            IReadOnlyList<GtsBrowserWindowIdentity?> remainingIdentities = [
                .. remainingWindows.Select(window => TryCreateBrowserWindowIdentity(window, out GtsBrowserWindowIdentity identity)
                    ? identity
                    : null)
            ];
            // Forced termination needs every remaining window readable and expected. Present with
            // no element found, which happens when a live handle has no usable UI Automation
            // element, also stops here.
            if (remainingWindows.Count == 0
                || remainingIdentities.Any(identity => identity is null || !expectedIdentities.Contains(identity)))
            {
                progress?.Report("The owned default-browser window did not close gracefully; preserving it because window ownership never authorizes a process kill.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            // Ownership is reacquired once more immediately before the kill, and every scope must
            // be ProcessOwned.
            if (!TryReacquireOwnedSessionWindows(
                expectedIdentitySet,
                launchTarget,
                out _,
                out IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> exactOwnedScopes)
                || exactOwnedScopes.Values.Any(scope => scope != GtsBrowserOwnershipScope.ProcessOwned))
            {
                progress?.Report("The isolated browser process could not be revalidated exactly; preserving it instead of broadening termination authority.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            // The kill helper runs with its default options here. The quarantine check below
            // outranks whatever result the helper returns.
            bool forceTerminationSucceeded =
                await TryKillExactOwnedBrowserProcessesAsync(expectedIdentitySet, progress, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            if (!forceTerminationSucceeded)
            {
                progress?.Report("The isolated browser process could not be revalidated exactly; preserving it instead of broadening termination authority.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        // Each of the two scans waits 250 ms first. A failed search or any remaining window ends
        // in NotCompleted, so Completed needs two empty scans in a row, at least 500 ms after the
        // close.
        for (int scan = 0; scan < 2; scan++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(250, cancellationToken);
            if (!TryFindPotentialGtsSessionWindows(launchTarget, out IReadOnlyList<AutomationElement> stillPresent)
                || stillPresent.Count > 0)
            {
                progress?.Report("A diagnostic browser session remained after close verification; no replacement will be launched.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        return GtsSessionCleanupResult.Completed;
    }

    /// <summary>
    /// Runs the same guarded close for the identities in a prior liveness observation, with no
    /// content frame to pin. Several windows may be expected. Graceful close only needs ownership
    /// that is not ObservedOnly, and killing still needs ProcessOwned. The wait is a fixed five
    /// seconds with no outer deadline, and the kill helper is called with explicit options.
    /// </summary>
    private async Task<GtsSessionCleanupResult> TryCloseBoundOwnedBrowserSessionAsync(
        GtsResumeSessionObservation observation,
        string launchTarget,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Lease refusal is handled as in the frame path: quarantine first, otherwise
        // RequiresSupervision.
        if (!TryAcquireGtsAutomationOperationLease(out GtsAutomationOperationLease? cleanupOperation, bindToCurrentContext: true)
            || cleanupOperation is null)
        {
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            progress?.Report(
                "Another GTS operation still owns the automation receipt; preserving the non-responsive diagnostic session for supervised review.");
            return GtsSessionCleanupResult.RequiresSupervision;
        }

        using GtsAutomationOperationLease operationLease = cleanupOperation;
        // As in the frame path, the using declaration comes first, so cancellation here still
        // releases the lease.
        cancellationToken.ThrowIfCancellationRequested();
        // A null identity list is treated as empty, and duplicates are removed before the set is
        // built.
        HashSet<GtsBrowserWindowIdentity> expectedIdentities = [
            .. (observation.SessionIdentities ?? []).Distinct()
        ];
        // A missing restart permission or an empty identity set returns NotCompleted silently,
        // before any window search.
        if (!observation.CanSafelyRestartBrowserSession || expectedIdentities.Count == 0)
        {
            return GtsSessionCleanupResult.NotCompleted;
        }

        // Unlike the frame path, ProcessOwned is not required before the graceful close; it is
        // required only before a kill.
        if (!TryReacquireOwnedSessionWindows(
            expectedIdentities,
            launchTarget,
            out IReadOnlyList<AutomationElement> windows,
            out IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> ownershipByIdentity))
        {
            progress?.Report("The diagnostic browser identity changed before close; preserving the current session instead of acting on a stale liveness sample.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        var ownedBindings = new List<(GtsBrowserWindowIdentity Identity, GtsBrowserOwnershipScope Ownership)>(windows.Count);
        // Identities are re-created from the reacquired elements, so an identity that changed
        // since reacquisition stops the close before any window is touched.
        foreach (AutomationElement window in windows)
        {
            if (!TryCreateBrowserWindowIdentity(window, out GtsBrowserWindowIdentity winId)
                || !expectedIdentities.Contains(winId))
            {
                progress?.Report("The diagnostic browser identity changed at graceful close; preserving it and refusing to launch a replacement.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            if (!ownershipByIdentity.TryGetValue(winId, out GtsBrowserOwnershipScope winOwnership)
                || winOwnership == GtsBrowserOwnershipScope.ObservedOnly)
            {
                progress?.Report("The diagnostic browser ownership receipt changed at graceful close; preserving it.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            ownedBindings.Add((winId, winOwnership));
        }

        foreach ((GtsBrowserWindowIdentity identity, GtsBrowserOwnershipScope ownership) in ownedBindings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Liveness for the whole set is re-proved before each window is closed.
            GtsResumeSessionObservation stillStopped = ObserveBoundSessionLivenessAtCloseBoundary(expectedIdentities);
            if (!GtsLaunchReliabilityPolicy.CanCloseUnresponsiveSessionAtBoundary(expectedIdentities, stillStopped))
            {
                progress?.Report("The diagnostic browser became responsive, changed identity, or had unreadable OS liveness at the final close boundary; preserving it and refusing to launch a replacement.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            // Both callbacks return Clear because this path has no pinned content frame to
            // re-verify.
            GtsBoundWindowCloseDispatchResult closeResult = TryCloseOwnedBoundWindowGracefully(
                identity,
                ownership,
                () => GtsStalledLoaderActionBoundaryResult.Clear,
                () => GtsStalledLoaderActionBoundaryResult.Clear);
            cancellationToken.ThrowIfCancellationRequested();
            if (closeResult == GtsBoundWindowCloseDispatchResult.OutcomeUnknown)
            {
                progress?.Report("The non-responsive-session close has an unknown UI Automation outcome. The process is quarantined; no force termination or replacement launch will follow.");
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            if (closeResult == GtsBoundWindowCloseDispatchResult.RequiresSupervision)
            {
                return GtsSessionCleanupResult.RequiresSupervision;
            }

            if (closeResult != GtsBoundWindowCloseDispatchResult.Dispatched)
            {
                progress?.Report("The diagnostic browser identity changed at graceful close; preserving it and refusing to launch a replacement.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        // The wait is a fixed five seconds from now and ignores any outer deadline.
        DateTimeOffset gracefulDeadline = DateTimeOffset.UtcNow.AddSeconds(5);
        while (DateTimeOffset.UtcNow < gracefulDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetExpectedBrowserWindowPresence(expectedIdentities, out _) == GtsBrowserIdentityPresence.Absent)
            {
                break;
            }

            await Task.Delay(250, cancellationToken);
        }

        GtsBrowserIdentityPresence remainingPresence = GetExpectedBrowserWindowPresence(
                expectedIdentities,
                out IReadOnlyList<AutomationElement> remainingWindows);
        if (remainingPresence == GtsBrowserIdentityPresence.Indeterminate)
        {
            progress?.Report("The diagnostic browser identity could not be read during close verification; preserving it and refusing to launch a replacement.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        if (remainingPresence == GtsBrowserIdentityPresence.Present)
        {
            // Unreadable identities are dropped by OfType, and the length check below catches each
            // drop. Three windows with one unreadable give 2, which is not 3, so the close stops.
            GtsBrowserWindowIdentity[] stillPresentIdentities = [
                .. remainingWindows.Select(window => TryCreateBrowserWindowIdentity(window, out GtsBrowserWindowIdentity identity)
                    ? identity
                    : null)
                    .OfType<GtsBrowserWindowIdentity>()
            ];
            // After a successful reacquisition the ownership keys equal the expected set, so this
            // is the same membership rule as the frame path.
            if (remainingWindows.Count == 0
                || stillPresentIdentities.Length != remainingWindows.Count
                || stillPresentIdentities.Any(identity => !ownershipByIdentity.ContainsKey(identity)))
            {
                progress?.Report("The owned default-browser window did not close gracefully; preserving it because window ownership never authorizes a process kill.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        // Tests the same condition as the block above and is reached only after that block has
        // accounted for every remaining window.
        if (remainingPresence == GtsBrowserIdentityPresence.Present)
        {
            if (!TryReacquireOwnedSessionWindows(
                expectedIdentities,
                launchTarget,
                out _,
                out IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> exactOwnedScopes)
                || exactOwnedScopes.Values.Any(scope => scope != GtsBrowserOwnershipScope.ProcessOwned))
            {
                progress?.Report("The isolated browser process could not be revalidated exactly; preserving it instead of broadening termination authority.");
                return GtsSessionCleanupResult.NotCompleted;
            }

            // Unlike the frame path, the options are passed explicitly here: a null opaque-PID
            // allowance and the independent-exit fallback enabled.
            bool forceTerminationSucceeded = await TryKillExactOwnedBrowserProcessesAsync(
                expectedIdentities,
                progress,
                cancellationToken,
                allowOpaqueRemainingProcessIds: null,
                allowIndependentProcessExitFallback: true);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            if (!forceTerminationSucceeded)
            {
                progress?.Report(
                    "The isolated browser process could not be revalidated exactly; preserving it instead of broadening termination authority.");
                return GtsSessionCleanupResult.NotCompleted;
            }
        }

        // The loop is written inverted but keeps the same rule: two consecutive empty scans 250 ms
        // apart, or NotCompleted.
        for (int scan = 0; scan < 2; scan++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(250, cancellationToken);
            if (TryFindPotentialGtsSessionWindows(launchTarget, out IReadOnlyList<AutomationElement> stillPresent)
                && stillPresent.Count == 0)
            {
                continue;
            }

            progress?.Report("A diagnostic browser session remained after close verification; no replacement will be launched.");
            return GtsSessionCleanupResult.NotCompleted;
        }

        return GtsSessionCleanupResult.Completed;
    }

    /// <summary>
    /// Builds a one-sample liveness observation for the bound processes. Counts are per distinct
    /// (PID, start ticks) pair, not per window. Example: windows A and B in PID 10 and window C in
    /// PID 20 give two processes; if 10 responds and 20 does not, the counts are 1 and 1, and
    /// restart is permitted because no process was missed. CanSafelyRestartBrowserSession here
    /// means only that the exact identities held; the response counts are left for the policy
    /// check.
    /// </summary>
    private static GtsResumeSessionObservation ObserveBoundSessionLivenessAtCloseBoundary(
        IReadOnlySet<GtsBrowserWindowIdentity> expectedIdentities)
    {
        // Sorting by PID, start ticks and handle gives a fixed order, and the sequence comparisons
        // of the binding captures below rely on it.
        GtsBrowserWindowIdentity[] boundIdentities = [
            .. expectedIdentities.Distinct().OrderBy(identity => identity.ProcessId).ThenBy(identity => identity.ProcessStartedAtUtcTicks)
                .ThenBy(identity => identity.NativeWindowHandle)
        ];
        // An empty or unusable identity set gives an indeterminate observation rather than one
        // with zero counts.
        if (boundIdentities.Length == 0 || boundIdentities.Any(identity => !identity.IsUsable))
        {
            return CreateIndeterminateResumeSessionObservation();
        }

        // Capture the exact window-handle/PID binding first and verify it again
        // after process reads.
        IReadOnlyList<GtsBrowserWindowIdentity> initialNativeWindowBindings =
            CaptureExactNativeWindowBindings(boundIdentities);
        if (!initialNativeWindowBindings.SequenceEqual(boundIdentities))
        {
            // Early mismatch: restart is refused and the reduced binding list is returned.
            // UnknownProcessCount is 1 however many bindings were lost.
            return new GtsResumeSessionObservation(
                HasBrowserHostedSession: true,
                LoadingScreenVisible: false,
                ResponsiveProcessCount: 0,
                UnresponsiveProcessCount: 0,
                CanSafelyRestartBrowserSession: false,
                SessionIdentities: initialNativeWindowBindings,
                UnknownProcessCount: 1,
                SampleCount: 1);
        }

        int responding = 0;
        int notResponding = 0;
        int unreadableOrMissing = 0;
        // Processes that share a PID and start time are counted once, so the sum check below
        // compares processes rather than windows.
        int scopedProcessCount = boundIdentities
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct()
            .Count();
        foreach ((int processId, long startedTicks) in boundIdentities
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct())
        {
            // A PID with no running process throws from GetProcessById; that case, and access
            // failures, are counted as misses by the catch.
            try
            {
                using Process process = Process.GetProcessById(processId);
                // An exited process, or one whose start time differs, is treated as a different
                // process that reused the PID and counts as a miss.
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startedTicks)
                {
                    unreadableOrMissing++;
                    continue;
                }

                // Responding is read between two identity checks, so its answer is never credited
                // to a process that exited or was replaced during the read.
                bool responds = process.Responding;
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startedTicks)
                {
                    unreadableOrMissing++;
                    continue;
                }

                if (responds)
                {
                    responding++;
                }
                else
                {
                    notResponding++;
                }
            }
            catch
            {
                unreadableOrMissing++;
            }
        }

        // A handle that was rebound during the process reads adds one miss.
        IReadOnlyList<GtsBrowserWindowIdentity> finalNativeWindowBindings =
            CaptureExactNativeWindowBindings(boundIdentities);
        if (!finalNativeWindowBindings.SequenceEqual(boundIdentities))
        {
            unreadableOrMissing++;
        }

        // Exact identity holds only when nothing was missed and every distinct process was
        // classified as responding or not.
        bool exactProcessIdentityRetained = unreadableOrMissing == 0
            && responding + notResponding == scopedProcessCount;
        // UnknownProcessCount carries the miss count here.
        return new GtsResumeSessionObservation(
            HasBrowserHostedSession: true,
            LoadingScreenVisible: false,
            ResponsiveProcessCount: responding,
            UnresponsiveProcessCount: notResponding,
            CanSafelyRestartBrowserSession: exactProcessIdentityRetained,
            SessionIdentities: finalNativeWindowBindings,
            UnknownProcessCount: unreadableOrMissing,
            SampleCount: 1);
    }

    /// <summary>
    /// Returns, in input order, the identities whose handle is still a live window owned by the
    /// same PID. Start time is not checked here; the liveness and presence helpers compare it
    /// separately.
    /// </summary>
    private static IReadOnlyList<GtsBrowserWindowIdentity> CaptureExactNativeWindowBindings(
        IReadOnlyList<GtsBrowserWindowIdentity> expectedIdentities)
    {
        var bindings = new List<GtsBrowserWindowIdentity>(expectedIdentities.Count);
        foreach (GtsBrowserWindowIdentity identity in expectedIdentities)
        {
            try
            {
                // A zero handle cannot name a window, so it is dropped together with handles that
                // IsWindow rejects.
                nint handle = new nint(identity.NativeWindowHandle);
                // GetWindowThreadProcessId returns 0 when it fails, and that case is treated like
                // a rebound handle.
                if (handle == nint.Zero || !IsWindow(handle)
                    || GetWindowThreadProcessId(handle, out int processId) == 0
                    || processId != identity.ProcessId)
                {
                    continue;
                }

                bindings.Add(identity);
            }
            catch
            {
                // A missing/rebound HWND fails closed by removing it from the proven set.
            }
        }

        return bindings;
    }

    /// <summary>
    /// Succeeds only when discovery yields exactly the expected identities. Every candidate must
    /// give an identity, belong to the expected set, have readable ownership and a scope other than
    /// ObservedOnly. A single extra or unreadable window fails the whole call instead of being
    /// skipped. Every failure returns empty outputs.
    /// </summary>
    private bool TryReacquireOwnedSessionWindows(
        IReadOnlySet<GtsBrowserWindowIdentity> expectedIdentities,
        string launchTarget,
        out IReadOnlyList<AutomationElement> windows,
        out IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> ownershipByIdentity)
    {
        var discovered = new List<AutomationElement>();
        var ownership = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
        // Discovery runs fresh here, so each call sees the current windows rather than a cached
        // list.
        foreach (AutomationElement candidate in FindLikelyGtsBrowserSessionWindows(launchTarget))
        {
            if (!TryCreateBrowserWindowIdentity(candidate, out GtsBrowserWindowIdentity candidateIdentity)
                || !expectedIdentities.Contains(candidateIdentity)
                || !TryIsAutomationOwnedBrowserWindow(candidate, out bool isOwnedCandidate))
            {
                windows = [];
                ownershipByIdentity = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
                return false;
            }

            GtsBrowserOwnershipScope ownershipScope = GetBrowserOwnershipScope(candidate, launchTarget);
            if (ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
            {
                windows = [];
                ownershipByIdentity = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
                return false;
            }

            discovered.Add(candidate);
            ownership[candidateIdentity] = ownershipScope;
        }

        // Count and SetEquals together demand an exact match. Expected {A, B} with only A found
        // gives 1, which is not 2, so the call returns false.
        if (ownership.Count != expectedIdentities.Count || !expectedIdentities.SetEquals(ownership.Keys))
        {
            windows = [];
            ownershipByIdentity = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
            return false;
        }

        windows = discovered;
        ownershipByIdentity = ownership;
        return true;
    }

    /// <summary>
    /// Reports Present when any expected handle is a live window owned by the expected PID, whose
    /// process is running with the same start time. A closed handle, a rebound handle or a changed
    /// start time counts that identity as gone. Unreadable reads only lift the result from Absent
    /// to Indeterminate, and Present always wins. Example: X closed and Y throwing gives
    /// Indeterminate; X present and Y throwing gives Present.
    /// </summary>
    private static GtsBrowserIdentityPresence GetExpectedBrowserWindowPresence(
        IReadOnlySet<GtsBrowserWindowIdentity> expectedIdentities,
        out IReadOnlyList<AutomationElement> windows)
    {
        var discovered = new List<AutomationElement>();
        GtsBrowserIdentityPresence presence = GtsBrowserIdentityPresence.Absent;
        foreach (GtsBrowserWindowIdentity expected in expectedIdentities)
        {
            try
            {
                nint handle = new nint(expected.NativeWindowHandle);
                if (handle == nint.Zero || !IsWindow(handle))
                {
                    continue;
                }

                // When the handle is live but its owner cannot be read, the window's state is
                // unknown, not closed.
                if (GetWindowThreadProcessId(handle, out int processIdForHandle) == 0 || processIdForHandle <= 0)
                {
                    if (presence == GtsBrowserIdentityPresence.Absent)
                    {
                        presence = GtsBrowserIdentityPresence.Indeterminate;
                    }

                    continue;
                }

                // The handle now belongs to another process, so the original window is treated as
                // closed.
                if (processIdForHandle != expected.ProcessId)
                {
                    continue;
                }

                using Process process = Process.GetProcessById(processIdForHandle);
                // A process that has exited while its handle still passes IsWindow cannot be
                // classified either way.
                if (process.HasExited)
                {
                    if (presence == GtsBrowserIdentityPresence.Absent)
                    {
                        presence = GtsBrowserIdentityPresence.Indeterminate;
                    }

                    continue;
                }

                long startedTicks = process.StartTime.ToUniversalTime().Ticks;
                if (startedTicks != expected.ProcessStartedAtUtcTicks)
                {
                    continue;
                }

                // Present is set before the UI Automation lookup, so a failed element lookup
                // cannot hide a live window. Present may therefore come back with an empty window
                // list.
                presence = GtsBrowserIdentityPresence.Present;
                try
                {
                    AutomationElement candidate = AutomationElement.FromHandle(handle);
                    if (TryCreateBrowserWindowIdentity(candidate, out GtsBrowserWindowIdentity id)
                        && id == expected)
                    {
                        discovered.Add(candidate);
                    }
                }
                catch { }
            }
            catch
            {
                if (presence == GtsBrowserIdentityPresence.Absent)
                {
                    presence = GtsBrowserIdentityPresence.Indeterminate;
                }
            }
        }

        windows = discovered;
        return presence;
    }

    /// <summary>
    /// Checks only the processes behind the expected identities, once per distinct PID and start
    /// time. A process that is missing, has exited or has a different start time counts as gone.
    /// Other read failures give Indeterminate unless some process is already Present. Each Process
    /// object is disposed in finally, whichever branch ran.
    /// </summary>
    private static GtsBrowserIdentityPresence GetExpectedBrowserProcessPresence(
        IReadOnlySet<GtsBrowserWindowIdentity> expectedIdentities)
    {
        GtsBrowserIdentityPresence presence = GtsBrowserIdentityPresence.Absent;
        foreach ((int processId, long startTicks) in expectedIdentities
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct())
        {
            Process? process = null;
            try
            {
                process = Process.GetProcessById(processId);
                if (process.HasExited)
                {
                    continue;
                }

                if (process.StartTime.ToUniversalTime().Ticks != startTicks)
                {
                    continue;
                }

                presence = GtsBrowserIdentityPresence.Present;
            }
            catch (ArgumentException)
            {
                // The kernel object is already gone.
            }
            catch
            {
                if (presence == GtsBrowserIdentityPresence.Absent)
                {
                    presence = GtsBrowserIdentityPresence.Indeterminate;
                }
            }
            finally
            {
                process?.Dispose();
            }
        }

        return presence;
    }

    /// <summary>
    /// Captures one identity per window. Any unreadable identity, or two windows giving the same
    /// identity, fails with an empty set. Empty input succeeds with an empty set.
    /// </summary>
    private static bool TryCaptureBrowserWindowIdentitySet(
        IEnumerable<AutomationElement> windows,
        out IReadOnlySet<GtsBrowserWindowIdentity> identities)
    {
        HashSet<GtsBrowserWindowIdentity> captured = [];
        foreach (AutomationElement window in windows)
        {
            if (!TryCreateBrowserWindowIdentity(window, out GtsBrowserWindowIdentity identity)
                || !captured.Add(identity))
            {
                identities = new HashSet<GtsBrowserWindowIdentity>();
                return false;
            }
        }

        identities = captured;
        return true;
    }
}
