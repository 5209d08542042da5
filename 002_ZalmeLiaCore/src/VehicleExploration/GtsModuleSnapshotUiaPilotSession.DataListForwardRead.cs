/*
 * Verifies that a Data List capture comes from one controller's live-data screen showing exactly
 * the expected full VIN, and reads rows one at a time in a forward pass. ValidateDataListStructure
 * walks a cached structure tree, runs it through the same Classify used for live elements, builds
 * the row inventory ordered by the ordinal in each automation id, and returns redacted subtrees as
 * evidence. For each row, ReadForwardLiveDataRow finds the bound document again through
 * ReadForwardDataListDocument and reads the row's columns. ReadForwardViewport then places the row
 * relative to the visible rows, using scroll percentages from ReadDataListScrollPercent or a
 * geometry anchor when present. A screen, controller, VIN or row-identity mismatch throws
 * InvalidDataException.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Automation;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Controller and VIN are compared with ordinal, case-sensitive rules here, while the live
    /// forward read compares them ignoring case.
    /// </summary>
    internal static GtsDataListStructureEvidence ValidateDataListStructure(
        GtsDataListStructureNode root,
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        string expectedFullVin,
        DateTimeOffset started)
    {
        var nodes = new List<GtsDataListStructureNode>();

        // Collects nodes depth-first in preorder. The size check runs before each add, so at most
        // MaximumElements nodes are kept. Any node deeper than 32 levels, or with null Children,
        // rejects the whole tree.
        void Visit(GtsDataListStructureNode node, int depth)
        {
            if (depth > 32 || nodes.Count >= MaximumElements || node.Children is null)
                throw new InvalidDataException("Invalid or oversized cached Data List structure.");

            nodes.Add(node);
            foreach (var child in node.Children)
                Visit(child, depth + 1);
        }

        Visit(root, 0);
        // The root must itself be the Document/RootWebArea, and no nested node may carry that id
        // as well.
        if (root.ControlType != "Document" || root.AutomationId != "RootWebArea" ||
            nodes.Count(node => node.AutomationId == "RootWebArea") != 1)
        {
            throw new InvalidDataException("Data List evidence must come from one exact RootWebArea.");
        }

        // Each cached node is wrapped in the live snapshot shape with a detached element so that
        // the live classifier can be reused. The null live element is never used to read values on
        // this path.
        var (screen, detectedController, _) = Classify(
            nodes.Select(node => new LiveElementSnapshot(
                null!,
                new GtsModuleSnapshotPilotControl
                {
                    ControlType = node.ControlType,
                    AutomationId = node.AutomationId,
                    Name = node.Name,
                    IsEnabled = node.IsEnabled,
                    IsOffscreen = node.IsOffscreen,
                },
                GetNodeBounds(node),
                new DetachedStructureElement()))
            .ToArray(),
            controllerName);
        // Every full VIN found in any node name is collected. The set must contain exactly one
        // value equal to expectedFullVin.
        var fullVins = nodes.SelectMany(node => ExtractFullVins(node.Name)).Distinct(StringComparer.Ordinal).ToArray();
        if (screen != GtsModuleSnapshotPilotScreen.ControllerLiveData ||
            detectedController != controllerName ||
            fullVins.Length != 1 ||
            fullVins[0] != expectedFullVin)
        {
            throw new InvalidDataException(
                "The cached structure itself did not verify the Data List controller and VIN.");
        }

        var dataItems = nodes.Where(node => DataListItemIdRegex().IsMatch(node.AutomationId)).ToArray();
        var ordered = dataItems.Select(node =>
            {
                // NumberStyles.None accepts digits only. A signed, padded or overflowing ordinal
                // becomes -1, which the inventory check below rejects. For example, "0012" parses
                // to 12.
                var ordinal = int.TryParse(
                    DataListItemIdRegex().Match(node.AutomationId).Groups["ordinal"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value)
                    ? value
                    : -1;
                return new DataListRowIdentity(node.AutomationId, ordinal);
            })
            .OrderBy(row => row.Ordinal)
            .ToArray();
        // Rejects an empty inventory, unparsed ordinals, repeated ids, and distinct ids that share
        // an ordinal. For example, ids whose ordinal groups are "7" and "07" both give 7, and that
        // tree fails.
        if (dataItems.Length == 0 ||
            ordered.Any(row => row.Ordinal < 0) ||
            ordered.Select(row => row.AutomationId).Distinct(StringComparer.Ordinal).Count() != dataItems.Length ||
            ordered.Select(row => row.Ordinal).Distinct().Count() != dataItems.Length)
        {
            throw new InvalidDataException("The cached Data List item inventory is empty, duplicated or invalid.");
        }

        var tables = nodes.Where(node => node.AutomationId == "v_c_datalist_table").ToArray();

        // Builds a redacted deep copy so that the evidence never holds raw node names.
        GtsDataListStructureNode Sanitized(GtsDataListStructureNode node) => node with
        {
            Name = RedactPotentialPersonalText(node.Name),
            Children = node.Children.Select(Sanitized).ToArray(),
        };
        if (tables.Length > 1)
            throw new InvalidDataException("Multiple exact Data List tables made the evidence ambiguous.");
        if (tables.Length == 1)
        {
            // Reference equality keeps structurally equal record nodes apart, so membership means
            // the exact node instance sits under the table.
            var included = new HashSet<GtsDataListStructureNode>(ReferenceEqualityComparer.Instance);

            void MarkTable(GtsDataListStructureNode node)
            {
                included.Add(node);
                foreach (var child in node.Children)
                    MarkTable(child);
            }

            MarkTable(tables[0]);
            // Saving only the table subtree is allowed only when it contains every inventoried
            // item.
            if (dataItems.Any(node => !included.Contains(node)))
            {
                throw new InvalidDataException(
                    "Inventoried Data List items fall outside the exact table; saving it would omit evidence.");
            }
        }

        // Row ids are stored in ordinal order. The mode string records whether the saved subtrees
        // are the single table or each item on its own.
        return new GtsDataListStructureEvidence(
            binding,
            controllerName,
            expectedFullVin,
            started,
            DateTimeOffset.UtcNow,
            ordered.Select(row => row.AutomationId).ToArray(),
            tables.Length == 1 ? "exact-table-subtree" : "exact-item-subtrees",
            (tables.Length == 1 ? tables : dataItems).Select(Sanitized).ToArray());
    }

    /// <summary>
    /// Finds the document again on each call instead of reusing an earlier snapshot, so a screen,
    /// controller or VIN change between rows surfaces as an exception.
    /// </summary>
    private static GtsDocumentSnapshot ReadForwardDataListDocument(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        string expectedVin,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var snapshot = FindSingleGtsDocument(
            GetBoundWindow(binding),
            controllerName,
            cancellationToken,
            MaximumElements,
            true);
        // A null result means that no single matching document was found in the bound window.
        if (snapshot is null)
            throw new InvalidDataException("The scoped Data List document disappeared.");

        var (screen, detectedController, _) = Classify(snapshot.Elements, controllerName);
        var fullVins = snapshot.Elements
            .Select(element => element.Control.Name)
            .SelectMany(ExtractFullVins)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (screen != GtsModuleSnapshotPilotScreen.ControllerLiveData ||
            !string.Equals(detectedController, controllerName, StringComparison.OrdinalIgnoreCase) ||
            fullVins.Length != 1 ||
            !string.Equals(fullVins[0], expectedVin, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The Data List screen, controller or full VIN changed during capture.");
        }

        return snapshot;
    }

    /// <summary>
    /// Reports where the target row sits relative to the rows currently shown, along with the
    /// visible traversal range and the scroll state.
    /// </summary>
    private static (DataListRowPosition Position, DataListViewport Viewport) ReadForwardViewport(
        GtsDocumentSnapshot document,
        DataListRowIdentity identity,
        bool readScrollPercent = true)
    {
        var rows = document.Elements
            .Where(element => DataListItemIdRegex().IsMatch(element.Control.AutomationId))
            .ToArray();
        if (rows.Select(row => row.Control.AutomationId).Distinct(StringComparer.Ordinal).Count() != rows.Length)
            throw new InvalidDataException("Duplicate Data List identities appeared during the forward pass.");

        var observedTarget = rows.SingleOrDefault(row => row.Control.AutomationId == identity.AutomationId)
            ?? throw new InvalidDataException("The exact Data List row disappeared during the forward pass.");
        // Rebuilds the physical traversal order from the current bounds. The stored identity must
        // equal the recomputed one, so a row that has shifted position fails here. The int.Parse
        // call throws on an ordinal it cannot parse.
        var physicalOrder = CreatePhysicalDataListOrder(
            rows.Select(row => new DataListLayoutRow(
                    new DataListRowIdentity(
                        row.Control.AutomationId,
                        int.Parse(
                            DataListItemIdRegex().Match(row.Control.AutomationId).Groups["ordinal"].Value,
                            CultureInfo.InvariantCulture)),
                    row.Bounds))
                .ToArray())
            .ToDictionary(row => row.AutomationId, StringComparer.Ordinal);
        if (physicalOrder[identity.AutomationId] != identity)
            throw new InvalidDataException("The Data List physical traversal changed during capture.");

        // A row counts as visible only when it is onscreen and has a positive width and height.
        var visible = rows.Where(row =>
                !row.Control.IsOffscreen && !row.Bounds.IsEmpty && row.Bounds.Width > 0 && row.Bounds.Height > 0)
            .ToArray();
        var visibleOrdinals = visible.Select(row => physicalOrder[row.Control.AutomationId].TraversalOrder).ToArray();
        var (verticalPercent, horizontalPercent) = readScrollPercent
            ? ReadDataListScrollPercent(document.Root, observedTarget.Element)
            : (null, null);
        var documentSnapshots = document.Elements
            .Where(element => element.Control.AutomationId == "RootWebArea" &&
                element.Control.ControlType == "Document")
            .ToArray();
        // Single throws unless exactly one row has traversal order 0.
        var anchorButton = rows
            .Single(row => physicalOrder[row.Control.AutomationId].TraversalOrder == 0);
        // The anchor is expressed relative to the document. For example, a row at (120,340) inside
        // a document at (100,300) gives offsets of 20 and 40.
        var geometryAnchor = documentSnapshots.Length == 1 &&
            !documentSnapshots[0].Bounds.IsEmpty &&
            documentSnapshots[0].Bounds.Width > 0 &&
            documentSnapshots[0].Bounds.Height > 0
                ? new DataListGeometryAnchor(
                    anchorButton.Control.AutomationId,
                    anchorButton.Bounds.Left - documentSnapshots[0].Bounds.Left,
                    anchorButton.Bounds.Top - documentSnapshots[0].Bounds.Top,
                    anchorButton.Bounds.Width,
                    anchorButton.Bounds.Height,
                    documentSnapshots[0].Bounds.Width,
                    documentSnapshots[0].Bounds.Height)
                : null;
        // An anchor that fails its own validity test is dropped, so it cannot verify the viewport.
        if (geometryAnchor is not null && !geometryAnchor.IsValid)
            geometryAnchor = null;
        var viewport = new DataListViewport(
            visibleOrdinals.Length == 0 ? null : visibleOrdinals.Min(),
            visibleOrdinals.Length == 0 ? null : visibleOrdinals.Max(),
            verticalPercent,
            horizontalPercent)
        {
            GeometryAnchor = geometryAnchor,
        };
        // The target counts as verifiably below the viewport only when it has a real size, lies at
        // or past the bottom (or right) edge of every visible row, and is not above or left of
        // them. That direction must also be backed by a scroll percentage or a geometry anchor.
        var viewportVerified = visible.Length > 0 &&
            !observedTarget.Bounds.IsEmpty &&
            observedTarget.Bounds.Width > 0 &&
            observedTarget.Bounds.Height > 0 &&
            (((verticalPercent is not null || geometryAnchor is not null) &&
              observedTarget.Bounds.Top >= visible.Max(row => row.Bounds.Bottom)) ||
             ((horizontalPercent is not null || geometryAnchor is not null) &&
              observedTarget.Bounds.Left >= visible.Max(row => row.Bounds.Right))) &&
            observedTarget.Bounds.Top >= visible.Min(row => row.Bounds.Top) &&
            observedTarget.Bounds.Left >= visible.Min(row => row.Bounds.Left);
        // Suppose visible traversal orders run 3 to 9. A target at 12 that is offscreen and
        // verified is BelowViewport. An offscreen target at 1 is AboveVerifiedViewport, which
        // needs no verification. An offscreen target at 12 without verification is Unverified.
        var position = visibleOrdinals.Contains(identity.TraversalOrder)
            ? DataListRowPosition.Visible
            : observedTarget.Control.IsOffscreen &&
              viewportVerified &&
              viewport.LastVisibleOrdinal is int last &&
              identity.TraversalOrder > last
                ? DataListRowPosition.BelowViewport
                : observedTarget.Control.IsOffscreen &&
                  viewport.FirstVisibleOrdinal is int first &&
                  identity.TraversalOrder < first
                    ? DataListRowPosition.AboveVerifiedViewport
                    : DataListRowPosition.Unverified;
        return (position, viewport);
    }

    /// <summary>
    /// Walks up the control view at most 24 levels from the row's parent and stops at the document
    /// root. Each scroll provider met while either value is still null overwrites both values. A
    /// percent outside 0 to 100 becomes null, which covers ScrollPattern.NoScroll (-1), as does an
    /// axis that cannot scroll.
    /// </summary>
    private static (double? Vertical, double? Horizontal) ReadDataListScrollPercent(
        AutomationElement root,
        AutomationElement row)
    {
        var rootId = root.GetRuntimeId();
        var current = TreeWalker.ControlViewWalker.GetParent(row);
        var vertical = (double?)null;
        var horizontal = (double?)null;
        for (var depth = 0; current is not null && depth < 24; depth++)
        {
            if (current.GetRuntimeId().SequenceEqual(rootId))
                break;

            if ((vertical is null || horizontal is null) &&
                current.TryGetCurrentPattern(ScrollPattern.Pattern, out var pattern) &&
                pattern is ScrollPattern scroll)
            {
                var info = scroll.Current;
                vertical = info.VerticallyScrollable &&
                    info.VerticalScrollPercent is >= 0 and <= 100
                        ? info.VerticalScrollPercent
                        : null;
                horizontal = info.HorizontallyScrollable &&
                    info.HorizontalScrollPercent is >= 0 and <= 100
                        ? info.HorizontalScrollPercent
                        : null;
            }

            current = TreeWalker.ControlViewWalker.GetParent(current);
        }

        return (vertical, horizontal);
    }

    private DataListRowRead ReadForwardLiveDataRow(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        string expectedVin,
        DataListRowIdentity identity,
        CancellationToken cancellationToken)
    {
        var document = ReadForwardDataListDocument(binding, controllerName, expectedVin, cancellationToken);
        DataListColumnSlots slots;
        string? readFailure = null;
        // Only element, data and operation failures become a recorded read failure. Cancellation
        // and any other exception propagate to the caller.
        try
        {
            slots = ReadLiveDataItemColumns(document.Root, identity.AutomationId, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is ElementNotAvailableException or InvalidDataException or InvalidOperationException)
        {
            // Empty slots with no verified value let the row still be placed in the viewport, with
            // the failure text attached.
            slots = new DataListColumnSlots(null, null, null, null, false, string.Empty);
            readFailure = $"{exception.GetType().Name}: Data List row could not be read from the fresh cached node.";
        }

        // The scroll-percent walk runs only when no verified value was read, so a successful read
        // skips the extra tree traversal.
        var (position, viewport) = ReadForwardViewport(
            document,
            identity,
            !slots.HasVerifiedValue);
        return new DataListRowRead(identity, slots, position, viewport, DateTimeOffset.UtcNow, readFailure);
    }
}
