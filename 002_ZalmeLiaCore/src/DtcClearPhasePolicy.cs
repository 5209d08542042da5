/*
 * Decides how far a DTC clear phase can be shown to have completed by matching prompt-dispatch log
 * entries and screen observations against one process/window session. Evaluate narrows the entries
 * to a run, pairs the clear confirmation and the refresh prompt with their dispatch returns, and
 * builds a receipt. That receipt gets a verified destination only when a single-window
 * health-check-result observation, taken after those returns, matches the session and VIN.
 * IsBoundObservation, ResultSession and IsScanTransition apply the same single-window checks.
 * RequireConfiguredCompletion and WithLegacyAutomaticRefresh then adjust a receipt for the legacy
 * GTS workflow profile.
 */
using System.Text.Json.Serialization;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Record equality covers process id, start ticks and window handle, so sessions are compared with
/// == throughout the policy.
/// </summary>
public sealed record DtcClearSessionBinding
{
    public int ProcessId { get; init; }
    public long ProcessStartedUtcTicks { get; init; }
    public long WindowHandle { get; init; }

    /// <summary>
    /// Parameter names match the property names so System.Text.Json can bind constructor arguments
    /// when deserializing.
    /// </summary>
    [JsonConstructor]
    public DtcClearSessionBinding(int ProcessId, long ProcessStartedUtcTicks, long WindowHandle)
    {
        this.ProcessId = ProcessId;
        this.ProcessStartedUtcTicks = ProcessStartedUtcTicks;
        this.WindowHandle = WindowHandle;
    }

    /// <summary>
    /// A zero or negative process id or start tick count fails, as does a tick count above
    /// DateTime.MaxValue.Ticks or a zero window handle.
    /// </summary>
    public bool IsValid => ProcessId > 0 &&
        ProcessStartedUtcTicks > 0 && ProcessStartedUtcTicks <= DateTime.MaxValue.Ticks && WindowHandle != 0;

    /// <summary>
    /// Lets callers write var (pid, ticks, handle) = binding.
    /// </summary>
    public void Deconstruct(out int ProcessId, out long ProcessStartedUtcTicks, out long WindowHandle)
    {
        ProcessId = this.ProcessId;
        ProcessStartedUtcTicks = this.ProcessStartedUtcTicks;
        WindowHandle = this.WindowHandle;
    }
}

internal static class DtcClearPhasePolicy
{
    /// <summary>
    /// The receipt comes back unchanged unless a refresh was requested, its release selects the
    /// legacy profile, and legacy completion was not accepted. Only in that case is the destination
    /// reset to Unverified with no verification time.
    /// </summary>
    internal static DtcClearPhaseReceipt RequireConfiguredCompletion(
        DtcClearPhaseReceipt receipt, bool refreshRequested, bool legacyCompletionAccepted)
    {
        if (!refreshRequested ||
            GtsVersionPolicy.Select(receipt.GtsRelease) != GtsWorkflowProfile.LegacyThrough20260300102 ||
            legacyCompletionAccepted)
            return receipt;
        return receipt with
        {
            Destination = DtcClearDestination.Unverified,
            DestinationVerifiedAtUtc = null
        };
    }

    /// <summary>
    /// Needs a complete, untruncated, single-window observation of a responsive configured-GTS
    /// window with one tab, an unambiguous screen and no reload prompt. Its identity must equal the
    /// session and appear among the browser windows. Screen and progress are not checked here.
    /// </summary>
    internal static bool IsBoundObservation(GtsObservationResponse response, DtcClearSessionBinding session)
    {
        if (response.Outcome != GtsObservationOutcome.Complete ||
            !response.InventoryComplete || !response.TraversalComplete || response.Truncated ||
            response.LoaderStatus != null || response.ContentProviderUnavailable.Count != 0 ||
            response.Windows.Count != 1)
            return false;
        // The index is in range because the guard above requires exactly one window.
        var window = response.Windows[0];
        return window is not null && window.Origin == GtsObservedOrigin.ConfiguredGts &&
            window.HasExactlyOneBrowserTab && window.Liveness == GtsObservedProcessLiveness.Responsive &&
            !window.ScreenAmbiguous && !window.ReloadPromptEvidenceIndeterminate &&
            window.ReloadPrompt is null &&
            session == new DtcClearSessionBinding(
                window.ProcessId, window.ProcessStartedAtUtcTicks, window.NativeWindowHandle) &&
            response.BrowserWindows.Any(browser => browser.ProcessId == window.ProcessId &&
                browser.ProcessStartedAtUtcTicks == window.ProcessStartedAtUtcTicks &&
                browser.NativeWindowHandle == window.NativeWindowHandle);
    }

