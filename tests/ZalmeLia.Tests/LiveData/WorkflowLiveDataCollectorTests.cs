using System.Text.Json;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.Stubs.Backend;
using ZalmeLia.Tests.Storage;
using ZalmeLia.Tests.VehicleExploration;

namespace ZalmeLia.Tests.LiveData;

/// <summary>
/// Live-data upload: WorkflowLiveDataCollector as MainWindow calls it after a run, into the
/// outbox that ModuleKnowledgeSyncService drains to the backend stand-in.
/// </summary>
public sealed class WorkflowLiveDataCollectorTests : IDisposable
{
    private const string LicenseId = "lic-0042";
    /// <summary>
    /// Must match both the workflow's capability_version input and the exploration run's
    /// CapabilityVersion.
    /// </summary>
    private const string CapabilityVersion = "full_live_data_v1_2_1";
    private const string ExportName = "vehicle-log-export.json";
    private readonly TempDataFolder _folder = new();
    private readonly VehicleLiveDataCaptureOutboxStore _outbox;

    public WorkflowLiveDataCollectorTests() => _outbox = new VehicleLiveDataCaptureOutboxStore(_folder.Options);

    public void Dispose() => _folder.Dispose();

    /// <summary>A workflow run, the exploration run beside its export, and the export itself.</summary>
    public sealed record Scenario(WorkflowRun Workflow, ExplorationRun Run, VehicleLogExport Export);

    [Fact]
    public async Task AFinishedRunOfThisProgramIsRefusedForWantOfAnExplorationRunAndQueuesNothing()
    {
        // As MainWindow builds, finishes and stores its GTS run before queuing its live data.
        var database = new LocalRunDatabase(_folder.Options);
        await database.InitializeAsync();
        await _outbox.InitializeAsync();
        // The run is created without Outputs, so it lacks the exploration run identifier that the
        // collector requires.
        var running = new WorkflowRun(Guid.NewGuid(), ScanWorkflowKind.HealthCheck, DateTimeOffset.Now, null, WorkflowRunStatus.Running,
            VehicleSnapshot.Empty with { Vin = "SYNTHFAKEVN000001" }, SelrozoWorkflowState.Idle, _folder.Options.BaseDirectory, "Health Check");
        // The run is stored and read back, so the collector sees it as MainWindow would after a
        // restart.
        await database.UpsertRunAsync(running with
        {
            CompletedAt = DateTimeOffset.Now,
            Status = WorkflowRunStatus.Completed,
            CurrentState = SelrozoWorkflowState.HealthCheckResults
        });
        var finished = await database.GetRunAsync(running.Id);

        var result = await new WorkflowLiveDataCollector(_outbox).QueueAsync(finished!, LicenseId);

        Assert.Equal(0, result.QueuedCaptures);
        Assert.Equal(["Live-data capture was not queued because Automation did not return an exploration run identifier."], result.Warnings);
        Assert.Empty(await _outbox.GetPendingAsync(LicenseId, 5));
    }

    [Fact]
    public async Task AnExportBoundToItsExplorationRunIsQueuedAndUploadedBySync()
    {
        await using var backend = await BackendStub.StartAsync();
        backend.State.RegisterDeviceToken("device-token-1");
        var knowledge = new VehicleModuleKnowledgeStore(_folder.Options);
        await knowledge.InitializeAsync();
        var scenario = await CreateScenarioAsync();
        // Succeeded and Skipped steps both count as resolved. A Planned step (see
        // WorkflowRefusals) does not.
        var workflow = await WriteAsync(scenario with
        {
            Workflow = scenario.Workflow with { Steps = [Step(GtsWorkflowStepExecutionStatus.Succeeded), Step(GtsWorkflowStepExecutionStatus.Skipped)] }
        });

        var result = await new WorkflowLiveDataCollector(_outbox).QueueAsync(workflow, LicenseId);

        Assert.Equal(1, result.QueuedCaptures);
        Assert.Empty(result.Warnings);
        var pending = Assert.Single(await _outbox.GetPendingAsync(LicenseId, 5));
        // RunId is the workflow's id, while SourceRunId carries the exploration run's id.
        Assert.Equal(workflow.Id, pending.RunId);
        Assert.Equal(scenario.Run.RunId.ToString(), pending.SourceRunId);
        // The VIN prefix is the first 12 characters: SYNTHFAKEVN000001 gives SYNTHFAKEVN0.
        Assert.Equal(("SYNTHFAKEVN000001", "SYNTHFAKEVN0", "2020", "Synthetic", "Preview Sedan"),
            (pending.FullVin, pending.VinPrefix, pending.Year, pending.Make, pending.Model));
        // The queued captures follow the run's capture order, one per exported system.
        Assert.Equal(scenario.Run.LiveDataCaptures.Select(capture => capture.CaptureId), pending.LiveDataCaptures.Select(capture => capture.CaptureId));

        var sync = await new ModuleKnowledgeSyncService(knowledge, new LicenseClient(new HttpClient { BaseAddress = backend.BaseAddress }, "1.0.0"), _outbox)
            .SyncAllPendingAsync("device-token-1", LicenseId);

        Assert.Equal(1, sync.MarkedSynced);
        Assert.Empty(await _outbox.GetPendingAsync(LicenseId, 5));
        var row = Assert.Single(backend.State.GetKnowledgePage(null, 10)!.Rows);
        Assert.Equal(("2020", "Synthetic", "Preview Sedan", "SYNTHFAKEVN0"), (row.Year, row.Make, row.Model, row.VinPrefix));
        Assert.Equal(pending.Modules.Select(module => module.Name), row.Modules.Select(module => module.Name));
    }

