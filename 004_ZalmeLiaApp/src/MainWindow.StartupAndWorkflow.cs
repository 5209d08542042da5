/*
 * Tracks the vehicle-diagnostic session state behind the main window and shows it in the UI.
 * Voltage readings from a background monitor loop and from the smart-scan probe update the shared
 * _latestVehicleVoltage and the status indicators, and that value is cleared once it goes stale.
 * Developer and teaching recorder buttons start, capture into and complete recorder sessions, and
 * a developer session can be turned into a draft workflow. StartWorkflowAsync runs an inspection
 * or completion scan with progress, cancellation and cleanup, guarded by _workflowRunning. Log
 * lines feed the compact status strip, the background status text and the window's accessibility
 * status.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZalmeLia.Core;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Matches only Edge, WebView2 or Chrome processes, and only when the main window title
    /// contains one of the listed terms, ignoring case.
    /// </summary>
    private static bool IsGtsBrowserProcess(Process process)
    {
        if (!process.ProcessName.Equals("msedge", StringComparison.OrdinalIgnoreCase) &&
            !process.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase) &&
            !process.ProcessName.Equals("chrome", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A process without a visible main window has an empty title, so ContainsAny returns false
        // for it.
        return ContainsAny(process.MainWindowTitle, "GTS", "Selrozo", "Techstream", "Health Check", "Vehicle Connection", "Connect to Vehicle", "Main Menu");
    }

    /// <summary>
    /// Null, empty or whitespace text returns false before any term is checked; otherwise any
    /// case-insensitive substring hit is enough.
    /// </summary>
    private static bool ContainsAny(string text, params string[] terms) =>
        !string.IsNullOrWhiteSpace(text) &&
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The flag makes later calls no-ops, so at most one monitor loop runs per window; nothing here
    /// resets it, even after the cancellation token fires.
    /// </summary>
    private void StartVoltageMonitor()
    {
        if (_voltageMonitorStarted)
        {
            return;
        }

        _voltageMonitorStarted = true;
        // The task is discarded, so the loop runs on the thread pool and this method does not
        // observe its exceptions; it stops only through _voltageMonitorCancellation.
        _ = Task.Run(() => VoltageMonitorLoopAsync(_voltageMonitorCancellation.Token));
    }

    private void ApplyVoltageMonitorReading(VehicleVoltageReading reading)
    {
        // A failed reading that still carries a voltage skips this block and is shown like a
        // successful one.
        if (!reading.Succeeded)
        {
            if (reading.Voltage is null)
            {
                // An unplugged DLC clears the voltage at once and passes the reading's own
                // connection state, with no staleness grace.
                if (MongooseVoltageReader.IsDlcUnplugged(reading))
                {
                    _latestVehicleVoltage = null;
                    UpdateVehicleStatusIndicators(null, reading.ConnectionState);
                    return;
                }

                // A probe can report Unavailable while an automation owns the adapter.
                // Missing voltage only replaces a reading once it has actually been stale.
                if (IsAnyAutomationRunning())
                {
                    DegradeVoltageIfStale();
                    // A null connection state is passed rather than "Disconnected", so an adapter
                    // held by an automation is not reported as a disconnect.
                    UpdateVehicleStatusIndicators(null, null);
                    return;
                }

                // With no automation running, a failed probe with no voltage counts as a
                // disconnect, and the voltage is cleared immediately rather than after
                // VoltageStaleAfter.
                _latestVehicleVoltage = null;
                UpdateVehicleStatusIndicators(null, "Disconnected");
                return;
            }
        }

        // A successful reading with no voltage keeps the last value until it is older than
        // VoltageStaleAfter.
        if (reading.Voltage is null)
        {
            DegradeVoltageIfStale();
        }

        UpdateVehicleStatusIndicators(reading.Voltage, reading.ConnectionState);
    }

    // Drop the latest voltage once nothing has refreshed it within VoltageStaleAfter.
    private void DegradeVoltageIfStale()
    {
        // Needs both a held value and an elapsed time since _lastVoltageUpdateAt strictly greater
        // than VoltageStaleAfter; a time exactly equal to it keeps the value.
        if (_latestVehicleVoltage.HasValue &&
            DateTimeOffset.UtcNow - _lastVoltageUpdateAt > VoltageStaleAfter)
        {
            _latestVehicleVoltage = null;
        }
    }

    /// <summary>
    /// Unlike ApplyVoltageMonitorReading, this ignores Succeeded and running automations: only the
    /// unplugged check clears the voltage outright, and any other missing voltage goes through the
    /// staleness check.
    /// </summary>
    private void UpdateSmartScanReading(VehicleVoltageReading reading)
    {
        // The periodic wait probe uses the same driver-sentinel rule as the monitor.
        if (MongooseVoltageReader.IsDlcUnplugged(reading))
        {
            _latestVehicleVoltage = null;
        }
        else if (reading.Voltage is null)
        {
            DegradeVoltageIfStale();
        }

        UpdateVehicleStatusIndicators(reading.Voltage, reading.ConnectionState);
        // The status line is built after the indicators update and reads _smartScanArmed at that
        // moment.
        SmartScanStatusText.Text = BuildSmartScanStatus(reading);
    }

    /// <summary>
    /// Three outcomes: a failed reading shows the first line of its message; a voltage under 11.0 V
    /// tells the user to start the scan manually; anything else reports the armed flag. For
    /// example, 10.8 V gives the below-minimum text, while 12.4 V with the scan armed ends "armed:
    /// yes".
    /// </summary>
    private string BuildSmartScanStatus(VehicleVoltageReading reading)
    {
        if (!reading.Succeeded)
        {
            return $"Smart scan waiting for voltage: {FirstLine(reading.Message)}";
        }

        // The comparison is strict, so exactly 11.0 V falls through to the armed message; a
        // successful reading with a null voltage also falls through.
        if (reading.Voltage is double voltage && voltage < 11.0)
        {
            return $"{reading.Message} Below the {11.0:0.0} V auto-start minimum - use Execute to scan now.";
        }

        return $"{reading.Message} Smart scan is armed: {(_smartScanArmed ? "yes" : "no")}.";
    }

    /// <summary>
    /// "Timeout\nDetails" yields "Timeout"; an empty string makes ReadLine return null, so the
    /// empty value itself is returned. A null value makes the StringReader constructor throw.
    /// </summary>
    private static string FirstLine(string value)
    {
        using var reader = new StringReader(value);
        return reader.ReadLine() ?? value;
    }

    /// <summary>
    /// The async void handler catches every exception so none escapes to the dispatcher.
    /// UpdateDeveloperRecorderUi is called only on failure, because StartDeveloperRecordingAsync
    /// calls it itself on success.
    /// </summary>
    private async void StartDeveloperRecorderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await StartDeveloperRecordingAsync();
        }
        catch (Exception exception)
        {
            DeveloperRecorderStatusText.Text = exception.Message;
            AppendDeveloperLine("ERROR", exception.Message);
            UpdateDeveloperRecorderUi();
        }
    }

    /// <summary>
    /// Same pattern as the start handler. A stop with no current session returns without changing
    /// the UI.
    /// </summary>
    private async void StopDeveloperRecorderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await StopDeveloperRecordingAsync();
        }
        catch (Exception exception)
        {
            DeveloperRecorderStatusText.Text = exception.Message;
            AppendDeveloperLine("ERROR", exception.Message);
            UpdateDeveloperRecorderUi();
        }
    }

    /// <summary>
    /// The button is disabled during the await to block duplicate captures. The finally block
    /// re-derives its state, so it is enabled again only while a recording is still active.
    /// </summary>
    private async void CaptureDeveloperStateButton_Click(object sender, RoutedEventArgs e)
    {
        CaptureDeveloperStateButton.IsEnabled = false;
        try
        {
            var capture = await CaptureDeveloperRecordingAsync(
                DeveloperLabelTextBox.Text,
                DeveloperNoteTextBox.Text,
                CapturePhaseFromComboBox(DeveloperCapturePhaseComboBox));
            // The label and note boxes are cleared only after a successful capture, so a failed
            // capture keeps the user's input.
            DeveloperLabelTextBox.Clear();
            DeveloperNoteTextBox.Clear();
            // The count is read after the capture, so it includes the event just added.
            DeveloperWorkflowDraftStatusText.Text =
                $"{DeveloperCapturePhaseInfo.DisplayName(capture.CapturePhase)} captured; {_developerRecorder.CurrentSession?.Events.Count ?? 0} capture(s) ready for a draft workflow.";
        }
        catch (Exception exception)
        {
            DeveloperRecorderStatusText.Text = exception.Message;
            AppendDeveloperLine("ERROR", exception.Message);
        }
        finally
        {
            UpdateDeveloperRecorderUi();
        }
    }

    /// <summary>
    /// Needs a session with at least one event. The session is translated into a draft and saved,
    /// and its suggested workflow is opened in the designer when there is one; the designer message
    /// is set only if that load returns true.
    /// </summary>
    private async void DraftDeveloperWorkflowButton_Click(object sender, RoutedEventArgs e)
    {
        DraftDeveloperWorkflowButton.IsEnabled = false;
        try
        {
            var session = _developerRecorder.CurrentSession;
            if (session is null || session.Events.Count == 0)
            {
                DeveloperWorkflowDraftStatusText.Text = "Capture at least one screen before creating a draft.";
                return;
            }

            var draft = DeveloperRecordingWorkflowDraftTranslator.Translate(session);
            // The path returned by the store drives both the status text and the file name in the
            // log line.
            var path = await new DeveloperRecordingWorkflowDraftStore().SaveAsync(session, draft);
            DeveloperWorkflowDraftStatusText.Text = FormatDeveloperDraftStatus(draft, path);
            AppendDeveloperLine("DRAFT", $"Saved {Path.GetFileName(path)} with {draft.Steps.Count} step group(s).");
            // A draft with no suggested workflow is still saved and reported; it just is not
            // loaded into the designer.
            if (draft.SuggestedWorkflow is not null &&
                await LoadWorkflowIntoDesignerAsync(draft.SuggestedWorkflow, "Drafted from recorder", openDesignerPage: true))
            {
                DesignerStatusText.Text = "Recorder draft loaded. Review the steps, then Save to promote it into the workflow library.";
            }
        }
        catch (Exception exception)
        {
            DeveloperWorkflowDraftStatusText.Text = $"Draft failed: {exception.Message}";
            AppendDeveloperLine("ERROR", exception.Message);
        }
        finally
        {
            UpdateDeveloperRecorderUi();
        }
    }

    /// <summary>
    /// The event list is cleared before the recorder starts, so events from an earlier session are
    /// gone even if StartAsync then throws.
    /// </summary>
    private async Task StartDeveloperRecordingAsync()
    {
        _developerEvents.Clear();
        var session = await _developerRecorder.StartAsync("Diagnostic workflow development");
        DeveloperRecorderStatusText.Text = $"Developer recording active: {session.Id:N}";
        DeveloperWorkflowDraftStatusText.Text =
            "Capture before/action/after states, then create a draft workflow.";
        // The override pins the compact strip text until UpdateDeveloperRecorderUi sees neither a
        // recording nor any events.
        _compactDeveloperStatusOverride = "Recording active.";
        CompactDeveloperStatusText.Text = _compactDeveloperStatusOverride;
        AppendDeveloperLine("SESSION", $"Started {session.SessionDirectory}");
        UpdateDeveloperRecorderUi();
    }

    private async Task StopDeveloperRecordingAsync()
    {
        // With no session this returns quietly and leaves the UI unchanged.
        if (_developerRecorder.CurrentSession is null)
        {
            return;
        }

        var session = await _developerRecorder.CompleteAsync();
        DeveloperRecorderStatusText.Text = $"Developer recording saved: {session.Id:N}";
        DeveloperWorkflowDraftStatusText.Text = $"{session.Events.Count} capture(s) ready for a draft workflow.";
        // The compact strip keeps this saved-count text after the stop, because the session and
        // its events are still in place.
        _compactDeveloperStatusOverride = $"Saved with {session.Events.Count} capture(s).";
        CompactDeveloperStatusText.Text = _compactDeveloperStatusOverride;
        AppendDeveloperLine("SESSION", $"Stopped with {session.Events.Count} event(s).");
        UpdateDeveloperRecorderUi();
    }

    /// <summary>
    /// Throws InvalidOperationException unless a recording is active; the click handler turns that
    /// into the status message.
    /// </summary>
    private async Task<DeveloperRecordingEvent> CaptureDeveloperRecordingAsync(
        string label,
        string note,
        DeveloperCapturePhase capturePhase)
    {
        if (!IsDeveloperRecordingActive())
        {
            throw new InvalidOperationException("Start Developer Recorder before capturing a state.");
        }

        // A blank label falls back to the evidence-phase name of the selected capture phase; other
        // labels are trimmed.
        var normalizedLabel = string.IsNullOrWhiteSpace(label)
            ? DeveloperCapturePhaseInfo.ToEvidencePhase(capturePhase)
            : label.Trim();
        var normalizedNote = note.Trim();

        // The snapshot is passed as a delegate, so the recorder decides when to take the UI
        // snapshot.
        var capture = await _developerRecorder.CaptureAsync(
            normalizedLabel,
            normalizedNote,
            null,
            () => _gtsServerLoginAutomator.CaptureUiSnapshot(300),
            capturePhase);
        AppendDeveloperLine(
            normalizedLabel,
            $"{DeveloperCapturePhaseInfo.DisplayName(capture.CapturePhase)} - {capture.State} ({capture.Confidence:P0}) - {capture.ExpectedNextAction}");
        return capture;
    }

    /// <summary>
    /// Rebuilds every recorder control from three facts: whether a recording is active, whether the
    /// current session has events, and whether the Developer tools box is checked.
    /// </summary>
    private void UpdateDeveloperRecorderUi()
    {
        var recording = IsDeveloperRecordingActive();
        // With no session the lifted comparison null > 0 is false, so hasEvents is false.
        var hasEvents = _developerRecorder.CurrentSession?.Events.Count > 0;
        // A null or unchecked checkbox both mean developer tools are off.
        var developerToolsEnabled = DeveloperToolsCheckBox?.IsChecked == true;
        StartDeveloperRecorderButton.IsEnabled = !recording;
        StopDeveloperRecorderButton.IsEnabled = recording;
        CaptureDeveloperStateButton.IsEnabled = recording;
        DraftDeveloperWorkflowButton.IsEnabled = hasEvents;

        // Compact tools follow the Developer switch; the switch must keep its
        // original meaning rather than becoming a redundant panel toggle.
        CompactDeveloperToggleButton.Visibility = developerToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Turning developer tools off also forgets that the compact panel was open, so turning
        // them back on does not reopen it.
        if (!developerToolsEnabled)
        {
            _compactDeveloperPanelOpen = false;
        }
        CompactDeveloperPanel.Visibility =
            developerToolsEnabled && _compactDeveloperPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        CompactDeveloperStartStopButton.Content = recording ? "Stop" : "Start";
        CompactDeveloperCaptureButton.IsEnabled = recording;
        // With no recording and no events the override is dropped, so a stale "Saved with..."
        // message cannot outlive its session.
        if (!recording && !hasEvents)
        {
            _compactDeveloperStatusOverride = null;
            CompactDeveloperStatusText.Text = "Start a recording before capture.";
            return;
        }

        // Any override set by start or stop takes priority over the generic capture counts below.
        if (!string.IsNullOrWhiteSpace(_compactDeveloperStatusOverride))
        {
            CompactDeveloperStatusText.Text = _compactDeveloperStatusOverride;
            return;
        }

        CompactDeveloperStatusText.Text = recording
            ? $"{_developerRecorder.CurrentSession?.Events.Count ?? 0} capture(s) in this recording."
            : $"{_developerRecorder.CurrentSession?.Events.Count ?? 0} capture(s) ready for a draft in the full app.";
    }

    /// <summary>
    /// A completed session stays in CurrentSession, so drafting can still use its events after
    /// recording has stopped.
    /// </summary>
    private bool IsDeveloperRecordingActive()
    {
        var session = _developerRecorder.CurrentSession;
        return session is not null && session.CompletedAt is null;
    }

    /// <summary>
    /// Reads the phase from the selected ComboBoxItem's string Tag. A missing selection, a
    /// non-string tag or a name that does not parse falls back to Manual. Enum.TryParse also
    /// accepts numeric strings.
    /// </summary>
    private static DeveloperCapturePhase CapturePhaseFromComboBox(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem
            {
                Tag: string tag
            } &&
            Enum.TryParse<DeveloperCapturePhase>(tag, out var phase))
        {
            return phase;
        }

        return DeveloperCapturePhase.Manual;
    }

    /// <summary>
    /// Builds two sentences and the path, for example "3 suggested main step(s). Needs review
    /// before promotion. Draft saved to &lt;path&gt;.". The middle sentence uses the draft's
    /// unsupported reason when it has one.
    /// </summary>
    private static string FormatDeveloperDraftStatus(
        DeveloperRecordingWorkflowDraft draft,
        string path)
    {
        var translation = draft.SuggestedWorkflow is null
            ? "No promotable workflow steps were inferred."
            : $"{draft.SuggestedWorkflow.Steps.Count} suggested main step(s).";
        var promotion = draft.ProductionExecutionPlanSupported
            ? "Matches a supported production shape after review."
            : draft.SuggestedWorkflowUnsupportedReason ?? "Needs review before promotion.";
        return $"{translation} {promotion} Draft saved to {path}.";
    }

    /// <summary>
    /// Clears earlier teaching events, then leaves only Stop and Record enabled while the session
    /// runs.
    /// </summary>
    private async void StartTeachingButton_Click(object sender, RoutedEventArgs e)
    {
        _teachingEvents.Clear();
        var session = await _teachingRecorder.StartAsync("Diagnostic workflow teaching");
        TeachingSessionText.Text = $"Teaching session active: {session.Id:N}";
        StartTeachingButton.IsEnabled = false;
        StopTeachingButton.IsEnabled = true;
        RecordTeachingEventButton.IsEnabled = true;
        AppendTeachingLine("SESSION", $"Started {session.SessionDirectory}");
    }

    /// <summary>
    /// Reverses the start handler's button states, so StopTeachingButton.IsEnabled also marks
    /// whether a teaching session is active.
    /// </summary>
    private async void StopTeachingButton_Click(object sender, RoutedEventArgs e)
    {
        var session = await _teachingRecorder.CompleteAsync();
        TeachingSessionText.Text = $"Teaching session saved: {session.Id:N}";
        StartTeachingButton.IsEnabled = true;
        StopTeachingButton.IsEnabled = false;
        RecordTeachingEventButton.IsEnabled = false;
        AppendTeachingLine("SESSION", $"Stopped with {session.Events.Count} event(s).");
    }

    /// <summary>
    /// The intent comes from the combo box or falls back to OtherObservation. Record stays disabled
    /// during the discovery and record awaits.
    /// </summary>
    private async void RecordTeachingEventButton_Click(object sender, RoutedEventArgs e)
    {
        var intent = IntentComboBox.SelectedItem is TeachingIntent selected
            ? selected
            : TeachingIntent.OtherObservation;
        RecordTeachingEventButton.IsEnabled = false;
        try
        {
            var note = TeachingNoteTextBox.Text.Trim();

            // A teaching label is a technician's annotation on the current screen, not a
            // recorded browser interaction - it is stored verbatim.
            var snapshot = await _discovery.DiscoverAsync();
            var observation = new BrowserObservation(
                null,
                "Manual teaching label",
                note,
                "ZalmeLia teaching mode",
                new Dictionary<string, string>
                {
                    ["intent"] = intent.ToString(),
                    ["source"] = "technician-label"
                });
            // The state is detected from both the snapshot and the technician's observation, and
            // the recorder stores that state with the event.
            var state = _stateDetector.Detect(snapshot, observation);
            var teachingEvent = await _teachingRecorder.RecordAsync(
                intent,
                intent.ToString(),
                note,
                observation,
                state);
            // The note box is cleared only after RecordAsync succeeds.
            TeachingNoteTextBox.Clear();
            AppendTeachingLine(teachingEvent.Intent.ToString(), $"{teachingEvent.StateObservation.State} - {teachingEvent.Notes}");
        }
        finally
        {
            // Restore to the session's actual state: Record is only meaningful while a
            // teaching session is running, so this must not blindly re-enable a button
            // once StopTeaching has disabled it.
            RecordTeachingEventButton.IsEnabled = StopTeachingButton.IsEnabled;
        }
    }

    /// <summary>
    /// The file list and report buttons are reset before any check, so nothing from the previous
    /// run stays shown when the selection is cleared or invalid.
    /// </summary>
    private void RecentRunsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _runFiles.Clear();
        UpdateFailedRunReportButtons();
        if (RecentRunsListBox.SelectedItem is not ReportRow row)
        {
            return;
        }

        // Placeholder messages go into the same _runFiles list as real paths.
        if (!Directory.Exists(row.Run.RunDirectory))
        {
            _runFiles.Add("Run directory is missing.");
            return;
        }

        // Files are listed recursively and sorted by full path, ignoring case.
        foreach (var file in Directory.EnumerateFiles(row.Run.RunDirectory, "*.*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            _runFiles.Add(file);
        }

        if (_runFiles.Count == 0)
        {
            _runFiles.Add("No files found in run directory.");
        }
    }

    /// <summary>
    /// Forces an environment refresh first, then takes a new discovery snapshot, keeps it in
    /// _currentDiscovery and copies its detected state, vehicle and lists into the UI.
    /// </summary>
    private async Task RefreshDiscoveryAsync()
    {
        EnvironmentStatusText.Text = "Checking diagnostic environment...";
        await EnsureEnvironmentRefreshedAsync(true, default);

        var snapshot = await _discovery.DiscoverAsync();
        _currentDiscovery = snapshot;
        var state = _stateDetector.Detect(snapshot);
        // An app that is running takes priority over one that is only installed; if neither flag
        // is set the app is "not found".
        var gtsStatus = snapshot.IsGtsPlusRunning
            ? "Diagnostic app running"
            : snapshot.HasGtsPlusInstall
                ? "Diagnostic app installed, not running"
                : "Diagnostic app not found";
        EnvironmentStatusText.Text = $"{gtsStatus}; J2534: {(snapshot.HasJ2534Device ? "detected" : "not detected")}; State: {state.State} ({state.Confidence:P0})";
        StateText.Text = state.State.ToString();
        VinText.Text = state.Vehicle.Vin ?? "Unknown";
        UpdateVehicleStatusIndicators(TryParseVoltageText(state.Vehicle.Voltage), state.Vehicle.ConnectionState);
        ProductsListBox.ItemsSource = snapshot.InstalledApplications.Select(product => $"{product.DisplayName} {product.DisplayVersion} - {product.Publisher}");
        ProcessesListBox.ItemsSource = snapshot.RunningProcesses.Select(process => $"{process.Name} ({process.Id}) {process.Path}");
        ServicesListBox.ItemsSource = snapshot.Services.Select(service => $"{service.Status} - {service.Name} - {service.DisplayName}");
        var hardwareSignals = new List<string>();
        hardwareSignals.AddRange(snapshot.J2534Devices.Select(device => $"J2534: {device.Name} {device.FunctionLibrary} [{device.RegistryPath}]"));
        hardwareSignals.AddRange(snapshot.KnownSelrozoPaths.Select(path => $"Path: {path}"));
        hardwareSignals.AddRange(snapshot.Findings.Select(finding => $"{finding.Category}: {finding.Name} = {finding.Value}"));
        // An empty signal list is replaced by a single explanatory line instead of an empty list
        // box.
        HardwareListBox.ItemsSource = hardwareSignals.Count == 0
            ? ["No J2534/path/report-folder signals detected."]
            : hardwareSignals;
    }

    /// <summary>
    /// Returns at once if a run is already active or licensing fails. Otherwise it resets all
    /// per-run state, runs the chosen scan and always restores the idle UI in the finally block.
    /// </summary>
    private async Task StartWorkflowAsync(ScanWorkflowKind kind)
    {
        if (_workflowRunning)
        {
            return;
        }

        if (!await EnsureLicensedForAutomationAsync($"{kind} workflow"))
        {
            return;
        }

        _workflowRunning = true;
        _automationPresentation.Begin();
        _workflowEventCount = 0;
        _workflowCancellation = new CancellationTokenSource();
        _workflowControl = new WorkflowControl();
        _workflowEvents.Clear();
        _runFiles.Clear();
        SetWorkflowButtons(true);
        RunProgressBar.Value = 0;
        StepText.Text = $"Starting {kind} workflow...";
        CollapseToCompactMode("Workflow running", StepText.Text);
        // The Progress<T> is created on the UI thread, so HandleWorkflowEvent is posted back to
        // that thread.
        var progress = new Progress<WorkflowEvent>(HandleWorkflowEvent);
        // Starts as Failed, so an exception other than cancellation leaves Failed for
        // EndAutomationPresentation, and the exception still reaches the caller after the finally
        // block.
        var terminalStatus = WorkflowRunStatus.Failed;
        try
        {
            var run = kind == ScanWorkflowKind.Inspection
                ? await _workflowEngine.RunInspectionScanAsync(progress, _workflowControl, _workflowCancellation.Token)
                : await _workflowEngine.RunCompletionScanAsync(progress, _workflowControl, _workflowCancellation.Token);
            // The bar reaches 100 only here; event-driven progress is capped at 95.
            RunProgressBar.Value = 100;
            terminalStatus = run.Status;
            StepText.Text = run.Summary;
            StateText.Text = run.CurrentState.ToString();
            VinText.Text = run.Vehicle.Vin ?? "Unknown";
            UpdateVehicleStatusIndicators(TryParseVoltageText(run.Vehicle.Voltage), run.Vehicle.ConnectionState);
            await LoadRecentRunsAsync();
        }
        catch (OperationCanceledException)
        {
            terminalStatus = WorkflowRunStatus.Cancelled;
            AppendWorkflowLine("WORKFLOW", "Workflow cancelled.");
            StepText.Text = "Workflow cancelled.";
        }
        finally
        {
            // _workflowRunning is cleared before SetWorkflowButtons, so the accessibility state it
            // publishes no longer reports a running workflow.
            _workflowCancellation.Dispose();
            _workflowCancellation = null;
            _workflowControl = null;
            _workflowRunning = false;
            SetWorkflowButtons(false);
            DisarmSmartScanAfterAutomation();
            EndAutomationPresentation(terminalStatus);
            ExpandIfIdle();
        }
    }

    /// <summary>
    /// Progress posts events asynchronously, so some may arrive after the finally block has cleared
    /// _workflowRunning; those are only logged and do not touch the progress UI.
    /// </summary>
    private void HandleWorkflowEvent(WorkflowEvent workflowEvent)
    {
        // Events arriving after the run has returned are only logged.
        if (!_workflowRunning)
        {
            AppendWorkflowLine(workflowEvent.Severity.ToString().ToUpperInvariant(),
                $"{workflowEvent.Step}: {workflowEvent.Message}");
            return;
        }

        _workflowEventCount++;
        // Each event adds 8 percent, capped at 95. The 11th event gives 88, and the 12th would
        // give 96 but shows 95.
        RunProgressBar.Value = Math.Min(95, _workflowEventCount * 8);
        StateText.Text = $"{workflowEvent.State}";
        StepText.Text = workflowEvent.Step;
        CompactProgressBar.Value = RunProgressBar.Value;
        CompactDetailText.Text = workflowEvent.Step;
        AppendWorkflowLine(workflowEvent.Severity.ToString().ToUpperInvariant(), $"{workflowEvent.Step}: {workflowEvent.Message}");
        // Resume is enabled only when the workflow waits on the user or a service;
        // SetWorkflowButtons disables it again.
        if (workflowEvent.State == SelrozoWorkflowState.NeedsUser || workflowEvent.State == SelrozoWorkflowState.ServiceRequired)
        {
            ResumeButton.IsEnabled = true;
            CompactResumeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the list with up to 100 recent runs from the database, then calls AfterRunsLoaded.
    /// </summary>
    private async Task LoadRecentRunsAsync()
    {
        _recentRuns.Clear();
        var runs = await _database.GetRecentRunsAsync(100);
        foreach (var run in runs)
        {
            _recentRuns.Add(ReportRow.FromRun(run));
        }

        AfterRunsLoaded();
    }

    /// <summary>
    /// Publishes the accessibility state first, then sets Pause and Takeover from isRunning. Resume
    /// always starts disabled and is enabled only by a waiting workflow event.
    /// </summary>
    private void SetWorkflowButtons(bool isRunning)
    {
        // Once automation stops, the accessibility node must stop announcing a
        // phantom quarantine after the workflow has already returned.
        PublishAutomationAccessibilityState();
        PauseButton.IsEnabled = isRunning;
        ResumeButton.IsEnabled = false;
        ManualTakeoverButton.IsEnabled = isRunning;
        CompactPauseButton.IsEnabled = isRunning;
        CompactResumeButton.IsEnabled = false;
        UpdateAutomationRequestButtons();
    }

    /// <summary>
    /// Chooses the first true state in priority order: quarantined, read draining, running, request
    /// pending, idle. A running state gets the active run id in hyphenated GUID form when one is
    /// set.
    /// </summary>
    private void PublishAutomationAccessibilityState()
    {
        var automationState = _gtsServerLoginAutomator?.IsUiaAutomationSessionQuarantined == true
            ? "Automation quarantined"
            : _gtsServerLoginAutomator?.IsUiaAutomationReadDraining == true
                ? "Automation read draining"
                : _gtsLoginRunning || _workflowRunning
                    ? "Automation running" +
                        (_activeGtsRunId is { } id ? $":{id:D}" : string.Empty)
                    : _automationRequestGate.IsActive
                        ? "Automation request pending"
                        : "Automation idle";
        // The status is set as the window's UI Automation ItemStatus, where accessibility clients
        // can read it.
        System.Windows.Automation.AutomationProperties.SetItemStatus(this, automationState);
    }

    /// <summary>
    /// Adds a local-time entry and scrolls to it, passes the line to the presentation model,
    /// mirrors the background status to both status texts, updates the compact strip only in
    /// compact mode, and forwards the line to the relay.
    /// </summary>
    private void AppendWorkflowLine(string prefix, string message)
    {
        _workflowEvents.Add($"{DateTime.Now:HH:mm:ss} [{prefix}] {message}");
        EventListBox.ScrollIntoView(_workflowEvents[_workflowEvents.Count - 1]);
        _automationPresentation.ObserveLog(
            prefix,
            CreateCompactStatusLabel(prefix, message),
            message);
        BackgroundSyncStatusText.Text = _automationPresentation.BackgroundStatus;
        CompactBackgroundSyncText.Text = _automationPresentation.BackgroundStatus;
        if (_compactMode)
        {
            UpdateCompactAutomationStatus(_automationPresentation.Status, _automationPresentation.Detail);
        }
        PublishRelayStatusFromLog(prefix, message);
    }

    // Keeps production launch details display-safe while still exposing milestones a
    // field operator can use in the tiny read-only strip.
    private static string CreateCompactStatusLabel(string prefix, string message)
    {
        // Non-AUTO prefixes are returned unchanged. AUTO messages are checked in order: recovery,
        // loading, pre-flight, launching, then plain "AUTO". For example, "Relaunched GTS; Loading
        // GTS" gives "Launch recovery" because recovery is checked first.
        if (!prefix.Equals("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            return prefix;
        }

        if (IsGtsLaunchRecoveryProgress(message))
        {
            return "Launch recovery";
        }

        if (ContainsAnyCompactStatusTerm(
            message,
            "GTS launch is still loading",
            "diagnostic launch is still loading",
            "Loading GTS",
            "Loading diagnostic",
            "Please Wait"))
        {
            return "Loading";
        }

        if (message.Contains("Pre-flight", StringComparison.OrdinalIgnoreCase))
        {
            return "Pre-flight";
        }

        if (message.Contains("Launching GTS", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Launching diagnostic", StringComparison.OrdinalIgnoreCase))
        {
            return "Launching";
        }

        return "AUTO";
    }

    /// <summary>
    /// Unlike ContainsAny, this has no blank check, so the text must not be null.
    /// </summary>
    private static bool ContainsAnyCompactStatusTerm(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "stuck" matches as a bare substring, so any AUTO message that contains it is labelled as
    /// launch recovery.
    /// </summary>
    private static bool IsGtsLaunchRecoveryProgress(string message) =>
        ContainsAnyCompactStatusTerm(
            message,
            "stuck",
            "closing the stalled",
            "Relaunched GTS",
            "Restarted the first-page wait");
}
