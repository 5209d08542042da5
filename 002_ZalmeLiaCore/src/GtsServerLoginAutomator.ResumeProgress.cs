/*
 * Decides, while automation resumes over a browser session that is already open, what that session
 * shows and whether actions may go ahead. It works out which authorized origin the window
 * displays. It keeps a per-flow action scope in the ambient CurrentGtsResumeActionScope slot,
 * which later guards and element resolvers check at each action boundary. It scans candidate
 * top-level windows for health-check or vehicle-connection progress text and binds that text to
 * exactly one window identity. It builds failed results that keep the session for manual review,
 * and it samples process state up to three times to build a resume session observation.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Succeeds only when exactly one of the two location checks matched. When both or neither
    /// matched it returns false and sets ConfiguredGts only as a placeholder, so callers must check
    /// the return value before reading the origin.
    /// </summary>
    private static bool TryGetResumeAuthorizedOrigin(
        AutomationElement window,
        string launchTarget,
        out GtsResumeAuthorizedOrigin origin)
    {
        var simulationTarget = IsLocalMockLaunchTarget(launchTarget);
        var mockPort = simulationTarget && TryResolveBrowserLaunchUrl(launchTarget, out var launchUrl)
            && Uri.TryCreate(launchUrl, UriKind.Absolute, out var mock) && mock.IsLoopback
            ? mock.Port
            : 35005;
        var configuredEvidence = GetWindowBrowserLocationEvidence(
            window,
            value => IsConfirmedConfiguredGtsSessionLocation(value, simulationTarget, mockPort));
        // In simulation the login-page check is bound to the mock port; otherwise the real
        // login-location predicate is passed as a method group.
        var selrozoEvidence = GetWindowBrowserLocationEvidence(
            window,
            simulationTarget
                ? value => IsConfirmedLocalMockLoginLocation(value, mockPort)
                : IsConfirmedRealSelrozoLoginLocation);

        if (configuredEvidence == GtsBrowserLocationEvidence.Matched &&
            selrozoEvidence != GtsBrowserLocationEvidence.Matched)
        {
            origin = GtsResumeAuthorizedOrigin.ConfiguredGts;
            return true;
        }

        if (selrozoEvidence == GtsBrowserLocationEvidence.Matched &&
            configuredEvidence != GtsBrowserLocationEvidence.Matched)
        {
            origin = GtsResumeAuthorizedOrigin.SelrozoLogin;
            return true;
        }

        origin = GtsResumeAuthorizedOrigin.ConfiguredGts;
        return false;
    }

    /// <summary>
    /// CurrentGtsResumeActionScope is the ambient value that the helpers below read. The returned
    /// lease is handed both the new scope and the value it replaced, so callers should hold it in a
    /// using block for the span of the scoped actions.
    /// </summary>
    private static IDisposable EnterResumeActionScope(GtsResumeActionScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var previous = CurrentGtsResumeActionScope.Value;
        CurrentGtsResumeActionScope.Value = scope;
        return new GtsResumeActionScopeLease(scope, previous);
    }

    /// <summary>
    /// Returns false with a null window when no scope is active. With a scope, the inventory must
    /// validate as complete before any rebind is tried; the &amp;&amp; short-circuits, so a failed
    /// validation never reaches TryRebindWindow.
    /// </summary>
    private static bool TryGetScopedCandidateWindow(out AutomationElement? window)
    {
        var scope = CurrentGtsResumeActionScope.Value;
        if (scope is null)
        {
            window = null;
            return false;
        }

        // The out parameter is set first because TryRebindWindow is skipped when validation fails,
        // and the compiler needs window assigned on that path.
        window = null;
        return scope.TryValidateCompleteInventory() && scope.TryRebindWindow(out window);
    }

    /// <summary>
    /// With no scope, the extra guard is returned unchanged, and it may be null. With a scope, the
    /// returned guard first rebinds the element at the action boundary and only then checks the
    /// extra guard; a missing extra guard counts as true.
    /// </summary>
    private static Func<bool>? CombineResumeActionBoundaryGuard(
        AutomationElement element,
        Func<bool>? additionalGuard = null)
    {
        var scope = CurrentGtsResumeActionScope.Value;
        if (scope is null)
        {
            return additionalGuard;
        }

        // The scope is captured in the closure, so the guard checks against the scope that was
        // active when it was built, even if it runs later.
        return () =>
            scope.TryRebindElementAtActionBoundary(element, out _) &&
            (additionalGuard?.Invoke() ?? true);
    }

    /// <summary>
    /// With no scope, the resolver always yields the original element. With a scope, every call
    /// rebinds again and yields null when rebinding fails, so callers must treat null as "do not
    /// act".
    /// </summary>
    private static Func<AutomationElement?>? CaptureResumeActionElementResolver(AutomationElement element)
    {
        var scope = CurrentGtsResumeActionScope.Value;
        if (scope is null)
        {
            return () => element;
        }

        return () =>
            scope.TryRebindElementAtActionBoundary(element, out var boundElement)
                ? boundElement
                : null;
    }

    /// <summary>
    /// Hands back the scope's window-authorization method as a delegate bound to that scope
    /// instance, or null when no scope is active.
    /// </summary>
    private static Func<bool>? CaptureResumeWindowActionBoundaryGuard()
    {
        var scope = CurrentGtsResumeActionScope.Value;
        if (scope is not null)
        {
            return scope.TryAuthorizeWindowAtActionBoundary;
        }

        return null;
    }

    /// <summary>
    /// True only when the license caution was accepted and none of the nine later step flags is
    /// set. A new step flag added to the result needs a matching check here, or results from that
    /// step will be misread as caution-only.
    /// </summary>
    private static bool IsLicenseCautionOnlyResult(GtsServerLoginResult result)
    {
        return result.LicenseCautionAccepted &&
            !result.ServerLoginClicked &&
            !result.CredentialsSubmitted &&
            !result.ConnectToVehicleClicked &&
            !result.VehicleVinWizardDetected &&
            !result.BatteryVoltageLowWizardDetected &&
            !result.HealthCheckClicked &&
            !result.HealthCheckCompletionAccepted &&
            !result.HealthCheckPrintClicked &&
            !result.DtcClearClicked;
    }

    /// <summary>
    /// Folds the three-state probe into a bool. Indeterminate and NotObserved both give false with
    /// an empty signature. The signature is the joined progress text, not the signature key.
    /// </summary>
    private static bool TryGetHealthCheckProgressSignature(out string signature)
    {
        var status = TryGetHealthCheckProgressObservation(out var observation);
        signature = status == GtsResumeProgressProbeStatus.Observed ? observation.ProgressText : string.Empty;
        return status == GtsResumeProgressProbeStatus.Observed;
    }

    private static GtsResumeProgressProbeStatus TryGetHealthCheckProgressObservation(
        out GtsResumeProgressProbe observation)
    {
        // A text counts as health-check progress if it contains the code string, the phrase
        // "Checking - System", or all three of "Checking", "System" and " of "; for example,
        // "Checking System 4 of 20" passes the third test. The code-based key is chosen when any
        // collected signal contains the code.
        return TryGetLongRunningProgressObservation(
            GtsResumeProgressStateKind.HealthCheck,
            text => text.Contains("S30700-DL-017", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Checking - System", StringComparison.OrdinalIgnoreCase) ||
                (text.Contains("Checking", StringComparison.OrdinalIgnoreCase) &&
                 text.Contains("System", StringComparison.OrdinalIgnoreCase) &&
                 text.Contains(" of ", StringComparison.OrdinalIgnoreCase)),
            signals => signals.Any(signal => signal.Contains("S30700-DL-017", StringComparison.OrdinalIgnoreCase))
                ? "health-check-progress/s30700-dl-017"
                : "health-check-progress/checking-system",
            out observation);
    }

    private static GtsResumeProgressProbeStatus TryGetVehicleConnectionProgressObservation(
        out GtsResumeProgressProbe observation)
    {
        // Runs the same window scan as the health-check probe, with the overlay text test handed
        // off and its own two key variants.
        return TryGetLongRunningProgressObservation(
            GtsResumeProgressStateKind.VehicleConnection,
            IsVehicleConnectionProgressOverlayText,
            signals => signals.Any(signal => signal.Contains("S301-DL-019", StringComparison.OrdinalIgnoreCase))
                ? "vehicle-connection-progress/s301-dl-019"
                : "vehicle-connection-progress/please-wait",
            out observation);
    }

    /// <summary>
    /// Each candidate top-level window is scanned, and matching texts from its own name and its
    /// cached descendant names are gathered into a case-insensitive set. The result is Observed
    /// only when exactly one window had signals and its identity resolved. It is Indeterminate when
    /// two or more windows had signals or any such window lacked an identity, and NotObserved when
    /// no window had signals.
    /// </summary>
    private static GtsResumeProgressProbeStatus TryGetLongRunningProgressObservation(
        GtsResumeProgressStateKind stateKind,
        Func<string, bool> isProgressSignal,
        Func<IReadOnlyCollection<string>, string> createSignatureKey,
        out GtsResumeProgressProbe observation)
    {
        var sessions = new List<GtsResumeProgressProbe>();
        var identityFailure = false;

        foreach (var window in FindCandidateTopLevelWindows())
        {
            var signals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The inner try keeps a failed window-name read from stopping the descendant scan.
                // The outer catch ends that window's scan but keeps any signals already gathered.
                try
                {
                    var windowName = NormalizeUiText(window.Current.Name);
                    if (!string.IsNullOrWhiteSpace(windowName) && isProgressSignal(windowName))
                    {
                        signals.Add(windowName);
                    }
                }
                catch
                {
                }

                foreach (var element in FindDescendantsWithCachedNames(window))
                {
                    string name;
                    try
                    {
                        name = NormalizeUiText(element.Cached.Name);
                    }
                    catch
                    {
                        // An element whose cached name cannot be read is skipped on its own,
                        // without dropping the rest.
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(name) && isProgressSignal(name))
                    {
                        signals.Add(name);
                    }
                }
            }
            catch
            {
            }

            if (signals.Count == 0)
            {
                continue;
            }

            // Identity is only resolved for windows that showed progress, so windows without
            // signals can never cause an identity failure.
            if (!TryCreateBrowserWindowIdentity(window, out var identity))
            {
                identityFailure = true;
                continue;
            }

            // ProgressText joins the signals sorted case-insensitively with " | ", so it does not
            // depend on HashSet order. Example: the set {"S30700-DL-017", "Checking - System"}
            // becomes "Checking - System | S30700-DL-017".
            sessions.Add(new GtsResumeProgressProbe(
                stateKind,
                CreateResumeProgressSessionKey(identity),
                createSignatureKey(signals),
                string.Join(" | ", signals.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))));
        }

        // An identity failure wins even when another window was cleanly observed, so no single
        // session is picked while any progress window stays unbound.
        if (identityFailure || sessions.Count > 1)
        {
            observation = EmptyResumeProgressProbe(stateKind);
            return GtsResumeProgressProbeStatus.Indeterminate;
        }

        if (sessions.Count == 1)
        {
            observation = sessions[0];
            return GtsResumeProgressProbeStatus.Observed;
        }

        observation = EmptyResumeProgressProbe(stateKind);
        return GtsResumeProgressProbeStatus.NotObserved;
    }

    private static GtsResumeProgressProbe EmptyResumeProgressProbe(GtsResumeProgressStateKind stateKind)
    {
        return new GtsResumeProgressProbe(stateKind, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Builds "pid/startTicks/handle" in invariant culture, for example
    /// 4120/638400000000000000/655432. The start ticks make a reused process id give a different
    /// key.
    /// </summary>
    private static string CreateResumeProgressSessionKey(GtsBrowserWindowIdentity identity)
    {
        const string separator = "/";
        return string.Join(
            separator,
            identity.ProcessId.ToString(CultureInfo.InvariantCulture),
            identity.ProcessStartedAtUtcTicks.ToString(CultureInfo.InvariantCulture),
            identity.NativeWindowHandle.ToString(CultureInfo.InvariantCulture));
    }

    private static GtsServerLoginResult CreateLongRunningProgressStallResult(
        GtsResumeProgressEvaluation evaluation,
        string launchTarget)
    {
        // Any state kind other than HealthCheck, including null, is named Vehicle Connection in
        // the message, while the stateKind diagnostic reads Unknown for null.
        var stateName = evaluation.StateKind == GtsResumeProgressStateKind.HealthCheck
            ? "Health Check"
            : "Vehicle Connection";
        // The same keys are used by the evaluation-indeterminate builder below. Durations use the
        // "0" format, so 95600.4 ms is written as "95600", and the message rounds 95.6 seconds to
        // "96". bool.ToString writes "False" or "True".
        var diagnostics = new Dictionary<string, string>
        {
            ["resumeProgress.schema"] = "gts-resume-progress/v1",
            ["resumeProgress.stateKind"] = evaluation.StateKind?.ToString() ?? "Unknown",
            ["resumeProgress.disposition"] = evaluation.Disposition.ToString(),
            ["resumeProgress.sessionKey"] = evaluation.SessionKey ?? string.Empty,
            ["resumeProgress.signatureKey"] = evaluation.SignatureKey ?? string.Empty,
            ["resumeProgress.observedAtUtc"] = evaluation.ObservedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["resumeProgress.firstObservedAtUtc"] =
                evaluation.FirstObservedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.lastAdvancedAtUtc"] =
                evaluation.LastAdvancedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.staticDurationMs"] =
                evaluation.StaticDuration.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture),
            ["resumeProgress.currentSystem"] = evaluation.CurrentSystem?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.totalSystems"] = evaluation.TotalSystems?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.reason"] = evaluation.Reason,
            ["resumeProgress.action"] = "PreserveSessionForManualReview",
            ["resumeProgress.closeAttempted"] = false.ToString(),
            ["resumeProgress.relaunchAttempted"] = false.ToString(),
            ["resumeProgress.manualReviewRequired"] = true.ToString()
        };

        // The evidence merges the window evidence captured at this moment with the diagnostics
        // above.
        return new GtsServerLoginResult(
            false,
            false,
            false,
            $"The already-open {stateName} remained responsive but its bound progress status did not advance for {evaluation.StaticDuration.TotalSeconds:0} seconds. " +
                "The session was preserved with explicit stall evidence; review the GTS page manually, then use Continue Automation after it advances or is safely corrected.",
            launchTarget,
            MergeAutomationEvidence(CaptureWindowEvidence(), diagnostics));
    }

    /// <summary>
    /// Mirrors the stall result, but its message carries the evaluation's Reason, and a null state
    /// kind is named "long-running diagnostic".
    /// </summary>
    private static GtsServerLoginResult CreateLongRunningProgressEvaluationIndeterminateResult(
        GtsResumeProgressEvaluation evaluation,
        string launchTarget)
    {
        var stateName = evaluation.StateKind switch
        {
            GtsResumeProgressStateKind.HealthCheck => "Health Check",
            GtsResumeProgressStateKind.VehicleConnection => "Vehicle Connection",
            _ => "long-running diagnostic"
        };
        var diagnostics = new Dictionary<string, string>
        {
            ["resumeProgress.schema"] = "gts-resume-progress/v1",
            ["resumeProgress.stateKind"] = evaluation.StateKind?.ToString() ?? "Unknown",
            ["resumeProgress.disposition"] = evaluation.Disposition.ToString(),
            ["resumeProgress.sessionKey"] = evaluation.SessionKey ?? string.Empty,
            ["resumeProgress.signatureKey"] = evaluation.SignatureKey ?? string.Empty,
            ["resumeProgress.observedAtUtc"] = evaluation.ObservedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["resumeProgress.firstObservedAtUtc"] =
                evaluation.FirstObservedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.lastAdvancedAtUtc"] =
                evaluation.LastAdvancedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.staticDurationMs"] =
                evaluation.StaticDuration.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture),
            ["resumeProgress.currentSystem"] =
                evaluation.CurrentSystem?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.totalSystems"] =
                evaluation.TotalSystems?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            ["resumeProgress.reason"] = evaluation.Reason,
            ["resumeProgress.action"] = "PreserveSessionForManualReview",
            ["resumeProgress.closeAttempted"] = false.ToString(),
            ["resumeProgress.relaunchAttempted"] = false.ToString(),
            ["resumeProgress.manualReviewRequired"] = true.ToString()
        };

        return new GtsServerLoginResult(
            false,
            false,
            false,
            $"The already-open {stateName} progress sequence became indeterminate ({evaluation.Reason}) " +
                "The session was preserved with explicit evidence; review the GTS page manually before continuing automation.",
            launchTarget,
            MergeAutomationEvidence(CaptureWindowEvidence(), diagnostics));
    }

    /// <summary>
    /// Used when no evaluation exists, so only the state kind is known and the key and timestamp
    /// fields are left out; a null kind is recorded as UnknownOrConflicting.
    /// </summary>
    private static GtsServerLoginResult CreateLongRunningProgressIndeterminateResult(
        GtsResumeProgressStateKind? stateKind,
        string launchTarget)
    {
        var stateName = stateKind switch
        {
            GtsResumeProgressStateKind.HealthCheck => "Health Check",
            GtsResumeProgressStateKind.VehicleConnection => "Vehicle Connection",
            _ => "long-running diagnostic"
        };
        var diagnostics = new Dictionary<string, string>
        {
            ["resumeProgress.schema"] = "gts-resume-progress/v1",
            ["resumeProgress.stateKind"] = stateKind?.ToString() ?? "UnknownOrConflicting",
            ["resumeProgress.disposition"] = GtsResumeProgressDisposition.Indeterminate.ToString(),
            ["resumeProgress.reason"] = "Progress signals were visible, but their exact state/session/signature identity could not be bound during the bounded recognition window.",
            ["resumeProgress.action"] = "PreserveSessionForManualReview",
            ["resumeProgress.closeAttempted"] = false.ToString(),
            ["resumeProgress.relaunchAttempted"] = false.ToString(),
            ["resumeProgress.manualReviewRequired"] = true.ToString()
        };

        return new GtsServerLoginResult(
            false,
            false,
            false,
            $"The already-open {stateName} progress screen could not be bound to one stable session and reviewed signature. " +
                "The session was preserved, no fallback launch or close was attempted, and manual review is required before using Continue Automation again.",
            launchTarget,
            MergeAutomationEvidence(CaptureWindowEvidence(), diagnostics));
    }

    /// <summary>
    /// Takes up to three samples one second apart and stops early at the first sample that shows a
    /// loading screen or any responsive process; every sample taken so far goes to aggregation.
    /// Example: three samples with only unresponsive processes mean three samples and two waits.
    /// Cancellation is checked before each sample and during each wait.
    /// </summary>
    private async Task<GtsResumeSessionObservation> ObserveResumeSessionAsync(
        string launchTarget,
        CancellationToken cancellationToken)
    {
        const int sampleCount = 3;
        var samples = new List<GtsResumeSessionObservation>(sampleCount);
        for (var sample = 0; sample < sampleCount; sample++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var observation = ObserveResumeSessionOnce(launchTarget);
            samples.Add(observation);
            if (observation.LoadingScreenVisible || observation.ResponsiveProcessCount > 0)
            {
                return GtsLaunchReliabilityPolicy.AggregateResumeSessionObservations(samples);
            }

            // There is no wait after the final sample.
            if (sample + 1 < sampleCount)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
        }

        return GtsLaunchReliabilityPolicy.AggregateResumeSessionObservations(samples);
    }

    /// <summary>
    /// Without the automation operation lease, it returns the indeterminate observation and
    /// inspects nothing.
    /// </summary>
    private GtsResumeSessionObservation ObserveResumeSessionOnce(string launchTarget)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var inventoryOperationLease, bindToCurrentContext: true) ||
            inventoryOperationLease is null)
        {
            return CreateIndeterminateResumeSessionObservation();
        }

        // The lease stays held until the method returns, so window inventory and process checks
        // all run under it.
        using var _ = inventoryOperationLease;

        if (!TryFindPotentialGtsSessionWindows(launchTarget, out var candidateWindows))
        {
            // If window discovery fails, the inventory counts as complete but unstable.
            // UnknownProcessCount is 1, so the session can never read as stable.
            return new GtsResumeSessionObservation(
                HasBrowserHostedSession: true,
                LoadingScreenVisible: launchTarget != null && TryGetGtsLoadingScreenSignature(launchTarget, out var _),
                ResponsiveProcessCount: 0,
                UnresponsiveProcessCount: 0,
                CanSafelyRestartBrowserSession: false,
                SessionIdentities: Array.Empty<GtsBrowserWindowIdentity>(),
                UnknownProcessCount: 1);
        }

        // firstStartTicksByProcessId keeps the first start time seen for each process id.
        // ambiguousProcessIds gathers ids whose windows disagree or could not be checked.
        // stableSession starts true only when at least one window was found.
        var firstStartTicksByProcessId = new Dictionary<int, long>();
        var ambiguousProcessIds = new HashSet<int>();
        var identityFailureCount = 0;
        var candidateIdentities = new List<GtsBrowserWindowIdentity>();
        var ownershipScopes = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
        var stableSession = candidateWindows.Count > 0;

        foreach (var window in candidateWindows)
        {
            var processId = 0;
            try
            {
                processId = window.Current.ProcessId;
                if (processId <= 0)
                {
                    identityFailureCount++;
                    stableSession = false;
                    continue;
                }

                // The identity must resolve and agree with the process id read through UI
                // Automation. If it does not, the window's id is marked ambiguous, and so is the
                // identity's id when that identity is usable.
                if (!TryCreateBrowserWindowIdentity(window, out var identity) ||
                    identity.ProcessId != processId)
                {
                    ambiguousProcessIds.Add(processId);
                    if (identity.IsUsable)
                    {
                        ambiguousProcessIds.Add(identity.ProcessId);
                    }

                    stableSession = false;
                    continue;
                }

                // The identity is recorded before the start-time and ownership checks, so a window
                // that fails those checks still counts toward candidateIdentities.
                candidateIdentities.Add(identity);

                // Two windows with the same id but different start ticks make that id ambiguous;
                // ambiguous ids are later left out of the responsiveness count and added to
                // checkedProcessCount.
                if (firstStartTicksByProcessId.TryGetValue(identity.ProcessId, out var firstStartTicks) &&
                    firstStartTicks != identity.ProcessStartedAtUtcTicks)
                {
                    ambiguousProcessIds.Add(identity.ProcessId);
                }
                else
                {
                    firstStartTicksByProcessId[identity.ProcessId] = identity.ProcessStartedAtUtcTicks;
                }

                if (!TryIsAutomationOwnedBrowserWindow(window, out var ownsChrome))
                {
                    ambiguousProcessIds.Add(identity.ProcessId);
                    stableSession = false;
                    continue;
                }

                var ownershipScope = GetBrowserOwnershipScope(window, launchTarget);
                ownershipScopes[identity] = ownershipScope;
                // An ObservedOnly scope rules out a restart, but the process is still counted for
                // responsiveness.
                if (ownershipScope == GtsBrowserOwnershipScope.ObservedOnly)
                {
                    stableSession = false;
                }
            }
            catch
            {
                // If the process id was read before the failure, that id becomes ambiguous; if
                // not, the failure counts as an identity failure.
                if (processId > 0)
                {
                    ambiguousProcessIds.Add(processId);
                }
                else
                {
                    identityFailureCount++;
                }

                stableSession = false;
            }
        }

        var responsiveProcessCount = 0;
        var unresponsiveProcessCount = 0;
        // checkedProcessCount starts as unresolved windows plus ambiguous ids, then grows by one
        // for each process that exited, changed start time or threw. It is reported as
        // UnknownProcessCount.
        var checkedProcessCount = identityFailureCount + ambiguousProcessIds.Count;
        foreach (var (processId, startedAtUtcTicks) in firstStartTicksByProcessId)
        {
            if (ambiguousProcessIds.Contains(processId))
            {
                continue;
            }

            try
            {
                using var process = Process.GetProcessById(processId);
                // The start time is checked before and after Responding is read, so a process that
                // exits or whose id is reused during the read is counted as unknown, not as
                // responsive or unresponsive.
                var startedStable = !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedAtUtcTicks;
                if (!startedStable)
                {
                    checkedProcessCount++;
                    continue;
                }

                var responding = process.Responding;
                var stillStable = !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedAtUtcTicks;
                if (!stillStable)
                {
                    checkedProcessCount++;
                    continue;
                }

                if (responding)
                {
                    responsiveProcessCount++;
                }
                else
                {
                    unresponsiveProcessCount++;
                }
            }
            catch
            {
                checkedProcessCount++;
            }
        }

        var candidateWindowSet = candidateWindows.Count;
        // A restart is allowed only when no check cleared stableSession, every window gave an
        // identity, no process is unknown, and every recorded id was counted as responsive or
        // unresponsive. Example: two windows from one healthy process give one recorded id and one
        // responsive count, so a restart is allowed. Identities are de-duplicated and sorted by
        // id, start ticks and handle for a stable order, and only this path supplies
        // OwnershipByIdentity.
        return new GtsResumeSessionObservation(
            HasBrowserHostedSession: candidateWindowSet > 0,
            LoadingScreenVisible: launchTarget != null && TryGetGtsLoadingScreenSignature(launchTarget, out var _),
            ResponsiveProcessCount: responsiveProcessCount,
            UnresponsiveProcessCount: unresponsiveProcessCount,
            CanSafelyRestartBrowserSession: stableSession &&
                candidateIdentities.Count == candidateWindowSet &&
                checkedProcessCount == 0 &&
                responsiveProcessCount + unresponsiveProcessCount == firstStartTicksByProcessId.Count,
            SessionIdentities: candidateIdentities
                .Distinct()
                .OrderBy(identity => identity.ProcessId)
                .ThenBy(identity => identity.ProcessStartedAtUtcTicks)
                .ThenBy(identity => identity.NativeWindowHandle)
                .ToArray(),
            UnknownProcessCount: checkedProcessCount,
            OwnershipByIdentity: ownershipScopes);
    }

    /// <summary>
    /// Marks the session as indeterminate. UnknownProcessCount is 1 and CanSafelyRestartBrowserSession is
    /// false, so no caller treats it as a bound session.
    /// </summary>
    private static GtsResumeSessionObservation CreateIndeterminateResumeSessionObservation()
    {
        return new GtsResumeSessionObservation(
            HasBrowserHostedSession: true,
            LoadingScreenVisible: false,
            ResponsiveProcessCount: 0,
            UnresponsiveProcessCount: 0,
            CanSafelyRestartBrowserSession: false,
            SessionIdentities: Array.Empty<GtsBrowserWindowIdentity>(),
            UnknownProcessCount: 1);
    }
}
