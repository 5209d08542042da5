using System.Globalization;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// DTC Clear and custom workflows need a paid licence; Health Check only needs a free sign-in
    /// (checked when the run starts) and the Simulation-only preview needs neither.
    /// </summary>
    private static bool RequiresStandardAutomationLicenseForScan(ScanCardInfo scan) =>
        scan.Kind is ScanCardKind.HealthCheckDtcClear or ScanCardKind.Custom;

    private void AppendGtsEvidenceResultLine(string detail) => AppendWorkflowLine("EVIDENCE", detail);

    /// <summary>
    /// A custom workflow that no executor can run yet: nothing is automated, and the attempt is
    /// kept in run history with the reason, so it shows in Reports as that custom workflow.
    /// </summary>
    private async Task RunCustomWorkflowPlaceholderAsync(CustomWorkflow workflow, string? reason)
    {
        var message = $"Custom workflow '{workflow.Name}' did not run: {reason ?? "no automated executor matches its steps yet"}. No automation was started.";
        AppendWorkflowLine("CUSTOM", message);
        ArmedScanText.Text = message;
        StepText.Text = message;
        var runId = Guid.NewGuid();
        var startedAt = DateTimeOffset.Now;
        try
        {
            var runDirectory = _reportFileManager.CreateAutomationRunDirectory(runId, "custom-workflow", null);
            await _database.UpsertRunAsync(
                new WorkflowRun(runId, ScanWorkflowKind.ControllerScan, startedAt, DateTimeOffset.Now, WorkflowRunStatus.Cancelled,
                    VehicleSnapshot.Empty, SelrozoWorkflowState.Idle, runDirectory, message),
                CancellationToken.None);
            await LoadRecentRunsAsync();
        }
        catch (Exception exception)
        {
            AppendWorkflowLine("WARN", "The custom workflow attempt could not be saved to run history: " + exception.Message);
        }
    }

    /// <summary>
    /// Adds or removes a controller in the retarget selections, then redraws the rows so the
    /// controller's option boxes follow.
    /// </summary>
    private void ToggleRetargetModule(KnownVehicleModule module, bool enabled)
    {
        _retargetSelections.RemoveAll(item => string.Equals(item.ModuleName, module.Name, StringComparison.OrdinalIgnoreCase));
        if (enabled)
        {
            _retargetSelections.Add(new ModuleSelection { ModuleName = module.Name, CaptureLiveData = true });
        }

        RetargetModulesHost.Children.Clear();
        foreach (var loaded in _retargetLoadedModules)
        {
            RetargetModulesHost.Children.Add(CreateRetargetModuleRow(loaded));
        }

        UpdateRetargetDropSummary();
    }

    /// <summary>
    /// Does nothing for a controller that is not selected.
    /// </summary>
    private void SetRetargetModuleFlag(KnownVehicleModule module, Action<ModuleSelection> update)
    {
        var selection = _retargetSelections.FirstOrDefault(item => string.Equals(item.ModuleName, module.Name, StringComparison.OrdinalIgnoreCase));
        if (selection is not null)
        {
            update(selection);
        }
    }

    /// <summary>
    /// The workflow's Module Snapshot step on the live diagnostic session: it needs the plan, the
    /// execution scope, the Health Check result it continues from and the run's desktop lease, and
    /// hands the selected controllers to the automator under the same passive authorization the
    /// pre-clear inventory uses.
    /// </summary>
    private async Task<GtsWorkflowStepExecutionOutcome> ExecuteModuleSnapshotWorkflowStepAsync(
        CustomWorkflowExecutableStep step,
        GtsWorkflowStepExecutionContext context,
        CustomWorkflowExecutionPlan? executionPlan,
        GtsWorkflowStepExecutionScope? stepExecutionScope,
        DesktopAutomationLease? desktopLease,
        GtsServerLoginResult? initialResult,
        GtsServerLoginResult? dtcClearResult,
        GtsModuleSnapshotHistoricalInventory? historicalInventory,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (executionPlan is null || stepExecutionScope is null || initialResult is null || desktopLease?.IsHeld != true)
        {
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Blocked,
                $"{step.DisplayName} needs this workflow's plan, execution scope, desktop ownership and a completed Health Check.");
        }

        var batch = await _gtsServerLoginAutomator.CaptureWorkflowModulesAsync(
            new GtsModuleSnapshotHandoffRequest(
                executionPlan,
                stepExecutionScope,
                initialResult,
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
                dtcClearResult,
                historicalInventory),
            desktopLease,
            progress,
            cancellationToken);
        var status = batch.Status switch
        {
            "Complete" => GtsWorkflowStepExecutionStatus.Succeeded,
            "Partial" => GtsWorkflowStepExecutionStatus.Partial,
            "RequiresReview" => GtsWorkflowStepExecutionStatus.Blocked,
            _ => GtsWorkflowStepExecutionStatus.Failed
        };
        return new GtsWorkflowStepExecutionOutcome(
            status,
            $"Module Snapshot {batch.Status.ToLowerInvariant()} for {batch.Items.Count} controller(s){(batch.StopReason is null ? "" : ": " + batch.StopReason)}.",
            new Dictionary<string, string>
            {
                ["batchStatus"] = batch.Status,
                ["controllerCount"] = batch.Items.Count.ToString(CultureInfo.InvariantCulture),
                ["manifestPath"] = batch.ManifestPath,
                ["htmlReportPath"] = batch.HtmlReportPath
            });
    }
}
