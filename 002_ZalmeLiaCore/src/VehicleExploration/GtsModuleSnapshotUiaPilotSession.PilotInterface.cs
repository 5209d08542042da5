using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// The session's state, the pilot interface (observe, prepare, execute) and the cached-tree
/// helpers the other parts of this class read through.
/// </summary>
public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>Element budget of one bound document read, shared by every cached walk.</summary>
    private const int MaximumElements = 6_000;

    private readonly Guid _runId;
    private readonly bool _reviewedMockColumnEncoding;
    private readonly GtsUiaWorkerLifecycle _workerLifecycle = new();
    private int _evidenceSequence;

    /// <summary>
    /// A run without an id gets its own, so worker operations always carry one owning run. The mock
    /// column encoding reads the simulation page's explicit column children.
    /// </summary>
    public GtsModuleSnapshotUiaPilotSession(Guid? runId, bool reviewedMockColumnEncoding)
    {
        // An empty Guid counts as no id.
        _runId = runId is { } id && id != Guid.Empty ? id : Guid.NewGuid();
        _reviewedMockColumnEncoding = reviewedMockColumnEncoding;
    }

    internal GtsUiaWorkerSnapshot WorkerSnapshot => _workerLifecycle.Snapshot;
    internal Task<GtsUiaWorkerSnapshot> DrainCompletion => _workerLifecycle.DrainCompletion;
    internal bool IsDrainingRead => WorkerSnapshot.State == GtsUiaWorkerState.ReadOnlyDrainRequired;
    internal bool IsQuarantined => WorkerSnapshot.State == GtsUiaWorkerState.QuarantinedInputReconciliationRequired;

    internal string WriteWorkerLifecycleEvidence(string runDirectory, GtsUiaWorkerSnapshot snapshot) =>
        WriteEvidence(Path.Combine(runDirectory, "uia-worker-lifecycle"), "uia-worker-lifecycle", snapshot);

    /// <summary>
    /// This observation writes evidence. The postcondition polling calls ObserveCore directly and
    /// writes none.
    /// </summary>
    public Task<GtsModuleSnapshotPilotObservation> ObserveAsync(
        GtsModuleSnapshotPilotWindowBinding? binding,
        string controllerName,
        string evidenceDirectory,
        CancellationToken cancellationToken = default) =>
        RunBoundedAsync(
            GtsUiaOperationKind.Observe,
            "observe",
            token => ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: true, token),
            ObserveTimeout,
            cancellationToken);

    /// <summary>
    /// Preparation only reads: it observes, finds and snapshots the control, and runs both
    /// policies, but invokes nothing.
    /// </summary>
    public Task<GtsModuleSnapshotPilotPreparedAction> PrepareActionAsync(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        int attemptNumber,
        string evidenceDirectory,
        CancellationToken cancellationToken = default) =>
        RunBoundedAsync(GtsUiaOperationKind.ReadOnly, "prepare-" + action, token =>
        {
            var precondition = ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: true, token);
            var controls = FindLiveActionControls(GetBoundWindow(binding), action, controllerName, token)
                .Select(element => SnapshotControl(element, includeName: true, scope: ScopeForAction(action, controllerName)))
                .ToArray();
            // Two or more candidate controls stop preparation. No candidate yields an empty
            // control, which the exact policy then judges.
            if (controls.Length > 1) throw new GtsModuleSnapshotControlMatchException(precondition, controls.Length);
            var control = controls.SingleOrDefault() ?? new GtsModuleSnapshotPilotControl();
            var exact = GtsModuleSnapshotPilotExactControlPolicy.Evaluate(action, precondition.Screen, control, controllerName);
            var (screen, origin, label) = GtsModuleSnapshotPilotExecutor.ActionPolicyInput(action, precondition.Screen, controllerName);
            // RoB clear steps need the owner's clear authorization, which the executor holds; here
            // they are judged without it and the executor decides them again.
            var semantic = GtsRobActionPolicy.IsRobAction(action)
                ? GtsRobActionPolicy.Evaluate(action, precondition.Screen, new GtsModuleSnapshotPilotAuthorization())
                : new ExplorationIntentPolicy().Evaluate(new ExplorationActionRequest(
                    screen, label, null, origin, exact.ContractId, null, ExplorationSource.GtsUia));
            // The precondition and the control's runtime id recorded here are what Dispatch and
            // the postcondition check compare against.
            return new GtsModuleSnapshotPilotPreparedAction
            {
                Action = action,
                TargetControllerName = controllerName,
                AttemptNumber = attemptNumber,
                PreparedAt = DateTimeOffset.Now,
                Precondition = precondition,
                Control = control,
                ExactContract = exact,
                SemanticDecision = semantic
            };
        }, ObserveTimeout, cancellationToken);

    public async Task<GtsModuleSnapshotPilotActionExecution> ExecutePreparedActionAsync(
        GtsModuleSnapshotPilotPreparedAction prepared,
        string controllerId,
        string controllerName,
        int? expectedDtcCount,
        int? expectedRobCount,
        string evidenceDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        // Both the exact contract and the semantic decision must admit the action. Either refusal
        // throws before any UI read.
        if (!prepared.ExactContract.IsAllowed || !prepared.SemanticDecision.IsAllowed)
        {
            throw new InvalidOperationException(
                $"{prepared.Action} was not admitted: {prepared.ExactContract.Reason} {prepared.SemanticDecision.Reason}");
        }

        var binding = prepared.Precondition.Binding;
        // Capture actions only read and return here, with no dispatch and no postcondition
        // polling.
        switch (prepared.Action)
        {
            case GtsModuleSnapshotPilotActionKind.CaptureControllerDtc:
                return await RunBoundedAsync(GtsUiaOperationKind.ReadOnly, "capture-controller-dtc",
                    token => CaptureDtcCore(binding, controllerId, controllerName, expectedDtcCount, evidenceDirectory, token),
                    ObserveTimeout, cancellationToken);
            case GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData:
                return await CaptureLiveDataAsync(binding, controllerId, controllerName, evidenceDirectory, cancellationToken);
            case GtsModuleSnapshotPilotActionKind.CaptureControllerRob:
                return await RunBoundedAsync(GtsUiaOperationKind.ReadOnly, "capture-controller-rob",
                    token => CaptureRobCore(binding, controllerId, controllerName, expectedRobCount, evidenceDirectory, token),
                    ObserveTimeout, cancellationToken);
        }

        // Dispatch runs as InputMayDispatch under the navigation timeout; every other step in this
        // method is an observation or a read.
        await RunBoundedAsync(GtsUiaOperationKind.InputMayDispatch, "dispatch-" + prepared.Action,
            token => Dispatch(prepared, controllerName, token), NavigationTimeout, cancellationToken);
        // The destination is polled until the screen leaves the precondition (a passive progress
        // screen does not count), a blocking screen appears, or the action's deadline passes.
        var deadline = DateTimeOffset.UtcNow + NavigationDeadlineFor(prepared.Action);
        GtsModuleSnapshotPilotObservation observed;
        do
        {
            // Waiting first gives the UI one stable-read interval to react before each poll. Poll
            // observations write no evidence.
            await Task.Delay(StableReadInterval, cancellationToken);
            observed = await RunBoundedAsync(GtsUiaOperationKind.Observe, "postcondition-" + prepared.Action,
                token => ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: false, token),
                ObserveTimeout, cancellationToken);
        }
        // The loop body runs at least once, even when the deadline has already passed.
        while (!NavigationPollShouldAbortOn(observed.Screen) && DateTimeOffset.UtcNow < deadline
            && (observed.Screen == prepared.Precondition.Screen || GtsRobActionPolicy.IsPassiveWaitScreen(observed.Screen)));

        // A final observation, with evidence, becomes the postcondition.
        observed = await ObserveAsync(binding, controllerName, evidenceDirectory, cancellationToken);
        // The identity check is skipped on screens that may cover the VIN and when either VIN is
        // missing. Only two different full VINs stop the pilot.
        if (!ScreenMayCoverVin(observed.Screen) && !string.IsNullOrEmpty(prepared.Precondition.ObservedFullVin)
            && !string.IsNullOrEmpty(observed.ObservedFullVin) && observed.ObservedFullVin != prepared.Precondition.ObservedFullVin)
        {
            throw new InvalidOperationException($"The vehicle identity changed after {prepared.Action}; the pilot stopped.");
        }

        // Back on the Health Check Result after the refresh that follows a RoB clear, the
        // refreshed per-controller RoB counts are the post-clear evidence.
        var refreshedAfterClear = observed.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult
            && prepared.Action is GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion
                or GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus
                or GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip;
        // A clear receipt exists only when one of the three clear follow-up actions lands on the
        // Health Check Result; otherwise it is null.
        return new GtsModuleSnapshotPilotActionExecution
        {
            Postcondition = observed,
            RobClearReceipt = refreshedAfterClear
                ? new GtsModuleSnapshotPilotRobClearReceipt
                {
                    ConfirmedAt = DateTimeOffset.Now,
                    RefreshConfirmed = true,
                    PostClearEvidencePath = observed.EvidencePath,
                    PostClearDisplayedRobCounts = await RunBoundedAsync(GtsUiaOperationKind.ReadOnly, "post-clear-rob-counts",
                        token => ReadPostClearDisplayedRobCounts(binding, controllerName, token), ObserveTimeout, cancellationToken)
                }
                : null
        };
    }

    /// <summary>
    /// Reads the bound Health Check Result into a capture: the controller rows with their
    /// communication class and the displayed DTC and RoB counts, bound to the one visible VIN.
    /// </summary>
    public Task<GtsHealthCheckResultCapture> ReadHandoffBaselineAsync(
        GtsModuleSnapshotPilotWindowBinding binding,
        string launchTarget,
        CancellationToken cancellationToken = default) =>
        RunBoundedAsync(GtsUiaOperationKind.ReadOnly, "read-handoff-baseline", token =>
        {
            // No controller scope and no evidence directory are given, so this read writes no
            // evidence.
            var observation = ObserveCore(binding, string.Empty, string.Empty, writeEvidence: false, token);
            if (observation.Screen != GtsModuleSnapshotPilotScreen.HealthCheckResult)
            {
                // Any other screen gives an Unavailable capture rather than an exception.
                return GtsHealthCheckResultCapture.Unavailable(
                    $"The bound window shows {observation.Screen}, not the Health Check Result.", "GTS UIA");
            }

            var document = FindSingleGtsDocument(GetBoundWindow(binding), string.Empty, token, MaximumElements)
                ?? throw new InvalidDataException("The Health Check Result document disappeared.");
            // RoB and DTC counts are keyed by trimmed controller name, compared
            // case-insensitively.
            var robCounts = ReadPostClearDisplayedRobCounts(binding, string.Empty, token);
            var robTable = FindSingleRobColumnTable(document.Root, token);
            // Without a single RoB column table there are no DTC counts, so every DtcCount is
            // null.
            var dtcCounts = robTable is null
                ? new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase)
                : ParseDisplayedColumnCounts(ReadRawTable(robTable.Value.Table, "health-check-table", token).Root, "DTC");
            var modules = new List<ModuleScan>();
            foreach (var cell in FindDescendants(document.Root))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // A controller row is a visible DataItem whose automation id ends in
                    // -tr-1-td-system; its name is the controller name.
                    if (cell.Current.ControlType != ControlType.DataItem
                        || !cell.Current.AutomationId.EndsWith("-tr-1-td-system", StringComparison.Ordinal)
                        || !IsVisible(cell)) continue;
                    var name = cell.Current.Name.Trim();
                    var row = TreeWalker.ControlViewWalker.GetParent(cell);
                    // A name missing from a count table gives a null count. The parent row's class
                    // sets the communication status.
                    modules.Add(new ModuleScan(name, string.Empty,
                        row is null ? null : GtsHealthCheckRowPolicy.CommunicationStatus(row.Current.ClassName),
                        RobCount: robCounts.GetValueOrDefault(name), DtcCount: dtcCounts.GetValueOrDefault(name)));
                }
                catch (ElementNotAvailableException)
                {
                }
            }

            var vehicle = new VehicleSnapshot(observation.ObservedFullVin, null, "Connected", null, null, null);
            // The capture counts as succeeded only with at least one controller row.
            return new GtsHealthCheckResultCapture(modules.Count > 0, vehicle, modules, [], "GTS UIA",
                $"Read {modules.Count} Health Check controller row(s) from the bound window.",
                JsonSerializer.Serialize(new { launchTarget, observation.Binding, modules }, JsonDefaults.Options));
        }, ObserveTimeout, cancellationToken);

    /// <summary>Counts under one header, placed by the header's horizontal span as the RoB counts are.</summary>
    private static Dictionary<string, int?> ParseDisplayedColumnCounts(GtsPilotTableNode? root, string header)
    {
        var counts = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        // Identical spans collapse, so repeated header cells in one column count once.
        var spans = root is null ? [] : EnumerateNodes(root)
            .Where(node => node.Name.Trim().Equals(header, StringComparison.OrdinalIgnoreCase))
            .Select(node => (Left: node.X, Right: node.X + node.Width)).Distinct().ToArray();
        // No header, or the header in two places, gives no counts rather than a guess.
        if (spans.Length != 1) return counts;
        // A row's first child holds the controller name; the count cell is the first child matched
        // to the header span.
        foreach (var row in EnumerateNodes(root!).Where(node => node.ControlType is "DataItem" or "Custom" or "Group" && node.Children.Count > 0))
        {
            var controller = CellText(row.Children[0]).Trim();
            var cell = row.Children.FirstOrDefault(child => child.Width > 0 && HorizontalCenterOverlaps(child.X, child.X + child.Width, spans[0].Left, spans[0].Right));
            // The header row names the header itself and is skipped.
            if (controller.Length == 0 || cell is null || controller.Equals(header, StringComparison.OrdinalIgnoreCase)) continue;
            // Only ASCII digits are kept: "3 DTC" gives 3 and "1,024" gives 1024. A cell with no
            // digits, or too many for an int, gives null.
            var digits = new string(CellText(cell).Where(char.IsAsciiDigit).ToArray());
            // The first row for a controller name wins; later duplicates are ignored.
            counts.TryAdd(controller, int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : null);
        }

        return counts;
    }

    /// <summary>Invokes the one live control whose runtime identity the preparation recorded.</summary>
    private static bool Dispatch(GtsModuleSnapshotPilotPreparedAction prepared, string controllerName, CancellationToken cancellationToken)
    {
        // The control is found again and must carry the runtime id from preparation. A rebuilt
        // control has a new id, so nothing is dispatched.
        var matches = FindLiveActionControls(GetBoundWindow(prepared.Precondition.Binding), prepared.Action, controllerName, cancellationToken)
            .Where(element => GetRuntimeIdString(element) == prepared.Control.RuntimeId)
            .ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException($"The prepared {prepared.Action} control is no longer the one exact live control; nothing was dispatched.");
        }

        // This is the last cancellation check; once a pattern is called the input cannot be
        // withdrawn.
        cancellationToken.ThrowIfCancellationRequested();
        // Invoke is preferred, then selection, then expand.
        if (matches[0].TryGetCurrentPattern(InvokePattern.Pattern, out var invoke)) ((InvokePattern)invoke).Invoke();
        else if (matches[0].TryGetCurrentPattern(SelectionItemPattern.Pattern, out var select)) ((SelectionItemPattern)select).Select();
        else if (matches[0].TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var expand)) ((ExpandCollapsePattern)expand).Expand();
        else throw new InvalidOperationException($"The {prepared.Action} control exposes no reviewed action pattern; nothing was dispatched.");
        return true;
    }

    /// <summary>
    /// Two cached reads of the enhanced DTC table, one stable-read interval apart; the rows come
    /// from the second read and count as stable only when both hashes agree.
    /// </summary>
    private GtsModuleSnapshotPilotActionExecution CaptureDtcCore(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        int? expectedDtcCount,
        string evidenceDirectory,
        CancellationToken cancellationToken)
    {
        var observation = ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: false, cancellationToken);
        // The screen must be this controller's DTC screen, with the name compared
        // case-insensitively, before either read.
        if (observation.Screen != GtsModuleSnapshotPilotScreen.ControllerDtc
            || !string.Equals(observation.ControllerName, controllerName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The exact selected-controller DTC screen was not present for the cached DTC read.");
        }

        // Each read finds the document and table anew, so the second read does not reuse an
        // element from the first.
        AutomationElement ReadTable()
        {
            var document = FindSingleGtsDocument(GetBoundWindow(binding), controllerName, cancellationToken, MaximumElements)
                ?? throw new InvalidDataException("The scoped GTS document was not found for the DTC read.");
            var tables = FindByAutomationId(document.Root, "v_dtc_table_enh").Where(element => IsTable(element) && IsVisible(element)).ToArray();
            return tables.Length == 1 ? tables[0] : throw new InvalidDataException($"Expected one visible enhanced DTC table, but found {tables.Length}.");
        }

        var first = ReadRawTable(ReadTable(), "v_dtc_table_enh", cancellationToken);
        // This waits the interval but wakes at once on cancellation, which the next line turns
        // into an exception.
        cancellationToken.WaitHandle.WaitOne(StableReadInterval);
        cancellationToken.ThrowIfCancellationRequested();
        var second = ReadRawTable(ReadTable(), "v_dtc_table_enh", cancellationToken);
        var observedAt = DateTimeOffset.Now;
        var stable = first.Readable && second.Readable && first.StableHash == second.StableHash;
        var records = ParseDtcRows(second, controllerId, observedAt);
        // An unknown displayed count never reconciles, so such a capture is always Partial.
        var reconciled = expectedDtcCount is { } expected
            && DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(expected, records) != DiagnosticTroubleCodeCountReconciliation.Mismatch;
        // Complete needs equal hashes, no truncation, no read errors and a reconciled count.
        var complete = stable && !second.WasTruncated && second.ReadErrorCount == 0 && reconciled;
        var reason = complete
            ? $"Two stable cached reads captured {records.Count} DTC row(s) matching the displayed count."
            : $"Partial capture: stable={stable}, truncated={second.WasTruncated}, readErrors={second.ReadErrorCount}, displayed={expectedDtcCount?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}, captured={records.Count}.";
        // The evidence records that nothing was clicked or changed during the capture.
        var evidencePath = WriteEvidence(evidenceDirectory, "controller-dtc-capture", new
        {
            observedAt, source = "GTS UIA supervised pilot", binding, controllerId, controllerName,
            expectedDtcCount, stable, reason, table = second, clicked = false, mutated = false
        });
        return new GtsModuleSnapshotPilotActionExecution
        {
            Postcondition = observation with { EvidencePath = evidencePath, Message = reason },
            DtcCapture = new GtsModuleSnapshotPilotDtcCapture
            {
                ControllerId = controllerId,
                ControllerName = controllerName,
                ObservedAt = observedAt,
                ExpectedDtcCount = expectedDtcCount,
                State = complete ? ExplorationCompletenessState.Complete : ExplorationCompletenessState.Partial,
                Reason = reason,
                Records = records,
                EvidencePath = evidencePath,
                DetectOnlyControls = observation.RelevantControls,
                StableReadVerified = stable,
                WasTruncated = second.WasTruncated,
                ReadErrorCount = second.ReadErrorCount
            }
        };
    }

    /// <summary>
    /// A row is "CODE description" with its status marks ("X") under the status headers; trailing
    /// marks are stripped from the row text before the code and description are split.
    /// </summary>
    internal static IReadOnlyList<DiagnosticTroubleCodeRecord> ParseDtcRows(GtsPilotTableEvidence table, string controllerId, DateTimeOffset observedAt)
    {
        if (!table.Readable || table.Root is null) return [];
        string[] statusNames = ["Current", "Pending", "Confirmed", "History", "Permanent"];
        // Status headers are found by name; when a name repeats, its first node is used.
        var headers = EnumerateNodes(table.Root)
            .Where(node => statusNames.Contains(node.Name.Trim(), StringComparer.OrdinalIgnoreCase))
            .GroupBy(node => node.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var records = new List<DiagnosticTroubleCodeRecord>();
        foreach (var row in EnumerateNodes(table.Root).Where(node => node.ControlType is "DataItem" && node.Children.Count > 0))
        {
            // A row without a name is read as its cells' text joined by spaces.
            var rowText = string.IsNullOrWhiteSpace(row.Name) ? string.Join(' ', row.Children.Select(CellText)) : row.Name;
            // Status marks are removed before matching so they cannot end up in the description.
            var match = DtcRowRegex().Match(TrailingStatusMarkersRegex().Replace(rowText.Trim(), string.Empty));
            // Rows whose code is not a whole DTC code are skipped.
            if (!match.Success || !IsExactDtcCode(match.Groups["code"].Value)) continue;
            // A status is marked when an "X" cell lines up with that header; an absent header
            // marks nothing.
            bool Marked(string status) => headers.TryGetValue(status, out var header) && row.Children.Any(cell =>
                CellText(cell).Trim().Equals("X", StringComparison.OrdinalIgnoreCase)
                && HorizontalCenterOverlaps(cell.X, cell.X + cell.Width, header.X, header.X + header.Width));
            var marked = statusNames.Where(Marked).ToArray();
            var code = match.Groups["code"].Value.ToUpperInvariant();
            // The id mixes in the row index and the read time. A code listed twice gets two ids,
            // and every new read gets new ids.
            records.Add(new DiagnosticTroubleCodeRecord
            {
                DtcRecordId = StableGuid($"pilot:{controllerId}:dtc:{records.Count}:{code}:{observedAt:O}"),
                ControllerId = controllerId,
                Code = code,
                Description = match.Groups["description"].Value.Trim(),
                Status = new DiagnosticTroubleCodeStatus
                {
                    Current = marked.Contains("Current"), Pending = marked.Contains("Pending"), Confirmed = marked.Contains("Confirmed"),
                    History = marked.Contains("History"), Permanent = marked.Contains("Permanent"), RawStatus = string.Join(" / ", marked)
                },
                ObservedAt = observedAt,
                SourceTableId = table.AutomationId,
                RawFields = new Dictionary<string, string> { ["rowText"] = rowText, ["transport"] = "GTS UIA cached enhanced DTC table" }
            });
        }

        return records;
    }

    /// <summary>Caches the table subtree once and copies it into plain nodes within the element budget.</summary>
    private static GtsPilotTableEvidence ReadRawTable(AutomationElement table, string automationId, CancellationToken cancellationToken)
    {
        // AutomationElementMode.None keeps no live element references, so only the cached
        // properties added below can be read.
        var request = new CacheRequest { TreeScope = TreeScope.Element | TreeScope.Descendants, AutomationElementMode = AutomationElementMode.None };
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.IsEnabledProperty);
        request.Add(AutomationElement.IsOffscreenProperty);
        request.Add(AutomationElement.BoundingRectangleProperty);
        var count = 0;
        var errors = 0;
        var truncated = false;
        GtsPilotTableNode? Copy(AutomationElement node, int depth)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The count rises before the check, so the 6001st node and all after it are dropped.
            // Nodes deeper than 32 levels are dropped without counting. Either case sets
            // truncated.
            if (depth > 32 || ++count > MaximumElements)
            {
                truncated = true;
                return null;
            }

            try
            {
                var information = node.Cached;
                var bounds = information.BoundingRectangle;
                // Children that failed or were cut come back null and are left out.
                var children = node.CachedChildren.Cast<AutomationElement>().Select(child => Copy(child, depth + 1)).OfType<GtsPilotTableNode>().ToArray();
                // Names are redacted before they are stored, and an empty rectangle is stored as
                // zeros.
                return new GtsPilotTableNode(ShortControlType(information.ControlType), information.AutomationId ?? string.Empty,
                    RedactPotentialPersonalText(information.Name ?? string.Empty), information.IsOffscreen,
                    bounds.IsEmpty ? 0 : bounds.X, bounds.IsEmpty ? 0 : bounds.Y, bounds.IsEmpty ? 0 : bounds.Width, bounds.IsEmpty ? 0 : bounds.Height, children);
            }
            catch (Exception exception) when (exception is ElementNotAvailableException or InvalidOperationException)
            {
                errors++;
                return null;
            }
        }

        AutomationElement cached;
        try
        {
            cached = table.GetUpdatedCache(request);
        }
        catch (ElementNotAvailableException)
        {
            // The table vanished before caching, so the evidence is unreadable, with one error and
            // no hash.
            return new GtsPilotTableEvidence(automationId, false, null) { ReadErrorCount = 1 };
        }

        var root = Copy(cached, 0);
        // The evidence is readable only when the root itself was copied; otherwise the hash is
        // empty.
        return new GtsPilotTableEvidence(automationId, root is not null, root)
        {
            IsOffscreen = cached.Cached.IsOffscreen,
            IsEnabled = cached.Cached.IsEnabled,
            WasTruncated = truncated,
            ReadErrorCount = errors,
            StableHash = root is null ? string.Empty : ComputeStableTableHash(root)
        };
    }

    /// <summary>Caches the bound Data List document once for the structure receipt.</summary>
    private static GtsDataListStructureNode ReadDataListStructure(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        CancellationToken cancellationToken)
    {
        var document = FindSingleGtsDocument(GetBoundWindow(binding), controllerName, cancellationToken, MaximumElements)
            ?? throw new InvalidDataException("The scoped Data List document was not found for the structure read.");
        var request = new CacheRequest { TreeScope = TreeScope.Element | TreeScope.Descendants, AutomationElementMode = AutomationElementMode.None };
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.IsEnabledProperty);
        request.Add(AutomationElement.IsOffscreenProperty);
        request.Add(AutomationElement.BoundingRectangleProperty);
        var count = 0;
        // The element count is shared by reference across the whole structure walk.
        return ReadDataListStructureNode(document.Root.GetUpdatedCache(request), 0, ref count, cancellationToken);
    }

    /// <summary>An observation around the structure read must still be the Data List, in the same window.</summary>
    private static void ObserveStructureStability(
        GtsModuleSnapshotPilotObservation observation,
        GtsModuleSnapshotPilotWindowBinding? expectedBinding)
    {
        // The binding is compared only when an expected binding is given.
        if (observation.Screen != GtsModuleSnapshotPilotScreen.ControllerLiveData
            || expectedBinding is not null && observation.Binding != expectedBinding)
        {
            throw new InvalidDataException($"The Data List structure read was not bracketed by the same Data List screen; observed {observation.Screen}.");
        }
    }

    private static AutomationElement[] FindByAutomationId(AutomationElement root, string automationId) =>
        root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.AutomationIdProperty, automationId))
            .Cast<AutomationElement>()
            .ToArray();

    private static GtsModuleSnapshotPilotControl SnapshotControl(AutomationElement element, bool includeName, string scope)
    {
        var information = element.Current;
        // A programmatic name such as "InvokePatternIdentifiers.Pattern" becomes "Invoke".
        var patterns = element.GetSupportedPatterns()
            .Select(pattern => pattern.ProgrammaticName.Split('.')[0].Replace("PatternIdentifiers", string.Empty, StringComparison.Ordinal))
            .ToList();
        // A table is read from the cache, never invoked; "Read" marks that capture eligibility.
        if (IsTable(element)) patterns.Add("Read");
        return new GtsModuleSnapshotPilotControl
        {
            AutomationId = information.AutomationId ?? string.Empty,
            Name = includeName ? RedactPotentialPersonalText(information.Name ?? string.Empty) : string.Empty,
            ControlType = ShortControlType(information.ControlType),
            ClassName = information.ClassName ?? string.Empty,
            IsEnabled = information.IsEnabled,
            IsOffscreen = information.IsOffscreen,
            RuntimeId = GetRuntimeIdString(element),
            ScopeAutomationId = scope,
            SupportedPatterns = patterns
        };
    }

    /// <summary>Visible on screen with a real size; hidden or collapsed text cannot satisfy a screen contract.</summary>
    private static bool IsActionableSurface(LiveElementSnapshot element) =>
        !element.Control.IsOffscreen && !element.Bounds.IsEmpty && element.Bounds.Width > 0 && element.Bounds.Height > 0;

    private static bool IsExactDtcCode(string value)
    {
        var trimmed = value.Trim();
        var match = DtcCodeRegex().Match(trimmed);
        // The match must cover the whole trimmed value from its start, so a code followed by other
        // text is rejected.
        return match.Success && match.Length == trimmed.Length;
    }

    /// <summary>Depth-first, the root first.</summary>
    private static IEnumerable<GtsPilotTableNode> EnumerateNodes(GtsPilotTableNode root)
    {
        var stack = new Stack<GtsPilotTableNode>([root]);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            // Children are pushed in reverse so they pop in their original order; a stack replaces
            // recursion for deep trees.
            for (var index = node.Children.Count - 1; index >= 0; index--) stack.Push(node.Children[index]);
        }
    }

    /// <summary>The cell's own name, or its descendants' names when the cell itself has none.</summary>
    private static string CellText(GtsPilotTableNode cell) =>
        !string.IsNullOrWhiteSpace(cell.Name)
            ? cell.Name
            : string.Join(' ', EnumerateNodes(cell).Skip(1).Select(node => node.Name.Trim()).Where(name => name.Length > 0));

    /// <summary>Evidence slot of a structure node judged without a live element.</summary>
    private sealed record DetachedStructureElement;
}
