/*
 * Handles the workflow designer's editing commands and the main window's reports and run-history
 * views. Designer handlers change the in-memory _designerWorkflow, then rebuild the step rows or
 * refresh the summary. Saving, loading and deleting go through _customWorkflowStore and reload
 * _customWorkflows, so the home cards and the edit menu follow the stored library. Replacing an
 * edited workflow first goes through ResolveUnsavedDesignerChangesAsync, which can save a draft
 * snapshot that a later save of the same workflow clears. On the reports side, ReportFilter drives
 * a refreshed collection view. For the selected history run, its JSON run log is read off the UI
 * thread to rebuild a step timeline and a fault total.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalmeLia.Core;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Moves the clicked step one place later by swapping it with the step after it. The last step,
    /// or a step not found in the list, is left where it is. The rebuild receives index + 1, which
    /// is where the moved step now sits.
    /// </summary>
    private void DesignerStepDown_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
        {
            return;
        }

        var index = _designerWorkflow.Steps.IndexOf(row.Step);
        if (index is >= 0 && index < _designerWorkflow.Steps.Count - 1)
        {
            (_designerWorkflow.Steps[index + 1], _designerWorkflow.Steps[index]) =
                (_designerWorkflow.Steps[index], _designerWorkflow.Steps[index + 1]);
            RebuildDesignerSteps(index + 1);
        }
    }

    /// <summary>
    /// Removes the clicked step and rebuilds the list around the position it left. Math.Min keeps
    /// that position in range: removing index 2 of three steps leaves two, so position 1 is passed.
    /// Removing the only step passes -1.
    /// </summary>
    private void DesignerStepRemove_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
        {
            return;
        }

        var index = _designerWorkflow.Steps.IndexOf(row.Step);
        if (index >= 0)
        {
            _designerWorkflow.Steps.RemoveAt(index);
            RebuildDesignerSteps(Math.Min(index, _designerWorkflow.Steps.Count - 1));
        }
    }

    /// <summary>
    /// Applies the select-all checkbox to the selected step's module list, and only when that step
    /// is a module live-data step. The two flags skip changes raised while the designer is being
    /// filled, or while the checkbox state is being set from code, so those updates neither add nor
    /// clear modules.
    /// </summary>
    private void DesignerSelectAllCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents
            || _updatingDesignerSelectAllState
            || DesignerStepsListBox?.SelectedItem is not DesignerStepRow
            {
                Step.Kind: WorkflowStepKind.ModuleLiveData
            } row)
        {
            return;
        }

        // Checking adds each universal module and each loaded vehicle module that is not already
        // selected, with live-data capture on. Existing selections keep their own flags.
        // Unchecking clears the whole list, including modules that were added one by one.
        if (DesignerSelectAllCheckBox.IsChecked == true)
        {
            foreach (var universal in UniversalModuleCatalog.All)
            {
                if (FindSelection(row.Step, universal.DisplayName, universal.Key) is null)
                {
                    row.Step.Modules.Add(new ModuleSelection
                    {
                        ModuleName = universal.DisplayName,
                        UniversalKey = universal.Key,
                        CaptureLiveData = true
                    });
                }
            }

            // Vehicle modules carry no universal key, so they are looked up and stored by name
            // only.
            foreach (var module in _designerLoadedVehicleModules)
            {
                if (FindSelection(row.Step, module.Name, null) is null)
                {
                    row.Step.Modules.Add(new ModuleSelection
                    {
                        ModuleName = module.Name,
                        CaptureLiveData = true
                    });
                }
            }
        }
        else
        {
            row.Step.Modules.Clear();
        }

        BuildModuleRows(row.Step);
        OnDesignerStepModulesChanged(row.Step);
    }

    /// <summary>
    /// The name is stored trimmed as it is typed. The null check returns when no designer workflow
    /// exists yet.
    /// </summary>
    private void DesignerNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressDesignerEvents || _designerWorkflow is null)
        {
            return;
        }

        _designerWorkflow.Name = DesignerNameTextBox.Text.Trim();
        UpdateDesignerSummary();
    }

    private void DesignerIncludeFfCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        _designerWorkflow.IncludeFreezeFrameIfDtcPresent = DesignerIncludeFfCheckBox.IsChecked == true;
        UpdateDesignerSummary();
    }

    /// <summary>
    /// No summary text depends on pinning, so only the workflow flag is updated here.
    /// </summary>
    private void DesignerPinCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        _designerWorkflow.PinnedToHome = DesignerPinCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Recomputes the step count, a rough duration and a bullet list of the data the workflow
    /// collects, all from the current steps.
    /// </summary>
    private void UpdateDesignerSummary()
    {
        DesignerTotalStepsText.Text = _designerWorkflow.Steps.Count.ToString();

        // The estimate counts 120 s per health check, 60 s per DTC clear and 45 s per other step,
        // plus 20 s per selected module on a live-data step. Example: a health check plus a
        // live-data step with three modules gives 120 + 45 + 60 = 225 s.
        var seconds = 0;
        foreach (var step in _designerWorkflow.Steps)
        {
            seconds += step.Kind switch
            {
                WorkflowStepKind.HealthCheck => 120,
                WorkflowStepKind.DtcClear => 60,
                _ => 45
            };

            if (step.Kind == WorkflowStepKind.ModuleLiveData)
            {
                seconds += 20 * step.Modules.Count;
            }
        }

        // Zero seconds occurs only with no steps. Under a minute occurs only with a single
        // 45-second step that has no modules. Otherwise minutes are rounded up and shown as a
        // two-minute range: 225 s gives ceil(3.75) = 4, shown as "~4-6 min".
        DesignerDurationText.Text = seconds == 0
            ? "~0 min"
            : seconds < 60
                ? "<1 min"
                : $"~{(int)Math.Ceiling(seconds / 60d)}-{(int)Math.Ceiling(seconds / 60d) + 2} min";

        if (_designerWorkflow.Steps.Count == 0)
        {
            DesignerDataToCollectText.Text = "No steps yet.";
            return;
        }

        // Adds one or more bullets per step, in step order. The workflow-wide freeze-frame line
        // comes last, and TrimEnd drops the final newline.
        var lines = new StringBuilder();
        foreach (var step in _designerWorkflow.Steps)
        {
            switch (step.Kind)
            {
                case WorkflowStepKind.HealthCheck:
                    // The health-check bullet names the prompt choice through PromptButtonName and
                    // notes a vehicle-wide RoB clear when that is set. A second bullet appears
                    // when report printing is on.
                    lines.AppendLine(step.HealthCheck.RobDataClear
                        ? $"• Health Check ({WorkflowStepKindInfo.PromptButtonName(step.HealthCheck.AdditionalInformationChoice)} additional data, RoB DATA CLEAR - entire vehicle)"
                        : $"• Health Check ({WorkflowStepKindInfo.PromptButtonName(step.HealthCheck.AdditionalInformationChoice)} additional data)");
                    if (step.HealthCheck.PrintReport)
                    {
                        lines.AppendLine("• Health Check report");
                    }

                    break;
                case WorkflowStepKind.DtcClear:
                    lines.AppendLine("• DTCs (cleared)");
                    break;
                case WorkflowStepKind.ModuleLiveData:
                    // One module reads "1 controller"; zero or several read "controllers". Each
                    // following bullet appears when at least one selected module asks for that
                    // data.
                    lines.AppendLine($"• Controller DTC capture ({step.Modules.Count} controller{(step.Modules.Count == 1 ? "" : "s")})");
                    if (step.Modules.Any(module => module.CaptureLiveData))
                    {
                        lines.AppendLine("• Complete Data List snapshot (selected controllers)");
                    }

                    if (step.Modules.Any(module => module.RequestRobData))
                    {
                        lines.AppendLine("• RoB requested (unavailable surfaces are flagged)");
                    }

                    if (step.Modules.Any(module => module.RequestFreezeFrame))
                    {
                        lines.AppendLine("• Ordinary DTC Freeze Frame requested (live retrieval not yet supported)");
                    }

                    break;
                case WorkflowStepKind.RobData:
                    lines.AppendLine("• RoB Data");
                    break;
                case WorkflowStepKind.FreezeFrameData:
                    lines.AppendLine("• Freeze Frame Data");
                    break;
            }
        }

        if (_designerWorkflow.IncludeFreezeFrameIfDtcPresent)
        {
            lines.AppendLine("• Ordinary DTC Freeze Frame for every selected controller");
        }

        DesignerDataToCollectText.Text = lines.ToString().TrimEnd();
    }

    private async void DesignerSaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name blocks saving. The stored name is trimmed.
        if (string.IsNullOrWhiteSpace(DesignerNameTextBox.Text))
        {
            DesignerStatusText.Text = "Give the workflow a name before saving.";
            return;
        }

        try
        {
            // Newness is decided before saving, by whether this Id is in the loaded library,
            // because the reloaded library would contain it.
            var isNewWorkflow = _customWorkflows.All(workflow => workflow.Id != _designerWorkflow.Id);
            _designerWorkflow.Name = DesignerNameTextBox.Text.Trim();
            // Drops the vehicle tag when no step uses vehicle-specific modules.
            if (!_designerWorkflow.HasVehicleSpecificModules())
            {
                _designerWorkflow.VehicleTag = null;
            }

            // The draft to clear is captured before any await, and only when it belongs to this
            // same workflow, so a draft of a different workflow is kept.
            var draftToClear = _designerDraftSnapshot?.Workflow.Id == _designerWorkflow.Id
                ? _designerDraftSnapshot
                : null;

            // The order is: save, clear the matching draft, reload the library, then rebuild home
            // cards and mark the designer clean. A failure at any await shows its message in the
            // status text and skips the remaining steps, so the designer is not marked clean.
            await _customWorkflowStore.SaveAsync(_designerWorkflow);
            await ClearMaterializedDraftAsync(draftToClear);
            _customWorkflows = await _customWorkflowStore.LoadAllAsync();
            BuildHomeCustomCards();
            MarkDesignerClean();
            UpdateDesignerModeIndicator();
            DesignerStatusText.Text = isNewWorkflow
                ? $"Created '{_designerWorkflow.Name}' in your workflow library."
                : $"Saved changes to '{_designerWorkflow.Name}'.";
        }
        catch (Exception ex)
        {
            DesignerStatusText.Text = $"Save failed: {ex.Message}";
        }
    }

    private async void DesignerEditWorkflowButton_Click(object sender, RoutedEventArgs e)
    {
        // Builds a drop-down under the edit button that is at least 280 wide. It lists saved
        // workflows sorted by name, ignoring case. With none saved, it shows a single disabled
        // entry instead.
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("AppContextMenu"),
            PlacementTarget = DesignerEditWorkflowButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = Math.Max(DesignerEditWorkflowButton.ActualWidth, 280)
        };

        if (_customWorkflows.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = BuildWorkflowMenuHeader(
                    "No saved workflows",
                    "Save this workflow first, then it can be edited from here.",
                    false),
                IsEnabled = false,
                Style = (Style)FindResource("AppMenuItem")
            });
        }
        else
        {
            foreach (var workflow in _customWorkflows
                         .OrderBy(workflow => workflow.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Each item loads its workflow into the designer as "Editing" without changing
                // page. The unsaved-changes prompt inside that load decides whether the switch
                // happens, and its result is ignored here.
                var captured = workflow;
                var item = new MenuItem
                {
                    Header = BuildWorkflowMenuHeader(
                        workflow.Name,
                        $"{workflow.Steps.Count} step{(workflow.Steps.Count == 1 ? "" : "s")}{(workflow.PinnedToHome ? " - shown on Home" : "")}",
                        workflow.Id == _designerWorkflow.Id),
                    Style = (Style)FindResource("AppMenuItem")
                };
                item.Click += async (_, _) => await LoadWorkflowIntoDesignerAsync(captured, "Editing", false);
                menu.Items.Add(item);
            }
        }

        menu.IsOpen = true;
    }

    private async void DesignerAddNewWorkflowButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing true makes a failed draft save bring up the designer page, so the error in the
        // status text can be seen.
        if (!await ResolveUnsavedDesignerChangesAsync(true))
        {
            return;
        }

        NewDesignerWorkflow();
        OpenDesignerPage();
        DesignerStatusText.Text = "Started a new workflow.";
    }

    /// <summary>
    /// Builds a menu header with an icon tile column and a stretching title and subtitle column.
    /// The current workflow gets the solid accent tile, a white glyph, a different glyph and a " -
    /// current" suffix on its subtitle.
    /// </summary>
    private UIElement BuildWorkflowMenuHeader(string title, string subtitle, bool isCurrent)
    {
        var grid = new Grid { MinWidth = 244 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Background = isCurrent ? (Brush)FindResource("AccentBrush") : (Brush)FindResource("AccentSoftBrush"),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = isCurrent ? "\uE73E" : "\uE710",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 14,
                Foreground = isCurrent ? Brushes.White : (Brush)FindResource("AccentTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grid.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = isCurrent ? $"{subtitle} - current" : subtitle,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
        grid.Children.Add(text);

        return grid;
    }

    private async Task<bool> LoadWorkflowIntoDesignerAsync(
        CustomWorkflow selected,
        string statusVerb,
        bool openDesignerPage)
    {
        // The same Id only reopens the page and sets the status, with no unsaved-changes prompt,
        // so in-progress edits stay in place.
        if (_designerWorkflow.Id == selected.Id)
        {
            if (openDesignerPage)
            {
                OpenDesignerPage();
            }

            DesignerStatusText.Text = $"{statusVerb} '{selected.Name}'.";
            return true;
        }

        // False means the prompt was cancelled or the draft save failed. In that case the designer
        // keeps its current workflow.
        if (!await ResolveUnsavedDesignerChangesAsync(openDesignerPage))
        {
            return false;
        }

        // The designer edits a clone, so the library entry in _customWorkflows stays unchanged
        // until a save reloads it.
        _designerWorkflow = CloneWorkflow(selected);
        SyncDesignerFromWorkflow();
        if (openDesignerPage)
        {
            OpenDesignerPage();
        }

        DesignerStatusText.Text = $"{statusVerb} '{selected.Name}'.";
        return true;
    }

    /// <summary>
    /// Returns true when the designer workflow may be replaced. A clean designer passes without a
    /// prompt.
    /// </summary>
    private async Task<bool> ResolveUnsavedDesignerChangesAsync(bool openDesignerOnError)
    {
        if (!IsDesignerDirty())
        {
            return true;
        }

        var prompt = new UnsavedWorkflowDialog
        {
            Owner = this
        };
        // ShowDialog blocks until the dialog closes, so Choice is read only after the user has
        // answered.
        prompt.ShowDialog();

        switch (prompt.Choice)
        {
            case UnsavedWorkflowChoice.SaveDraft:
                try
                {
                    // The draft is saved from a clone. The returned snapshot is kept so that a
                    // later save of the same workflow can clear it.
                    var draft = CloneWorkflow(_designerWorkflow);
                    _designerDraftSnapshot = await _customWorkflowStore.SaveDraftAsync(draft);
                    return true;
                }
                catch (Exception ex)
                {
                    if (openDesignerOnError)
                    {
                        OpenDesignerPage();
                    }

                    DesignerStatusText.Text = $"Could not save draft: {ex.Message}";
                    return false;
                }

            case UnsavedWorkflowChoice.Discard:
                return true;

            // Any other choice leaves the designer workflow as it is.
            default:
                return false;
        }
    }

    private async void DesignerDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a workflow whose Id is in the loaded library can be deleted, which means it has
        // been saved at least once.
        var selected = _customWorkflows.FirstOrDefault(workflow => workflow.Id == _designerWorkflow.Id);
        if (selected is null)
        {
            DesignerStatusText.Text = "Open a saved workflow before deleting.";
            return;
        }

        if (MessageBox.Show(
                this,
                $"Delete workflow '{selected.Name}' from your library?",
                "Delete workflow",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _customWorkflowStore.DeleteAsync(selected.Id);
            _customWorkflows = await _customWorkflowStore.LoadAllAsync();
            BuildHomeCustomCards();

            // Resets the designer to a new workflow when it still shows the deleted one, so it no
            // longer holds an Id that was just removed.
            if (_designerWorkflow.Id == selected.Id)
            {
                NewDesignerWorkflow();
            }

            DesignerStatusText.Text = $"Deleted '{selected.Name}'.";
        }
        catch (Exception ex)
        {
            DesignerStatusText.Text = $"Delete failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Deep-copies the workflow through a JSON round trip. Only properties the serializer writes
    /// survive, and the null-forgiving operator relies on a serialized non-null workflow reading
    /// back as non-null.
    /// </summary>
    private static CustomWorkflow CloneWorkflow(CustomWorkflow source)
    {
        var json = JsonSerializer.Serialize(source);
        return JsonSerializer.Deserialize<CustomWorkflow>(json)!;
    }

    /// <summary>
    /// Clears the draft after a save. The field is reset only when the store reports the draft
    /// cleared and the field still holds that same snapshot object. A newer draft saved during the
    /// await therefore stays tracked.
    /// </summary>
    private async Task ClearMaterializedDraftAsync(CustomWorkflowDraftSnapshot? expectedDraft)
    {
        if (expectedDraft is null)
        {
            return;
        }

        if (await _customWorkflowStore.ClearDraftIfUnchangedAsync(expectedDraft)
            && ReferenceEquals(_designerDraftSnapshot, expectedDraft))
        {
            _designerDraftSnapshot = null;
        }
    }

    /// <summary>
    /// After runs load, this refreshes the filtered reports view, selects the first run in history
    /// if nothing is selected yet, and syncs the failed-run buttons.
    /// </summary>
    private void AfterRunsLoaded()
    {
        _reportsView?.Refresh();
        if (HistoryRunComboBox.SelectedItem is null && _recentRuns.Count > 0)
        {
            HistoryRunComboBox.SelectedIndex = 0;
        }

        UpdateFailedRunReportButtons();
    }

    private async void HistoryRunComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The buttons are updated before the async load, so they match the new selection at once.
        UpdateFailedRunReportButtons();
        if (HistoryRunComboBox.SelectedItem is ReportRow row)
        {
            await LoadHistoryRunAsync(row);
        }
    }

    /// <summary>
    /// Fills the header fields and a loading placeholder immediately, then rebuilds the step
    /// timeline and fault total from the run log.
    /// </summary>
    private async Task LoadHistoryRunAsync(ReportRow row)
    {
        var run = row.Run;
        var finished = run.CompletedAt;
        HistoryVehicleText.Text = row.VehicleText;
        HistoryVinText.Text = $"VIN {row.VinDisplay}";
        // Duration is shown only for finished runs, measured from start to completion.
        HistoryDurationText.Text = finished is null
            ? "--"
            : FormatDuration((finished.Value - run.StartedAt).TotalSeconds);
        HistoryFaultCountText.Text = "--";
        HistoryStepsPanel.Children.Clear();
        HistoryStepsPanel.Children.Add(new TextBlock
        {
            Text = "Loading run details...",
            Foreground = (Brush)FindResource("TextMutedBrush"),
            FontSize = 12
        });

        var steps = new List<(string Title, string Message, DateTimeOffset? Timestamp)>();
        var totalFaults = 0;
        var hasFaultData = false;
        try
        {
            (steps, (totalFaults, hasFaultData)) = await Task.Run(() =>
            {
                var detailSteps = new List<(string Title, string Message, DateTimeOffset? Timestamp)>();
                var faultTotals = (Total: 0, HasData: false);
                var logPath = Path.Combine(run.RunDirectory, WorkflowRun.RunLogFileName);
                if (File.Exists(logPath))
                {
                    foreach (var line in SplitJsonLogEntries(File.ReadLines(logPath)))
                    {
                        try
                        {
                            // Each entry is parsed on its own. A malformed entry is skipped by the
                            // inner catch, and the remaining entries are still read.
                            using var document = JsonDocument.Parse(line);
                            var root = document.RootElement;
                            DateTimeOffset? timestamp = null;
                            // With AssumeUniversal, a timestamp that has no offset is read as UTC.
                            // An unparsable timestamp stays null.
                            if (GetJsonString(root, "timestampUtc") is { } timestampText
                                && DateTimeOffset.TryParse(timestampText, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal, out var parsedTimestamp))
                            {
                                timestamp = parsedTimestamp;
                            }

                            var title = GetJsonString(root, "stepTitle") ?? "";
                            var message = GetJsonString(root, "message") ?? "";
                            var phase = GetJsonString(root, "phase") ?? "";
                            // A "Start" entry opens a new row. A later titled entry updates
                            // whichever row is last, without comparing titles: its message applies
                            // if not blank, and its timestamp applies if present. Example: Start
                            // "Scan"/"Reading" at 10:00, then a blank-message entry at 10:02,
                            // gives a row "Scan", "Reading", 10:02. Entries without a title, or
                            // before the first Start, add no row.
                            if (!string.IsNullOrWhiteSpace(title))
                            {
                                if (phase == "Start")
                                {
                                    detailSteps.Add((title, message, timestamp));
                                }
                                else if (detailSteps.Count > 0)
                                {
                                    detailSteps[^1] = (detailSteps[^1].Title,
                                        string.IsNullOrWhiteSpace(message)
                                            ? detailSteps[^1].Message
                                            : message,
                                        timestamp ?? detailSteps[^1].Timestamp);
                                }
                            }

                            // Fault counts are summed over entries that have a numeric
                            // StoredFaultCount. HasData tells a real total of zero apart from
                            // having no counts at all.
                            var hasFaultCount =
                                root.TryGetProperty(
                                    nameof(ArtifactDescriptor.StoredFaultCount),
                                    out var faultCount)
                                && faultCount.ValueKind == JsonValueKind.Number;
                            if (hasFaultCount)
                            {
                                faultTotals.HasData = true;
                                faultTotals.Total += faultCount.GetInt32();
                            }
                        }
                        catch (JsonException)
                        {
                        }
                    }
                }

                return (detailSteps, faultTotals);
            });
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (JsonException)
        {
        }

        // A newer selection owns the panel now, so this load's results are no longer shown.
        if (!ReferenceEquals(HistoryRunComboBox.SelectedItem, row))
        {
            return;
        }

        HistoryStepsPanel.Children.Clear();
        // With no Start entries, a single placeholder row at the run's start time is shown.
        var displaySteps = steps.Count == 0
            ? new List<(string Title, string Message, DateTimeOffset? Timestamp)>
            {
                ("Run started", "The workflow began before step telemetry was recorded.", run.StartedAt)
            }
            : steps;

        var number = 1;
        foreach (var step in displaySteps)
        {
            HistoryStepsPanel.Children.Add(BuildHistoryStepRow(number, step.Title, step.Message, step.Timestamp));
            number++;
        }

        // The completion row is numbered after the steps and shows the status in lowercase, for
        // example "Run failed".
        if (finished is not null)
        {
            HistoryStepsPanel.Children.Add(BuildHistoryStepRow(number,
                $"Run {run.Status.ToString().ToLowerInvariant()}",
                "Report files were saved to the run folder.",
                finished));
        }

        // A total of zero uses the success brush and any other total uses the warning brush.
        // Without fault data, the text stays "--".
        if (hasFaultData)
        {
            HistoryFaultCountText.Text = totalFaults.ToString();
            HistoryFaultCountText.Foreground = totalFaults == 0
                ? (Brush)FindResource("StatusSuccessTextBrush")
                : (Brush)FindResource("StatusWarningTextBrush");
        }
        else
        {
            HistoryFaultCountText.Foreground = (Brush)FindResource("TextPrimaryBrush");
        }
    }

    private static string? GetJsonString(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Turns log lines into JSON object texts, accepting both one-object-per-line entries and
    /// pretty-printed objects. While no object is open, blank lines are skipped and a line that
    /// starts with "{" and ends with "}" after trimming its end is yielded alone. Any other line
    /// opens a buffer.
    /// </summary>
    private static IEnumerable<string> SplitJsonLogEntries(IEnumerable<string> lines)
    {
        var buffer = new StringBuilder();
        foreach (var line in lines)
        {
            if (buffer.Length == 0)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var trimmed = line.TrimEnd();
                if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
                {
                    yield return trimmed;
                    continue;
                }

                buffer.AppendLine(line);
                continue;
            }

            buffer.AppendLine(line);
            // A buffered object ends only at a line that is exactly "}" after trimming its end, so
            // indented inner closing braces do not end it. Example: "{", "  \"a\": {", "  }", "}"
            // yields one four-line entry.
            if (line.TrimEnd() == "}")
            {
                yield return buffer.ToString();
                buffer.Clear();
            }
        }

        // An unterminated trailing buffer is still yielded. If it is incomplete, parsing fails and
        // the caller skips it.
        if (buffer.Length > 0)
        {
            yield return buffer.ToString();
        }
    }

    /// <summary>
    /// Builds a timeline row with three columns: the numbered bubble, the title with its message
    /// below only when the message is not blank, and the local time as h:mm:ss tt. A null timestamp
    /// leaves the time empty.
    /// </summary>
    private UIElement BuildHistoryStepRow(int number, string title, string message, DateTimeOffset? timestamp)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var bubble = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = (Brush)FindResource("AccentSoftBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = number.ToString(),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("AccentTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var text = new StackPanel { Margin = new Thickness(9, 0, 8, 0) };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrWhiteSpace(message))
        {
            text.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 11,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        var time = new TextBlock
        {
            Text = timestamp?.LocalDateTime.ToString("h:mm:ss tt") ?? string.Empty,
            FontSize = 10.5,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Top
        };

        Grid.SetColumn(text, 1);
        Grid.SetColumn(time, 2);
        grid.Children.Add(bubble);
        grid.Children.Add(text);
        grid.Children.Add(time);
        return grid;
    }

    private void ViewFullReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryRunComboBox.SelectedItem is ReportRow row)
        {
            OpenPreferredRunReportOrFolder(row.Run);
        }
    }

    private void ReportFailedHistoryRunButton_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryRunComboBox.SelectedItem is ReportRow row)
        {
            OpenFailedRunFeedback(row.Run);
        }
    }

    private bool ReportFilter(object candidate)
    {
        // Filter predicate for the reports view. Any item that is not a ReportRow is hidden.
        if (candidate is not ReportRow row)
        {
            return false;
        }

        // Range index 1 keeps today's runs by local calendar date. Index 2 keeps the last 7 days
        // and index 3 the last 30, both counted back from now. Any other index, or a missing combo
        // box, applies no date limit. Example: with index 2, a run from 8 days ago is hidden and
        // one from 6 days ago is kept.
        var rangeIndex = ReportsRangeComboBox?.SelectedIndex ?? 0;
        var days = rangeIndex switch
        {
            1 => 1,
            2 => 7,
            3 => 30,
            _ => 0
        };

        if (days == 1 && row.Run.StartedAt.LocalDateTime.Date != DateTime.Today)
        {
            return false;
        }

        if (days > 1 && row.Run.StartedAt < DateTimeOffset.Now.AddDays(-days))
        {
            return false;
        }

        // The search is a case-insensitive substring match over vehicle, VIN, type and status. A
        // blank term leaves only the date filter.
        var term = ReportsSearchBox?.Text?.Trim();
        if (string.IsNullOrWhiteSpace(term))
        {
            return true;
        }

        return row.VehicleText.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.VinDisplay.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.TypeText.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.StatusText.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private void ReportsFilter_Changed(object sender, TextChangedEventArgs e)
    {
        // Refresh re-runs ReportFilter over every row, so each filter change takes effect at once.
        _reportsView?.Refresh();
    }

    private void ReportsRange_Changed(object sender, SelectionChangedEventArgs e)
    {
        _reportsView?.Refresh();
    }

    private void OpenRunFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecentRunsListBox.SelectedItem is ReportRow row)
        {
            OpenDirectoryInExplorer(row.Run.RunDirectory);
        }
    }

    private void OpenSelectedRunReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecentRunsListBox.SelectedItem is ReportRow row)
        {
            OpenPreferredRunReportOrFolder(row.Run);
        }
    }

    private void ReportFailedRunButton_Click(object sender, RoutedEventArgs e)
    {
        if (RecentRunsListBox.SelectedItem is ReportRow row)
        {
            OpenFailedRunFeedback(row.Run);
        }
    }

    /// <summary>
    /// Enables each failed-run report button only when the selection in its own list is a failed or
    /// cancelled run. A button that is absent is skipped.
    /// </summary>
    private void UpdateFailedRunReportButtons()
    {
        if (ReportFailedHistoryRunButton is not null)
        {
            ReportFailedHistoryRunButton.IsEnabled = HistoryRunComboBox?.SelectedItem is ReportRow historyRow
                && IsReportableFailedRun(historyRow.Run);
        }

        if (ReportFailedRunButton is not null)
        {
            ReportFailedRunButton.IsEnabled = RecentRunsListBox?.SelectedItem is ReportRow row
                && IsReportableFailedRun(row.Run);
        }
    }

    private static bool IsReportableFailedRun(WorkflowRun run) =>
        run.Status is WorkflowRunStatus.Failed or WorkflowRunStatus.Cancelled;

    private void OpenFailedRunFeedback(WorkflowRun run)
    {
        // The status is checked again here, so a run that is neither failed nor cancelled shows an
        // information box instead of opening the feedback dialog.
        if (!IsReportableFailedRun(run))
        {
            MessageBox.Show(
                this,
                "Select a failed or cancelled run before creating a failed-run report.",
                "No failed run selected",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        OpenFeedbackDialog(run);
    }
}
