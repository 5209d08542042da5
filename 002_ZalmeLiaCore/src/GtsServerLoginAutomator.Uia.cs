using System.Diagnostics;
using System.Globalization;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// One cached walk of the desktop's top-level windows. The tool's own windows and hidden or
    /// zero-size windows are never candidates; a failed walk yields none.
    /// </summary>
    private static IReadOnlyList<AutomationElement> ScanCandidateTopLevelWindows()
    {
        var windows = new List<AutomationElement>();
        try
        {
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.ProcessIdProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            cacheRequest.Add(AutomationElement.BoundingRectangleProperty);
            AutomationElementCollection children;
            using (cacheRequest.Activate())
            {
                children = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            }

            foreach (AutomationElement child in children)
            {
                var bounds = child.Cached.BoundingRectangle;
                if (child.Cached.ProcessId != Environment.ProcessId
                    && !child.Cached.IsOffscreen
                    && !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
                {
                    windows.Add(child);
                }
            }
        }
        catch
        {
            // A window that disappears mid-walk fails the walk; the next scan starts afresh.
        }

        return windows;
    }

    private static IEnumerable<AutomationElement> FindDescendants(AutomationElement root)
    {
        try
        {
            return root.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Name, control type and offscreen state come from one FindAll round trip and are read from
    /// Cached; other properties are still live.
    /// </summary>
    private static IEnumerable<AutomationElement> FindDescendantsWithCachedNames(AutomationElement root)
    {
        try
        {
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.NameProperty);
            cacheRequest.Add(AutomationElement.ControlTypeProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            using (cacheRequest.Activate())
            {
                return root.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>().ToArray();
            }
        }
        catch
        {
            return [];
        }
    }

    private static AutomationElement? FindByAutomationId(AutomationElement root, string automationId)
    {
        try
        {
            return root.FindFirst(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One provider-side search for an enabled, on-screen element whose name equals the text,
    /// ignoring case. Automation errors reach the caller.
    /// </summary>
    private static AutomationElement? FindExactNameFast(AutomationElement root, string name)
        => root.FindFirst(
            TreeScope.Descendants,
            new AndCondition(
                new PropertyCondition(AutomationElement.NameProperty, name, PropertyConditionFlags.IgnoreCase),
                new PropertyCondition(AutomationElement.IsEnabledProperty, true),
                new PropertyCondition(AutomationElement.IsOffscreenProperty, false)));

    /// <summary>
    /// First descendant whose name contains the text, ignoring case. With interactiveOnly, only an
    /// enabled, on-screen, actionable element counts.
    /// </summary>
    private static AutomationElement? FindElementByNameContains(AutomationElement root, string text, bool interactiveOnly)
    {
        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                    && (!interactiveOnly
                        || (element.Current.IsEnabled && !element.Current.IsOffscreen && IsActionable(element))))
                {
                    return element;
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return null;
    }

    /// <summary>Searches every candidate window in order.</summary>
    private static AutomationElement? FindElementByNameContains(string text, bool interactiveOnly)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            if (FindElementByNameContains(window, text, interactiveOnly) is { } element)
            {
                return element;
            }
        }

        return null;
    }

    private static bool HasUsableBoundingRectangle(AutomationElement element)
    {
        try
        {
            var bounds = element.Current.BoundingRectangle;
            return !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A control a user clicks: a clickable control type, or any element that can be invoked,
    /// toggled or selected. Plain text and containers are not actionable.
    /// </summary>
    private static bool IsActionable(AutomationElement element)
    {
        try
        {
            var controlType = element.Current.ControlType;
            return controlType == ControlType.Button
                   || controlType == ControlType.Hyperlink
                   || controlType == ControlType.MenuItem
                   || controlType == ControlType.ListItem
                   || controlType == ControlType.TabItem
                   || controlType == ControlType.RadioButton
                   || controlType == ControlType.CheckBox
                   || controlType == ControlType.SplitButton
                   || element.TryGetCurrentPattern(InvokePattern.Pattern, out _)
                   || element.TryGetCurrentPattern(TogglePattern.Pattern, out _)
                   || element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out _);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsInsideDocument(AutomationElement element)
        => GetDocumentAncestry(element) == GtsDocumentAncestry.InsideDocument;

    /// <summary>
    /// Walks the control-view parents (not the element itself): a Document ancestor means inside a
    /// page, reaching the desktop root means outside, and an unreadable or over-deep walk is
    /// Indeterminate.
    /// </summary>
    private static GtsDocumentAncestry GetDocumentAncestry(AutomationElement element)
    {
        try
        {
            var walker = TreeWalker.ControlViewWalker;
            var current = walker.GetParent(element);
            for (var depth = 0; depth < 64; depth++)
            {
                if (current is null)
                {
                    return GtsDocumentAncestry.OutsideDocument;
                }

                if (current.Current.ControlType == ControlType.Document)
                {
                    return GtsDocumentAncestry.InsideDocument;
                }

                current = walker.GetParent(current);
            }
        }
        catch
        {
        }

        return GtsDocumentAncestry.Indeterminate;
    }

    /// <summary>
    /// An empty or all-zero runtime id cannot identify an element between observation and action.
    /// </summary>
    private static bool TryGetAutomationRuntimeId(AutomationElement element, out int[] runtimeId)
    {
        try
        {
            runtimeId = element.GetRuntimeId();
            return runtimeId is { Length: > 0 } && runtimeId.Any(static value => value != 0);
        }
        catch
        {
            runtimeId = [];
            return false;
        }
    }

    /// <summary>
    /// Adds the cached element and its cached subtree in tree order, each paired with the runtime
    /// id of its innermost Document (null outside any page). A subtree that cannot be read, or
    /// documents nested deeper than 16, are left out and reported as false.
    /// </summary>
    private static bool TryCollectBoundaryDescendants(
        AutomationElement element,
        CacheRequest cacheRequest,
        string? currentDocumentRuntimeId,
        int currentDocumentDepth,
        int ordinal,
        List<(AutomationElement Element, string? DocumentRuntimeId)> descendants)
    {
        try
        {
            if (element.Cached.ControlType == ControlType.Document)
            {
                if (++currentDocumentDepth > 16
                    || element.GetCachedPropertyValue(AutomationElement.RuntimeIdProperty) is not int[] { Length: > 0 } runtimeId)
                {
                    return false;
                }

                currentDocumentRuntimeId = string.Join('.', runtimeId);
            }

            descendants.Add((element, currentDocumentRuntimeId));
            var complete = true;
            var childOrdinal = 0;
            foreach (AutomationElement child in element.CachedChildren)
            {
                complete &= TryCollectBoundaryDescendants(
                    child,
                    cacheRequest,
                    currentDocumentRuntimeId,
                    currentDocumentDepth,
                    childOrdinal++,
                    descendants);
            }

            return complete;
        }
        catch
        {
            return false;
        }
    }

    private static string SafeName(AutomationElement element)
    {
        try
        {
            return element.Current.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Title and process name of each candidate window, for a result's evidence.</summary>
    private static IReadOnlyDictionary<string, string> CaptureWindowEvidence()
    {
        var evidence = new Dictionary<string, string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var window in FindCandidateTopLevelWindows())
        {
            string processName;
            try
            {
                using var process = Process.GetProcessById(window.Current.ProcessId);
                processName = process.ProcessName;
            }
            catch
            {
                processName = string.Empty;
            }

            evidence[$"window.{index}.title"] = SafeName(window);
            evidence[$"window.{index}.process"] = processName;
            index++;
        }

        evidence["window.count"] = index.ToString(CultureInfo.InvariantCulture);
        return evidence;
    }

    private static UiaActionDispatchResult TryInvokeWithDeadline(
        AutomationElement element,
        Func<bool>? actionBoundaryGuard,
        GtsSensitiveActionSafety actionSafety)
    {
        var dispatch = new InvokeActionDispatch
        {
            resolveActionElement = CaptureResumeActionElementResolver(element),
            effectiveBoundaryGuard = CombineResumeActionBoundaryGuard(element, actionBoundaryGuard)
        };
        return RunSensitiveUiaActionWithDeadline(dispatch.Dispatch, actionSafety: actionSafety);
    }

    /// <summary>
    /// Invokes only while the boundary guard returns Clear; the last guard result is returned with
    /// the dispatch outcome (Clear when the guard never ran).
    /// </summary>
    private static GtsGuardedUiaActionDispatchResult TryInvokeWithDeadline(
        AutomationElement element,
        Func<GtsStalledLoaderActionBoundaryResult> dispatchBoundaryGuard)
    {
        var observedBoundary = GtsStalledLoaderActionBoundaryResult.Clear;
        var result = TryInvokeWithDeadline(
            element,
            () => (observedBoundary = dispatchBoundaryGuard()) == GtsStalledLoaderActionBoundaryResult.Clear,
            GtsSensitiveActionSafety.Conservative);
        return new GtsGuardedUiaActionDispatchResult(result, observedBoundary);
    }

    private static UiaActionDispatchResult TryInvokeReviewedForgeRockLoginButtonWithDeadline(AutomationElement button)
    {
        var dispatch = new LoginButtonInvokeDispatch
        {
            resolveActionElement = CaptureResumeActionElementResolver(button),
            actionBoundaryGuard = CombineResumeActionBoundaryGuard(button)
        };
        return RunSensitiveUiaActionWithDeadline(dispatch.Dispatch, actionSafety: GtsSensitiveActionSafety.Conservative);
    }

    /// <summary>Closes through WindowPattern only while the boundary guard returns Clear.</summary>
    private static GtsGuardedUiaActionDispatchResult TryCloseWindowPatternWithDeadline(
        AutomationElement window,
        Func<GtsStalledLoaderActionBoundaryResult> dispatchBoundaryGuard)
    {
        var observedBoundary = GtsStalledLoaderActionBoundaryResult.Clear;
        var dispatch = new WindowCloseDispatch
        {
            resolveActionWindow = CaptureResumeActionElementResolver(window),
            effectiveBoundaryGuard = CombineResumeActionBoundaryGuard(
                window,
                () => (observedBoundary = dispatchBoundaryGuard()) == GtsStalledLoaderActionBoundaryResult.Clear)
        };
        var result = RunSensitiveUiaActionWithDeadline(dispatch.Dispatch, actionSafety: GtsSensitiveActionSafety.Conservative);
        return new GtsGuardedUiaActionDispatchResult(result, observedBoundary);
    }

    /// <summary>An item that is already selected counts as selected without a dispatch.</summary>
    private static bool TrySelectWithDeadline(AutomationElement element)
    {
        var dispatch = new SelectionItemDispatch
        {
            resolveActionElement = CaptureResumeActionElementResolver(element),
            actionBoundaryGuard = CombineResumeActionBoundaryGuard(element)
        };
        var result = RunSensitiveUiaActionWithDeadline(dispatch.Dispatch, actionSafety: GtsSensitiveActionSafety.Conservative);
        return dispatch.alreadySelected || result == UiaActionDispatchResult.Dispatched;
    }

    /// <summary>An element that is already expanded counts as expanded without a dispatch.</summary>
    private static bool TryExpandWithDeadline(AutomationElement element)
    {
        var dispatch = new ExpandDispatch
        {
            resolveActionElement = CaptureResumeActionElementResolver(element),
            actionBoundaryGuard = CombineResumeActionBoundaryGuard(element)
        };
        var result = RunSensitiveUiaActionWithDeadline(dispatch.Dispatch, actionSafety: GtsSensitiveActionSafety.Conservative);
        return dispatch.alreadyExpanded || result == UiaActionDispatchResult.Dispatched;
    }

    /// <summary>Scrolls one large step down through ScrollPattern, when the element scrolls vertically.</summary>
    private static bool TryScrollDownWithDeadline(AutomationElement element)
    {
        var resolveActionElement = CaptureResumeActionElementResolver(element);
        var actionBoundaryGuard = CombineResumeActionBoundaryGuard(element);
        return RunSensitiveUiaActionWithDeadline(dispatchLease =>
        {
            var actionElement = resolveActionElement?.Invoke();
            if (actionElement is null
                || !actionElement.TryGetCurrentPattern(ScrollPattern.Pattern, out var patternObject)
                || patternObject is not ScrollPattern scrollPattern
                || !scrollPattern.Current.VerticallyScrollable)
            {
                return UiaActionDispatchResult.NotDispatched;
            }

            return TryDispatchSensitiveUiaAction(
                dispatchLease,
                actionBoundaryGuard,
                () => scrollPattern.ScrollVertical(ScrollAmount.LargeIncrement));
        }, actionSafety: GtsSensitiveActionSafety.Conservative) == UiaActionDispatchResult.Dispatched;
    }

    /// <summary>
    /// Invokes the element; only when the invoke was certainly not dispatched, native input is
    /// allowed and the guard still holds does a native click follow. An unknown outcome is never
    /// followed by a second action.
    /// </summary>
    private static bool TryInvokeOrClick(
        AutomationElement element,
        bool allowClickFallback = true,
        Func<bool>? actionBoundaryGuard = null,
        GtsSensitiveActionSafety actionSafety = GtsSensitiveActionSafety.Conservative)
    {
        var dispatch = TryInvokeWithDeadline(element, actionBoundaryGuard, actionSafety);
        return dispatch == UiaActionDispatchResult.Dispatched
               || (dispatch == UiaActionDispatchResult.NotDispatched
                   && allowClickFallback
                   && GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null)
                   && (actionBoundaryGuard?.Invoke() ?? true)
                   && TryClickElement(element));
    }

    /// <summary>
    /// Like <see cref="TryInvokeOrClick"/>, but before the native click the window is brought to
    /// the foreground when asked; the message is reported when that fails.
    /// </summary>
    private static bool TryInvokeOrForegroundClick(
        AutomationElement element,
        AutomationElement window,
        bool bringToForeground,
        IProgress<string>? progress,
        string foregroundFailureMessage,
        GtsSensitiveActionSafety actionSafety = GtsSensitiveActionSafety.Conservative)
    {
        var dispatch = TryInvokeWithDeadline(element, null, actionSafety);
        if (dispatch != UiaActionDispatchResult.NotDispatched)
        {
            return dispatch == UiaActionDispatchResult.Dispatched;
        }

        if (!GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null))
        {
            return false;
        }

        if (bringToForeground && !TryBringWindowToForeground(window))
        {
            progress?.Report(foregroundFailureMessage);
            return false;
        }

        return TryClickElement(element);
    }
}
