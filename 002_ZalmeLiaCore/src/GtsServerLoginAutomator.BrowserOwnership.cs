using System.Diagnostics;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    // Ownership of the browser this automator launched. A launch records the browser windows that
    // already existed; the first new exact session window seen before the acquisition deadline
    // may receive the one lease of that launch generation.
    private readonly object _browserOwnershipGate = new();
    private readonly GtsBrowserSessionOwnershipTracker _browserSessionOwnership = new();
    private long _browserOwnershipGeneration;
    private string? _browserOwnershipLaunchTarget;
    private GtsBrowserOwnershipLease? _activeBrowserOwnershipLease;
    private HashSet<GtsBrowserWindowIdentity> _browserOwnershipBaseline = new();
    private DateTimeOffset _browserOwnershipAcquisitionDeadlineUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Starts a launch generation whose baseline is the complete browser inventory of the launch
    /// gate snapshot, instead of a fresh in-process capture.
    /// </summary>
    private void BeginBrowserOwnershipLaunchFromObservation(
        string launchTarget,
        GtsObservationResponse observedLaunchGate)
    {
        var baseline = observedLaunchGate.BrowserWindows
            .Select(window => new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle))
            .ToHashSet();
        var generation = _browserSessionOwnership.BeginLaunch(
            baseline,
            DateTimeOffset.UtcNow,
            BrowserWindowOwnershipLeaseLifetime);
        lock (_browserOwnershipGate)
        {
            _browserOwnershipGeneration = generation;
            _browserOwnershipLaunchTarget = launchTarget;
            _activeBrowserOwnershipLease = null;
            _browserOwnershipBaseline = baseline;
            _browserOwnershipAcquisitionDeadlineUtc = DateTimeOffset.UtcNow
                .Add(BrowserWindowOwnershipAcquisitionLifetime);
        }
    }

    /// <summary>
    /// True only while an unbound launch of the same target is pending and the snapshot's browser
    /// inventory is exactly the recorded baseline.
    /// </summary>
    private bool BrowserOwnershipLaunchBaselineMatchesObservation(
        string launchTarget,
        GtsObservationResponse observation)
    {
        var observed = observation.BrowserWindows
            .Select(window => new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle))
            .ToHashSet();
        lock (_browserOwnershipGate)
        {
            return _browserOwnershipGeneration > 0 &&
                   _activeBrowserOwnershipLease is null &&
                   DateTimeOffset.UtcNow < _browserOwnershipAcquisitionDeadlineUtc &&
                   string.Equals(_browserOwnershipLaunchTarget, launchTarget, StringComparison.OrdinalIgnoreCase) &&
                   _browserOwnershipBaseline.SetEquals(observed);
        }
    }

    /// <summary>The browser was started with one of this program's dedicated profile folders.</summary>
    private static bool HasExactAutomationBrowserProfileCommandLine(string commandLine)
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return AutomationBrowserProfileNames.Any(profile =>
            GtsBrowserCommandLineValidator.HasExactDedicatedUserDataDirectory(
                commandLine,
                Path.Combine(localApplicationData, "ZalmeLia", profile)));
    }

    /// <summary>
    /// Ends the process trees behind these exact windows, but only when every process is still the
    /// same started process and still carries the automation profile, and the final guard is Clear
    /// right before each kill. True when every process is gone afterwards.
    /// </summary>
    private static async Task<bool> TryKillExactOwnedBrowserProcessesAsync(
        IReadOnlySet<GtsBrowserWindowIdentity> expectedIdentities,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Func<GtsStalledLoaderActionBoundaryResult>? finalActionBoundaryGuard = null,
        IReadOnlySet<int>? allowOpaqueRemainingProcessIds = null,
        bool allowIndependentProcessExitFallback = false)
    {
        var processes = expectedIdentities
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct()
            .ToArray();
        if (processes.Length == 0 || processes.Any(process => process.ProcessId <= 0))
        {
            return false;
        }

        var processIds = processes.Select(process => process.ProcessId).ToHashSet();
        if (!TryFindAutomationOwnedBrowserProcessIds(processIds, out var ownedProcessIds) ||
            !ownedProcessIds.SetEquals(processIds))
        {
            // A process that exited on its own is not ownership evidence, but with the fallback it
            // ends the job as well as a kill would.
            return allowIndependentProcessExitFallback &&
                   GetExpectedBrowserProcessPresence(expectedIdentities) == GtsBrowserIdentityPresence.Absent;
        }

        foreach (var (processId, startedTicks) in processes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                if (allowIndependentProcessExitFallback)
                {
                    continue;
                }

                return false;
            }

            using (process)
            {
                if (!IsExactProcessHandle(process, processId, startedTicks))
                {
                    if (allowIndependentProcessExitFallback && process.HasExited)
                    {
                        continue;
                    }

                    return false;
                }

                if (finalActionBoundaryGuard is not null &&
                    finalActionBoundaryGuard() != GtsStalledLoaderActionBoundaryResult.Clear)
                {
                    return false;
                }

                if (!TryRunMutationWhenSensitiveUiaAvailable(() =>
                    {
                        if (!IsExactProcessHandle(process, processId, startedTicks))
                        {
                            return false;
                        }

                        process.Kill(entireProcessTree: true);
                        return true;
                    }))
                {
                    return false;
                }

                progress?.Report($"Ended the exact automation-owned browser process tree {processId}.");
                using var exitTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                exitTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    if (allowOpaqueRemainingProcessIds?.Contains(processId) != true)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Parses an address-bar value; the bar often hides the scheme, so a bare host:port/path is
    /// read as http. User info is refused.
    /// </summary>
    private static bool TryBuildBrowserLocation(string? value, out Uri? location)
    {
        location = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            if (!Uri.TryCreate("http://" + text, UriKind.Absolute, out uri))
            {
                return false;
            }
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        location = uri;
        return true;
    }

    /// <summary>The demo simulator's sign-in pages, which never count as a session page.</summary>
    private static bool IsLocalMockAuthenticationPath(string absolutePath)
        => absolutePath.Contains("login.html", StringComparison.OrdinalIgnoreCase) ||
           absolutePath.Contains("password.html", StringComparison.OrdinalIgnoreCase) ||
           absolutePath.Contains("/mfa", StringComparison.OrdinalIgnoreCase);

    private static bool WindowContainsBrowserLocation(AutomationElement window, Func<string?, bool> isExpectedLocation)
        => GetWindowBrowserLocationEvidence(window, isExpectedLocation) == GtsBrowserLocationEvidence.Matched;

    /// <summary>
    /// Reads the one browser address bar outside the page. No bar is NoBrowserChromeSignal, several
    /// or one inside the page are Indeterminate, and a window that went away is Gone.
    /// </summary>
    private static GtsBrowserLocationEvidence GetWindowBrowserLocationEvidence(
        AutomationElement window,
        Func<string?, bool> isExpectedLocation)
    {
        try
        {
            var addressBars = window.FindAll(
                TreeScope.Descendants,
                new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new OrCondition(
                        new PropertyCondition(AutomationElement.NameProperty, "Address and search bar"),
                        new PropertyCondition(AutomationElement.AutomationIdProperty, "urlbar-input"))));
            if (addressBars.Count == 0)
            {
                return GtsBrowserLocationEvidence.NoBrowserChromeSignal;
            }

            if (addressBars.Count > 1 ||
                GetDocumentAncestry(addressBars[0]) != GtsDocumentAncestry.OutsideDocument)
            {
                return GtsBrowserLocationEvidence.Indeterminate;
            }

            var value = addressBars[0].GetCurrentPropertyValue(ValuePattern.ValueProperty) as string;
            return isExpectedLocation(value)
                ? GtsBrowserLocationEvidence.Matched
                : GtsBrowserLocationEvidence.NotMatched;
        }
        catch (ElementNotAvailableException)
        {
            return GtsBrowserLocationEvidence.Gone;
        }
        catch
        {
            return GtsBrowserLocationEvidence.Indeterminate;
        }
    }

    /// <summary>Visible page texts of the window that contain any of the terms.</summary>
    private static List<string> ReadDocumentTextsContaining(AutomationElement window, params string[] terms)
    {
        var texts = new List<string>();
        foreach (var element in FindDescendantsWithCachedNames(window))
        {
            try
            {
                var name = element.Cached.Name;
                if (!element.Cached.IsOffscreen &&
                    ContainsAny(name, terms) &&
                    IsInsideDocument(element))
                {
                    texts.Add(name);
                }
            }
            catch
            {
                // An element that went away while the page changed is skipped.
            }
        }

        return texts;
    }

    /// <summary>GTS's own page controls, found by their exact labels inside the page.</summary>
    private static bool ContainsStrongGtsDocumentAnchor(AutomationElement window)
        => ReadDocumentTextsContaining(window, "Server Login", "Connect to Vehicle", "Health Check Result")
            .Any(text => text.Trim() is "Server Login" or "Connect to Vehicle" or "Health Check Result");

    /// <summary>S30101-DL-002 reporting that GTS is already launched.</summary>
    private static bool ContainsGtsAlreadyLaunchedPrompt(AutomationElement window)
    {
        var texts = ReadDocumentTextsContaining(window, "S30101-DL-002", "already");
        return texts.Any(text => text.Contains("S30101-DL-002", StringComparison.Ordinal)) &&
               texts.Any(text => text.Contains("already", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>S30101-DL-002 reporting a failed launch (any DL-002 that is not already-launched).</summary>
    private static bool ContainsGtsFailedLaunchPrompt(AutomationElement window)
    {
        var texts = ReadDocumentTextsContaining(window, "S30101-DL-002", "already");
        return texts.Any(text => text.Contains("S30101-DL-002", StringComparison.Ordinal)) &&
               !texts.Any(text => text.Contains("already", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryFindGtsAlreadyLaunchedWindows(out IReadOnlyList<AutomationElement> windows)
        => TryFindBrowserWindows(ContainsGtsAlreadyLaunchedPrompt, out windows);

    private static bool TryFindGtsFailedLaunchWindows(out IReadOnlyList<AutomationElement> windows)
        => TryFindBrowserWindows(ContainsGtsFailedLaunchPrompt, out windows);

    private static bool TryFindBrowserWindows(
        Func<AutomationElement, bool> showsPrompt,
        out IReadOnlyList<AutomationElement> windows)
    {
        var matches = new List<AutomationElement>();
        foreach (var candidate in FindCandidateTopLevelWindows())
        {
            try
            {
                using var process = Process.GetProcessById(candidate.Current.ProcessId);
                if (IsBrowserProcess(process.ProcessName) && showsPrompt(candidate))
                {
                    matches.Add(candidate);
                }
            }
            catch
            {
                // A window that closed during the scan is not a match.
            }
        }

        windows = matches;
        return matches.Count > 0;
    }
}