    /// <summary>
    /// Each case breaks exactly one rule of an otherwise valid scenario. The expected warning is
    /// "Live-data capture was not queued because " + reason + ".".
    /// </summary>
    public static TheoryData<string, Func<WorkflowRun, WorkflowRun>, string?> WorkflowRefusals => new()
    {
        { "the repair workflow did not complete successfully", run => run with { Status = WorkflowRunStatus.Partial }, LicenseId },
        { "the repair workflow contains unresolved steps",
            run => run with { Steps = [Step(GtsWorkflowStepExecutionStatus.Succeeded), Step(GtsWorkflowStepExecutionStatus.Planned)] }, LicenseId },
        { "Automation did not return a valid exploration run identifier",
            run => WithOutput(run, VehicleCapabilityOutputKeys.ExplorationRunId, Guid.Empty.ToString()), LicenseId },
        { "Automation did not return a valid data-completeness classification",
            run => WithOutput(run, VehicleCapabilityOutputKeys.DataCompleteness, "Mostly"), LicenseId },
        { "Automation did not return a valid data-analysis status", run => WithOutput(run, VehicleCapabilityOutputKeys.DataAnalysisStatus, "Maybe"), LicenseId },
        { "Automation did not return a valid mileage source label", run => WithOutput(run, VehicleCapabilityOutputKeys.MileageSourceLabel, " "), LicenseId },
        { "no license ID is configured", run => run, " " },
    };

    [Theory]
    [MemberData(nameof(WorkflowRefusals))]
    public async Task AWorkflowBreakingOneRuleIsRefusedWithItsOneWarning(string reason, Func<WorkflowRun, WorkflowRun> breakRun, string? licenseId)
    {
        var workflow = breakRun(await WriteAsync(await CreateScenarioAsync()));

        var result = await new WorkflowLiveDataCollector(_outbox).QueueAsync(workflow, licenseId);

        Assert.Equal(0, result.QueuedCaptures);
        Assert.Equal(["Live-data capture was not queued because " + reason + "."], result.Warnings);
        Assert.Empty(await _outbox.GetPendingAsync(LicenseId, 5));
    }

    /// <summary>
    /// These warnings are matched whole, including the exception type name in the provenance case.
    /// </summary>
    public static TheoryData<string, Func<Scenario, Scenario>> ExportRefusals => new()
    {
        { $"Ignored non-vehicle artifact '{ExportName}'.", s => s with { Export = s.Export with { Schema = "autoemate.vehicle-exploration" } } },
        { $"Live-data capture was not queued for '{ExportName}' because its exploration provenance could not be established: InvalidOperationException.",
            s => s with { Run = s.Run with { Provenance = s.Run.Provenance with { SourceRunIds = [Guid.NewGuid().ToString()] } } } },
        { "Live-data capture was not queued because the selected workflow did not provide the exact capability version full_live_data_v1_2_1 release specification.",
            s => s with { Workflow = s.Workflow with { Inputs = new Dictionary<string, string>() } } },
        { "Live-data capture was not queued because the Automation's exact approved Exploration Run identity did not match its provenance of the exact approved release provenance.",
            s => s with { Run = s.Run with { MatrixSourceDigest = "0f0f" } } },
        { "Live-data capture was not queued because Automation's data-completeness result differed from Melvebex's reviewed completeness rule.",
            s => s with { Export = s.Export with { Systems = s.Export.Systems.Skip(1).ToArray() } } },
        { "Live-data capture was not queued because Automation's data-analysis status differed from Melvebex's reviewed data-analysis rule.",
            s => s with { Export = s.Export with { CapabilityProfile = new() } } },
        { "Live-data capture was not queued because Automation's mileage source label differed from the exact vehicle export.",
            s => s with { Export = s.Export with { VehicleReferenceData = s.Export.VehicleReferenceData with { Mileage = null } } } },
    };

