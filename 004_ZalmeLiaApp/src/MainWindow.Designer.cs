using System.Text.Json;
using System.Windows.Controls;
using ZalmeLia.Core;

namespace ZalmeLia.App;

// Workflow designer state: clean/dirty tracking, loading a workflow into the editor, the step list
// and its editor, and the controller rows of the selected step.
public partial class MainWindow
{
    /// <summary>
    /// Dirty means the designer workflow no longer serializes to what it was when last loaded,
    /// created or saved.
    /// </summary>
    private bool IsDesignerDirty() => JsonSerializer.Serialize(_designerWorkflow) != _designerCleanSnapshot;

    private void MarkDesignerClean() => _designerCleanSnapshot = JsonSerializer.Serialize(_designerWorkflow);

    private void NewDesignerWorkflow()
    {
        _designerWorkflow = new CustomWorkflow();
        SyncDesignerFromWorkflow();
    }

    /// <summary>
    /// Shows _designerWorkflow in every designer control and takes it as the clean state.
    /// </summary>
    private void SyncDesignerFromWorkflow()
    {
        MigrateLegacyModuleSelections(_designerWorkflow);
        _suppressDesignerEvents = true;
        try
        {
            DesignerNameTextBox.Text = _designerWorkflow.Name;
            DesignerIncludeFfCheckBox.IsChecked = _designerWorkflow.IncludeFreezeFrameIfDtcPresent;
            DesignerPinCheckBox.IsChecked = _designerWorkflow.PinnedToHome;
        }
        finally
        {
            _suppressDesignerEvents = false;
        }

        SyncDesignerVehiclePickers();
        RebuildDesignerSteps(_designerWorkflow.Steps.Count > 0 ? 0 : -1);
        MarkDesignerClean();
        UpdateDesignerModeIndicator();
    }

    /// <summary>
    /// Says whether the designer holds a workflow from the library or a new one.
    /// </summary>
    private void UpdateDesignerModeIndicator()
    {
        var saved = _customWorkflows.Any(workflow => workflow.Id == _designerWorkflow.Id);
        DesignerModeText.Text = saved
            ? $"Editing saved workflow '{_designerWorkflow.Name}'"
            : "New workflow (not saved yet)";
    }

    /// <summary>
    /// Rebuilds the step rows from the workflow, selects the row at selectedIndex (-1 for none) and
    /// loads that step into the editor.
    /// </summary>
    private void RebuildDesignerSteps(int selectedIndex)
    {
        _suppressDesignerEvents = true;
        try
        {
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

        LoadDesignerStepEditor();
        UpdateDesignerSummary();
    }

    /// <summary>
    /// A step picked by the user loads into the editor; selections the code makes while rebuilding
    /// the list are guarded and load it themselves.
    /// </summary>
    private void DesignerStepsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDesignerEvents)
        {
            return;
        }

