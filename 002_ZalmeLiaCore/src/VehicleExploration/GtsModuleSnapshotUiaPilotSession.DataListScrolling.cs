/*
 * Scrolls a vehicle controller's live data list forward through UI Automation, derives each row's
 * physical reading order from its on-screen geometry, and splits a row's text cells into
 * parameter, value and unit columns. ScrollForwardLiveDataRow reads a fresh list document and lets
 * SelectHorizontalDataListScrollTarget pick the row to bring into view. That choice rests on
 * CreatePhysicalDataListOrder. If fresh geometry does not back a forward move, the method returns
 * a refusal with a reason instead of scrolling. GetNodeBounds and ResolveNativeLiveDataColumns
 * work on captured structure nodes. ValidateLiveDataRead checks that screen, controller, VIN and
 * window binding still match before a read is accepted.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    private static readonly string[] BrowserProcessNames =
        ["msedge", "chrome", "firefox", "brave", "opera"];

    private static readonly string[] ReviewedHamburgerMenuControlIds =
    [
        "h_menu_btn_dashboard",
        "h_menu_btn_health_check",
        "h_menu_btn_system_select",
        "h_menu_btn_network_check",
        "h_menu_btn_stored_function",
        "h_menu_btn_record_ddr",
        "h_menu_btn_customize_setting",
        "h_menu_btn_ecu_security",
        "h_menu_btn_ads11_function",
        "h_menu_btn_record_ffd",
        "h_menu_btn_personal_and_privacy_delete",
    ];

    private static readonly string[] HamburgerMenuOuterPageAnchorIds =
    [
        "h_common_btn_menu",
        "f_pane_title_text",
        "v_system_select_table",
        "v_dtc_table_enh",
    ];

    private static readonly TimeSpan ObserveTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ControllerOpenTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan StableReadInterval = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan LiveDataItemReadTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WindowDiscoveryWarmupBudget = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WindowDiscoveryWarmupInterval = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan LiveDataItemSettle = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Makes one scroll attempt, and every decision uses a freshly read document. Each refusal
    /// returns false, false and the unchanged viewport twice, plus a reason. Only the success path
    /// dispatches ScrollIntoView and reads the list again.
    /// </summary>
    private static DataListScrollObservation ScrollForwardLiveDataRow(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        string expectedVin,
        DataListRowIdentity identity,
        CancellationToken cancellationToken)
    {
        var document = ReadForwardDataListDocument(
            binding,
            controllerName,
            expectedVin,
            cancellationToken);
        // The requested row must lie below the viewport with a traversal order past the last
        // visible ordinal. For example, TraversalOrder 14 against LastVisibleOrdinal 12 goes
        // ahead, while 12 against 12 is refused.
        var (position, viewport) = ReadForwardViewport(document, identity, true);
        if (position != DataListRowPosition.BelowViewport
            || viewport.LastVisibleOrdinal is not { } lastVisibleOrdinal
            || identity.TraversalOrder <= lastVisibleOrdinal)
        {
            return new DataListScrollObservation(
                false,
                false,
                viewport,
                viewport,
                "Fresh viewport did not authorize a forward scroll.");
        }

        // Only elements whose automation id matches the item pattern count as rows, and every
        // other element of the document is dropped.
        var visibleRows = document.Elements
            .Where(element => DataListItemIdRegex().IsMatch(element.Control.AutomationId))
            .ToArray();
        // Each row's ordinal is parsed, with the invariant culture, from the regex's "ordinal"
        // group. Rows the automation tree does not flag as offscreen form the visible set.
        var target = SelectHorizontalDataListScrollTarget(
            visibleRows
                .Select(row => new DataListLayoutRow(
                    new DataListRowIdentity(
                        row.Control.AutomationId,
                        int.Parse(
                            DataListItemIdRegex().Match(row.Control.AutomationId)
                                .Groups["ordinal"].Value,
                            CultureInfo.InvariantCulture)),
                    row.Bounds))
                .ToArray(),
            identity,
            visibleRows.Where(row => !row.Control.IsOffscreen)
                .Select(row => row.Control.AutomationId)
                .ToArray());
        // The chosen target can be a different row from the requested one, so it is checked again
        // against the same document before anything is dispatched.
        var (targetPosition, updatedViewport) = ReadForwardViewport(document, target, false);
        if (targetPosition != DataListRowPosition.BelowViewport
            || updatedViewport.LastVisibleOrdinal is not { } updatedLastVisibleOrdinal
            || target.TraversalOrder <= updatedLastVisibleOrdinal)
        {
            return new DataListScrollObservation(
                false,
                false,
                viewport,
                viewport,
                "The exact column anchor was not freshly ahead of the viewport.");
        }

        // Searches the whole descendant tree by exact automation id. A missing or duplicated match
        // refuses the scroll, so it never fires on an ambiguous element.
        var exactCandidates = document.Root.FindAll(
            TreeScope.Descendants,
            new PropertyCondition(
                AutomationElement.AutomationIdProperty,
                target.AutomationId));
        if (exactCandidates.Count != 1
            || exactCandidates[0].TryGetCurrentPattern(
                ScrollItemPattern.Pattern,
                out var patternObject) is false
            || patternObject is not ScrollItemPattern patterns)
        {
            return new DataListScrollObservation(
                false,
                false,
                viewport,
                viewport,
                "The exact row did not expose one ScrollItemPattern.");
        }

        // Cancellation is checked just before and just after ScrollIntoView, so a cancelled
        // session neither starts the scroll nor goes on to read after it.
        cancellationToken.ThrowIfCancellationRequested();
        patterns.ScrollIntoView();
        cancellationToken.ThrowIfCancellationRequested();
        // The post-scroll viewport is measured for the requested identity, not the dispatched
        // target, which shows whether the wanted row itself came closer to view.
        var refreshed = ReadForwardDataListDocument(binding, controllerName, expectedVin, cancellationToken);
        var (_, postViewport) = ReadForwardViewport(refreshed, identity, true);
        return new DataListScrollObservation(true, true, viewport, postViewport, null)
        {
            DispatchedAutomationId = target.AutomationId,
        };
    }

    /// <summary>
    /// Classifies one to three text children of a list item group by their horizontal position
    /// within the item. Any unexpected child refuses the whole row rather than returning a partial
    /// result.
    /// </summary>
    internal static DataListColumnSlots ResolveNativeLiveDataColumns(
        GtsDataListStructureNode item)
    {
        var raw = string.Join(" | ", item.Children.Select(child => child.Name));
        // A refusal still carries the children's names joined with " | ", so a rejected row keeps
        // what it displayed.
        DataListColumnSlots Refuse() => new(null, null, null, null, false, raw);

        // Same geometry test as GetNodeBounds: all four values present and finite, with width and
        // height positive.
        static bool HasBounds(GtsDataListStructureNode node) =>
            node.X is { } x
            && node.Y is { } y
            && node.Width is { } width
            && node.Height is { } height
            && width > 0
            && height > 0
            && double.IsFinite(x)
            && double.IsFinite(y)
            && double.IsFinite(width)
            && double.IsFinite(height);

        if (item.ControlType != "Group"
            || !DataListItemIdRegex().IsMatch(item.AutomationId)
            || !HasBounds(item)
            || item.Children.Count is < 1 or > 3)
        {
            return Refuse();
        }

        var (itemX, itemY, itemWidth, _) = (item.X!.Value, item.Y!.Value, item.Width!.Value, item.Height!.Value);
        // The tolerance is the larger of 2 pixels and 0.3 percent of the item width. At width 1000
        // it is 3.
        var tolerance = Math.Max(2, itemWidth * 0.003);
        var columns = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each child must be a text leaf with no automation id, and its top and height must match
        // the item's within 2 pixels.
        foreach (var child in item.Children)
        {
            if (child.ControlType != "Text"
                || child.AutomationId.Length != 0
                || child.Children.Count != 0
                || !HasBounds(child)
                || Math.Abs(child.Y!.Value - itemY) > 2
                || Math.Abs(child.Height!.Value - item.Height!.Value) > 2)
            {
                return Refuse();
            }

            var left = child.X!.Value - itemX;
            var right = left + child.Width!.Value;
            // With width 1000 and tolerance 3, a child at offset 10 and width 500 (right edge 510,
            // no more than 700) is the parameter. A child spanning 720 to 850 is the value, and
            // one spanning 860 to 990 is the unit.
            var role = (Math.Abs(left - itemWidth * 0.01) <= tolerance && right <= itemWidth * 0.7)
                ? "parameter"
                : (left >= itemWidth * 0.7 && Math.Abs(right - itemWidth * 0.85) <= tolerance)
                    ? "value"
                    : (Math.Abs(left - itemWidth * 0.86) <= tolerance && right <= itemWidth + tolerance)
                        ? "unit"
                        : null;
            // A child that falls in no band, or a second child in a role already taken, refuses
            // the row.
            if (role is null || !columns.TryAdd(role, child.Name))
            {
                return Refuse();
            }
        }

        // Only the parameter column is required, and missing value or unit slots pass as null.
        return columns.ContainsKey("parameter")
            ? DataListColumnSlots.FromColumns(
                [
                    columns["parameter"],
                    columns.GetValueOrDefault("value"),
                    columns.GetValueOrDefault("unit"),
                ],
                true)
            : Refuse();
    }

    /// <summary>
    /// Orders rows column by column: columns run left to right and rows top to bottom within a
    /// column. Each row gets its position in that sequence as TraversalIndex, starting at 0.
    /// </summary>
    internal static IReadOnlyList<DataListRowIdentity> CreatePhysicalDataListOrder(
        IReadOnlyList<DataListLayoutRow> rows)
    {
        // Empty, non-positive or non-finite bounds throw, and so do repeated automation ids or
        // ordinals, because ids and ordinals must each identify one row.
        if (rows.Any(row =>
                row.Bounds.IsEmpty
                || row.Bounds.Width <= 0
                || row.Bounds.Height <= 0
                || !double.IsFinite(row.Bounds.X)
                || !double.IsFinite(row.Bounds.Y)
                || !double.IsFinite(row.Bounds.Width)
                || !double.IsFinite(row.Bounds.Height))
            || rows.Select(row => row.Identity.AutomationId).Distinct(StringComparer.Ordinal).Count()
                != rows.Count
            || rows.Select(row => row.Identity.Ordinal).Distinct().Count() != rows.Count)
        {
            throw new InvalidDataException("Data List layout has missing geometry or duplicate identities.");
        }

        // Checks every pair of rows. Touching edges, or overlaps of no more than 2 pixels in
        // either direction, are tolerated.
        for (var first = 0; first < rows.Count; first++)
        {
            for (var second = first + 1; second < rows.Count; second++)
            {
                var overlap = Rect.Intersect(rows[first].Bounds, rows[second].Bounds);
                if (!overlap.IsEmpty && overlap.Width > 2 && overlap.Height > 2)
                {
                    throw new InvalidDataException("Overlapping Data List items do not prove a physical traversal.");
                }
            }
        }

        var columns = new List<List<DataListLayoutRow>>();
        foreach (var row in rows.OrderBy(row => row.Bounds.Left))
        {
            // Each row is compared with the first row of the current column, so small drifts
            // cannot chain. With left edges 0, 1, 2 and 3, the first three share a column and 3
            // starts a new one.
            if (columns.Count == 0 || Math.Abs(columns[^1][0].Bounds.Left - row.Bounds.Left) > 2)
            {
                columns.Add([]);
            }

            columns[^1].Add(row);
        }

        return columns
            .SelectMany(column => column.OrderBy(row => row.Bounds.Top))
            .Select((row, index) => row.Identity with { TraversalIndex = index })
            .ToArray();
    }

    /// <summary>
    /// Returns the successor of the target in the target's own column when the target lies to the
    /// right of the visible rows, heads that column, and its successor is a same-width, hidden row
    /// directly below it within the visible vertical span; otherwise returns the target itself.
    /// </summary>
    internal static DataListRowIdentity SelectHorizontalDataListScrollTarget(
        IReadOnlyList<DataListLayoutRow> rows,
        DataListRowIdentity identity,
        IReadOnlyList<string> visibleIds)
    {
        // Rebuilds the physical order, so invalid geometry throws here too. The value comparison
        // with the stored entry means the caller's identity must match the freshly computed one
        // exactly.
        var physical = CreatePhysicalDataListOrder(rows)
            .ToDictionary(row => row.AutomationId, StringComparer.Ordinal);
        if (!physical.TryGetValue(identity.AutomationId, out var pinned) || pinned != identity)
        {
            throw new InvalidDataException("The Data List scroll target's physical identity changed.");
        }

        // Single cannot fail at this point, because the lookup above proved the id exists and
        // CreatePhysicalDataListOrder proved it is unique.
        var target = rows.Single(row => row.Identity.AutomationId == identity.AutomationId);
        var visible = rows.Where(row => visibleIds.Contains(row.Identity.AutomationId)).ToArray();
        // The target itself is kept in each of these cases: nothing is visible, the target is
        // already visible, it does not start right of every visible row's right edge, or it falls
        // outside the visible vertical span.
        if (visible.Length == 0
            || visibleIds.Contains(identity.AutomationId)
            || target.Bounds.Left < visible.Max(row => row.Bounds.Right)
            || target.Bounds.Top < visible.Min(row => row.Bounds.Top)
            || target.Bounds.Bottom > visible.Max(row => row.Bounds.Bottom))
        {
            return identity;
        }

        // A column holds the rows whose left edge is within 2 pixels of the target's, the same
        // rule CreatePhysicalDataListOrder uses.
        var targetColumn = rows
            .Where(row => Math.Abs(row.Bounds.Left - target.Bounds.Left) <= 2)
            .OrderBy(row => row.Bounds.Top)
            .ToArray();
        if (targetColumn.Length < 2 || targetColumn[0].Identity.AutomationId != identity.AutomationId)
        {
            return identity;
        }

        var successor = targetColumn[1];
        // The successor must be as wide as the target within 2 pixels, start at or below its
        // bottom, end inside the visible span, be hidden, and directly follow the target in
        // traversal order.
        if (Math.Abs(successor.Bounds.Width - target.Bounds.Width) > 2
            || successor.Bounds.Top < target.Bounds.Bottom
            || successor.Bounds.Bottom > visible.Max(row => row.Bounds.Bottom)
            || visibleIds.Contains(successor.Identity.AutomationId)
            || physical[successor.Identity.AutomationId].TraversalOrder != identity.TraversalOrder + 1)
        {
            return identity;
        }

        // Returns the physical entry, which carries the freshly computed traversal index.
        return physical[successor.Identity.AutomationId];
    }

    public sealed record GtsDataListProbeReport(
        int ItemCountBefore,
        int ItemCountAfter,
        int NamedItemsBefore,
        int NamedItemsAfter,
        int ChangedTexts,
        IReadOnlyList<string> SamplesBefore,
        IReadOnlyList<string> SamplesAfter)
    {
        /// <summary>
        /// Always false, whatever the counts. Limitations states what names and changed text do not
        /// show.
        /// </summary>
        public bool ValuePopulationVerified => false;

        public string Limitations =>
            "Accessible names and changed text do not verify value population or column roles; independent value-bearing evidence is required.";
    }

    internal sealed partial record LiveDataInventory(
        GtsModuleSnapshotPilotObservation Observation,
        IReadOnlyList<DataListRowIdentity> Items);

    /// <summary>
    /// A row is readable when it is not flagged offscreen and has non-empty bounds.
    /// </summary>
    private static bool IsReadableLiveElement(LiveElementSnapshot element) =>
        !element.Control.IsOffscreen && !element.Bounds.IsEmpty;

    /// <summary>
    /// Runs in a fixed order: the cancellation check, then the authority callback, then the
    /// identity comparison. A null binding skips only the binding comparison.
    /// </summary>
    private static void ValidateLiveDataRead(
        GtsModuleSnapshotPilotObservation observation,
        GtsModuleSnapshotPilotWindowBinding? binding,
        string controllerName,
        string expectedFullVin,
        Action requireAuthority,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        requireAuthority();
        if (observation.Screen != GtsModuleSnapshotPilotScreen.ControllerLiveData
            || observation.ControllerName != controllerName
            || observation.ObservedFullVin != expectedFullVin
            || binding is not null && observation.Binding != binding)
        {
            throw new InvalidDataException(
                "The exact Data List screen, controller, VIN or window binding changed.");
        }
    }

    /// <summary>
    /// Returns Rect.Empty for missing, non-positive or non-finite geometry, and
    /// CreatePhysicalDataListOrder rejects such a rect through its IsEmpty check.
    /// </summary>
    internal static Rect GetNodeBounds(GtsDataListStructureNode node) =>
        node.X is { } x
        && node.Y is { } y
        && node.Width is { } width
        && node.Height is { } height
        && width > 0
        && height > 0
        && double.IsFinite(x)
        && double.IsFinite(y)
        && double.IsFinite(width)
        && double.IsFinite(height)
            ? new Rect(x, y, width, height)
            : Rect.Empty;
}
