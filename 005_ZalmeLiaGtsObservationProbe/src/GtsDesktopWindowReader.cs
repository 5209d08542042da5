using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.GtsObservationProbe;

/// <summary>
/// Reads the top-level browser windows through UI Automation caches and Win32 queries only: no
/// pattern is invoked, nothing is focused and no input is sent.
/// </summary>
internal static class GtsDesktopWindowReader
{
    private const int MaximumBrowserWindows = 64;
    /// <summary>
    /// Exceeding the node cap throws inside ToNode, and the window's Root is then null rather than
    /// a partial tree.
    /// </summary>
    private const int MaximumNodesPerWindow = 8192;
    /// <summary>
    /// The GetWindow command that returns the owner window, or zero for an unowned window.
    /// </summary>
    private const uint GetWindowOwner = 4;

    /// <summary>The browser processes the contract reviews; other processes' windows are not read.</summary>
    private static readonly HashSet<string> ReviewedBrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge",
        "chrome",
        "firefox",
        "iexplore",
        "brave",
        "opera",
        "msedgewebview2",
    };

    internal static GtsDesktopSnapshot Read(Func<bool> deadlineReached)
    {
        AutomationElementCollection topLevel;
        try
        {
            var request = new CacheRequest();
            request.Add(AutomationElement.ProcessIdProperty);
            request.Add(AutomationElement.NativeWindowHandleProperty);
            request.Add(AutomationElement.NameProperty);
            // While the cache request is active, FindAll returns elements with these three
            // properties prefetched, so the loop reads only cached values.
            using (request.Activate())
            {
                topLevel = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
            }
        }
        catch
        {
            // A desktop that cannot be listed gives an empty snapshot marked incomplete instead of
            // an exception.
            return new GtsDesktopSnapshot([], false, false);
        }

        var windows = new List<GtsDesktopWindow>();
        var elements = new List<AutomationElement>();
        bool inventoryComplete = true;
        bool truncated = false;
        foreach (AutomationElement element in topLevel)
        {
            try
            {
                int processId = element.Cached.ProcessId;
                if (processId == Environment.ProcessId)
                {
                    continue;
                }

                using Process process = Process.GetProcessById(processId);
                if (!ReviewedBrowserProcessNames.Contains(process.ProcessName))
                {
                    continue;
                }

                long handle = element.Cached.NativeWindowHandle;
                // Start time together with process id identifies the process, since ids are
                // reused; a process that refuses its start time throws and counts as a gap.
                long startedAtUtcTicks = process.StartTime.ToUniversalTime().Ticks;
                // A window without a native handle cannot be identified or queried, so it counts
                // as a gap.
                if (handle == 0)
                {
                    inventoryComplete = false;
                    continue;
                }

                // Checked before adding, so at most 64 windows are kept; the next browser window
                // sets truncated and ends the listing.
                if (windows.Count == MaximumBrowserWindows)
                {
                    truncated = true;
                    break;
                }

                windows.Add(new GtsDesktopWindow(
                    processId,
                    startedAtUtcTicks,
                    handle,
                    process.ProcessName,
                    GetWindow(new IntPtr(handle), GetWindowOwner).ToInt64(),
                    element.Cached.Name ?? string.Empty,
                    ReadLiveness(handle),
                    null));
                // Kept index-aligned with windows; the tree pass pairs elements[index] with
                // windows[index].
                elements.Add(element);
            }
            catch
            {
                // A window or process that vanished or refused inspection leaves a gap.
                inventoryComplete = false;
            }
        }

        // The deadline is checked before each window; windows not reached keep a null Root.
        for (int index = 0; index < windows.Count && !deadlineReached(); index++)
        {
            // A hung window's provider would block the read; it stays unread.
            if (windows[index].Liveness == GtsObservedProcessLiveness.Responsive)
            {
                windows[index] = windows[index] with { Root = TryReadTree(elements[index]) };
            }
        }

        return new GtsDesktopSnapshot(windows, inventoryComplete, truncated);
    }

    private static GtsObservedProcessLiveness ReadLiveness(long handle)
    {
        var window = new IntPtr(handle);
        // The handle may have been destroyed since the listing.
        if (!IsWindow(window))
        {
            return GtsObservedProcessLiveness.Unknown;
        }

        return IsHungAppWindow(window)
            ? GtsObservedProcessLiveness.Unresponsive
            : GtsObservedProcessLiveness.Responsive;
    }

    private static GtsUiNode? TryReadTree(AutomationElement window)
    {
        try
        {
            // Subtree scope fetches the whole tree in one request; ToNode reads only cached values
            // apart from the address-bar value.
            var request = new CacheRequest { TreeScope = TreeScope.Subtree };
            request.Add(AutomationElement.NameProperty);
            request.Add(AutomationElement.AutomationIdProperty);
            request.Add(AutomationElement.ControlTypeProperty);
            request.Add(AutomationElement.IsOffscreenProperty);
            request.Add(AutomationElement.IsEnabledProperty);
            request.Add(AutomationElement.IsInvokePatternAvailableProperty);
            request.Add(AutomationElement.RuntimeIdProperty);
            // Passed by ref so the cap counts the whole window, not one branch.
            int count = 0;
            return ToNode(window.GetUpdatedCache(request), false, ref count);
        }
        catch
        {
            return null;
        }
    }

    private static GtsUiNode ToNode(AutomationElement element, bool insideDocument, ref int count)
    {
        // Counted before reading, so the 8193rd node throws and the whole tree is discarded.
        if (++count > MaximumNodesPerWindow)
        {
            throw new InvalidOperationException("The window tree exceeded the node limit.");
        }

        string name = element.Cached.Name ?? string.Empty;
        string automationId = element.Cached.AutomationId ?? string.Empty;
        string controlType = element.Cached.ControlType.ProgrammaticName;
        // Once set, the flag passes to every descendant, so nothing under a document is treated as
        // an address bar.
        insideDocument |= element.Cached.ControlType == ControlType.Document;
        // Only the browser's address bar has its value read; page fields are never read.
        string? value = !insideDocument && GtsReadOnlyDesktopObserver.IsAddressBar(controlType, name, automationId)
            ? element.GetCurrentPropertyValue(ValuePattern.ValueProperty) as string
            : null;
        var children = new List<GtsUiNode>();
        if (element.CachedChildren is { } cachedChildren)
        {
            foreach (AutomationElement child in cachedChildren)
            {
                children.Add(ToNode(child, insideDocument, ref count));
            }
        }

        return new GtsUiNode(
            name,
            automationId,
            controlType,
            element.Cached.IsOffscreen,
            element.Cached.IsEnabled,
            element.GetCachedPropertyValue(AutomationElement.IsInvokePatternAvailableProperty) is true,
            element.GetCachedPropertyValue(AutomationElement.RuntimeIdProperty) as int[] ?? [],
            value,
            children);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(IntPtr window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsHungAppWindow(IntPtr window);
}
