/*
 * Drives the DTC-clear phase of a diagnostic app through UI Automation: it clicks Clear All DTCs
 * on the Health Check Result screen, then answers the follow-up confirmation prompt at most once
 * per run. Every action is tied to the ambient CurrentDtcClearEpisode, which binds a run id, a
 * browser session (process id, process start ticks, window handle), a VIN and a refresh choice. A
 * prompt click runs through a write-ahead DtcClearPromptJournal via ExecuteDtcClearPromptOnce, so
 * a prompt that was already dispatched is never clicked again. An unreadable or changing UI
 * returns a Quarantined outcome instead of clicking. The sensitive-UIA quarantine flag is checked
 * before and after actions, and the file also builds redacted UI snapshots and the lists of
 * contract-owned executors.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Does all its work synchronously and wraps the result in Task.FromResult. Checks run in
    /// order: session quarantine, then an episode bound to this run, then the compiled refresh
    /// choice. Only after all three pass does it touch the UI.
    /// </summary>
    public Task<GtsWorkflowStepExecutionOutcome> ExecuteDtcClearPromptStepAsync(CustomWorkflowExecutableStep executableStep, GtsWorkflowStepExecutionContext context, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        ArgumentNullException.ThrowIfNull(context);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return Task.FromResult(CreateSensitiveUiaActionQuarantineStepOutcome());
        }
        // A missing episode, or one that belongs to another run, fails the step, so a prompt can
        // only be answered inside the clear episode this run started.
        var episode = CurrentDtcClearEpisode.Value;
        if (episode is null || episode.RunId != context.RunId)
        {
            return Task.FromResult(new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Failed,
                "DTC prompt has no active exact-session clear episode."));
        }

        // GetValueOrDefault yields null when the option is absent, and then the check is skipped.
        // When present, the comparison is an exact, case-sensitive match: RefreshRequested true
        // requires "Yes", so an option of "No" or "yes" refuses dispatch.
        var authorizedRefreshChoice = executableStep.Options.GetValueOrDefault("postClearRefreshChoice");
        if (authorizedRefreshChoice is not null)
        {
            if (authorizedRefreshChoice != (episode.RefreshRequested ? "Yes" : "No"))
            {
                return Task.FromResult(new GtsWorkflowStepExecutionOutcome(
                    GtsWorkflowStepExecutionStatus.Failed,
                    "The compiled refresh choice differs from this clear episode; dispatch was refused."));
            }
        }

        // AcceptDtcClearPromptStep fails at once if the run id is Guid.Empty or the run directory
        // is blank, because the journal needs both.
        return Task.FromResult(AcceptDtcClearPromptStep(progress, cancellationToken, context.RunId, context.RunDirectory));
    }

    /// <summary>
    /// Polls until the deadline, trying the click once per pass with a one-second pause between
    /// passes. It returns true on the first success and false on timeout or quarantine.
    /// Cancellation surfaces as an exception from ThrowIfCancellationRequested or Task.Delay, not
    /// as false.
    /// </summary>
    private static async Task<bool> WaitForAndExecuteClearAllDtcsAsync(DateTimeOffset deadline, GtsWorkflowStepExecutionScope? workflowStepExecution, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("Waiting for Clear All DTCs on the Health Check Result screen.");

        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
            // With an execution scope, the click goes through the scope as a ClickClearAllDtcs
            // step, and a null record counts as failure. Without a scope, ClickClearAllDtcsStep is
            // called directly.
            if (workflowStepExecution is not null)
            {
                var executionRecord = await workflowStepExecution.ExecuteAsync(
                    CustomWorkflowExecutableStepKind.ClickClearAllDtcs,
                    null,
                    progress,
                    cancellationToken);
                var outcome = executionRecord?.Status == GtsWorkflowStepExecutionStatus.Succeeded;
                // Quarantine is re-read right after dispatch, so a click that succeeded while the
                // session was quarantined still reports false.
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }
                if (outcome)
                {
                    return true;
                }
            }
            else
            {
                var executionOutcome = ClickClearAllDtcsStep(progress, cancellationToken);
                if (executionOutcome.Status == GtsWorkflowStepExecutionStatus.Succeeded)
                {
                    return true;
                }
            }
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// A failed UIA read is treated as "not visible".
    /// </summary>
    private static bool IsDtcClearInterimPromptVisible()
    {
        return TryObserveDtcClearInterimPrompt(out var visible) && visible;
    }

    /// <summary>
    /// The return value says whether the read itself worked. visible is only meaningful when it
    /// returns true, which lets callers tell "no prompt" apart from "could not look".
    /// </summary>
    private static bool TryObserveDtcClearInterimPrompt(out bool visible)
    {
        return TryReadDtcClearObservation(
            () => FindHealthCheckPhaseWindows().Any(window => FindDtcClearInterimPrompt(window) is not null),
            out visible);
    }

    /// <summary>
    /// Only ElementNotAvailableException, COMException and InvalidOperationException are turned
    /// into false with a default value. Any other exception propagates. Callers rely on this to
    /// tell a flaky tree from a read that returned null.
    /// </summary>
    internal static bool TryReadDtcClearObservation<T>(Func<T> read, out T observed)
    {
        try
        {
            observed = read();
            return true;
        }
        catch (Exception exception) when (
            exception is ElementNotAvailableException
            or System.Runtime.InteropServices.COMException
            or InvalidOperationException)
        {
            observed = default!;
            return false;
        }
    }

    /// <summary>
    /// Thin wrapper that turns TryClickClearAllDtcs into a step outcome carrying the standard DTC
    /// audit data.
    /// </summary>
    private static GtsWorkflowStepExecutionOutcome ClickClearAllDtcsStep(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var succeeded = TryClickClearAllDtcs(progress);
        return new GtsWorkflowStepExecutionOutcome(
            succeeded ? GtsWorkflowStepExecutionStatus.Succeeded : GtsWorkflowStepExecutionStatus.Failed,
            succeeded
                ? "Clicked Clear All DTCs through the dedicated DTC Clear executor."
                : "DTC Clear executor did not find or click Clear All DTCs.",
            CreateDtcClearStepData("click-clear-all-dtcs", succeeded));
    }

    /// <summary>
    /// The defaulted runId and runDirectory mean any caller without a bound run gets Failed before
    /// any window search. The result's data is merged over the base data and can overwrite its
    /// keys. The status is Succeeded when accepted, otherwise Quarantined or Failed. Every
    /// quarantined disposition other than awaiting-stable-ui (session-mismatch,
    /// missing-clear-confirmation, awaiting-transition) gets the "already attempted" message.
    /// </summary>
    private static GtsWorkflowStepExecutionOutcome AcceptDtcClearPromptStep(IProgress<string>? progress, CancellationToken cancellationToken, Guid runId = default, string? runDirectory = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (runId == Guid.Empty || string.IsNullOrWhiteSpace(runDirectory))
        {
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Failed,
                "DTC prompt requires a bound run for write-ahead evidence.");
        }

        var result = TryAcceptDtcClearInterimPrompt(progress, new DtcClearPromptJournal(runId, runDirectory));
        var succeeded = result.Accepted;
        var data = CreateDtcClearStepData("accept-dtc-clear-prompt", succeeded);
        foreach (var item in result.Data)
        {
            data[item.Key] = item.Value;
        }
        return new GtsWorkflowStepExecutionOutcome(
            succeeded
                ? GtsWorkflowStepExecutionStatus.Succeeded
                : result.IsQuarantined ? GtsWorkflowStepExecutionStatus.Quarantined : GtsWorkflowStepExecutionStatus.Failed,
            result.IsQuarantined
                ? result.Data.GetValueOrDefault("promptDisposition") == "awaiting-stable-ui"
                    ? "DTC prompt observation changed; waiting for a fresh read without clicking."
                    : "DTC confirmation already attempted; waiting for the prompt to change without another click."
                : succeeded
                    ? "Accepted DTC Clear prompt through the dedicated DTC Clear executor."
                    : "DTC Clear executor did not find an affirmative reviewed prompt.",
            data);
    }

    /// <summary>
    /// The keys compare case-insensitively. requiresReviewedPrompt is true only for the accept
    /// operation. requiresBeforeAfterEvidence is true only when the production policy requires both
    /// the before scan and the after scan.
    /// </summary>
    private static Dictionary<string, string> CreateDtcClearStepData(string operation, bool succeeded)
    {
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [nameof(operation)] = operation,
            [nameof(succeeded)] = succeeded.ToString(),
            ["driver"] = DtcClearExecutorDriver,
            ["writeOperation"] = true.ToString(),
            ["desktopLockRequired"] = true.ToString(),
            ["requiresReviewedPrompt"] = (operation == "accept-dtc-clear-prompt").ToString(),
            ["requiresOperatorAudit"] = DtcClearAuditPolicy.ProductionDefault.RequireOperatorConfirmation.ToString(),
            ["requiresBeforeAfterEvidence"] = (DtcClearAuditPolicy.ProductionDefault.RequireBeforeScan
                && DtcClearAuditPolicy.ProductionDefault.RequireAfterScan).ToString(),
        };
    }

    /// <summary>
    /// Refuses if there is no episode, or if the journal already holds any before-dispatch entry.
    /// Once a prompt dispatch has been journaled for this run, the clear entry action is never
    /// repeated.
    /// </summary>
    private static bool TryClickClearAllDtcs(IProgress<string>? progress)
    {
        if (CurrentDtcClearEpisode.Value is not { } episode) return false;
        if (episode.Journal.Read().Any(entry => entry.Stage == "before-dispatch"))
        {
            progress?.Report("This run already attempted a DTC prompt; the clear entry action will not be repeated.");
            return false;
        }
        foreach (var window in FindHealthCheckPhaseWindows())
        {
            // A window is considered only when its process id, start ticks and native handle all
            // equal the episode's session binding. Windows whose identity cannot be read are
            // skipped.
            if (!TryCreateBrowserWindowIdentity(window, out var browserIdentity) || episode.Session != new DtcClearSessionBinding(
                browserIdentity.ProcessId,
                browserIdentity.ProcessStartedAtUtcTicks,
                browserIdentity.NativeWindowHandle))
            {
                continue;
            }

            if (!ContainsHealthCheckResult(window))
            {
                continue;
            }

            // The automation id is tried first. The exact visible name is the fallback when the id
            // is absent.
            var clearButton = FindByAutomationId(window, "v_c_health_btn_clear_dtc")
                ?? FindButtonByExactName(window, "Clear All DTCs");
            if (clearButton is null)
            {
                progress?.Report("Detected Health Check Result screen, but Clear All DTCs was not found.");
                continue;
            }

            // The first window where the click goes through ends the search. A failed click moves
            // on to the next matching window.
            if (TryInvokeOrForegroundClick(
                clearButton,
                window,
                true,
                progress,
                "Detected Clear All DTCs, but could not bring the diagnostic app to the foreground.",
                GtsSensitiveActionSafety.Conservative))
            {
                progress?.Report("Clicked Clear All DTCs on the Health Check Result screen.");
                return true;
            }

            progress?.Report("Detected Clear All DTCs, but could not click it.");
        }

        return false;
    }

    /// <summary>
    /// Returns (Accepted, IsQuarantined, Data). Any UIA read failure returns quarantine with
    /// awaiting-stable-ui instead of trying the next window, so a partial read never leads to a
    /// click. When no prompt is found in any window, it returns neither accepted nor quarantined,
    /// which the caller reports as Failed.
    /// </summary>
    private static (bool Accepted, bool IsQuarantined, Dictionary<string, string> Data) TryAcceptDtcClearInterimPrompt(IProgress<string>? progress, DtcClearPromptJournal journal)
    {
        var episode = CurrentDtcClearEpisode.Value;
        if (episode is null) return (false, false, []);
        foreach (var window in FindHealthCheckPhaseWindows())
        {
            AutomationElement? prompt;
            if (!TryReadDtcClearObservation(() => FindDtcClearInterimPrompt(window), out prompt))
            {
                return (false, true, new Dictionary<string, string> { ["promptDisposition"] = "awaiting-stable-ui" });
            }
            if (prompt is null)
            {
                continue;
            }

            // Candidates are tried in this order. The first name that yields a visible control
            // with a readable identity decides the dispatch.
            foreach (var candidateButtonName in new[] { "Yes", "OK", "Next", "Continue" })
            {
                var buttonName = candidateButtonName;
                var affirmativeButton = FindVisibleButtonByExactName(prompt, buttonName)
                    ?? FindVisibleActionByExactName(prompt, buttonName);
                if (affirmativeButton is null) continue;
                DtcClearPromptIdentity? identity;
                if (!TryReadDtcClearObservation(() => CaptureDtcClearPromptIdentity(window, affirmativeButton, buttonName), out identity))
                {
                    return (false, true, new Dictionary<string, string> { ["promptDisposition"] = "awaiting-stable-ui" });
                }
                if (identity is null) continue;
                // A prompt outside the episode's bound process or window is quarantined, not
                // clicked.
                if (episode.Session != new DtcClearSessionBinding(identity.ProcessId, identity.ProcessStartedUtcTicks, identity.WindowHandle))
                {
                    return (false, true, new Dictionary<string, string> { ["promptDisposition"] = "session-mismatch" });
                }
                // For the refresh prompt shown after a clear, the journal must already show that
                // the clear confirmation was dispatched. Only then is the completion recorded.
                if (identity.Purpose == "post-clear-health-check-refresh")
                {
                    var confirmationAccepted = DtcClearPhasePolicy.Evaluate(
                        episode.RunId,
                        episode.Session,
                        episode.VehicleVin,
                        journal.Read(),
                        null,
                        null).ClearConfirmationDispatched;
                    if (!confirmationAccepted)
                    {
                        return (false, true, new Dictionary<string, string> { ["promptDisposition"] = "missing-clear-confirmation" });
                    }
                    journal.ObserveClearCompletion(identity);
                    var confirmationFingerprint = identity.Fingerprint;
                    // The button is then switched to the episode's own choice, so RefreshRequested
                    // false clicks "No" even when "Yes" was found first.
                    buttonName = episode.RefreshRequested ? "Yes" : "No";
                    affirmativeButton = FindVisibleButtonByExactName(prompt, buttonName)
                        ?? FindVisibleActionByExactName(prompt, buttonName);
                    // The identity is captured again for the chosen button, and its fingerprint
                    // must equal the one read for the first candidate. Any difference, or a
                    // missing button, means the prompt changed between reads, and the method waits
                    // instead of clicking.
                    if (affirmativeButton is null
                        || !TryReadDtcClearObservation(() => CaptureDtcClearPromptIdentity(window, affirmativeButton, buttonName), out identity)
                        || identity is null || identity.Fingerprint != confirmationFingerprint)
                    {
                        return (false, true, new Dictionary<string, string> { ["promptDisposition"] = "awaiting-stable-ui" });
                    }
                }

                // The third lambda re-reads the identity after the click so the journal records
                // what was on screen. A failed read records null.
                var dispatch = ExecuteDtcClearPromptOnce(journal, identity,
                    () => TryInvokeOrForegroundClick(
                    affirmativeButton,
                    window,
                    true,
                    progress,
                    "Detected a DTC Clear prompt, but could not bring the diagnostic app to the foreground.",
                    GtsSensitiveActionSafety.Conservative),
                    () => {
                        DtcClearPromptIdentity? observedIdentity;
                        return TryReadDtcClearObservation(() => CaptureDtcClearPromptIdentity(window, affirmativeButton, buttonName), out observedIdentity)
                            ? observedIdentity
                            : null;
                    });
                var data = new Dictionary<string, string>
                {
                    ["promptActionId"] = dispatch.ActionId.ToString("D"),
                    ["promptFingerprint"] = identity.Fingerprint,
                    ["promptBody"] = identity.Body,
                    ["promptButton"] = identity.ButtonName,
                    ["promptPurpose"] = identity.Purpose,
                    ["promptRuntimeId"] = identity.PromptRuntimeId,
                    ["promptDisposition"] = dispatch.PromptStillVisible ? "awaiting-transition" : "dispatch-attempted",
                };
                // This flag is set only when the journal refused a new dispatch for an identity it
                // had already begun. It comes from the journal, not from a fresh look at the UI.
                if (dispatch.PromptStillVisible)
                {
                    progress?.Report($"DTC confirmation {dispatch.ActionId:D} remains visible; awaiting transition without redispatch.");
                    return (false, true, data);
                }

                // A click that returned false is still treated as possibly delivered. The step
                // waits for a transition rather than retrying.
                if (!dispatch.Accepted)
                {
                    data["promptDisposition"] = "awaiting-transition";
                    return (false, true, data);
                }

                progress?.Report($"Accepted DTC Clear prompt with {buttonName}; action {dispatch.ActionId:D}, fingerprint {identity.Fingerprint}.");
                return (dispatch.Accepted, false, data);
            }

            // A prompt was found in this window, but no candidate name produced a usable identity,
            // so the search moves to the next window.
            progress?.Report("Detected a DTC Clear prompt, but no affirmative button was found.");
        }

        return (false, false, []);
    }

    /// <summary>
    /// Write-ahead dispatch: journal.Begin records the intent and decides whether to act. The
    /// finally block always calls Complete with a post-dispatch observation, even when dispatch
    /// throws. In that case accepted stays null and the exception propagates after journaling. A
    /// false or null result is recorded as unresolved and must not be retried.
    /// </summary>
    internal static (Guid ActionId, bool Accepted, bool PromptStillVisible) ExecuteDtcClearPromptOnce(DtcClearPromptJournal journal, DtcClearPromptIdentity identity, Func<bool> dispatch, Func<DtcClearPromptIdentity?> observeAfter)
    {
        var (actionId, shouldDispatch) = journal.Begin(identity);
        if (!shouldDispatch) return (actionId, false, true);

        bool? accepted = null;
        try
        {
            accepted = dispatch();
            return (actionId, accepted.Value, false);
        }
        finally
        {
            journal.Complete(actionId, identity.Fingerprint, observeAfter(), accepted == true ? "Invoke returned; transition is not yet proven." : "Dispatch outcome unresolved; do not retry this prompt.", accepted);
        }
    }

    /// <summary>
    /// Walks up the control view from the affirmative button, for at most
    /// RealGtsWebResourcePostStallStablePasses levels. Reaching a Document element or the top-level
    /// window returns null, so the prompt must be a container below both. At each level it gathers
    /// the container name plus visible Text descendant names, removes duplicates in order, and
    /// joins them with newlines. The first ancestor whose text carries a DTC-clear signal becomes
    /// the prompt.
    /// </summary>
    private static DtcClearPromptIdentity? CaptureDtcClearPromptIdentity(AutomationElement window, AutomationElement affirmativeButton, string buttonName)
    {
        var current = TreeWalker.ControlViewWalker.GetParent(affirmativeButton);
        for (var promptDepth = 0; current is not null && promptDepth < RealGtsWebResourcePostStallStablePasses; promptDepth++)
        {
            if (current.Current.ControlType == ControlType.Document || current.Current.NativeWindowHandle == window.Current.NativeWindowHandle)
            {
                return null;
            }

            var segments = new List<string>();
            if (!string.IsNullOrWhiteSpace(current.Current.Name)) segments.Add(current.Current.Name);
            foreach (var node in FindDescendantsWithCachedNames(current))
            {
                if (node.Cached.ControlType == ControlType.Text)
                {
                    if (!node.Cached.IsOffscreen && !string.IsNullOrWhiteSpace(node.Cached.Name)) segments.Add(node.Cached.Name);
                }
                // A container with more than 80 text segments is treated as too broad to be a
                // prompt.
                if (segments.Count > 80) return null;
            }
            var text = string.Join("\n", segments.Distinct(StringComparer.Ordinal));
            if (ContainsDtcClearPromptSignal(text))
            {
                // Oversized text above 12,000 characters is rejected rather than stored as prompt
                // evidence.
                if (text.Length > 12_000) return null;
                using var process = Process.GetProcessById(window.Current.ProcessId);
                // Runtime ids are joined with dots, e.g. parts 42, 7, 3 become "42.7.3". The
                // process start time is stored as UTC ticks to match the session binding.
                return new DtcClearPromptIdentity(
                    window.Current.ProcessId,
                    process.StartTime.ToUniversalTime().Ticks,
                    window.Current.NativeWindowHandle,
                    string.Join(".", current.GetRuntimeId()),
                    current.Current.AutomationId,
                    text,
                    buttonName,
                    string.Join(".", affirmativeButton.GetRuntimeId()));
            }

            current = TreeWalker.ControlViewWalker.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// A cheap filter comes first: some visible button named Yes, OK, Next or Continue (in any
    /// case) must exist under the root. A root that shows the health-check completion prompt is
    /// never treated as a DTC prompt. After that, the first Group, Window or Pane with DTC-clear
    /// text and a visible affirmative button wins.
    /// </summary>
    private static AutomationElement? FindDtcClearInterimPrompt(AutomationElement root)
    {
        var descendants = FindDescendantsWithCachedNames(root).ToArray();
        if (!descendants.Any(candidate => candidate.Cached.ControlType == ControlType.Button
            && !candidate.Cached.IsOffscreen
            && new[] { "Yes", "OK", "Next", "Continue" }.Contains(candidate.Cached.Name, StringComparer.OrdinalIgnoreCase)))
        {
            return null;
        }

        if (ContainsHealthCheckCompletionPromptText(root))
        {
            return null;
        }

        foreach (var candidate in descendants)
        {
            // Failures while reading a single candidate skip that candidate, not the whole search.
            try
            {
                if (candidate.Cached.ControlType != ControlType.Group
                    && candidate.Cached.ControlType != ControlType.Window
                    && candidate.Cached.ControlType != ControlType.Pane)
                {
                    continue;
                }

                if (!ContainsDtcClearPromptText(candidate)) continue;
                if (FindVisibleButtonByExactName(candidate, "Yes") is not null
                    || FindVisibleButtonByExactName(candidate, "OK") is not null
                    || FindVisibleButtonByExactName(candidate, "Next") is not null
                    || FindVisibleButtonByExactName(candidate, "Continue") is not null)
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true early when the root name, or the cached name of any descendant of any type,
    /// carries a signal. Otherwise the visible Text names are joined with spaces and checked as one
    /// string, which catches reviewed prompt wording split across several text elements.
    /// Property-read failures are skipped element by element.
    /// </summary>
    private static bool ContainsDtcClearPromptText(AutomationElement root)
    {
        var segments = new List<string>();
        try
        {
            var currentName = root.Current.Name;
            segments.Add(currentName);
            if (ContainsDtcClearPromptSignal(currentName)) return true;
        }
        catch
        {
        }

        foreach (var candidate in FindDescendantsWithCachedNames(root))
        {
            try
            {
                if (candidate.Cached.ControlType == ControlType.Text && !candidate.Cached.IsOffscreen)
                {
                    segments.Add(candidate.Cached.Name);
                }
                if (ContainsDtcClearPromptSignal(candidate.Cached.Name)) return true;
            }
            catch
            {
            }
        }

        return GtsDtcClearPromptText.IsReviewedPrompt(string.Join(" ", segments));
    }

    /// <summary>
    /// A substring match on any listed phrase counts, as does text that GtsDtcClearPromptText
    /// recognises as a reviewed prompt.
    /// </summary>
    internal static bool ContainsDtcClearPromptSignal(string text)
    {
        return ContainsAny(
            text,
            "Clear DTC",
            "Clear All DTC",
            "DTC clear",
            "DTCs will be cleared",
            "clear the DTC",
            "clearing DTC")
            || GtsDtcClearPromptText.IsReviewedPrompt(text);
    }

    /// <summary>
    /// Every condition must hold: the expected kind, a DtcClear parent, a vehicle-write flag, the
    /// expected screen contract, exactly one action equal to the expected one, and a contract that
    /// allows that action.
    /// </summary>
    private static bool IsAuthorizedDtcExecutableStep(
        CustomWorkflowExecutableStep executableStep,
        CustomWorkflowExecutableStepKind expectedKind,
        GtsWorkflowScreen expectedScreen,
        GtsScreenAction expectedAction)
    {
        var contract = GtsScreenContracts.For(expectedScreen);
        return executableStep.Kind == expectedKind
            && executableStep.ParentStepKind == WorkflowStepKind.DtcClear
            && executableStep.IsVehicleWriteOperation
            && executableStep.Contracts.Contains(expectedScreen)
            && executableStep.Actions.Count == 1
            && executableStep.Actions.Contains(expectedAction)
            && contract.Allows(expectedAction);
    }

    /// <summary>
    /// True only when the planKind entry names HealthCheckDtcClear, compared without regard to
    /// case.
    /// </summary>
    private static bool IsHealthCheckDtcClearExecutionContext(GtsScreenExecutionContext context)
    {
        return context.Data.TryGetValue("planKind", out var plan)
            && string.Equals(plan, CustomWorkflowExecutionPlanKind.HealthCheckDtcClear.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unparsable option counts as false. bool.TryParse accepts "true" in any case,
    /// with surrounding whitespace allowed.
    /// </summary>
    private static bool StepOptionIsTrue(CustomWorkflowExecutableStep executableStep, string optionName)
    {
        return executableStep.Options.TryGetValue(optionName, out var value)
            && bool.TryParse(value, out var option)
            && option;
    }

    /// <summary>
    /// Returns an empty list when the session is unavailable or the operation lease cannot be
    /// taken. The lease is held for the whole enumeration and disposed on return. Each top-level
    /// window is recorded at depth 0 and does not count toward the cap. Its descendants are all
    /// recorded at depth 1, up to maxElementsPerWindow successful adds. With the default of 300 and
    /// two windows, up to 602 entries can be returned.
    /// </summary>
    public IReadOnlyList<AutomationUiElementSnapshot> CaptureUiSnapshot(int maxElementsPerWindow = 300)
    {
        if (IsSensitiveUiaActionSessionUnavailable()) return [];
        if (!TryAcquireGtsAutomationOperationLease(out var lease, true) || lease is null)
        {
            return [];
        }
        using var _ = lease;
        CaptureUiSnapshotEnumerationStartedForTesting?.Invoke();

        var snapshots = new List<AutomationUiElementSnapshot>();
        var index = 0;

        foreach (var window in FindCandidateTopLevelWindows())
        {
            TryAddSnapshot(window, depth: 0, snapshots, ref index);

            var elementCount = 0;
            foreach (var element in FindDescendants(window))
            {
                if (elementCount >= maxElementsPerWindow)
                {
                    break;
                }

                if (TryAddSnapshot(element, depth: 1, snapshots, ref index))
                {
                    elementCount++;
                }
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Test hook that runs after the lease is acquired and before windows are enumerated.
    /// </summary>
    internal static Action? CaptureUiSnapshotEnumerationStartedForTesting { get; set; }

    /// <summary>
    /// The name, automation id and class name pass through RedactText. Bounds are formatted with
    /// the invariant culture as "left,top,width,height", or as an empty string for an empty
    /// rectangle. Any read failure skips the element. index++ is evaluated before the later
    /// property reads, so a failure there leaves a gap in the numbering.
    /// </summary>
    private static bool TryAddSnapshot(AutomationElement element, int depth, List<AutomationUiElementSnapshot> snapshots, ref int index)
    {
        try
        {
            var bounds = element.Current.BoundingRectangle;
            snapshots.Add(new AutomationUiElementSnapshot(
                index++,
                depth,
                AutomationEvidenceRecorder.RedactText(element.Current.Name),
                AutomationEvidenceRecorder.RedactText(element.Current.AutomationId),
                element.Current.ControlType.ProgrammaticName,
                AutomationEvidenceRecorder.RedactText(element.Current.ClassName),
                element.Current.IsEnabled,
                element.Current.IsOffscreen,
                bounds.IsEmpty ? string.Empty : FormattableString.Invariant($"{bounds.Left:0},{bounds.Top:0},{bounds.Width:0},{bounds.Height:0}"),
                element.Current.ProcessId));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps five step kinds to new screen executor instances. These are not wrapped by
    /// GuardScreenExecutor here, unlike the list below.
    /// </summary>
    public IReadOnlyList<IGtsWorkflowStepExecutor> CreateContractOwnedWorkflowStepExecutors()
    {
        return
        [
            new GtsScreenWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.StartHealthCheck,
                new MainMenuHealthCheckScreenExecutor()),
            new GtsScreenWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt,
                new HealthCheckCompletionPromptScreenExecutor()),
            new GtsScreenWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.PrintHealthCheckReport,
                new HealthCheckResultPrintSaveScreenExecutor()),
            new GtsScreenWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.ClickClearAllDtcs,
                new ClearAllDtcsScreenExecutor()),
            new GtsScreenWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts,
                new DtcClearPromptScreenExecutor()),
        ];
    }

    /// <summary>
    /// Builds seven new executors on each call, each wrapped in SensitiveUiaGuardedScreenExecutor.
    /// </summary>
    public IReadOnlyList<IGtsScreenExecutor> CreateContractOwnedScreenExecutors()
    {
        return
        [
            GuardScreenExecutor(new BatteryVoltageLowWizardScreenExecutor()),
            GuardScreenExecutor(new VehicleVinWizardScreenExecutor()),
            GuardScreenExecutor(new VehicleConnectionScreenExecutor()),
            GuardScreenExecutor(new ConnectToVehicleScreenExecutor()),
            GuardScreenExecutor(new MainMenuHealthCheckScreenExecutor()),
            GuardScreenExecutor(new HealthCheckCompletionPromptScreenExecutor()),
            GuardScreenExecutor(new HealthCheckResultPrintSaveScreenExecutor()),
        ];
    }

    private static IGtsScreenExecutor GuardScreenExecutor(IGtsScreenExecutor executor)
    {
        return new SensitiveUiaGuardedScreenExecutor(executor);
    }

    /// <summary>
    /// Exposes the same wrapping to tests.
    /// </summary>
    internal static IGtsScreenExecutor GuardScreenExecutorForTesting(IGtsScreenExecutor executor)
    {
        return GuardScreenExecutor(executor);
    }

    /// <summary>
    /// A failure outcome coded "uia-session-quarantined" that carries the current quarantine
    /// message and data.
    /// </summary>
    private static GtsScreenExecutionOutcome CreateSensitiveUiaActionQuarantineScreenOutcome(GtsScreenContract contract)
    {
        return GtsScreenExecutionOutcome.Failure(
            contract,
            GetSensitiveUiaActionQuarantineMessage(),
            "uia-session-quarantined",
            SensitiveUiaQuarantineData());
    }

    /// <summary>
    /// A new dictionary on every call, with the quarantine message re-read at that moment.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SensitiveUiaQuarantineData()
    {
        return new Dictionary<string, string>
        {
            ["uiaSessionQuarantined"] = bool.TrueString,
            ["quarantineReason"] = GetSensitiveUiaActionQuarantineMessage(),
        };
    }
}
