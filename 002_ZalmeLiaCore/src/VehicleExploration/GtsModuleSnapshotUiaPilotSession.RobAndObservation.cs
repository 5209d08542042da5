/*
 * Reads the desktop UI Automation tree of one browser window to find out which screen it shows and
 * to capture the Vehicle Control History table as provisional RoB records, without clicking or
 * changing anything. Discovery scans top-level desktop windows for a browser process whose single
 * qualifying RootWebArea document classifies as a known screen. Later calls find that window again
 * through a binding of process ID, process start time, process name and window handle, and refuse
 * if any part has changed. CaptureRobCore first calls ObserveCore to confirm the screen, then
 * takes one cached table snapshot, parses it with ParseRobRows and writes one evidence file.
 * ReadPostClearDisplayedRobCounts follows a separate read path that turns the RoB column of a
 * result table into per-controller counts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Supervised, one-client GTS pilot for the exact part/vehicle module-data screen.
/// </summary>
public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Refuses unless the bound window shows the Vehicle Control History screen with exactly one
    /// visible table. The capture is marked Complete only when the read was readable, untruncated
    /// and free of read errors; otherwise it is marked UnknownSchema and every failed condition is
    /// joined into the reason.
    /// </summary>
    private GtsModuleSnapshotPilotActionExecution CaptureRobCore(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        int? expectedRobCount,
        string evidenceDirectory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // writeEvidence is false because this method writes its own single evidence file below.
        // The observation serves only as a screen-state gate and as the base for the returned
        // postcondition.
        var observation = ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: false, cancellationToken);
        if (observation.Screen != GtsModuleSnapshotPilotScreen.RobVehicleControlHistory)
        {
            throw new InvalidOperationException(
                "The exact Vehicle Control History screen was not present for the cached RoB read.");
        }

        var window = GetBoundWindow(binding);
        // The document is located again after the observation rather than reused from it. The
        // table is therefore searched in the live tree of the same bound window.
        var document = FindSingleGtsDocument(window, controllerName, cancellationToken);
        if (document is null)
        {
            throw new InvalidOperationException(
                "The structurally scoped GTS document was not found for the Vehicle Control History read.");
        }

        // Exactly one visible table must be present; nested duplicates of the
        // same table are collapsed before counting.
        var tables = CollapseNestedDuplicates(
        [
            .. FindDescendants(document.Root)
        .Where(element =>
        {
            // An element whose properties throw while being read, for example because it
            // disappeared, is treated as not being a visible table instead of aborting the whole
            // search.
            try { return IsTable(element) && IsVisible(element); } catch { return false; }
        })
        ]);
        // Zero tables and two or more tables are both refused, so the capture never has to guess
        // which table holds the events.
        if (tables.Count != 1)
        {
            throw new InvalidOperationException(
                $"Expected one visible Vehicle Control History event table, but found {tables.Count}; capture was refused.");
        }

        var table = tables[0];
        string automationId;
        // A table without a readable AutomationId falls back to a fixed label. That label becomes
        // part of every RobRecordId key in ParseRobRows, so changing it changes the derived record
        // IDs for such tables.
        try { automationId = table.Current.AutomationId ?? string.Empty; } catch { automationId = string.Empty; }
        if (automationId.Length == 0)
        {
            automationId = "rob-vch-table";
        }
        var tableEvidence = ReadRawTable(table, automationId, cancellationToken);
        // One local timestamp with offset is taken after the read and shared by the evidence file
        // and the returned capture, so both report the same moment.
        var observedAt = DateTimeOffset.Now;
        var records = ParseRobRows(tableEvidence, controllerId);
        // All three conditions must hold. A readable, untruncated read with even one read error
        // still yields UnknownSchema.
        var complete = tableEvidence.Readable && !tableEvidence.WasTruncated && tableEvidence.ReadErrorCount == 0;
        var state = complete ? ExplorationCompletenessState.Complete : ExplorationCompletenessState.UnknownSchema;
        var reasonParts = new List<string>();
        if (!tableEvidence.Readable) reasonParts.Add("the cached Vehicle Control History table read produced no readable tree");
        if (tableEvidence.WasTruncated) reasonParts.Add("the cached Vehicle Control History table read was truncated");
        if (tableEvidence.ReadErrorCount > 0) reasonParts.Add($"the cached Vehicle Control History table read reported {tableEvidence.ReadErrorCount} read error(s)");
        // For example, a readable, untruncated read with 2 errors gives "Partial capture: the
        // cached Vehicle Control History table read reported 2 read error(s).", while a clean read
        // with 5 parsed rows reports 5 rows.
        var reason = reasonParts.Count == 0
            ? $"One complete cached read captured {records.Count} provisional-schema Vehicle Control History row(s)."
            : "Partial capture: " + string.Join("; ", reasonParts) + ".";

        // The evidence records the displayed count it expected next to the number of rows parsed,
        // so a mismatch is visible in the file. It also records that nothing was clicked or
        // mutated.
        var evidencePath = WriteEvidence(evidenceDirectory, "controller-rob-capture", new
        {
            observedAt,
            source = "GTS UIA supervised pilot",
            binding,
            controllerId,
            controllerName,
            expectedRobCount,
            observedRobCount = records.Count,
            state = state.ToString(),
            reason,
            tableEvidence,
            clicked = false,
            mutated = false
        });
        var completeObservation = observation with
        {
            EvidencePath = evidencePath,
            Message = $"Captured {records.Count} provisional Vehicle Control History row(s) from one cached read; complete={complete}."
        };
        // CollectionFailedWrongState is always false here because a wrong screen or table state
        // throws earlier instead of returning.
        return new GtsModuleSnapshotPilotActionExecution
        {
            Postcondition = completeObservation,
            RobCapture = new GtsModuleSnapshotPilotRobCapture
            {
                ControllerId = controllerId,
                ControllerName = controllerName,
                ObservedAt = observedAt,
                State = state,
                Reason = reason,
                DisplayedRobCount = expectedRobCount,
                Records = records,
                CollectionFailedWrongState = false,
                EvidencePath = evidencePath
            }
        };
    }

    /// <summary>
    /// Works only on the already-read snapshot. Each row's code, status, time and description are
    /// picked by cell content, not by column position, because the column schema is treated as
    /// provisional.
    /// </summary>
    internal static IReadOnlyList<RobRecord> ParseRobRows(
        GtsPilotTableEvidence table,
        string controllerId)
    {
        // Parse one coherent header-scoped snapshot. Never rematerialize the live
        // table to reconstruct header/value alignment.
        if (!table.Readable || table.Root is null)
        {
            // An unreadable read yields no records. The capture is still flagged partial because
            // Readable is false.
            return [];
        }

        // Every DataItem node with at least one child counts as a row, wherever it sits in the
        // snapshot tree.
        var rows = EnumerateNodes(table.Root)
            .Where(node => string.Equals(node.ControlType, "DataItem", StringComparison.Ordinal)
                           && node.Children.Count > 0)
            .ToArray();

        var result = new List<RobRecord>();
        foreach (var row in rows)
        {
            // cells keeps every raw cell text, blanks included, for the raw fields and the ID key.
            // values keeps only trimmed, non-blank cells for field matching.
            var cells = row.Children.Select(CellText).ToArray();
            var values = cells
                .Select(cell => cell.Trim())
                .Where(cell => cell.Length > 0)
                .ToArray();
            if (values.Length == 0)
            {
                continue;
            }

            // Skip rows that consist only of header cells.
            if (values.All(IsRobHeaderCell))
            {
                continue;
            }

            // The code is the first cell that IsExactDtcCode accepts or that starts with "RoB-" in
            // any case. It is null when no cell qualifies.
            var code = values.FirstOrDefault(cell => IsExactDtcCode(cell) || cell.StartsWith("RoB-", StringComparison.OrdinalIgnoreCase));
            // The status is the first cell that exactly matches one of the known status words.
            var status = values.FirstOrDefault(IsRobStatusCell);
            DateTimeOffset? occurredAt = null;
            // Only the first cell that parses under the invariant culture is used. A cell text
            // with no offset is read as local time because of AssumeLocal.
            foreach (var cell in values)
            {
                if (DateTimeOffset.TryParse(
                        cell,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out var value))
                {
                    occurredAt = value;
                    break;
                }
            }

            // The description is the first cell left after excluding the code, the status, header
            // words and parseable dates. For example, values "RoB-12", "Stored", "Misfire" give
            // code RoB-12, status Stored and description Misfire.
            var description = values.FirstOrDefault(cell =>
                !string.Equals(cell, code, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(cell, status, StringComparison.OrdinalIgnoreCase)
                && !IsRobHeaderCell(cell)
                && !DateTimeOffset.TryParse(cell, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out _));

            // The raw fields store each untrimmed cell as cell0, cell1 and so on, keeping blank
            // cells, so the original column positions survive alongside the guessed fields.
            var fields = new Dictionary<string, string>
            {
                ["transport"] = "GTS UIA cached Vehicle Control History table",
                ["provisionalSchema"] = "true"
            };
            if (!string.IsNullOrWhiteSpace(row.Name)) fields["rowText"] = row.Name;
            for (var index = 0; index < cells.Length; index++) fields[$"cell{index}"] = cells[index];

            result.Add(new RobRecord
            {
                RobRecordId = StableGuid(
                    $"pilot:{controllerId}:rob:{table.AutomationId}:{result.Count}:{string.Join('|', cells)}"),
                ControllerId = controllerId,
                SourceLabel = "RoB",
                Code = code,
                Description = description,
                Status = status,
                OccurredAt = occurredAt,
                IsProvisionalSchema = true,
                RawFields = fields
            });
        }

        return result;
    }

    /// <summary>
    /// True for a Vehicle Control History column-header cell, which must never be
    /// mistaken for a real DTC.
    /// </summary>
    private static bool IsRobHeaderCell(string value) =>
        value.Equals("Code", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Description", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Status", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Event", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Date", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Time", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Occurred", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Value", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only whole-cell matches count, ignoring case. "stored" matches, while "Stored (1)" does not.
    /// </summary>
    private static bool IsRobStatusCell(string value) =>
        value.Equals("Stored", StringComparison.OrdinalIgnoreCase)
        || value.Equals("History", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Current", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Pending", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Confirmed", StringComparison.OrdinalIgnoreCase)
        || value.Equals("Permanent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every failure path returns an empty case-insensitive dictionary: no document, no single RoB
    /// column table, an empty read, or any exception. Callers cannot tell a failed read apart from
    /// a table that showed no counts.
    /// </summary>
    private static IReadOnlyDictionary<string, int?> ReadPostClearDisplayedRobCounts(
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerName,
        CancellationToken cancellationToken)
    {
        try
        {
            var window = GetBoundWindow(binding);
            var document = FindSingleGtsDocument(window, controllerName, cancellationToken);
            var robTable = document is null ? null : FindSingleRobColumnTable(document.Root, cancellationToken);
            if (robTable is null)
            {
                return new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
            }

            // A fixed label is passed as the table ID because this read only feeds the count
            // parser and produces no records.
            var table = ReadRawTable(robTable.Value.Item1, "health-check-rob-counts", cancellationToken);
            return table.Root is null
                ? new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase)
                : ParsePostClearDisplayedRobCounts(table.Root);
        }
        catch
        {
            return new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Needs exactly one distinct horizontal span among nodes named "RoB". Several nodes sharing
    /// the same span count as one, while different spans make the column ambiguous and yield an
    /// empty result.
    /// </summary>
    internal static IReadOnlyDictionary<string, int?> ParsePostClearDisplayedRobCounts(
        GtsPilotTableNode root)
    {
        var counts = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        var robHeaders = EnumerateNodes(root)
            .Where(node => node.Name.Trim().Equals("RoB", StringComparison.OrdinalIgnoreCase))
            .Select(node => (Left: node.X, Right: node.X + node.Width))
            .Distinct()
            .ToArray();
        if (robHeaders.Length != 1)
        {
            return counts;
        }

        var (headerLeft, headerRight) = robHeaders[0];
        // Each DataItem, Custom or Group node with children is a candidate row, and its first
        // child's text is taken as the controller name.
        foreach (var row in EnumerateNodes(root).Where(node => node.ControlType is "DataItem" or "Custom" or "Group" && node.Children.Count > 0))
        {
            var controller = CellText(row.Children[0]).Trim();
            // Blank names, the "System" row and the RoB header row itself are not controllers.
            if (controller.Length == 0 || controller.Equals("System", StringComparison.OrdinalIgnoreCase) || controller.Equals("RoB", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The RoB cell is found by geometry, not column index. It is the first child with
            // positive width whose span HorizontalCenterOverlaps matches against the header span.
            var robCell = row.Children.FirstOrDefault(cell =>
                cell.Width > 0 && HorizontalCenterOverlaps(cell.X, cell.X + cell.Width, headerLeft, headerRight));
            if (robCell is null)
            {
                continue;
            }

            // All ASCII digits are kept and everything else is dropped: "3 RoB" gives 3, "1,204"
            // gives 1204, and a dash gives null. A digit run too large for int also gives null.
            // With TryAdd, the first row wins when a controller name repeats, ignoring case.
            var digits = new string(CellText(robCell).Where(char.IsAsciiDigit).ToArray());
            counts.TryAdd(controller, digits.Length > 0 && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var count) ? count : null);
        }

        return counts;
    }

    /// <summary>
    /// With no binding, a window is discovered. With a binding, GetBoundWindow throws if the
    /// identity changed. Either way the binding returned is rebuilt from the window actually read.
    /// </summary>
    private GtsModuleSnapshotPilotObservation ObserveCore(
        GtsModuleSnapshotPilotWindowBinding? expectedBinding,
        string controllerName,
        string evidenceDirectory,
        bool writeEvidence,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var window = expectedBinding is null
            ? FindSingleEligibleWindow(controllerName, cancellationToken)
            : GetBoundWindow(expectedBinding);
        var observedBinding = CreateBinding(window);
        var document = FindSingleGtsDocument(window, controllerName, cancellationToken);
        // A window without a qualifying document is classified from an empty element list.
        var elements = document?.Elements ?? [];
        var (screen, observedControllerName, reason) = Classify(elements, controllerName);
        var fullVins = elements
            .SelectMany(element => ExtractFullVins(element.Control.Name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The full VIN is accepted only when exactly one distinct value appears across all element
        // names, compared ordinally. Zero or several give null.
        var observedFullVin = fullVins.Length == 1 ? fullVins[0] : null;
        // A screen that RequiresVerifiedVin reports as needing identity is downgraded to
        // VehicleIdentityUnverified, with a reason that tells the missing case from the ambiguous
        // one.
        if (RequiresVerifiedVin(screen) && observedFullVin is null)
        {
            screen = GtsModuleSnapshotPilotScreen.VehicleIdentityUnverified;
            reason = fullVins.Length == 0
                ? "The exact GTS screen was present, but no single full VIN was exposed in the bound window."
                : "More than one distinct full VIN was exposed in the bound window; vehicle identity is ambiguous.";
        }

        var controls = elements
            .Where(element => IsRelevantControl(element, controllerName))
            .Select(element => element.Control)
            .ToArray();

        // The evidence path stays empty unless evidence was requested.
        var evidencePath = writeEvidence
            ? WriteEvidence(evidenceDirectory, screen.ToString(), new
            {
                observedAt = DateTimeOffset.Now,
                source = "GTS UIA supervised pilot",
                binding = observedBinding,
                screen = screen.ToString(),
                observedControllerName,
                observedFullVin,
                reason,
                        // Keep the guarded observation compact and exact. The error string says this is an
                        // explicit minimal allowlist, not RawView/ControlView trees, general diagnostic JSON,
                        // OEM application payloads, credentials, cookies or the app database.
                        controls = elements
                            .Where(element => IsAllowlistedObservationEvidence(element, controllerName, observedFullVin))
                            .Select(element => ToAllowlistedObservationEvidence(element, controllerName, observedFullVin))
                            .ToArray(),
                error = "strict GTS pilot allowlist; unrelated browser/account/dealer text omitted"
            })
            : string.Empty;

        // Because of short-circuiting, the controller-link search runs only on a HealthCheckResult
        // screen with a document. Exactly one matching link is required to report that the
        // controller can be opened.
        return new GtsModuleSnapshotPilotObservation
        {
            Screen = screen,
            Binding = observedBinding,
            ControllerName = observedControllerName,
            ObservedFullVin = observedFullVin,
            Message = reason,
            EvidencePath = evidencePath,
            RelevantControls = controls,
            CanOpenControllerFromHealthCheck = screen == GtsModuleSnapshotPilotScreen.HealthCheckResult
                && document is not null
                && FindHealthCheckControllerLinks(document.Root, controllerName, cancellationToken).Count == 1
        };
    }

    /// <summary>
    /// Zero matches lead to a sleep and a rescan until the warm-up deadline. More than one match
    /// throws at once without waiting. The deadline is checked after each scan, so at least one
    /// scan always runs, and cancellation is checked only at the top of each pass.
    /// </summary>
    private AutomationElement FindSingleEligibleWindow(string controllerName, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + WindowDiscoveryWarmupBudget;
        var scanCount = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var matches = ScanEligibleWindows(controllerName, cancellationToken);
            if (matches.Count == 1)
            {
                return matches[0];
            }

            if (matches.Count > 1)
            {
                throw new InvalidOperationException(
                    $"The pilot requires exactly one exact GTS browser window, but found {matches.Count}. No window was chosen by title guess or shared browser PID.");
            }

            // Only empty scans are counted, and the count is reported in the timeout message.
            scanCount++;
            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new InvalidOperationException(
                    $"The pilot requires exactly one exact GTS browser window, but found 0 after {scanCount} scan(s) over {WindowDiscoveryWarmupBudget.TotalSeconds:0}s of accessibility warm-up. No window was chosen by title guess or shared browser PID.");
            }

            Thread.Sleep(WindowDiscoveryWarmupInterval);
        }
    }

    /// <summary>
    /// Only top-level desktop children from a listed browser process with a real window handle are
    /// probed. Each probe is a cheap snapshot capped at 800 elements that tolerates truncation, and
    /// a window qualifies when Classify gives anything other than Unknown.
    /// </summary>
    private List<AutomationElement> ScanEligibleWindows(string controllerName, CancellationToken cancellationToken)
    {
        AutomationElementCollection rootWindows;
        try
        {
            rootWindows = AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition);
        }
        catch (Exception exception)
        {
            // Failing to read the desktop root is fatal, unlike failures for individual windows.
            throw new InvalidOperationException("The desktop UI Automation root could not be read.", exception);
        }

        var matches = new List<AutomationElement>();
        foreach (AutomationElement window in rootWindows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var process = Process.GetProcessById(window.Current.ProcessId);
                if (!BrowserProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase)
                    || window.Current.NativeWindowHandle == 0)
                {
                    continue;
                }

                var bounded = FindSingleGtsDocument(window, controllerName, cancellationToken, maximumElements: 800, failIfTruncated: false);
                var observation = Classify(bounded?.Elements ?? [], controllerName);
                if (observation.Item1 != GtsModuleSnapshotPilotScreen.Unknown)
                {
                    matches.Add(window);
                }
            }
            catch
            {
                // Other desktop windows and inaccessible browser windows cannot form candidate identity.
            }
        }

        return matches;
    }

    /// <summary>
    /// The window is resolved by its handle and then accepted only if process ID, UTC start time,
    /// handle and process name all still match. A reused process ID after a restart shows up as a
    /// different start time.
    /// </summary>
    private static AutomationElement GetBoundWindow(GtsModuleSnapshotPilotWindowBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        AutomationElement window;
        try
        {
            window = AutomationElement.FromHandle(new IntPtr(binding.NativeWindowHandle));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("The bound GTS browser HWND no longer exists.", exception);
        }

        try
        {
            var process = Process.GetProcessById(binding.ProcessId);
            var startedAtUtc = process.StartTime.ToUniversalTime();
            if (window.Current.ProcessId != binding.ProcessId
                || startedAtUtc != binding.ProcessStartedAtUtc
                || window.Current.NativeWindowHandle != binding.NativeWindowHandle
                || !process.ProcessName.Equals(binding.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                // This exception is not an ArgumentException, so it passes the catch below
                // unchanged.
                throw new InvalidOperationException("The bound GTS browser process/start-time/HWND identity changed.");
            }
        }
        catch (ArgumentException exception)
        {
            // GetProcessById throws ArgumentException when the process is gone, and that is
            // reported here as a lost binding.
            throw new InvalidOperationException("The bound GTS browser process no longer exists.", exception);
        }

        return window;
    }

    /// <summary>
    /// Records the identity that GetBoundWindow later checks. Windows hosted by a non-browser
    /// process are refused.
    /// </summary>
    private static GtsModuleSnapshotPilotWindowBinding CreateBinding(AutomationElement window)
    {
        var process = Process.GetProcessById(window.Current.ProcessId);
        if (!BrowserProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Process '{process.ProcessName}' is not an eligible browser host.");
        }

        return new GtsModuleSnapshotPilotWindowBinding
        {
            ProcessId = process.Id,
            ProcessStartedAtUtc = process.StartTime.ToUniversalTime(),
            NativeWindowHandle = window.Current.NativeWindowHandle,
            ProcessName = process.ProcessName
        };
    }

    /// <summary>
    /// Real reads use a 6,000-element cap and fail on truncation, while window scans pass 800
    /// without failing. The result is null when no document qualifies, and more than one qualifying
    /// document throws.
    /// </summary>
    private static GtsDocumentSnapshot? FindSingleGtsDocument(
        AutomationElement window,
        string expectedControllerName,
        CancellationToken cancellationToken,
        int maximumElements = 6_000,
        bool failIfTruncated = true)
    {
        // Every outermost RootWebArea document is snapshotted; only documents that
        // carry a reviewed GTS anchor qualify, and more than one is refused.
        var webAreas = FindOutermostRootWebAreas(window);
        var reviewedDocuments = new List<GtsDocumentSnapshot>();
        foreach (var webArea in webAreas)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var elements = SnapshotElements(webArea, cancellationToken, maximumElements, failIfTruncated);
            if (HasReviewedGtsDocumentAnchor(elements, expectedControllerName))
            {
                reviewedDocuments.Add(new GtsDocumentSnapshot(webArea, elements));
            }
        }

        if (reviewedDocuments.Count > 1)
        {
            throw new System.IO.InvalidDataException(
                $"The bound browser window exposed {reviewedDocuments.Count} structurally distinct GTS RootWebArea documents. The pilot refused to choose one.");
        }

        // Only zero or one document can reach this point, so SingleOrDefault never throws here.
        return reviewedDocuments.SingleOrDefault();
    }

    /// <summary>
    /// All Document elements with AutomationId "RootWebArea" under the window are found. A document
    /// nested inside another one, such as an embedded frame, is not counted as a separate
    /// candidate.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindOutermostRootWebAreas(
        AutomationElement window)
    {
        var documents = window.FindAll(
            TreeScope.Descendants,
            new AndCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document),
                new PropertyCondition(AutomationElement.AutomationIdProperty, "RootWebArea")));

        var roots = new List<AutomationElement>();
        foreach (AutomationElement document in documents)
        {
            if (!HasRootWebAreaAncestor(document))
            {
                roots.Add(document);
            }
        }

        return roots;
    }

    /// <summary>
    /// Walks raw-view parents for at most 64 levels, so ancestors above that depth are not checked.
    /// Any error while walking makes the element count as outermost.
    /// </summary>
    private static bool HasRootWebAreaAncestor(AutomationElement element)
    {
        try
        {
            var walker = TreeWalker.RawViewWalker;
            var parent = walker.GetParent(element);
            for (var depth = 0; parent is not null && depth < 64; depth++)
            {
                if (parent.Current.ControlType == ControlType.Document
                    && string.Equals(parent.Current.AutomationId, "RootWebArea", StringComparison.Ordinal))
                {
                    return true;
                }

                parent = walker.GetParent(parent);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
