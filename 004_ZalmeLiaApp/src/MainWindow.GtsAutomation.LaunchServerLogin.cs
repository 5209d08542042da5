using ZalmeLia.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalmeLia.App;

// A second, older form of RunGtsLoginAutomationAsync (MainWindow.cs), moved here from
// MainWindow.GtsAutomation.cs unchanged. Its callers now run RunGtsLoginAutomationAsync; this copy
// stays out of the build (the csproj's duplicates group).
public partial class MainWindow
{
    private async Task LaunchServerLoginAsync(
        bool resumeOnly,
        bool pauseAfterHealthCheckForDtcClear = false,
        CustomWorkflow? configuredWorkflowOverride = null,
        string? runVinCandidate = null)
    {
        LoginButton.IsEnabled = false;
        NavigateToWorkflowsPage();
        var simulationMode = _automationRequestGate.ResolveSimulationMode(SimulationModeCheckBox.IsChecked == true);
        _activeGtsRunId = null;
        _activeGtsRunDirectory = null;
        _activeGtsCaptureToken = 0;
        var launchTarget = simulationMode
            ? "http://127.0.0.1:35005/demo/start.html?gtsVersion=2026.03.002.02&dtcSecondPrompt=1"
            : _appSettings.ResolveGtsLauncherPath(_gtsDiagnosticAutomationLauncherFileName);
        _gtsServerLoginAutomator.SimulationGtsRelease = simulationMode ? "2026.03.002.02" : null;
        string? characterizationPath = null;
        // The recorder only runs against the real diagnostic app; a start failure is logged and
        // the launch goes on without it.
        if (!simulationMode && _techInfoCharacterizationRecorder is not null)
        {
            try
            {
                characterizationPath = await _techInfoCharacterizationRecorder
                    .StartSessionAsync(CancellationToken.None)
                    .ConfigureAwait(true);
                AppendWorkflowLine(
                    "DIAG",
                    $"TechInfo interaction recorder enabled: {characterizationPath}");
            }
            catch (Exception ex)
            {
                AppendWorkflowLine(
                    "WARN",
                    $"Could not start TechInfo interaction recorder: {ex.Message}");
            }
        }

        CustomWorkflow? workflow = null;
        CustomWorkflowRunContext? workflowContext = null;
        Guid? runId = null;
        string? runDirectory = null;
        CancellationTokenSource? executionCancellation = null;
        // Starts as an already-completed task so the shutdown wait in finally always has a task to
        // await.
        var executionTask = Task.FromResult(new GtsServerLoginResult(false, false, false));
        var automationCompleted = false;
        // Stays Error unless the try block reaches the end, so any exception leaves the run marked
        // as Error.
        var finalRunStatus = RunStatus.Error;
        var stepRunner = new GtsWorkflowStepRunner(simulationMode, AppendWorkflowLine);
        GtsWorkflowStepExecutionContext? stepExecutionContext = null;

        try
        {
            await SetGtsJobStateAsync("active", resumeOnly ? "Resume automation" : "Launch / login automation", "Launch + login (ZalmeLia)");
            AppendWorkflowLine("DIAG", launchTarget + " | login driver=" + (CdpLoginCheckBox.IsChecked == true ? "CDP" : "UIA"));
            AppendWorkflowLine("DIAG", simulationMode ? "Starting demo simulator..." : $"Resolved {GtsDiagnosticAutomationLauncherDisplayName}: {launchTarget}");
            LoginPromptGrid.Visibility = simulationMode ? Visibility.Collapsed : Visibility.Visible;

            // workflow is always null here, so this block always runs and loads the workflow,
            // context and run package.
            if (workflow is null)
            {
                workflow = (configuredWorkflowOverride ?? await LoadConfiguredOemAutomationWorkflowAsync(CancellationToken.None))
                    .WithConfiguredType(SelrozoLoginCatalog.WorkflowType);
                workflowContext = CreateWorkflowRunContext(
                    simulationMode,
                    describeLaunchTarget: hasLaunchTarget => hasLaunchTarget ? launchTarget : "not configured");
                ApplyWorkflowRunContext(workflowContext);
                // A supplied VIN candidate is applied before the VIN text box is read, so the
                // recorded run uses it.
                if (!string.IsNullOrWhiteSpace(runVinCandidate))
                {
                    ApplyRunVinCandidate(runVinCandidate);
                }

                var vinToRecord = VehicleVinTextBox.Text.Trim();
                AppendWorkflowLine(
                    "DIAG",
                    $"Compiled executable Selrozo workflow: {workflow.Steps.Count} definition steps represented by {workflow.CompiledStepCount} sub-steps.");
                foreach (var warning in workflow.CompilationWarnings)
                {
                    AppendWorkflowLine("WARN", warning.Message);
                }

                // A failure to create the run package is only logged; the automation continues
                // without runId, runDirectory or stepExecutionContext.
                try
                {
                    var runDescription = $"{(simulationMode ? "Simulation" : "Live")} Selrozo launch/login";
                    if (_reportFileManager is null || _prefillStorageRoot is null)
                    {
                        throw new InvalidOperationException("Report storage is unavailable.");
                    }

                    var runDraft = await _reportFileManager.CreateRunDraftAsync(
                        runDescription,
                        vinToRecord,
                        _prefillStorageRoot,
                        732,
                        CancellationToken.None);
                    var run = new RepairRun
                    {
                        Id = runDraft.Id,
                        Description = runDescription,
                        VIN = vinToRecord,
                        Rrn = SelectedRrn,
                        RepairDivision = SelectedDivision,
                        Primaries = SelectedPrimaries.ToList(),
                        Secondaries = SelectedSecondaries.ToList(),
                        SecondaryVinsByPrimary = SelectedSecondaryVinsByPrimary.ToDictionary(
                            pair => pair.Key,
                            pair => pair.Value.ToList()),
                        ProductionDate = ProductionDatePicker.SelectedDate,
                        WorkflowId = workflow.Id,
                        Status = RunStatus.Running,
                    };
                    // The run is stored before its artifacts are linked and before the active run
                    // fields are set, so later step recording never points at a run that does not
                    // exist.
                    await _coreRunStoreAdapter!.AddRunAsync(run, CancellationToken.None);
                    await _coreRunStoreAdapter.SetRunWorkflowArtifactsAsync(run.Id, workflow, workflowContext.Manifest, CancellationToken.None);
                    runId = run.Id;
                    runDirectory = runDraft.Directory;
                    _activeGtsRunId = run.Id;
                    _activeGtsRunDirectory = runDraft.Directory;
                    await _reportFileManager.WriteJsonAsync(
                        Path.Combine(runDraft.Directory, $"workflow-{workflow.Id}.json"),
                        workflow,
                        CancellationToken.None);
                    await _reportFileManager.WriteJsonAsync(
                        Path.Combine(runDraft.Directory, "run-context.json"),
                        workflowContext.Manifest,
                        CancellationToken.None);
                    stepExecutionContext = new GtsWorkflowStepExecutionContext(runDraft.Directory);
                    AppendWorkflowLine("WORKFLOW", $"Run-specific workflow and manifest copies saved to {runDraft.Directory}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppendWorkflowLine("WARN", $"Could not create the run package for workflow artifacts: {ex.Message}");
                }

                await AppendGtsLoginLogAsync(
                    new
                    {
                        @event = "workflow-begin",
                        timestamp = DateTimeOffset.Now,
                        simulationMode,
                        workflowId = workflow.Id,
                        workflowName = workflow.Name,
                        workflowVersion = workflow.Version,
                        workflowSha256 = workflow.ComputeApplicabilitySha256(),
                        configuredKind = workflow.ConfiguredKind.ToString(),
                        workflowStepCount = workflow.Steps.Count,
                        compiledStepCount = workflow.CompiledStepCount,
                        workflowHasVinConditionalSubstitution = workflow.HasVinConditionalSubstitution,
                        resumeOnly,
                        pauseAfterHealthCheckForDtcClear,
                        launchTarget,
                        loginDriver = CdpLoginCheckBox.IsChecked == true ? "CDP" : "UIA",
                        username = SelrozoUsernameTextBox.Text.Trim(),
                        runId = runId?.ToString(),
                        vin = VehicleVinTextBox.Text.Trim(),
                        runVinCandidate = runVinCandidate is null ? null : NormalizeVinNumber(runVinCandidate),
                        simulatedVin = workflowContext.Snapshot.SimulatedVin,
                        effectiveRunVin = workflowContext.Snapshot.EffectiveRunVin,
                        technicianNa = workflowContext.Snapshot.TechnicianNaNumber,
                        payload = workflowContext.Snapshot.Payload,
                        workflowSnapshotDigestMd5 = workflowContext.Snapshot.DigestMd5,
                        runManifestSha256 = workflowContext.Manifest.CanonicalSha256(),
                        techInfoCharacterizationPath = characterizationPath,
                    });
                await SetGtsJobStateAsync("active", "Workflow executing: " + workflow.Name, "Launch + login (ZalmeLia)");

                // Any capture already on screen is recorded into module knowledge before the
                // workflow runs; failures are only logged because the main Health Check capture
                // runs later.
                try
                {
                    var earlyCapture = await new GtsHealthCheckResultReader().ReadAsync(CancellationToken.None);
                    if (earlyCapture.IsCaptured)
                    {
                        var inferredVin = string.IsNullOrWhiteSpace(earlyCapture.Vehicle.Vin)
                            ? VehicleVinTextBox.Text.Trim()
                            : earlyCapture.Vehicle.Vin;
                        var list = await _moduleKnowledgeStore.RecordCaptureAsync(
                            earlyCapture.Vehicle,
                            earlyCapture.Modules,
                            earlyCapture.Source,
                            CancellationToken.None,
                            GetSignedLicenseId(_storedLicense));
                        AppendWorkflowLine("SCAN", $"Captured {earlyCapture.Dtcs.Count} DTC(s) and {earlyCapture.Modules.Count} modules during early suspend.");
                    }
                }
                catch (Exception ex)
                {
                    AppendWorkflowLine("WARN", "Early module capture failed: " + ex.Message);
                }
            }
            executionCancellation = new CancellationTokenSource();
            var executableSteps = workflow.ToExecutableSteps().ToArray();
            // Health Check DTC print steps get the watchdog option instead of a longer wait; every
            // other step gets a 300,000 ms (5 minute) element wait timeout. The option dictionary
            // is copied with a case-insensitive comparer so the added key cannot clash with an
            // existing key that differs only in case.
            var nonDtcExecutableSteps = executableSteps
                .Select(step => HealthCheckWorkflowStepClassifier.IsHealthCheckDtcPrintStep(step)
                    ? step with
                    {
                        Options = new Dictionary<string, string>(step.Options, StringComparer.OrdinalIgnoreCase)
                        {
                            [HealthCheckWorkflowStepClassifier.WatchdogModeOption] = HealthCheckWorkflowStepClassifier.WatchdogMode,
                        },
                    }
                    : step.WithElementWaitTimeoutMilliseconds(300_000))
                .ToList();
            // The first pass runs without vehicle write steps so nothing is written to the vehicle
            // before the connection and the exact Health Check procedure are confirmed.
            var nonVehicleWriteExecutableSteps = nonDtcExecutableSteps
                .Where(step => !HealthCheckWorkflowStepClassifier.IsVehicleWriteStep(step))
                .ToArray();
            var healthCheckRunVin = ResolveRunVin(runVinCandidate);
            var healthCheckContext = new GtsServerLoginResult(false, false, false);
            var healthCheckSteps = default(IReadOnlyList<CustomWorkflowExecutableStep>);

            // The same condition gates the connection phase below, so this message appears only
            // when the VIN really drives procedure selection.
            if ((!resumeOnly || pauseAfterHealthCheckForDtcClear) && !string.IsNullOrWhiteSpace(healthCheckRunVin))
            {
                AppendWorkflowLine(
                    "VEHICLE",
                    $"Using authenticated technician-entered VIN {healthCheckRunVin} to select the exact Health Check procedure.");
            }

            // Each pass starts over from Launch + Login, capped at
            // HealthCheckAutomationMaxAttempts; the loop stops early once the merged context
            // reports the Health Check report as ready, and every continue below moves straight to
            // the next attempt.
            for (var attempt = 1; attempt <= HealthCheckAutomationMaxAttempts && !healthCheckContext.HealthCheckReportReady; attempt++)
            {
                // Cancellation is checked at the start of each attempt so a cancelled run does not
                // relaunch the diagnostic app.
                executionCancellation.Token.ThrowIfCancellationRequested();
                // Later attempts relaunch the app and wait for LaunchDelay so the retry starts
                // from a fresh launch.
                if (attempt > 1)
                {
                    await LaunchWindowsExecutable(launchTarget, _appLogPath);
                    await Task.Delay(_gtsServerLoginAutomator.LaunchDelay, CancellationToken.None);
                }

                if (!resumeOnly || pauseAfterHealthCheckForDtcClear)
                {
                    // If every step is a vehicle write step, the filtered list is empty, so the
                    // unfiltered list runs instead of an empty pass.
                    var initialSteps = (nonVehicleWriteExecutableSteps.Length > 0
                            ? nonVehicleWriteExecutableSteps
                            : nonDtcExecutableSteps)
                        .ToArray();
                    var initialContext = await ExecuteGtsWorkflowStepsAsync(
                        initialSteps,
                        stepExecutionContext!,
                        simulationMode,
                        1,
                        launchTarget,
                        executionCancellation.Token,
                        requiredReadinessRunVin: healthCheckRunVin);
                    healthCheckContext = MergeGtsAutomationResults(healthCheckContext, initialContext);
                    // Without a confirmed Connect to Vehicle, the Health Check and any print or
                    // export stay blocked and the attempt is retried.
                    if (!initialContext.ConnectToVehicleClicked)
                    {
                        AppendWorkflowLine(
                            "WARN",
                            "Connect to Vehicle was not confirmed before the guarded Health Check path, so Health Check and any print/export remain blocked.");
                        continue;
                    }

                    // Any VIN or battery-voltage popup raised during the connection is resolved
                    // with the technician before connection is checked again.
                    healthCheckContext = await CompleteInlineVehicleConnectionWizardAsync(
                        healthCheckContext,
                        simulationMode,
                        executionCancellation.Token);
                    if (!healthCheckContext.ConnectToVehicleClicked)
                    {
                        AppendWorkflowLine(
                            "WARN",
                            "Vehicle connection truth never became Communication - Connect to Vehicle, so the guarded Health Check procedure remains blocked.");
                        continue;
                    }
                }
                else
                {
                    // In pure resume mode the vehicle is taken as already connected from the
                    // earlier run, so the connection phase is skipped and the flag is set
                    // directly.
                    healthCheckContext = healthCheckContext with { ConnectToVehicleClicked = true };
                }

                healthCheckSteps = nonDtcExecutableSteps;
                // The procedure is selected by VIN only when GTS confirmed readiness for the
                // workflow; otherwise the full step list runs and the ordinary Health Check Result
                // page is relied on.
                if (!string.IsNullOrWhiteSpace(healthCheckRunVin) && _gtsServerLoginAutomator.LastReadyForWorkflowWasConfirmed)
                {
                    try
                    {
                        var selectedHealthCheck = await EnsureHealthCheckProcedureForRunVinAsync(
                            healthCheckRunVin,
                            executionCancellation.Token);
                        await SetHealthCheckProcedureOnSelectedModuleAsync(executionCancellation.Token);
                        var capturedVin = await ExecuteStructuredHealthCheckCaptureStepAsync(
                            stepRunner,
                            stepExecutionContext!,
                            executableSteps,
                            "after",
                            executionCancellation.Token);
                        healthCheckContext = healthCheckContext with
                        {
                            VehiclePrepared = true,
                            SelectedHealthCheckProcedure = true,
                        };
                        AppendWorkflowLine(
                            "VEHICLE",
                            $"Selected technician-entered VIN {healthCheckRunVin}. GTS returned {capturedVin ?? selectedHealthCheck.ReturnedVin}; checksum {selectedHealthCheck.ReturnedVinChecksum}.");
                        // Once the procedure and the "after" capture are done here, the "before"
                        // phase steps are dropped so they do not run a second time.
                        healthCheckSteps = nonDtcExecutableSteps
                            .Where(step => !StepOptionEquals(step, "phase", "before"))
                            .ToArray();
                    }
                    catch (GtsHealthCheckProcedureSelectionException ex)
                    {
                        AppendWorkflowLine(
                            "WARN",
                            $"Guarded Health Check procedure selection stopped safely: {ex.Message}");
                        AppendWorkflowLine(
                            "WARN",
                            healthCheckContext.WorkflowCatalogFailedConservatively
                                ? "GTS did not expose a clean Vehicle & Module Information model to verify whether Check includes the MIL/DTC lamp (operation 205). Health Check and any print/export stay blocked: no blank /Numeric/i, blank /Typing/i, or ordinal workflow position is trusted."
                                : "No safe observed proof was found that the exact Health Check procedure includes the MIL/DTC lamp (operation 205). This remains a pre-report blocker until GTS exposes whether Check includes the MIL/DTC lamp.");
                        // Clears HealthCheckClicked so the merged result cannot report a Health
                        // Check from a procedure that failed the guard; the OR merge would
                        // otherwise keep a stale true.
                        healthCheckContext = healthCheckContext with
                        {
                            HealthCheckClicked = false,
                        };
                        continue;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(healthCheckRunVin))
                {
                    AppendWorkflowLine(
                        "WARN",
                        "GTS returned readiness truth yes but did not confirm the Manual Mode Execution Wizard before the fixed workflow continued. The readiness gate and execution-completion check below will use the ordinary Health Check Result page.");
                }

                // DTC Clear waits only for a ready Health Check report; a failed clear wait or a
                // not-ready report both start a new attempt instead of continuing to the resume
                // steps.
                if (pauseAfterHealthCheckForDtcClear)
                {
                    if (healthCheckContext.HealthCheckReportReady)
                    {
                        bool recoveredDtc;
                        (healthCheckContext, recoveredDtc) = await WaitForAutomaticDtcClearCompletionAsync(
                            healthCheckContext,
                            executionCancellation.Token);
                        if (!recoveredDtc)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        AppendWorkflowLine("WARN", "Health Check did not reach ready state. DTC Clear will not run.");
                        continue;
                    }
                }

                // The sequence option marks whether the step runner resumes or runs the full
                // workflow; the recorder path is added only when the recorder started.
                var resumeOptions = new Dictionary<string, string>
                {
                    ["sequence"] = resumeOnly ? "workflow_resume" : "workflow",
                    ["loginDriver"] = CdpLoginCheckBox.IsChecked == true ? "CDP" : "UIA",
                };
                if (!string.IsNullOrWhiteSpace(characterizationPath))
                {
                    resumeOptions["techInfoCharacterizationPath"] = characterizationPath;
                }

                var result = await ExecuteGtsWorkflowStepsAsync(
                    healthCheckSteps!,
                    stepExecutionContext!,
                    simulationMode,
                    1,
                    launchTarget,
                    executionCancellation.Token,
                    resumeOptions,
                    requiredReadinessRunVin: healthCheckRunVin);
                healthCheckContext = MergeGtsAutomationResults(healthCheckContext, result);
                // Only this attempt's result is checked here; the loop condition also covers
                // readiness merged from earlier steps.
                if (result.HealthCheckReportReady)
                {
                    break;
                }

                AppendWorkflowLine("WARN", "Health Check did not reach ready state. Retrying from Launch + Login.");
            }

            var finalHealthCheckContext = healthCheckContext;
            AppendCompletionChecklist(finalHealthCheckContext, "<gts preparation>");
            AppendGtsAutomationSummary(finalHealthCheckContext);
            automationCompleted = true;
            // The run counts as Workflow if any of login, vehicle preparation or a ready report
            // happened, so a partial run is kept apart from one that failed before login.
            finalRunStatus = finalHealthCheckContext.ServerLoginClicked ||
                             finalHealthCheckContext.VehiclePrepared ||
                             finalHealthCheckContext.HealthCheckReportReady
                ? RunStatus.Workflow
                : RunStatus.Error;
            await AppendGtsLoginLogAsync(
                new
                {
                    @event = "automation-result",
                    timestamp = DateTimeOffset.Now,
                    simulationMode,
                    resumeOnly,
                    pauseAfterHealthCheckForDtcClear,
                    finalHealthCheckContext.Launched,
                    finalHealthCheckContext.ServerLoginClicked,
                    finalHealthCheckContext.VehiclePrepared,
                    finalHealthCheckContext.LoginPromptDetected,
                    finalHealthCheckContext.CredentialsSubmitted,
                    finalHealthCheckContext.MfaRequired,
                    finalHealthCheckContext.MfaSubmitted,
                    finalHealthCheckContext.MfaCompleted,
                    finalHealthCheckContext.ManualMfaCompleted,
                    finalHealthCheckContext.LicenseCautionAccepted,
                    finalHealthCheckContext.ConnectToVehicleClicked,
                    finalHealthCheckContext.VehicleVinWizardDetected,
                    finalHealthCheckContext.BatteryVoltageLowWizardDetected,
                    finalHealthCheckContext.HealthCheckClicked,
                    finalHealthCheckContext.HealthCheckCompletionAccepted,
                    finalHealthCheckContext.HealthCheckReportReady,
                    finalHealthCheckContext.SelectedHealthCheckProcedure,
                    finalHealthCheckContext.WorkflowCatalogFailedConservatively,
                    finalHealthCheckContext.HealthCheckPrintClicked,
                    finalHealthCheckContext.DtcClearClicked,
                    finalHealthCheckContext.DtcClearScreenDetected,
                    finalHealthCheckContext.DtcClearCompletionConfirmed,
                });
            await SetGtsJobStateAsync("ready", nonDtcExecutableSteps.Count + " steps executed", "Launch + login (ZalmeLia)");
        }
        finally
        {
            // Cleanup only runs when a workflow was loaded; the recorder is stopped and the Login
            // button restored even when it was not.
            if (workflow is not null)
            {
                // The vehicle profile is exported only when a run directory was created, so a run
                // without a package writes no profile file.
                if (_activeGtsRunDirectory is not null)
                {
                    try
                    {
                        var knowledgePath = await _moduleKnowledgeStore.ExportVehicleFileAsync(
                            VehicleKnowledgeDirectoryPath(),
                            VehicleVinTextBox.Text.Trim());
                        if (knowledgePath is not null)
                        {
                            AppendWorkflowLine("SCAN", "Vehicle module profile saved: " + knowledgePath);
                        }
                    }
                    catch (System.OperationCanceledException)
                    {
                        // Cancellation is rethrown from finally so it is not logged as an ordinary
                        // export failure; the remaining cleanup below is then skipped.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        AppendWorkflowLine("SCAN", "Vehicle module profile export skipped: " + ex.Message);
                    }
                }

                if (executionCancellation is not null)
                {
                    executionCancellation.Cancel();
                }
                // Waits at most five seconds for executionTask after cancelling, so a capture that
                // ignores cancellation cannot hold up cleanup; in that case the task is left
                // running and only logged.
                var completedTask = await Task.WhenAny(executionTask, Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None));
                if (completedTask == executionTask)
                {
                    try
                    {
                        await executionTask;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        AppendWorkflowLine("SCAN", "Background Health Check capture stopped: " + ex.Message);
                    }
                }
                else
                {
                    AppendWorkflowLine("SCAN", "Background Health Check capture did not stop before workflow shutdown; continuing automation cleanup.");
                }

                // runId is set only after the run was stored, so a status update is never sent for
                // a run that was never added.
                if (runId is not null)
                {
                    await _coreRunStoreAdapter!.UpdateStatusAsync(runId.Value, finalRunStatus, CancellationToken.None);
                }

                await AppendGtsLoginEndAsync(automationCompleted);
            }
            if (_techInfoCharacterizationRecorder is not null)
            {
                try
                {
                    var finalCharacterizationPath = await _techInfoCharacterizationRecorder
                        .StopSessionAsync(CancellationToken.None)
                        .ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(finalCharacterizationPath))
                    {
                        AppendWorkflowLine(
                            "DIAG",
                            $"TechInfo interaction recorder saved: {finalCharacterizationPath}");
                    }
                }
                catch (Exception ex)
                {
                    AppendWorkflowLine(
                        "WARN",
                        $"Could not save TechInfo interaction recorder: {ex.Message}");
                }
            }
            // The Login button was disabled at the start; its final state comes from
            // UpdateExecuteState rather than being forced back on.
            LoginButton.IsEnabled = UpdateExecuteState();
        }
    }
}
