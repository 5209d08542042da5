/*
 * Turns a read-only snapshot of GTS browser windows into decisions for the login automator. It
 * decides whether the automator may own the observed browser session, which single workflow screen
 * is showing, and whether vehicle-connection or health-check progress is visible. It also builds
 * the results reported when observation or the page-content provider fails. Windows are identified
 * by process id, process start ticks and native window handle together, so a reused id or handle
 * counts as a different window. Ownership state (active lease, generation, acquisition deadline,
 * launch target) is read and written here only under _browserOwnershipGate.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Builds a candidate from the window's evidence, then under the gate either revalidates the
    /// lease already held or tries to acquire a new one. The result is ObservedOnly whenever
    /// acquisition is not open.
    /// </summary>
    private GtsBrowserOwnershipScope GetBrowserOwnershipScope(
        GtsObservationWindow window,
        string launchTarget)
    {
        GtsBrowserWindowIdentity identity = new(
            window.ProcessId,
            window.ProcessStartedAtUtcTicks,
            window.NativeWindowHandle);
        GtsObservationTargetEnvironment environment = IsLocalMockLaunchTarget(launchTarget)
            ? GtsObservationTargetEnvironment.LocalMock
            : GtsObservationTargetEnvironment.RealLocalGts;
        // Evidence counts as identified only when the origin is ConfiguredGts or SelrozoLogin and
        // at least one of screen or title kind was recognized; an unknown screen with a known
        // title still qualifies.
        bool hasIdentifiedBrowserEvidence =
            (window.Origin is GtsObservedOrigin.ConfiguredGts or GtsObservedOrigin.SelrozoLogin) &&
            (window.Screen != GtsObservedScreen.Unknown ||
             window.TitleKind != GtsObservedTitleKind.Unknown) &&
            environment is GtsObservationTargetEnvironment.LocalMock or GtsObservationTargetEnvironment.RealLocalGts;
        // Match, tab-count and profile evidence are passed separately so the ownership policy can
        // weigh each on its own.
        GtsBrowserSessionCandidate candidate = new(
            identity,
            hasIdentifiedBrowserEvidence
                ? GtsBrowserCandidateMatch.Exact
                : GtsBrowserCandidateMatch.None,
            window.HasExactlyOneBrowserTab
                ? GtsBrowserTabCountEvidence.ExactlyOne
                : GtsBrowserTabCountEvidence.NotExactlyOne,
            HasExactDedicatedProfileEvidence(window));

        lock (_browserOwnershipGate)
        {
            // A held lease takes precedence over acquisition. Revalidation uses the current
            // candidate and time, and a drop to ObservedOnly discards the lease so the next call
            // goes through the acquisition checks again.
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

            // Acquisition needs a positive generation, a deadline not yet reached, and a recorded
            // launch target equal to this one ignoring case; for example "C:\Gts\Start.url"
            // matches "c:\gts\start.url", while a blank recorded target never matches.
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

            // Only a lease that grants ownership is stored. A non-granting scope is returned
            // without being stored, so later calls evaluate again until the deadline.
            var lease = _browserSessionOwnership.Evaluate(
                _browserOwnershipGeneration,
                candidate,
                DateTimeOffset.UtcNow);
            if (lease.GrantsOwnership)
            {
                _activeBrowserOwnershipLease = lease;
            }
            return lease.Scope;
        }
    }

    /// <summary>
    /// Trusts the window's own profile flag first; otherwise inspects the live process. Any
    /// exception, such as a process that has already exited, gives false.
    /// </summary>
    private static bool HasExactDedicatedProfileEvidence(GtsObservationWindow window)
    {
        if (window.HasExactDedicatedProfileEvidence)
        {
            return true;
        }

        try
        {
            using var process = Process.GetProcessById(window.ProcessId);
            // Touching SafeHandle opens the process now, so a process that cannot be opened throws
            // into the catch instead of being checked.
            _ = process.SafeHandle;
            // The identity check runs both before and after reading the command line, so a process
            // that exits and has its id reused in between is not accepted.
            return IsExactProcessHandle(process, window.ProcessId, window.ProcessStartedAtUtcTicks) &&
                   TryGetProcessCommandLine(window.ProcessId, out var commandLine) &&
                   HasExactAutomationBrowserProfileCommandLine(commandLine) &&
                   IsExactProcessHandle(process, window.ProcessId, window.ProcessStartedAtUtcTicks);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Loader windows are ignored, and the rest are reduced to distinct (screen, ambiguous) pairs.
    /// Two unambiguous MainMenu windows collapse to one pair and succeed, while MainMenu plus an
    /// ambiguous MainMenu leaves two pairs and fails as ambiguous.
    /// </summary>
    private static bool TryGetObservedWorkflowScreen(
        GtsObservationResponse response,
        out GtsWorkflowScreen screen,
        out bool ambiguous)
    {
        var observations = response.Windows
            .Where(window => window.Screen != GtsObservedScreen.Loader)
            .Select(window => (window.Screen, window.ScreenAmbiguous))
            .Distinct()
            .ToArray();
        // An empty window list, or one with only loaders, leaves zero pairs; the method then fails
        // with ambiguous false.
        if (observations.Length != 1 ||
            !TryMapObservedScreen(observations[0].Screen, out screen))
        {
            screen = GtsWorkflowScreen.Unknown;
            // Ambiguous is set when more than one distinct pair remains, or the single pair is
            // flagged, even if its screen could not be mapped.
            ambiguous = observations.Length > 1 ||
                        observations.Any(value => value.ScreenAmbiguous);
            return false;
        }

        // A mapped but ambiguous screen keeps its value in screen while the method returns false,
        // so callers can still read it.
        ambiguous = observations[0].ScreenAmbiguous;
        return !ambiguous;
    }

    private static bool TryMapObservedScreen(
        GtsObservedScreen observed,
        out GtsWorkflowScreen screen)
    {
        // Each listed observed screen maps to the workflow screen of the same name; Loader and any
        // unlisted value fall to Unknown, which the method treats as failure.
        screen = observed switch
        {
            GtsObservedScreen.ServerLogin => GtsWorkflowScreen.ServerLogin,
            GtsObservedScreen.UsernameEntry => GtsWorkflowScreen.UsernameEntry,
            GtsObservedScreen.PasswordEntry => GtsWorkflowScreen.PasswordEntry,
            GtsObservedScreen.MfaEmailDelivery => GtsWorkflowScreen.MfaEmailDelivery,
            GtsObservedScreen.MfaCodePrompt => GtsWorkflowScreen.MfaCodePrompt,
            GtsObservedScreen.ConnectToVehicle => GtsWorkflowScreen.ConnectToVehicle,
            GtsObservedScreen.VehicleConnection => GtsWorkflowScreen.VehicleConnection,
            GtsObservedScreen.VehicleVinWizard => GtsWorkflowScreen.VehicleVinWizard,
            GtsObservedScreen.BatteryVoltageLowWizard => GtsWorkflowScreen.BatteryVoltageLowWizard,
            GtsObservedScreen.MainMenu => GtsWorkflowScreen.MainMenu,
            GtsObservedScreen.HealthCheckCompletionPrompt => GtsWorkflowScreen.HealthCheckCompletionPrompt,
            GtsObservedScreen.HealthCheckPreparation => GtsWorkflowScreen.HealthCheckPreparation,
            GtsObservedScreen.HealthCheckResult => GtsWorkflowScreen.HealthCheckResult,
            GtsObservedScreen.LicenseCaution => GtsWorkflowScreen.LicenseCaution,
            GtsObservedScreen.UserInformationUnavailablePrompt => GtsWorkflowScreen.UserInformationUnavailablePrompt,
            GtsObservedScreen.UserConfiguration => GtsWorkflowScreen.UserConfiguration,
            GtsObservedScreen.HealthCheckReusePrompt => GtsWorkflowScreen.HealthCheckReusePrompt,
            GtsObservedScreen.RobCollectionFailurePrompt => GtsWorkflowScreen.RobCollectionFailurePrompt,
            GtsObservedScreen.DtcClearInterimPrompt => GtsWorkflowScreen.DtcClearInterimPrompt,
            GtsObservedScreen.ExistingSessionExitMenu => GtsWorkflowScreen.ExistingSessionExitMenu,
            GtsObservedScreen.ReturnToHomeConfirmation => GtsWorkflowScreen.ReturnToHomeConfirmation,
            _ => GtsWorkflowScreen.Unknown,
        };
        return screen is not GtsWorkflowScreen.Unknown;
    }

    /// <summary>
    /// Reduces the policy's disposition to three probe outcomes. Only a reviewed responsive window
    /// yields Observed with a filled probe; every other outcome carries an empty probe for the same
    /// state kind.
    /// </summary>
    private static GtsResumeProgressProbeStatus TryGetProgressObservation(
        GtsObservationResponse response,
        GtsResumeProgressStateKind stateKind,
        out GtsResumeProgressProbe observation)
    {
        var expectedKind = stateKind == GtsResumeProgressStateKind.VehicleConnection
            ? GtsObservedProgressKind.VehicleConnection
            : GtsObservedProgressKind.HealthCheck;

        var disposition = GtsObservedProgressPolicy.Classify(
            response,
            expectedKind,
            out var window);
        if (disposition == GtsObservedProgressCandidateDisposition.Indeterminate)
        {
            observation = EmptyResumeProgressProbe(stateKind);
            return GtsResumeProgressProbeStatus.Indeterminate;
        }

        // An unresponsive window is reported as not observed rather than indeterminate, so it
        // never counts as visible progress.
        if (disposition is GtsObservedProgressCandidateDisposition.NotObserved or
            GtsObservedProgressCandidateDisposition.ReviewedUnresponsive)
        {
            observation = EmptyResumeProgressProbe(stateKind);
            return GtsResumeProgressProbeStatus.NotObserved;
        }

        // Any disposition not handled above, or a responsive verdict with no window, is treated as
        // indeterminate.
        if (disposition != GtsObservedProgressCandidateDisposition.ReviewedResponsive ||
            window is null)
        {
            observation = EmptyResumeProgressProbe(stateKind);
            return GtsResumeProgressProbeStatus.Indeterminate;
        }

        GtsBrowserWindowIdentity candidate = new(
            window.ProcessId,
            window.ProcessStartedAtUtcTicks,
            window.NativeWindowHandle);

        // The session key comes from the full window identity, so progress from a relaunched
        // browser gets a different key.
        var sessionKey = CreateResumeProgressSessionKey(candidate);
        // Vehicle-connection progress always uses one key. Health-check progress is split by
        // whether the text contains "S30700-DL-017", ignoring case; null text falls to the
        // checking-system key.
        var observationKey = stateKind == GtsResumeProgressStateKind.VehicleConnection
            ? "vehicle-connection-progress/please-wait"
            : window.ProgressText?.Contains(
                "S30700-DL-017",
                StringComparison.OrdinalIgnoreCase) == true
                ? "health-check-progress/s30700-dl-017"
                : "health-check-progress/checking-system";
        // Null progress text is stored as an empty string, so the probe never holds null text.
        observation = new(
            stateKind,
            sessionKey,
            observationKey,
            window.ProgressText ?? string.Empty);
        return GtsResumeProgressProbeStatus.Observed;
    }

    /// <summary>
    /// Clears the loader retry budget only when exactly one window is observed and it is an
    /// unambiguous, responsive, single-tab ConfiguredGts window showing vehicle-connection or
    /// health-check progress. Anything else returns without change.
    /// </summary>
    private void TryClearObservedLoaderRetryBudgetForReviewedProgress(
        GtsObservationResponse response)
    {
        if (response.Windows.Count != 1)
        {
            return;
        }

        var window = response.Windows[0];
        if (window.Screen == GtsObservedScreen.Loader ||
            window.ScreenAmbiguous ||
            window.Origin != GtsObservedOrigin.ConfiguredGts ||
            !window.HasExactlyOneBrowserTab ||
            window.Liveness != GtsObservedProcessLiveness.Responsive ||
            window.ProgressKind is not
                (GtsObservedProgressKind.VehicleConnection or
                 GtsObservedProgressKind.HealthCheck))
        {
            return;
        }

        // The budget is cleared for this exact identity, which the budget itself judges as a
        // reviewed destination.
        ObservedLoaderRetryBudget.TryClearForReviewedDestination(
            new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle));
    }

    /// <summary>
    /// Builds a failed result in which the second and third flags are always false and launched is
    /// whatever the caller passes. Metadata records the schema, disposition, child exit, exit code
    /// and reason under ordinal-compared keys.
    /// </summary>
    private static GtsServerLoginResult CreateObservationProbeFailureResult(
        GtsObservationProbeRunResult probeResult,
        string launchTarget,
        bool launched = false)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["resumeObservation.schema"] = "zalmelia-gts-observation/v4",
            ["resumeObservation.disposition"] = probeResult.Disposition.ToString(),
            ["resumeObservation.childExitConfirmed"] =
                probeResult.ChildExitConfirmed.ToString(CultureInfo.InvariantCulture),
            ["resumeObservation.exitCode"] =
                probeResult.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeObservation.reason"] = probeResult.Reason,
            ["resumeObservation.action"] = "PreserveSessionAndWithholdMutation",
        };

        return new GtsServerLoginResult(
            launched,
            false,
            false,
            "The bounded read-only GTS observation was " +
            $"{probeResult.Disposition}. The possible diagnostic session was preserved, " +
            "and no UI action, close, relaunch, or in-process fallback was attempted. " +
            $"{probeResult.Reason}",
            launchTarget,
            new ReadOnlyDictionary<string, string>(metadata));
    }

    private static GtsServerLoginResult CreateContentProviderUnavailablePreserveResult(
        string launchTarget,
        GtsContentProviderUnavailableObservation? observation,
        string reason)
    {
        // The five base keys are always written. rendererHung is always the text of false,
        // matching the message's statement that hanging is not proven.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["resumeContentProvider.schema"] =
                "zalmelia-gts-content-provider-unavailable/v1",
            ["resumeContentProvider.classification"] = "ContentProviderUnavailable",
            ["resumeContentProvider.rendererHung"] = false.ToString(),
            ["resumeContentProvider.action"] = "WithholdFurtherRecovery",
            ["resumeContentProvider.reason"] = reason,
        };
        // Identity, origin, tab and prompt details are added only when an observation exists;
        // numbers use invariant culture, and enums are written by name.
        if (observation is not null)
        {
            metadata["resumeContentProvider.requestId"] = observation.RequestId;
            metadata["resumeContentProvider.processId"] =
                observation.Identity.ProcessId.ToString(CultureInfo.InvariantCulture);
            metadata["resumeContentProvider.processStartedAtUtcTicks"] =
                observation.Identity.ProcessStartedAtUtcTicks.ToString(CultureInfo.InvariantCulture);
            metadata["resumeContentProvider.nativeWindowHandle"] =
                observation.Identity.NativeWindowHandle.ToString(CultureInfo.InvariantCulture);
            metadata["resumeContentProvider.origin"] = observation.Origin.ToString();
            metadata["resumeContentProvider.exactlyOneBrowserTab"] =
                observation.HasExactlyOneBrowserTab.ToString();
            metadata["resumeContentProvider.chromePromptState"] =
                observation.BrowserChromePromptState.ToString();
        }

        // Launched is always false here, unlike the probe-failure result, and the reason is placed
        // mid-sentence followed by a period.
        return new GtsServerLoginResult(
            false,
            false,
            false,
            "The browser shell remained responsive, but its page-content UI " +
            "Automation provider was unavailable. This is not proof that the " +
            $"renderer hung. {reason}. Automated recovery stopped at this " +
            "boundary. No process kill or replacement launch was attempted, and " +
            "no further recovery action was dispatched after the reported outcome.",
            launchTarget,
            new ReadOnlyDictionary<string, string>(metadata));
    }
}
