/*
 * Runs two simulation-only workflows from the fixture file in the app's output folder, and drives
 * the slide-out that retargets a custom workflow to another year, make and model. Both runs return
 * early while another workflow or a GTS login is running. Each stores a Running receipt, generates
 * its report artifacts, stores a Completed receipt, and on an exception stores a Cancelled or
 * Failed receipt. Their finally blocks reset the shared running flag, buttons and presentation.
 * The slide-out seeds `_retargetSelections` from the workflow, fills the combos while
 * `_suppressRetargetEvents` is set, then loads models and modules; `_retargetLoadVersion` discards
 * lookups that a newer load has superseded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.App;

public partial class MainWindow
{
    private async Task RunVehicleExplorationPreviewAsync()
    {
        // The check and the set of `_workflowRunning` happen before the first await, so a second
        // call on the same thread cannot start between them.
        if (_workflowRunning || _gtsLoginRunning) return;
        _workflowRunning = true;
        _automationPresentation.Begin();
        SetWorkflowButtons(true);
        RunProgressBar.Value = 5;
        StepText.Text = "Loading the synthetic Vehicle Exploration fixture...";
        AppendWorkflowLine("EXPLORATION", "Starting the Simulation-only Vehicle Exploration preview. Real GTS, UIA, the desktop, J2534, and the vehicle are not used.");

        // A fresh id ties together the run folder, both database receipts and every event of this
        // preview.
        var runId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        string? runDirectory = null;
        // Starts as the empty snapshot so the catch block can still build a receipt when the
        // fixture never loaded.
        var vehicle = VehicleSnapshot.Empty;
        // Set only after the Completed bundle is stored; from then on the catch block must not
        // write a Failed or Cancelled receipt over it.
        var persistedCompletion = false;
        // Passed to EndAutomationPresentation in the finally block; it becomes Completed on
        // success and is reclassified by the catch block otherwise.
        var terminalStatus = WorkflowRunStatus.Failed;
        var previewCancellation = new CancellationTokenSource();
        // Published in a field so the preview can be cancelled from outside this method; the
        // finally block clears the field only if it still holds this source.
        _vehicleExplorationPreviewCancellation = previewCancellation;
        var cancellationToken = previewCancellation.Token;
        try
        {
            var fixturePath = Path.Combine(AppContext.BaseDirectory, "Fixtures", "vehicle-exploration.json");
            // Fails with the expected path before the loader runs, and that message ends up in the
            // failure receipt.
            if (!File.Exists(fixturePath)) throw new FileNotFoundException("The synthetic Vehicle Exploration fixture is missing from the app output.", fixturePath);
            var loader = new MockExplorationFixtureLoader();
            var loaded = await loader.LoadAsync(fixturePath, cancellationToken);
            // The folder is created only after loading because its name uses the fixture's full
            // VIN.
            runDirectory = _reportFileManager.CreateAutomationRunDirectory(runId, "vehicle-exploration-preview", loaded.Vehicle.FullVin);
            vehicle = new VehicleSnapshot(loaded.Vehicle.FullVin, loaded.Vehicle.VoltageDisplayText, "Synthetic simulation fixture", loaded.Vehicle.Year, loaded.Vehicle.Make, loaded.Vehicle.Model);
            var run = new WorkflowRun(runId, ScanWorkflowKind.ControllerScan, startedAt, null, WorkflowRunStatus.Running, vehicle, SelrozoWorkflowState.Idle, runDirectory, "Vehicle Exploration preview is generating from the synthetic mock-gts fixture; real-GTS execution remains disabled.");
            var startedEvent = WorkflowEvent.Info(runId, "Vehicle Exploration Preview", SelrozoWorkflowState.Idle, "Synthetic fixture preview started. Real GTS, UIA, J2534, and the vehicle are not in use.", new Dictionary<string, string> { ["source"] = "mock-gts" });
            // The database receipt is written first and is the record that counts; a failed
            // events.jsonl append only logs a warning and the run goes on.
            await _database.PersistRunBundleAsync(run, startedEvent, Array.Empty<KeyValuePair<string, string>>(), cancellationToken);
            try { await _reportFileManager.AppendEventAsync(runDirectory, startedEvent, cancellationToken); }
            catch (Exception exception) { AppendWorkflowLine("WARN", "The Running database receipt was saved, but events.jsonl could not be updated: " + exception.Message); }

            RunProgressBar.Value = 45;
            StepText.Text = "Validating typed evidence and generating the technician report...";
            // The materializer reads the fixture again by path, writes the exploration JSON and
            // HTML report into the run folder, and returns the parsed run and both paths.
            var artifacts = await new MockExplorationArtifactMaterializer().MaterializeAsync(fixturePath, runDirectory, runId, GetAppVersionText(), cancellationToken);
            var explorationRun = artifacts.Run;
            var jsonPath = artifacts.JsonPath;
            var htmlPath = artifacts.HtmlReportPath;
            var completedAt = DateTimeOffset.Now;
            // Same run id and start time as the Running receipt, now with a completion time and
            // counts taken from the materialized run.
            var completedRun = new WorkflowRun(runId, ScanWorkflowKind.ControllerScan, startedAt, completedAt, WorkflowRunStatus.Completed, vehicle, SelrozoWorkflowState.CompletedSuccessfully, runDirectory,
                $"Vehicle Exploration preview completed from mock-gts with {explorationRun.Controllers.Count} controllers, {explorationRun.DiagnosticTroubleCodes.Count} captured DTCs, and explicit partial/unavailable coverage. The real-GTS executor remains disabled.");
            var completedEvent = WorkflowEvent.Info(runId, "Vehicle Exploration Preview", SelrozoWorkflowState.CompletedSuccessfully,
                "Synthetic exploration JSON and technician HTML report were generated. Real-GTS execution remains disabled.",
                new Dictionary<string, string> { ["source"] = "mock-gts", ["controllerCount"] = explorationRun.Controllers.Count.ToString(), ["dtcCount"] = explorationRun.DiagnosticTroubleCodes.Count.ToString(), ["jsonPath"] = jsonPath, ["htmlPath"] = htmlPath });
            // The two artifact paths are stored under fixed keys as key/value pairs alongside the
            // completion event.
            await _database.PersistRunBundleAsync(completedRun, completedEvent, new Dictionary<string, string>
            {
                ["vehicle-exploration-json"] = jsonPath,
                ["vehicle-exploration-html"] = htmlPath
            }.ToArray(), cancellationToken);
            // Set right after the Completed bundle is stored and before any later step that can
            // throw.
            persistedCompletion = true;
            terminalStatus = WorkflowRunStatus.Completed;
            try { await _reportFileManager.AppendEventAsync(runDirectory, completedEvent, cancellationToken); }
            catch (Exception exception) { AppendWorkflowLine("WARN", "The Completed database receipt was saved, but events.jsonl could not be updated: " + exception.Message); }

            RunProgressBar.Value = 100;
            StepText.Text = "Vehicle Exploration preview report is ready.";
            ArmedScanText.Text = "Vehicle Exploration preview completed - technician report opened.";
            AppendWorkflowLine("EXPLORATION", "Report ready: " + htmlPath);
            // History refresh and opening the report are each caught separately so a problem there
            // is logged as a warning and never turns a completed run into a failure.
            try { await LoadRecentRunsAsync(); }
            catch (Exception exception) { AppendWorkflowLine("WARN", "The report completed, but History could not refresh: " + exception.Message); }
            try { await OpenSavedAutomationReportAsync(completedRun, true); }
            catch (Exception exception)
            {
                ArmedScanText.Text = "Vehicle Exploration preview completed. Open it from Reports.";
                AppendWorkflowLine("WARN", "The report completed, but Windows could not open it automatically: " + exception.Message);
            }
        }
        catch (Exception exception)
        {
            // Only runs whose Completed receipt was not stored get a terminal receipt here.
            if (!persistedCompletion)
            {
                try
                {
                    // Reuses the folder when loading got that far; otherwise creates one from the
                    // snapshot's VIN, which is the empty snapshot's VIN if the fixture never
                    // loaded.
                    runDirectory ??= _reportFileManager.CreateAutomationRunDirectory(runId, "vehicle-exploration-preview", vehicle.Vin);
                    var completedAt = DateTimeOffset.Now;
                    // Any OperationCanceledException, including its TaskCanceledException
                    // subclass, becomes Cancelled with a Warning event; every other exception
                    // becomes Failed with an Error event.
                    var cancelled = exception is OperationCanceledException;
                    var failedRun = new WorkflowRun(runId, ScanWorkflowKind.ControllerScan, startedAt, completedAt, cancelled ? WorkflowRunStatus.Cancelled : WorkflowRunStatus.Failed, vehicle, SelrozoWorkflowState.Aborted, runDirectory, cancelled ? "Vehicle Exploration synthetic preview was cancelled before completion." : "Vehicle Exploration synthetic preview failed: " + exception.Message);
                    var terminalEvent = cancelled
                        ? WorkflowEvent.Warning(runId, "Vehicle Exploration Preview", SelrozoWorkflowState.Aborted, "Synthetic preview was cancelled before completion.", new Dictionary<string, string> { ["source"] = "mock-gts" })
                        : WorkflowEvent.Error(runId, "Vehicle Exploration Preview", SelrozoWorkflowState.Aborted, "Synthetic preview failed: " + exception.Message, new Dictionary<string, string> { ["source"] = "mock-gts" });
                    // No cancellation token is passed here, because the token may already be
                    // cancelled and the terminal receipt still has to be written.
                    await _database.PersistRunBundleAsync(failedRun, terminalEvent, Array.Empty<KeyValuePair<string, string>>());
                    try { await _reportFileManager.AppendEventAsync(runDirectory, terminalEvent); }
                    catch (Exception eventException) { AppendWorkflowLine("WARN", "The terminal database receipt was saved, but events.jsonl could not be updated: " + eventException.Message); }
                    try { await LoadRecentRunsAsync(); }
                    catch (Exception refreshException) { AppendWorkflowLine("WARN", "The terminal preview receipt was saved, but History could not refresh: " + refreshException.Message); }
                }
                catch (Exception persistException)
                {
                    // A failure while saving the receipt is logged here so the status text and log
                    // lines below still run.
                    AppendWorkflowLine("ERROR", "Could not persist the failed preview receipt: " + persistException.Message);
                }
            }

            // Classified again because the inner `cancelled` is scoped to the persistence block,
            // which is skipped once completion was stored.
            var cancelledRun = exception is OperationCanceledException;
            terminalStatus = cancelledRun ? WorkflowRunStatus.Cancelled : WorkflowRunStatus.Failed;
            StepText.Text = cancelledRun ? "Vehicle Exploration preview cancelled." : "Vehicle Exploration preview failed.";
            ArmedScanText.Text = cancelledRun ? "Vehicle Exploration preview cancelled." : "Vehicle Exploration preview failed. Review Workflow History and the run event log.";
            AppendWorkflowLine(cancelledRun ? "CANCEL" : "ERROR", cancelledRun ? "Vehicle Exploration preview cancelled before completion." : "Vehicle Exploration preview failed: " + exception.Message);
        }
        finally
        {
            // Clears the field only while it still points to this run's source, so a source stored
            // there later is left in place; the local source is disposed either way.
            if (ReferenceEquals(_vehicleExplorationPreviewCancellation, previewCancellation)) _vehicleExplorationPreviewCancellation = null;
            previewCancellation.Dispose();
            _workflowRunning = false;
            SetWorkflowButtons(false);
            DisarmSmartScanAfterAutomation();
            EndAutomationPresentation(terminalStatus);
            ExpandIfIdle();
        }
    }

    /// <summary>
    /// The Simulation-only Module Snapshot: the selected controllers are captured from the synthetic
    /// fixture through the mock executor (nothing is dispatched), resuming an interrupted run's checkpoint.
    /// The run folder and the history entry carry the fixture run's id, which the checkpoint is bound to.
    /// </summary>
    private async Task RunModuleSnapshotWorkflowAsync(CustomWorkflow workflow, ModuleSnapshotWorkflowDefinition definition)
    {
        if (_workflowRunning || _gtsLoginRunning) return;
        _workflowRunning = true;
        _automationPresentation.Begin();
        // Unlike the preview, this run uses the shared `_workflowCancellation` field, which the
        // finally block disposes and clears.
        _workflowCancellation = new CancellationTokenSource();
        var cancellationToken = _workflowCancellation.Token;
        SetWorkflowButtons(true);
        StepText.Text = "Running the Simulation Module Snapshot from the synthetic fixture...";
        AppendWorkflowLine("MODULE SNAPSHOT", $"Running '{workflow.Name}' on the synthetic fixture. Real GTS, UIA, J2534, and the vehicle are not used.");
        var startedAt = DateTimeOffset.Now;
        WorkflowRun? run = null;
        var terminalStatus = WorkflowRunStatus.Failed;
        try
        {
            var fixturePath = Path.Combine(AppContext.BaseDirectory, "Fixtures", "vehicle-exploration.json");
            var sourceRun = await new MockExplorationFixtureLoader().LoadAsync(fixturePath, cancellationToken);
            // Looks for an interrupted Module Snapshot checkpoint for this definition and fixture
            // run; when one is found its recovery folder is reused.
            var resumable = await FindResumableModuleSnapshotAsync(definition, sourceRun, cancellationToken);
            if (resumable is not null) AppendWorkflowLine("MODULE SNAPSHOT", "Resuming the interrupted Module Snapshot in " + resumable.Value.RecoveryRoot);
            // Without a checkpoint, a new folder is named from the fixture's run id and the
            // workflow name.
            var runDirectory = resumable?.RecoveryRoot
                ?? _reportFileManager.CreateAutomationRunDirectory(sourceRun.RunId, workflow.Name, sourceRun.Vehicle.FullVin);
            var vehicle = new VehicleSnapshot(sourceRun.Vehicle.FullVin, sourceRun.Vehicle.VoltageDisplayText, "Synthetic simulation fixture", sourceRun.Vehicle.Year, sourceRun.Vehicle.Make, sourceRun.Vehicle.Model);
            // The history entry carries the fixture's run id, so repeated attempts share one id
            // and the database write must be an upsert.
            run = new WorkflowRun(sourceRun.RunId, ScanWorkflowKind.ControllerScan, startedAt, null, WorkflowRunStatus.Running, vehicle, SelrozoWorkflowState.Idle, runDirectory,
                $"Module Snapshot '{workflow.Name}' is running on the synthetic fixture.");
            // Stores the Running entry without an event; the upsert replaces an earlier attempt's
            // row with the same id.
            await _database.UpsertRunAsync(run, cancellationToken);
            // The request bundles the fixture run, the definition, the folder, two fixed
            // confirmation strings and an adapter over the same fixture run. The Progress instance
            // is created here, so its callbacks post to the context this method runs on.
            var result = await new MockModuleSnapshotWorkflowExecutor().ExecuteAsync(
                new MockModuleSnapshotWorkflowRequest(sourceRun, definition, runDirectory,
                    new ModuleSnapshotConfirmations(["module-snapshot.synthetic-fixture-only", "module-snapshot.no-vehicle-dispatch"]),
                    new MockModuleSnapshotAdapter(sourceRun)),
                new Progress<string>(line => AppendWorkflowLine("MODULE SNAPSHOT", line)),
                cancellationToken);
            // A `with` copy marks completion; for example, a checkpoint queue of 5 controllers
            // with 3 selected yields "(3 selected controllers)".
            run = run with
            {
                CompletedAt = DateTimeOffset.Now, Status = WorkflowRunStatus.Completed, CurrentState = SelrozoWorkflowState.CompletedSuccessfully,
                Summary = $"Module Snapshot '{workflow.Name}' completed on the synthetic fixture ({result.Checkpoint.Queue.Count(item => item.IsSelected)} selected controllers)."
            };
            // Stored with CancellationToken.None so a cancel arriving after the executor finished
            // cannot prevent the Completed receipt.
            await _database.PersistRunBundleAsync(run,
                WorkflowEvent.Info(run.Id, "Module Snapshot", SelrozoWorkflowState.CompletedSuccessfully, run.Summary, new Dictionary<string, string> { ["source"] = "mock-gts" }),
                new Dictionary<string, string> { ["vehicle-exploration-json"] = result.JsonPath, ["vehicle-exploration-html"] = result.HtmlReportPath }.ToArray(),
                CancellationToken.None);
            // Set only after the Completed receipt is stored; the catch block keeps Completed if
            // the history refresh or opening the report then throws.
            terminalStatus = WorkflowRunStatus.Completed;
            StepText.Text = "Module Snapshot report is ready.";
            AppendWorkflowLine("MODULE SNAPSHOT", "Report ready: " + result.HtmlReportPath);
            await LoadRecentRunsAsync();
            await OpenSavedAutomationReportAsync(run, true);
        }
        catch (Exception exception)
        {
            var cancelled = exception is OperationCanceledException;
            // For example, a cancel during execution leaves the status at Failed and it becomes
            // Cancelled; a throw from opening the report after completion leaves Completed
            // unchanged.
            if (terminalStatus != WorkflowRunStatus.Completed) terminalStatus = cancelled ? WorkflowRunStatus.Cancelled : WorkflowRunStatus.Failed;
            StepText.Text = cancelled ? "Module Snapshot cancelled." : "Module Snapshot failed.";
            AppendWorkflowLine(cancelled ? "CANCEL" : "ERROR", "Module Snapshot: " + exception.Message);
            // A started run keeps its checkpoint for the next attempt; its history entry records how it ended.
            if (run is { CompletedAt: null })
            {
                // Once the completed copy exists, CompletedAt is set, so later failures never
                // rewrite the Completed entry with an Aborted one.
                try
                {
                    // No token is passed, so the stopped entry is saved even after cancellation;
                    // the checkpoint folder is left in place.
                    await _database.UpsertRunAsync(run with { CompletedAt = DateTimeOffset.Now, Status = terminalStatus, CurrentState = SelrozoWorkflowState.Aborted, Summary = "Module Snapshot stopped: " + exception.Message });
                    await LoadRecentRunsAsync();
                }
                catch (Exception persistException) { AppendWorkflowLine("WARN", "Could not save the Module Snapshot receipt: " + persistException.Message); }
            }
        }
        finally
        {
            // Disposed and cleared before the running flag drops, so the next run creates its own
            // source.
            _workflowCancellation.Dispose();
            _workflowCancellation = null;
            _workflowRunning = false;
            SetWorkflowButtons(false);
            DisarmSmartScanAfterAutomation();
            EndAutomationPresentation(terminalStatus);
            ExpandIfIdle();
        }
    }

    private void UpdateArmedVehicleUi()
    {
        // Returns while the button has not been created yet.
        if (HomeChangeVehicleButton is null) return;
        // The button is shown only when the armed scan's workflow carries a vehicle tag.
        var tag = _armedScan?.Workflow?.VehicleTag;
        HomeChangeVehicleButton.Visibility = tag is null ? Visibility.Collapsed : Visibility.Visible;
        if (tag is not null && _armedScan is not null)
        {
            // Adds a bold phrase to the inlines already in ArmedScanText rather than replacing its
            // text; FindResource throws if the brush key cannot be resolved.
            ArmedScanText.Inlines.Add(new System.Windows.Documents.Run(" Set for " + tag.Describe() + ".")
            {
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("AccentTextBrush")
            });
        }
    }

    private async void HomeChangeVehicleButton_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern binds a non-null workflow; without an armed workflow the click does
        // nothing.
        if (_armedScan?.Workflow is { } workflow) await OpenRetargetSlideOutAsync(workflow);
    }

    private async Task OpenRetargetSlideOutAsync(CustomWorkflow workflow, string keepLabel = "Keep as is")
    {
        RetargetKeepButton.Content = keepLabel;
        _retargetWorkflow = workflow;
        // Only the first ModuleLiveData step is retargeted; with none, the picker starts with an
        // empty selection list.
        _retargetModuleStep = workflow.Steps.FirstOrDefault(step => step.Kind == WorkflowStepKind.ModuleLiveData);
        // Seed the picker with a copy of the step's vehicle-specific module choices; universal entries are left out.
        _retargetSelections = _retargetModuleStep is null
            ? new List<ModuleSelection>()
            : _retargetModuleStep.Modules.Where(selection => !selection.IsUniversal)
                .Select(selection => new ModuleSelection
                {
                    ModuleName = selection.ModuleName,
                    CaptureLiveData = selection.CaptureLiveData,
                    RequestRobData = selection.RequestRobData,
                    RequestFreezeFrame = selection.RequestFreezeFrame
                }).ToList();

        RetargetWorkflowNameText.Text = workflow.VehicleTag is { } tag
            ? $"'{workflow.Name}' is currently set for {tag.Describe()}."
            : $"'{workflow.Name}' has no vehicle set yet.";

        // Programmatic selection changes below would otherwise raise SelectionChanged and start
        // module loads; the flag is cleared in finally even if a step throws.
        _suppressRetargetEvents = true;
        try
        {
            // The year and make sources are assigned only once, the first time the year combo has
            // no items.
            if (RetargetYearComboBox.Items.Count == 0)
            {
                RetargetYearComboBox.ItemsSource = VehicleYearChoices;
                RetargetMakeComboBox.ItemsSource = VehicleMakeChoices;
            }
            // FirstOrDefault yields null when the workflow has no tag or its value is not offered,
            // which clears the selection.
            RetargetYearComboBox.SelectedItem = VehicleYearChoices.FirstOrDefault(year => year == workflow.VehicleTag?.Year);
            RetargetMakeComboBox.SelectedItem = VehicleMakeChoices.FirstOrDefault(make => string.Equals(make, workflow.VehicleTag?.Make, StringComparison.OrdinalIgnoreCase));
        }
        finally { _suppressRetargetEvents = false; }
        // Runs after the make is set because the model list depends on it, and preselects the
        // tag's model when that make offers it.
        await PopulateRetargetModelChoicesAsync(workflow.VehicleTag?.Model);

        // The overlay is shown before the modules load, so the notice or module rows fill in while
        // the slide-out is open.
        RetargetOverlay.Visibility = Visibility.Visible;
        await LoadRetargetModulesAsync();
    }

    private async Task<IReadOnlyList<string>> GetVehicleModelChoicesAsync(string? make)
    {
        // A case-insensitive sorted set merges both sources without duplicates; "Camry" and
        // "CAMRY" count once and the list comes back sorted.
        var models = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // A blank or missing make yields an empty list without reading either source.
        if (string.IsNullOrWhiteSpace(make)) return Array.Empty<string>();

        foreach (var vehicle in PlaceholderVehicleCatalog.Vehicles)
        {
            if (string.Equals(vehicle.Make, make, StringComparison.OrdinalIgnoreCase))
            {
                models.Add(vehicle.Model);
            }
        }

        try
        {
            // Errors reading the knowledge store are swallowed, so the list falls back to the
            // placeholder catalog alone.
            var cached = await _moduleKnowledgeStore.GetKnownVehiclesAsync();
            foreach (var vehicle in cached)
            {
                if (string.Equals(vehicle.Make, make, StringComparison.OrdinalIgnoreCase))
                {
                    models.Add(vehicle.Model);
                }
            }
        }
        catch
        {
        }

        return models.ToList();
    }

    private async Task PopulateRetargetModelChoicesAsync(string? selectModel)
    {
        // Reads the make currently selected, which is null when nothing is selected and yields an
        // empty model list.
        var models = await GetVehicleModelChoicesAsync(RetargetMakeComboBox.SelectedItem as string);
        _suppressRetargetEvents = true;
        try
        {
            RetargetModelComboBox.ItemsSource = models;
            // Keeps the requested model selected only if the new list contains it, ignoring case;
            // otherwise the selection is cleared.
            RetargetModelComboBox.SelectedItem = models.FirstOrDefault(model => string.Equals(model, selectModel, StringComparison.OrdinalIgnoreCase));
        }
        finally { _suppressRetargetEvents = false; }
    }

    /// <summary>
    /// Shared by the three vehicle combos; returns at once while selections are being set in code.
    /// </summary>
    private async void RetargetYmmComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressRetargetEvents) return;
        // A make change rebuilds the model list, keeping the current model if the new make offers
        // it; year or model changes only reload the modules.
        if (sender == RetargetMakeComboBox)
        {
            await PopulateRetargetModelChoicesAsync(RetargetModelComboBox.SelectedItem as string);
        }
        await LoadRetargetModulesAsync();
    }

    /// <summary>
    /// Returns null unless year, make and model are all non-blank.
    /// </summary>
    private (string Year, string Make, string Model)? SelectedRetargetVehicle()
    {
        var year = RetargetYearComboBox.SelectedItem as string;
        var make = RetargetMakeComboBox.SelectedItem as string;
        var model = RetargetModelComboBox.SelectedItem as string;
        return string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(make) || string.IsNullOrWhiteSpace(model)
            ? null
            : (year, make, model);
    }

    // Rebuild the slide-out's module list for whatever vehicle is currently selected.
    private async Task LoadRetargetModulesAsync()
    {
        // Each load takes a new version; after the await, a load whose version is no longer
        // current returns. For example, a make change starts load 7 and a model change starts load
        // 8; if 7 returns late, it leaves the UI alone.
        var version = ++_retargetLoadVersion;
        // State is cleared and Done disabled before the await, so nothing from the previous
        // vehicle can be applied while the lookup runs.
        RetargetModulesHost.Children.Clear();
        RetargetDropSummaryText.Visibility = Visibility.Collapsed;
        _retargetLoadedModules = Array.Empty<KnownVehicleModule>();
        _retargetLoadedVinPrefixes = Array.Empty<string>();
        RetargetDoneButton.IsEnabled = false;

        var vehicle = SelectedRetargetVehicle();
        if (vehicle is null)
        {
            ShowRetargetNotice("Select year, make, and model to list this vehicle's controllers.");
            return;
        }

        VehicleModuleLookup lookup;
        // A lookup error is shown as a notice and Done stays disabled.
        try { lookup = await _moduleKnowledgeStore.GetModulesAsync(vehicle.Value.Year, vehicle.Value.Make, vehicle.Value.Model); }
        catch (Exception exception) { ShowRetargetNotice("Could not read the controller list: " + exception.Message); return; }
        if (version != _retargetLoadVersion) return;

        // Without module data, retargeting is still allowed; the loaded list stays empty, so the
        // summary counts every vehicle-specific selection as removed.
        if (!lookup.HasData)
        {
            ShowHealthCheckRequiredNotice(RetargetNoticeBorder, RetargetNoticeText, $"{vehicle.Value.Year} {vehicle.Value.Make} {vehicle.Value.Model}", "You can still retarget now; vehicle-specific selections will be cleared.");
            RetargetDoneButton.IsEnabled = true;
            UpdateRetargetDropSummary();
            return;
        }

        RetargetNoticeBorder.Visibility = Visibility.Collapsed;
        _retargetLoadedModules = lookup.Modules;
        _retargetLoadedVinPrefixes = lookup.VinPrefixes;
        // One row per module of the chosen vehicle, each checked from `_retargetSelections`.
        foreach (var module in lookup.Modules) RetargetModulesHost.Children.Add(CreateRetargetModuleRow(module));
        RetargetDoneButton.IsEnabled = true;
        UpdateRetargetDropSummary();
    }

    private void ShowRetargetNotice(string message) => ShowVehicleModuleNotice(RetargetNoticeBorder, RetargetNoticeText, message);

    // One row: controller checkbox on the left, Live/ROB/FF checkboxes on the right.
    private Grid CreateRetargetModuleRow(KnownVehicleModule module)
    {
        // An existing selection is matched to the module by name, ignoring case.
        var selection = _retargetSelections.FirstOrDefault(item => string.Equals(item.ModuleName, module.Name, StringComparison.OrdinalIgnoreCase));
        // Only an explicit false marks ROB or freeze-frame as unsupported; null is treated as
        // supported.
        var robSupported = module.SupportsRobData != false;
        var ffSupported = module.SupportsFreezeFrame != false;

        // Four columns: the module name takes the remaining width, then fixed widths of 62, 46 and
        // 40 for Live, ROB and FF.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var moduleCheck = new CheckBox { Content = module.Name, FontSize = 12.5, IsChecked = selection is not null, VerticalAlignment = VerticalAlignment.Center };
        // The flag boxes start enabled only when the module was selected when the row was built.
        var liveCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.CaptureLiveData == true, IsEnabled = selection is not null };
        var robCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.RequestRobData == true, IsEnabled = selection is not null && robSupported };
        var ffCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.RequestFreezeFrame == true, IsEnabled = selection is not null && ffSupported };

        // The handlers are attached after IsChecked is set, so the initial states do not fire
        // them; only later changes edit the selections.
        moduleCheck.Checked += (_, _) => ToggleRetargetModule(module, enabled: true);
        moduleCheck.Unchecked += (_, _) => ToggleRetargetModule(module, enabled: false);
        liveCheck.Checked += (_, _) => SetRetargetModuleFlag(module, item => item.CaptureLiveData = true);
        liveCheck.Unchecked += (_, _) => SetRetargetModuleFlag(module, item => item.CaptureLiveData = false);
        robCheck.Checked += (_, _) => SetRetargetModuleFlag(module, item => item.RequestRobData = true);
        robCheck.Unchecked += (_, _) => SetRetargetModuleFlag(module, item => item.RequestRobData = false);
        ffCheck.Checked += (_, _) => SetRetargetModuleFlag(module, item => item.RequestFreezeFrame = true);
        ffCheck.Unchecked += (_, _) => SetRetargetModuleFlag(module, item => item.RequestFreezeFrame = false);

        Grid.SetColumn(liveCheck, 1);
        Grid.SetColumn(robCheck, 2);
        Grid.SetColumn(ffCheck, 3);
        row.Children.Add(moduleCheck);
        row.Children.Add(liveCheck);
        row.Children.Add(robCheck);
        row.Children.Add(ffCheck);
        return row;
    }

    // Counts selected controllers that are not on the chosen vehicle and will be removed.
    private void UpdateRetargetDropSummary()
    {
        // A selection counts when no loaded module has its name, ignoring case. For example,
        // selections ABS, PCM and BCM against loaded PCM and TCM give 2, shown as "2 selected
        // controllers ... are not on this vehicle".
        var count = _retargetSelections.Count(selection => _retargetLoadedModules.All(module => !string.Equals(module.Name, selection.ModuleName, StringComparison.OrdinalIgnoreCase)));

        RetargetDropSummaryText.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RetargetDropSummaryText.Text = count == 0
            ? string.Empty
            : $"{count} selected controller{(count == 1 ? "" : "s")} from the previous vehicle {(count == 1 ? "is" : "are")} not on this vehicle and will be removed.";
    }

    private void RetargetCancel_Click(object sender, RoutedEventArgs e) => CloseRetargetSlideOut();

    private void CloseRetargetSlideOut()
    {
        // Resets every retarget field so the next open starts from the workflow again.
        RetargetOverlay.Visibility = Visibility.Collapsed;
        _retargetWorkflow = null;
        _retargetModuleStep = null;
        _retargetSelections = new List<ModuleSelection>();
        _retargetLoadedModules = Array.Empty<KnownVehicleModule>();
        _retargetLoadedVinPrefixes = Array.Empty<string>();
    }
}