        LoadDesignerStepEditor();
    }

    private void LoadDesignerStepEditor()
    {
        var step = (DesignerStepsListBox.SelectedItem as DesignerStepRow)?.Step;
        _suppressDesignerEvents = true;
        try
        {
            DesignerHealthCheckAdditionalInfoToggle.IsChecked = step?.Kind == WorkflowStepKind.HealthCheck
                && step.HealthCheck.AdditionalInformationChoice == HealthCheckAdditionalInformationChoice.Retrieve;
            DesignerHealthCheckPrintCheckBox.IsChecked = step?.Kind == WorkflowStepKind.HealthCheck && step.HealthCheck.PrintReport;
            DesignerHealthCheckCaptureCheckBox.IsChecked = step?.Kind == WorkflowStepKind.HealthCheck && step.HealthCheck.CaptureStructuredData;
            DesignerDtcClearPostCheckToggle.IsChecked = step?.Kind == WorkflowStepKind.DtcClear && step.DtcClear.PostClearHealthCheck;
        }
        finally
        {
            _suppressDesignerEvents = false;
        }

        SyncDesignerRobClearToggle(step?.Kind == WorkflowStepKind.HealthCheck ? step.HealthCheck : HealthCheckStepConfig.CreateDefault());
        DesignerModuleRowsPanel.Children.Clear();
        DesignerModuleNoticeBorder.Visibility = Visibility.Collapsed;
        if (step is not null && step.Kind == WorkflowStepKind.ModuleLiveData)
        {
            _ = LoadDesignerVehicleModulesAsync(step);
        }
    }

    /// <summary>
    /// Loads the controllers known for the designer's vehicle, then lists them under the universal
    /// controllers. A newer load started meanwhile wins.
    /// </summary>
    private async Task LoadDesignerVehicleModulesAsync(WorkflowStepDefinition step)
    {
        var version = ++_designerVehicleModulesLoadVersion;
        _designerLoadedVehicleModules = [];
        DesignerModuleNoticeBorder.Visibility = Visibility.Collapsed;
        var tag = _designerWorkflow.VehicleTag;
        if (tag is null)
        {
            ShowVehicleModuleNotice(DesignerModuleNoticeBorder, DesignerModuleNoticeText, "Select year, make, and model to list this vehicle's controllers.");
        }
        else
        {
            VehicleModuleLookup lookup;
            try
            {
                lookup = await _moduleKnowledgeStore.GetModulesAsync(tag.Year, tag.Make, tag.Model);
            }
            catch (Exception exception)
            {
                lookup = VehicleModuleLookup.Empty;
                ShowVehicleModuleNotice(DesignerModuleNoticeBorder, DesignerModuleNoticeText, "Could not read the controller list: " + exception.Message);
            }

            if (version != _designerVehicleModulesLoadVersion)
            {
                return;
            }

            _designerLoadedVehicleModules = lookup.Modules;
            if (!lookup.HasData && DesignerModuleNoticeBorder.Visibility != Visibility.Visible)
            {
                ShowHealthCheckRequiredNotice(DesignerModuleNoticeBorder, DesignerModuleNoticeText, tag.Describe());
            }
        }

        BuildModuleRows(step);
        UpdateDesignerSelectAllState(step);
    }

    private void BuildModuleRows(WorkflowStepDefinition step)
    {
        DesignerModuleRowsPanel.Children.Clear();
        foreach (var universal in UniversalModuleCatalog.All)
        {
            DesignerModuleRowsPanel.Children.Add(CreateModuleRow(step, universal.DisplayName, universal.DisplayName, universal.Key,
                universal.SupportsRobData, universal.SupportsFreezeFrame, FindSelection(step, universal.DisplayName, universal.Key)));
        }

        foreach (var module in _designerLoadedVehicleModules)
        {
            DesignerModuleRowsPanel.Children.Add(CreateModuleRow(step, module.Name, module.Name, null,
                module.SupportsRobData != false, module.SupportsFreezeFrame != false, FindSelection(step, module.Name, null)));
        }
    }

    /// <summary>
    /// Shows a plain message in a notice box, undoing the warning look ShowHealthCheckRequiredNotice gives it.
    /// </summary>
    private void ShowVehicleModuleNotice(Border container, TextBlock text, string message)
    {
        container.ClearValue(Border.BackgroundProperty);
        container.ClearValue(Border.BorderBrushProperty);
        container.Padding = new Thickness(10, 8, 10, 8);
        text.Inlines.Clear();
        text.Text = message;
        text.Foreground = (Brush)FindResource("TextSecondaryBrush");
        container.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// One line for the designer's step row.
    /// </summary>
    private static string DescribeStepShort(WorkflowStepDefinition step) => step.Kind switch
    {
        WorkflowStepKind.HealthCheck => $"Additional information: {WorkflowStepKindInfo.PromptButtonName(step.HealthCheck.AdditionalInformationChoice)}"
            + (step.HealthCheck.RobDataClear ? " - RoB clear" : string.Empty)
            + (step.HealthCheck.PrintReport ? " - print" : string.Empty),
        WorkflowStepKind.DtcClear => step.DtcClear.PostClearHealthCheck ? "Health Check after clearing" : "Clear only",
        _ when step.Modules.Count > 0 => $"{step.Modules.Count} controller{(step.Modules.Count == 1 ? "" : "s")}",
        _ => WorkflowStepKindInfo.Description(step.Kind)
    };

    /// <summary>
    /// The full description of a step written to the run log.
    /// </summary>
    private static string DescribeStep(WorkflowStepDefinition step)
    {
        var description = WorkflowStepKindInfo.Description(step.Kind);
        return step.Kind switch
        {
            WorkflowStepKind.HealthCheck =>
                $"{description} Additional information: {WorkflowStepKindInfo.DisplayName(step.HealthCheck.AdditionalInformationChoice)}; "
                + $"RoB clear: {(step.HealthCheck.RobDataClear ? "yes" : "no")}; print/save report: {(step.HealthCheck.PrintReport ? "yes" : "no")}; "
                + $"structured capture: {(step.HealthCheck.CaptureStructuredData ? "yes" : "no")}.",
            WorkflowStepKind.DtcClear => $"{description} Health Check after clearing: {(step.DtcClear.PostClearHealthCheck ? "yes" : "no")}.",
            _ when step.Modules.Count > 0 => $"{description} Controllers: {string.Join(", ", step.Modules.Select(module => module.ModuleName))}.",
            _ => description
        };
    }

    /// <summary>
    /// For example 45 gives "45s", 125 gives "2m 05s" and 3725 gives "1h 02m 05s".
    /// </summary>
    private static string FormatDuration(double totalSeconds)
    {
        var duration = TimeSpan.FromSeconds(Math.Max(0, Math.Round(totalSeconds)));
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes:00}m {duration.Seconds:00}s"
            : duration.TotalMinutes >= 1
                ? $"{duration.Minutes}m {duration.Seconds:00}s"
                : $"{duration.Seconds}s";
    }
}
