/*
 * Runs one diagnostic automation session from start to finish. It first checks a series of guards:
 * a run already active, an automator that is quarantined or still draining a read, licensing or
 * sign-in, and the version policy. It then builds the workflow execution plan, creates the run's
 * evidence directory and step executors, and drives login or resume, the vehicle-connection
 * wizard, structured Health Check capture, an optional DTC clear with post-clear refresh, and an
 * optional module snapshot. Each phase's result is merged into one combined result, which a
 * disposition policy classifies. Shared window fields such as _gtsLoginRunning,
 * _gtsLoginCancellation, _activeGtsRunId and _activeGtsRunDirectory are set before the main try
 * and cleared in its finally, so that finally must remain the single exit for a started run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.App.VehicleExploration;
using QRCoder;
using Velopack;
using Velopack.Sources;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// resumeOnly continues whatever state the diagnostic app is in, with no workflow plan.
    /// pauseAfterHealthCheckForDtcClear selects the DTC Clear template. configuredWorkflowOverride
    /// replaces both templates. runVinCandidate is an optional VIN that is normalized and checked
    /// against captured VINs. Before run state is set, the method returns early on a guard failure.
    /// After that point it reports outcomes through logs, evidence and the database instead of
    /// exceptions. The exception is a failure to create the run directory, which is rethrown.
    /// </summary>
    private async Task RunGtsLoginAutomationAsync(
        bool resumeOnly,
        bool pauseAfterHealthCheckForDtcClear = false,
        CustomWorkflow? configuredWorkflowOverride = null,
        string? runVinCandidate = null)
    {
        // _gtsLoginRunning is set to true just before the run starts and reset only in the finally
        // block. A second call while it is true logs the duplicate and returns without touching
        // any run state.
        if (_gtsLoginRunning)
        {
            AppendWorkflowLine("DIAG", "Diagnostic automation is already running. Ignoring duplicate click.");
            await AppendGtsLoginLogAsync(new { Event = "duplicate-click-ignored", Timestamp = DateTimeOffset.Now });
            return;
        }
        // A quarantined automator refuses every new run. This matches the finally block, which
        // keeps the desktop lease until the process exits when the session is quarantined. That is
        // why the message asks for an app restart rather than a retry.
        if (_gtsServerLoginAutomator.IsUiaAutomationSessionQuarantined)
        {
            AppendWorkflowLine("ERROR", "Automation is locked for safety: an earlier action on the GTS browser had an unknown outcome. Close and reopen AutOEMate (leave the GTS browser window as it is), then run again.");
            await AppendGtsLoginLogAsync(new { Event = "quarantined-run-refused", Timestamp = DateTimeOffset.Now });
            MessageBox.Show(
                this,
                "Automation is locked for safety because an earlier action on the GTS browser had an unknown outcome.\n\nClose and reopen AutOEMate, leaving the GTS browser window exactly as it is, then run the workflow again.",
                "Restart AutOEMate to continue",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        // While a cancelled read is still draining, the finally block of the previous run has
        // handed the lease to RetainUntilDrained. Starting now would overlap that pending read, so
        // the request is logged and dropped rather than queued.
        if (_gtsServerLoginAutomator.IsUiaAutomationReadDraining)
        {
            AppendWorkflowLine("DIAG", "The cancelled read is still finishing. Automation becomes available automatically when that read ends; the cancelled workflow will not restart itself.");
            await AppendGtsLoginLogAsync(new { Event = "read-draining-run-refused", Timestamp = DateTimeOffset.Now });
            return;
        }
        // Only a fresh run with DTC Clear or a custom workflow needs a licence. Resume and the
        // plain Health Check need only sign-in. For example, resumeOnly=true checks sign-in under
        // the label "Continue Automation". A non-resume run with an override named "Brakes" checks
        // the licence under "Brakes".
        if (!resumeOnly && (pauseAfterHealthCheckForDtcClear || configuredWorkflowOverride is not null))
        {
            if (!await EnsureLicensedForAutomationAsync(pauseAfterHealthCheckForDtcClear
                    ? "DTC Clear"
                    : configuredWorkflowOverride?.Name ?? "Custom workflow"))
            {
                return;
            }
        }
        else if (!await EnsureSignedInForFreeAutomationAsync(resumeOnly ? "Continue Automation" : "Health Check"))
        {
            return;
        }

        // Both stay null for a resume run. Much of what follows falls back to defaults on null:
        // the default Health Check config, an empty executable step list, and no step execution
        // scope.
        CustomWorkflow? workflow = null;
        CustomWorkflowExecutionPlan? executionPlan = null;
        if (!resumeOnly)
        {
            // The override takes priority. Otherwise the pause flag picks the DTC Clear template
            // over the Health Check-only template.
            workflow = configuredWorkflowOverride
                ?? (pauseAfterHealthCheckForDtcClear
                    ? CustomWorkflowTemplates.HealthCheckDtcClear()
                    : CustomWorkflowTemplates.HealthCheckOnly());
            // Plan creation failures return before any shared state or run directory exists, so no
            // cleanup is needed on this path.
            if (!CustomWorkflowExecutionPlan.TryCreateForApp(workflow, out executionPlan, out var planError))
            {
                AppendWorkflowLine("CUSTOM", $"Workflow '{workflow.Name}' cannot run against the production diagnostic target yet: {planError}");
                return;
            }
            // The plan is a record, and this builds a modified copy. The basic pre-scan default is
            // true only for the built-in Health Check-only template, meaning no override and no
            // DTC pause.
            executionPlan = executionPlan with
            {
                UseBasicHealthCheckPreScanDefault = configuredWorkflowOverride is null && !pauseAfterHealthCheckForDtcClear
            };
        }

        // The version is detected on every run and stored in a shared field so the home
        // environment display can show it before the policy check.
        _detectedGtsVersion = _gtsServerLoginAutomator.DetectVersion();
        UpdateHomeEnvironmentDisplay();
        // Simulation mode skips the version policy entirely. Outside simulation, a version profile
        // the policy rejects stops the run here, before any run state is set, with the reason
        // shown in both the workflow log and the status text.
        if (!SimulationModeCheckBox.IsChecked.GetValueOrDefault()
            && !GtsVersionPolicy.CanExecute(_detectedGtsVersion.Profile))
        {
            var blockedMessage = $"GTS+ {_detectedGtsVersion.Release ?? "version unknown"}: {GtsVersionPolicy.Describe(_detectedGtsVersion.Profile)}. "
                + "The existing automation supports 2026.03.001.02 and earlier. Use GTS manually until this release's workflow is ready.";
            AppendWorkflowLine("GTS", blockedMessage);
            SmartScanStatusText.Text = blockedMessage;
            await AppendGtsLoginLogAsync(new
            {
                Event = "gts-version-workflow-blocked",
                Version = _detectedGtsVersion,
                Timestamp = DateTimeOffset.Now
            });
            return;
        }

        // From here on, state that the finally block clears is being set. These fields record the
        // version and interface this run started with. The VIN candidate is normalized once, so
        // the directory name and later VIN comparisons use the same form.
        CheckAutomationRequestCanStart();
        _activeRunGtsVersion = _detectedGtsVersion;
        _activeRunInterface = _selectedInterface.Display;
        runVinCandidate = RunVehicleVinPolicy.Normalize(runVinCandidate);
        // The running flag, presentation, cancellation source and run id are set in this order
        // before the run directory is created. The catch below must undo exactly these if
        // directory creation throws.
        _gtsLoginRunning = true;
        _automationPresentation.Begin();
        _gtsLoginCancellation = new CancellationTokenSource();
        _activeGtsRunId = Guid.NewGuid();
        PublishAutomationAccessibilityState();

        // includesDtcClear is false whenever executionPlan is null. So the null-forgiving
        // executionPlan! on the postClearRefreshRequested line is reached only when a plan exists,
        // because && stops evaluation when the flag is false.
        var includesDtcClear = executionPlan?.IncludesDtcClear ?? false;
        var workflowName = workflow?.Name ?? "Health Check";
        // Labels come from the mode. For example, resumeOnly=false with DTC Clear gives
        // "gts-health-check-dtc-clear". resumeOnly=false without it gives "gts-launch-login".
        // resumeOnly=true always gives "gts-resume".
        var runLabel = resumeOnly
            ? "gts-resume"
            : includesDtcClear ? "gts-health-check-dtc-clear" : "gts-launch-login";
        var runSummary = resumeOnly
            ? "Health Check (resumed automation)"
            : "Diagnostic workflow: " + workflowName;
        var initialHealthCheck = executionPlan?.InitialHealthCheck.HealthCheck ?? HealthCheckStepConfig.CreateDefault();
        var dtcClearConfig = executionPlan?.DtcClear?.DtcClear ?? DtcClearStepConfig.CreateDefault();
        var postClearRefreshRequested = includesDtcClear && executionPlan!.PostClearRefreshRequested;
        // Without a planned post-clear Health Check, the fallback config turns off printing,
        // saving and structured capture. Reads of postClearHealthCheck later in the run then see
        // no outputs requested.
        var postClearHealthCheck = executionPlan?.PostClearHealthCheck?.HealthCheck
            ?? new HealthCheckStepConfig
            {
                PrintReport = false,
                SaveReport = false,
                CaptureStructuredData = false
            };
        var simulationMode = SimulationModeCheckBox.IsChecked.GetValueOrDefault();
        // Live data is attached only when all three hold: not simulating, the user opted in, and a
        // signed licence id can be read. In every other case the id is null when the finished run
        // is queued for live data.
        var liveDataLicenseId = !simulationMode
            && _appSettings.ContributeLiveData
            && TryGetSignedLicenseId(_storedLicense, out var signedLicenseId, out _)
                ? signedLicenseId
                : null;
        IReadOnlyList<CustomWorkflowExecutableStep> executableSteps = executionPlan?.ExecutableSteps
            ?? Array.Empty<CustomWorkflowExecutableStep>();
        // The run directory is created before the main try/finally. On failure this catch rolls
        // back every field set above, re-enables the buttons, ends the presentation as Failed and
        // rethrows. Without it, _gtsLoginRunning would stay true and block every later run.
        try
        {
            _activeGtsRunDirectory = _reportFileManager.CreateAutomationRunDirectory(
                _activeGtsRunId.Value,
                runLabel,
                runVinCandidate);
        }
        catch
        {
            _gtsLoginCancellation.Dispose();
            _gtsLoginCancellation = null;
            _gtsLoginRunning = false;
            _activeGtsRunId = null;
            UpdateAutomationRequestButtons();
            PublishAutomationAccessibilityState();
            UpdateExecuteState();
            EndAutomationPresentation(WorkflowRunStatus.Failed);
            throw;
        }
        var contractExecutors = _gtsServerLoginAutomator.CreateContractOwnedWorkflowStepExecutors();
        DesktopAutomationLease? moduleDesktopLease = null;
        GtsServerLoginResult? moduleInitialResult = null;
        GtsServerLoginResult? moduleDtcClearResult = null;
        GtsModuleSnapshotHistoricalInventory? moduleHistoricalInventory = null;
        GtsWorkflowStepExecutionContext? stepExecutionContext = null;
        GtsWorkflowStepExecutionScope? stepExecutionScope = null;
        // The lambda captures the variables moduleDesktopLease, moduleInitialResult,
        // moduleDtcClearResult, moduleHistoricalInventory and stepExecutionScope, not their
        // current values. It therefore sees the assignments made later in the run, when the module
        // snapshot step is executed. Moving that execution before those assignments would pass
        // nulls.
        var appExecutors = new IGtsWorkflowStepExecutor[]
        {
            new StructuredHealthCheckCaptureStepExecutor(this),
            new DelegateGtsWorkflowStepExecutor(
                CustomWorkflowExecutableStepKind.CaptureModuleSnapshot,
                (step, context, stepProgress, cancellationToken) => ExecuteModuleSnapshotWorkflowStepAsync(
                    step,
                    context,
                    executionPlan,
                    stepExecutionScope,
                    moduleDesktopLease,
                    moduleInitialResult,
                    moduleDtcClearResult,
                    moduleHistoricalInventory,
                    stepProgress,
                    cancellationToken))
        };
        // Contract-owned executors from the automator are combined with the app-side executors:
        // structured Health Check capture and module snapshot. The runner picks an executor by
        // step kind.
        var stepRunner = new GtsWorkflowStepRunner(contractExecutors.Concat(appExecutors));
        IReadOnlyList<GtsWorkflowStepExecutionRecord> compiledSteps = Array.Empty<GtsWorkflowStepExecutionRecord>();
        // A scope and compiled records exist only for planned runs. For a resume run,
        // compiledSteps stays empty and the automator's WorkflowStepExecution is set to null.
        if (executionPlan is not null)
        {
            stepExecutionContext = new GtsWorkflowStepExecutionContext(
                _activeGtsRunId.Value,
                workflowName,
                executionPlan.Kind,
                simulationMode,
                _activeGtsRunDirectory)
            {
                PdfDestinationDirectory = _appSettings.PdfDestinationDirectory
            };
            stepExecutionScope = new GtsWorkflowStepExecutionScope(
                stepRunner,
                stepExecutionContext,
                executableSteps,
                RecordWorkflowStepResultAsync);
            compiledSteps = stepRunner.CreateExecutionPlan(executableSteps, stepExecutionContext);
        }
        // The automator sees the scope for this run only. The finally block resets it to null,
        // along with the evidence recorder created next.
        _gtsServerLoginAutomator.WorkflowStepExecution = stepExecutionScope;
        _gtsEvidenceRecorder = new AutomationEvidenceRecorder(_activeGtsRunDirectory);
        // Per-run evidence state is reset here. The generation counter is bumped with an atomic
        // increment and the prompt-evidence state is cleared with a volatile write, because these
        // fields are accessed with interlocked semantics rather than plain reads.
        _gtsLoaderAnomalyEvidenceQueued = false;
        Interlocked.Increment(ref _gtsEvidenceRunGeneration);
        Volatile.Write(ref _gtsTopLevelPromptEvidenceState, 0);
        // The record starts as Running with only the candidate VIN. It is replaced with `with`
        // copies as the run progresses, and the last copy is what the finally block writes to the
        // database.
        var workflowRun = new WorkflowRun(
            _activeGtsRunId.Value,
            includesDtcClear ? ScanWorkflowKind.HealthCheckDtcClear : ScanWorkflowKind.HealthCheck,
            DateTimeOffset.Now,
            null,
            WorkflowRunStatus.Running,
            VehicleSnapshot.Empty with
            {
                Vin = runVinCandidate
            },
            SelrozoWorkflowState.Idle,
            _activeGtsRunDirectory,
            runSummary);
        // outcomeMessage is filled either by the success path (from the combined result and
        // disposition) or by the general exception handler. It stays null after a cancellation.
        string? outcomeMessage = null;
        // The outer try has only a finally, and the inner try holds the handlers. Cleanup
        // therefore still runs if a handler's own awaited logging or persistence throws.
        try
        {
            try
            {
                try
                {
                    // The initial database write is best effort. Any failure is swallowed so the
                    // automation still starts, and the finally block writes the final state again.
                    await _database.UpsertRunAsync(workflowRun, CancellationToken.None);
                }
                catch
                {
                }

                UpdateAutomationTarget(false);
                UpdateAutomationRequestButtons();
                CompactPauseButton.IsEnabled = false;
                CompactResumeButton.IsEnabled = false;
                // CDP login is used only when all four conditions hold. For example, with the box
                // checked, resumeOnly=false, login input built, but no CDP available for the
                // configured target, the run falls back to the UI Automation driver ("uia" in the
                // logs).
                var cdpLoginRequested = CdpLoginCheckBox.IsChecked.GetValueOrDefault();
                string? initialCapturedVin = null;
                string? postClearCapturedVin = null;
                var loginInput = BuildSelrozoLoginInput(simulationMode);
                var cdpLoginAvailable = _gtsServerLoginAutomator.CanUseCdpLoginForConfiguredTarget();
                var useCdpLogin = cdpLoginRequested && !resumeOnly && loginInput is not null && cdpLoginAvailable;
                // This message is chosen by mode. Resume takes precedence, then DTC Clear, then
                // simulation versus live, each with or without CDP. A custom workflow override
                // replaces it just below with the list of step names.
                var startMessage = resumeOnly
                    ? "Detecting the current diagnostic workflow state before resuming."
                    : includesDtcClear
                        ? "Launching diagnostic workflow for Health Check / DTC Clear. Automation will print the first Health Check, clear DTCs, then print post-clear results."
                        : simulationMode
                            ? useCdpLogin
                                ? "Launching demo simulator immediately with CDP login."
                                : "Launching demo simulator immediately."
                            : useCdpLogin
                                ? "Launching diagnostic app immediately with CDP login."
                                : "Launching diagnostic app immediately.";
                if (!resumeOnly && configuredWorkflowOverride is not null)
                {
                    var stepNames = executionPlan is not null
                        ? string.Join(", ", executionPlan.Steps.Select(step => step.DisplayName ?? WorkflowStepKindInfo.DisplayName(step.Kind)))
                        : "Health Check";
                    startMessage = $"Running custom workflow '{configuredWorkflowOverride.Name}' against the diagnostic app: {stepNames}.";
                }
                StepText.Text = startMessage;
                AppendWorkflowLine("DIAG", startMessage);
                // The log shows the planned parent steps, the count of compiled child steps, and
                // each step that has no automation and will be skipped.
                if (executionPlan is not null)
                {
                    AppendWorkflowLine(
                        "WORKFLOW",
                        "Using workflow plan: "
                        + string.Join(" -> ", executionPlan.Steps.Select(step => step.DisplayName ?? WorkflowStepKindInfo.DisplayName(step.Kind)))
                        + ".");
                    AppendWorkflowLine("WORKFLOW", $"Compiled {compiledSteps.Count} executable child step(s) from the workflow plan.");
                    foreach (var skippedStep in executionPlan.UnautomatedSteps)
                    {
                        AppendWorkflowLine(
                            "WORKFLOW",
                            $"Step '{skippedStep.DisplayName ?? WorkflowStepKindInfo.DisplayName(skippedStep.Kind)}' will be skipped: {WorkflowStepKindInfo.DisplayName(skippedStep.Kind)} automation is not available yet.");
                    }
                }
                AppendWorkflowLine("EVIDENCE", "Recording run evidence: " + _activeGtsRunDirectory);
                // The app is moved to the background before environment snapshots and the first
                // automation, presumably so the diagnostic app stays in front. The "running"
                // metadata status is persisted and later overwritten with the final outcome
                // status.
                SendAppToBackgroundForAutomation();
                await PersistInitialRunMetadataAsync(runLabel, "running", null, simulationMode);
                await CaptureGtsEnvironmentSnapshotAsync("start");

                var modeName = resumeOnly
                    ? "resume-current-automation"
                    : includesDtcClear ? "health-check-dtc-clear" : "launch-and-login";
                // The start evidence records the mode, the driver, the plan shape and both
                // additional-information choices. This lets a run folder be interpreted without
                // the app's settings.
                QueueGtsStepEvidence(
                    "run-start",
                    "before",
                    startMessage,
                    new Dictionary<string, string>
                    {
                        ["mode"] = modeName,
                        ["simulationMode"] = simulationMode.ToString(CultureInfo.InvariantCulture),
                        ["loginDriver"] = useCdpLogin ? "cdp" : "uia",
                        ["workflow"] = workflow?.Name ?? "resume-current-automation",
                        ["workflowPlanKind"] = executionPlan?.Kind.ToString() ?? "resume",
                        ["executableStepCount"] = compiledSteps.Count.ToString(CultureInfo.InvariantCulture),
                        ["firstHealthCheckAdditionalInformationChoice"] = WorkflowStepKindInfo.PromptButtonName(initialHealthCheck.AdditionalInformationChoice),
                        ["postClearHealthCheckAdditionalInformationChoice"] = WorkflowStepKindInfo.PromptButtonName(postClearHealthCheck.AdditionalInformationChoice)
                    },
                    false,
                    300,
                    true,
                    null);
                // Only presence flags for the username and password are logged, never their
                // values. Each step list is projected to plain anonymous objects so the log
                // records ids, kinds, names, status and contract details.
                await AppendGtsLoginLogAsync(new
                {
                    Event = resumeOnly ? "resume-start" : "start",
                    Timestamp = DateTimeOffset.Now,
                    Mode = modeName,
                    SimulationMode = simulationMode,
                    LoginDriver = useCdpLogin ? "cdp" : "uia",
                    CdpLoginRequested = cdpLoginRequested,
                    CdpLoginAvailable = cdpLoginAvailable,
                    DtcClearRequested = includesDtcClear,
                    Workflow = workflow?.Name,
                    WorkflowPlanKind = executionPlan?.Kind.ToString(),
                    WorkflowSteps = executionPlan?.Steps
                        .Select(step => new
                        {
                            step.Id,
                            step.Kind,
                            DisplayName = step.DisplayName ?? WorkflowStepKindInfo.DisplayName(step.Kind),
                            Description = DescribeStep(step)
                        })
                        .ToArray(),
                    SkippedSteps = executionPlan?.UnautomatedSteps
                        .Select(step => new
                        {
                            step.Id,
                            step.Kind,
                            DisplayName = step.DisplayName ?? WorkflowStepKindInfo.DisplayName(step.Kind),
                            Status = "skipped",
                            Reason = "not-yet-automated"
                        })
                        .ToArray(),
                    ExecutableSteps = compiledSteps
                        .Select(step => new
                        {
                            step.Sequence,
                            step.ParentStepId,
                            step.ParentStepNumber,
                            step.ParentStepKind,
                            step.ParentStepName,
                            step.StepKind,
                            step.DisplayName,
                            ContractNames = step.ContractNames.ToArray(),
                            Actions = step.Actions.Select(action => action.ToString()).ToArray(),
                            step.Options,
                            step.Data,
                            step.RequiresDesktopLock,
                            step.IsVehicleWriteOperation,
                            Status = step.Status.ToString(),
                            step.Message
                        })
                        .ToArray(),
                    LaunchTarget = _gtsServerLoginAutomator.ResolveConfiguredLaunchTarget(),
                    HasUsername = !string.IsNullOrWhiteSpace(loginInput?.Username),
                    HasPassword = !string.IsNullOrWhiteSpace(loginInput?.Password)
                });

                // The desktop lease is acquired before any login or resume call, with a ten-second
                // span and the run's cancellation token. It is held for the rest of the run and
                // released, or retained, in the finally block.
                var progress = CreateGtsProgressRecorder("gts-progress");
                AppendWorkflowLine("DESKTOP", "Acquiring the desktop for the diagnostic workflow.");
                moduleDesktopLease = await DesktopAutomationLease.AcquireAsync(
                    TimeSpan.FromSeconds(10),
                    _gtsLoginCancellation.Token);
                // There are four dispatch paths. Resume and the plain Health Check launch both use
                // ResumeCurrentAutomationAsync. CDP login is the only path that passes the initial
                // Health Check's additional-information choice. DTC Clear uses the UI Automation
                // launch with the trailing flag set to true.
                GtsServerLoginResult loginResult;
                if (resumeOnly)
                {
                    loginResult = await _gtsServerLoginAutomator.ResumeCurrentAutomationAsync(
                        loginInput,
                        progress,
                        null,
                        _gtsLoginCancellation.Token);
                }
                else if (useCdpLogin)
                {
                    loginResult = await _gtsServerLoginAutomator.LaunchAndClickServerLoginWithCdpAsync(
                        loginInput,
                        progress,
                        null,
                        initialHealthCheck.AdditionalInformationChoice,
                        _gtsLoginCancellation.Token);
                }
                else if (includesDtcClear)
                {
                    loginResult = await _gtsServerLoginAutomator.LaunchAndClickServerLoginAsync(
                        loginInput,
                        progress,
                        null,
                        _gtsLoginCancellation.Token,
                        true);
                }
                else
                {
                    loginResult = await _gtsServerLoginAutomator.ResumeCurrentAutomationAsync(
                        loginInput,
                        progress,
                        null,
                        _gtsLoginCancellation.Token);
                }

                // combinedResult accumulates results by merging the wizard and DTC clear results
                // in turn. The disposition policy classifies this merged value, not loginResult
                // alone.
                var combinedResult = loginResult;
                var initialCaptureCompleted = false;
                // The line is logged as "DIAG" if any progress flag is set, otherwise "WARN". For
                // example, a result where only Launched is true is logged as "WARN".
                var resultChannel = loginResult.ServerLoginClicked
                    || loginResult.LoginPromptDetected
                    || loginResult.LicenseCautionAccepted
                    || loginResult.ConnectToVehicleClicked
                    || loginResult.HealthCheckClicked
                    || loginResult.HealthCheckCompletionAccepted
                    || loginResult.HealthCheckPrintClicked
                        ? "DIAG"
                        : "WARN";
                AppendWorkflowLine(resultChannel, loginResult.Message);
                QueueGtsStepEvidence(
                    "run-result",
                    "after",
                    loginResult.Message,
                    new Dictionary<string, string>
                    {
                        ["launched"] = loginResult.Launched.ToString(CultureInfo.InvariantCulture),
                        ["serverLoginClicked"] = loginResult.ServerLoginClicked.ToString(CultureInfo.InvariantCulture),
                        ["healthCheckClicked"] = loginResult.HealthCheckClicked.ToString(CultureInfo.InvariantCulture),
                        ["healthCheckCompletionAccepted"] = loginResult.HealthCheckCompletionAccepted.ToString(CultureInfo.InvariantCulture),
                        ["healthCheckPrintClicked"] = loginResult.HealthCheckPrintClicked.ToString(CultureInfo.InvariantCulture),
                        ["dtcClearClicked"] = loginResult.DtcClearClicked.ToString(CultureInfo.InvariantCulture)
                    },
                    false,
                    300,
                    true,
                    null);
                if (loginResult.ManualMfaCompleted)
                {
                    AppendWorkflowLine("MFA", "Manual MFA completed. Automation resumed.");
                }
                // An MFA prompt still open at the end of the automation is not an error here. The
                // user is told to finish manually, and the disposition policy later sees
                // MfaRequired without MfaCompleted.
                if (loginResult.MfaRequired && !loginResult.MfaCompleted)
                {
                    AppendWorkflowLine("MFA", "MFA prompt is still visible or timed out. Finish login manually, then use Continue Automation if needed.");
                }
                if (loginResult.LicenseCautionAccepted)
                {
                    AppendWorkflowLine("DIAG", "Accepted diagnostic app license expiration caution dialog.");
                }
                if (loginResult.ConnectToVehicleClicked)
                {
                    AppendWorkflowLine("DIAG", "Clicked Connect to Vehicle.");
                }
                if (loginResult.HealthCheckClicked)
                {
                    AppendWorkflowLine("DIAG", "Clicked Health Check.");
                }
                if (loginResult.HealthCheckCompletionAccepted)
                {
                    AppendWorkflowLine("DIAG", "Health Check result verified.");
                }
                // Structured capture runs for the initial Health Check if the result was printed
                // or the completion was accepted, and only if the config asks for it. The `??
                // initialCapturedVin` keeps any earlier VIN when a capture returns none.
                if (loginResult.HealthCheckPrintClicked || loginResult.HealthCheckCompletionAccepted)
                {
                    if (loginResult.HealthCheckPrintClicked)
                    {
                        AppendWorkflowLine("DIAG", "Clicked Health Check Result Print.");
                    }
                    if (initialHealthCheck.CaptureStructuredData)
                    {
                        initialCapturedVin = await ExecuteStructuredHealthCheckCaptureStepAsync(
                            stepRunner,
                            stepExecutionContext,
                            executableSteps,
                            "initial",
                            _gtsLoginCancellation.Token) ?? initialCapturedVin;
                        // This flag stops the wizard path below from capturing the initial Health
                        // Check a second time.
                        initialCaptureCompleted = true;
                    }
                }
                // The VIN wizard check comes first. If both wizards were somehow reported, only
                // the VIN message is logged, but the handler below still receives the battery
                // flag.
                if (loginResult.VehicleVinWizardDetected)
                {
                    AppendWorkflowLine("VEHICLE", "The diagnostic app opened the Vehicle Connect popup asking for a VIN. Waiting for VIN entry or retry in the ZalmeLia panel.");
                }
                else if (loginResult.BatteryVoltageLowWizardDetected)
                {
                    AppendWorkflowLine("VEHICLE", "The diagnostic app warned the battery voltage is less than 8 V. Waiting for retry in the ZalmeLia panel.");
                }
                await AppendGtsLoginLogAsync(new
                {
                    Event = "result",
                    Timestamp = DateTimeOffset.Now,
                    Mode = modeName,
                    LoginDriver = useCdpLogin ? "cdp" : "uia",
                    CdpLoginRequested = cdpLoginRequested,
                    CdpLoginAvailable = cdpLoginAvailable,
                    DtcClearRequested = includesDtcClear,
                    WorkflowPlanKind = executionPlan?.Kind.ToString(),
                    loginResult.Launched,
                    loginResult.ServerLoginClicked,
                    loginResult.LoginPromptDetected,
                    loginResult.CredentialsSubmitted,
                    loginResult.MfaRequired,
                    loginResult.MfaSubmitted,
                    loginResult.MfaCompleted,
                    loginResult.ManualMfaCompleted,
                    loginResult.LicenseCautionAccepted,
                    loginResult.ConnectToVehicleClicked,
                    loginResult.VehicleVinWizardDetected,
                    loginResult.BatteryVoltageLowWizardDetected,
                    loginResult.HealthCheckClicked,
                    loginResult.HealthCheckCompletionAccepted,
                    loginResult.HealthCheckPrintClicked,
                    loginResult.DtcClearClicked,
                    loginResult.Message,
                    loginResult.LaunchTarget,
                    loginResult.Evidence
                });
                // Each evidence entry from the result is also echoed to the workflow log, after
                // the full result has been written to the login log.
                foreach (var evidence in loginResult.Evidence)
                {
                    AppendWorkflowLine("EVIDENCE", evidence.Key + ": " + evidence.Value);
                }
                // The wizard handler returns null when it produced no result. In that case
                // combinedResult stays as the login result and no capture is attempted.
                if (loginResult.VehicleVinWizardDetected || loginResult.BatteryVoltageLowWizardDetected)
                {
                    var wizardResult = await HandleVehicleConnectionWizardAsync(
                        loginResult.BatteryVoltageLowWizardDetected,
                        _gtsLoginCancellation.Token);
                    if (wizardResult is not null)
                    {
                        combinedResult = MergeGtsAutomationResults(combinedResult, wizardResult);
                        // The initial capture happens at most once. It runs here only if the
                        // wizard completed or printed the Health Check, capture is configured, and
                        // no capture ran after login.
                        if ((wizardResult.HealthCheckPrintClicked || wizardResult.HealthCheckCompletionAccepted)
                            && initialHealthCheck.CaptureStructuredData
                            && !initialCaptureCompleted)
                        {
                            initialCapturedVin = await ExecuteStructuredHealthCheckCaptureStepAsync(
                                stepRunner,
                                stepExecutionContext,
                                executableSteps,
                                "initial",
                                _gtsLoginCancellation.Token) ?? initialCapturedVin;
                            initialCaptureCompleted = true;
                        }
                    }
                }

                // moduleInitialResult is assigned after the wizard merge, so the module snapshot
                // executor and the pre-clear inventory both see the merged pre-clear result.
                GtsWorkflowStepExecutionRecord? moduleSnapshotRecord = null;
                GtsServerLoginResult? dtcClearResult = null;
                moduleInitialResult = combinedResult;
                // DTC Clear starts only when the initial Health Check is done and no clear has
                // happened yet. "Done" means printed, or accepted when printing was not requested.
                // For example, with PrintReport=false, completion accepted and
                // DtcClearClicked=false, the clear proceeds. With PrintReport=true and no print
                // click, it is skipped.
                if (includesDtcClear
                    && (combinedResult.HealthCheckPrintClicked
                        || (!initialHealthCheck.PrintReport && combinedResult.HealthCheckCompletionAccepted))
                    && !combinedResult.DtcClearClicked)
                {
                    // The controller inventory is captured before the clear only when a module
                    // snapshot is planned and no post-clear refresh is requested. In that case the
                    // inventory is the only controller list available for selection afterwards.
                    if (!postClearRefreshRequested && executionPlan?.ModuleSnapshot is not null)
                    {
                        // A missing scope or an unheld lease throws. The general handler below
                        // then records a failed run, before anything was cleared.
                        if (stepExecutionScope is null || moduleDesktopLease?.IsHeld != true)
                        {
                            throw new InvalidOperationException("Pre-clear module inventory requires this workflow's desktop ownership and execution scope.");
                        }
                        moduleHistoricalInventory = await _gtsServerLoginAutomator.CaptureWorkflowModuleInventoryAsync(
                            new GtsModuleSnapshotHandoffRequest(
                                executionPlan,
                                stepExecutionScope,
                                moduleInitialResult,
                                new GtsModuleSnapshotPilotAuthorization
                                {
                                    UserRequestedPassiveWorkflow = true,
                                    ConfirmedAt = DateTimeOffset.Now,
                                    DesktopIsExclusive = true,
                                    AuthenticatedOemSessionAuthorized = true,
                                    VehicleConnected = true,
                                    Acknowledgement = "USER REQUESTED PASSIVE WORKFLOW: USE THE CONNECTED HEALTH CHECK SESSION"
                                },
                                null,
                                null,
                                null),
                            moduleDesktopLease,
                            progress,
                            _gtsLoginCancellation.Token);
                        // The inventory's VIN becomes the initial captured VIN. Any mismatch with
                        // the run's candidate aborts the run by throwing, so a clear is never sent
                        // to a vehicle other than the one requested.
                        initialCapturedVin = moduleHistoricalInventory.Capture.Vehicle.Vin;
                        var preClearVin = RunVehicleVinPolicy.Resolve(runVinCandidate, initialCapturedVin, null);
                        if (preClearVin.HasMismatch)
                        {
                            throw new InvalidOperationException("DTC Clear was not dispatched: " + preClearVin.MismatchReason);
                        }
                        AppendWorkflowLine("MODULE SNAPSHOT", "Pre-clear controller inventory saved for selection only; post-clear DTC counts will require fresh reads.");
                    }
                    AppendWorkflowLine("DTC", "Starting DTC Clear from the Health Check Result screen.");
                    AppendWorkflowLine(
                        "WORKFLOW",
                        postClearRefreshRequested
                            ? "Post-clear Health Check requested; configured additional-information choice: "
                                + WorkflowStepKindInfo.PromptButtonName(postClearHealthCheck.AdditionalInformationChoice)
                                + "."
                            : "Post-clear Health Check is Off: decline the refresh; do not scan or produce post-clear Health Check outputs.");
                    StepText.Text = postClearRefreshRequested
                        ? "Checking DTC Clear and post-clear Health Check prerequisites."
                        : "Checking DTC Clear and refresh-decline prerequisites.";
                    // The run record moves to ClearingDtcs. If an exception interrupts the clear,
                    // the failure handler keeps this state and only changes status, end time and
                    // summary.
                    workflowRun = workflowRun with
                    {
                        CurrentState = SelrozoWorkflowState.ClearingDtcs
                    };
                    QueueGtsStepEvidence(
                        "dtc-clear",
                        "before",
                        "Starting DTC Clear from the Health Check Result screen.",
                        null,
                        false,
                        300,
                        true,
                        null);
                    // The post-clear Health Check config and the DTC clear config are passed as
                    // built earlier. When no post-clear step was planned, the fallback config with
                    // all outputs off is used.
                    dtcClearResult = await _gtsServerLoginAutomator.ClearDtcsAndPrintHealthCheckResultAsync(
                        progress,
                        null,
                        _gtsLoginCancellation.Token,
                        postClearHealthCheck,
                        dtcClearConfig);
                    combinedResult = MergeGtsAutomationResults(combinedResult, dtcClearResult);
                    // The clear counts as verified only with a receipt whose run id matches this
                    // run and which is complete for the requested refresh mode. A receipt from
                    // another run, or one that is incomplete, logs "WARN" instead of "DTC".
                    var clearReceipt = dtcClearResult.DtcClearReceipt;
                    var clearPhaseVerified = clearReceipt is not null
                        && clearReceipt.RunId == _activeGtsRunId
                        && clearReceipt.IsCompleteFor(postClearRefreshRequested);
                    AppendWorkflowLine(clearPhaseVerified ? "DTC" : "WARN", dtcClearResult.Message);
                    QueueGtsStepEvidence(
                        "dtc-clear",
                        "after",
                        dtcClearResult.Message,
                        new Dictionary<string, string>
                        {
                            ["dtcClearClicked"] = dtcClearResult.DtcClearClicked.ToString(CultureInfo.InvariantCulture),
                            ["healthCheckCompletionAccepted"] = dtcClearResult.HealthCheckCompletionAccepted.ToString(CultureInfo.InvariantCulture),
                            ["healthCheckPrintClicked"] = dtcClearResult.HealthCheckPrintClicked.ToString(CultureInfo.InvariantCulture),
                            ["postClearRefreshRequested"] = postClearRefreshRequested.ToString(CultureInfo.InvariantCulture),
                            ["clearPhaseVerified"] = clearPhaseVerified.ToString(CultureInfo.InvariantCulture),
                            ["refreshChoice"] = dtcClearResult.DtcClearReceipt?.RefreshChoice.ToString() ?? "Unresolved",
                            ["clearDestination"] = dtcClearResult.DtcClearReceipt?.Destination.ToString() ?? "Unverified"
                        },
                        false,
                        300,
                        true,
                        null);
                    if (clearPhaseVerified)
                    {
                        AppendWorkflowLine(
                            "DIAG",
                            postClearRefreshRequested
                                ? "DTC Clear and the requested post-clear Health Check result verified."
                                : "DTC Clear completed and refresh declined. The retained Health Check results are pre-clear, not a new scan.");
                    }
                    if (postClearRefreshRequested && clearPhaseVerified && dtcClearResult.HealthCheckPrintClicked)
                    {
                        AppendWorkflowLine("DIAG", "Printed post-clear Health Check Result.");
                    }
                    // Post-clear structured capture requires a requested refresh, a verified
                    // clear, and capture enabled in the post-clear config. When the refresh is
                    // declined, the Health Check data kept from before the clear is not captured
                    // again.
                    if (postClearRefreshRequested && clearPhaseVerified && postClearHealthCheck.CaptureStructuredData)
                    {
                        postClearCapturedVin = await ExecuteStructuredHealthCheckCaptureStepAsync(
                            stepRunner,
                            stepExecutionContext,
                            executableSteps,
                            "post-clear",
                            _gtsLoginCancellation.Token) ?? postClearCapturedVin;
                    }
                    await AppendGtsLoginLogAsync(new
                    {
                        Event = "dtc-clear-result",
                        Timestamp = DateTimeOffset.Now,
                        dtcClearResult.DtcClearClicked,
                        PostClearRefreshRequested = postClearRefreshRequested,
                        PostClearAdditionalInformationChoice = postClearRefreshRequested
                            ? WorkflowStepKindInfo.PromptButtonName(postClearHealthCheck.AdditionalInformationChoice)
                            : null,
                        dtcClearResult.DtcClearReceipt,
                        dtcClearResult.HealthCheckCompletionAccepted,
                        dtcClearResult.HealthCheckPrintClicked,
                        dtcClearResult.Message,
                        dtcClearResult.Evidence
                    });
                }
                // moduleDtcClearResult is assigned before the scope runs the snapshot step, so the
                // captured lambda sees it. It stays null when no clear ran. A missing execution
                // record is reported as "WARN".
                if (executionPlan?.ModuleSnapshot is not null && stepExecutionScope is not null)
                {
                    moduleDtcClearResult = dtcClearResult;
                    moduleSnapshotRecord = await stepExecutionScope.ExecuteAsync(
                        CustomWorkflowExecutableStepKind.CaptureModuleSnapshot,
                        "module-snapshot",
                        progress,
                        _gtsLoginCancellation.Token);
                    AppendWorkflowLine(
                        moduleSnapshotRecord?.Status == GtsWorkflowStepExecutionStatus.Succeeded ? "MODULE SNAPSHOT" : "WARN",
                        moduleSnapshotRecord?.Message ?? "Module Snapshot has no execution receipt.");
                }
                // The combined result is written and the environment snapshotted before VIN
                // resolution and classification, so these files reflect the raw automation
                // outcome.
                await WriteGtsAutomationResultAsync("latest-result", combinedResult);
                await CaptureGtsEnvironmentSnapshotAsync("after-result");
                await RefreshDiscoveryAsync();

                // VIN resolution compares the remote candidate with the initial and post-clear
                // captures. If the effective VIN is null, the display shows "Unknown". Empty
                // strings stand in for missing values in the mismatch evidence.
                var vinResolution = RunVehicleVinPolicy.Resolve(runVinCandidate, initialCapturedVin, postClearCapturedVin);
                VinText.Text = vinResolution.EffectiveVin ?? "Unknown";
                if (vinResolution.HasMismatch)
                {
                    AppendWorkflowLine("WARN", vinResolution.MismatchReason);
                    QueueGtsStepEvidence(
                        "vehicle-vin-mismatch",
                        "after",
                        vinResolution.MismatchReason,
                        new Dictionary<string, string>
                        {
                            ["remoteCandidateVin"] = vinResolution.RemoteCandidateVin ?? string.Empty,
                            ["initialCapturedVin"] = vinResolution.InitialCapturedVin ?? string.Empty,
                            ["postClearCapturedVin"] = vinResolution.PostClearCapturedVin ?? string.Empty,
                            ["effectiveVin"] = vinResolution.EffectiveVin ?? string.Empty
                        },
                        false,
                        300,
                        true,
                        null);
                }
                // A post-clear print is expected only when the refresh was requested and the
                // post-clear config asks for printing.
                var postClearPrintExpected = postClearRefreshRequested && postClearHealthCheck.PrintReport;
                // The disposition is classified from the merged result and what this run expected.
                // The module snapshot outcome is then folded in when a snapshot was planned.
                var assessment = GtsAutomationRunDispositionPolicy.Classify(
                    combinedResult,
                    new GtsAutomationRunDispositionContext(
                        initialHealthCheck.PrintReport,
                        includesDtcClear,
                        postClearPrintExpected,
                        dtcClearResult,
                        postClearRefreshRequested,
                        _activeGtsRunId));
                if (executionPlan?.ModuleSnapshot is not null)
                {
                    assessment = GtsAutomationRunDispositionPolicy.ApplyModuleSnapshot(assessment, moduleSnapshotRecord);
                }
                // A VIN mismatch turns any non-failed disposition into a manual takeover that
                // waits for the user. A Failed disposition is kept as it is.
                if (vinResolution.HasMismatch && assessment.Disposition != GtsAutomationRunDisposition.Failed)
                {
                    assessment = new GtsAutomationRunDispositionAssessment(
                        GtsAutomationRunDisposition.ManualTakeover,
                        vinResolution.MismatchReason,
                        WorkflowRunStatus.WaitingForUser,
                        SelrozoWorkflowState.WaitingForUser,
                        "waiting-for-user");
                }
                // Screenshots are taken only while the UI Automation session is still usable.
                var captureScreenshot = !_gtsServerLoginAutomator.IsUiaAutomationSessionUnavailable;
                // For example, this gives "<combined message> Disposition: Partial. <reason>".
                outcomeMessage = $"{combinedResult.Message} Disposition: {assessment.Disposition}. {assessment.Reason}";
                if (assessment.RequiresDiagnosticEvidence)
                {
                    // The evidence name follows the disposition: Failed gives "run-failure",
                    // Partial gives "run-partial", and any other disposition that needs evidence
                    // gives "run-manual-takeover". Failed logs "ERROR" and the others log "WARN".
                    var evidenceName = assessment.Disposition == GtsAutomationRunDisposition.Failed
                        ? "run-failure"
                        : assessment.Disposition == GtsAutomationRunDisposition.Partial
                            ? "run-partial"
                            : "run-manual-takeover";
                    AppendWorkflowLine(
                        assessment.Disposition == GtsAutomationRunDisposition.Failed ? "ERROR" : "WARN",
                        assessment.Reason);
                    QueueGtsStepEvidence(
                        evidenceName,
                        "after",
                        outcomeMessage,
                        new Dictionary<string, string>
                        {
                            ["disposition"] = assessment.Disposition.ToString(),
                            ["workflowRunStatus"] = assessment.WorkflowRunStatus.ToString(),
                            ["workflowState"] = assessment.WorkflowState.ToString(),
                            ["initialHealthCheckPrintExpected"] = initialHealthCheck.PrintReport.ToString(CultureInfo.InvariantCulture),
                            ["dtcClearExpected"] = includesDtcClear.ToString(CultureInfo.InvariantCulture),
                            ["postClearHealthCheckPrintExpected"] = postClearPrintExpected.ToString(CultureInfo.InvariantCulture),
                            ["postClearHealthCheckExpected"] = postClearRefreshRequested.ToString(CultureInfo.InvariantCulture),
                            ["mfaWaiting"] = (combinedResult.MfaRequired && !combinedResult.MfaCompleted).ToString(CultureInfo.InvariantCulture),
                            ["vehicleVinWizardDetected"] = combinedResult.VehicleVinWizardDetected.ToString(CultureInfo.InvariantCulture),
                            ["batteryVoltageLowWizardDetected"] = combinedResult.BatteryVoltageLowWizardDetected.ToString(CultureInfo.InvariantCulture),
                            ["healthCheckCompletionAccepted"] = combinedResult.HealthCheckCompletionAccepted.ToString(CultureInfo.InvariantCulture),
                            ["healthCheckPrintClicked"] = combinedResult.HealthCheckPrintClicked.ToString(CultureInfo.InvariantCulture),
                            ["dtcClearClicked"] = (dtcClearResult?.DtcClearClicked ?? false).ToString(CultureInfo.InvariantCulture),
                            ["postClearPrintClicked"] = (dtcClearResult?.HealthCheckPrintClicked ?? false).ToString(CultureInfo.InvariantCulture)
                        },
                        captureScreenshot,
                        150,
                        true,
                        null);
                }
                // If the automator quarantined itself during this run, the reason and up to the
                // last 12 workflow events are saved as incident evidence, joined with " | ".
                if (_gtsServerLoginAutomator.IsUiaAutomationSessionQuarantined)
                {
                    var recentActions = _workflowEvents.Count > 0
                        ? string.Join(" | ", _workflowEvents.TakeLast(12))
                        : "(no workflow events recorded)";
                    QueueGtsStepEvidence(
                        "unknown-state-incident",
                        "after",
                        "The last GTS UI Automation action had an unknown outcome and quarantined this session.",
                        new Dictionary<string, string>
                        {
                            ["uiaSessionQuarantined"] = "True",
                            ["quarantineReason"] = _gtsServerLoginAutomator.UiaAutomationSessionQuarantineReason ?? "(reason unavailable)",
                            ["recentAutomationActions"] = recentActions
                        },
                        captureScreenshot,
                        200,
                        true,
                        null);
                    AppendWorkflowLine("ERROR", "Automation locked itself for safety: the last action on the GTS browser had an unknown outcome. Close and reopen AutOEMate (leave the GTS browser window as it is), then run again. A diagnostic snapshot was saved to this run's evidence folder — send it to the AutOEMate developers so we can prevent it.");
                    // The blocking message box is skipped for workflows with a planned module
                    // snapshot. For those workflows the quarantine is reported only through the
                    // log line and the evidence.
                    if (executionPlan?.ModuleSnapshot is null)
                    {
                        MessageBox.Show(
                            this,
                            "Automation locked itself for safety because the last action on the GTS browser had an unknown outcome.\n\nClose and reopen AutOEMate, leaving the GTS browser window exactly as it is, then run the workflow again.\n\nA diagnostic snapshot (screengrab + the last action) was saved to this run's evidence folder for the developers.",
                            "Restart AutOEMate to continue",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                // The metadata written as "running" at the start is overwritten with the
                // disposition's status and message. The run record then gets its end time, status,
                // state, resolved VIN and outcome summary.
                await PersistInitialRunMetadataAsync(runLabel, assessment.MetadataStatus, outcomeMessage, simulationMode);
                workflowRun = workflowRun with
                {
                    CompletedAt = DateTimeOffset.Now,
                    Status = assessment.WorkflowRunStatus,
                    CurrentState = assessment.WorkflowState,
                    Vehicle = VehicleSnapshot.Empty with
                    {
                        Vin = vinResolution.EffectiveVin
                    },
                    Summary = workflowRun.Summary + " - " + outcomeMessage
                };
            }
            catch (OperationCanceledException)
            {
                // This handler must stay before the general Exception handler.
                // OperationCanceledException derives from Exception, so placing it after would
                // record a user stop as a failed run. Cancellation leaves outcomeMessage null and
                // marks the run Cancelled.
                AppendWorkflowLine("DIAG", "Diagnostic automation stopped.");
                QueueGtsStepEvidence(
                    "run-cancelled",
                    "after",
                    "Diagnostic automation stopped.",
                    null,
                    !_gtsServerLoginAutomator.IsUiaAutomationSessionUnavailable,
                    300,
                    true,
                    null);
                await AppendGtsLoginLogAsync(new { Event = "cancelled", Timestamp = DateTimeOffset.Now });
                await PersistInitialRunMetadataAsync(runLabel, "cancelled", "Diagnostic automation stopped.", simulationMode);
                workflowRun = workflowRun with
                {
                    CompletedAt = DateTimeOffset.Now,
                    Status = WorkflowRunStatus.Cancelled,
                    Summary = workflowRun.Summary + " - stopped by user"
                };
            }
            catch (Exception ex)
            {
                // An empty exception message is replaced with the type name and an eight-digit
                // hexadecimal HResult. For example, an HResult of -1 is formatted as 0xFFFFFFFF.
                outcomeMessage = string.IsNullOrWhiteSpace(ex.Message)
                    ? $"Automation failed: {ex.GetType().Name} (0x{ex.HResult:X8}). See the saved run diagnostics."
                    : ex.Message;
                AppendWorkflowLine("ERROR", outcomeMessage);
                QueueGtsStepEvidence(
                    "run-error",
                    "after",
                    outcomeMessage,
                    null,
                    !_gtsServerLoginAutomator.IsUiaAutomationSessionUnavailable,
                    300,
                    true,
                    null);
                await AppendGtsLoginLogAsync(new
                {
                    Event = "error",
                    Timestamp = DateTimeOffset.Now,
                    Message = outcomeMessage,
                    ExceptionType = ex.GetType().FullName,
                    HResult = $"0x{ex.HResult:X8}",
                    ex.StackTrace
                });
                // Failures persist the "failed" metadata status and append the message to the run
                // summary. CurrentState is left as the last state the run reached.
                await PersistInitialRunMetadataAsync(runLabel, "failed", outcomeMessage, simulationMode);
                workflowRun = workflowRun with
                {
                    CompletedAt = DateTimeOffset.Now,
                    Status = WorkflowRunStatus.Failed,
                    Summary = workflowRun.Summary + " - " + outcomeMessage
                };
            }
        }
        finally
        {
            // The lease is handled before it is disposed. A quarantined session keeps it until the
            // process exits, and a draining read keeps it until the pending read completes.
            // Otherwise Dispose releases it right away.
            if (_gtsServerLoginAutomator.IsUiaAutomationSessionQuarantined)
            {
                moduleDesktopLease?.RetainUntilProcessExit();
            }
            else if (_gtsServerLoginAutomator.IsUiaAutomationReadDraining)
            {
                moduleDesktopLease?.RetainUntilDrained(_gtsServerLoginAutomator.PendingUiaReadDrainCompletion);
            }
            moduleDesktopLease?.Dispose();
            // The cancellation source is disposed and every per-run field set before the main try
            // is cleared here. This is what lets the guards at the top accept the next run.
            _gtsLoginCancellation.Dispose();
            _gtsLoginCancellation = null;
            _gtsLoginRunning = false;
            UpdateAutomationRequestButtons();
            DisarmSmartScanAfterAutomation();
            _gtsServerLoginAutomator.WorkflowStepExecution = null;
            _gtsEvidenceRecorder = null;
            _activeGtsRunId = null;
            PublishAutomationAccessibilityState();
            _activeGtsRunDirectory = null;
            _gtsLoaderAnomalyEvidenceQueued = false;
            // The final run record is saved and the recent-runs list reloaded on a best-effort
            // basis. A failure here does not stop the remaining UI updates and notifications.
            try
            {
                await _database.UpsertRunAsync(workflowRun, CancellationToken.None);
                await LoadRecentRunsAsync();
            }
            catch
            {
            }
            UpdateExecuteState();
            EndAutomationPresentation(workflowRun.Status);
            // Paired phones (a remote start lands here) get the run's outcome.
            PublishRelayRunResult(workflowRun.Status == WorkflowRunStatus.Completed, workflowRun.Summary);
            // Live data is queued with the licence id chosen at the start. It is null in
            // simulation, without opt-in, or without a signed licence.
            await QueueWorkflowLiveDataAsync(workflowRun, liveDataLicenseId);
            ExpandIfIdle();
            // The saved report is opened only while the UI Automation session is still usable.
            if (!_gtsServerLoginAutomator.IsUiaAutomationSessionUnavailable)
            {
                await OpenSavedAutomationReportAsync(workflowRun, true);
            }
        }
    }
}
