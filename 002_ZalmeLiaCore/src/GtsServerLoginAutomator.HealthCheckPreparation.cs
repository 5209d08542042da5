/*
 * Drives the pre-scan Health Check data-selection dialog through UI Automation, and binds later
 * module snapshot work to a recorded browser identity. When a resume finds the dialog visible, it
 * resolves a completion choice from the current step execution and waits for the scan result
 * without starting a print. ConfigureHealthCheckPreparationStep walks the Health Check windows and
 * finds the dialog by climbing from its all-data radio. It picks a radio id from the configured
 * choice, then passes select, observe and OK delegates to SelectAndConfirmHealthCheckPreparation,
 * which dispatches OK only after that exact radio is seen as selected. Both module capture entry
 * points run through the automation run coordinator with a desktop lease and a binding file name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// True only when the step has the expected kind, lists the expected screen among its
    /// contracts, and every action is allowed by that one screen's contract. A step whose actions
    /// are split across several contracts fails here, even where
    /// StepActionsAreAllowedByDeclaredContracts would accept it.
    /// </summary>
    private static bool CanHandleExecutableStep(CustomWorkflowExecutableStep? executableStep, CustomWorkflowExecutableStepKind expectedKind, GtsWorkflowScreen expectedScreen)
    {
        if (executableStep is null || executableStep.Kind != expectedKind) return false;
        if (!executableStep.Contracts.Contains(expectedScreen)) return false;
        var expectedContract = GtsScreenContracts.For(expectedScreen);
        return executableStep.Actions.All(expectedContract.Allows);
    }

    /// <summary>
    /// A null entry gives false; otherwise the handler must match and the entry's own contract must
    /// allow its primary action.
    /// </summary>
    private static bool CanHandleResumeEntry(GtsResumeDispatchEntry? entry, GtsResumeDispatchHandler expectedHandler)
        => entry is not null && entry.Handler == expectedHandler && entry.Contract.Allows(entry.PrimaryAction);

    /// <summary>
    /// Looser than CanHandleExecutableStep: each action needs only one declared contract that
    /// allows it. A step with no actions passes, because All over an empty sequence is true. A step
    /// with actions but no contracts fails, because Any over an empty sequence is false.
    /// </summary>
    private static bool StepActionsAreAllowedByDeclaredContracts(CustomWorkflowExecutableStep executableStep)
    {
        var contracts = executableStep.Contracts.Select(GtsScreenContracts.For).ToArray();
        return executableStep.Actions.All(action => contracts.Any(contract => contract.Allows(action)));
    }

    /// <summary>
    /// Reads the "additionalInformationChoice" option without regard to case. A null step, a
    /// missing option or text that does not parse all fall back to Retrieve.
    /// </summary>
    private static HealthCheckAdditionalInformationChoice ResolveHealthCheckCompletionChoice(CustomWorkflowExecutableStep? executableStep)
        => executableStep is not null
           && executableStep.Options.TryGetValue("additionalInformationChoice", out var rawChoice)
           && Enum.TryParse<HealthCheckAdditionalInformationChoice>(rawChoice, ignoreCase: true, out var choice)
            ? choice
            : HealthCheckAdditionalInformationChoice.Retrieve;

    /// <summary>
    /// The boolean argument is always false here. Only a Failed status carries the
    /// "screen-action-failed" code, so Skipped and LegacyDelegated outcomes carry a null code.
    /// </summary>
    private static GtsScreenExecutionOutcome ToScreenOutcome(GtsScreenContract contract, GtsWorkflowStepExecutionOutcome outcome, GtsWorkflowScreen? nextExpectedScreen = null)
        => new(contract.Screen, contract, ToScreenStatus(outcome.Status), outcome.Message, nextExpectedScreen, false,
            outcome.Status == GtsWorkflowStepExecutionStatus.Failed ? "screen-action-failed" : null, outcome.Data);

    /// <summary>
    /// Succeeded, Skipped and LegacyDelegated map by name; every other status, Failed included,
    /// becomes Failed.
    /// </summary>
    private static GtsScreenExecutionStatus ToScreenStatus(GtsWorkflowStepExecutionStatus status) => status switch
    {
        GtsWorkflowStepExecutionStatus.Succeeded => GtsScreenExecutionStatus.Succeeded,
        GtsWorkflowStepExecutionStatus.Skipped => GtsScreenExecutionStatus.Skipped,
        GtsWorkflowStepExecutionStatus.LegacyDelegated => GtsScreenExecutionStatus.LegacyDelegated,
        _ => GtsScreenExecutionStatus.Failed,
    };
    /// <summary>
    /// Returns null when the preparation dialog is not visible; in every other case it returns a
    /// result. When the resume context cannot be resolved or yields no choice, it reports the
    /// reason and performs no click. Otherwise it waits until now plus HealthCheckCompletionTimeout
    /// for the final result, with printReport passed as false.
    /// </summary>
    private async Task<GtsServerLoginResult?> TryResumeHealthCheckPreparationAsync(GtsResumeDispatchContext context)
    {
        if (!IsHealthCheckPreparationVisible()) return null;
        // The operating step owns this narrow wait instead of relying on retained
        // durable state. Missing/ambiguous context therefore cannot cause a click.
        if (!TryResolveHealthCheckCompletionResumeContext(WorkflowStepExecution, out var choice, out var reason) || choice is null)
        {
            // The reason is appended directly after the fixed sentence. If the reason is null,
            // string concatenation adds nothing.
            var preservedMessage = "Preserving the pre-scan Health Check prompt for manual review. " + reason;
            return BuildResult(context.Launched, false, false, preservedMessage, context.LaunchTarget,
                LoginAutomationResult.Empty with { Message = preservedMessage });
        }

        // Printing is not started here.
        var (accepted, printClicked) = await WaitForAndAcceptHealthCheckCompletionAndPrintAsync(
            DateTimeOffset.Now.Add(HealthCheckCompletionTimeout), WorkflowStepExecution, choice.Phase,
            context.Progress, context.CancellationToken, choice.AdditionalInformationChoice, printReport: false,
            reportFileName: choice.ReportFileName);
        // Accepted with printClicked gives the printed text. Accepted without printClicked depends
        // on choice.PrintReport: for example, accepted=true, printClicked=false and
        // PrintReport=true give "print/save was not verified". Any non-accepted case gives the
        // review text.
        var message = accepted
            ? printClicked ? "Health Check finished and its report was printed/saved."
            : choice.PrintReport ? "Health Check finished, but print/save was not verified."
            : "Health Check finished; printing is disabled in this workflow."
            : "Health Check did not reach its final result; review the pre-scan selection or scan progress.";
        // Both flags are recorded on the result, so acceptance and printing can be told apart.
        return BuildResult(context.Launched, false, false, message, context.LaunchTarget,
            LoginAutomationResult.Empty with { HealthCheckCompletionAccepted = accepted, HealthCheckPrintClicked = printClicked, Message = message });
    }

    /// <summary>
    /// Applies only when isPreparation is true and a step is given. It parses
    /// "preScanAdditionalInformationChoice" case-sensitively and requires a defined member;
    /// otherwise it falls back to the completion option and then to Retrieve. Example: "Skip" gives
    /// Skip, while "skip" fails to parse here and falls through to
    /// ResolveHealthCheckCompletionChoice.
    /// </summary>
    internal static HealthCheckAdditionalInformationChoice ResolveHealthCheckPromptChoice(CustomWorkflowExecutableStep? step, bool isPreparation)
        => isPreparation && step is not null
           && step.Options.TryGetValue("preScanAdditionalInformationChoice", out var rawChoice)
           && Enum.TryParse<HealthCheckAdditionalInformationChoice>(rawChoice, out var choice)
           && Enum.IsDefined(choice)
            ? choice
            : ResolveHealthCheckCompletionChoice(step);

    /// <summary>
    /// Returns null unless the visible enabled ids meet the contract's required controls. Retrieve
    /// maps to the all-data radio. Skip prefers quick-check, and uses standard when quick-check is
    /// not in the list. Example: the ids hold standard but not quick_check, and the choice is Skip,
    /// so the standard id is returned.
    /// </summary>
    internal static string? HealthCheckPreparationOptionId(HealthCheckAdditionalInformationChoice choice, IReadOnlyCollection<string> visibleEnabledIds)
    {
        if (!GtsHealthCheckPreparationContract.HasRequiredControls(visibleEnabledIds)) return null;
        return choice switch
        {
            HealthCheckAdditionalInformationChoice.Retrieve => "d_health_select_data_radio_all_data",
            HealthCheckAdditionalInformationChoice.Skip => visibleEnabledIds.Contains("d_health_select_data_radio_quick_check")
                ? "d_health_select_data_radio_quick_check"
                : "d_health_select_data_radio_standard",
            _ => null,
        };
    }

    /// <summary>
    /// Keeps one of the five fixed ids only when its element is found, enabled, on screen and of
    /// the expected control type: Button for OK and Cancel, RadioButton for the radios. A radio
    /// exposed as any other control type therefore counts as absent.
    /// </summary>
    private static string? FindPreparationOptionId(AutomationElement dialog, HealthCheckAdditionalInformationChoice choice)
    {
        var visibleEnabledIds = new[]
        {
            "d_health_select_data_radio_all_data",
            "d_health_select_data_radio_quick_check",
            "d_health_select_data_radio_standard",
            "d_health_select_data_btn_ok",
            "d_health_select_data_btn_cancel",
        }.Where(id =>
        {
            var element = FindByAutomationId(dialog, id);
            if (element is null || !element.Current.IsEnabled || element.Current.IsOffscreen) return false;
            var isButton = id is "d_health_select_data_btn_ok" or "d_health_select_data_btn_cancel";
            return element.Current.ControlType == (isButton ? ControlType.Button : ControlType.RadioButton);
        }).ToArray();
        return HealthCheckPreparationOptionId(choice, visibleEnabledIds);
    }

    /// <summary>
    /// True when any Health Check phase window has an on-screen descendant whose name is the
    /// preparation screen code.
    /// </summary>
    private static bool IsHealthCheckPreparationVisible()
        => FindHealthCheckPhaseWindows().Any(ContainsHealthCheckPreparationCode);

    /// <summary>
    /// Any exception thrown during the search is swallowed and read as not found. The loop returns
    /// at the first on-screen match.
    /// </summary>
    private static bool ContainsHealthCheckPreparationCode(AutomationElement root)
    {
        try
        {
            foreach (AutomationElement element in root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "S30700-DL-023")))
            {
                if (!element.Current.IsOffscreen) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Locates the dialog container by starting at the all-data radio and climbing at most 12
    /// control-view parents. The climb returns null on reaching a Document, or a Window with a
    /// native handle, so a match must sit below those. A level is returned when an on-screen
    /// descendant's trimmed name equals the screen code, the joined names satisfy the contract's
    /// text match, and the enabled ids hold the required controls. Any exception yields null.
    /// </summary>
    private static AutomationElement? FindHealthCheckPreparation(AutomationElement window)
    {
        var radio = FindByAutomationId(window, "d_health_select_data_radio_all_data");
        try
        {
            if (radio is null || radio.Current.IsOffscreen) return null;
            var preparation = TreeWalker.ControlViewWalker.GetParent(radio);
            for (var depth = 0; preparation is not null && depth < 12; depth++)
            {
                if (preparation.Current.ControlType == ControlType.Document
                    || (preparation.Current.ControlType == ControlType.Window && preparation.Current.NativeWindowHandle != 0))
                {
                    return null;
                }
                // Inside the Activate scope, FindAll fetches these four properties together, so
                // the Cached reads below avoid a separate UIA call for each property of each
                // element.
                var cache = new CacheRequest();
                cache.Add(AutomationElement.NameProperty);
                cache.Add(AutomationElement.AutomationIdProperty);
                cache.Add(AutomationElement.IsOffscreenProperty);
                cache.Add(AutomationElement.IsEnabledProperty);
                using (cache.Activate())
                {
                    var cached = preparation
                        .FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition)
                        .Cast<AutomationElement>()
                        .Where(element => !element.Cached.IsOffscreen)
                        .ToArray();
                    if (cached.Any(element => element.Cached.Name.Trim() == "S30700-DL-023")
                        && GtsHealthCheckPreparationContract.Matches(string.Join(" ", cached.Select(element => element.Cached.Name)))
                        && GtsHealthCheckPreparationContract.HasRequiredControls(cached.Where(element => element.Cached.IsEnabled).Select(element => element.Cached.AutomationId).ToArray()))
                    {
                        return preparation;
                    }
                }
                preparation = TreeWalker.ControlViewWalker.GetParent(preparation);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reports selected only for an enabled, on-screen RadioButton whose SelectionItemPattern says
    /// IsSelected. A missing element, a missing pattern or any exception gives false.
    /// </summary>
    private static bool IsPreparationOptionSelected(AutomationElement dialog, string optionId)
    {
        try
        {
            var option = FindByAutomationId(dialog, optionId);
            return option is not null
                   && option.Current.ControlType == ControlType.RadioButton
                   && option.Current.IsEnabled
                   && !option.Current.IsOffscreen
                   && option.TryGetCurrentPattern(SelectionItemPattern.Pattern, out object patternObj)
                   && patternObj is SelectionItemPattern selection
                   && selection.Current.IsSelected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Evidence is collected in data from the start, with dataSelection "unresolved" until an
    /// option is chosen. The first window that holds the dialog and resolves an option decides the
    /// outcome, because the loop returns from inside. Cancellation throws; a quarantined session
    /// ends the search.
    /// </summary>
    private static GtsWorkflowStepExecutionOutcome ConfigureHealthCheckPreparationStep(
        HealthCheckAdditionalInformationChoice choice, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var data = new Dictionary<string, string>
        {
            ["screenCode"] = "S30700-DL-023",
            ["additionalInformationChoice"] = choice.ToString(),
            ["dataSelection"] = "unresolved",
            ["promptTiming"] = "before-scan",
            ["promptButton"] = "OK",
            ["driver"] = "uia",
        };
        foreach (var window in FindHealthCheckPhaseWindows())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined()) break;
            var preparation = FindHealthCheckPreparation(window);
            if (preparation is null) continue;
            var optionId = FindPreparationOptionId(preparation, choice);
            // Breaking instead of continuing means that a dialog without the required controls
            // ends the search, and the method reports Failed.
            if (optionId is null) break;
            // Labels the chosen id for messages. Only the quick-check id reaches the last branch.
            var optionName = optionId == "d_health_select_data_radio_all_data" ? "All Data"
                : optionId == "d_health_select_data_radio_standard" ? "Standard" : "Quick Check";
            data["dataSelection"] = optionName;
            data["dataSelectionId"] = optionId;
            // If the radio is not found, the select delegate returns false, and neither
            // observation nor OK runs.
            var radio = FindByAutomationId(preparation, optionId);
            // Select and observe only the exact selection control. Never dispatch a
            // parent Invoke as a fallback, and never perform a coordinate OK.
            // An unverified selection must leave the pre-scan dialog visible for audit.
            var (selectionDispatched, selectionVerified, okResult) = SelectAndConfirmHealthCheckPreparation(
                () => radio is not null && TrySelectWithDeadline(radio),
                () =>
                {
                    // Each poll looks up the dialog again. A dialog that has closed, a different
                    // resolved option or a quarantined session all read as not selected.
                    if (IsSensitiveUiaActionSessionQuarantined()) return false;
                    var current = FindHealthCheckPreparation(window);
                    return current is not null && FindPreparationOptionId(current, choice) == optionId
                           && IsPreparationOptionSelected(current, optionId);
                },
                () =>
                {
                    // Runs only after the radio is observed as selected. The guard handed to
                    // TryInvokeWithDeadline checks the same dialog and selection again just before
                    // OK, under the Conservative safety setting.
                    progress?.Report($"Selected {optionName} for Health Check; confirming OK to start the scan.");
                    cancellationToken.ThrowIfCancellationRequested();
                    var current = FindHealthCheckPreparation(window);
                    var ok = current is null ? null : FindByAutomationId(current, "d_health_select_data_btn_ok");
                    // No unverifiable Invoke fallback and never the blind coordinate click:
                    // a failed native InvokePattern dispatch must leave the dialog visible
                    // for audit instead of trying ambiguous actions automatically.
                    return ok is null ? UiaActionDispatchResult.NotDispatched
                        : TryInvokeWithDeadline(ok, () =>
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var currentDialog = FindHealthCheckPreparation(window);
                            return currentDialog is not null && FindPreparationOptionId(currentDialog, choice) == optionId
                                   && IsPreparationOptionSelected(currentDialog, optionId);
                        }, GtsSensitiveActionSafety.Conservative);
                }, cancellationToken);
            // Boolean ToString writes "True" or "False", and the OK result is stored under its
            // enum name.
            data["selectionDispatched"] = selectionDispatched.ToString();
            data["selectionVerified"] = selectionVerified.ToString();
            data["okDispatch"] = okResult.ToString();
            // Only Dispatched counts as accepted, and only then is the scan-start intent id
            // recorded.
            var accepted = okResult == UiaActionDispatchResult.Dispatched;
            data["accepted"] = accepted.ToString();
            if (accepted) data["intentId"] = DestinationDtcHealthCheckSystemAuthority.GtsHealthCheckScanStartPromptIntentId;
            // The failure message names the first stage that failed: selection not dispatched,
            // then selection not verified, then OK not confirmed. Example: a dispatched but
            // unverified selection gives "did not become verifiably selected".
            return new(accepted ? GtsWorkflowStepExecutionStatus.Succeeded : GtsWorkflowStepExecutionStatus.Failed,
                accepted ? $"Selected {optionName} and accepted the pre-scan Health Check prompt with OK."
                : !selectionDispatched ? "The pre-scan data selection was not confirmed as dispatched; preserved the dialog."
                : !selectionVerified ? "The pre-scan data selection did not become verifiably selected; preserved the dialog without clicking OK."
                : "The pre-scan OK dispatch was not confirmed; stopped without retrying.", data);
        }
        // Reached when no window holds the dialog, a quarantine ended the loop, or no option id
        // resolved.
        data["accepted"] = false.ToString();
        return new(GtsWorkflowStepExecutionStatus.Failed,
            "Could not verify the exact Health Check data selection; preserved the dialog without clicking OK.", data);
    }

    /// <summary>
    /// Conjunctively verifies the exact selected data-selection radio immediately before
    /// its sole Sensitive OK.
    /// </summary>
    internal static (bool SelectionDispatched, bool SelectionVerified, UiaActionDispatchResult OkResult)
        SelectAndConfirmHealthCheckPreparation(Func<bool> select, Func<bool> observeSelected,
            Func<UiaActionDispatchResult> confirmOk, CancellationToken cancellationToken, TimeSpan? selectionTimeout = null)
    {
        // A failed select returns (false, false, NotDispatched). Otherwise observeSelected is
        // polled, waiting at most 100 ms between polls, until the timeout (3 s by default).
        // confirmOk is called once, on the first true observation. Example: with a 3 s timeout and
        // 2.95 s elapsed, the remaining 50 ms is waited out. If the next poll is still false, the
        // result is (true, false, NotDispatched).
        cancellationToken.ThrowIfCancellationRequested();
        if (!select()) return (false, false, UiaActionDispatchResult.NotDispatched);
        // The native radio can need a render/event dispatch; there is no second blind click,
        // but no click before this exact control is proven selected.
        var stopwatch = Stopwatch.StartNew();
        var accumulatedSelectionTimeout = selectionTimeout ?? TimeSpan.FromSeconds(3);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var selected = observeSelected();
            // A cancellation raised during observation throws here, before any OK can be
            // dispatched.
            cancellationToken.ThrowIfCancellationRequested();
            if (selected) return (true, true, confirmOk());
            var remaining = accumulatedSelectionTimeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero) return (true, false, UiaActionDispatchResult.NotDispatched);
            // The wait keeps a hard upper bound: no further sleep or click.
            cancellationToken.WaitHandle.WaitOne(remaining < TimeSpan.FromMilliseconds(100) ? remaining : TimeSpan.FromMilliseconds(100));
        }
    }

    /// <summary>
    /// Runs the executor's ExecuteAsync on the bound request, under the
    /// "module-handoff-binding.json" binding file.
    /// </summary>
    public Task<GtsModuleSnapshotBatchResult> CaptureWorkflowModulesAsync(
        GtsModuleSnapshotHandoffRequest request,
        DesktopAutomationLease desktopLease,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return RunWorkflowModuleOperationAsync(request, desktopLease, "module-handoff-binding.json",
            (executor, boundRequest) => executor.ExecuteAsync(boundRequest, progress, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Uses the "module-pre-clear-binding.json" binding file and returns the historical inventory.
    /// Progress is reported only after the capture completes.
    /// </summary>
    public Task<GtsModuleSnapshotHistoricalInventory> CaptureWorkflowModuleInventoryAsync(
        GtsModuleSnapshotHandoffRequest request,
        DesktopAutomationLease desktopLease,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return RunWorkflowModuleOperationAsync(request, desktopLease, "module-pre-clear-binding.json", async (executor, boundRequest) =>
        {
            GtsModuleSnapshotHistoricalInventory inventory = await executor
                .CaptureHistoricalInventoryAsync(boundRequest, cancellationToken);
            progress?.Report("Retained internal pre-clear controller inventory for the requested no-refresh Module Snapshot; no report or extra Health Check was requested.");
            return inventory;
        }, cancellationToken);
    }

    /// <summary>
    /// Both public captures pass through here. The null and expiry checks on the lease run inside
    /// the coordinator delegate, so those errors surface through the returned task, at the time the
    /// coordinator runs the delegate.
    /// </summary>
    private Task<T> RunWorkflowModuleOperationAsync<T>(
        GtsModuleSnapshotHandoffRequest request,
        DesktopAutomationLease desktopLease,
        string bindingFileName,
        Func<GtsModuleSnapshotHandoffExecutor, GtsModuleSnapshotHandoffRequest, Task<T>> execute,
        CancellationToken cancellationToken)
    {
        return _automationRunCoordinator.RunAsync(async () =>
        {
            ArgumentNullException.ThrowIfNull(desktopLease);
            if (desktopLease.IsExpired) throw new InvalidOperationException("The Desktop automation lease has expired before module handoff.");

            // The bound handoff observes the completed Health Check window, checks it against the
            // recorded browser identity, writes the binding record and runs the executor on it.
            return await new BoundModuleSnapshotHandoff<T>
            {
                desktopLease = desktopLease,
                automator = this,
                request = request,
                cancellationToken = cancellationToken,
                bindingFileName = bindingFileName,
                execute = execute,
            }.RunBoundModuleSnapshotHandoffAsync();
        }, cancellationToken);
    }

    /// <summary>
    /// Requires these evidence values: exactly one observed window, a complete inventory, the
    /// ConfiguredGts origin, screenAmbiguous equal to bool.FalseString, a positive process id,
    /// start ticks within (0, DateTime.MaxValue.Ticks] and a nonzero handle. Any failure throws.
    /// The comparisons are exact, so lowercase "true" fails, and a windowCount of "2" also throws.
    /// </summary>
    internal static GtsModuleSnapshotPilotWindowBinding GetModuleSnapshotHandoffBinding(
        IReadOnlyDictionary<string, string> evidence,
        Func<int, string>? processName = null)
    {
        if (evidence.GetValueOrDefault("resumeObservation.windowCount") != "1"
            || evidence.GetValueOrDefault("resumeObservation.inventoryComplete") != bool.TrueString
            || evidence.GetValueOrDefault("resumeObservation.window.0.origin") != GtsResumeAuthorizedOrigin.ConfiguredGts.ToString()
            || evidence.GetValueOrDefault("resumeObservation.window.0.screenAmbiguous") != bool.FalseString
            || !int.TryParse(evidence.GetValueOrDefault("resumeObservation.window.0.processId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int processId) || processId <= 0
            || !long.TryParse(evidence.GetValueOrDefault("resumeObservation.window.0.processStartedAtUtcTicks"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long startedTicks) || startedTicks <= 0 || startedTicks > DateTime.MaxValue.Ticks
            || !long.TryParse(evidence.GetValueOrDefault("resumeObservation.window.0.nativeWindowHandle"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long handle) || handle == 0)
        {
            throw new InvalidOperationException("The Health Check has no unambiguous recorded browser identity for module handoff.");
        }

        // With no processName delegate, the live process is looked up by id, and its UTC start
        // time must equal the recorded ticks exactly; otherwise the method throws.
        // Process.GetProcessById itself throws when no process has that id.
        if (processName is null)
        {
            using Process process = Process.GetProcessById(processId);
            // Process.StartTime is local time, so it is converted before the comparison with the
            // recorded UTC ticks.
            var startedUtc = process.StartTime.ToUniversalTime();
            if (startedUtc.Ticks != startedTicks) throw new InvalidOperationException("The Health Check browser process was replaced before module capture.");
            return new GtsModuleSnapshotPilotWindowBinding
            {
                ProcessId = processId,
                ProcessStartedAtUtc = new DateTime(startedTicks, DateTimeKind.Utc),
                NativeWindowHandle = handle,
                ProcessName = process.ProcessName,
            };
        }

        // Inject only the local process identity edge for deterministic tests.
        return new GtsModuleSnapshotPilotWindowBinding
        {
            ProcessId = processId,
            ProcessStartedAtUtc = new DateTime(startedTicks, DateTimeKind.Utc),
            NativeWindowHandle = handle,
            ProcessName = processName(processId),
        };
    }

    /// <summary>
    /// Requires exactly one browser tab, and an origin that resolves to ConfiguredGts.
    /// </summary>
    internal static bool IsModuleSnapshotHandoffWindow(AutomationElement? window, string? launchTarget)
        => HasExactlyOneBrowserTab(window) && TryGetResumeAuthorizedOrigin(window, launchTarget, out var origin)
           && origin == GtsResumeAuthorizedOrigin.ConfiguredGts;

    /// <summary>
    /// Allows automatic dispatch only for local mock launch targets.
    /// </summary>
    internal static bool IsAutomaticObservedReloadPromptDispatchAllowed(string? launchTarget)
        => IsLocalMockLaunchTarget(launchTarget);

    /// <summary>
    /// Besides mock targets, allows an exact real-local configured target, but only for a
    /// ReloadSite prompt drawn in nested browser chrome that has no native prompt window (handle
    /// 0). A blank target is rejected before the exact-target check.
    /// </summary>
    internal static bool IsAutomaticObservedReloadPromptDispatchAllowed(string? launchTarget, GtsObservationReloadPrompt prompt)
        => IsAutomaticObservedReloadPromptDispatchAllowed(launchTarget)
           || (!string.IsNullOrWhiteSpace(launchTarget) && IsExactRealLocalGtsConfiguredLaunchTarget(launchTarget)
               && prompt.Kind == GtsObservedReloadPromptKind.ReloadSite
               && prompt.Topology == GtsObservedReloadPromptTopology.NestedBrowserChrome
               && prompt.PromptNativeWindowHandle == 0);

    /// <summary>
    /// Exposes the retry budget so tests can read it.
    /// </summary>
    internal GtsObservedLoaderRetryBudget GetObservedLoaderRetryBudgetForTesting() => ObservedLoaderRetryBudget;
}