    internal static bool IsScanTransition(
        DtcClearPhaseReceipt receipt, GtsObservationResponse response)
    {
        // The refresh return time takes precedence, so the transition must follow the later
        // dispatch. With the confirmation returned at t=0 and the refresh at t=5, an observation
        // at t=3 is rejected.
        var clearReturn = receipt.RefreshResponseDispatchedAtUtc ?? receipt.ClearConfirmationDispatchedAtUtc;
        if (!receipt.ClearConfirmationDispatched || clearReturn is null ||
            response.ObservedAtUtc <= clearReturn || !IsBoundObservation(response, receipt.Session))
            return false;
        var window = response.Windows[0];
        // A running health check counts as a transition whether or not the screen has been
        // identified yet.
        return window.ProgressKind == GtsObservedProgressKind.HealthCheck &&
            window.Screen is GtsObservedScreen.Unknown or GtsObservedScreen.HealthCheckResult;
    }

    /// <summary>
    /// Gates the scan-transition test on the release selecting the legacy profile.
    /// </summary>
    internal static bool IsLegacyScanTransition(
        DtcClearPhaseReceipt receipt, string release, GtsObservationResponse response) =>
        GtsVersionPolicy.Select(release) == GtsWorkflowProfile.LegacyThrough20260300102 &&
        IsScanTransition(receipt, response);

    internal static DtcClearPhaseReceipt WithLegacyAutomaticRefresh(
        DtcClearPhaseReceipt receipt, string release, GtsObservationResponse? scanTransition,
        bool configuredCompletionAccepted, DtcClearDestinationObservation? destination)
    {
        // Every condition must hold, or the receipt is returned unchanged. This includes an
        // unresolved refresh choice, a legacy scan transition, accepted completion, and a verified
        // header whose result session and VIN match the receipt. The destination must also be
        // observed strictly after the transition.
        if (GtsVersionPolicy.Select(release) != GtsWorkflowProfile.LegacyThrough20260300102 ||
            !receipt.ClearConfirmationDispatched ||
            receipt.RefreshChoice != DtcClearRefreshChoice.Unresolved ||
            scanTransition is null || !IsLegacyScanTransition(receipt, release, scanTransition) ||
            !configuredCompletionAccepted ||
            destination is null ||
            !destination.HeaderVerified ||
            ResultSession(destination.Response) != receipt.Session ||
            destination.VehicleVin != receipt.VehicleVin ||
            destination.Response.ObservedAtUtc <= scanTransition.ObservedAtUtc)
            return receipt;
        // Records the legacy path: completion verified, refresh made automatically with no refresh
        // response counted as dispatched, and the transition and destination times kept.
        return receipt with
        {
            ClearCompletionVerified = true,
            RefreshChoice = DtcClearRefreshChoice.LegacyAutomaticRefresh,
            RefreshResponseDispatched = false,
            LegacyScanTransitionVerified = true,
            GtsRelease = release,
            ScanTransitionObservedAtUtc = scanTransition.ObservedAtUtc,
            Destination = DtcClearDestination.RefreshedHealthCheckResult,
            DestinationVerifiedAtUtc = destination.Response.ObservedAtUtc
        };
    }

    /// <summary>
    /// Stricter than IsBoundObservation: it also requires the health-check-result screen with no
    /// progress kind or text. It returns the binding only if it is valid and a browser window has
    /// the same identity, and null otherwise.
    /// </summary>
    internal static DtcClearSessionBinding? ResultSession(GtsObservationResponse? response)
    {
        if (response is null || response.Outcome != GtsObservationOutcome.Complete ||
            !response.InventoryComplete || !response.TraversalComplete || response.Truncated ||
            response.LoaderStatus != null || response.ContentProviderUnavailable.Count != 0 ||
            response.Windows.Count != 1)
            return null;
        var window = response.Windows[0];
        if (window is null || window.Origin != GtsObservedOrigin.ConfiguredGts ||
            !window.HasExactlyOneBrowserTab || window.Liveness != GtsObservedProcessLiveness.Responsive ||
            window.Screen != GtsObservedScreen.HealthCheckResult || window.ScreenAmbiguous ||
            window.ProgressKind != GtsObservedProgressKind.None || window.ProgressText != null ||
            window.ReloadPromptEvidenceIndeterminate || window.ReloadPrompt != null) return null;
        var binding = new DtcClearSessionBinding(
            window.ProcessId, window.ProcessStartedAtUtcTicks, window.NativeWindowHandle);
        return binding.IsValid && response.BrowserWindows.Any(browser =>
            browser.ProcessId == binding.ProcessId &&
            browser.ProcessStartedAtUtcTicks == binding.ProcessStartedUtcTicks &&
            browser.NativeWindowHandle == binding.WindowHandle) ? binding : null;
    }

