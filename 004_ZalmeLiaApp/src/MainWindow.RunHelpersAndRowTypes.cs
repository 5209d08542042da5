/*
 * Shows a past run's step log, refreshes the detected diagnostic environment, decides how a custom
 * workflow is run, and saves early run metadata, all as part of the main window; it also defines
 * the row types for the report list and the workflow designer. LoadReportHistoryEventsAsync reads
 * events.jsonl from a ReportRow's run folder into numbered step rows and a totals line.
 * EnsureEnvironmentRefreshedAsync lets one refresh run at a time and skips refreshes that come
 * within two seconds of the last one. RunCustomWorkflowAsync sends a workflow to the module
 * snapshot runner, the production executor or the placeholder runner.
 * PersistInitialRunMetadataAsync writes nothing until the active run directory and id are set.
 */
using System.Data;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;
using QRCoder;
using Velopack;
using Velopack.Sources;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    private enum MismatchChoice { RunNow, Retarget, Cancel }

    private enum ScanCardKind { HealthCheckAutomation, HealthCheckDtcClear, VehicleExplorationPreview, Placeholder, Custom }

    private async Task LoadReportHistoryEventsAsync(ReportRow row)
    {
        // Both outputs are cleared first so that selecting another run does not add its rows after
        // the previous run's rows.
        HistoryStepsPanel.Children.Clear();
        HistoryTotalsText.Text = string.Empty;

        string logPath = Path.Combine(row.Run.RunDirectory, "events.jsonl");
        // If the log file is missing, a hint is shown and the method returns, leaving the totals
        // text empty.
        if (!File.Exists(logPath))
        {
            HistoryStepsPanel.Children.Add(new TextBlock
            {
                Text = "No step log found for this run.",
                Style = (Style)FindResource("HintText"),
                FontSize = 12
            });
            return;
        }

        string[] lines;
        try
        {
            // Only IOException is caught here, so any other read failure goes to the caller.
            lines = await File.ReadAllLinesAsync(logPath);
        }
        catch (IOException ex)
        {
            HistoryStepsPanel.Children.Add(new TextBlock
            {
                Text = $"Could not read step log: {ex.Message}",
                Style = (Style)FindResource("HintText")
            });
            return;
        }

        // The first and last timestamps are taken in file order, not as a minimum and maximum, so
        // the total is the last logged time minus the first.
        DateTimeOffset? firstTimestamp = null;
        DateTimeOffset? lastTimestamp = null;
        int eventCount = 0;

        // The log is split into whole JSON documents first rather than parsed line by line.
        foreach (string entry in SplitJsonLogEntries(lines))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(entry);
                JsonElement root = document.RootElement;

                // Each field takes the first key that is present, PascalCase before camelCase, and
                // then falls back to a default, so logs written with either key casing still
                // display.
                string stepLabel = GetJsonString(root, "Step") ?? GetJsonString(root, "step") ??
                                   GetJsonString(root, "eventType") ?? "event";
                string message = GetJsonString(root, "Message") ?? GetJsonString(root, "message")
                                ?? GetJsonString(root, "mode") ?? string.Empty;

                DateTimeOffset? eventTime = null;
                string? timestampRaw = GetJsonString(root, "Timestamp") ?? GetJsonString(root, "timestamp");
                // A timestamp that is missing or cannot be parsed leaves the row without a time
                // and does not affect the duration.
                if (timestampRaw is not null && DateTimeOffset.TryParse(timestampRaw, out DateTimeOffset parsed))
                {
                    eventTime = parsed;
                    firstTimestamp ??= parsed;
                    lastTimestamp = parsed;
                }

                // Only entries that parse are counted, so the rows are numbered 1..n with no gaps
                // for skipped entries.
                eventCount++;
                HistoryStepsPanel.Children.Add(BuildHistoryStepRow(eventCount, stepLabel, message, eventTime));
            }
            catch (JsonException)
            {
                // A malformed event is skipped rather than crashing the whole history view.
            }
        }

        // Reached when the file holds no entries that parse, including a file that is present but
        // empty.
        if (eventCount == 0)
        {
            HistoryStepsPanel.Children.Add(new TextBlock
            {
                Text = "The step log is empty for this run.",
                Style = (Style)FindResource("HintText"),
                FontSize = 12
            });
        }

        // Example: a first time of 10:00:00 and a last time of 10:02:30 give 00:02:30; the hh
        // format shows only the hours part, so any whole days are left out of the text.
        TimeSpan total = firstTimestamp is not null && lastTimestamp is not null
            ? lastTimestamp.Value - firstTimestamp.Value
            : TimeSpan.Zero;
        HistoryTotalsText.Text =
            $"Total Duration {total:hh\\:mm\\:ss}   •   {eventCount} logged event(s)   •   Status: {row.StatusText}";
    }

    private async Task EnsureEnvironmentRefreshedAsync(bool force, CancellationToken cancellationToken)
    {
        // If waiting is cancelled, the exception is thrown before the try block, so the gate is
        // never released for a wait that never entered.
        await _environmentRefreshGate.WaitAsync(cancellationToken);
        try
        {
            // A call that is not forced, and comes within two seconds of the last completed
            // refresh, returns at once and reuses the earlier results.
            if (!force && DateTimeOffset.UtcNow - _environmentRefreshedAt < TimeSpan.FromSeconds(2))
            {
                return;
            }

            // The version check is synchronous, so it runs on the thread pool and overlaps the
            // async interface detection; the token only stops it before it starts.
            Task<GtsVersionDetection> versionTask = Task.Run(_gtsServerLoginAutomator.DetectVersion, cancellationToken);
            Task<VehicleInterfaceDetection> interfaceTask = _interfaceDetector.DetectAsync(cancellationToken);
            await Task.WhenAll(versionTask, interfaceTask);

            // The results are applied on the UI thread because they update controls; reading
            // .Result here does not block because WhenAll has already finished.
            await Dispatcher.InvokeAsync(() =>
            {
                _detectedGtsVersion = versionTask.Result;
                _detectedInterfaces = interfaceTask.Result;
                InterfaceDetectionText.Text = interfaceTask.Result.Message;
                ApplyDetectedInterface();
                UpdateHomeEnvironmentDisplay();
            });
            // The time is stamped only after both detections succeed, so after a failure the next
            // call tries again instead of being throttled.
            _environmentRefreshedAt = DateTimeOffset.UtcNow;
        }
        finally
        {
            _environmentRefreshGate.Release();
        }
    }

    private async Task RunCustomWorkflowAsync(CustomWorkflow workflow)
    {
        if (IsModuleSnapshotShape(workflow))
        {
            // A module-snapshot-shaped workflow whose definition is invalid shows the error in
            // both the log and the armed-scan text.
            if (!ModuleSnapshotWorkflowDefinition.TryCreate(workflow, out ModuleSnapshotWorkflowDefinition? definition, out string? error))
            {
                AppendWorkflowLine("MODULE SNAPSHOT", error);
                ArmedScanText.Text = error;
                return;
            }

            if (SimulationModeCheckBox.IsChecked == true)
            {
                await RunModuleSnapshotWorkflowAsync(workflow, definition);
                return;
            }

            // Outside simulation, a snapshot that is the only step is rejected; with more steps,
            // the workflow goes on to plan matching.
            if (workflow.Steps.Count == 1)
            {
                const string needsHealthCheck = "Module Snapshot needs a preceding Health Check in the same workflow. Add Health Check before this step, or use Simulation Mode for the fixture.";
                AppendWorkflowLine("MODULE SNAPSHOT", needsHealthCheck);
                ArmedScanText.Text = needsHealthCheck;
                return;
            }
        }

        // A workflow that matches a production plan is run through the GTS login automation, and
        // any steps it cannot automate are listed first.
        if (CustomWorkflowExecutionPlan.TryCreateForApp(workflow, out CustomWorkflowExecutionPlan? plan, out string? reason))
        {
            AppendWorkflowLine("CUSTOM", $"Custom workflow '{workflow.Name}' matched production executor '{plan.DisplayName}'.");
            if (plan.UnautomatedSteps.Count > 0)
            {
                AppendWorkflowLine("CUSTOM",
                    $"{plan.UnautomatedSteps.Count} step(s) will be skipped as not yet automated: {string.Join(", ", plan.UnautomatedSteps.Select(step => step.DisplayName ?? WorkflowStepKindInfo.DisplayName(step.Kind)))}.");
            }

            await RunGtsLoginAutomationAsync(false, false, workflow, null);
            return;
        }

        // All is true for an empty step list too; in this case the snapshot's error text replaces
        // the plan's reason given to the placeholder.
        if (SimulationModeCheckBox.IsChecked == true && workflow.Steps.All(step => step.Kind == WorkflowStepKind.ModuleLiveData))
        {
            ModuleSnapshotWorkflowDefinition.TryCreate(workflow, out _, out reason);
        }

        await RunCustomWorkflowPlaceholderAsync(workflow, reason);
    }

    /// <summary>
    /// Pre-writes metadata.json into the new run folder so a run that dies before its first real artifact write
    /// still leaves a self-describing entry.
    /// </summary>
    private async Task PersistInitialRunMetadataAsync(string kind, string status, string? summary, bool simulationMode)
    {
        // Without an active run folder and id there is nowhere to write, so the call does nothing.
        if (string.IsNullOrWhiteSpace(_activeGtsRunDirectory) || _activeGtsRunId is null)
        {
            return;
        }

        // The JSON is serialized and then redacted before anything reaches disk.
        string json = RedactSensitiveJson(JsonSerializer.Serialize(new
        {
            id = _activeGtsRunId.Value,
            startedAt = Directory.GetCreationTime(_activeGtsRunDirectory),
            completedAt = DateTimeOffset.Now,
            kind,
            status,
            summary = summary ?? string.Empty,
            simulationMode,
            appVersion = CurrentProductVersion,
            appInformationalVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion,
            gtsVersion = _activeRunGtsVersion,
            gtsProfile = simulationMode ? GtsWorkflowProfile.Simulation.ToString() : (_activeRunGtsVersion?.Profile ?? GtsWorkflowProfile.Unknown).ToString(),
            interfaceText = simulationMode ? "Simulation" : _activeRunInterface,
            configuredLaunchTarget = _gtsServerLoginAutomator.ResolveConfiguredLaunchTarget(),
            runDirectory = _activeGtsRunDirectory
        }, JsonDefaults.Options));

        // Any existing metadata.json in the run folder is overwritten.
        await File.WriteAllTextAsync(Path.Combine(_activeGtsRunDirectory, "metadata.json"), json);
    }
}

