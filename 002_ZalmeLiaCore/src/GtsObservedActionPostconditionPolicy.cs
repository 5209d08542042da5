/*
 * Decides whether one observation response proves a server-login destination window, and returns
 * that window with a workflow screen mapped from its observed screen. One method judges the
 * response alone; the other judges it against a pending "OpenServerLogin" receipt dispatched
 * before the observation. Both require a complete, untruncated inventory and traversal. Both also
 * require exactly one responsive, single-tab, login-origin window on a username-entry or
 * connect-to-vehicle screen, whose identity appears among the browser windows. Windows are
 * compared by process id, process start ticks and native handle.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Selects only a server-login destination proven uniquely, coherently,
/// and publicly by the same agent response. Retained pre-action expectations
/// and old successful observations cannot manufacture that proof.
/// </summary>
internal static class GtsObservedActionPostconditionPolicy
{
    /// <summary>
    /// Succeeds only when the response holds exactly two windows: the login window and one
    /// configured-origin companion on the server-login screen in the same process instance.
    /// </summary>
    internal static bool TrySelectEstablishedServerLoginDestination(
        GtsObservationResponse response,
        out GtsObservationWindow? destination,
        out GtsWorkflowScreen destinationScreen)
    {
        ArgumentNullException.ThrowIfNull(response);

        destination = null;
        destinationScreen = GtsWorkflowScreen.Unknown;
        // Any partial, truncated or non-two-window response fails before the windows are
        // inspected, and the out values stay null and Unknown.
        if (response.Outcome != GtsObservationOutcome.Complete
            || !response.InventoryComplete
            || !response.TraversalComplete
            || response.Truncated
            || response.Windows.Count != 2)
        {
            return false;
        }

        // Unlike the receipt-based method, this filter also requires the login title kind, so a
        // login-origin window with another title kind does not count.
        var exactlyOneAuthentic = response.Windows.Where(window =>
            window.Origin == GtsObservedOrigin.SelrozoLogin
            && window.TitleKind == GtsObservedTitleKind.SelrozoLogin
            && window.HasExactlyOneBrowserTab
            && window.Liveness == GtsObservedProcessLiveness.Responsive
            && !window.ScreenAmbiguous
            && window.Screen is GtsObservedScreen.UsernameEntry
                or GtsObservedScreen.ConnectToVehicle).ToArray();
        if (exactlyOneAuthentic.Length != 1)
        {
            return false;
        }

        var selected = exactlyOneAuthentic[0];
        var selectedIdentity = Identity(selected);
        // The companion must share both process id and start ticks with the selected window, so a
        // restarted process reusing the same id does not qualify.
        var companions = response.Windows.Where(window =>
            Identity(window) != selectedIdentity
            && window.ProcessId == selected.ProcessId
            && window.ProcessStartedAtUtcTicks == selected.ProcessStartedAtUtcTicks
            && window.Origin == GtsObservedOrigin.ConfiguredGts
            && window.HasExactlyOneBrowserTab
            && window.Liveness == GtsObservedProcessLiveness.Responsive
            && !window.ScreenAmbiguous
            && window.Screen == GtsObservedScreen.ServerLogin).ToArray();
        if (companions.Length != 1)
        {
            return false;
        }

        // Counting instead of testing membership makes a duplicated browser-window entry fail:
        // each of the two identities must appear exactly once.
        var browserWindowCounts = response.BrowserWindows
            .Select(window => new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle))
            .GroupBy(identity => identity)
            .ToDictionary(group => group.Key, group => group.Count());
        if (!browserWindowCounts.TryGetValue(selectedIdentity, out var selectedCount)
            || selectedCount != 1
            || !browserWindowCounts.TryGetValue(Identity(companions[0]), out var companionCount)
            || companionCount != 1)
        {
            return false;
        }

        destination = selected;
        // ConnectToVehicle maps to ServerLoginCompleted, and UsernameEntry maps to ServerLogin,
        // because the filter above admits only these two screens.
        destinationScreen = selected.Screen == GtsObservedScreen.ConnectToVehicle
            ? GtsWorkflowScreen.ServerLoginCompleted
            : GtsWorkflowScreen.ServerLogin;
        return true;
    }

    /// <summary>
    /// Succeeds only when the response shows the receipt's server-login action took effect after
    /// dispatch; an observation timestamp equal to the dispatch time fails.
    /// </summary>
    internal static bool TrySelectServerLoginDestination(
        GtsObservedActionReceipt pending,
        GtsObservationResponse response,
        out GtsObservationWindow? destination,
        out GtsWorkflowScreen destinationScreen)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(response);

        destination = null;
        destinationScreen = GtsWorkflowScreen.Unknown;
        if (pending.Screen != GtsWorkflowScreen.ServerLogin
            || pending.Origin != GtsObservedOrigin.ConfiguredGts
            || !string.Equals(pending.Action, "OpenServerLogin", StringComparison.Ordinal)
            || response.Outcome != GtsObservationOutcome.Complete
            || !response.InventoryComplete
            || !response.TraversalComplete
            || response.Truncated
            || response.ObservedAtUtc <= pending.DispatchedAtUtc)
        {
            return false;
        }

        // No title-kind check here; origin, tab count, liveness and screen decide eligibility.
        var exactlyOneAuthentic = response.Windows.Where(window =>
            window.Origin == GtsObservedOrigin.SelrozoLogin
            && window.HasExactlyOneBrowserTab
            && window.Liveness == GtsObservedProcessLiveness.Responsive
            && !window.ScreenAmbiguous
            && window.Screen is GtsObservedScreen.UsernameEntry
                or GtsObservedScreen.ConnectToVehicle).ToArray();
        if (exactlyOneAuthentic.Length != 1)
        {
            return false;
        }

        var selected = exactlyOneAuthentic[0];
        var selectedIdentity = Identity(selected);
        // The login window must belong to the same process instance as the receipt's window, but
        // its native handle may differ.
        if (selectedIdentity.ProcessId != pending.Identity.ProcessId
            || selectedIdentity.ProcessStartedAtUtcTicks != pending.Identity.ProcessStartedAtUtcTicks)
        {
            return false;
        }

        // A different handle counts only as a newly opened window: the baseline must exist, must
        // contain the original window, and must not already contain the new one.
        if (selectedIdentity != pending.Identity)
        {
            var baseline = pending.BrowserWindowBaseline;
            if (baseline == null
                || !baseline.Contains(pending.Identity)
                || baseline.Contains(selectedIdentity))
            {
                return false;
            }
        }

        // When the login window is new, the original configured server-login window must still be
        // present and healthy, or the result fails.
        var oldAuthenticExists = response.Windows.Any(window =>
            Identity(window) == pending.Identity
            && window.Origin == GtsObservedOrigin.ConfiguredGts
            && window.HasExactlyOneBrowserTab
            && window.Liveness == GtsObservedProcessLiveness.Responsive
            && !window.ScreenAmbiguous
            && window.Screen == GtsObservedScreen.ServerLogin);
        if (selectedIdentity != pending.Identity && !oldAuthenticExists)
        {
            return false;
        }

        // Every window other than the selected one must be the receipt's original window in a
        // healthy server-login state, so any unrelated window in the response fails the check.
        var commandLayer = response.Windows.All(window =>
        {
            var identity = Identity(window);
            if (identity == selectedIdentity)
            {
                return true;
            }
            return identity == pending.Identity
                && window.Origin == GtsObservedOrigin.ConfiguredGts
                && window.HasExactlyOneBrowserTab
                && window.Liveness == GtsObservedProcessLiveness.Responsive
                && !window.ScreenAmbiguous
                && window.Screen == GtsObservedScreen.ServerLogin;
        });
        // A set is used, so only presence of the selected window is checked here, not duplicate
        // entries.
        var browserWindowIdentities = response.BrowserWindows
            .Select(window => new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle))
            .ToHashSet();
        if (!commandLayer || !browserWindowIdentities.Contains(selectedIdentity))
        {
            return false;
        }

        destination = selected;
        destinationScreen = selected.Screen == GtsObservedScreen.ConnectToVehicle
            ? GtsWorkflowScreen.ServerLoginCompleted
            : GtsWorkflowScreen.ServerLogin;
        return true;
    }

    /// <summary>
    /// Builds the process-id, start-ticks and native-handle key that both methods compare with ==
    /// and use for lookups.
    /// </summary>
    private static GtsBrowserWindowIdentity Identity(GtsObservationWindow window) => new(
        window.ProcessId,
        window.ProcessStartedAtUtcTicks,
        window.NativeWindowHandle);
}
