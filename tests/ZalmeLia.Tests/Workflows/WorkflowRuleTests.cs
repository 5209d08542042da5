using ZalmeLia.Core;
using Kind = ZalmeLia.Core.WorkflowStepKind;
using Screen = ZalmeLia.Core.GtsWorkflowScreen;
using Role = ZalmeLia.Core.GtsScreenContractDispatcherRole;
using CdpStatus = ZalmeLia.Core.GtsScreenContractCdpStatus;

namespace ZalmeLia.Tests.Workflows;

/// <summary>The rules the designer and the GTS dispatcher rest on: step kinds, the state table, the screen-contract audit.</summary>
public sealed class WorkflowRuleTests
{
    /// <summary>
    /// A stored name that only spells the step's own kind, ignoring case, is dropped and the kind's
    /// current name shows. The same text on a different kind is kept, and a blank name falls back
    /// to the kind's name.
    /// </summary>
    [Theory]
    [InlineData(Kind.ModuleLiveData, "module live data", "Module Snapshot")]
    [InlineData(Kind.RobData, "ROB Data", "RoB Data")]
    [InlineData(Kind.DtcClear, "Module Live Data", "Module Live Data")]
    [InlineData(Kind.FreezeFrameData, "  ", "Freeze Frame Data")]
    [InlineData(Kind.HealthCheck, " Pre-repair check ", "Pre-repair check")]
    public void AStoredStepIsShownUnderItsOwnNameOrItsKindsCurrentName(Kind kind, string storedName, string shown)
    {
        var step = new WorkflowStepDefinition { Kind = kind, DisplayName = storedName };
        step.Normalize();
        // As the designer and the run summary title a step.
        Assert.Equal(shown, step.DisplayName ?? kind.DisplayName());
    }

    /// <summary>
    /// RoB clear survives only with Skip. A blank label becomes "Health Check". An undefined choice
    /// gets the "Yes" button, as Retrieve does.
    /// </summary>
    [Theory]
    [InlineData(HealthCheckAdditionalInformationChoice.Retrieve, false, " ", true, false, "Health Check", "Yes")]
    [InlineData(HealthCheckAdditionalInformationChoice.Skip, true, "Pre-clear", false, true, "Pre-clear", "No")]
    [InlineData((HealthCheckAdditionalInformationChoice)7, true, "Pre-clear", false, true, "Pre-clear", "Yes")]
    public void AHealthCheckStepKeepsOnlyTheOptionsItsChoiceAllows(
        HealthCheckAdditionalInformationChoice choice, bool print, string label, bool robClear, bool saved, string shownLabel, string button)
    {
        var config = HealthCheckStepConfig.Normalize(new HealthCheckStepConfig
        {
            AdditionalInformationChoice = choice, RobDataClear = true, PrintReport = print, SaveReport = true, ReportLabel = label
        });

        Assert.Equal((robClear, saved, shownLabel), (config.RobDataClear, config.SaveReport, config.ReportLabel));
        Assert.Equal(button, config.AdditionalInformationChoice.PromptButtonName());
    }

    /// <summary>
    /// Each text matches two screens with equal scores. The matches are listed in probe order, and
    /// no screen is picked.
    /// </summary>
    [Theory]
    [InlineData(null, "Caution: your license will expire soon. Enter the verification code.", Screen.LicenseCaution, Screen.MfaCodePrompt)]
    [InlineData(null, "DTC information\nDUO MFA", Screen.HealthCheckResult, Screen.MfaEmailDelivery)]
    [InlineData("https://gts.example/GetResource/gts/index", "Server Login\nSIGN IN", Screen.UsernameEntry, Screen.ServerLogin)]
    [InlineData(null, "S316-DL-007 The data collection has failed. Confirm IG ON / Engine/Ready OFF. OK\n" +
        "S30101-DL-001 Unable to read user information. Opening setting screen now.", Screen.UserInformationUnavailablePrompt, Screen.RobCollectionFailurePrompt)]
    public void EqualScoresAreListedInProbeOrderAndNeverDispatched(string? url, string text, Screen first, Screen second)
    {
        var probe = GtsScreenTextProbe.Evaluate(url, text);

        Assert.Equal([first, second], probe.Matches.Select(match => match.Screen));
        Assert.True(probe.IsAmbiguous);
        Assert.Equal(Screen.Unknown, probe.BestScreenOrUnknown);
    }