/// <summary>
/// A display row for one WorkflowRun, with every text derived once by FromRun.
/// </summary>
public sealed class ReportRow
{
    public required WorkflowRun Run { get; init; }
    public required string DateText { get; init; }
    public required string TimeText { get; init; }
    public required string VehicleText { get; init; }
    public required string VinDisplay { get; init; }
    public required string TypeText { get; init; }
    public required string StatusText { get; init; }
    public required string StatusKind { get; init; }

    public static ReportRow FromRun(WorkflowRun run)
    {
        DateTime localTime = run.StartedAt.LocalDateTime;
        // Blank parts are dropped, so Year "2019", an empty Make and Model "X" give "2019 X"; if
        // all three are blank, the text is "Unknown vehicle".
        string[] vehicleParts = new[] { run.Vehicle.Year, run.Vehicle.Make, run.Vehicle.Model }
            .Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        string vehicle = vehicleParts.Length > 0 ? string.Join(" ", vehicleParts) : "Unknown vehicle";

        // Label by workflow/content type: Health Check runs carry a "GTS Health Check" summary prefix, Vehicle
        // Exploration runs "Vehicle Exploration"; anything else falls back to the recorded scan level.
        int customIndex = run.Summary?.IndexOf("Custom workflow '", StringComparison.OrdinalIgnoreCase) ?? -1;
        string type;
        if (customIndex >= 0)
        {
            // The workflow's user-given name is wrapped in single quotes — show it in the type column.
            int nameStart = customIndex + "Custom workflow '".Length;
            // Example: "Custom workflow 'Brake check' done" gives "Custom Workflow (Brake check)";
            // an empty name or a missing closing quote (nameEnd -1) gives just "Custom Workflow".
            int nameEnd = run.Summary!.IndexOf('\'', nameStart);
            type = nameEnd > nameStart
                ? "Custom Workflow (" + run.Summary[nameStart..nameEnd] + ")"
                : "Custom Workflow";
        }
        else if (run.Summary?.StartsWith("GTS Health Check", StringComparison.OrdinalIgnoreCase) == true)
        {
            type = "Health Check";
        }
        else if (run.Summary?.StartsWith("Vehicle Exploration", StringComparison.OrdinalIgnoreCase) == true)
        {
            type = "Vehicle Exploration";
        }
        else
        {
            // Any kind other than Inspection is labelled Completion Scan.
            type = run.Kind == ZalmeLia.Core.ScanWorkflowKind.Inspection ? "Inspection Scan" : "Completion Scan";
        }

        return new ReportRow
        {
            Run = run,
            DateText = localTime.ToString("MMM d, yyyy"),
            TimeText = localTime.ToString("h:mm tt"),
            VehicleText = vehicle,
            VinDisplay = run.Vehicle.Vin ?? "VIN unknown",
            TypeText = type,
            StatusText = run.Status.ToString(),
            StatusKind = run.Status switch
            {
                ZalmeLia.Core.WorkflowRunStatus.Completed => "Success",
                ZalmeLia.Core.WorkflowRunStatus.Partial => "Warning",
                ZalmeLia.Core.WorkflowRunStatus.Failed => "Failed",
                _ => "Neutral"
            }
        };
    }

    /// <summary>
    /// This text is used wherever the row is shown as plain text rather than through its bound
    /// fields.
    /// </summary>
    public override string ToString() => $"{DateText} {TimeText} - {TypeText} - {VinDisplay}";
}

/// <summary>
/// A workflow designer row that pairs a display number and labels with the step definition it
/// stands for.
/// </summary>
public sealed class DesignerStepRow
{
    public required int Number { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required WorkflowStepDefinition Step { get; init; }
}
