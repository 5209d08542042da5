/*
 * Locates the UI Automation elements that each pilot action kind should act on inside one GTS
 * document, and returns an empty list whenever the target is missing, hidden or ambiguous.
 * FindLiveActionControls is the entry point: it resolves the document, then dispatches by action
 * kind to finders for health-check links, RoB cells, dialog buttons and back controls. Kinds
 * without a finder fall through to a fixed AutomationId lookup, re-checked with
 * MatchesActionControl. The finders share FindDescendants for subtree scans,
 * CollapseNestedDuplicates so nested matches count once, and ancestor walks capped at a fixed
 * depth. Per-element automation exceptions are swallowed so that one element vanishing mid-scan
 * does not abort the search.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using Condition = System.Windows.Automation.Condition;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Works on a snapshot of a control, not a live element. Each listed kind accepts a fixed
    /// AutomationId, or a control type plus an exact case-insensitive name, and any other kind
    /// yields false. For ReturnFromRobHistory the `is "Button" or "Hyperlink"` pattern binds before
    /// &amp;&amp;, so the type test and the id-or-name test must both hold.
    /// CaptureControllerLiveData accepts any id with the prefix, e.g. "v_datalist_item_12".
    /// </summary>
    private static bool MatchesActionControl(GtsModuleSnapshotPilotActionKind action, GtsModuleSnapshotPilotControl control, string controllerName)
        => action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger => control.AutomationId == "h_common_btn_menu",
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => control.AutomationId == "h_menu_btn_system_select",
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu => control.AutomationId == "h_menu_btn_health_check",
            GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck => control.AutomationId == "DISPLAY",
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc => control.ControlType == "Hyperlink"
                && string.Equals(control.Name, controllerName, StringComparison.OrdinalIgnoreCase),
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc => control.AutomationId == "v_dtc_table_enh",
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData => control.AutomationId == "f_btn_datalist",
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData => control.AutomationId.StartsWith("v_datalist_item_", StringComparison.Ordinal),
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection
                or GtsModuleSnapshotPilotActionKind.ConfirmRobClear
                or GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion => control.ControlType == "Button"
                && control.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase),
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure => control.ControlType == "Button"
                && control.Name.Equals("OK", StringComparison.OrdinalIgnoreCase),
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob => control.ControlType is "DataGrid" or "Table",
            GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory => control.ControlType is "Button" or "Hyperlink"
                && (control.AutomationId == "h_common_btn_back" || control.Name.Equals("Back", StringComparison.OrdinalIgnoreCase)),
            GtsModuleSnapshotPilotActionKind.OpenRobClear => control.AutomationId == "v_c_health_btn_clear_rob",
            _ => false
        };

    /// <summary>
    /// Returns the invokable pseudolink groups inside the controller's health-check cell. This
    /// happens only when exactly one visible system cell carries that name, its row is not reported
    /// as "Not responding", and a table is found among the row's ancestors before the document;
    /// otherwise the result is empty.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindHealthCheckControllerLinks(
        AutomationElement documentRoot,
        string controllerName,
        CancellationToken cancellationToken)
    {
        List<AutomationElement> candidates = new();
        foreach (AutomationElement element in FindDescendants(documentRoot))
        {
            // Checked outside the try, so the ElementNotAvailableException handler cannot absorb a
            // cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (element.Current.ControlType != ControlType.DataItem) continue;
                // The id suffix restricts matches to system-column cells; visibility is tested
                // last, so hidden copies of the same name never become candidates.
                if (!element.Current.AutomationId.EndsWith("-tr-1-td-system", StringComparison.Ordinal)) continue;
                if (element.Current.Name.Equals(controllerName, StringComparison.OrdinalIgnoreCase) && IsVisible(element))
                    candidates.Add(element);
            }
            catch (ElementNotAvailableException)
            {
            }
        }

        // Zero or several matching cells is ambiguous, so nothing is returned rather than picking
        // one.
        if (candidates.Count != 1) return Array.Empty<AutomationElement>();
        AutomationElement? commonRow = TreeWalker.ControlViewWalker.GetParent(candidates[0]);
        // The row's class name is read through GtsHealthCheckRowPolicy.CommunicationStatus; a row
        // reported as "Not responding" yields no link.
        if (commonRow is null || GtsHealthCheckRowPolicy.CommunicationStatus(commonRow.Current.ClassName) == "Not responding")
            return Array.Empty<AutomationElement>();
        AutomationElement? cursor = commonRow;
        bool hasClassicTable = false;
        // Climbs at most eight control-view levels, testing the row itself first. Reaching a
        // Document stops the climb before the document is tested, so only containers between the
        // row and the page count as the table.
        for (int depth = 0; depth < 8 && cursor is not null; depth++)
        {
            if (IsTable(cursor))
            {
                hasClassicTable = true;
                break;
            }

            cursor = TreeWalker.ControlViewWalker.GetParent(cursor);
            if (cursor is not null && cursor.Current.ControlType == ControlType.Document)
                break;
        }

        // Splitting on an empty separator array splits on whitespace, so a class of "x
        // v_health_pseudolink y" matches while "v_health_pseudolink_old" does not. Matches must
        // also be visible Groups that support Invoke, and several may be returned.
        return hasClassicTable
            ? FindDescendants(candidates[0]).Where(element =>
            {
                try
                {
                    return element.Current.ControlType == ControlType.Group
                        && IsVisible(element)
                        && element.Current.ClassName.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Contains("v_health_pseudolink", StringComparer.Ordinal)
                        && element.TryGetCurrentPattern(InvokePattern.Pattern, out _);
                }
                catch (ElementNotAvailableException)
                {
                    // An element that disappeared while filtering is excluded instead of failing
                    // the whole query.
                    return false;
                }
            }).ToArray()
            : Array.Empty<AutomationElement>();
    }

    /// <summary>
    /// Every branch returns directly. Several branches return nothing unless the container they
    /// search in is unique.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindLiveActionControls(
        AutomationElement window,
        GtsModuleSnapshotPilotActionKind action,
        string controllerName,
        CancellationToken cancellationToken)
    {
        GtsDocumentSnapshot? document = FindSingleGtsDocument(window, controllerName, cancellationToken, MaximumElements, true);
        // Without a resolved document no action has a target.
        if (document is null) return Array.Empty<AutomationElement>();
        AutomationElement documentRoot = document.Root;
        if (action == GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc)
        {
            return FindHealthCheckControllerLinks(documentRoot, controllerName, cancellationToken);
        }

        if (action == GtsModuleSnapshotPilotActionKind.OpenControllerDtc)
        {
            // Controller links are searched only inside the system-select table, and only when
            // exactly one visible table carries that id. Same-named links elsewhere on the page
            // are therefore ignored.
            AutomationElement[] tables = FindByAutomationId(documentRoot, "v_system_select_table")
                .Where(element => IsTable(element) && IsVisible(element)).ToArray();
            if (tables.Length != 1) return Array.Empty<AutomationElement>();
            return FindDescendants(tables[0]).Where(element =>
            {
                try
                {
                    return element.Current.ControlType == ControlType.Hyperlink
                        && element.Current.Name.Equals(controllerName, StringComparison.OrdinalIgnoreCase)
                        && IsVisible(element);
                }
                catch { return false; }
            }).ToArray();
        }

        if (action == GtsModuleSnapshotPilotActionKind.CaptureControllerDtc)
            return FindByAutomationId(documentRoot, "v_dtc_table_enh").Where(element => IsTable(element) && IsVisible(element)).ToArray();

        if (action == GtsModuleSnapshotPilotActionKind.OpenControllerLiveData)
            return FindByAutomationId(documentRoot, "f_btn_datalist").Where(IsVisible).ToArray();

        if (action == GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData)
        {
            List<(AutomationElement Element, int Ordinal)> live = new();
            // Collects each element whose AutomationId matches DataListItemIdRegex, paired with
            // its parsed "ordinal" group. A null id is treated as empty, and a value int.Parse
            // rejects lands in the catch and is skipped.
            foreach (AutomationElement element in FindDescendants(documentRoot))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Match match = DataListItemIdRegex().Match(element.Current.AutomationId ?? string.Empty);
                    if (match.Success)
                        live.Add((element, int.Parse(match.Groups["ordinal"].Value, CultureInfo.InvariantCulture)));
                }
                catch { continue; }
            }
            if (live.Count == 0) return Array.Empty<AutomationElement>();
            // Only the entries sharing the smallest ordinal are returned. For example, ordinals 3,
            // 1, 7, 1 give the two elements with ordinal 1.
            int lowest = live.Min(item => item.Ordinal);
            return live.Where(item => item.Ordinal == lowest).Select(item => item.Element).ToArray();
        }

        if (action == GtsModuleSnapshotPilotActionKind.OpenRobCollection)
            return FindHealthCheckRobCells(documentRoot, controllerName, cancellationToken);

        // Confirmation prompts from several flows share the same exact "Yes" button lookup; the
        // "OK" and "No" prompts below use the same finder.
        if (action is GtsModuleSnapshotPilotActionKind.ConfirmRobCollection
            or GtsModuleSnapshotPilotActionKind.ConfirmRobClear
            or GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion
            or GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus)
            return FindExactDialogButtons(documentRoot, "Yes", cancellationToken);

        if (action is GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure
            or GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable)
            return FindExactDialogButtons(documentRoot, "OK", cancellationToken);

        if (action == GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip)
            return FindExactDialogButtons(documentRoot, "No", cancellationToken);

        // Every visible table is collected, then reduced to the outermost, so a table nested in
        // another is not returned beside its container.
        if (action == GtsModuleSnapshotPilotActionKind.CaptureControllerRob)
            return CollapseNestedDuplicates(FindDescendants(documentRoot).Where(element =>
            {
                try { return IsTable(element) && IsVisible(element); }
                catch { return false; }
            }).ToArray());

        if (action == GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory)
            return FindRobHistoryBackControls(documentRoot, cancellationToken);

        if (action == GtsModuleSnapshotPilotActionKind.OpenRobClear)
            return FindByAutomationId(documentRoot, "v_c_health_btn_clear_rob").Where(IsVisible).ToArray();

        // Remaining kinds map to a fixed AutomationId. Any kind without a mapping gets an empty id
        // and returns nothing.
        string automationId = action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger => "h_common_btn_menu",
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => "h_menu_btn_system_select",
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu => "h_menu_btn_health_check",
            GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck => "DISPLAY",
            _ => string.Empty
        };
        if (automationId.Length == 0) return Array.Empty<AutomationElement>();
        AutomationElementCollection candidates = documentRoot.FindAll(
            TreeScope.Descendants,
            new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
        List<AutomationElement> reviewed = new();
        foreach (AutomationElement element in candidates)
        {
            try
            {
                // Menu entries must sit inside a recognised hamburger-menu cluster, so a control
                // with the same id on the outer page is skipped.
                if ((action == GtsModuleSnapshotPilotActionKind.OpenSystemSelect
                    || action == GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu)
                    && !IsInsideReviewedHamburgerMenu(element))
                {
                    continue;
                }

                // In MatchesActionControl the four kinds that reach here are compared on
                // AutomationId alone, so the snapshot is taken without the name.
                GtsModuleSnapshotPilotControl control = SnapshotControl(
                    element,
                    includeName: false,
                    scope: ScopeForAction(action, controllerName));
                // The snapshot must still satisfy MatchesActionControl. Any exception while
                // snapshotting skips the element, and the list may hold several matches.
                if (MatchesActionControl(action, control, controllerName)) reviewed.Add(element);
            }
            catch { continue; }
        }
        return reviewed;
    }

    // Find the single visible table with exactly one "RoB" header, then the single controller cell in
    // that table, then the row under it that crosses the header's column, and finally exactly one
    // invokable cell in that row whose extent lines up with the header. Anything else yields nothing.
    private static IReadOnlyList<AutomationElement> FindHealthCheckRobCells(
        AutomationElement documentRoot,
        string controllerName,
        CancellationToken cancellationToken)
    {
        try
        {
            (AutomationElement Table, AutomationElement Header)? robTable = FindSingleRobColumnTable(documentRoot, cancellationToken);
            if (robTable is null) return Array.Empty<AutomationElement>();
            (AutomationElement table, AutomationElement header) = robTable.Value;
            Rect headerRect = header.Current.BoundingRectangle;
            // An empty header rectangle leaves no column to align cells with, so the search stops.
            if (headerRect.IsEmpty) return Array.Empty<AutomationElement>();

            // Collapsing keeps only the outermost element when the controller name repeats on a
            // nested child of the same cell.
            IReadOnlyList<AutomationElement> controllerCells = CollapseNestedDuplicates(FindDescendants(table).Where(element =>
            {
                try
                {
                    return IsVisible(element)
                        && (element.Current.Name ?? string.Empty).Trim().Equals(controllerName, StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }).ToArray());
            if (controllerCells.Count != 1) return Array.Empty<AutomationElement>();

            // The row is the ancestor of the controller cell that reaches across the header
            // column; without it, cells elsewhere in the table could be picked.
            AutomationElement? row = FindRowSpanningRobColumn(table, controllerCells[0], headerRect);
            if (row is null) return Array.Empty<AutomationElement>();

            IReadOnlyList<AutomationElement> robCells = CollapseNestedDuplicates(FindDescendants(row).Where(element =>
            {
                try
                {
                    // A candidate must be visible and enabled, have a non-empty extent aligned
                    // with the header, and support Invoke.
                    if (!IsVisible(element) || !element.Current.IsEnabled) return false;
                    Rect bounds = element.Current.BoundingRectangle;
                    return !bounds.IsEmpty
                        && HorizontalCenterOverlaps(bounds.Left, bounds.Right, headerRect.Left, headerRect.Right)
                        && element.GetSupportedPatterns().Contains(InvokePattern.Pattern);
                }
                catch { return false; }
            }).ToArray());
            return robCells.Count == 1 ? new[] { robCells[0] } : Array.Empty<AutomationElement>();
        }
        catch
        {
            // Any automation failure during the search collapses to an empty result.
            return Array.Empty<AutomationElement>();
        }
    }

    // A table with more than one "RoB" header makes the whole page ambiguous; otherwise exactly one
    // visible table may carry a single "RoB" header.
    private static (AutomationElement Table, AutomationElement Header)? FindSingleRobColumnTable(
        AutomationElement documentRoot,
        CancellationToken cancellationToken)
    {
        List<(AutomationElement Table, AutomationElement Header)> tables = new();
        foreach (AutomationElement element in FindDescendants(documentRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Only visible tables are inspected; an element whose properties cannot be read is
                // skipped.
                if (!IsTable(element) || !IsVisible(element)) continue;
            }
            catch { continue; }

            // Collapsing makes a "RoB" label with a same-named child count once.
            IReadOnlyList<AutomationElement> headers = CollapseNestedDuplicates(FindDescendants(element).Where(candidate =>
            {
                try
                {
                    return IsVisible(candidate)
                        && (candidate.Current.Name ?? string.Empty).Trim().Equals("RoB", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }).ToArray());
            if (headers.Count > 1) return null;
            // A header inside a nested table is also a descendant of the outer table, so both
            // tables register it and the final count makes the result null.
            if (headers.Count == 1) tables.Add((element, headers[0]));
        }
        return tables.Count == 1 ? tables[0] : null;
    }

    // Return the closest ancestor of the controller cell whose horizontal extent contains the
    // header's centre. Reaching the table itself means no specific row was found; never fall back
    // to the table-wide scope.
    private static AutomationElement? FindRowSpanningRobColumn(
        AutomationElement table,
        AutomationElement controllerCell,
        Rect headerRect)
    {
        // For example, a header spanning 300 to 360 has centre 330. A parent spanning 0 to 200 is
        // passed over, and a grandparent spanning 0 to 800 is returned.
        double headerCenterX = (headerRect.Left + headerRect.Right) / 2.0;
        TreeWalker raw = TreeWalker.RawViewWalker;
        AutomationElement? cursor = raw.GetParent(controllerCell);
        // The walk uses the raw view and stops after sixteen levels; ancestors with an empty
        // rectangle are passed over.
        for (int depth = 0; cursor is not null && depth < 16; depth++)
        {
            // Identity is tested with Automation.Compare because separate AutomationElement
            // instances can refer to the same UI element.
            if (Automation.Compare(cursor, table)) return null;
            Rect row = cursor.Current.BoundingRectangle;
            if (!row.IsEmpty
                && row.Left <= headerCenterX
                && headerCenterX <= row.Right)
            {
                return cursor;
            }
            cursor = raw.GetParent(cursor);
        }
        return null;
    }

    // Match the accessible name itself, not a fragment inside a longer label.
    private static IReadOnlyList<AutomationElement> FindExactDialogButtons(
        AutomationElement documentRoot,
        string label,
        CancellationToken cancellationToken)
    {
        // The IgnoreCase name condition only narrows the candidates. Each one is then re-checked
        // for Button type, visibility, enabled state and a trimmed, case-insensitive name equal to
        // the label.
        AutomationElementCollection candidates = documentRoot.FindAll(
            TreeScope.Descendants,
            new PropertyCondition(AutomationElement.NameProperty, label, PropertyConditionFlags.IgnoreCase));
        List<AutomationElement> reviewed = new();
        foreach (AutomationElement element in candidates)
        {
            // Kept outside the try so the empty catch below cannot absorb a cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (element.Current.ControlType == ControlType.Button
                    && IsVisible(element)
                    && element.Current.IsEnabled
                    && (element.Current.Name ?? string.Empty).Trim().Equals(label, StringComparison.OrdinalIgnoreCase))
                {
                    reviewed.Add(element);
                }
            }
            catch { }
        }
        return reviewed;
    }

    /// <summary>
    /// Accepts a visible, enabled Button or Hyperlink whose AutomationId is the common back id or
    /// whose trimmed name is "Back". Unlike MatchesActionControl, this scan also requires the
    /// control to be enabled.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindRobHistoryBackControls(
        AutomationElement historyDocumentRoot,
        CancellationToken cancellationToken)
    {
        List<AutomationElement> reviewed = new();
        foreach (AutomationElement element in FindDescendants(historyDocumentRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ControlType type = element.Current.ControlType;
                if ((type != ControlType.Button && type != ControlType.Hyperlink)
                    || !IsVisible(element) || !element.Current.IsEnabled)
                    continue;
                string automationId = element.Current.AutomationId ?? string.Empty;
                string name = (element.Current.Name ?? string.Empty).Trim();
                if (automationId == "h_common_btn_back"
                    || name.Equals("Back", StringComparison.OrdinalIgnoreCase))
                    reviewed.Add(element);
            }
            catch { continue; }
        }
        return reviewed;
    }

    /// <summary>
    /// Keeps the elements that have no other list member among their raw-view ancestors within
    /// sixteen levels, which leaves the outermost of each nested group. Order is preserved. For
    /// example, [table, cell inside that table, separate button] becomes [table, separate button].
    /// </summary>
    private static IReadOnlyList<AutomationElement> CollapseNestedDuplicates(IReadOnlyList<AutomationElement> elements)
    {
        // With fewer than two elements nothing can be nested, so the list is returned unchanged.
        if (elements.Count < 2) return elements;
        List<AutomationElement> collapsed = new();
        for (int i = 0; i < elements.Count; i++)
        {
            bool nested = false;
            try
            {
                TreeWalker raw = TreeWalker.RawViewWalker;
                AutomationElement? parent = raw.GetParent(elements[i]);
                for (int depth = 0; parent is not null && depth < 16 && !nested; depth++)
                {
                    for (int j = 0; j < elements.Count; j++)
                    {
                        if (j != i && Automation.Compare(parent, elements[j])) { nested = true; break; }
                    }
                    parent = raw.GetParent(parent);
                }
            }
            catch { }
            if (!nested) collapsed.Add(elements[i]);
        }
        return collapsed;
    }

    // Accept either the element centre inside the header or the header centre inside the element.
    private static bool HorizontalCenterOverlaps(
        double left,
        double right,
        double headerLeft,
        double headerRight)
    {
        // For example, an element spanning 0 to 400 has centre 200, outside a header spanning 300
        // to 360. The header centre, 330, lies inside the element, so the result is true.
        double elementCenter = (left + right) / 2.0;
        double headerCenter = (headerLeft + headerRight) / 2.0;
        return elementCenter >= headerLeft && elementCenter <= headerRight
            || headerCenter >= left && headerCenter <= right;
    }

    /// <summary>
    /// Proves that a menu target lives in the hamburger menu by climbing its raw-view ancestors, up
    /// to thirty-two levels. Each ancestor's subtree is inspected for a cluster of reviewed menu
    /// ids, and the walk stops at the page's RootWebArea.
    /// </summary>
    private static bool IsInsideReviewedHamburgerMenu(AutomationElement target)
    {
        try
        {
            // A single OrCondition covering both id lists lets one FindAll per ancestor find menu
            // controls and outer-page anchors together.
            Condition menuCondition = new OrCondition(
                ReviewedHamburgerMenuControlIds
                    .Concat(HamburgerMenuOuterPageAnchorIds)
                    .Select(id => (Condition)new PropertyCondition(AutomationElement.AutomationIdProperty, id))
                    .ToArray());
            TreeWalker raw = TreeWalker.RawViewWalker;
            AutomationElement? cursor = raw.GetParent(target);
            for (int depth = 0; cursor is not null && depth < 32; depth++)
            {
                // Reaching the page root without finding a menu cluster means membership was never
                // shown, so the target is refused.
                if (cursor.Current.ControlType == ControlType.Document
                    && string.Equals(cursor.Current.AutomationId, "RootWebArea", StringComparison.Ordinal))
                {
                    return false;
                }

                List<string> visibleIds = new();
                // Element scope is included, so the ancestor's own id counts along with its
                // descendants.
                foreach (AutomationElement candidate in cursor.FindAll(TreeScope.Element | TreeScope.Descendants, menuCondition))
                {
                    if (IsVisible(candidate)) visibleIds.Add(candidate.Current.AutomationId ?? string.Empty);
                }

                // The cluster test runs before the anchor test, and a cluster never contains an
                // anchor, so the two tests cannot both succeed on the same ancestor.
                if (HasReviewedHamburgerMenuCluster(visibleIds))
                    return true;

                // A visible outer-page anchor proves this ancestor is outside the menu scope.
                if (visibleIds.Any(id => HamburgerMenuOuterPageAnchorIds.Contains(id, StringComparer.Ordinal)))
                    return false;

                cursor = raw.GetParent(cursor);
            }
        }
        catch
        {
            // Treat unavailable ancestry as unproven and refuse the action.
        }
        return false;
    }

    /// <summary>
    /// Blank ids are dropped and duplicates merged before counting, so repeating one id never
    /// reaches the threshold. For example, three distinct reviewed ids, one of them
    /// h_menu_btn_system_select, with no outer-page anchor visible, give true; the same set plus
    /// any anchor gives false.
    /// </summary>
    internal static bool HasReviewedHamburgerMenuCluster(IEnumerable<string> visibleAutomationIds)
    {
        HashSet<string> ids = visibleAutomationIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        return ids.Contains("h_menu_btn_system_select")
            && ids.Count(id => ReviewedHamburgerMenuControlIds.Contains(id, StringComparer.Ordinal)) >= 3
            && !ids.Any(id => HamburgerMenuOuterPageAnchorIds.Contains(id, StringComparer.Ordinal));
    }

    /// <summary>
    /// As an iterator, FindAll runs only when enumeration starts, and it fetches the whole subtree
    /// in one call. Each call re-queries, so finders that call it per table or per row rescan those
    /// subtrees.
    /// </summary>
    private static IEnumerable<AutomationElement> FindDescendants(AutomationElement root)
    {
        AutomationElementCollection descendants = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
        foreach (AutomationElement element in descendants) yield return element;
    }
}
