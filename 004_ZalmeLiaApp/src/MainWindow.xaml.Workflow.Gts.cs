/*
 * Supports GTS login automation runs and vehicle voltage monitoring. Progress messages from the
 * login helper update the step text and workflow log, may queue evidence capture, and are appended
 * as redacted JSON lines to a global log and to the active run directory. Evidence is recorded on
 * the thread pool with an optional completion callback, and log appends are serialized by a
 * semaphore with limited retries. A Smart Scan loop polls voltage every five seconds and starts
 * the armed scan after two consecutive qualifying reads, once per disconnect. A separate monitor
 * loop stops its own hardware reads while Smart Scan is probing, and every read is capped at 15
 * seconds and may fall back to reading voltage from the GTS screen.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalmeLia.Core;

namespace ZalmeLia.App;

public partial class MainWindow
{
    private Progress<string> CreateGtsProgressRecorder(string stepId)
    {
        // Progress<T> runs this handler on the synchronization context captured when it is
        // constructed, so creating it on the UI thread lets the handler set StepText directly.
        return new Progress<string>(message =>
        {
            StepText.Text = message;
            AppendWorkflowLine("AUTO", message);
            QueueGtsProgressEvidenceIfNeeded(stepId, message);
            // The write is fire-and-forget; AppendGtsLoginLogAsync catches its own serialization
            // and write failures.
            _ = AppendGtsLoginLogAsync(new
            {
                type = "progress",
                time = DateTimeOffset.Now,
                stepId,
                message
            });
        });
    }

    private void QueueGtsProgressEvidenceIfNeeded(string progressStepId, string message)
    {
        if (IsGtsTopLevelPromptCaptureOnlyProgress(message))
        {
            // Only the first capture-only row is the exact owner-linked top-level prompt.
            if (Interlocked.CompareExchange(ref _gtsTopLevelPromptEvidenceState, 1, 0) == 0)
            {
                // The generation is captured so that a completion arriving after the generation
                // has changed leaves the state alone.
                var evidenceRunGeneration = Volatile.Read(ref _gtsEvidenceRunGeneration);
                QueueGtsStepEvidence(
                    "gts-loader-top-level-prompt",
                    "capture-only",
                    message,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["progressStepId"] = progressStepId,
                        ["topology"] = "exact-owner-linked-top-level",
                        ["actionDispatched"] = false.ToString(),
                        ["automaticCloseOrRelaunchAllowed"] = false.ToString(),
                        ["semanticContractPromoted"] = false.ToString()
                    },
                    captureScreenshot: false,
                    completed: succeeded =>
                    {
                        if (Volatile.Read(ref _gtsEvidenceRunGeneration) == evidenceRunGeneration)
                        {
                            // A failed capture resets the state to 0, so the next capture-only
                            // message tries again; a success sets 2 and stops further captures.
                            Volatile.Write(
                                ref _gtsTopLevelPromptEvidenceState,
                                succeeded ? 2 : 0);
                        }
                    });
            }
            return;
        }

        if (IsGtsLaunchRecoveryProgress(message))
        {
            // Recovery evidence is queued for every matching message, with no deduplication.
            QueueGtsStepEvidence(
                "gts-launch-recovery",
                "recovery",
                message,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["progressStepId"] = progressStepId
                });
            return;
        }

        // Anomaly evidence is queued at most once while _gtsLoaderAnomalyEvidenceQueued stays set;
        // nothing in this method clears the flag.
        if (_gtsLoaderAnomalyEvidenceQueued || !IsGtsLoaderAnomalyProgress(message))
        {
            return;
        }

        _gtsLoaderAnomalyEvidenceQueued = true;
        QueueGtsStepEvidence(
            "gts-loader-anomaly",
            "diagnostic",
            message,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["progressStepId"] = progressStepId,
                ["reason"] = "loader-retry-visible-without-normal-loading-status"
            });
    }

    private void QueueGtsStepEvidence(
        string stepId,
        string phase,
        string message,
        IReadOnlyDictionary<string, string>? data = null,
        bool captureUiSnapshot = false,
        int maxUiElementsPerWindow = 300,
        bool captureScreenshot = true,
        Action<bool>? completed = null)
    {
        // The recorder is read into a local so a later change to the field does not affect this
        // call.
        var recorder = _gtsEvidenceRecorder;
        if (recorder is null)
        {
            // With no recorder, the callback reports failure at once, which returns the top-level
            // prompt state to 0.
            completed?.Invoke(false);
            return;
        }

        // The data is copied before the background task runs, so later changes by the caller are
        // not seen; the copy's keys compare case-insensitively.
        var dataSnapshot = data is null
            ? null
            : data.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase);

        // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values, out
        // of the background task; disposing the handle restores flow once Task.Run returns.
        using var flowControl = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(async () =>
        {
            var succeeded = false;
            try
            {
                var result = await recorder.RecordStepAsync(
                    stepId,
                    phase,
                    message,
                    dataSnapshot,
                    captureUiSnapshot,
                    maxUiElementsPerWindow,
                    captureScreenshot);
                succeeded = result.Success;
                // Uses the detail of the final recorded step and appends the session manifest path
                // when there is one.
                var detail = string.IsNullOrWhiteSpace(result.SessionManifestPath)
                    ? result.Steps[^1].Detail
                    : $"{result.Steps[^1].Detail} • Session manifest: {result.SessionManifestPath}";
                await Dispatcher.InvokeAsync(() => AppendGtsEvidenceResultLine(detail));
            }
            catch (OperationCanceledException)
            {
                // Evidence recording is non-critical and must not cancel GTS automation.
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => AppendWorkflowLine("WARN", $"Evidence capture skipped: {ex.Message}"));
            }
            finally
            {
                // The callback runs on the thread pool and reports false after cancellation or an
                // exception.
                completed?.Invoke(succeeded);
            }
        });
    }

    private async Task AppendGtsLoginLogAsync(object entry)
    {
        string line;
        try
        {
            // Serialization and redaction happen before the lock, so an entry that cannot be
            // serialized is dropped with a warning and never waits on the semaphore.
            line = RedactSensitiveJson(JsonSerializer.Serialize(entry, JsonDefaults.Options));
        }
        catch (Exception ex)
        {
            var serializationError = ex;
            _ = Dispatcher.BeginInvoke(() => AppendWorkflowLine(
                "WARN",
                $"A run-log entry could not be serialized and was skipped: {serializationError.Message}"));
            return;
        }

        // The semaphore makes concurrent fire-and-forget appends write one line at a time, so
        // lines do not interleave and writers do not collide on the files.
        await _gtsLogAppendLock.WaitAsync();
        try
        {
            const int retryAttempts = 3;
            // Up to three attempts: an IOException on attempt 1 or 2 waits 150 ms and retries,
            // while a third IOException, or any other exception, goes to the outer catch.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var logDirectory = Path.Combine(_storageOptions.BaseDirectory, "logs");
                    Directory.CreateDirectory(logDirectory);
                    var logPath = Path.Combine(logDirectory, "gts-login-helper.jsonl");
                    await File.AppendAllTextAsync(logPath, line + Environment.NewLine);

                    // When a run is active, the same line also goes to the run's own log and to
                    // its events.jsonl.
                    if (!string.IsNullOrWhiteSpace(_activeGtsRunDirectory))
                    {
                        var runLogDirectory = Path.Combine(_activeGtsRunDirectory, "logs");
                        Directory.CreateDirectory(runLogDirectory);
                        await File.AppendAllTextAsync(Path.Combine(runLogDirectory, "gts-login-helper.jsonl"), line + Environment.NewLine);
                        await File.AppendAllTextAsync(Path.Combine(_activeGtsRunDirectory, "events.jsonl"), line + Environment.NewLine);
                    }
                    return;
                }
                catch (IOException) when (attempt < retryAttempts)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(150));
                }
            }
        }
        catch (Exception ex)
        {
            var writeError = ex;
            _ = Dispatcher.BeginInvoke(() => AppendWorkflowLine(
                "WARN",
                $"A run-log write was skipped; the automation run continues: {writeError.Message}"));
        }
        finally
        {
            // WaitAsync has no token, so the semaphore is always held when the try starts, and
            // this release matches it even when a write fails.
            _gtsLogAppendLock.Release();
        }
    }

    private Task AppendGtsAutomationResultAsync(string mode, GtsServerLoginResult result)
    {
        // The field list matches the one in WriteGtsAutomationResultAsync, plus the mode.
        return AppendGtsLoginLogAsync(new
        {
            type = "result",
            time = DateTimeOffset.Now,
            mode,
            result.Launched,
            result.ServerLoginClicked,
            result.LoginPromptDetected,
            result.CredentialsSubmitted,
            result.MfaRequired,
            result.MfaSubmitted,
            result.MfaCompleted,
            result.ManualMfaCompleted,
            result.LicenseCautionAccepted,
            result.ConnectToVehicleClicked,
            result.VehicleVinWizardDetected,
            result.BatteryVoltageLowWizardDetected,
            result.HealthCheckClicked,
            result.HealthCheckCompletionAccepted,
            result.HealthCheckPrintClicked,
            result.DtcClearClicked,
            result.Message,
            result.LaunchTarget,
            result.Evidence
        });
    }

    private async Task CaptureGtsEnvironmentSnapshotAsync(string label)
    {
        if (string.IsNullOrWhiteSpace(_activeGtsRunDirectory))
        {
            return;
        }

        try
        {
            // The GTS login cancellation token is used when one exists, otherwise no cancellation.
            var snapshot = await _discovery.DiscoverAsync(_gtsLoginCancellation?.Token ?? CancellationToken.None);
            var safeLabel = ReportFileManager.SanitizeFileName(label);
            // The millisecond timestamp prefix stops snapshots with the same label from
            // overwriting each other.
            var path = Path.Combine(_activeGtsRunDirectory, "state_snapshots", $"{DateTimeOffset.Now:yyyyMMdd_HHmmss_fff}_{safeLabel}_environment.json");
            await _reportFileManager.WriteJsonAsync(path, snapshot, _gtsLoginCancellation?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; any other failure is logged as an
            // environment-snapshot-error entry.
            throw;
        }
        catch (Exception ex)
        {
            await AppendGtsLoginLogAsync(new
            {
                type = "environment-snapshot-error",
                time = DateTimeOffset.Now,
                label,
                error = ex.Message
            });
        }
    }

    private async Task WriteGtsAutomationResultAsync(string name, GtsServerLoginResult result)
    {
        if (string.IsNullOrWhiteSpace(_activeGtsRunDirectory))
        {
            return;
        }

        // Unlike the log appends, this writes a whole file, replacing any file with the same
        // sanitized name, and its I/O exceptions are not caught here.
        var logDirectory = Path.Combine(_activeGtsRunDirectory, "logs");
        Directory.CreateDirectory(logDirectory);
        var path = Path.Combine(logDirectory, ReportFileManager.SanitizeFileName(name) + ".json");
        var json = RedactSensitiveJson(JsonSerializer.Serialize(new
        {
            time = DateTimeOffset.Now,
            name,
            result.Launched,
            result.ServerLoginClicked,
            result.LoginPromptDetected,
            result.CredentialsSubmitted,
            result.MfaRequired,
            result.MfaSubmitted,
            result.MfaCompleted,
            result.ManualMfaCompleted,
            result.LicenseCautionAccepted,
            result.ConnectToVehicleClicked,
            result.VehicleVinWizardDetected,
            result.BatteryVoltageLowWizardDetected,
            result.HealthCheckClicked,
            result.HealthCheckCompletionAccepted,
            result.HealthCheckPrintClicked,
            result.DtcClearClicked,
            result.Message,
            result.LaunchTarget,
            result.Evidence
        }, JsonDefaults.Options));
        await File.WriteAllTextAsync(path, json);
    }

    private static string RedactSensitiveJson(string json)
    {
        // Matches a quoted key from the list, in any case, followed by a colon and a string value,
        // and replaces the value; for example, "Token": "abc" becomes "Token": "[redacted]". Only
        // string values match.
        var redacted = System.Text.RegularExpressions.Regex.Replace(
            json,
            "(?i)(\"(?:password|secret|token|authorization|cookie|mfaCode|oneTimeCode)\"\\s*:\\s*)\".*?\"",
            "$1\"[redacted]\"");
        // Any text shaped like an email address is replaced with [email].
        return System.Text.RegularExpressions.Regex.Replace(
            redacted,
            @"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}",
            "[email]",
            RegexOptions.IgnoreCase);
    }

    private void UpdateSmartScanMonitor()
    {
        // While _updatingSmartScanChecks is set, toggle changes neither start nor stop the loop.
        if (_updatingSmartScanChecks)
        {
            return;
        }

        var smartScanOn = SmartScanToggle.IsChecked == true;
        if (SimulationModeCheckBox.IsChecked == true)
        {
            // Demo mode does not use hardware, so any running voltage monitor is stopped.
            if (_smartScanLoopRunning)
            {
                _smartScanCancellation?.Cancel();
                SmartScanStatusText.Text = "Smart scan demo indicator is on; stopping voltage monitor.";
                return;
            }

            SmartScanStatusText.Text = smartScanOn
                ? "Smart scan is on for demo mode."
                : "Smart scan is off.";
            return;
        }

        // Flags are set on the UI thread before the loop starts. _smartScanArmed is true so the
        // first qualifying detection can start a scan.
        if (smartScanOn && !_smartScanLoopRunning)
        {
            _smartScanCancellation = new CancellationTokenSource();
            _smartScanLoopRunning = true;
            _smartScanArmed = true;
            SmartScanStatusText.Text = "Smart scan is monitoring vehicle voltage.";
            AppendWorkflowLine("SMART", "Smart scan voltage monitor started.");
            _ = Task.Run(() => SmartScanLoopAsync(_smartScanCancellation.Token));
            return;
        }

        if (!smartScanOn && _smartScanLoopRunning)
        {
            // Stopping only cancels the token; the loop's finally clears _smartScanLoopRunning, so
            // a new start is refused until that cleanup runs.
            _smartScanCancellation?.Cancel();
            SmartScanStatusText.Text = "Smart scan is stopping.";
            AppendWorkflowLine("SMART", "Smart scan voltage monitor stop requested.");
        }
    }

    private async Task SmartScanLoopAsync(CancellationToken cancellationToken)
    {
        var connectedReadCount = 0;
        // When the interface generation changes between reads, the counter resets so reads from
        // the previous interface do not count toward the two-read threshold.
        var interfaceGeneration = Interlocked.Read(ref _interfaceGeneration);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var reading = await ReadVoltageWithTimeoutAsync(cancellationToken);
                var currentInterfaceGeneration = Interlocked.Read(ref _interfaceGeneration);
                if (currentInterfaceGeneration != interfaceGeneration)
                {
                    connectedReadCount = 0;
                    interfaceGeneration = currentInterfaceGeneration;
                }

                await Dispatcher.InvokeAsync(() => UpdateSmartScanReading(reading));

                if (SmartScanVoltageGate.QualifiesForAutoTrigger(reading))
                {
                    // Two consecutive qualifying reads are needed; with the five-second delay, the
                    // earliest trigger is on the second read, roughly five seconds after the
                    // first.
                    connectedReadCount++;
                }
                else
                {
                    connectedReadCount = 0;
                    // A disconnect reading is the only thing that re-arms; any other
                    // non-qualifying read resets the count but leaves the armed flag unchanged, so
                    // a vehicle that stays connected after a run does not trigger again.
                    if (SmartScanVoltageGate.IndicatesVehicleDisconnected(reading))
                    {
                        _smartScanArmed = true;
                    }
                }

                if (connectedReadCount >= 2 && _smartScanArmed && !_workflowRunning && !_gtsLoginRunning)
                {
                    // Claim the one memorized action. While a just-finished Vehicle
                    // Exploration preview is held for POST Scan, this dispatcher check
                    // refuses to auto-arm it; a disconnect re-arms Smart Scan.
                    var armedName = await Dispatcher.InvokeAsync(() =>
                        ZalmeLia.Core.VehicleExploration.VehicleExplorationPreviewPolicy
                            .CanSmartScanDispatch(_armedScan?.Kind == ScanCardKind.VehicleExplorationPreview)
                            ? _armedScan?.Name
                            : null);
                    if (armedName is not null)
                    {
                        _smartScanArmed = false;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            AppendWorkflowLine("SMART", $"Vehicle detected by voltage monitor. Starting {armedName}.");
                            SmartScanStatusText.Text = $"Vehicle detected. Starting {armedName}.";
                        });
                        // While this flag is set, VoltageMonitorLoopAsync resumes its own hardware
                        // reads.
                        _smartScanWaitingForWorkflow = true;
                        try
                        {
                            // InvokeAsync returns the Task from ExecuteArmedScanAsync, and
                            // awaiting that task waits for the scan workflow itself to finish.
                            var workflowTask = await Dispatcher.InvokeAsync(() => ExecuteArmedScanAsync(true, null));
                            await workflowTask;
                        }
                        finally
                        {
                            _smartScanWaitingForWorkflow = false;
                        }
                    }
                }

                // Cancellation during the delay throws OperationCanceledException, which the catch
                // below treats as a normal stop.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when Smart Scan is toggled off.
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                SmartScanStatusText.Text = $"Smart scan stopped: {ex.Message}";
                AppendWorkflowLine("ERROR", $"Smart scan stopped: {ex.Message}");
            });
        }
        finally
        {
            // Cleanup runs on the UI thread. With the simulation visual override, the toggle is
            // shown as on; otherwise it is unchecked silently so the UI matches the stopped loop.
            await Dispatcher.InvokeAsync(() =>
            {
                _smartScanLoopRunning = false;
                _smartScanCancellation?.Dispose();
                _smartScanCancellation = null;
                if (_smartScanSimulationVisualOverride)
                {
                    SetSmartScanToggleSilently(true);
                    SmartScanStatusText.Text = "Smart scan is on for demo mode.";
                }
                else
                {
                    if (SmartScanToggle.IsChecked == true)
                    {
                        SetSmartScanToggleSilently(false);
                    }
                    SmartScanStatusText.Text = "Smart scan is off.";
                }
                UpdateExecuteState();
            });
        }
    }

    private async Task VoltageMonitorLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The flags are read on the UI thread, where they are set.
                var smartScanProbing = await Dispatcher.InvokeAsync(() => _smartScanLoopRunning && !_smartScanWaitingForWorkflow);
                // The environment is refreshed on every pass, even while Smart Scan owns the
                // voltage reads.
                await EnsureEnvironmentRefreshedAsync(false, cancellationToken);

                if (!smartScanProbing)
                {
                    // Smart Scan already performs the same voltage read every five
                    // seconds and owns the exclusive workflow-start gate. While it is
                    // actively probing, keep the post-workflow preview and Advanced
                    // environment refresh running, but let the Smart Scan read be the
                    // sole hardware voltage poller for that window.
                    var reading = await ReadVoltageWithTimeoutAsync(cancellationToken);
                    await Dispatcher.InvokeAsync(() => ApplyVoltageMonitorReading(reading));
                }

                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Keep the visible status usable even if one photo, driver, or GTS probe fails.
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    private async Task<VehicleVoltageReading> ReadVoltageWithTimeoutAsync(CancellationToken cancellationToken)
    {
        await EnsureEnvironmentRefreshedAsync(false, cancellationToken);
        // The reader is captured once and compared with the field after the awaits, so a reading
        // from a replaced interface is reported as Unknown instead.
        var voltageReader = _voltageReader;
        if (voltageReader is null)
        {
            return new VehicleVoltageReading(false, null, "Unknown", _selectedInterface.Display);
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // J2534 device lookup/probe can sometimes hang instead of returning a normal failure.
        // Do not let that freeze the monitor forever.
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(15));

        try
        {
            var reading = await voltageReader.ReadAsync(timeoutSource.Token);
            // The fallback uses the caller's token, so the GTS screen read is not bound by the
            // 15-second limit.
            reading = await ApplyGtsVoltageFallbackAsync(reading, cancellationToken);

            if (voltageReader != _voltageReader)
            {
                return new VehicleVoltageReading(false, null, "Unknown", "Interface changed during voltage read.");
            }

            return reading;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            var timeoutReading = new VehicleVoltageReading(
                false,
                null,
                "Unknown",
                "J2534 probe timed out after 15 seconds.");
            var fallbackTimeoutReading = await ApplyGtsVoltageFallbackAsync(timeoutReading, cancellationToken);
            return voltageReader == _voltageReader
                ? fallbackTimeoutReading
                : new VehicleVoltageReading(false, null, "Unknown", "Interface changed during voltage read.");
        }
    }

    private async Task<VehicleVoltageReading> ApplyGtsVoltageFallbackAsync(VehicleVoltageReading reading, CancellationToken cancellationToken)
    {
        var deviceInUse = MongooseVoltageReader.IsDeviceInUse(reading);
        // The fallback is skipped when a voltage is already known, when the DLC reads as
        // unplugged, or when the device is not in use and no GTS process is found.
        if (reading.Voltage is not null || MongooseVoltageReader.IsDlcUnplugged(reading) || (!deviceInUse && !IsGtsProbablyRunning()))
        {
            return reading;
        }

        var gtsReading = await _gtsScreenVoltageReader.ReadAsync(cancellationToken);
        if (gtsReading.Voltage is not null)
        {
            return gtsReading;
        }

        if (deviceInUse)
        {
            // With the device busy and no screen voltage, the reading is reported as connected
            // with no voltage; ResolveDlcConnected then shows the DLC as connected from the
            // "Connected" state text.
            return new VehicleVoltageReading(
                true,
                null,
                "Connected",
                "J2534 device is in use by the diagnostic app; treating DLC as connected. " + gtsReading.Message,
                reading.ProbePath,
                reading.RawOutput);
        }

        return reading;
    }

    private static bool IsGtsProbablyRunning()
    {
        try
        {
            // Each process is disposed in the finally, including the one that matched before
            // returning. Access failures skip that process, and a failure to enumerate processes
            // returns false.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.ProcessName.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase) ||
                        process.ProcessName.Contains("Techstream", StringComparison.OrdinalIgnoreCase) ||
                        IsGtsBrowserProcess(process))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Ignore independent process access failures.
                }
                finally
                {
                    process.Dispose();
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }
}
