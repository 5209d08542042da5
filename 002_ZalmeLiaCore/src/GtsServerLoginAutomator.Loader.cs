using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>Clean resource passes needed after a stall; stricter than the four before a launch.</summary>
    private const int RealGtsWebResourcePostStallStablePasses = 6;

    private const uint GwOwner = 4;
    private const int LoaderVisualSampleGrid = 8;

    // Loader state carried between isolated snapshots of the launch monitor.
    private readonly GtsLoaderStatusTracker _observedLoaderStatusTracker = new();
    private readonly GtsObservedReloadPromptDispatchGate _observedReloadPromptDispatchGate = new();
    private ObservedLoaderRetryReceipt? _pendingObservedLoaderRetry;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hWnd, uint command);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint deviceContext);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(nint deviceContext, int x, int y);

    /// <summary>
    /// The loading page is present when a loader heading or marker is inside the page. The
    /// signature is its changing status lines; with no readable status it is
    /// "loader-status-unavailable".
    /// </summary>
    private static bool TryBuildGtsLoadingScreenSignature(AutomationElement window, out string signature)
    {
        signature = string.Empty;
        var hasLoaderMarker = false;
        var statuses = new List<string>();
        foreach (var element in FindDescendantsWithCachedNames(window))
        {
            string name;
            try
            {
                if (element.Cached.IsOffscreen)
                {
                    continue;
                }

                name = element.Cached.Name ?? string.Empty;
            }
            catch
            {
                continue;
            }

            var isMarker = IsGtsLoadingMarkerText(name) || IsFixedGtsLoadingHeadingText(name);
            var status = CanonicalizeGtsLoadingStatusText(name);
            if ((!isMarker && status is null) || !IsInsideDocument(element))
            {
                continue;
            }

            hasLoaderMarker |= isMarker;
            if (status is not null && !IsFixedGtsLoadingHeadingText(status) && !statuses.Contains(status, StringComparer.Ordinal))
            {
                statuses.Add(status);
            }
        }

        if (!hasLoaderMarker)
        {
            return false;
        }

        signature = statuses.Count == 0 ? "loader-status-unavailable" : string.Join(" | ", statuses);
        return true;
    }

    /// <summary>A fresh read of the exact window at the dispatch boundary; nothing cached is reused.</summary>
    private static bool TryBuildGtsLoadingScreenSignatureAtDispatchBoundary(AutomationElement window, out string signature)
        => TryBuildGtsLoadingScreenSignature(window, out signature);

    private static bool ContainsGtsLoadingScreen(AutomationElement window)
        => TryBuildGtsLoadingScreenSignature(window, out _);

    private static bool TryGetGtsLoadingScreen(
        string launchTarget,
        out AutomationElement? loadingElement,
        out string? loadingSignature)
    {
        foreach (var candidate in FindGtsLoadingTopLevelWindows(launchTarget))
        {
            if (TryBuildGtsLoadingScreenSignature(candidate, out var signature))
            {
                loadingElement = candidate;
                loadingSignature = signature;
                return true;
            }
        }

        loadingElement = null;
        loadingSignature = null;
        return false;
    }

    private static bool TryGetGtsLoadingScreenSignature(string launchTarget, out string? loadingSignature)
        => TryGetGtsLoadingScreen(launchTarget, out _, out loadingSignature);

    private static bool TryCreateGtsLoadingWindowIdentity(
        AutomationElement window,
        [NotNullWhen(true)] out GtsLoadingWindowIdentity? identity)
    {
        identity = null;
        try
        {
            var processId = window.Current.ProcessId;
            var handle = window.Current.NativeWindowHandle;
            if (processId <= 0 || handle == 0)
            {
                return false;
            }

            using var process = Process.GetProcessById(processId);
            identity = new GtsLoadingWindowIdentity(handle, processId, process.StartTime.ToUniversalTime().Ticks);
            return true;
        }
        catch
        {
            identity = null;
            return false;
        }
    }

    private static bool IsSameGtsLoadingWindow(AutomationElement window, GtsLoadingWindowIdentity loadingWindowIdentity)
        => TryCreateGtsLoadingWindowIdentity(window, out var current) && current == loadingWindowIdentity;

    /// <summary>The loader's process, only while it is still the same started process.</summary>
    private static bool TryAcquireExactGtsLoadingProcess(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        out Process? process)
    {
        process = null;
        try
        {
            var candidate = Process.GetProcessById(loadingWindowIdentity.ProcessId);
            if (!IsExactProcessHandle(candidate, loadingWindowIdentity.ProcessId, loadingWindowIdentity.ProcessStartTimeUtcTicks))
            {
                candidate.Dispose();
                return false;
            }

            process = candidate;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsExactGtsLoadingWindowNativePresent(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        Process process)
    {
        var handle = new nint(loadingWindowIdentity.NativeWindowHandle);
        return IsWindow(handle) &&
               GetWindowThreadProcessId(handle, out var processId) != 0 &&
               processId == loadingWindowIdentity.ProcessId &&
               IsExactProcessHandle(process, loadingWindowIdentity.ProcessId, loadingWindowIdentity.ProcessStartTimeUtcTicks);
    }

    /// <summary>
    /// A modal prompt disables its owner, so an exact loader window that is not natively enabled
    /// is never acted on. Presence is checked before and after the enabled read.
    /// </summary>
    private static bool IsExactGtsLoadingWindowNativeEnabled(GtsLoadingWindowIdentity loadingWindowIdentity)
    {
        if (!TryAcquireExactGtsLoadingProcess(loadingWindowIdentity, out var process) || process is null)
        {
            return false;
        }

        using (process)
        {
            return IsExactGtsLoadingWindowNativePresent(loadingWindowIdentity, process) &&
                   IsWindowEnabled(new nint(loadingWindowIdentity.NativeWindowHandle)) &&
                   IsExactGtsLoadingWindowNativePresent(loadingWindowIdentity, process);
        }
    }

    private static BrowserPromptOwnerChainObservation ObserveExactOwnerLinkedBrowserReloadPromptWindow(
        long promptNativeWindowHandle,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        Process process)
    {
        if (!IsExactGtsLoadingWindowNativePresent(loadingWindowIdentity, process))
        {
            return BrowserPromptOwnerChainObservation.Indeterminate;
        }

        var observation = GtsLaunchReliabilityPolicy.ObserveBrowserPromptOwnerChain(
            promptNativeWindowHandle,
            loadingWindowIdentity.NativeWindowHandle,
            loadingWindowIdentity.ProcessId,
            handle => IsWindow(new nint(handle)),
            handle => GetWindow(new nint(handle), GwOwner).ToInt64(),
            GetNativeWindowProcessId);
        return IsExactGtsLoadingWindowNativePresent(loadingWindowIdentity, process)
            ? observation
            : BrowserPromptOwnerChainObservation.Indeterminate;
    }

    /// <summary>
    /// Every visible top-level window of the loader's process whose owner chain reaches the exact
    /// loader. False when the scan could not be completed.
    /// </summary>
    private static bool TryScanExactOwnerLinkedTopLevelBrowserWindows(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        out IReadOnlyList<long> promptWindowHandles)
    {
        promptWindowHandles = [];
        if (!TryAcquireExactGtsLoadingProcess(loadingWindowIdentity, out var process) || process is null)
        {
            return false;
        }

        using (process)
        {
            var topLevelWindows = new List<nint>();
            if (!EnumWindows((handle, _) =>
                {
                    topLevelWindows.Add(handle);
                    return true;
                }, nint.Zero))
            {
                return false;
            }

            var linked = new List<long>();
            foreach (var handle in topLevelWindows)
            {
                if (handle.ToInt64() == loadingWindowIdentity.NativeWindowHandle ||
                    !IsWindowVisible(handle) ||
                    GetNativeWindowProcessId(handle.ToInt64()) != loadingWindowIdentity.ProcessId)
                {
                    continue;
                }

                var chain = ObserveExactOwnerLinkedBrowserReloadPromptWindow(handle.ToInt64(), loadingWindowIdentity, process);
                if (chain == BrowserPromptOwnerChainObservation.Indeterminate)
                {
                    return false;
                }

                if (chain == BrowserPromptOwnerChainObservation.ExactLoaderLinked)
                {
                    linked.Add(handle.ToInt64());
                }
            }

            if (!IsExactGtsLoadingWindowNativePresent(loadingWindowIdentity, process))
            {
                return false;
            }

            promptWindowHandles = linked;
            return true;
        }
    }

    /// <summary>
    /// Samples a pixel grid over the loader's page images twice; any change is Active, no change
    /// is Static, and a window or image that cannot be read is Unknown.
    /// </summary>
    private static async Task<GtsLoadingVisualActivity> TryObserveGtsLoadingVisualActivityAsync(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        CancellationToken cancellationToken)
    {
        var first = TryReadLoaderVisualSample(loadingWindowIdentity);
        if (first is null)
        {
            return GtsLoadingVisualActivity.Unknown;
        }

        await Task.Delay(LoadingVisualActivitySampleDelay, cancellationToken).ConfigureAwait(false);
        var second = TryReadLoaderVisualSample(loadingWindowIdentity);
        if (second is null)
        {
            return GtsLoadingVisualActivity.Unknown;
        }

        return first.SequenceEqual(second) ? GtsLoadingVisualActivity.Static : GtsLoadingVisualActivity.Active;
    }

    private static uint[]? TryReadLoaderVisualSample(GtsLoadingWindowIdentity loadingWindowIdentity)
    {
        nint screen = nint.Zero;
        try
        {
            var window = AutomationElement.FromHandle(new nint(loadingWindowIdentity.NativeWindowHandle));
            if (window is null || !IsSameGtsLoadingWindow(window, loadingWindowIdentity))
            {
                return null;
            }

            var images = window.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Image))
                .Cast<AutomationElement>()
                .Where(image => !image.Current.IsOffscreen &&
                                !image.Current.BoundingRectangle.IsEmpty &&
                                IsInsideDocument(image))
                .Select(image => image.Current.BoundingRectangle)
                .ToArray();
            if (images.Length == 0)
            {
                return null;
            }

            screen = GetDC(nint.Zero);
            if (screen == nint.Zero)
            {
                return null;
            }

            var pixels = new List<uint>(images.Length * LoaderVisualSampleGrid * LoaderVisualSampleGrid);
            foreach (var bounds in images)
            {
                for (var row = 0; row < LoaderVisualSampleGrid; row++)
                {
                    for (var column = 0; column < LoaderVisualSampleGrid; column++)
                    {
                        var x = (int)(bounds.Left + (bounds.Width * (column + 0.5) / LoaderVisualSampleGrid));
                        var y = (int)(bounds.Top + (bounds.Height * (row + 0.5) / LoaderVisualSampleGrid));
                        var pixel = GetPixel(screen, x, y);
                        // CLR_INVALID: the point could not be read.
                        if (pixel == 0xFFFFFFFF)
                        {
                            return null;
                        }

                        pixels.Add(pixel);
                    }
                }
            }

            return IsSameGtsLoadingWindow(window, loadingWindowIdentity) ? pixels.ToArray() : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (screen != nint.Zero)
            {
                ReleaseDC(nint.Zero, screen);
            }
        }
    }

    /// <summary>
    /// Clicks the loader's own "click here" retry once, only while the exact loader still shows
    /// the same status, then classifies any browser reload prompt and whether the page moved on.
    /// </summary>
    private async Task<GtsLoadingRetryDispatchResult> TryClickGtsLoadingRetryLinkAsync(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var retryOperation, bindToCurrentContext: true) ||
            retryOperation is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsLoadingRetryDispatchResult.ActionOutcomeUnknownRequiresSupervision
                : GtsLoadingRetryDispatchResult.NotVerified;
        }

        using (retryOperation)
        {
            var boundary = GetStalledLoaderActionBoundaryAtDispatch(
                launchTarget,
                loadingWindowIdentity,
                expectedLoadingSignature,
                progress,
                out var loadingWindow);
            if (boundary == GtsStalledLoaderActionBoundaryResult.RequiresSupervision)
            {
                return ClassifyLoaderRetryPromptSupervision(loadingWindowIdentity, progress);
            }

            if (boundary != GtsStalledLoaderActionBoundaryResult.Clear || loadingWindow is null)
            {
                return GtsLoadingRetryDispatchResult.NotVerified;
            }

            var retryLinks = new List<AutomationElement>();
            foreach (var element in FindDescendantsWithCachedNames(loadingWindow))
            {
                try
                {
                    if (element.Cached.IsOffscreen ||
                        !IsExactObservedLoaderRetryLabel(element.Cached.Name ?? string.Empty) ||
                        (element.Cached.ControlType != ControlType.Hyperlink && element.Cached.ControlType != ControlType.Button) ||
                        !IsInsideDocument(element))
                    {
                        continue;
                    }

                    retryLinks.Add(element);
                }
                catch
                {
                    return GtsLoadingRetryDispatchResult.NotVerified;
                }
            }

            // One retry link or none at all; a look-alike beside it leaves the loader untouched.
            if (retryLinks.Count != 1)
            {
                progress?.Report("The loader did not show exactly one in-page retry link; no retry was clicked.");
                return GtsLoadingRetryDispatchResult.NotVerified;
            }

            var dispatch = TryInvokeWithDeadline(
                retryLinks[0],
                () => GetStalledLoaderActionBoundaryAtDispatch(
                    launchTarget,
                    loadingWindowIdentity,
                    expectedLoadingSignature,
                    progress,
                    out _));
            if (dispatch.DispatchResult == UiaActionDispatchResult.OutcomeUnknown)
            {
                return GtsLoadingRetryDispatchResult.ActionOutcomeUnknownRequiresSupervision;
            }

            if (dispatch.ActionBoundary == GtsStalledLoaderActionBoundaryResult.RequiresSupervision)
            {
                return ClassifyLoaderRetryPromptSupervision(loadingWindowIdentity, progress);
            }

            if (dispatch.DispatchResult != UiaActionDispatchResult.Dispatched)
            {
                return GtsLoadingRetryDispatchResult.NotVerified;
            }

            progress?.Report("Clicked the loader's in-page retry link once; verifying that the page moved on.");
            switch (TryConfirmBrowserReloadPrompt(progress, loadingWindowIdentity))
            {
                case BrowserReloadPromptConfirmationResult.ExactOwnerLinkedTopLevelRequiresSupervision:
                    return GtsLoadingRetryDispatchResult.ExactOwnerLinkedTopLevelRequiresSupervision;
                case BrowserReloadPromptConfirmationResult.None:
                    break;
                default:
                    return GtsLoadingRetryDispatchResult.TopLevelPromptInspectionIndeterminate;
            }

            var postconditionDeadline = DateTimeOffset.Now + LoadingRetryNavigationPostconditionTimeout;
            while (true)
            {
                var postcondition = ObserveLoadingRetryPostcondition(loadingWindowIdentity, expectedLoadingSignature);
                if (postcondition is GtsLoadingRetryPostcondition.ChangedWhileBound or GtsLoadingRetryPostcondition.WindowClosedOrReplaced)
                {
                    return GtsLoadingRetryDispatchResult.TransitionVerified;
                }

                if (postcondition == GtsLoadingRetryPostcondition.Indeterminate || DateTimeOffset.Now >= postconditionDeadline)
                {
                    return GtsLoadingRetryDispatchResult.NotVerified;
                }

                await Task.Delay(LoadingStateProbeInterval, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static GtsLoadingRetryDispatchResult ClassifyLoaderRetryPromptSupervision(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        IProgress<string>? progress)
        => ObserveExactOwnerLinkedTopLevelBrowserPrompt(loadingWindowIdentity, progress)
            == BrowserReloadPromptConfirmationResult.ExactOwnerLinkedTopLevelRequiresSupervision
                ? GtsLoadingRetryDispatchResult.ExactOwnerLinkedTopLevelRequiresSupervision
                : GtsLoadingRetryDispatchResult.TopLevelPromptInspectionIndeterminate;

    private static GtsLoadingRetryPostcondition ObserveLoadingRetryPostcondition(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature)
    {
        var expected = new HashSet<GtsBrowserWindowIdentity>
        {
            new(loadingWindowIdentity.ProcessId, loadingWindowIdentity.ProcessStartTimeUtcTicks, loadingWindowIdentity.NativeWindowHandle)
        };
        var presence = GetExpectedBrowserWindowPresence(expected, out var windows);
        if (presence == GtsBrowserIdentityPresence.Absent)
        {
            return GtsLoadingRetryPostcondition.WindowClosedOrReplaced;
        }

        if (presence != GtsBrowserIdentityPresence.Present || windows.Count != 1)
        {
            return GtsLoadingRetryPostcondition.Indeterminate;
        }

        if (!IsSameGtsLoadingWindow(windows[0], loadingWindowIdentity))
        {
            return GtsLoadingRetryPostcondition.WindowClosedOrReplaced;
        }

        return TryBuildGtsLoadingScreenSignature(windows[0], out var signature) &&
               string.Equals(signature, expectedLoadingSignature, StringComparison.Ordinal)
            ? GtsLoadingRetryPostcondition.Unchanged
            : GtsLoadingRetryPostcondition.ChangedWhileBound;
    }

    /// <summary>
    /// Boundary of the content-provider close: the exact window is still there once and still at
    /// the configured location of the target environment.
    /// </summary>
    private static GtsStalledLoaderActionBoundaryResult EvaluateStalledLoaderActionBoundary(
        GtsBrowserWindowIdentity identity,
        GtsObservationTargetEnvironment targetEnvironment)
    {
        var presence = GetExpectedBrowserWindowPresence(
            new HashSet<GtsBrowserWindowIdentity> { identity },
            out var windows);
        if (presence == GtsBrowserIdentityPresence.Absent)
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        if (presence != GtsBrowserIdentityPresence.Present || windows.Count != 1)
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        var location = GetWindowBrowserLocationEvidence(
            windows[0],
            value => IsConfirmedConfiguredGtsSessionLocation(
                value,
                targetEnvironment == GtsObservationTargetEnvironment.LocalMock));
        return location switch
        {
            GtsBrowserLocationEvidence.Matched => GtsStalledLoaderActionBoundaryResult.Clear,
            GtsBrowserLocationEvidence.Gone => GtsStalledLoaderActionBoundaryResult.LoaderChanged,
            _ => GtsStalledLoaderActionBoundaryResult.RequiresSupervision
        };
    }

    /// <summary>
    /// Brings the visible GTS browser window forward and maximized, so the pages that follow are
    /// on screen; a window that is already there is left alone.
    /// </summary>
    private static void TryFocusAndMaximizeGtsWindow(IProgress<string>? progress)
    {
        foreach (var candidate in FindCandidateTopLevelWindows())
        {
            try
            {
                using var process = Process.GetProcessById(candidate.Current.ProcessId);
                if (!IsBrowserProcess(process.ProcessName) ||
                    (!IsPotentialGtsSessionBrowserTitle(SafeName(candidate)) && !ContainsGtsLoadingScreen(candidate)))
                {
                    continue;
                }

                if (ReadDiagnosticWindowState(candidate) != DiagnosticWindowState.Maximized &&
                    TryMaximizeWithDeadline(candidate))
                {
                    progress?.Report("Maximized the diagnostic browser window.");
                }

                TryBringWindowToForeground(candidate);
                return;
            }
            catch
            {
                // A window that closed during the scan is skipped.
            }
        }
    }

    private static DiagnosticWindowState ReadDiagnosticWindowState(AutomationElement window)
    {
        try
        {
            if (!window.TryGetCurrentPattern(WindowPattern.Pattern, out var pattern) || pattern is not WindowPattern windowPattern)
            {
                return DiagnosticWindowState.Unknown;
            }

            return windowPattern.Current.WindowVisualState switch
            {
                WindowVisualState.Maximized => DiagnosticWindowState.Maximized,
                WindowVisualState.Minimized => DiagnosticWindowState.Minimized,
                _ => DiagnosticWindowState.Normal
            };
        }
        catch
        {
            return DiagnosticWindowState.Unknown;
        }
    }

    /// <summary>
    /// Null when the observed window is already maximized or cannot be maximized (the page is then
    /// used as it is). After maximizing, a continue-polling result asks for a fresh snapshot before
    /// any page action.
    /// </summary>
    private GtsServerLoginResult? EnsureObservedDiagnosticWindowMaximized(
        GtsObservationResponse response,
        GtsObservationWindow observedWindow,
        bool launched,
        string launchTarget,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!TryRebindObservedWindowExactly(observedWindow, out var window) || window is null ||
            ReadDiagnosticWindowState(window) == DiagnosticWindowState.Maximized)
        {
            return null;
        }

        var preparation = TryMaximizeWithDeadline(window)
            ? DiagnosticWindowPreparation.Maximized
            : DiagnosticWindowPreparation.NotVerified;
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
        }

        if (preparation != DiagnosticWindowPreparation.Maximized)
        {
            progress?.Report("The diagnostic window could not be maximized; it is used as it is.");
            return null;
        }

        var evidence = new Dictionary<string, string>(CreateObservationEvidence(response), StringComparer.Ordinal)
        {
            ["resumeObservedAction"] = "MaximizeDiagnosticWindow",
            ["resumeObservedContinuePolling"] = bool.TrueString
        };
        return new GtsServerLoginResult(
            launched,
            false,
            false,
            "Maximized the diagnostic window; observing it again before any page action.",
            launchTarget,
            evidence);
    }

    /// <summary>
    /// Settles the live in-page retry receipt against the newest snapshot. Null when there is no
    /// receipt or the retry visibly moved the page (the receipt is then cleared); a result whose
    /// loaderRetryContinuePolling is true asks for another snapshot; any other result ends the
    /// monitor with the session preserved.
    /// </summary>
    private GtsServerLoginResult? HandlePendingObservedLoaderRetry(
        GtsObservationResponse snapshot,
        GtsObservationWindow loader,
        string loaderStatus,
        bool launched,
        string launchTarget,
        CancellationToken cancellationToken)
    {
        var pending = _pendingObservedLoaderRetry;
        if (pending is null)
        {
            return null;
        }

        var sameLoader = loader.ProcessId == pending.ProcessId &&
                         loader.ProcessStartedAtUtcTicks == pending.ProcessStartedAtUtcTicks &&
                         loader.NativeWindowHandle == pending.NativeWindowHandle;
        if (!sameLoader || !string.Equals(loaderStatus, pending.LoaderStatus, StringComparison.Ordinal))
        {
            _pendingObservedLoaderRetry = null;
            _observedReloadPromptDispatchGate.Reset();
            return null;
        }

        if (loader.ReloadPromptEvidenceIndeterminate)
        {
            return CreateObservedSnapshotPreserveResult(
                snapshot,
                launched,
                launchTarget,
                "Browser reload-confirmation evidence after the in-page retry could not be read exactly. The loader was preserved without another action.");
        }

        if (loader.ReloadPrompt is { } prompt)
        {
            // One automatic confirmation per retry receipt, and only for a reviewed prompt kind.
            if (!IsAutomaticObservedReloadPromptDispatchAllowed(launchTarget, prompt) ||
                !_observedReloadPromptDispatchGate.TryClaim(CreateObservedReloadPromptTicket(pending, prompt)))
            {
                return CreateObservedSnapshotPreserveResult(
                    snapshot,
                    launched,
                    launchTarget,
                    "The in-page retry raised a browser reload confirmation that is not reviewed for automatic confirmation, or was already confirmed once. Confirm it manually, then use Continue Automation.");
            }

            var dispatch = TryInvokeObservedReloadPromptWithDeadline(
                snapshot,
                loader,
                launchTarget,
                prompt,
                pending.LoaderDocumentRuntimeId,
                cancellationToken,
                out var boundaryDiagnostic);
            if (dispatch == UiaActionDispatchResult.OutcomeUnknown)
            {
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            }

            if (dispatch != UiaActionDispatchResult.Dispatched)
            {
                return CreateObservedSnapshotPreserveResult(
                    snapshot,
                    launched,
                    launchTarget,
                    $"The browser reload confirmation changed at its action boundary ({boundaryDiagnostic}); nothing was clicked and the loader was preserved.");
            }

            return CreateLoaderRetryContinuePollingResult(
                snapshot,
                launched,
                launchTarget,
                "Confirmed the browser reload prompt raised by the in-page retry once; waiting for the page to move on.",
                DateTimeOffset.UtcNow);
        }

        if (DateTimeOffset.UtcNow < pending.ExpiresAtUtc)
        {
            return CreateLoaderRetryContinuePollingResult(
                snapshot,
                launched,
                launchTarget,
                "Waiting for the in-page retry to move the loader on.",
                reloadPromptDispatchedAtUtc: null);
        }

        // The retry did not move the page within its window; the stall rules decide what follows,
        // within the loader retry budget.
        _pendingObservedLoaderRetry = null;
        _observedReloadPromptDispatchGate.Reset();
        return null;
    }

    private static GtsServerLoginResult CreateLoaderRetryContinuePollingResult(
        GtsObservationResponse snapshot,
        bool launched,
        string launchTarget,
        string message,
        DateTimeOffset? reloadPromptDispatchedAtUtc)
    {
        var evidence = new Dictionary<string, string>(CreateObservationEvidence(snapshot), StringComparer.Ordinal)
        {
            ["loaderRetryContinuePolling"] = bool.TrueString
        };
        if (reloadPromptDispatchedAtUtc is { } dispatchedAt)
        {
            evidence["reloadPromptDispatchedAtUtc"] = dispatchedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }

        return new GtsServerLoginResult(launched, false, false, message, launchTarget, evidence);
    }

    /// <summary>The top-level window (a child of the desktop root) that holds the element.</summary>
    private static AutomationElement? ResolveTopLevelWindow(AutomationElement? element)
    {
        try
        {
            var walker = TreeWalker.ControlViewWalker;
            var root = AutomationElement.RootElement;
            var current = element;
            for (var depth = 0; current is not null && depth < 64; depth++)
            {
                var parent = walker.GetParent(current);
                if (parent is null)
                {
                    return null;
                }

                if (Automation.Compare(parent, root))
                {
                    return current;
                }

                current = parent;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The prompt window is exactly the observed prompt identity and a live, visible, enabled
    /// window of the loader's process whose owner chain reaches the disabled loader.
    /// </summary>
    private static bool IsWindowActionableOwnedGtsLoginPromptAtActionBoundary(
        AutomationElement promptWindow,
        int expectedProcessId,
        GtsBrowserWindowIdentity loaderIdentity,
        GtsBrowserWindowIdentity? promptIdentity)
        => promptIdentity is not null &&
           loaderIdentity.ProcessId == expectedProcessId &&
           TryCreateBrowserWindowIdentity(promptWindow, out var currentPrompt) &&
           currentPrompt == promptIdentity &&
           IsExactOwnedTopLevelPromptBindingAtActionBoundary(
               new GtsLoadingWindowIdentity(
                   (int)loaderIdentity.NativeWindowHandle,
                   loaderIdentity.ProcessId,
                   loaderIdentity.ProcessStartedAtUtcTicks),
               promptIdentity.NativeWindowHandle);

    /// <summary>
    /// The ticket of the live retry receipt for this prompt, when the receipt belongs to this
    /// loader window and its status.
    /// </summary>
    private bool TryBuildObservedReloadPromptActionTicket(
        GtsObservationResponse response,
        GtsObservationWindow loaderWindow,
        GtsObservationReloadPrompt prompt,
        out string ticket)
    {
        ticket = string.Empty;
        var pending = _pendingObservedLoaderRetry;
        if (pending is null ||
            pending.ProcessId != loaderWindow.ProcessId ||
            pending.ProcessStartedAtUtcTicks != loaderWindow.ProcessStartedAtUtcTicks ||
            pending.NativeWindowHandle != loaderWindow.NativeWindowHandle ||
            !string.Equals(pending.LoaderStatus, response.LoaderStatus, StringComparison.Ordinal))
        {
            return false;
        }

        ticket = CreateObservedReloadPromptTicket(pending, prompt);
        return true;
    }

    /// <summary>Invokes the affirmative button bound by runtime id inside the exact prompt window.</summary>
    private static bool TryDispatchExactObservedReloadPromptAffirmativeAtBoundary(
        AutomationElement? promptWindow,
        int expectedProcessId,
        IReadOnlyList<int> affirmativeRuntimeId)
        => promptWindow is not null &&
           TryResolveExactElementAtDispatchBoundary(promptWindow, affirmativeRuntimeId, out var button) &&
           button is not null &&
           TryInvokeReloadPromptAffirmative(button, expectedProcessId);

    /// <summary>
    /// Invokes the affirmative button bound by runtime id among the windows of the loader's
    /// process; it must be the only element with that id.
    /// </summary>
    private static bool TryDispatchObservedReloadPromptAffirmativeButtonAtActionBoundary(
        int expectedProcessId,
        IReadOnlyList<int> affirmativeRuntimeId)
    {
        AutomationElement? button = null;
        try
        {
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(
                         TreeScope.Children,
                         new PropertyCondition(AutomationElement.ProcessIdProperty, expectedProcessId)))
            {
                var matches = window.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.RuntimeIdProperty, affirmativeRuntimeId.ToArray()));
                if (matches.Count == 0)
                {
                    continue;
                }

                if (matches.Count > 1 || button is not null)
                {
                    return false;
                }

                button = matches[0];
            }
        }
        catch
        {
            return false;
        }

        return button is not null && TryInvokeReloadPromptAffirmative(button, expectedProcessId);
    }

    private static bool TryInvokeReloadPromptAffirmative(AutomationElement button, int expectedProcessId)
    {
        var current = button.Current;
        if (current.ProcessId != expectedProcessId ||
            current.ControlType != ControlType.Button ||
            !current.IsEnabled ||
            !button.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) ||
            pattern is not InvokePattern invoke)
        {
            return false;
        }

        invoke.Invoke();
        return true;
    }
}