    /// <summary>
    /// Rows pair a screen with the dispatcher role and CDP status of its state-table row. Each
    /// contract must also report ready.
    /// </summary>
    [Theory]
    [InlineData(Screen.LicenseCaution, Role.CrossCuttingInterrupt, CdpStatus.DriveReady)]
    [InlineData(Screen.MainMenu, Role.TopLevelResume, CdpStatus.DriveReady)]
    [InlineData(Screen.MfaCodePrompt, Role.TopLevelResume, CdpStatus.DetectOnly)]
    [InlineData(Screen.DtcClearInterimPrompt, Role.SpecializedLoopOnly, CdpStatus.NotTracked)]
    public void TheAuditGivesEachContractTheRoleOfItsRowInTheStateTable(Screen screen, Role role, CdpStatus cdp)
    {
        var item = Assert.Single(GtsScreenContractAudit.Create().Items, item => item.Screen == screen);

        Assert.Equal((role, cdp), (item.DispatcherRole, item.CdpStatus));
        Assert.True(item.IsReady);
    }

    [Fact]
    public async Task ASavedHealthCheckPdfIsRecordedWithTheStatusTheAppCopiesItFor()
    {
        var workflow = new CustomWorkflow { Name = "PDF", Steps = [WorkflowStepDefinition.Create(Kind.HealthCheck)] };
        Assert.True(CustomWorkflowExecutionPlan.TryCreateForApp(workflow, out var plan, out _));
        var records = new List<GtsWorkflowStepExecutionRecord>();
        // With no step handlers, only the record callback observes what the scope records.
        var scope = new GtsWorkflowStepExecutionScope(
            new GtsWorkflowStepRunner([]),
            new GtsWorkflowStepExecutionContext(Guid.NewGuid(), "PDF", plan!.Kind, false, "run"),
            plan.ExecutableSteps,
            (record, _) => { records.Add(record); return Task.CompletedTask; });

        // As the print step records a saved PDF (GtsServerLoginAutomator.RecordHealthCheckPrintStepAsync).
        await scope.RecordAsync(CustomWorkflowExecutableStepKind.PrintHealthCheckReport, "initial", GtsWorkflowStepExecutionStatus.Succeeded,
            "saved", new Dictionary<string, string> { ["reportPath"] = "report.pdf" }, default);

        // MainWindow.RecordWorkflowStepResultAsync copies the PDF into the run's reports/ for this kind and status only.
        var record = Assert.Single(records);
        // The report path travels in the record's data under "reportPath", which is the key the
        // copy reads.
        Assert.Equal((CustomWorkflowExecutableStepKind.PrintHealthCheckReport, GtsWorkflowStepExecutionStatus.Succeeded, "report.pdf"),
            (record.StepKind, record.Status, record.Data["reportPath"]));
    }

    [Fact]
    public void TheAuditReportsOnlyTheScreensThatHaveNoContract()
    {
        var report = GtsScreenContractAudit.Create();

        // Exactly these four screens lack a contract, and in this order. A fifth gap or a new
        // contract fails the test.
        string[] gaps = [.. new[] { Screen.ToolServer, Screen.ServerLoginCompleted, Screen.UserRegistration, Screen.VehicleMismatch }
            .Select(screen => $"Missing screen contract for {screen}.")];
        Assert.Equal(gaps, report.Gaps);
        // Audit items are listed in screen enum order.
        Assert.Equal(report.Items.Select(item => item.Screen).Order(), report.Items.Select(item => item.Screen));
        // Any gap keeps the whole audit from being ready.
        Assert.False(report.IsReady);
        Assert.Contains("- Gaps: 4", report.ToMarkdown());
    }
}