    internal static DtcClearPhaseReceipt Evaluate(
        Guid runId, DtcClearSessionBinding session, string vehicleVin,
        IReadOnlyList<DtcClearPromptEntry> entries,
        DtcClearDestinationObservation? destination = null,
        GtsObservationResponse? scanTransition = null)
    {
        // A null identity never matches, and a matching identity must equal the session on all
        // three fields.
        bool Current(DtcClearPromptIdentity? identity) => identity is not null &&
            identity.ProcessId == session.ProcessId &&
            identity.ProcessStartedUtcTicks == session.ProcessStartedUtcTicks &&
            identity.WindowHandle == session.WindowHandle;
        // Each FirstOrDefault below takes the earliest match in list order, so the order of the
        // entries decides which dispatch is used.
        var relevant = entries.Where(entry => entry.RunId == runId).ToArray();
        // Only a before-dispatch entry on the bound session, with the confirmation purpose and one
        // of the accepted button names, counts.
        var confirmation = relevant.FirstOrDefault(entry => entry.Stage == "before-dispatch" &&
            Current(entry.Identity) && entry.Identity!.Purpose == "dtc-clear-confirmation" &&
            entry.Identity.ButtonName is "Yes" or "OK" or "Next" or "Continue");
        // The return must carry the same ActionId and report DispatchReturned, at or after the
        // confirmation time.
        var confirmationReturn = confirmation is null ? null : relevant.FirstOrDefault(entry =>
            entry.ActionId == confirmation.ActionId && entry.Stage == "after-dispatch" &&
            entry.DispatchReturned == true && entry.AtUtc >= confirmation.AtUtc);
        // Completion is a post-clear refresh prompt seen after the confirmation returned, whether
        // it was only observed or about to be dispatched.
        var completion = confirmationReturn is null ? null : relevant.FirstOrDefault(entry =>
            entry.Stage is "observed-clear-completion" or "before-dispatch" &&
            entry.AtUtc > confirmationReturn.AtUtc && Current(entry.Identity) &&
            GtsDtcClearPromptText.IsPostClearRefresh(entry.Identity!.Body));
        // Unlike completion, the refresh prompt must be a dispatch, so that its button gives the
        // choice.
        var refresh = confirmationReturn is null ? null : relevant.FirstOrDefault(entry =>
            entry.Stage == "before-dispatch" && entry.AtUtc > confirmationReturn.AtUtc &&
            Current(entry.Identity) && GtsDtcClearPromptText.IsPostClearRefresh(entry.Identity!.Body));
        var refreshReturn = refresh is null ? null : relevant.FirstOrDefault(entry =>
            entry.ActionId == refresh.ActionId && entry.Stage == "after-dispatch" &&
            entry.DispatchReturned == true && entry.AtUtc >= refresh.AtUtc);
        // Any other button, or no refresh entry at all, leaves the choice Unresolved.
        var choice = refresh?.Identity?.ButtonName switch
        {
            "Yes" => DtcClearRefreshChoice.Refresh,
            "No" => DtcClearRefreshChoice.Decline,
            _ => DtcClearRefreshChoice.Unresolved
        };
        // The receipt starts Unverified so that IsScanTransition can read its dispatch times
        // before the destination is decided.
        var receipt = new DtcClearPhaseReceipt(runId, confirmationReturn is not null,
            completion is not null, choice, refreshReturn is not null,
            DtcClearDestination.Unverified, session, vehicleVin, null)
        {
            ClearConfirmationDispatchedAtUtc = confirmation?.AtUtc,
            RefreshResponseDispatchedAtUtc = refreshReturn?.AtUtc
        };
        var scanTransitionBound = scanTransition is not null && IsScanTransition(receipt, scanTransition);
        // Decline only needs a matching result after the refresh return. Refresh also needs a
        // bound scan transition and a result after it: with the refresh at t=5 and the transition
        // at t=8, a result at t=7 fails.
        var destinationBound = refreshReturn is not null && choice != DtcClearRefreshChoice.Unresolved &&
            destination is not null &&
            destination.HeaderVerified &&
            ResultSession(destination.Response) == session &&
            DtcClearPhaseReceipt.IsFullVin(vehicleVin) &&
            destination.VehicleVin == vehicleVin &&
            destination.Response.ObservedAtUtc > refreshReturn.AtUtc &&
            (choice == DtcClearRefreshChoice.Decline ||
            (scanTransitionBound && destination.Response.ObservedAtUtc > scanTransition!.ObservedAtUtc));
        // A bound destination maps Refresh to the refreshed result and Decline to the declined
        // result. An unbound one stays Unverified with its time cleared.
        return receipt with
        {
            Destination = destinationBound ? choice == DtcClearRefreshChoice.Refresh ?
                DtcClearDestination.RefreshedHealthCheckResult : DtcClearDestination.DeclinedHealthCheckResult :
                DtcClearDestination.Unverified,
            DestinationVerifiedAtUtc = destinationBound ? destination!.Response.ObservedAtUtc : null,
            ScanTransitionObservedAtUtc = scanTransitionBound ? scanTransition!.ObservedAtUtc : null
        };
    }
}
