/*
 * Reads the selected controller's Data List through UI Automation and turns its rows into
 * live-data observations. ProbeDataListPopulationAsync is a diagnostic: it reads item texts,
 * scrolls the last item into view, waits, reads again, and CreateDataListPopulationProbeReport
 * compares the two reads. The capture path runs from CaptureLiveDataAsync, which wraps inventory,
 * row-read and scroll steps in bounded operations, into CaptureLiveDataCoreAsync and
 * CaptureLiveDataPassAsync. Those read an identity inventory, run a forward value pass that
 * appends verified rows to a progress journal, read a second inventory and grade the result
 * Complete or Partial before writing evidence. ReadLiveDataItemColumns and ResolveLiveDataColumns
 * split one re-found row into parameter, value, unit and status slots.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Windows.Input;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Diagnostic-only: reads the real Data List list once, scrolls the last item into view, and reads
    /// it again three seconds later, so population versus recycling can be observed with one question.
    /// </summary>
    public async Task<GtsDataListProbeReport> ProbeDataListPopulationAsync(
        GtsModuleSnapshotPilotWindowBinding expectedBinding,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken = default)
    {
        // The probe observes first and then works on observation.Binding, the binding actually
        // seen, rather than on expectedBinding.
        GtsModuleSnapshotPilotObservation observation = await ObserveAsync(
            expectedBinding, controllerName, evidenceDirectory, cancellationToken);
        // Any screen other than the live-data screen stops the probe before anything is read or
        // scrolled.
        if (observation.Screen != GtsModuleSnapshotPilotScreen.ControllerLiveData)
        {
            throw new InvalidOperationException(
                $"The Data List probe requires the exact selected-controller Data List screen; observed {observation.Screen}.");
        }

        GtsModuleSnapshotPilotWindowBinding binding = observation.Binding;
        // Each matching automation id maps to that element's Name. A blank Name is kept as an
        // empty entry, not dropped.
        IReadOnlyDictionary<string, string> before = await RunBoundedAsync(
            GtsUiaOperationKind.ReadOnly,
            "population-probe-before",
            token => ReadDataListItemTexts(binding, controllerName, token),
            ObserveTimeout,
            cancellationToken);
        // The sort parses the regex "ordinal" group as a number, so ordinal 10 sorts after ordinal
        // 9, which a plain string sort would not do. An empty read makes LastOrDefault return
        // null, and that triggers the throw.
        string lastId = before.Keys.OrderBy(id => int.Parse(DataListItemIdRegex().Match(id).Groups["ordinal"].Value, CultureInfo.InvariantCulture)).LastOrDefault()
            ?? throw new InvalidOperationException("No v_datalist_item_ identities were visible for the probe.");

        // This is the only probe step classed as InputMayDispatch; the other two are ReadOnly. The
        // lambda returns true only to give RunBoundedAsync a result.
        await RunBoundedAsync(
            GtsUiaOperationKind.InputMayDispatch,
            "population-probe-scroll",
            token =>
            {
                // The document is searched again inside the worker instead of being reused from
                // the "before" read, so the element is looked up in the current tree.
                GtsDocumentSnapshot document = FindSingleGtsDocument(GetBoundWindow(binding), controllerName, token, MaximumElements, failIfTruncated: true)
                    ?? throw new InvalidOperationException("The scoped GTS document disappeared before the scroll-to-end probe.");
                // The last item is re-found live by its exact automation id, because the snapshot
                // from the first read holds no element to act on.
                AutomationElement lastElement = document.Root.FindFirst(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, lastId))
                    ?? throw new InvalidOperationException($"The exact last item '{lastId}' could not be re-found live for ScrollIntoView.");
                // A missing pattern and a pattern object of another type both end in the same
                // exception.
                if (!lastElement.TryGetCurrentPattern(ScrollItemPattern.Pattern, out object? patternObject)
                    || patternObject is not ScrollItemPattern scrollItem)
                {
                    throw new InvalidOperationException($"The exact last item '{lastId}' did not expose ScrollItemPattern.");
                }

                // This is the final cancellation check before ScrollIntoView; once that call
                // starts, it cannot be cancelled.
                token.ThrowIfCancellationRequested();
                scrollItem.ScrollIntoView();
                return true;
            },
            LiveDataItemReadTimeout,
            cancellationToken);

        // A fixed three-second wait lets the list react to the scroll. Cancelling during the wait
        // throws instead of going on to the second read.
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);

        IReadOnlyDictionary<string, string> after = await RunBoundedAsync(
            GtsUiaOperationKind.ReadOnly,
            "population-probe-after",
            token => ReadDataListItemTexts(binding, controllerName, token),
            ObserveTimeout,
            cancellationToken);

        // The comparison is a pure static method, so it can be exercised with plain dictionaries
        // and no UI.
        return CreateDataListPopulationProbeReport(before, after);
    }

    internal static GtsDataListProbeReport CreateDataListPopulationProbeReport(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        // Entries whose text is empty or whitespace count toward the before/after totals but not
        // toward the named counts.
        static int NamedItems(IReadOnlyDictionary<string, string> texts) =>
            texts.Values.Count(text => text.Trim().Length > 0);

        // Entries are sorted by numeric ordinal and kept at indexes 0, 1, Count/2, Count-2 and
        // Count-1. With 10 entries the kept indexes are 0, 1, 5, 8 and 9. With 3 entries all three
        // are kept once, because Where tests each index only once. Keys must match the item-id
        // regex, as ReadDataListItemTexts ensures; any other key would make int.Parse throw.
        static string[] Samples(IReadOnlyDictionary<string, string> texts) =>
            [.. texts
                .OrderBy(entry => int.Parse(DataListItemIdRegex().Match(entry.Key).Groups["ordinal"].Value, CultureInfo.InvariantCulture))
                .Where((_, index) => index <= 1 || index == texts.Count / 2 || index >= texts.Count - 2)
                .Select(entry => $"{entry.Key}: {Truncate(RedactPotentialPersonalText(entry.Value), 80)}")];

        // Only ids present in both reads whose text differs count as recycled. For before {a:"x",
        // b:"y"} and after {a:"z", c:"w"} the count is 1; b and c are ignored.
        int recycled = before.Count(entry => after.TryGetValue(entry.Key, out string? replacement)
            && !string.Equals(entry.Value, replacement, StringComparison.Ordinal));
        return new GtsDataListProbeReport(
            before.Count,
            after.Count,
            NamedItems(before),
            NamedItems(after),
            recycled,
            Samples(before),
            Samples(after));
    }

    /// <summary>
    /// The result can be one character longer than maximumLength: a 100-character value cut to 80
    /// comes back as 81 characters including the ellipsis.
    /// </summary>
    private static string Truncate(string value, int maximumLength) =>
        value.Length <= maximumLength ? value : value[..maximumLength] + "…";

    private static IReadOnlyDictionary<string, string> ReadDataListItemTexts(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        CancellationToken cancellationToken)
    {
        GtsDocumentSnapshot document = FindSingleGtsDocument(GetBoundWindow(binding), controllerName, cancellationToken, MaximumElements, failIfTruncated: true)
            ?? throw new InvalidOperationException("The scoped GTS document was not found for the Data List bulk read.");
        // Because the map is ordinal-keyed and assigned by indexer, a duplicated automation id
        // silently keeps its last Name. ReadLiveDataInventory instead refuses duplicates.
        Dictionary<string, string> texts = new(StringComparer.Ordinal);
        foreach (LiveElementSnapshot item in document.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (DataListItemIdRegex().IsMatch(item.Control.AutomationId))
            {
                texts[item.Control.AutomationId] = item.Control.Name;
            }
        }

        return texts;
    }

    private async Task<GtsModuleSnapshotPilotActionExecution> CaptureLiveDataAsync(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken)
    {
        // Binds the production steps into the core. The two inventory branches differ only in
        // their operation label; row reads are ReadOnly, and scrolls are InputMayDispatch with the
        // per-item timeout.
        return await CaptureLiveDataCoreAsync(
            binding,
            controllerId,
            controllerName,
            evidenceDirectory,
            (final, token) => final
                ? RunBoundedAsync(
                    GtsUiaOperationKind.ReadOnly,
                    "data-list-final-inventory",
                    workerToken => ReadLiveDataInventory(binding, controllerName, evidenceDirectory, workerToken),
                    ObserveTimeout,
                    token)
                : RunBoundedAsync(
                    GtsUiaOperationKind.ReadOnly,
                    "data-list-initial-inventory",
                    workerToken => ReadLiveDataInventory(binding, controllerName, evidenceDirectory, workerToken),
                    ObserveTimeout,
                    token),
            (row, vin, token) => RunBoundedAsync(
                GtsUiaOperationKind.ReadOnly,
                $"data-list-read-{row.Ordinal}",
                workerToken => ReadForwardLiveDataRow(
                    binding,
                    controllerName,
                    vin,
                    row,
                    workerToken),
                LiveDataItemReadTimeout,
                token),
            (row, vin, token) => RunBoundedAsync(
                GtsUiaOperationKind.InputMayDispatch,
                $"data-list-scroll-{row.Ordinal}",
                workerToken => ScrollForwardLiveDataRow(
                    binding,
                    controllerName,
                    vin,
                    row,
                    workerToken),
                LiveDataItemReadTimeout,
                token),
            cancellationToken);
    }

    internal async Task<GtsModuleSnapshotPilotActionExecution> CaptureLiveDataCoreAsync(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        string evidenceDirectory,
        Func<bool, CancellationToken, Task<LiveDataInventory>> readInventory,
        Func<DataListRowIdentity, string, CancellationToken, Task<DataListRowRead>> readRow,
        Func<DataListRowIdentity, string, CancellationToken, Task<DataListScrollObservation>> scrollRow,
        CancellationToken cancellationToken,
        TimeSpan? settleInterval = null)
    {
        // The interval starts before the first inventory read, so the reported interval covers
        // both inventory passes as well as the value pass.
        DateTimeOffset intervalStartedAt = DateTimeOffset.Now;
        // The first inventory is read before the journal exists, so a failure here propagates with
        // no journal to seal.
        GtsModuleSnapshotUiaPilotSession.LiveDataInventory initialInventory = await readInventory(false, cancellationToken);
        // The journal is seeded with the VIN and the ordered identities from this first inventory.
        DataListProgressJournal journal = new(
            evidenceDirectory, _runId, binding, controllerId, controllerName,
            initialInventory.Observation.ObservedFullVin, initialInventory.Items, intervalStartedAt);
        try
        {
            return await CaptureLiveDataPassAsync(binding, controllerId, controllerName, evidenceDirectory,
                initialInventory, intervalStartedAt, journal, readInventory, readRow, scrollRow,
                cancellationToken, settleInterval);
        }
        catch (Exception exception)
        {
            // The bundle must answer "how far did it get" when the pass itself failed, so the
            // journal is sealed with what was read before the fault propagates.
            journal.PreserveFailure(exception);
            throw;
        }
    }

    private async Task<GtsModuleSnapshotPilotActionExecution> CaptureLiveDataPassAsync(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        string evidenceDirectory,
        GtsModuleSnapshotUiaPilotSession.LiveDataInventory firstInventory,
        DateTimeOffset intervalStartedAt,
        DataListProgressJournal journal,
        Func<bool, CancellationToken, Task<LiveDataInventory>> readInventory,
        Func<DataListRowIdentity, string, CancellationToken, Task<DataListRowRead>> readRow,
        Func<DataListRowIdentity, string, CancellationToken, Task<DataListScrollObservation>> scrollRow,
        CancellationToken cancellationToken,
        TimeSpan? settleInterval)
    {
        // The copied order is the physical order from the first inventory. identityInventory is
        // later compared position by position with the final inventory.
        DataListRowIdentity[] initialDataListOrder = [.. firstInventory.Items];
        string[] identityInventory = [.. initialDataListOrder.Select(item => item.AutomationId)];
        // Every row read and scroll is given the VIN from the first inventory. journal.AppendAsync
        // persists each verified row as the pass goes, so a later fault still leaves that progress
        // on disk.
        DataListForwardCaptureResult pass = await DataListForwardCapturePolicy.CaptureAsync(
            initialDataListOrder,
            (row, token) => readRow(row, firstInventory.Observation.ObservedFullVin, token),
            (row, token) => scrollRow(row, firstInventory.Observation.ObservedFullVin, token),
            cancellationToken,
            3,
            settleInterval ?? LiveDataItemSettle,
            persistVerifiedRow: journal.AppendAsync);
        // Observations exist only for captured rows, so missing rows make this shorter than the
        // inventory.
        LiveDataObservation[] observations = [.. pass.CapturedRows.Select(row => CreateLiveDataObservation(controllerId, row))];
        int readErrorCount = pass.ReadErrorCount;
        int missingValueCount = pass.MissingRows.Count;
        // Only the first event carrying an error is quoted, in event order; the total comes from
        // ReadErrorCount.
        string? firstReadError = pass.Events.FirstOrDefault(item => item.Error is not null)?.Error;

        GtsModuleSnapshotUiaPilotSession.LiveDataInventory finalInventory = await readInventory(true, cancellationToken);
        // The two VINs must match ordinally and be non-blank. Two blank VINs also fail. The throw
        // reaches the catch in CaptureLiveDataCoreAsync, which preserves the journal.
        if (!string.Equals(finalInventory.Observation.ObservedFullVin, firstInventory.Observation.ObservedFullVin, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(finalInventory.Observation.ObservedFullVin))
        {
            throw new InvalidOperationException("The Data List VIN changed between the two identity-inventory passes; capture was refused.");
        }

        string[] finalInventoryKeys = [.. finalInventory.Items.Select(item => item.AutomationId)];
        DateTimeOffset intervalEndedAt = DateTimeOffset.Now;
        // Stability needs the same ids in the same order, so [a, b] followed by [b, a] counts as
        // unstable.
        bool stable = identityInventory.AsSpan().SequenceEqual(finalInventoryKeys, StringComparer.Ordinal);
        // Reconciliation compares counts only, not which ids were captured.
        bool reconciled = observations.Length == identityInventory.Length;
        // Complete needs every condition at once. An empty inventory is always Partial, even when
        // the other checks pass.
        ExplorationCompletenessState state = stable && reconciled && readErrorCount == 0 && missingValueCount == 0 && identityInventory.Length > 0 && pass.StopReason is null
            ? ExplorationCompletenessState.Complete
            : ExplorationCompletenessState.Partial;
        List<string> partialReasons = [];
        if (pass.StopReason is not null) partialReasons.Add(pass.StopReason);
        if (identityInventory.Length == 0) partialReasons.Add("no v_datalist_item_ identities were present");
        if (!stable) partialReasons.Add("the v_datalist_item_ identity inventory changed between the two passes");
        // Partial reasons are added in a fixed order, so the joined reason text is deterministic
        // for the same outcome.
        if (readErrorCount > 0) partialReasons.Add(firstReadError is null
            ? $"the per-item reads reported {readErrorCount} read error(s)"
            : $"the per-item reads reported {readErrorCount} read error(s); first: {firstReadError}");
        if (missingValueCount > 0) partialReasons.Add($"{missingValueCount} inventoried item(s) had no verified value after the bounded forward pass");
        // A count mismatch is reported only when no missing rows explain it. With 10 inventoried,
        // 8 observed and 2 missing, only the missing reason appears; with 10, 8 and 0 missing,
        // this reason appears.
        if (!reconciled && missingValueCount == 0) partialReasons.Add($"{observations.Length} observation(s) were captured for {identityInventory.Length} inventoried item(s)");
        string reason = partialReasons.Count == 0
            ? $"Two identity-inventory passes matched and all {observations.Length} item(s) were read in one forward value pass; values are an enumeration interval, not a synchronized instant."
            : "Partial capture: " + string.Join("; ", partialReasons) + ".";

        // Evidence is written before the journal is finished so Finish can record its path. If
        // WriteEvidence throws, the core's catch seals the journal as a failure instead.
        string evidencePath = WriteEvidence(
            evidenceDirectory,
            "controller-live-data-capture",
            new
            {
                CapturedAt = intervalEndedAt,
                Transport = "GTS UIA supervised pilot",
                Binding = binding,
                ControllerId = controllerId,
                ControllerName = controllerName,
                IntervalStartedAt = intervalStartedAt,
                IntervalEndedAt = intervalEndedAt,
                ItemIdentityInventory = identityInventory,
                FinalItemIdentityInventory = finalInventoryKeys,
                IdentityInventoryStable = stable,
                CountReconciled = reconciled,
                ReadErrorCount = readErrorCount,
                State = state.ToString(),
                Reason = reason,
                MissingValueCount = missingValueCount,
                ForwardPass = pass,
                JournalDirectory = journal.DirectoryPath,
                Observations = observations,
                SynchronizedInstant = false,
                ControllerWritesDispatched = false
            });
        // The postcondition is the final inventory's observation, so it reflects the screen after
        // the value pass.
        GtsModuleSnapshotPilotObservation readback = finalInventory.Observation with
        {
            EvidencePath = evidencePath,
            Message = $"Captured {observations.Length} of {identityInventory.Length} Data List item(s) in one forward value pass; stable={stable}, scrolls={pass.ScrollAttemptCount}, freshReadRetries={pass.RetryReadCount}."
        };
        journal.Finish(state, stable, reconciled, evidencePath);
        return new GtsModuleSnapshotPilotActionExecution
        {
            Postcondition = readback,
            LiveDataCapture = new GtsModuleSnapshotPilotLiveDataCapture
            {
                ControllerId = controllerId,
                ControllerName = controllerName,
                IntervalStartedAt = intervalStartedAt,
                IntervalEndedAt = intervalEndedAt,
                State = state,
                Reason = reason,
                ItemIdentityInventory = identityInventory,
                Observations = observations,
                IdentityInventoryStable = stable,
                CountReconciled = reconciled,
                ReadErrorCount = readErrorCount,
                EvidencePath = evidencePath
            }
        };
    }

    private LiveDataInventory ReadLiveDataInventory(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ObserveCore runs with writeEvidence false, because this inventory is an intermediate
        // read. The controller name check ignores case, unlike the id comparisons elsewhere.
        GtsModuleSnapshotPilotObservation observation = ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: false, cancellationToken);
        if (observation.Screen != GtsModuleSnapshotPilotScreen.ControllerLiveData
            || !string.Equals(observation.ControllerName, controllerName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The exact selected-controller Data List screen was not present for the cached inventory read.");
        }

        // The document is walked a second time to collect the item identities and their bounds.
        GtsDocumentSnapshot document = FindSingleGtsDocument(GetBoundWindow(binding), controllerName, cancellationToken, maximumElements: MaximumElements, failIfTruncated: true)
            ?? throw new InvalidOperationException("The structurally scoped GTS document was not found for the Data List inventory read.");
        List<DataListLayoutRow> layoutRows = [];
        foreach (LiveElementSnapshot item in document.Elements)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Match match = DataListItemIdRegex().Match(item.Control.AutomationId);
            if (match.Success)
            {
                // Bounds are kept so the order can follow the rows' on-screen layout rather than
                // only their ordinals.
                layoutRows.Add(new DataListLayoutRow(
                    new DataListRowIdentity(
                        item.Control.AutomationId,
                        int.Parse(match.Groups["ordinal"].Value, CultureInfo.InvariantCulture)),
                    item.Bounds));
            }
        }
        // The inventory order comes from CreatePhysicalDataListOrder over the bounds, and that
        // order drives both the forward pass and the stability check.
        DataListRowIdentity[] items = [.. CreatePhysicalDataListOrder(layoutRows)];
        // Duplicate ids would make row lookup by id ambiguous, so the inventory is refused rather
        // than deduplicated.
        int distinctCount = items.Select(item => item.AutomationId).Distinct(StringComparer.Ordinal).Count();
        if (distinctCount != items.Length)
        {
            throw new InvalidOperationException("Duplicate v_datalist_item_ identities made the Data List inventory ambiguous; capture was refused.");
        }

        return new LiveDataInventory(observation, items);
    }

    private DataListColumnSlots ReadLiveDataItemColumns(
        AutomationElement documentRoot,
        string automationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // With AutomationElementMode.None, only cached properties are usable, so everything below
        // reads .Cached. The row and all its descendants are fetched in one cached FindFirst.
        CacheRequest cacheRequest = new()
        {
            TreeScope = TreeScope.Element | TreeScope.Descendants,
            AutomationElementMode = AutomationElementMode.None
        };
        cacheRequest.Add(AutomationElement.NameProperty);
        cacheRequest.Add(AutomationElement.ControlTypeProperty);
        cacheRequest.Add(AutomationElement.AutomationIdProperty);
        cacheRequest.Add(AutomationElement.BoundingRectangleProperty);
        cacheRequest.Add(AutomationElement.IsEnabledProperty);
        cacheRequest.Add(AutomationElement.IsOffscreenProperty);
        AutomationElement? root;
        using (cacheRequest.Activate())
        {
            // Search from the document, not a captured row reference: a Data List row is recycled.
            root = documentRoot.FindFirst(
                TreeScope.Descendants,
                new PropertyCondition(AutomationElement.AutomationIdProperty, automationId));
        }

        if (root is null)
        {
            // A missing row throws InvalidDataException, a per-item data fault, not
            // InvalidOperationException like the screen checks.
            throw new InvalidDataException($"{automationId} was not re-found.");
        }

        // In this branch, columns come from role-suffixed child ids and Text children; otherwise
        // the native structure reader is used.
        if (_reviewedMockColumnEncoding)
        {
            List<string> childTexts = [];
            Dictionary<string, string> explicitColumns = new(StringComparer.Ordinal);
            int nodeCount = 0;
            void ReadCachedChildren(AutomationElement parent, int depth)
            {
                // The row itself is depth 0. Reaching any node thirteen levels below the row
                // throws, even a leaf.
                if (depth > 12)
                {
                    throw new InvalidDataException("Data List row exceeded the cached depth limit.");
                }

                foreach (AutomationElement child in parent.CachedChildren)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The count covers every child in the whole row and is pre-incremented, so the
                    // 129th child visited throws.
                    if (++nodeCount > 128)
                    {
                        throw new InvalidDataException("Data List row exceeded the cached node limit.");
                    }

                    // A child whose id is the row id plus "_parameter", "_value", "_unit" or
                    // "_status" fills that role. A second child with the same role throws.
                    foreach (string role in new[] { "parameter", "value", "unit", "status" })
                    {
                        if (child.Cached.AutomationId == automationId + "_" + role
                            && !explicitColumns.TryAdd(role, RedactPotentialPersonalText(child.Cached.Name ?? string.Empty).Trim()))
                        {
                            throw new InvalidDataException("Duplicate Data List column roles.");
                        }
                    }

                    // Text children are collected in visiting order whether or not they also
                    // matched a role.
                    if (child.Cached.ControlType == ControlType.Text)
                    {
                        string text = RedactPotentialPersonalText(child.Cached.Name ?? string.Empty).Trim();
                        childTexts.Add(text);
                    }

                    ReadCachedChildren(child, depth + 1);
                }
            }

            ReadCachedChildren(root, 0);
            // The row's own Name is used when there are no child texts to split.
            string containerText = RedactPotentialPersonalText(root.Cached.Name ?? string.Empty).Trim();
            return ResolveLiveDataColumns(childTexts, containerText, _reviewedMockColumnEncoding, explicitColumns);
        }

        // The ordinal is passed by ref so one counter runs across the whole recursive structure
        // read.
        int ordinal = 0;
        return ResolveNativeLiveDataColumns(ReadDataListStructureNode(
            root,
            depth: 0,
            ref ordinal,
            cancellationToken));
    }

    internal static DataListColumnSlots ResolveLiveDataColumns(
        IReadOnlyList<string> childTexts,
        string containerText,
        bool reviewedMockEncoding = false,
        IReadOnlyDictionary<string, string>? explicitColumns = null)
    {
        // Explicit role columns take precedence. A missing role becomes null, and the value slot
        // is verified only when both parameter and value roles were found.
        if (reviewedMockEncoding && explicitColumns is { Count: > 0 })
        {
            return DataListColumnSlots.FromColumns(
                new[]
                {
                    explicitColumns.GetValueOrDefault("parameter"),
                    explicitColumns.GetValueOrDefault("value"),
                    explicitColumns.GetValueOrDefault("unit"),
                    explicitColumns.GetValueOrDefault("status")
                },
                explicitColumns.ContainsKey("parameter") && explicitColumns.ContainsKey("value"));
        }

        // With no child texts, the container text is split; with exactly one child containing '|',
        // that child is split. For example, "Speed|12|km/h" gives three columns and is verified
        // only under the mock encoding.
        if (childTexts.Count == 0 || (childTexts.Count == 1 && childTexts[0].Contains('|')))
        {
            string[] columns = (childTexts.Count == 1 ? childTexts[0] : containerText)
                .Split('|', StringSplitOptions.TrimEntries);
            return DataListColumnSlots.FromColumns(columns, reviewedMockEncoding && columns.Length is 3 or 4);
        }

        // Two or more child texts are used as columns in order, and the value slot is never
        // verified.
        return DataListColumnSlots.FromColumns(childTexts, valueSlotVerified: false);
    }

    internal static LiveDataObservation ParseLiveDataObservation(
        string controllerId,
        string automationId,
        int ordinal,
        string rawText,
        DateTimeOffset observedAt)
    {
        // "RPM | 800 | rpm" gives parameter RPM, value 800, unit rpm and a null status. Text
        // without '|' becomes the whole trimmed text as parameter with a null value. An empty
        // first column also falls back to the whole trimmed text.
        string[] columns = rawText.Split('|', StringSplitOptions.TrimEntries);
        string parameter = columns.Length > 1 && columns[0].Length > 0 ? columns[0] : rawText.Trim();
        string? value = columns.Length > 1 && columns[1].Length > 0 ? columns[1] : null;
        string? unit = columns.Length > 2 && columns[2].Length > 0 ? columns[2] : null;
        string? status = columns.Length > 3 && columns[3].Length > 0 ? columns[3] : null;
        return new LiveDataObservation
        {
            ObservationId = StableGuid($"pilot:{controllerId}:live-data:{automationId}:{observedAt:O}"),
            ControllerId = controllerId,
            Parameter = parameter,
            Value = value,
            Unit = unit,
            Status = status,
            ObservedAt = observedAt,
            RowIndex = ordinal,
            ValueColumnIndex = 0,
            ValueColumnLabel = null,
            RawFields = new Dictionary<string, string>
            {
                ["rawText"] = rawText,
                ["automationId"] = automationId,
                ["transport"] = "GTS UIA forward cached row read"
            }
        };
    }

    /// <summary>
    /// The parse supplies the id, timestamp and raw fields; the resolved slots then overwrite its
    /// columns. A value is kept only when the value slot was verified, and a null parameter becomes
    /// an empty string.
    /// </summary>
    internal static LiveDataObservation CreateLiveDataObservation(string controllerId, DataListRowRead row) =>
        ParseLiveDataObservation(controllerId, row.Identity.AutomationId, row.Identity.Ordinal, row.Columns.RawText, row.ObservedAtUtc) with
        {
            Parameter = row.Columns.Parameter ?? string.Empty,
            Value = row.Columns.ValueSlotVerified ? row.Columns.Value : null,
            Unit = row.Columns.Unit,
            Status = row.Columns.Status
        };
}
