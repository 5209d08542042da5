/*
 * Supports the UIA pilot session with write-once JSON evidence files, fixed signal and screen
 * classifiers, text patterns and a read-only Data List structure capture. Evidence writes share
 * the instance counter _evidenceSequence, which is first raised past the numeric prefixes already
 * in the directory so new files never reuse a number. Data List capture validates the controller,
 * VIN and directory, observes the bound window, reads a cached element tree through the bounded
 * worker, observes again, then persists the report. Lease authority is checked before the first
 * UIA call and again after the tree read. Observation evidence is reduced to allowlisted names,
 * and e-mail addresses in Data List names are replaced before they reach a report.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    /// <summary>
    /// Returns the absolute path of a newly created file; an existing file is never overwritten
    /// because each attempt opens with FileMode.CreateNew.
    /// </summary>
    private string WriteEvidence(string directory, string label, object payload)
    {
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(directory, nameof(directory));
        Directory.CreateDirectory(directory);
        // Syncing with files already on disk before allocating lets numbering continue across
        // sessions instead of restarting at 1 and colliding on every attempt.
        AdvanceEvidenceSequencePastExistingFiles(directory);
        // Keeps ASCII letters and digits lowercased, turns every other character into '-', then
        // trims dashes at both ends, so "Data List structure!" becomes "data-list-structure".
        var fileStem = new string(label.Select(character =>
            char.IsAsciiLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray()).Trim('-');
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonDefaults.Options) { WriteIndented = true });
        // A collision means another writer took that number, so the loop moves on to the next
        // sequence; after 10,000 collisions it gives up.
        for (var attempt = 0; attempt < 10000; attempt++)
        {
            var sequence = Interlocked.Increment(ref _evidenceSequence);
            // The 000 format pads to at least three digits, so sequence 7 gives
            // "007-data-list-structure.json" and 1234 gives "1234-data-list-structure.json".
            var path = Path.Combine(directory, $"{sequence:000}-{fileStem}.json");
            try
            {
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                // UTF-8 without a byte order mark, so the file holds only the JSON text.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(json);
                // The filter catches only failures where the path now exists, that is, a lost race
                // for that number; any other I/O error propagates to the caller.
                return Path.GetFullPath(path);
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }

        throw new IOException("Unable to allocate a new immutable UIA evidence sequence after 10,000 attempts.");
    }

    /// <summary>
    /// Takes the text before the first '-' of each top-level .json name as a number, counting
    /// non-numeric prefixes as 0, and raises the counter to the largest one; the counter is never
    /// lowered. With 003-a.json, 012-b.json and notes.json present, the maximum is 12, so a counter
    /// at 5 becomes 12 and the next write uses 013.
    /// </summary>
    private void AdvanceEvidenceSequencePastExistingFiles(string directory)
    {
        var observed = Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileNameWithoutExtension)
            .Select(name => name?.Split('-', 2)[0])
            .Select(prefix => int.TryParse(prefix, out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max();
        int current;
        do
        {
            // Compare-and-swap retry: if another thread changed the counter between the read and
            // the exchange, it re-reads, and it stops once the counter already reaches the
            // observed maximum.
            current = Volatile.Read(ref _evidenceSequence);
        }
        while (current < observed &&
               Interlocked.CompareExchange(ref _evidenceSequence, observed, current) != current);
    }

    internal string WriteEvidenceForTesting(string directory, string label, object payload) =>
        WriteEvidence(directory, label, payload);

    /// <summary>
    /// Strips the "ControlType." prefix from the programmatic name, so "ControlType.Button" becomes
    /// "Button"; names without that prefix are returned unchanged.
    /// </summary>
    private static string ShortControlType(ControlType controlType) =>
        controlType.ProgrammaticName.StartsWith("ControlType.", StringComparison.Ordinal)
            ? controlType.ProgrammaticName["ControlType.".Length..]
            : controlType.ProgrammaticName;

    private static bool IsTable(AutomationElement element)
    {
        var controlType = element.Current.ControlType;
        return controlType == ControlType.DataGrid || controlType == ControlType.Table;
    }

    /// <summary>
    /// Any failure reading the element's current properties, for example when the element has gone
    /// away, is treated as not visible.
    /// </summary>
    private static bool IsVisible(AutomationElement element)
    {
        try
        {
            return !element.Current.IsOffscreen && !element.Current.BoundingRectangle.IsEmpty;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps an action to the scope label it acts within; the two health-check cell scopes append
    /// the controller name, and an unmapped action yields an empty string.
    /// </summary>
    private static string ScopeForAction(GtsModuleSnapshotPilotActionKind action, string controllerName) =>
        action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc => "v_system_select_table",
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc => "health-check-system-cell:" + controllerName,
            GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable => "controller-unavailable-prompt",
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc => "active-controller-dtc",
            GtsModuleSnapshotPilotActionKind.OpenHamburger => "bound-window",
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => "hamburger-menu",
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu => "hamburger-menu",
            GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck => "health-check-previous-result",
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData => "active-controller-dtc",
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData => "active-controller-datalist",
            GtsModuleSnapshotPilotActionKind.OpenRobCollection => "health-check-rob-cell:" + controllerName,
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection => "rob-collection-prompt",
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure => "rob-collection-failure-prompt",
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob or GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory => "rob-vch",
            GtsModuleSnapshotPilotActionKind.OpenRobClear => "bound-window",
            GtsModuleSnapshotPilotActionKind.ConfirmRobClear => "rob-clear-confirmation",
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion => "rob-clear-completion",
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus => "rob-clear-refresh-scope",
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip => "health-check-completion-prompt",
            _ => string.Empty,
        };

    /// <summary>
    /// Refreshing the scope to all ECUs gets a fixed ten minutes, the controller-opening and
    /// confirmation actions listed get ControllerOpenTimeout, and all others fall back to
    /// NavigationTimeout.
    /// </summary>
    private static TimeSpan NavigationDeadlineFor(GtsModuleSnapshotPilotActionKind action) =>
        action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc or
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc => ControllerOpenTimeout,
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection => ControllerOpenTimeout,
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion => ControllerOpenTimeout,
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus => TimeSpan.FromMinutes(10),
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip => ControllerOpenTimeout,
            _ => NavigationTimeout,
        };

    internal static bool NavigationPollShouldAbortOn(GtsModuleSnapshotPilotScreen screen) =>
        screen is GtsModuleSnapshotPilotScreen.BatteryVoltageCaution
            or GtsModuleSnapshotPilotScreen.ProhibitedSurface;

    /// <summary>
    /// True for the prompt and confirmation screens listed, the screens on which the VIN may not be
    /// readable.
    /// </summary>
    private static bool ScreenMayCoverVin(GtsModuleSnapshotPilotScreen screen) =>
        screen is GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt or GtsModuleSnapshotPilotScreen.RobCollectionPrompt
            or GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt or GtsModuleSnapshotPilotScreen.RobClearConfirmation
            or GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt
            or GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt;

    /// <summary>
    /// Joins the runtime id's integers with dots, so [42, 7, 3] gives "42.7.3"; if the element
    /// cannot be read, the result is an empty string.
    /// </summary>
    private static string GetRuntimeIdString(AutomationElement element)
    {
        try
        {
            return string.Join('.', element.GetRuntimeId());
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True for the menu, result, DTC, history and live-data screens on which the connected VIN
    /// must be verified.
    /// </summary>
    private static bool RequiresVerifiedVin(GtsModuleSnapshotPilotScreen screen) =>
        screen is GtsModuleSnapshotPilotScreen.ConnectedMainMenu or GtsModuleSnapshotPilotScreen.HamburgerMenu
            or GtsModuleSnapshotPilotScreen.SystemSelect
            or GtsModuleSnapshotPilotScreen.HealthCheckResult or GtsModuleSnapshotPilotScreen.ControllerDtc
            or GtsModuleSnapshotPilotScreen.RobVehicleControlHistory
            or GtsModuleSnapshotPilotScreen.ControllerLiveData
            or GtsModuleSnapshotPilotScreen.HealthCheckPreviousResultPrompt;

    /// <summary>
    /// Matches a letter followed by four to six hex digits at the start of the text, ending at a
    /// word boundary.
    /// </summary>
    [GeneratedRegex("^[A-Z][0-9A-F]{4,6}\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DtcCodeRegex();

    /// <summary>
    /// Splits a DTC row into its code and, after whitespace, the rest of the line as the
    /// description.
    /// </summary>
    [GeneratedRegex("^(?<code>[A-Z][0-9A-F]{4,6})\\s+(?<description>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DtcRowRegex();

    /// <summary>
    /// Matches one or more whitespace-separated "X" markers at the end of a line, case-sensitively.
    /// </summary>
    [GeneratedRegex("(?:\\s+X)+\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingStatusMarkersRegex();

    [GeneratedRegex(@"\b[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Matches exactly 17 characters from the VIN alphabet, which excludes I, O and Q; the
    /// lookarounds reject any run that is part of a longer run of such characters.
    /// </summary>
    [GeneratedRegex("(?<![A-HJ-NPR-Z0-9])[A-HJ-NPR-Z0-9]{17}(?![A-HJ-NPR-Z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FullVinRegex();

    /// <summary>
    /// Null input yields nothing, and each match is upper-cased because the pattern is
    /// case-insensitive.
    /// </summary>
    private static IEnumerable<string> ExtractFullVins(string value)
    {
        foreach (Match match in FullVinRegex().Matches(value ?? string.Empty))
        {
            yield return match.Value.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Matches the message-code shape: S, three to five digits, a hyphen, two letters, a hyphen and
    /// three digits.
    /// </summary>
    [GeneratedRegex(@"\bS\d{3,5}-[A-Z]{2}-\d{3}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GtsMessageCodeRegex();

    /// <summary>
    /// Captures the numeric ordinal suffix of a Data List item automation id.
    /// </summary>
    [GeneratedRegex(@"^v_datalist_item_(?<ordinal>\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex DataListItemIdRegex();

    /// <summary>
    /// Matches a progress count such as "3 / 12", with optional spaces around the slash.
    /// </summary>
    [GeneratedRegex(@"\b\d+\s*/\s*\d+\b", RegexOptions.CultureInvariant)]
    private static partial Regex RobClearProgressCounterRegex();

    /// <summary>
    /// Compares the trimmed, upper-cased text against a fixed set of button captions, so " retry "
    /// counts and "Retry later" does not.
    /// </summary>
    internal static bool IsOverlayActionLabel(string value) =>
        value.Trim().ToUpperInvariant() is "OK" or "NO" or "RETRY" or "ABORT" or "CLOSE"
            or "AGAIN" or "CONTINUE" or "YES" or "CANCEL" or "ACCEPT" or "DISMISS" or "PROCEED" or "DISPLAY" or "FORCE ACCESS";

    /// <summary>
    /// True for message codes, Error, Caution, Warning and Information headings, either alone or
    /// followed by a colon, and for busy texts such as "Please Wait" or "Processing ...".
    /// </summary>
    internal static bool IsOverlaySignal(string value)
    {
        var trimmed = value.Trim();
        return GtsMessageCodeRegex().IsMatch(trimmed)
               || trimmed.Equals("Error", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error Code", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Caution", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Caution:", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Warning", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Information", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Information:", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("Please Wait", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Processing", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Processing ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same tests as IsOverlaySignal except the "Information" and "Information:" headings, which do
    /// not count as strong.
    /// </summary>
    internal static bool IsStrongOverlaySignal(string value)
    {
        var trimmed = value.Trim();
        return GtsMessageCodeRegex().IsMatch(trimmed)
               || trimmed.Equals("Error", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error Code", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Caution", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Caution:", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Warning", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("Please Wait", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Processing", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Processing ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds "Now Loading" to the busy texts but accepts Error, Caution and Warning only in their
    /// colon or "Error Code" forms, so a bare "Warning" label is not a busy signal.
    /// </summary>
    internal static bool IsStandaloneBusySignal(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Contains("Please Wait", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("Processing", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Processing ", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("Now Loading", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Error Code", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Caution:", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
               || GtsMessageCodeRegex().IsMatch(trimmed);
    }

    /// <summary>
    /// Strictly greater: a count equal to the maximum is still within budget.
    /// </summary>
    internal static bool ExceedsReviewedElementBudget(int observedCount, int maximumElements) =>
        observedCount > maximumElements;

    /// <summary>
    /// An element qualifies through a known automation id, a hyperlink named after the controller,
    /// a name containing the observed VIN, a message code, an overlay signal, an overlay-action
    /// button or a known document title.
    /// </summary>
    private static bool IsAllowlistedObservationEvidence(LiveElementSnapshot element, string controllerName, string observedFullVin)
    {
        var control = element.Control;
        return IsKnownPilotAutomationId(control.AutomationId)
               || (control.ControlType == "Hyperlink" && control.Name.Equals(controllerName, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(observedFullVin) && control.Name.Contains(observedFullVin, StringComparison.Ordinal))
               || GtsMessageCodeRegex().IsMatch(control.Name)
               || IsOverlaySignal(control.Name)
               || (control.ControlType == "Button" && IsOverlayActionLabel(control.Name))
               || (control.ControlType == "Document" && IsKnownDocumentName(control.Name));
    }

    /// <summary>
    /// Reduces the element's name before it is recorded: a message code wins over everything, then
    /// the observed VIN, and any other name that is not a known id, the controller name, an action
    /// label or a document title becomes "[allowlisted-signal]". A name "Please Wait" therefore
    /// becomes the placeholder, while "Error S... text" keeps only the code.
    /// </summary>
    private static object ToAllowlistedObservationEvidence(
        LiveElementSnapshot element,
        string controllerName,
        string observedFullVin)
    {
        var control = element.Control;
        var name = control.Name;
        var messageMatch = GtsMessageCodeRegex().Match(name);
        if (messageMatch is not null && messageMatch.Success)
        {
            name = messageMatch.Value;
        }
        else if (!string.IsNullOrWhiteSpace(observedFullVin) &&
                 name.Contains(observedFullVin, StringComparison.Ordinal))
        {
            name = observedFullVin;
        }
        else if (!IsKnownPilotAutomationId(control.AutomationId) &&
                 !name.Equals(controllerName, StringComparison.OrdinalIgnoreCase) &&
                 !IsOverlayActionLabel(name) &&
                 !IsKnownDocumentName(name))
        {
            name = "[allowlisted-signal]";
        }

        // All other snapshot fields are copied as they are; only Name is reduced.
        return new
        {
            control.ControlType,
            control.AutomationId,
            Name = name,
            control.IsEnabled,
            control.IsOffscreen,
            control.RuntimeId,
            control.ScopeAutomationId,
            control.SupportedPatterns,
        };
    }

    /// <summary>
    /// The "is" pattern covers the exact ids, and the two StartsWith checks add prefix families, so
    /// any "f_btn_" id is known.
    /// </summary>
    private static bool IsKnownPilotAutomationId(string id) => id is
        "h_common_btn_menu" or "f_pane_title_text" or "h_menu_btn_system_select" or
        "v_system_select_table" or "f_btn_dtc" or "v_dtc_table_enh" or "v_dtc_table_gen" ||
        id.StartsWith("v_c_dtc_btn_", StringComparison.Ordinal) || id.StartsWith("f_btn_", StringComparison.Ordinal);

    private static bool IsKnownDocumentName(string name) =>
        name.Equals("DTC", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Health Check Result", StringComparison.OrdinalIgnoreCase)
        || name.Equals("System Select", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Main Menu", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The continuation runs only when the task faults and reads its Exception, which marks the
    /// exception as observed so it is not reported as unobserved when the task is collected.
    /// </summary>
    private static void ObserveDetachedTask(Task task)
    {
        _ = task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Serializes each node's type, automation id, name and offscreen flag with the U+001F unit
    /// separator between fields and newlines between nodes, then returns the SHA-256 as uppercase
    /// hex. The hash depends on the order EnumerateNodes yields the nodes.
    /// </summary>
    private static string ComputeStableTableHash(GtsPilotTableNode root)
    {
        var rows = string.Join('\n', EnumerateNodes(root).Select(node =>
            $"{node.ControlType}\u001F{node.AutomationId}\u001F{node.Name}\u001F{node.IsOffscreen}"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rows)));
    }

    private static string RedactPotentialPersonalText(string value) =>
        EmailRegex().Replace(value, "[redacted-email]");

    /// <summary>
    /// Every call gets a fresh operation Guid under the session's run id, and the descriptor,
    /// timeout and token are passed on to the worker lifecycle.
    /// </summary>
    private Task<T> RunBoundedAsync<T>(
        GtsUiaOperationKind kind,
        string operationName,
        Func<CancellationToken, T> action,
        TimeSpan timeout,
        CancellationToken cancellationToken) =>
        _workerLifecycle.RunAsync(
            new GtsUiaOperationDescriptor(_runId, Guid.NewGuid(), operationName, kind),
            action,
            timeout,
            cancellationToken);

    internal Task<T> RunBoundedForTestingAsync<T>(
        GtsUiaOperationKind kind,
        Func<CancellationToken, T> action,
        TimeSpan timeout,
        CancellationToken cancellationToken = default) =>
        RunBoundedAsync(kind, "injected-test-worker", action, timeout, cancellationToken);

    internal bool IsQuarantinedForTesting => IsQuarantined;

    /// <summary>
    /// Uses the first 16 bytes of the SHA-256 of the UTF-8 text, so the same string always yields
    /// the same Guid.
    /// </summary>
    private static Guid StableGuid(string value) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));

    /// <summary>
    /// Reads the current Data List control structure without invoking list items or mutating GTS state.
    /// Authority is checked between UIA calls.
    /// </summary>
    public async Task<GtsDataListStructureEvidence> CaptureDataListStructureAsync(
        DesktopAutomationLease desktopLease,
        GtsModuleSnapshotPilotAuthorization authorization,
        string controllerName,
        string expectedFullVin,
        string evidenceDirectory,
        CancellationToken cancellationToken = default)
    {
        // Both arguments and the lease's validity are checked before any request validation or UIA
        // work starts.
        ArgumentNullException.ThrowIfNull(desktopLease);
        ArgumentNullException.ThrowIfNull(authorization);
        desktopLease.Guard.ThrowIfInvalidated();

        // Replaced with the absolute path, so the evidence writes below and the observation both
        // use the same resolved directory.
        evidenceDirectory = ValidateDataListStructureRequest(
            controllerName,
            expectedFullVin,
            evidenceDirectory);
        try
        {
            return await CaptureDataListStructureCoreAsync(
                controllerName,
                expectedFullVin,
                () => desktopLease.Guard.ThrowIfInvalidated(),
                (binding, token) => RunBoundedAsync(
                    GtsUiaOperationKind.Observe,
                    "observe-data-list-structure",
                    operationToken => ObserveCore(binding, controllerName, evidenceDirectory, writeEvidence: false, operationToken),
                    NavigationTimeout,
                    token),
                (binding, token) => RunBoundedAsync(
                    GtsUiaOperationKind.ReadStructure,
                    "read-data-list-structure",
                    operationToken => ReadDataListStructure(
                        binding, controllerName,
                        operationToken),
                    NavigationTimeout,
                    token),
                report => WriteEvidence(evidenceDirectory, "data-list-structure", report),
                cancellationToken);
        }
        finally
        {
            // If a bounded read is still draining, the lease is held until DrainCompletion
            // finishes, even when the capture threw or was cancelled.
            if (IsDrainingRead)
            {
                desktopLease.RetainUntilDrained(DrainCompletion);
            }
        }
    }

    /// <summary>Waits for an immutable backlogged read-only action without mutating vehicle state.</summary>
    public Task WaitForReadOnlyEvidenceDrainAsync()
    {
        // A quarantined session throws here instead of handing out the drain task.
        if (IsQuarantined)
        {
            throw new InvalidOperationException(
                "Uncertain input requires manual process recovery, not read-only drain.");
        }

        return DrainCompletion;
    }

    public static bool IsValidDataListStructureIdentity(
        string controllerName,
        string expectedFullVin) =>
        !string.IsNullOrWhiteSpace(controllerName) &&
        DtcClearPhaseReceipt.IsFullVin(expectedFullVin);

    public static string ValidateDataListStructureRequest(
        string controllerName,
        string expectedFullVin,
        string evidenceDirectory)
    {
        // The controller must be non-blank, the VIN must pass the full-VIN check and the directory
        // must be non-blank; the path policy check then runs before the path is made absolute.
        if (!IsValidDataListStructureIdentity(controllerName, expectedFullVin) ||
            string.IsNullOrWhiteSpace(evidenceDirectory))
        {
            throw new ArgumentException(
                "An exact controller, full VIN and explicit local evidence directory are required.");
        }

        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(evidenceDirectory, nameof(evidenceDirectory));
        return Path.GetFullPath(evidenceDirectory);
    }

    /// <summary>
    /// Takes observation, reading, persistence and authority as delegates so the sequence can run
    /// without a live desktop. Identity is checked again here because this entry point does not go
    /// through the request validation.
    /// </summary>
    internal static async Task<GtsDataListStructureEvidence> CaptureDataListStructureCoreAsync(
        string controllerName,
        string expectedFullVin,
        Action requireAuthority,
        Func<GtsModuleSnapshotPilotWindowBinding, CancellationToken, Task<GtsModuleSnapshotPilotObservation>> observe,
        Func<GtsModuleSnapshotPilotWindowBinding, CancellationToken, Task<GtsDataListStructureNode>> read,
        Func<GtsDataListStructureEvidence, string> persist,
        CancellationToken cancellationToken)
    {
        if (!IsValidDataListStructureIdentity(controllerName, expectedFullVin))
        {
            throw new ArgumentException("An exact controller and full expected VIN are required.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        requireAuthority();

        var started = DateTimeOffset.UtcNow;
        // The first observation receives a null binding and establishes the window binding; the
        // tree is read and the second observation runs against that same binding.
        var before = await observe(null!, cancellationToken);
        ObserveStructureStability(before, null);
        var root = await read(before.Binding, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Authority is checked again after the tree read, since the lease may have been
        // invalidated while the bounded read was running.
        requireAuthority();
        var report = ValidateDataListStructure(
            root,
            before.Binding,
            controllerName,
            expectedFullVin,
            started);
        // The second observation is checked for stability against the first binding, so a window
        // that changed during the read fails the capture.
        ObserveStructureStability(await observe(before.Binding, cancellationToken), before.Binding);
        // EndedAtUtc is set only after the second observation, so the recorded interval covers
        // both observations.
        report = report with { EndedAtUtc = DateTimeOffset.UtcNow };
        var path = persist(report);
        // The evidence file is already written when this check runs, so a cancellation here throws
        // even though the report is on disk.
        cancellationToken.ThrowIfCancellationRequested();
        return report with { EvidencePath = path };
    }

    /// <summary>
    /// Builds the tree only from cached properties and CachedChildren, so the element must come
    /// from a cache request that includes its children. The count is shared through the whole
    /// pre-order walk.
    /// </summary>
    private static GtsDataListStructureNode ReadDataListStructureNode(
        AutomationElement node,
        int depth,
        ref int count,
        CancellationToken cancellationToken)
    {
        // Non-finite coordinates such as those of an empty rectangle are stored as null instead of
        // infinities, which JSON cannot represent.
        static double? Finite(double value) => double.IsFinite(value) ? value : null;
        cancellationToken.ThrowIfCancellationRequested();
        // Depths 0 through 32 are allowed, and the count rises before it is compared, so the tree
        // may hold at most MaximumElements nodes. Going past either limit throws instead of
        // returning a partial tree.
        if (depth > 32 || ++count > MaximumElements)
        {
            throw new InvalidDataException("Data List evidence exceeded its cached tree budget; no truncated receipt was accepted.");
        }

        var information = node.Cached;
        var bounds = information.BoundingRectangle;
        var children = new List<GtsDataListStructureNode>();
        foreach (AutomationElement child in node.CachedChildren)
        {
            children.Add(ReadDataListStructureNode(child, depth + 1, ref count, cancellationToken));
        }

        return new GtsDataListStructureNode(
            ShortControlType(information.ControlType),
            information.AutomationId ?? string.Empty,
            RedactPotentialPersonalText(information.Name ?? string.Empty),
            information.IsEnabled,
            information.IsOffscreen,
            Finite(bounds.X),
            Finite(bounds.Y),
            Finite(bounds.Width),
            Finite(bounds.Height),
            children.ToArray());
    }
}
