using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;
using Condition = System.Windows.Automation.Condition;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private static readonly ConcurrentDictionary<string, AutomationElement> ContentFrames = new(StringComparer.Ordinal);

    /// <summary>The exact window again by handle, with the same process id and start time.</summary>
    private static bool TryRebindObservedWindowExactly(
        GtsBrowserWindowIdentity identity,
        out AutomationElement? window)
    {
        window = null;
        try
        {
            var candidate = AutomationElement.FromHandle(new nint(identity.NativeWindowHandle));
            if (candidate is null ||
                !TryCreateBrowserWindowIdentity(candidate, out var current) ||
                current != identity)
            {
                return false;
            }

            window = candidate;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The authorized handle still belongs to the authorized process, which is still the same
    /// started process, and the scope was not invalidated.
    /// </summary>
    private static bool IsObservedNativeOwnershipContinuing(GtsResumeActionScope actionScope)
        => !actionScope.IsInvalidated &&
           CaptureExactNativeWindowBindings([actionScope.FreshWindow]).Count == 1 &&
           GetExpectedBrowserProcessPresence(new HashSet<GtsBrowserWindowIdentity> { actionScope.FreshWindow })
               == GtsBrowserIdentityPresence.Present;

    /// <summary>
    /// The rebound window is the observed identity with one tab and, for the configured GTS
    /// origin, the configured location; and the desktop's browser windows are exactly the ones the
    /// observation saw.
    /// </summary>
    private static bool TryProveExactStaticObservedBrowserTopology(
        AutomationElement window,
        GtsBrowserWindowIdentity identity,
        GtsObservedOrigin origin,
        IReadOnlyCollection<GtsBrowserWindowIdentity> browserWindowBaseline,
        out string boundaryStage)
    {
        boundaryStage = "exact window identity proof failed";
        if (!TryCreateBrowserWindowIdentity(window, out var current) || current != identity)
        {
            return false;
        }

        boundaryStage = "single browser tab proof failed";
        if (!HasExactlyOneBrowserTab(window))
        {
            return false;
        }

        boundaryStage = "configured origin proof failed";
        if (origin == GtsObservedOrigin.ConfiguredGts &&
            GetWindowBrowserLocationEvidence(
                window,
                value => IsConfirmedConfiguredGtsSessionLocation(value, simulationTarget: true) ||
                         IsConfirmedConfiguredGtsSessionLocation(value, simulationTarget: false))
            != GtsBrowserLocationEvidence.Matched)
        {
            return false;
        }

        boundaryStage = "static browser topology proof failed";
        var topology = new HashSet<GtsBrowserWindowIdentity>();
        try
        {
            foreach (AutomationElement topLevel in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                var processId = topLevel.Current.ProcessId;
                if (processId == Environment.ProcessId)
                {
                    continue;
                }

                using var process = Process.GetProcessById(processId);
                if (!IsBrowserProcess(process.ProcessName))
                {
                    continue;
                }

                if (!TryCreateBrowserWindowIdentity(topLevel, out var topLevelIdentity))
                {
                    return false;
                }

                topology.Add(topLevelIdentity);
            }
        }
        catch
        {
            return false;
        }

        if (!topology.SetEquals(browserWindowBaseline))
        {
            return false;
        }

        boundaryStage = "exact static topology proven";
        return true;
    }

    /// <summary>
    /// Commits the proven action through the lease and records its process-wide receipt in the same
    /// step, so the action and its receipt cannot be separated by another dispatcher.
    /// </summary>
    private static bool TryDispatchObservedProvenActionAtComponentAuthority(
        GtsResumeActionScope actionScope,
        SensitiveUiaActionDispatchLease dispatchLease,
        GtsObservedOrigin origin,
        GtsWorkflowScreen expectedScreen,
        string actionName,
        TimeSpan timeoutBudget,
        IReadOnlyCollection<GtsBrowserWindowIdentity> browserWindowBaseline,
        Action dispatchAction,
        out string boundaryStage)
    {
        if (dispatchLease.IsTimedOut ||
            dispatchLease.CancellationToken.IsCancellationRequested ||
            !IsObservedNativeOwnershipContinuing(actionScope))
        {
            boundaryStage = "component authority lost before dispatch";
            return false;
        }

        if (!ObservedActionReceiptLedger.CanDispatch())
        {
            boundaryStage = "another observed action receipt is pending";
            return false;
        }

        if (!dispatchLease.TryDispatch(() => ObservedActionReceiptLedger.RecordCommittedDispatchAndInvoke(
                actionScope.FreshWindow,
                origin,
                expectedScreen,
                actionName,
                timeoutBudget,
                dispatchAction,
                browserWindowBaseline)))
        {
            boundaryStage = "dispatch lease revoked before commit";
            return false;
        }

        boundaryStage = "dispatch committed";
        return true;
    }

    /// <summary>
    /// The one outermost page document of the one diagnostic session window. The same frame (same
    /// process, window and runtime id) is always returned as the same element instance, so a
    /// rebuilt or navigated frame compares unequal by reference.
    /// </summary>
    private AutomationElement? TryFindGtsContentFrame(string launchTarget)
    {
        if (!TryFindPotentialGtsSessionWindows(launchTarget, out var windows) || windows.Count != 1)
        {
            return null;
        }

        try
        {
            var window = windows[0];
            var frames = window.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document))
                .Cast<AutomationElement>()
                .Where(document => GetDocumentAncestry(document) == GtsDocumentAncestry.OutsideDocument)
                .ToArray();
            if (frames.Length != 1 || !TryGetAutomationRuntimeId(frames[0], out var runtimeId))
            {
                return null;
            }

            var key = $"{window.Current.ProcessId}:{window.Current.NativeWindowHandle}:{string.Join('.', runtimeId)}";
            return ContentFrames.GetOrAdd(key, frames[0]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The browser window identity behind the content frame, only while the frame is laid out and
    /// fits the width x height viewport the samples were taken at.
    /// </summary>
    private static bool TryCreateContentFrameIdentity(
        AutomationElement contentFrame,
        int width,
        int height,
        out GtsBrowserWindowIdentity? identity)
    {
        identity = null;
        try
        {
            var bounds = contentFrame.Current.BoundingRectangle;
            if (bounds.IsEmpty || bounds.Width > width || bounds.Height > height ||
                ResolveTopLevelWindow(contentFrame) is not { } window ||
                !TryCreateBrowserWindowIdentity(window, out var windowIdentity))
            {
                return false;
            }

            identity = windowIdentity;
            return true;
        }
        catch
        {
            identity = null;
            return false;
        }
    }

    /// <summary>Clear only while the pinned frame is still the session's frame with the same identity.</summary>
    private GtsStalledLoaderActionBoundaryResult VerifyProvenUnavailableContentFrameIdentity(
        string launchTarget,
        AutomationElement contentFrame,
        GtsBrowserWindowIdentity confirmedIdentity)
    {
        var current = TryFindGtsContentFrame(launchTarget);
        if (current is null)
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        if (!ReferenceEquals(current, contentFrame))
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        if (!TryCreateContentFrameIdentity(contentFrame, width: 2000, height: 1080, out var identity))
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        return identity == confirmedIdentity
            ? GtsStalledLoaderActionBoundaryResult.Clear
            : GtsStalledLoaderActionBoundaryResult.LoaderChanged;
    }

    /// <summary>
    /// The bound processes' liveness, counted as restartable only when the stable samples all name
    /// this frame's window and every window is ProcessOwned. Null when the samples or the frame do
    /// not hold.
    /// </summary>
    private static GtsResumeSessionObservation? TryObserveConfirmedUnavailableSession(
        IReadOnlyList<GtsContentProviderUnavailableObservation> confirmedSamples,
        AutomationElement contentFrame,
        IReadOnlyCollection<GtsBrowserWindowIdentity> expectedIdentities,
        IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> ownershipByIdentity)
    {
        if (!GtsContentProviderRecoveryPolicy.HasStableConfirmation(confirmedSamples) ||
            !TryCreateContentFrameIdentity(contentFrame, width: 2000, height: 1080, out var identity) ||
            confirmedSamples.Any(sample => sample.Identity != identity))
        {
            return null;
        }

        var liveness = ObserveBoundSessionLivenessAtCloseBoundary(expectedIdentities.ToHashSet());
        return liveness with
        {
            SampleCount = confirmedSamples.Count,
            OwnershipByIdentity = ownershipByIdentity,
            CanSafelyRestartBrowserSession = liveness.CanSafelyRestartBrowserSession &&
                expectedIdentities.All(expected =>
                    ownershipByIdentity.TryGetValue(expected, out var scope) &&
                    scope == GtsBrowserOwnershipScope.ProcessOwned)
        };
    }

    /// <summary>The bound processes' liveness alone, for when the windows could not be re-owned.</summary>
    private static GtsResumeSessionObservation? TryObserveConfirmedUnavailableSessionFallback(
        IReadOnlyList<GtsContentProviderUnavailableObservation> confirmedSamples,
        IReadOnlyCollection<GtsBrowserWindowIdentity> expectedIdentities)
    {
        if (expectedIdentities.Count == 0 ||
            !GtsContentProviderRecoveryPolicy.HasStableConfirmation(confirmedSamples))
        {
            return null;
        }

        return ObserveBoundSessionLivenessAtCloseBoundary(expectedIdentities.ToHashSet()) with
        {
            SampleCount = confirmedSamples.Count
        };
    }
}
