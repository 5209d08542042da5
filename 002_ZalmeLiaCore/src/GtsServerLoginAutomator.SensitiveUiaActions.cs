using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    // Process-wide state of cross-process UI Automation actions. It is read and written under
    // SensitiveUiaActionQuarantineGate; once the quarantine flag is set it is never cleared.
    private static SensitiveUiaActionRegistration? _pendingSensitiveUiaAction;
    private static int _sensitiveUiaActionQuarantined;
    private static string? _sensitiveUiaActionQuarantineReason;
    private static int _activeGtsAutomationOperationLeases;
    private static int _drainingModuleReadWorkers;

    /// <summary>Non-zero while this thread runs inside a reserved mutation boundary.</summary>
    [ThreadStatic]
    private static int _currentThreadGtsMutationBoundaryDepth;

    private readonly GtsAutomationRunCoordinator _automationRunCoordinator = new();

    /// <summary>
    /// The one place where a sensitive action crosses into the target process: the boundary guard
    /// runs on the action worker first, and only a passing guard lets the lease commit and run the
    /// dispatch. A revoked lease or a failing guard dispatches nothing.
    /// </summary>
    private static UiaActionDispatchResult TryDispatchSensitiveUiaAction(
        SensitiveUiaActionDispatchLease dispatchLease,
        Func<bool>? actionBoundaryGuard,
        Action dispatch)
    {
        ArgumentNullException.ThrowIfNull(dispatchLease);
        ArgumentNullException.ThrowIfNull(dispatch);
        if (dispatchLease.WasRevokedBeforeDispatch ||
            (actionBoundaryGuard is not null && !actionBoundaryGuard()))
        {
            return UiaActionDispatchResult.NotDispatched;
        }

        return dispatchLease.TryDispatch(dispatch)
            ? UiaActionDispatchResult.Dispatched
            : UiaActionDispatchResult.NotDispatched;
    }

    /// <summary>
    /// The action guard decides first; the dispatch guard is asked only when the action guard is
    /// Clear. A missing guard counts as Clear.
    /// </summary>
    private static GtsStalledLoaderActionBoundaryResult ResolveClosePromptActionBoundary(
        Func<GtsStalledLoaderActionBoundaryResult>? actionBoundaryGuard,
        Func<GtsStalledLoaderActionBoundaryResult>? dispatchBoundaryGuard = null)
    {
        var actionBoundary = actionBoundaryGuard?.Invoke() ?? GtsStalledLoaderActionBoundaryResult.Clear;
        return actionBoundary != GtsStalledLoaderActionBoundaryResult.Clear
            ? actionBoundary
            : dispatchBoundaryGuard?.Invoke() ?? GtsStalledLoaderActionBoundaryResult.Clear;
    }

    /// <summary>
    /// Finds the element with this exact runtime id under the window; zero or several matches, or
    /// an unreadable tree, bind nothing.
    /// </summary>
    private static bool TryResolveExactElementAtDispatchBoundary(
        AutomationElement window,
        IReadOnlyList<int>? runtimeId,
        out AutomationElement? element)
    {
        element = null;
        if (runtimeId is null || runtimeId.Count == 0)
        {
            return false;
        }

        try
        {
            var matches = window.FindAll(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.RuntimeIdProperty, runtimeId.ToArray()));
            if (matches.Count != 1)
            {
                return false;
            }

            element = matches[0];
            return true;
        }
        catch
        {
            element = null;
            return false;
        }
    }

    private static bool IsExactEnabledButtonStillBoundAtDispatchBoundary(
        AutomationElement window,
        IReadOnlyList<int>? buttonRuntimeId,
        string? label,
        int expectedProcessId)
    {
        if (string.IsNullOrEmpty(label) ||
            !TryResolveExactElementAtDispatchBoundary(window, buttonRuntimeId, out var button) ||
            button is null)
        {
            return false;
        }

        try
        {
            var current = button.Current;
            return current.ControlType == ControlType.Button &&
                   current.IsEnabled &&
                   !current.IsOffscreen &&
                   current.ProcessId == expectedProcessId &&
                   string.Equals(current.Name, label, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private sealed partial class LoaderCloseBoundary
    {
        public IReadOnlySet<GtsBrowserWindowIdentity> expected = new HashSet<GtsBrowserWindowIdentity>();

        public GtsBrowserWindowIdentity expectedIdentity = new(0, 0, 0);

        public Func<GtsStalledLoaderActionBoundaryResult>? closeDispatchBoundaryGuard;
    }

    private sealed partial class ResumePromptDispatchBoundary
    {
        /// <summary>
        /// Passes only with a bound affirmative pattern and a still-valid inventory.
        /// </summary>
        internal bool IsAffirmativeBoundAndInventoryValid()
            => boundaryInvoke is not null &&
               dispatch.CheckAtStage("validating inventory", dispatch.CheckInventory);

        internal void InvokeAffirmative()
            => (boundaryInvoke ?? throw new InvalidOperationException(
                "The reload prompt affirmative was not bound at its dispatch boundary.")).Invoke();
    }
}
