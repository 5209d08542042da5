/*
 * Builds and wires the workflow designer's per-controller checkbox rows, the vehicle
 * Year/Make/Model pickers and the Health Check and DTC Clear step toggles, writing changes
 * directly into the designer's workflow model. Checkbox handlers find the matching ModuleSelection
 * through FindSelection, change it, then call OnDesignerStepModulesChanged, which rebuilds the
 * step rows and summary while keeping the selected index. The shared _suppressDesignerEvents flag
 * is raised around programmatic control updates so the handlers here return early instead of
 * writing back into the model. The vehicle pickers store a WorkflowVehicleTag and, for a selected
 * ModuleLiveData step, reload that step's vehicle modules, while MigrateLegacyModuleSelections
 * rewrites older saved selections into universal-key form.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media;
using ZalmeLia.Core;

namespace ZalmeLia.App;

// Workflow designer: controller checklist rows, vehicle Year/Make/Model
// pickers and the Health Check / DTC Clear step options.

public partial class MainWindow
{
    // Guidance shown when a vehicle has no known controllers yet.
    private void ShowHealthCheckRequiredNotice(Border container, TextBlock text, string vehicleDescription, string? suffix = null)
    {
        container.Background = (Brush)FindResource("WarningSoftBrush");
        container.BorderBrush = (Brush)FindResource("WarningBrush");
        container.Padding = new Thickness(10, 8, 10, 8);
        // Existing inlines are cleared first so a repeated call replaces the notice instead of
        // appending a second copy.
        text.Inlines.Clear();
        text.Foreground = (Brush)FindResource("TextSecondaryBrush");
        // The leading run draws a glyph from the Segoe MDL2 Assets icon font in the warning
        // colour, followed by two spaces.
        text.Inlines.Add(new Run("\uE7BA  ") { FontFamily = new FontFamily("Segoe MDL2 Assets"), Foreground = (Brush)FindResource("WarningBrush") });
        text.Inlines.Add(new Run($"No controller data for {vehicleDescription} yet. "));
        text.Inlines.Add(new Run("Perform a Health Check on this vehicle to populate this controller list.") { FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("WarningBrush") });
        // The suffix is added only when it has visible content, and it is separated from the bold
        // sentence by a single space.
        if (!string.IsNullOrWhiteSpace(suffix))
        {
            text.Inlines.Add(new Run(" " + suffix));
        }

        // The method only ever makes the container visible; hiding it again is left to the caller.
        container.Visibility = Visibility.Visible;
    }


    /// <summary>
    /// With no universal key, only non-universal entries are matched, by name and ignoring case;
    /// with a key, the name is ignored and only the key is compared. For example, ("Engine",
    /// "ENGINE") finds an entry keyed "engine", whatever its name. Only the first match is
    /// returned, so duplicate entries beyond the first are never seen here.
    /// </summary>
    private static ModuleSelection? FindSelection(WorkflowStepDefinition step, string moduleName, string? universalKey)
    {
        return universalKey is null
            ? step.Modules.FirstOrDefault(candidate =>
                !candidate.IsUniversal &&
                string.Equals(candidate.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase))
            : step.Modules.FirstOrDefault(candidate =>
                string.Equals(candidate.UniversalKey, universalKey, StringComparison.OrdinalIgnoreCase));
    }

    // Checkbox columns: controller, Data List, RoB, ordinary FFD.
    private Grid CreateModuleRow(WorkflowStepDefinition step, string label, string moduleName, string? universalKey, bool robSupported, bool ffSupported, ModuleSelection? selection)
    {
        // Column 0 stretches to hold the controller label, and columns 1 to 3 have fixed widths of
        // 62, 46 and 40 for the Data List, RoB and FFD boxes.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        // The row's initial state comes only from whether a selection exists, so passing a null
        // selection gives an unchecked row with every flag box disabled.
        var include = new CheckBox { Content = label, FontSize = 12.5, IsChecked = selection is not null, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Enter this controller and capture its DTC page. Selecting it also turns on Data List; uncheck Data List for DTC-only capture." };
        var liveCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.CaptureLiveData == true, IsEnabled = selection is not null, ToolTip = "Open this controller's Data List, scroll its items into view and save populated values. Missing values are flagged as partial capture." };
        // RoB and FFD stay disabled for controllers that do not support them, even when the
        // controller is selected.
        var robCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.RequestRobData == true, IsEnabled = selection is not null && robSupported, ToolTip = robSupported ? "Request read-only RoB (vehicle control history). If this vehicle has no supported RoB surface, flag it and continue. This does not clear RoB." : "RoB is not available for this controller" };
        var ffCheck = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsChecked = selection?.RequestFreezeFrame == true, IsEnabled = selection is not null && ffSupported, ToolTip = ffSupported ? "Request ordinary DTC Freeze Frame Data. Live retrieval is not yet supported and is flagged; the synthetic fixture supports it. The workflow-wide FFD option overrides this box." : "Ordinary FFD is not available for this controller" };

        // UI Automation ids/names so scripted runs can get/set individual
        // checkboxes: "Module:<universal:key>:<flag>" or
        // "Module:<vehicle:name>:<flag>" for manufacturer data.
        var moduleKey = universalKey is null ? $"vehicle:{moduleName}" : $"universal:{universalKey}";
        foreach (var (box, flag, label2) in new[]
        {
            (include, "Selected", $"Select {label}"),
            (liveCheck, "DataList", $"Data List for {label}"),
            (robCheck, "RoB", $"RoB for {label}"),
            (ffCheck, "FreezeFrame", $"Ordinary FFD for {label}")
        })
        {
            // For example, universal key "abs" gives the id "Module:universal:abs:RoB", and a
            // manufacturer controller named "Gateway" gives "Module:vehicle:Gateway:Selected".
            AutomationProperties.SetAutomationId(box, $"Module:{moduleKey}:{flag}");
            AutomationProperties.SetName(box, label2);
        }

        include.Checked += (_, _) =>
        {
            // The selection is added only when none exists, so checking the box again does not
            // create a duplicate entry, and a new selection starts with Data List on.
            if (FindSelection(step, moduleName, universalKey) is null)
            {
                step.Modules.Add(new ModuleSelection
                {
                    ModuleName = moduleName,
                    UniversalKey = universalKey,
                    CaptureLiveData = true
                });
            }

            liveCheck.IsEnabled = true;
            // If the box was unchecked, this raises its Checked handler, which sets
            // CaptureLiveData through SetModuleFlag and refreshes the step list a second time.
            liveCheck.IsChecked = true;
            // RoB and FFD are re-enabled only as far as the controller supports them; they stay
            // unchecked because a new selection has both flags false.
            robCheck.IsEnabled = robSupported;
            ffCheck.IsEnabled = ffSupported;
            OnDesignerStepModulesChanged(step);
            UpdateDesignerSelectAllState(step);
        };
        include.Unchecked += (_, _) =>
        {
            // Every matching entry is removed, not only the first, using the same key-or-name rule
            // as FindSelection.
            step.Modules.RemoveAll(candidate => universalKey is not null
                ? string.Equals(candidate.UniversalKey, universalKey, StringComparison.OrdinalIgnoreCase)
                : !candidate.IsUniversal && string.Equals(candidate.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase));
            // The entry is removed before the flag boxes are cleared, so their Unchecked handlers
            // find no selection in SetModuleFlag and leave the model alone.
            liveCheck.IsChecked = false;
            robCheck.IsChecked = false;
            ffCheck.IsChecked = false;
            liveCheck.IsEnabled = false;
            robCheck.IsEnabled = false;
            ffCheck.IsEnabled = false;
            OnDesignerStepModulesChanged(step);
            UpdateDesignerSelectAllState(step);
        };
        // Each flag box routes through SetModuleFlag, so a flag change is a no-op while the
        // controller has no selection.
        liveCheck.Checked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.CaptureLiveData = true);
        liveCheck.Unchecked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.CaptureLiveData = false);
        robCheck.Checked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.RequestRobData = true);
        robCheck.Unchecked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.RequestRobData = false);
        ffCheck.Checked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.RequestFreezeFrame = true);
        ffCheck.Unchecked += (_, _) => SetModuleFlag(step, moduleName, universalKey, selection => selection.RequestFreezeFrame = false);
        // The include checkbox stays in column 0 by default, so only the three flag boxes need an
        // explicit column.
        Grid.SetColumn(liveCheck, 1);
        Grid.SetColumn(robCheck, 2);
        Grid.SetColumn(ffCheck, 3);
        grid.Children.Add(include);
        grid.Children.Add(liveCheck);
        grid.Children.Add(robCheck);
        grid.Children.Add(ffCheck);
        return grid;
    }

    /// <summary>
    /// Applies the update to the first matching selection and refreshes the step list only when a
    /// selection was found.
    /// </summary>
    private void SetModuleFlag(WorkflowStepDefinition step, string moduleName, string? universalKey, Action<ModuleSelection> update)
    {
        var selection = FindSelection(step, moduleName, universalKey);
        if (selection is not null)
        {
            update(selection);
            OnDesignerStepModulesChanged(step);
        }
    }


    private void UpdateDesignerSelectAllState(WorkflowStepDefinition step)
    {
        // Select All shows checked only when every catalog definition and every loaded vehicle
        // module has a selection; if both lists are empty, All returns true and the box shows
        // checked.
        var universalSelected = UniversalModuleCatalog.All.All(definition => FindSelection(step, definition.DisplayName, definition.Key) is not null);
        var manufacturerSelected = _designerLoadedVehicleModules.All(module => FindSelection(step, module.Name, null) is not null);
        // The guard is saved and restored rather than reset to false, so a call made while it is
        // already set leaves it set for the outer caller.
        var previousState = _updatingDesignerSelectAllState;
        _updatingDesignerSelectAllState = true;
        try
        {
            DesignerSelectAllCheckBox.IsChecked = universalSelected && manufacturerSelected;
        }
        finally
        {
            _updatingDesignerSelectAllState = previousState;
        }
    }

    // Builder vehicle section: Year/Make/Model dropdowns share data with the
    // vehicle tag.
    private void SyncDesignerVehiclePickers()
    {
        _suppressDesignerEvents = true;
        try
        {
            // The item sources are assigned only once, on the first sync, while the year box is
            // still empty.
            if (DesignerVehicleYearComboBox.Items.Count == 0)
            {
                DesignerVehicleYearComboBox.ItemsSource = VehicleYearChoices;
                DesignerVehicleMakeComboBox.ItemsSource = VehicleMakeChoices;
            }

            var tag = _designerWorkflow.VehicleTag;
            // The year is matched with a case-sensitive string comparison and the make ignoring
            // case; with no tag, both lookups give null and the boxes are cleared.
            DesignerVehicleYearComboBox.SelectedItem = VehicleYearChoices.FirstOrDefault(year => year == tag?.Year);
            DesignerVehicleMakeComboBox.SelectedItem = VehicleMakeChoices.FirstOrDefault(make => string.Equals(make, tag?.Make, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            // The flag is reset to false, not restored, so this method must not run inside another
            // suppressed block that expects the flag to stay set.
            _suppressDesignerEvents = false;
        }

        // The model refill runs outside the guard without being awaited; it raises the guard
        // itself around its own control updates.
        _ = PopulateDesignerModelChoicesAsync(_designerWorkflow.VehicleTag?.Model);
    }

    // Refills the designer's model dropdown for the selected make: known
    // models from the placeholder catalog merged with the module knowledge
    // store.
    private async Task PopulateDesignerModelChoicesAsync(string? selectModel)
    {
        // The make is read from the dropdown, so the make selection must already be set before
        // this runs.
        var make = DesignerVehicleMakeComboBox.SelectedItem as string;
        // The case-insensitive sorted set merges spellings that differ only in case and keeps the
        // first one added; for example, a catalog "Camry" and a store "CAMRY" give the single
        // entry "Camry".
        var models = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(make))
        {
            foreach (var known in PlaceholderVehicleCatalog.Vehicles)
            {
                if (string.Equals(known.Make, make, StringComparison.OrdinalIgnoreCase))
                {
                    models.Add(known.Model);
                }
            }

            try
            {
                // Any exception from the knowledge store is swallowed, leaving only the catalog
                // models in the set.
                var knowledgeVehicles = await _moduleKnowledgeStore.GetKnownVehiclesAsync();
                foreach (var known in knowledgeVehicles)
                {
                    if (string.Equals(known.Make, make, StringComparison.OrdinalIgnoreCase))
                    {
                        models.Add(known.Model);
                    }
                }
            }
            catch
            {
                // Falls back to the catalog list above.
            }
        }

        _suppressDesignerEvents = true;
        try
        {
            // With no make selected, the set is empty, so the model dropdown is cleared.
            DesignerVehicleModelComboBox.ItemsSource = models.ToList();
            // When the requested model is null or absent from the list, nothing is selected.
            DesignerVehicleModelComboBox.SelectedItem = models.FirstOrDefault(model => string.Equals(model, selectModel, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _suppressDesignerEvents = false;
        }
    }

    // Make dropdown: refill the models for the new make, then apply; the
    // other dropdowns: apply.
    private async void DesignerVehicleYmmComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        if (sender == DesignerVehicleMakeComboBox)
        {
            // The current model is passed on so it stays selected if the new make also lists it;
            // otherwise the model becomes null and the apply below stops at its completeness
            // check.
            await PopulateDesignerModelChoicesAsync(DesignerVehicleModelComboBox.SelectedItem as string);
        }

        ApplyDesignerVehicleSelection();
    }

    private void ApplyDesignerVehicleSelection()
    {
        var year = DesignerVehicleYearComboBox.SelectedItem as string;
        var make = DesignerVehicleMakeComboBox.SelectedItem as string;
        var model = DesignerVehicleModelComboBox.SelectedItem as string;
        // An incomplete Year/Make/Model leaves the existing vehicle tag untouched.
        if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(make) || string.IsNullOrWhiteSpace(model))
        {
            return;
        }

        var existing = _designerWorkflow.VehicleTag;
        // The comparison ignores case, so changing only the capitalisation of the same vehicle
        // still keeps its VIN prefix.
        var unchanged = existing is not null &&
                        string.Equals(existing.Year, year, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existing.Make, make, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existing.Model, model, StringComparison.OrdinalIgnoreCase);
        // The VIN prefix is kept only while the vehicle stays the same.
        _designerWorkflow.VehicleTag = new WorkflowVehicleTag
        {
            Year = year,
            Make = make,
            Model = model,
            VinPrefix = unchanged ? existing!.VinPrefix : null
        };

        // Controller lists are reloaded only when the step shown in the editor is a ModuleLiveData
        // step; the load is started without being awaited.
        if (DesignerStepsListBox.SelectedItem is DesignerStepRow selected && selected.Step.Kind == WorkflowStepKind.ModuleLiveData)
        {
            _ = LoadDesignerVehicleModulesAsync(selected.Step);
        }
    }

    private static void MigrateLegacyModuleSelections(CustomWorkflow workflow)
    {
        // Drop universal entries whose key no longer has a catalog
        // definition.
        foreach (var step in workflow.Steps)
        {
            // A universal entry whose key is no longer in the catalog is removed outright rather
            // than converted to a manufacturer entry.
            step.Modules.RemoveAll(module => module.IsUniversal && UniversalModuleCatalog.FindByKey(module.UniversalKey) is null);
        }

        // Name mapping is skipped once the workflow has a vehicle tag or still holds any universal
        // entry, so it runs at most on untagged workflows with only name-based selections.
        if (workflow.VehicleTag is not null || workflow.Steps.Any(step => step.Modules.Any(module => module.IsUniversal)))
        {
            return;
        }

        // Older workflow: map entries named like the old checkbox labels to
        // universal keys.
        var nameToKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Engine (ECM)"] = "engine",
            ["Transmission (TCM)"] = "transmission",
            ["ABS/VSC/TRAC"] = "abs",
            ["SRS Airbag"] = "airbag",
            ["Body (BCM)"] = "body",
            ["EPS (Power Steering)"] = "eps"
        };
        foreach (var step in workflow.Steps)
        {
            foreach (var selection in step.Modules)
            {
                // Only exact label text matches, ignoring case; for example, "Body (BCM)" maps to
                // "body", then takes that catalog entry's key and display name.
                if (nameToKey.TryGetValue(selection.ModuleName, out var key))
                {
                    var definition = UniversalModuleCatalog.FindByKey(key);
                    // A mapped key that the catalog no longer defines leaves the entry as a plain
                    // named selection.
                    if (definition is not null)
                    {
                        selection.UniversalKey = definition.Key;
                        selection.ModuleName = definition.DisplayName;
                    }
                }
            }
        }
    }

    private void OnDesignerStepModulesChanged(WorkflowStepDefinition step)
    {
        // Rebuilding the step list resets the ListBox selection and the
        // editor, so a step-content change (checkbox, module flag) keeps
        // both: reselect whichever step (re)appears at the same index.
        var selectedIndex = DesignerStepsListBox.SelectedIndex;
        _suppressDesignerEvents = true;
        try
        {
            // Rows are rebuilt in the workflow's step order, numbered from 1, and a step without a
            // display name is titled by its kind.
            _designerSteps.Clear();
            for (var i = 0; i < _designerWorkflow.Steps.Count; i++)
            {
                var workflowStep = _designerWorkflow.Steps[i];
                _designerSteps.Add(new DesignerStepRow
                {
                    Number = i + 1,
                    Title = $"{i + 1}. {workflowStep.DisplayName ?? WorkflowStepKindInfo.DisplayName(workflowStep.Kind)}",
                    Subtitle = DescribeStepShort(workflowStep),
                    Step = workflowStep
                });
            }

            DesignerStepsListBox.SelectedIndex = selectedIndex;
        }
        finally
        {
            _suppressDesignerEvents = false;
        }

        // The summary is updated after the guard is lowered.
        UpdateDesignerSummary();
    }

    // Embedded Health Check additional-information toggle: on asks for
    // How it works and Status (Retrieve); off makes no changes
    // (Skip).
    private void DesignerHealthCheckAdditionalInfoToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        // The property pattern accepts only a selected row whose step kind is HealthCheck; any
        // other selection ignores the toggle.
        if (DesignerStepsListBox.SelectedItem is not DesignerStepRow { Step.Kind: WorkflowStepKind.HealthCheck } row)
        {
            return;
        }

        // An unchecked or indeterminate toggle both count as Skip.
        row.Step.HealthCheck.AdditionalInformationChoice = DesignerHealthCheckAdditionalInfoToggle.IsChecked == true
            ? HealthCheckAdditionalInformationChoice.Retrieve
            : HealthCheckAdditionalInformationChoice.Skip;
        // The clear option only applies to the How it works path; any non-HIW
        // answer turns it back off.
        if (row.Step.HealthCheck.AdditionalInformationChoice != HealthCheckAdditionalInformationChoice.Retrieve)
        {
            row.Step.HealthCheck.RobDataClear = false;
        }

        // The RoB clear toggle is re-synced so it becomes disabled and unchecked as soon as Skip
        // is chosen.
        SyncDesignerRobClearToggle(row.Step.HealthCheck);
        OnDesignerStepModulesChanged(row.Step);
    }

    // RoB clear: only honoured while How it works and Status is chosen.
    private void DesignerRobClearToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        if (DesignerStepsListBox.SelectedItem is not DesignerStepRow { Step.Kind: WorkflowStepKind.HealthCheck } row)
        {
            return;
        }

        // The stored value is true only when the box is ticked and Retrieve is chosen; for
        // example, ticking it under Skip stores false, and the sync below unchecks the box again.
        row.Step.HealthCheck.RobDataClear =
            DesignerRobClearToggle.IsChecked == true &&
            row.Step.HealthCheck.AdditionalInformationChoice == HealthCheckAdditionalInformationChoice.Retrieve;
        SyncDesignerRobClearToggle(row.Step.HealthCheck);
        OnDesignerStepModulesChanged(row.Step);
    }

    private void SyncDesignerRobClearToggle(HealthCheckStepConfig config)
    {
        // Both the clear toggle's enabled state and its checked state depend on Retrieve being
        // chosen.
        var h01Selected = config.AdditionalInformationChoice == HealthCheckAdditionalInformationChoice.Retrieve;
        _suppressDesignerEvents = true;
        try
        {
            DesignerRobClearToggle.IsEnabled = h01Selected;
            DesignerRobClearToggle.IsChecked = h01Selected && config.RobDataClear;
        }
        finally
        {
            _suppressDesignerEvents = false;
        }

        // The disclosure text is shown only while the clear is actually in effect, that is, when
        // Retrieve is chosen and RobDataClear is true.
        DesignerRobClearDisclosureText.Visibility = h01Selected && config.RobDataClear
            ? Visibility.Visible
            : Visibility.Collapsed;
    }


    // Embedded Health Check print/save and structured data capture toggles.
    private void DesignerHealthCheckCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        if (DesignerStepsListBox.SelectedItem is not DesignerStepRow { Step.Kind: WorkflowStepKind.HealthCheck } row)
        {
            return;
        }

        // One print/save checkbox drives both print and save.
        row.Step.HealthCheck.PrintReport = DesignerHealthCheckPrintCheckBox.IsChecked == true;
        // SaveReport always mirrors PrintReport, so the two can't be set apart from this editor.
        row.Step.HealthCheck.SaveReport = row.Step.HealthCheck.PrintReport;
        // Structured capture is read from its own checkbox, independent of the print/save setting.
        row.Step.HealthCheck.CaptureStructuredData = DesignerHealthCheckCaptureCheckBox.IsChecked == true;
        OnDesignerStepModulesChanged(row.Step);
    }

    private void DesignerDtcClearPostCheckToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        if (DesignerStepsListBox.SelectedItem is not DesignerStepRow { Step.Kind: WorkflowStepKind.DtcClear } row)
        {
            return;
        }

        // Only a checked toggle enables the post-clear Health Check; unchecked and indeterminate
        // both store false.
        row.Step.DtcClear.PostClearHealthCheck = DesignerDtcClearPostCheckToggle.IsChecked == true;
        OnDesignerStepModulesChanged(row.Step);
    }


    /// <summary>
    /// Returns null when the sender is not a FrameworkElement or its data context is not a step
    /// row.
    /// </summary>
    private DesignerStepRow? RowFromSender(object sender) => (sender as FrameworkElement)?.DataContext as DesignerStepRow;


    private void DesignerStepUp_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromSender(sender) is not { } row)
        {
            return;
        }

        var index = _designerWorkflow.Steps.IndexOf(row.Step);
        // The first step, or a step not found (index -1), is left where it is.
        if (index > 0)
        {
            (_designerWorkflow.Steps[index - 1], _designerWorkflow.Steps[index]) =
                (_designerWorkflow.Steps[index], _designerWorkflow.Steps[index - 1]);
            // The rebuild receives the moved step's new index.
            RebuildDesignerSteps(index - 1);
        }
    }
}