    [Theory]
    [MemberData(nameof(ExportRefusals))]
    public async Task AnExportBreakingOneRuleIsSkippedWithItsWarning(string warning, Func<Scenario, Scenario> breakScenario)
    {
        var workflow = await WriteAsync(breakScenario(await CreateScenarioAsync()));

        var result = await new WorkflowLiveDataCollector(_outbox).QueueAsync(workflow, LicenseId);

        Assert.Equal(0, result.QueuedCaptures);
        Assert.Equal([warning], result.Warnings);
        Assert.Empty(await _outbox.GetPendingAsync(LicenseId, 5));
    }

    /// <summary>
    /// The shipped exploration fixture as the run a completed workflow produced, its live data
    /// exported one system per capture, and the outputs Automation reports for them.
    /// </summary>
    private async Task<Scenario> CreateScenarioAsync()
    {
        var fixture = await new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath);
        var workflowId = Guid.NewGuid();
        var run = fixture with
        {
            RunId = Guid.NewGuid(),
            CapabilityVersion = CapabilityVersion,
            Provenance = fixture.Provenance with { SourceRunIds = [workflowId.ToString()] }
        };
        var export = new VehicleLogExport
        {
            Schema = VehicleLogExportDocument.CanonicalSchema,
            Systems = run.LiveDataCaptures.Select(capture => new VehicleLogExportSystem
            {
                Snapshots = [new ModuleLiveDataCaptureUpload(capture.CaptureId, capture.ControllerId, capture.ControllerId, capture.CaptureStartedAt,
                    capture.CaptureCompletedAt, capture.LayoutColumnCount, false, capture.SynchronizationCaveat, "complete", null, capture.Observations.Count, [])]
            }).ToArray(),
            CapabilityProfile = new(run.Vehicle.Engine),
            VehicleReferenceData = run.Vehicle
        };
        var workflow = new WorkflowRun(workflowId, ScanWorkflowKind.HealthCheck, run.StartedAt, run.CompletedAt, WorkflowRunStatus.Completed,
            VehicleSnapshot.Empty with { Vin = run.Vehicle.FullVin }, SelrozoWorkflowState.HealthCheckResults,
            Path.Combine(_folder.Options.BaseDirectory, "runs", workflowId.ToString("N")), "Health Check")
        {
            // Without this input, the collector refuses for want of the exact capability version.
            Inputs = new Dictionary<string, string> { ["capability_version"] = CapabilityVersion },
            Outputs = new Dictionary<string, string>
            {
                [VehicleCapabilityOutputKeys.ExplorationRunId] = run.RunId.ToString(),
                [VehicleCapabilityOutputKeys.DataCompleteness] = "Complete",
                [VehicleCapabilityOutputKeys.DataAnalysisStatus] = "Analyzable",
                [VehicleCapabilityOutputKeys.MileageSourceLabel] = "operator_supplied"
            }
        };
        return new Scenario(workflow, run, export);
    }

    /// <summary>Writes the run and the export into the run folder and lists the export as the workflow's one artifact.</summary>
    private async Task<WorkflowRun> WriteAsync(Scenario scenario)
    {
        // The theories go straight to WriteAsync, so the outbox is initialised here before
        // GetPendingAsync is called.
        await _outbox.InitializeAsync();
        var directory = scenario.Workflow.RunDirectory;
        await new ExplorationRunJsonStore().SaveAsync(directory, scenario.Run);
        var exportPath = Path.Combine(directory, ExportName);
        await File.WriteAllTextAsync(exportPath, JsonSerializer.Serialize(scenario.Export, JsonDefaults.Options));
        var artifactId = Guid.NewGuid().ToString();
        // The collector finds the export only through ArtifactIds and its Artifacts path entry.
        return scenario.Workflow with { ArtifactIds = [artifactId], Artifacts = new Dictionary<string, string> { [artifactId] = exportPath } };
    }

    private static WorkflowRun WithOutput(WorkflowRun run, string key, string value)
        => run with { Outputs = new Dictionary<string, string>(run.Outputs) { [key] = value } };

    private static GtsWorkflowStepExecutionRecord Step(GtsWorkflowStepExecutionStatus status)
        => new(1, Guid.NewGuid(), 1, WorkflowStepKind.HealthCheck, "Health Check", CustomWorkflowExecutableStepKind.StartHealthCheck, "Start Health Check",
            [], [], new Dictionary<string, string>(), new Dictionary<string, string>(), false, false, status, status.ToString());
}
