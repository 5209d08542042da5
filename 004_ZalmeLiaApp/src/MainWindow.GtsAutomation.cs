/*
 * Automates the diagnostic app from the main window. It runs the structured Health Check capture
 * step, reads the Health Check result, updates module knowledge, writes scan-data JSON under the
 * run's reports folder, registers it with the database, and returns a step outcome whose data
 * dictionary feeds evidence and logs. Finished steps go through RecordWorkflowStepResultAsync,
 * which archives a printed PDF into the active run directory and queues evidence keyed by sequence
 * and step kind. The vehicle-connect wizard loop shows an action panel and waits on a
 * TaskCompletionSource that the VIN submit handlers complete, repeating until the automator stops
 * reporting a VIN or battery-voltage wizard. Other helpers build login input, merge successive
 * login results, and keep the Smart Scan toggle and automation target in step with Simulation
 * Mode.
 */
using ZalmeLia.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs the compiled capture step whose "phase" option matches the given phase, ignoring case,
    /// and returns the VIN from that step's run data. A null context returns null before any lookup
    /// or logging. When no step matches, a skip event is logged and null is returned, so callers
    /// get null both for "not run" and for "ran but no VIN".
    /// </summary>
    private async Task<string?> ExecuteStructuredHealthCheckCaptureStepAsync(
        GtsWorkflowStepRunner stepRunner,
        GtsWorkflowStepExecutionContext? stepExecutionContext,
        IReadOnlyList<CustomWorkflowExecutableStep> executableSteps,
        string? phase,
        CancellationToken cancellationToken)
    {
        if (stepExecutionContext is null)
        {
            return null;
        }

        // FirstOrDefault takes the first match in list order, so later steps of the same kind and
        // phase are never run by this method.
        var step = executableSteps.FirstOrDefault(candidate =>
            candidate.Kind == CustomWorkflowExecutableStepKind.CaptureStructuredHealthCheckData &&
            StepOptionEquals(candidate, "phase", phase!));
        if (step is null)
        {
            await AppendGtsLoginLogAsync(
                new
                {
                    @event = "workflow-step-skipped",
                    timestamp = DateTimeOffset.Now,
                    stepKind = CustomWorkflowExecutableStepKind.CaptureStructuredHealthCheckData.ToString(),
                    phase,
                    reason = "No matching structured Health Check capture child step was compiled for this workflow.",
                });
            return null;
        }

        // The progress recorder name uses the sequence padded to three digits. For example,
        // sequence 4 gives "workflow-step-004-" followed by the sanitized kind, the same shape
        // CreateWorkflowStepEvidenceId builds from the finished record.
        var run = await stepRunner.ExecuteAsync(
            step,
            stepExecutionContext,
            CreateGtsProgressRecorder($"workflow-step-{step.Sequence:000}-{ReportFileManager.SanitizeFileName(step.Kind.ToString())}"),
            cancellationToken);
        // Recording comes before the VIN lookup, so the result is logged and queued as evidence
        // even when the run data carries no VIN.
        await RecordWorkflowStepResultAsync(run, cancellationToken);
        return run.Data.TryGetValue("vin", out var vin) ? vin : null;
    }

    /// <summary>
    /// Reads the Health Check result and turns it into a step outcome with one of three statuses.
    /// It is Blocked when the reader reports nothing captured, Error when a non-cancellation
    /// exception escapes, and Succeeded otherwise. Side effects after a successful read (module
    /// knowledge, JSON files, database registration) fail softly, so a success can still carry
    /// fileRegistered False or no raw envelope path. Cancellation is rethrown at every level and is
    /// never turned into an outcome.
    /// </summary>
    private async Task<GtsWorkflowStepExecutionOutcome> CaptureHealthCheckScanDataAsync(
        Guid runId,
        string runDirectory,
        string? phase,
        CancellationToken cancellationToken)
    {
        try
        {
            var capture = await new GtsHealthCheckResultReader().ReadAsync(cancellationToken);
            // An uncaptured result stops here: no knowledge update and no files, and the data
            // holds only captured, source and reason.
            if (!capture.IsCaptured)
            {
                AppendWorkflowLine("SCAN", $"Structured scan capture unavailable: {capture.Message}");
                return new GtsWorkflowStepExecutionOutcome(
                    GtsWorkflowStepExecutionStatus.Blocked,
                    $"Structured scan capture unavailable: {capture.Message}",
                    new Dictionary<string, string>
                    {
                        ["captured"] = false.ToString(CultureInfo.InvariantCulture),
                        ["source"] = capture.Source,
                        ["reason"] = capture.Message,
                    });
            }

            AppendWorkflowLine(
                "SCAN",
                $"Captured {capture.Dtcs.Count} DTC(s) across {capture.Modules.Count} module(s) from the Health Check Result.");

            // The module knowledge update is best-effort. Any failure other than cancellation is
            // logged under SCAN and the capture carries on to the file writes.
            try
            {
                // The signed license id decides the sync owner. When it can't be resolved, the
                // record is still saved with a null owner and the error text is logged instead of
                // starting a sync.
                var syncIdentityResolved = TryGetSignedLicenseId(
                    _storedLicense,
                    out var syncOwnerId,
                    out var syncIdentityError);
                var profile = await _moduleKnowledgeStore.RecordCaptureAsync(
                    capture.Vehicle,
                    capture.Modules,
                    capture.Source,
                    cancellationToken,
                    syncIdentityResolved ? syncOwnerId : null);
                if (profile is not null)
                {
                    AppendWorkflowLine("SCAN", $"Module knowledge updated: {profile.Year} {profile.Make} {profile.Model} now lists {profile.Modules.Count} module(s).");
                    if (syncIdentityResolved)
                    {
                        // The sync task is started without being awaited, so this step returns
                        // without waiting for the upload, and the upload's result does not change
                        // the step status.
                        _ = TrySyncModuleKnowledgeAsync("Health Check capture");
                    }
                    else
                    {
                        AppendWorkflowLine("SYNC", "Module knowledge saved locally; cloud upload was not assigned: " + syncIdentityError);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppendWorkflowLine("SCAN", "Module knowledge update skipped: " + ex.Message);
            }

            // With no run directory, nothing is written or registered, and the outcome reports
            // fileRegistered False with no scanDataPath key.
            if (string.IsNullOrWhiteSpace(runDirectory))
            {
                return new GtsWorkflowStepExecutionOutcome(
                    GtsWorkflowStepExecutionStatus.Succeeded,
                    capture.Message,
                    CreateCaptureData(capture, scanDataPath: null, fileRegistered: false));
            }

            var scanData = new ScanData(
                runId,
                capture.Vehicle,
                capture.Modules,
                capture.Dtcs,
                Array.Empty<string>(),
                Array.Empty<string>())
            {
                HealthCheckFields = capture.HealthCheckFields,
            };
            var reportsDirectory = Path.Combine(runDirectory, "reports");
            // The phase is trimmed and lowercased, and spaces become hyphens. For example, " Pre
            // Scan " becomes "pre-scan" and the file is scan-data-pre-scan.json. A null or blank
            // phase writes only scan-data.json.
            var phaseToken = string.IsNullOrWhiteSpace(phase) ? null : phase.Trim().ToLowerInvariant().Replace(' ', '-');
            var scanDataPath = phaseToken is null
                ? Path.Combine(reportsDirectory, "scan-data.json")
                : Path.Combine(reportsDirectory, $"scan-data-{phaseToken}.json");
            await _reportFileManager.WriteJsonAsync(scanDataPath, scanData, cancellationToken);
            // With a phase, the same data is also written to scan-data.json, so that file holds
            // the most recent capture after each phased run.
            if (phaseToken is not null)
            {
                await _reportFileManager.WriteJsonAsync(Path.Combine(reportsDirectory, "scan-data.json"), scanData, cancellationToken);
            }

            AppendWorkflowLine("SCAN", $"Saved structured scan data: {scanDataPath}");
            // The raw envelope is optional. It is named scan-data-raw-{phase}.json, or
            // scan-data-raw-latest.json when there is no phase, and any write error other than
            // cancellation only drops its path from the outcome.
            string? rawEnvelopePath = null;
            if (!string.IsNullOrWhiteSpace(capture.RawJson))
            {
                try
                {
                    rawEnvelopePath = Path.Combine(reportsDirectory, $"scan-data-raw-{phaseToken ?? "latest"}.json");
                    // The folder is created here because this write goes through File directly
                    // rather than through the report file manager.
                    Directory.CreateDirectory(reportsDirectory);
                    await File.WriteAllTextAsync(rawEnvelopePath, capture.RawJson, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    rawEnvelopePath = null;
                }
            }

            // Only the phase-specific (or plain) file is registered, under a name matching its
            // file name without extension; the extra scan-data.json copy for a phase is not
            // registered. A registration failure keeps the step Succeeded but sets fileRegistered
            // to False.
            var fileRegistered = true;
            try
            {
                await _database.AddFileAsync(
                    runId,
                    phaseToken is null ? "scan-data" : $"scan-data-{phaseToken}",
                    scanDataPath,
                    cancellationToken);
            }
            catch
            {
                fileRegistered = false;
            }

            // rawEnvelopePath and phase are added after CreateCaptureData, so each key appears
            // only when it has a value.
            var data = CreateCaptureData(capture, scanDataPath, fileRegistered);
            if (rawEnvelopePath is not null)
            {
                data["rawEnvelopePath"] = rawEnvelopePath;
            }
            if (phaseToken is not null)
            {
                data["phase"] = phaseToken;
            }

            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Succeeded,
                capture.Message,
                data);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Errors during the read or the JSON writes end up here. The outcome message holds the
            // exception text, and the data holds only captured False and the exception type name.
            AppendWorkflowLine("SCAN", $"Structured scan capture failed: {ex.Message}");
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Error,
                $"Structured scan capture failed: {ex.Message}",
                new Dictionary<string, string>
                {
                    ["captured"] = false.ToString(CultureInfo.InvariantCulture),
                    ["exceptionType"] = ex.GetType().Name,
                });
        }
    }

    /// <summary>
    /// Walks up from the event source, the source itself included, and returns true at the first
    /// Button, TextBox, ComboBox, CheckBox, RadioButton or ListBox it meets. A source that isn't a
    /// DependencyObject returns false at once.
    /// </summary>
    private static bool IsInteractiveCompactSource(object source)
    {
        var current = source as DependencyObject;
        while (current is not null)
        {
            if (current is Button or TextBox or ComboBox or CheckBox or RadioButton or ListBox)
            {
                return true;
            }

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D elements, so non-visual
            // elements such as text content fall back to their logical parent. The walk ends when
            // no parent is found.
            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    /// <summary>
    /// True only when the step has the key and its value equals the expected text ignoring case;
    /// for example, option "PRE" matches expected "pre", and a missing key gives false.
    /// </summary>
    private static bool StepOptionEquals(CustomWorkflowExecutableStep executableStep, string key, string expected) =>
        executableStep.Options.TryGetValue(key, out var actual) &&
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Flattens a step record into string evidence: the fixed fields first, then every run data
    /// entry prefixed with "data.". A data key such as "status" becomes "data.status" and cannot
    /// overwrite the record's own status. Because keys ignore case, two data keys that differ only
    /// in case end up as one entry holding the later value.
    /// </summary>
    private static Dictionary<string, string> CreateWorkflowStepEvidenceData(GtsWorkflowStepExecutionRecord run)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sequence"] = run.Sequence.ToString(CultureInfo.InvariantCulture),
            ["parentStepNumber"] = run.ParentStepNumber.ToString(CultureInfo.InvariantCulture),
            ["parentStepKind"] = run.ParentStepKind.ToString(),
            ["stepKind"] = run.StepKind.ToString(),
            ["status"] = run.Status.ToString(),
            ["requiresDesktopLock"] = run.RequiresDesktopLock.ToString(CultureInfo.InvariantCulture),
            ["isVehicleWriteOperation"] = run.IsVehicleWriteOperation.ToString(CultureInfo.InvariantCulture),
        };
        foreach (var pair in run.Data)
        {
            data["data." + pair.Key] = pair.Value;
        }

        return data;
    }

    /// <summary>
    /// Folds a later login automation result into an earlier one. Progress flags stay true once
    /// either result set them, nullable values prefer the latest and fall back to the earlier one,
    /// and evidence is merged by the automator. The VIN-wizard and low-battery flags come only from
    /// the latest result, so a wizard seen earlier but no longer detected reads false after the
    /// merge. Any field not listed comes from the latest result through the with expression.
    /// </summary>
    private static GtsServerLoginResult MergeGtsAutomationResults(
        GtsServerLoginResult previous,
        GtsServerLoginResult latest)
    {
        var mergedEvidence = GtsServerLoginAutomator.MergeAutomationEvidence(previous.Evidence, latest.Evidence);
        return latest with
        {
            Launched = previous.Launched || latest.Launched,
            ServerLoginClicked = previous.ServerLoginClicked || latest.ServerLoginClicked,
            LoginPromptDetected = previous.LoginPromptDetected || latest.LoginPromptDetected,
            LaunchTarget = latest.LaunchTarget ?? previous.LaunchTarget,
            Evidence = mergedEvidence,
            CredentialsSubmitted = previous.CredentialsSubmitted || latest.CredentialsSubmitted,
            MfaRequired = previous.MfaRequired || latest.MfaRequired,
            MfaSubmitted = previous.MfaSubmitted || latest.MfaSubmitted,
            MfaCompleted = previous.MfaCompleted || latest.MfaCompleted,
            ManualMfaCompleted = previous.ManualMfaCompleted || latest.ManualMfaCompleted,
            LicenseCautionAccepted = previous.LicenseCautionAccepted || latest.LicenseCautionAccepted,
            ConnectToVehicleClicked = previous.ConnectToVehicleClicked || latest.ConnectToVehicleClicked,
            VehicleVinWizardDetected = latest.VehicleVinWizardDetected,
            BatteryVoltageLowWizardDetected = latest.BatteryVoltageLowWizardDetected,
            HealthCheckClicked = previous.HealthCheckClicked || latest.HealthCheckClicked,
            HealthCheckCompletionAccepted = previous.HealthCheckCompletionAccepted || latest.HealthCheckCompletionAccepted,
            HealthCheckPrintClicked = previous.HealthCheckPrintClicked || latest.HealthCheckPrintClicked,
            DtcClearClicked = previous.DtcClearClicked || latest.DtcClearClicked,
            DtcClearReceipt = latest.DtcClearReceipt ?? previous.DtcClearReceipt,
        };
    }

    /// <summary>
    /// Logs and queues "after" evidence for each finished step. For a successful Health Check
    /// print, it first tries to copy the reported PDF into the active run's reports folder and
    /// register it. It throws before doing anything if cancellation was already requested.
    /// </summary>
    private async Task RecordWorkflowStepResultAsync(GtsWorkflowStepExecutionRecord run, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The copy runs only when the print step succeeded, its reportPath exists on disk, and
        // both an active run directory and run id are set. Otherwise the PDF stays where it is and
        // nothing is registered.
        if (run.StepKind == CustomWorkflowExecutableStepKind.PrintHealthCheckReport &&
            run.Status == GtsWorkflowStepExecutionStatus.Succeeded &&
            run.Data.TryGetValue("reportPath", out var pdfPath) &&
            File.Exists(pdfPath) &&
            _activeGtsRunDirectory is { } runDirectory &&
            _activeGtsRunId is { } activeRunId)
        {
            try
            {
                var reportsDirectory = Path.Combine(runDirectory, "reports");
                Directory.CreateDirectory(reportsDirectory);
                var reportPath = Path.Combine(reportsDirectory, Path.GetFileName(pdfPath));
                // Full paths are compared ignoring case, so a PDF already inside the reports
                // folder is registered without being copied onto itself.
                if (!string.Equals(Path.GetFullPath(pdfPath), Path.GetFullPath(reportPath), StringComparison.OrdinalIgnoreCase))
                {
                    // With overwrite false, an existing file of the same name throws; the catch
                    // below turns that into a WARN line and the file is not registered.
                    File.Copy(pdfPath, reportPath, overwrite: false);
                }
                // Registration uses CancellationToken.None, so the step's token cannot stop it
                // once the copy has been made.
                await _database.AddFileAsync(activeRunId, "health-check-pdf", reportPath, CancellationToken.None);
            }
            catch (Exception ex)
            {
                AppendWorkflowLine(
                    "WARN",
                    $"PDF saved to {pdfPath}, but the run-history copy could not be saved: {ex.Message}");
            }
        }

        var stepEvidenceId = CreateWorkflowStepEvidenceId(run);
        QueueGtsStepEvidence(stepEvidenceId, "after", run.Message, CreateWorkflowStepEvidenceData(run));
        await AppendGtsLoginLogAsync(
            new
            {
                @event = "workflow-step-result",
                timestamp = DateTimeOffset.Now,
                run.Sequence,
                run.ParentStepId,
                run.ParentStepNumber,
                run.ParentStepKind,
                run.StepKind,
                run.DisplayName,
                status = run.Status.ToString(),
                run.Message,
                run.Options,
                run.Data,
            });
    }

    /// <summary>
    /// Sequence 12 of kind PrintHealthCheckReport gives "workflow-step-012-" plus the sanitized
    /// kind name; sequences above 999 keep all their digits.
    /// </summary>
    private static string CreateWorkflowStepEvidenceId(GtsWorkflowStepExecutionRecord run) =>
        $"workflow-step-{run.Sequence:000}-{ReportFileManager.SanitizeFileName(run.StepKind.ToString())}";

    /// <summary>
    /// Builds the base outcome data with case-insensitive keys. Booleans and counts use invariant
    /// culture, so they read as True/False and plain digits. vin and scanDataPath are added only
    /// when they are not blank.
    /// </summary>
    private static Dictionary<string, string> CreateCaptureData(
        GtsHealthCheckResultCapture capture,
        string? scanDataPath,
        bool fileRegistered)
    {
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["captured"] = capture.IsCaptured.ToString(CultureInfo.InvariantCulture),
            ["source"] = capture.Source,
            ["moduleCount"] = capture.Modules.Count.ToString(CultureInfo.InvariantCulture),
            ["dtcCount"] = capture.Dtcs.Count.ToString(CultureInfo.InvariantCulture),
            ["fileRegistered"] = fileRegistered.ToString(CultureInfo.InvariantCulture),
        };
        if (!string.IsNullOrWhiteSpace(capture.Vehicle.Vin))
        {
            data["vin"] = capture.Vehicle.Vin;
        }
        if (!string.IsNullOrWhiteSpace(scanDataPath))
        {
            data["scanDataPath"] = scanDataPath;
        }

        return data;
    }

    /// <summary>
    /// Returns login input for the automator, or null when no usable credentials exist. In
    /// simulation mode it returns the demo simulator username and password with the selected login
    /// kind and never reads the text boxes.
    /// </summary>
    private ZalmeLia.Core.SelrozoLoginInput? BuildSelrozoLoginInput(bool simulationMode)
    {
        if (simulationMode)
        {
            var demoKind = SelectedSelrozoLoginKind;
            AppendWorkflowLine(
                "DIAG",
                $"Using demo simulator credentials for {DemoSimulatorUsername} ({SelrozoLoginKindInfo.DisplayName(demoKind)}).");
            return new SelrozoLoginInput(DemoSimulatorUsername, DemoSimulatorPassword, demoKind);
        }

        // The username is trimmed but the password is used as stored. If either is blank, the
        // method returns null and the log says the login will stop at the prompt.
        var username = SelrozoUsernameTextBox.Text.Trim();
        var password = CurrentSelrozoPassword;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            AppendWorkflowLine("DIAG", "No complete OEM username/password entered. Launch/login will stop at the login prompt.");
            return null;
        }

        // Only the two dealer kinds get an extra DIAG line; the selected kind is passed into the
        // input unchanged.
        var kind = SelectedSelrozoLoginKind;
        if (kind == SelrozoLoginKind.DealerSet)
        {
            AppendWorkflowLine(
                "DIAG",
                "Dealer User (SET Login) selected - automation clicks the SET Login link and signs in through SET Dealer Daily; a verification code, if prompted, is entered manually.");
        }
        else if (kind == SelrozoLoginKind.DealerUser1)
        {
            AppendWorkflowLine(
                "DIAG",
                "Dealer User 1 selected - automation sets the GTS start-page login type to 'US Dealer 1' before Server Login, then signs in through the standard TechInfo login.");
        }

        return new SelrozoLoginInput(username, password, kind);
    }

    /// <summary>
    /// Keeps the Smart Scan toggle in step with Simulation Mode. While simulation is checked, the
    /// toggle is forced on, a running scan loop is cancelled, and the user's earlier choice is
    /// saved once. When simulation is unchecked after such an override, that choice (or the stored
    /// app setting) is restored. Nothing happens while either Smart Scan control is null.
    /// </summary>
    private void ApplySimulationModeDemoDefaults()
    {
        if (SmartScanToggle is null || SmartScanStatusText is null)
        {
            return;
        }

        if (SimulationModeCheckBox.IsChecked == true)
        {
            // The user's setting is saved only when the override starts, so calling this again
            // while simulation stays on does not replace it with the forced true.
            if (!_smartScanSimulationVisualOverride)
            {
                _smartScanUserSettingBeforeSimulation = SmartScanToggle.IsChecked == true;
            }

            _smartScanSimulationVisualOverride = true;
            if (_smartScanLoopRunning)
            {
                _smartScanCancellation?.Cancel();
            }

            SetSmartScanToggleSilently(true);
            SmartScanStatusText.Text = "Smart scan is on for demo mode.";
            UpdateExecuteState();
            // The SMART log line is skipped while shell state is being loaded.
            if (!_loadingShellState)
            {
                AppendWorkflowLine(
                    "SMART",
                    "Simulation Mode shows Smart Scan enabled for the demo without probing vehicle voltage.");
            }

            return;
        }

        // Leaving simulation without an active override changes nothing, so the user's toggle is
        // left as it is.
        if (!_smartScanSimulationVisualOverride)
        {
            return;
        }

        _smartScanSimulationVisualOverride = false;
        // With no saved value, the stored app setting decides. The saved value is then cleared so
        // the next override captures a fresh one.
        var restored = _smartScanUserSettingBeforeSimulation ?? _appSettings.SmartScanEnabled;
        _smartScanUserSettingBeforeSimulation = null;
        SetSmartScanToggleSilently(restored);
        // Restoring on hands the status text to the monitor update; restoring off sets the text
        // directly.
        if (restored)
        {
            UpdateSmartScanMonitor();
        }
        else
        {
            SmartScanStatusText.Text = "Smart scan is off.";
        }
        UpdateExecuteState();
    }

    /// <summary>
    /// Sets the toggle while _updatingSmartScanChecks is true, and the finally resets the flag even
    /// if the assignment throws, so code reading the flag can tell this change from a user click.
    /// </summary>
    private void SetSmartScanToggleSilently(bool isChecked)
    {
        _updatingSmartScanChecks = true;
        try
        {
            SmartScanToggle!.IsChecked = isChecked;
        }
        finally
        {
            _updatingSmartScanChecks = false;
        }
    }

    /// <summary>
    /// Points the login automator at the local demo simulator when simulation resolves true, and
    /// clears the override and release values otherwise. It then updates the target label, and
    /// writes a TARGET log line only when writeEvent is true. The checkbox value passes through the
    /// request gate, which decides the effective mode.
    /// </summary>
    private void UpdateAutomationTarget(bool writeEvent)
    {
        var simulationMode = _automationRequestGate.ResolveSimulationMode(SimulationModeCheckBox.IsChecked == true);
        var useCdp = CdpLoginCheckBox.IsChecked == true;
        _gtsServerLoginAutomator.LaunchTargetOverride = simulationMode
            ? "http://127.0.0.1:35005/demo/start.html?gtsVersion=2026.03.002.02&dtcSecondPrompt=1"
            : null;
        _gtsServerLoginAutomator.SimulationGtsRelease = simulationMode ? "2026.03.002.02" : null;

        var targetText = simulationMode ? "Target: demo simulator (local)" : "Target: diagnostic shortcut";
        // The label joins the target with the login driver chosen by the CDP checkbox.
        AutomationTargetText.Text = targetText + " | Login driver: " + (useCdp ? "CDP (preferred)" : "UI Automation (legacy)");
        if (writeEvent)
        {
            AppendWorkflowLine(
                "TARGET",
                simulationMode
                    ? $"Simulation Mode enabled. Launch and Login will target the demo simulator with {(useCdp ? "CDP" : "UI Automation")} login."
                    : $"Simulation Mode disabled. Launch and Login will target the diagnostic shortcut with {(useCdp ? "CDP" : "UI Automation")} login.");
        }
    }

    /// <summary>
    /// Loops over the vehicle-connect wizard until the automator stops reporting both the VIN
    /// wizard and the low-battery wizard. Each pass shows the action panel and waits for the user.
    /// Pause returns null without calling the automator, SubmitVin types the VIN and clicks Next,
    /// and any other choice clicks Cancel and retries Connect to Vehicle. If a wizard is still
    /// reported, the next pass uses battery mode when the low-battery wizard was seen and VIN mode
    /// otherwise.
    /// </summary>
    private async Task<GtsServerLoginResult> HandleVehicleConnectionWizardAsync(
        bool batteryVoltageMode,
        CancellationToken cancellationToken)
    {
        string? currentVehicleWarningMessage = null;

        while (true)
        {
            // The VIN section is hidden in battery-voltage mode, so there the user can only pause
            // or retry.
            var choice = await ShowVehicleActionPanelAsync(currentVehicleWarningMessage, showVinSection: !batteryVoltageMode, cancellationToken);
            if (choice == VehicleConnectionWizardChoice.PauseAutomation)
            {
                AppendWorkflowLine("VEHICLE", batteryVoltageMode
                    ? "Automation paused at the battery voltage warning for manual correction in the diagnostic app."
                    : "Automation paused at the Vehicle Connect popup for manual correction in the diagnostic app.");
                return null!;
            }

            if (choice == VehicleConnectionWizardChoice.SubmitVin)
            {
                AppendWorkflowLine("VEHICLE", "Typing the entered VIN into the Vehicle Connect popup and clicking Next.");
                CollapseToCompactMode("Automation running", "Typing VIN into the diagnostic app and clicking Next.");
                QueueGtsStepEvidence("vehicle-vin-submit", "before", "Typing VIN into the diagnostic app and clicking Next.");
                // The VIN comes from _inlineVehicleVin, which SubmitVehicleVin stores after
                // validation and before it completes the wait.
                var vinResult = await _gtsServerLoginAutomator.SubmitVehicleVinAndContinueAsync(
                    _inlineVehicleVin,
                    CreateGtsProgressRecorder("vehicle-vin-submit"),
                    null,
                    cancellationToken);
                await AppendGtsAutomationResultAsync("vehicle-vin-submit", vinResult);
                AppendWorkflowLine(
                    vinResult.VehicleVinWizardDetected || vinResult.BatteryVoltageLowWizardDetected ? "VEHICLE" : "DIAG",
                    vinResult.Message);
                QueueGtsStepEvidence("vehicle-vin-submit", "after", vinResult.Message);
                // For example, a VIN submit that lands on the low-battery warning sets
                // batteryVoltageMode to true and loops. The next panel then hides the VIN section
                // and shows that result's message.
                if (vinResult.VehicleVinWizardDetected || vinResult.BatteryVoltageLowWizardDetected)
                {
                    batteryVoltageMode = vinResult.BatteryVoltageLowWizardDetected;
                    currentVehicleWarningMessage = vinResult.Message;
                    continue;
                }

                return vinResult;
            }

            AppendWorkflowLine("VEHICLE", batteryVoltageMode
                ? "User corrected the battery/connection issue. Clicking Cancel on the battery voltage warning and retrying Connect to Vehicle."
                : "User corrected connection/key/battery/DLC issue. Clicking Cancel in the diagnostic app and retrying Connect to Vehicle.");
            CollapseToCompactMode("Automation running", "Clicking Cancel in the diagnostic app and retrying vehicle connection.");
            // Evidence and recorder names follow the mode the panel was shown in, not the mode the
            // retry ends in.
            QueueGtsStepEvidence(
                batteryVoltageMode ? "vehicle-battery-retry-connect" : "vehicle-vin-retry-connect",
                "before",
                "Clicking Cancel in the diagnostic app and retrying vehicle connection.");
            var retryResult = await _gtsServerLoginAutomator.RetryConnectToVehicleFromVinWizardAsync(
                CreateGtsProgressRecorder(batteryVoltageMode ? "vehicle-battery-retry-connect" : "vehicle-vin-retry-connect"),
                null,
                cancellationToken);
            await AppendGtsAutomationResultAsync(
                batteryVoltageMode ? "vehicle-battery-retry-connect" : "vehicle-vin-retry-connect",
                retryResult);
            AppendWorkflowLine(
                retryResult.VehicleVinWizardDetected || retryResult.BatteryVoltageLowWizardDetected ? "VEHICLE" : "DIAG",
                retryResult.Message);
            QueueGtsStepEvidence(
                batteryVoltageMode ? "vehicle-battery-retry-connect" : "vehicle-vin-retry-connect",
                "after",
                retryResult.Message);

            if (!retryResult.VehicleVinWizardDetected && !retryResult.BatteryVoltageLowWizardDetected)
            {
                return retryResult;
            }

            batteryVoltageMode = retryResult.BatteryVoltageLowWizardDetected;
            currentVehicleWarningMessage = retryResult.Message;
        }
    }

    /// <summary>
    /// Shows the vehicle panel in both layouts, focuses the control the user most likely needs, and
    /// waits until a handler completes _vehicleActionCompletion. Cancelling the token cancels the
    /// wait and makes the await throw. In every case, the finally hides both panels, clears the VIN
    /// errors and drops the completion source.
    /// </summary>
    private async Task<VehicleConnectionWizardChoice> ShowVehicleActionPanelAsync(
        string? statusMessage,
        bool showVinSection,
        CancellationToken cancellationToken)
    {
        InlineVinSection.Visibility = showVinSection ? Visibility.Visible : Visibility.Collapsed;
        CompactVinSection.Visibility = showVinSection ? Visibility.Visible : Visibility.Collapsed;
        InlineVehicleNewerHeading.Visibility = showVinSection ? Visibility.Visible : Visibility.Collapsed;
        CompactVehicleNewerHeading.Visibility = showVinSection ? Visibility.Visible : Visibility.Collapsed;
        VehicleActionPanel.Header = showVinSection
            ? "Vehicle Connect - Input Required"
            : "Vehicle Connect - Battery Voltage Warning";
        // A message from the automator replaces the default intro text, and the same text goes to
        // the compact detail line.
        var introText = statusMessage
            ?? (showVinSection
                ? "The diagnostic app opened the Vehicle Connect popup and is asking for a VIN."
                : "The diagnostic app warns the battery voltage is less than 8 V. ECU data such as DTCs and Learning Values may be cleared without sufficient voltage.");
        InlineVehicleIntroText.Text = introText;
        VehicleActionPanel.Visibility = Visibility.Visible;
        CompactVehiclePanel.Visibility = Visibility.Visible;
        CompactStatusText.Text = showVinSection ? "Vehicle input required" : "Battery voltage warning";
        CompactDetailText.Text = introText;
        // In compact mode the page stays as it is; otherwise the workflows page is shown so the
        // inline panel can be seen.
        if (!_compactMode)
        {
            NavigateToWorkflowsPage();
        }
        Show();
        Activate();
        // Battery mode focuses the retry button and VIN mode focuses the VIN box, each in the
        // layout that is active.
        var focusTarget = !showVinSection
            ? (Control)(_compactMode ? CompactRetryButton : InlineRetryButton)
            : _compactMode
                ? CompactVinTextBox
                : InlineVinTextBox;
        // Focus is set at Input priority through the dispatcher after Show and Activate. A text
        // box also gets its text selected, so typing replaces an old VIN.
        await Dispatcher.InvokeAsync(() =>
        {
            focusTarget.Focus();
            if (focusTarget is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
        // The source is created only after focus is set, so a VIN submitted before this point is
        // validated and stored but completes nothing. RunContinuationsAsynchronously keeps the
        // rest of the wizard loop from running inside the click handler that calls TrySetResult.
        _vehicleActionCompletion = new TaskCompletionSource<VehicleConnectionWizardChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Disposing the registration when the wait ends stops a later cancellation from
            // reaching this completion source.
            using var registration = cancellationToken.Register(() => _vehicleActionCompletion.TrySetCanceled(cancellationToken));
            return await _vehicleActionCompletion.Task;
        }
        finally
        {
            VehicleActionPanel.Visibility = Visibility.Collapsed;
            CompactVehiclePanel.Visibility = Visibility.Collapsed;
            InlineVinErrorText.Text = string.Empty;
            CompactVinErrorText.Text = string.Empty;
            _vehicleActionCompletion = null;
        }
    }

    /// <summary>
    /// Trims and uppercases the input, so lowercase letters are accepted and stored uppercase. The
    /// result must be exactly 17 characters, each a letter or digit by char.IsLetterOrDigit;
    /// otherwise the same error shows in both layouts and the wizard keeps waiting.
    /// </summary>
    private void SubmitVehicleVin(string rawVin)
    {
        var vin = rawVin.Trim().ToUpperInvariant();
        if (vin.Length != 17 || !vin.All(char.IsLetterOrDigit))
        {
            InlineVinErrorText.Text = "Enter a 17-character VIN using letters and numbers.";
            CompactVinErrorText.Text = "Enter a 17-character VIN using letters and numbers.";
            return;
        }

        _inlineVehicleVin = vin;
        ClearVehicleVinErrors();
        // TrySetResult ignores a repeat submit once the wait has already been completed.
        _vehicleActionCompletion?.TrySetResult(VehicleConnectionWizardChoice.SubmitVin);
    }

    private void ClearVehicleVinErrors()
    {
        InlineVinErrorText.Text = string.Empty;
        CompactVinErrorText.Text = string.Empty;
    }

    private void InlineSubmitVin_Click(object sender, RoutedEventArgs e)
    {
        SubmitVehicleVin(InlineVinTextBox.Text);
    }

    private void CompactSubmitVin_Click(object sender, RoutedEventArgs e)
    {
        SubmitVehicleVin(CompactVinTextBox.Text);
    }

    /// <summary>
    /// Only Enter submits; other keys pass through, and the event is not marked handled.
    /// </summary>
    private void InlineVinTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SubmitVehicleVin(InlineVinTextBox.Text);
        }
    }
}
