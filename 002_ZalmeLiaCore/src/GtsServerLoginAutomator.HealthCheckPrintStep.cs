/*
 * Handles two recovery screens and the Health Check print-to-PDF step for the automator. A prompt
 * whose code is "S30101-DL-001" is dismissed at most once per automator instance. The User
 * Configuration screen that follows is only read: two snapshots keep presence flags and a keyed
 * fingerprint instead of field text, and the result hands the screen back for manual takeover. The
 * print path builds an execution request, then runs a polling loop until the deadline. That loop
 * clears the completion prompt, clicks Result Print once and drives the native print, preview and
 * save dialogs until a fresh PDF exists. The outcome is recorded against the workflow step or
 * returned as step output.
 */
using System.Collections.Concurrent;
using System.Management;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using ZalmeLia.GtsObservation.Contracts;
using MailKit.Net.Imap;
using MimeKit;
using SQLitePCL;
using Mouse = System.Windows.Input.Mouse;
using IOPath = System.IO.Path;
using System.IO.Compression;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns null when the exact prompt is absent, so a null result means "not this prompt"
    /// rather than failure. Every non-null result is built with both flags false and carries the
    /// message that was reported.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeUserInformationUnavailablePromptAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        if (!TryFindExactUserInformationUnavailablePrompt(out AutomationElement? window, out AutomationElement? okButton))
        {
            return null;
        }

        // The flag lives on the instance, so a second sighting of the prompt, even after a failed
        // first click, ends here without touching the window.
        if (_userInformationUnavailablePromptHandled)
        {
            const string stopped = "Detected exact S30101-DL-001 again after its one allowed recovery attempt; leaving it untouched for manual handling.";
            context.Progress?.Report(stopped);
            return BuildResult(context.Launched, false, false, stopped, context.LaunchTarget, LoginAutomationResult.Empty with { Message = stopped });
        }

        // The flag is set before the click is attempted. A click that fails or throws still uses
        // up the single allowed attempt.
        _userInformationUnavailablePromptHandled = true;
        // Only the exact OK button returned by the prompt finder is clicked. If either element is
        // missing or the click fails, no other affirmative button is tried.
        if (window is null || okButton is null || !TryInvokeOrForegroundClick(
                okButton,
                window,
                bringToForeground: true,
                context.Progress,
                "Detected exact S30101-DL-001, but could not foreground the diagnostic window for its sole OK.",
                GtsSensitiveActionSafety.Conservative))
        {
            const string dispatchFailed = "Detected exact S30101-DL-001, but its sole exact OK could not be invoked; no fallback affirmative action was attempted.";
            return BuildResult(context.Launched, false, false, dispatchFailed, context.LaunchTarget, LoginAutomationResult.Empty with { Message = dispatchFailed });
        }

        context.Progress?.Report("Handled " + entry.ContractName + " once; waiting for a redacted, no-write User Configuration classification.");
        // The wait is bounded by both the overall resume deadline and this entry's own time
        // budget. For example, with 20 s left overall and a 30 s budget, the child wait gets 20 s.
        DateTimeOffset childDeadline = Min(context.Deadline, DateTimeOffset.Now.Add(entry.TimeoutBudget));
        // Polls every 500 ms. Cancellation ends the wait with an exception rather than a null
        // result.
        AutomationElement? configurationWindow = await WaitForUserConfigurationWindowAsync(childDeadline, context.CancellationToken);
        if (configurationWindow is null)
        {
            const string timedOut = "Dismissed exact S30101-DL-001 once, but User Configuration was not classified before timeout; no further action was taken.";
            return BuildResult(context.Launched, false, false, timedOut, context.LaunchTarget, LoginAutomationResult.Empty with { Message = timedOut });
        }

        // Once the screen appears, it takes the same read-only takeover path as a direct User
        // Configuration detection.
        return await BuildUserConfigurationManualTakeoverResultAsync(configurationWindow, context);
    }

    private async Task<GtsServerLoginResult?> TryResumeUserConfigurationAsync(
        GtsResumeDispatchEntry entry,
        GtsResumeDispatchContext context)
    {
        // Requires all four profile markers and exactly one enabled Decision button. Any other
        // screen yields null.
        if (!TryFindUserConfigurationWindow(out AutomationElement? window) || window is null)
        {
            return null;
        }

        context.Progress?.Report("Detected " + entry.ContractName + "; taking two redacted presence-only snapshots without changing any field.");
        return await BuildUserConfigurationManualTakeoverResultAsync(window, context);
    }

    /// <summary>
    /// Never clicks Decision or edits a field; every path ends in a result built from the
    /// assessment or from a vanished window. The assessment receives the production default-field
    /// ids, the pinned dirty-marker ids and the dispatch switch, so its reason text reflects those
    /// settings.
    /// </summary>
    private static async Task<GtsServerLoginResult> BuildUserConfigurationManualTakeoverResultAsync(
        AutomationElement window,
        GtsResumeDispatchContext context)
    {
        GtsRedactedUserConfigurationSnapshot first = CaptureRedactedUserConfigurationSnapshot(window);
        // The 750 ms gap lets a screen that is still loading or changing show up as a difference
        // between the two snapshots. Cancellation during the gap throws.
        await Task.Delay(750, context.CancellationToken);
        // The window is looked up again rather than reused. If the screen no longer matches the
        // marker and single-Decision test, the run stops with no second snapshot.
        if (!TryFindUserConfigurationWindow(out AutomationElement? secondWindow) || secondWindow is null)
        {
            const string changed = "User Configuration changed before the second redacted snapshot; Decision was left untouched.";
            return BuildResult(context.Launched, false, false, changed, context.LaunchTarget, LoginAutomationResult.Empty with { Message = changed });
        }

        GtsRedactedUserConfigurationSnapshot second = CaptureRedactedUserConfigurationSnapshot(secondWindow);
        GtsUserConfigurationSafetyAssessment assessment = GtsObservedRecoveryPolicy.AssessUserConfiguration(
            first,
            second,
            GtsObservedRecoveryPolicy.ProductionRequiredDefaultAutomationIds,
            GtsObservedRecoveryPolicy.ProductionDirtyValidationMarkerIdsPinned,
            GtsObservedRecoveryPolicy.ProductionDecisionDispatchEnabled);
        string reason = $"User Configuration was read twice using redacted presence flags only (stable={assessment.SnapshotsStable}, known-fields-populated={assessment.KnownProfileFieldsPopulated}, exact-Decision={assessment.ExactDecisionButtonPresent}). Decision was left untouched: {assessment.Reason}";
        context.Progress?.Report(reason);
        return BuildResult(context.Launched, false, false, reason, context.LaunchTarget, LoginAutomationResult.Empty with { Message = reason });
    }

    /// <summary>
    /// If the deadline has already passed, this returns null without checking the screen even once.
    /// </summary>
    private static async Task<AutomationElement?> WaitForUserConfigurationWindowAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (TryFindUserConfigurationWindow(out AutomationElement? window))
            {
                return window;
            }

            await Task.Delay(500, cancellationToken);
        }

        return null;
    }


    /// <summary>
    /// Scans each candidate top-level window and returns the first one whose scanned elements form
    /// the exact prompt with a single enabled button. Both out values are null when nothing
    /// matches.
    /// </summary>
    private static bool TryFindExactUserInformationUnavailablePrompt(
        out AutomationElement? window,
        out AutomationElement? okButton)
    {
        foreach (AutomationElement candidate in FindCandidateTopLevelWindows())
        {
            IReadOnlyList<ScannedKnownDialogElement> scanned = ScanKnownDialogElements(candidate);
            // The dialog code and message text are passed as the exact expected content.
            // Later-enabled dialog actions are not rejected for this prompt.
            GtsKnownDialogAdapterObservation observation = GtsObservedRecoveryPolicy.BuildKnownDialogObservation(
                scanned.Select(element => element.Snapshot).ToArray(),
                "S30101-DL-001",
                "Unable to read user information. Opening setting screen now.",
                rejectLaterEnabledDialogActions: false);
            if (!GtsObservedRecoveryPolicy.IsExactUserInformationUnavailablePrompt(observation.Dialog) ||
                observation.SoleEnabledButtonSourceIndex is not int index)
            {
                continue;
            }

            window = candidate;
            // The index is used directly against scanned. This works only because the snapshot
            // array was built from scanned with Select, which keeps element order.
            okButton = scanned[index].Element;
            return true;
        }

        window = null;
        okButton = null;
        return false;
    }

    /// <summary>
    /// Reads five properties of every descendant in one cached batch. TreeScope.Element caches
    /// those properties on each found element itself, not on its children. The cache activation
    /// must surround FindAll; the Cached values read after the using block were filled in then.
    /// </summary>
    private static IReadOnlyList<ScannedKnownDialogElement> ScanKnownDialogElements(AutomationElement root)
    {
        AutomationElementCollection elements;
        try
        {
            CacheRequest request = new();
            request.Add(AutomationElement.NameProperty);
            request.Add(AutomationElement.AutomationIdProperty);
            request.Add(AutomationElement.ClassNameProperty);
            request.Add(AutomationElement.ControlTypeProperty);
            request.Add(AutomationElement.IsEnabledProperty);
            request.TreeScope = TreeScope.Element;
            using IDisposable activation = request.Activate();
            // Any failure while walking the tree returns an empty list. The caller then sees no
            // matching dialog rather than an exception.
            elements = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
        }
        catch
        {
            return Array.Empty<ScannedKnownDialogElement>();
        }

        List<ScannedKnownDialogElement> scanned = new(elements.Count);
        foreach (object value in elements)
        {
            // An element whose cached values cannot be read is dropped from the list. The other
            // elements are still scanned.
            AutomationElement element = (AutomationElement)value;
            try
            {
                ControlType controlType = element.Cached.ControlType;
                scanned.Add(new ScannedKnownDialogElement(
                    element,
                    new GtsDialogElementSnapshot(
                        element.Cached.Name ?? string.Empty,
                        element.Cached.AutomationId ?? string.Empty,
                        element.Cached.ClassName ?? string.Empty,
                        controlType == ControlType.Text,
                        controlType == ControlType.Button,
                        element.Cached.IsEnabled)));
            }
            catch
            {
            }
        }

        return scanned;
    }

    /// <summary>
    /// The four profile markers must all exist by automation id before the Decision count is even
    /// taken, so unrelated windows are skipped cheaply.
    /// </summary>
    private static bool TryFindUserConfigurationWindow(out AutomationElement? window)
    {
        foreach (AutomationElement candidate in FindCandidateTopLevelWindows())
        {
            bool hasProfileMarkers = FindByAutomationId(candidate, "v_tx_uid") is not null &&
                                      FindByAutomationId(candidate, "v_tx_name") is not null &&
                                      FindByAutomationId(candidate, "i_ra_brand_SELROZO") is not null &&
                                      FindByAutomationId(candidate, "v_tx_language") is not null;
            if (!hasProfileMarkers)
            {
                continue;
            }

            // Take(2) stops the walk at a second match, which is enough to tell "exactly one"
            // apart. For example, two enabled Decision buttons give a count of 2, and the window
            // is skipped.
            int exactDecisionCount = FindDescendants(candidate).Where(IsExactUserConfigurationDecisionButton).Take(2).Count();
            if (exactDecisionCount != 1)
            {
                continue;
            }

            window = candidate;
            return true;
        }

        window = null;
        return false;
    }

    /// <summary>
    /// Raw field text is read only to derive presence flags and the fingerprint; none of it is
    /// stored in the returned record. Missing, unreadable and blank fields all count as not
    /// populated.
    /// </summary>
    private static GtsRedactedUserConfigurationSnapshot CaptureRedactedUserConfigurationSnapshot(AutomationElement window)
    {
        string userIdValue = ReadValueWithoutLogging(FindByAutomationId(window, "v_tx_uid"));
        string userNameValue = ReadValueWithoutLogging(FindByAutomationId(window, "v_tx_name"));
        string languageValue = ReadValueWithoutLogging(FindByAutomationId(window, "v_tx_language"));
        bool selrozoSelected = IsSelected(FindByAutomationId(window, "i_ra_brand_SELROZO"));
        // The ordinal comparer keeps automation ids case-sensitive, so ids that differ only in
        // case stay separate keys.
        Dictionary<string, string> requiredDefaultValues = GtsObservedRecoveryPolicy.ProductionRequiredDefaultAutomationIds.ToDictionary(
            id => id,
            id => ReadValueWithoutLogging(FindByAutomationId(window, id)),
            StringComparer.Ordinal);
        Dictionary<string, bool> populatedFields = requiredDefaultValues.ToDictionary(
            pair => pair.Key,
            pair => !string.IsNullOrWhiteSpace(pair.Value),
            StringComparer.Ordinal);
        // Unlike the window finder, this counts every matching Decision button, so the snapshot
        // records the real count, for example 2 when there are two.
        int exactDecisionCount = FindDescendants(window).Count(IsExactUserConfigurationDecisionButton);

        string fingerprint = BuildNonLoggingUserConfigurationFingerprint(
            userIdValue,
            userNameValue,
            languageValue,
            selrozoSelected,
            requiredDefaultValues,
            exactDecisionCount);
        return new GtsRedactedUserConfigurationSnapshot(
            UserIdPresentAndPopulated: !string.IsNullOrWhiteSpace(userIdValue),
            UserNamePresentAndPopulated: !string.IsNullOrWhiteSpace(userNameValue),
            SelrozoBrandPresentAndSelected: selrozoSelected,
            LanguagePresentAndPopulated: !string.IsNullOrWhiteSpace(languageValue),
            RequiredDefaultsPopulated: populatedFields,
            DirtyValidationStateKnown: false,
            DirtyOrValidationMarkerPresent: false,
            exactDecisionCount,
            NonLoggingStabilityFingerprint: fingerprint);
    }

    /// <summary>
    /// Produces an HMAC-SHA256 over newline-separated key=value lines, returned as upper-case hex.
    /// With the same key, two captures with identical values give identical fingerprints while
    /// exposing none of the text.
    /// </summary>
    private static string BuildNonLoggingUserConfigurationFingerprint(
        string userIdValue,
        string userNameValue,
        string languageValue,
        bool selrozoSelected,
        IReadOnlyDictionary<string, string> requiredDefaultValues,
        int exactDecisionCount)
    {
        StringBuilder material = new();
        material.Append("uid=").Append(userIdValue).Append('\n');
        material.Append("name=").Append(userNameValue).Append('\n');
        material.Append("language=").Append(languageValue).Append('\n');
        // The bool appends as "True" or "False", so a change in selection alone changes the
        // fingerprint.
        material.Append("selrozo=").Append(selrozoSelected).Append('\n');
        material.Append("decision-count=").Append(exactDecisionCount).Append('\n');
        // Keys are sorted ordinally so the dictionary's enumeration order cannot change the hash
        // for the same values.
        foreach (KeyValuePair<string, string> pair in requiredDefaultValues.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            material.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
        }

        byte[] bytes = Encoding.UTF8.GetBytes(material.ToString());
        try
        {
            return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(UserConfigurationSnapshotHmacKey, bytes));
        }
        finally
        {
            // The UTF-8 copy of the material is zeroed in finally, so it is cleared whether the
            // hash succeeds or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Reads live properties rather than cached ones. A disabled button, or a differently cased id
    /// or name, is not a match. Any read failure, such as an element that has gone away, counts as
    /// no match.
    /// </summary>
    private static bool IsExactUserConfigurationDecisionButton(AutomationElement candidate)
    {
        try
        {
            return candidate.Current.IsEnabled
                && string.Equals(candidate.Current.AutomationId, "v_next_btn", StringComparison.Ordinal)
                && string.Equals(candidate.Current.Name, "Decision", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the empty string when the element is null, has no value pattern, reports a null
    /// value or throws. Callers therefore cannot tell absent from blank, and treat both as
    /// unpopulated.
    /// </summary>
    private static string ReadValueWithoutLogging(AutomationElement? element)
    {
        if (element is null)
        {
            return string.Empty;
        }

        try
        {
            return element.TryGetCurrentPattern(ValuePattern.Pattern, out object? patternObj) &&
                   patternObj is ValuePattern valuePattern
                ? valuePattern.Current.Value ?? string.Empty
                : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// SelectionItemPattern is tried first. Only if it is unavailable does a toggle state of On
    /// count as selected; Off and Indeterminate give false, as do null elements and errors.
    /// </summary>
    private static bool IsSelected(AutomationElement? element)
    {
        if (element is null)
        {
            return false;
        }

        try
        {
            if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out object? selectionObj) &&
                selectionObj is SelectionItemPattern selectionPattern)
            {
                SelectionItemPattern.SelectionItemPatternInformation info = selectionPattern.Current;
                return info.IsSelected;
            }

            return element.TryGetCurrentPattern(TogglePattern.Pattern, out object? toggleObj) &&
                   toggleObj is TogglePattern togglePattern &&
                   togglePattern.Current.ToggleState == ToggleState.On;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used by callers that hold a workflow step scope. It runs the shared print executor, records
    /// the step outcome through the scope when one exists, and returns only the success flag.
    /// </summary>
    private static async Task<bool> WaitForAndClickHealthCheckResultPrintAsync(
        DateTimeOffset deadline,
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        string workflowPhase,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        HealthCheckAdditionalInformationChoice additionalInformationChoice = HealthCheckAdditionalInformationChoice.Retrieve,
        string? reportFileName = null)
    {
        // An explicit report name wins; otherwise a name is generated from the phase and, when a
        // scope exists, its run id.
        string effectiveReportFileName = ResolveHealthCheckReportFileName(workflowPhase, reportFileName, workflowStepExecution?.Context.RunId);
        var request = new HealthCheckPrintExecutionRequest(
            deadline,
            workflowPhase,
            additionalInformationChoice,
            effectiveReportFileName) with
        {
            DestinationDirectory = PdfDestination.ResolveDirectory(workflowStepExecution?.Context.PdfDestinationDirectory)
        };
        HealthCheckPrintExecutionResult result = await ExecuteHealthCheckPrintSaveAsync(
            request,
            workflowStepExecution,
            progress,
            cancellationToken);
        await RecordHealthCheckPrintStepAsync(
            workflowStepExecution,
            workflowPhase,
            result.Succeeded ? GtsWorkflowStepExecutionStatus.Succeeded : GtsWorkflowStepExecutionStatus.Failed,
            result.Message,
            result.ReportFileName,
            result.ReportPath,
            result.PrintSession,
            cancellationToken);
        return result.Succeeded;
    }

    /// <summary>
    /// This method is not async, so the null checks throw at the call site instead of inside the
    /// returned task.
    /// </summary>
    public Task<GtsWorkflowStepExecutionOutcome> ExecuteHealthCheckPrintReportStepAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        ArgumentNullException.ThrowIfNull(context);

        // A quarantined session returns the quarantine outcome before any request is built or any
        // UI is touched.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return Task.FromResult(CreateSensitiveUiaActionQuarantineStepOutcome());
        }

        return ExecuteHealthCheckPrintReportStepCoreAsync(
            CreateHealthCheckPrintExecutionRequest(executableStep, context),
            progress,
            cancellationToken);
    }

    /// <summary>
    /// A blank or missing "phase" option falls back to "initial". Only "post-clear", in any case,
    /// selects Skip for the completion prompt; any other phase selects Retrieve.
    /// </summary>
    internal static HealthCheckPrintExecutionRequest CreateHealthCheckPrintExecutionRequest(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context)
    {
        string workflowPhase = executableStep.Options.TryGetValue("phase", out string? configuredPhase) &&
                                !string.IsNullOrWhiteSpace(configuredPhase)
            ? configuredPhase
            : "initial";
        HealthCheckAdditionalInformationChoice additionalInformationChoice = workflowPhase.Equals("post-clear", StringComparison.OrdinalIgnoreCase)
            ? HealthCheckAdditionalInformationChoice.Skip
            : HealthCheckAdditionalInformationChoice.Retrieve;
        // The deadline is fixed when the request is created, so any time before execution starts
        // counts against the print timeout.
        DateTimeOffset deadline = DateTimeOffset.Now.Add(HealthCheckResultPrintTimeout);
        string reportFileName = CreateHealthCheckReportFileName(workflowPhase, context.RunId);
        return new HealthCheckPrintExecutionRequest(
            deadline,
            workflowPhase,
            additionalInformationChoice,
            reportFileName) with
        {
            DestinationDirectory = PdfDestination.ResolveDirectory(context.PdfDestinationDirectory)
        };
    }

    /// <summary>
    /// Same as the context overload, but the run id and PDF directory come from string execution
    /// data.
    /// </summary>
    internal static HealthCheckPrintExecutionRequest CreateHealthCheckPrintExecutionRequest(
        CustomWorkflowExecutableStep executableStep,
        IReadOnlyDictionary<string, string> executionData)
    {
        string workflowPhase = executableStep.Options.TryGetValue("phase", out string? configuredPhase) &&
                                !string.IsNullOrWhiteSpace(configuredPhase)
            ? configuredPhase
            : "initial";
        HealthCheckAdditionalInformationChoice additionalInformationChoice = workflowPhase.Equals("post-clear", StringComparison.OrdinalIgnoreCase)
            ? HealthCheckAdditionalInformationChoice.Skip
            : HealthCheckAdditionalInformationChoice.Retrieve;
        DateTimeOffset deadline = DateTimeOffset.Now.Add(HealthCheckResultPrintTimeout);
        // A missing, empty or malformed "workflowRunId" fails Guid.TryParse. That leaves runId
        // null, and the file name then has no run suffix.
        executionData.TryGetValue("workflowRunId", out string? workflowRunId);
        Guid? runId = Guid.TryParse(workflowRunId, out Guid parsedRunId) ? parsedRunId : null;
        string reportFileName = CreateHealthCheckReportFileName(workflowPhase, runId);
        return new HealthCheckPrintExecutionRequest(
            deadline,
            workflowPhase,
            additionalInformationChoice,
            reportFileName) with
        {
            DestinationDirectory = PdfDestination.ResolveDirectory(executionData.GetValueOrDefault("pdfDestinationDirectory"))
        };
    }

    /// <summary>
    /// Example: phase "post-clear", 2:05:09 PM on a given day, and a run id starting "a1b2c3d4"
    /// give "ZalmeLia-HealthCheck-PostClear-&lt;yyyyMMdd&gt;-140509-A1B2C3D4.pdf". Time has
    /// one-second resolution; the run suffix is the first 8 hex digits of the id, upper-cased.
    /// </summary>
    internal static string CreateHealthCheckReportFileName(
        string workflowPhase,
        Guid? runId = null,
        DateTimeOffset? timestamp = null)
    {
        // A blank phase is treated as "initial". Any phase other than "post-clear", such as
        // "retry", adds no label.
        string phaseLabel = (string.IsNullOrWhiteSpace(workflowPhase) ? "initial" : workflowPhase)
            .Equals("post-clear", StringComparison.OrdinalIgnoreCase)
            ? "-PostClear"
            : string.Empty;
        string time = (timestamp ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // The "N" format gives 32 hex digits with no hyphens, so the first 8 are taken from an
        // unbroken digit string.
        string runSuffix = runId is Guid stableRunId
            ? "-" + stableRunId.ToString("N")[..8].ToUpperInvariant()
            : string.Empty;
        return $"ZalmeLia-HealthCheck{phaseLabel}-{time}{runSuffix}.pdf";
    }

    private static string ResolveHealthCheckReportFileName(string workflowPhase, string? reportFileName, Guid? runId)
    {
        return string.IsNullOrWhiteSpace(reportFileName)
            ? CreateHealthCheckReportFileName(workflowPhase, runId)
            : reportFileName;
    }

    /// <summary>
    /// Runs the executor without a step scope, so nothing is recorded here. The caller receives the
    /// status, message and output data in the outcome.
    /// </summary>
    private static async Task<GtsWorkflowStepExecutionOutcome> ExecuteHealthCheckPrintReportStepCoreAsync(
        HealthCheckPrintExecutionRequest request,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        HealthCheckPrintExecutionResult result = await ExecuteHealthCheckPrintSaveAsync(
            request,
            workflowStepExecution: null,
            progress,
            cancellationToken);
        Dictionary<string, string> outputData = CreateHealthCheckPrintStepData(
            request.WorkflowPhase,
            result.ReportFileName,
            result.ReportPath,
            result.PrintSession);
        return new GtsWorkflowStepExecutionOutcome(
            result.Succeeded
                ? GtsWorkflowStepExecutionStatus.Succeeded
                : GtsWorkflowStepExecutionStatus.Failed,
            result.Message,
            outputData);
    }

    /// <summary>
    /// Prepares a fresh output path, then loops until the deadline. Each pass re-checks quarantine,
    /// handles the completion prompt, accepts an existing current PDF, clicks Result Print once and
    /// then drives native dialogs in a fixed order. The print session record is replaced after each
    /// step, and the local callback lets the dialog helpers write their stages into it.
    /// </summary>
    private static async Task<HealthCheckPrintExecutionResult> ExecuteHealthCheckPrintSaveAsync(
        HealthCheckPrintExecutionRequest request,
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("Health Check results are still loading; will print once the Result screen is ready.");

        string reportFileName = request.ReportFileName;
        string reportPath = PdfDestination.ResolvePath(reportFileName, request.DestinationDirectory);
        DateTimeOffset printStartedAt = DateTimeOffset.Now;
        // A session is started before path preparation so the failure result below still carries
        // one under the original name.
        HealthCheckPrintSessionState printSession = HealthCheckPrintSessionState.Start(reportFileName, printStartedAt);
        try
        {
            // The prepared path may differ from the resolved one, so the file name, the request
            // and the session are all rebuilt from whatever path comes back.
            reportPath = PdfDestination.PrepareNewPath(reportPath);
            reportFileName = IOPath.GetFileName(reportPath);
            request = request with { ReportFileName = reportFileName };
            printSession = HealthCheckPrintSessionState.Start(reportFileName, printStartedAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new HealthCheckPrintExecutionResult(
                false,
                "Cannot save a PDF in the selected folder '" + request.DestinationDirectory +
                "': " + exception.Message,
                reportFileName,
                reportPath,
                printSession);
        }
        bool printSucceeded = false;

        // The dialog helpers call this with a stage name; it replaces the captured session so
        // later results include those stages.
        void ObservePrintStage(string plan) => printSession = printSession.ObserveStage(plan);

        while (DateTimeOffset.Now < request.Deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return new HealthCheckPrintExecutionResult(
                    false,
                    GetSensitiveUiaActionQuarantineMessage(),
                    reportFileName,
                    reportPath,
                    printSession);
            }

            // The completion prompt takes priority over everything else. Both outcomes wait one
            // second and start a new pass, so print is never attempted while the prompt is
            // visible.
            if (IsHealthCheckCompletionPromptVisible())
            {
                string completionButtonName = WorkflowStepKindInfo.PromptButtonName(request.AdditionalInformationChoice);
                progress?.Report("Health Check completion prompt is visible; clicking " + completionButtonName + " before print/save.");
                bool completionConfirmed = await ExecuteHealthCheckCompletionPromptAsync(
                    workflowStepExecution,
                    request.WorkflowPhase,
                    request.AdditionalInformationChoice,
                    progress,
                    cancellationToken);
                // The prompt click can quarantine the session, so quarantine is checked again
                // before anything else is done.
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return new HealthCheckPrintExecutionResult(
                        false,
                        GetSensitiveUiaActionQuarantineMessage(),
                        reportFileName,
                        reportPath,
                        printSession);
                }

                if (completionConfirmed)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }

                progress?.Report("Detected Health Check completion prompt, but could not click " + completionButtonName + "; retrying before print/save.");
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // A matching PDF at the path, checked against the print start time, counts as success
            // even before any click. This covers a file that appeared through an earlier step.
            if (IsCurrentNonEmptyPdf(reportPath, printStartedAt, out HealthCheckPdfFileStatus status))
            {
                printSucceeded = true;
                break;
            }

            // The session remembers a successful click, so Result Print is clicked at most once
            // per run; a failed click is retried on the next pass.
            bool clickedPrint = printSession.ResultPrintClicked;
            if (!clickedPrint)
            {
                clickedPrint = await TryClickHealthCheckResultPrintAsync(progress, cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return new HealthCheckPrintExecutionResult(
                        false,
                        GetSensitiveUiaActionQuarantineMessage(),
                        reportFileName,
                        reportPath,
                        printSession);
                }
            }

            // This branch runs only on the pass where the first click succeeds. That pass ends
            // with a one-second wait, and dialog handling starts on the next pass.
            if (!printSession.ResultPrintClicked && clickedPrint)
            {
                printSession = printSession.MarkResultPrintClicked();
                // Under a scoped resume, the run stops right after the click and leaves any
                // resulting dialog for manual completion.
                if (CurrentGtsResumeActionScope.Value != null)
                {
                    return new HealthCheckPrintExecutionResult(
                        false,
                        "The exact in-browser Health Check Print button was invoked, but the resulting native/secondary print dialog is outside the authorized browser HWND. Scoped resume preserved it for manual completion and withheld every further print/save action.",
                        reportFileName,
                        reportPath,
                        printSession);
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // The order here is save dialog first, then the Windows print dialog, then print
            // preview. An already open save dialog is therefore finished before a new print is
            // submitted.
            if (printSession.CanDriveNativeDialogs)
            {
                if (TrySavePrintOutputAsHealthCheckPdf(reportPath, printStartedAt, progress, ObservePrintStage))
                {
                    printSession = printSession.MarkSaveDialogDriven();
                    printSucceeded = true;
                    break;
                }

                if (TryClickWindowsPrintDialogPrint(progress))
                {
                    printSession = printSession.MarkNativePrintSubmitted();
                    // The print submission gets its own 12-second window to produce the PDF, with
                    // the save dialog allowed. If that runs out, the outer loop goes on while its
                    // deadline lasts.
                    DateTimeOffset nativeSaveDeadline = DateTimeOffset.Now.AddSeconds(12);
                    if (await WaitForHealthCheckPdfAsync(nativeSaveDeadline, reportPath, printStartedAt, allowSaveDialog: true, progress, cancellationToken, ObservePrintStage))
                    {
                        printSucceeded = true;
                        break;
                    }

                    continue;
                }

                bool printPreviewVisible = IsPrintPreviewVisible();
                // The preview is attempted when it is visible, or blindly once Result Print has
                // been clicked, since the preview may not have been detected yet.
                if (printPreviewVisible || printSession.ResultPrintClicked)
                {
                    if (printPreviewVisible)
                    {
                        printSession = printSession.MarkPrintPreviewObserved();
                    }

                    if (TryCompletePrintPreviewToHealthCheckPdf(progress, ObservePrintStage))
                    {
                        printSession = printSession.MarkNativePrintSubmitted();
                        DateTimeOffset saveDeadline = DateTimeOffset.Now.AddSeconds(12);
                    if (await WaitForHealthCheckPdfAsync(saveDeadline, reportPath, printStartedAt, allowSaveDialog: true, progress, cancellationToken, ObservePrintStage))
                        {
                            printSucceeded = true;
                            break;
                        }
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }

            // This branch is reached only when native dialogs may not be driven. Any visible
            // preview, print or save UI is marked as ignored and left untouched.
            bool printPreviewVisibleForRecovery = IsPrintPreviewVisible();
            if (printPreviewVisibleForRecovery ||
                TryFindWindowsPrintDialogPrintButton(out _, out _) ||
                TryFindSavePrintOutputDialog(out _))
            {
                // The ignored state is marked on every pass, but the progress message is reported
                // only the first time.
                bool firstNativeDialogObservation = !printSession.IgnoredNativeDialogBeforePrint;
                printSession = printSession.MarkIgnoredNativeDialog();
                if (firstNativeDialogObservation)
                {
                    progress?.Report("Native print/save UI is visible, but this run has not clicked Health Check Result Print yet; leaving the existing dialog untouched.");
                }

                continue;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }

        // The "pdfVerified" stage is added only on success. A timeout leaves the last observed
        // stage as the final one.
        if (printSucceeded)
        {
            printSession = printSession.ObserveStage("pdfVerified");
        }

        string printMessage = printSucceeded
            ? "Health Check print/save completed through the dedicated print/save executor."
            : "Health Check print/save did not complete before the print timeout.";
        return new HealthCheckPrintExecutionResult(printSucceeded, printMessage, reportFileName, reportPath, printSession);
    }

    /// <summary>
    /// With no step scope, nothing is recorded and a completed task is returned. Otherwise the
    /// outcome and output data go to the scope under the PrintHealthCheckReport step kind.
    /// </summary>
    private static Task RecordHealthCheckPrintStepAsync(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        string workflowPhase,
        GtsWorkflowStepExecutionStatus status,
        string message,
        string reportFileName,
        string reportPath,
        HealthCheckPrintSessionState printSession,
        CancellationToken cancellationToken)
    {
        if (workflowStepExecution is null)
        {
            return Task.CompletedTask;
        }

        Dictionary<string, string> outputData = CreateHealthCheckPrintStepData(workflowPhase, reportFileName, reportPath, printSession);
        return workflowStepExecution.RecordAsync(
            CustomWorkflowExecutableStepKind.PrintHealthCheckReport,
            workflowPhase,
            status,
            message,
            outputData,
            cancellationToken);
    }
}
