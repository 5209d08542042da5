using Microsoft.Data.Sqlite;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Storage;

/// <summary>Jobs 4 and 12: the run history MainWindow reconciles at start-up and lists in Reports.</summary>
public sealed class LocalRunDatabaseTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private static WorkflowRun Run(Guid id, DateTimeOffset startedAt, WorkflowRunStatus status, string summary) =>
        new(id, ScanWorkflowKind.ControllerScan, startedAt, status == WorkflowRunStatus.Running ? null : startedAt.AddMinutes(2), status,
            new VehicleSnapshot("JTHKPAAYXMA100001", "12.6 V", "Connected", "2021", "Lexus", "LC500c"), SelrozoWorkflowState.Idle, "/runs/" + id, summary);

    [Fact]
    public async Task PersistedRunsReadBackNewestFirstAndTheNextStartFailsTheInterruptedOne()
    {
        var database = new LocalRunDatabase(_folder.Options);
        await database.InitializeAsync();
        var completedId = Guid.NewGuid();
        var interruptedId = Guid.NewGuid();
        var startedAt = new DateTimeOffset(2026, 7, 1, 9, 0, 0, TimeSpan.FromHours(-5));
        var running = Run(completedId, startedAt, WorkflowRunStatus.Running, "Vehicle Exploration preview is generating.");
        await database.PersistRunBundleAsync(running, WorkflowEvent.Info(completedId, "Preview", SelrozoWorkflowState.Idle, "Started."), []);
        var completed = running with { Status = WorkflowRunStatus.Completed, CompletedAt = startedAt.AddMinutes(2), Summary = "Vehicle Exploration preview completed." };
        await database.PersistRunBundleAsync(completed, WorkflowEvent.Info(completedId, "Preview", SelrozoWorkflowState.CompletedSuccessfully, "Done."),
            new Dictionary<string, string> { ["vehicle-exploration-html"] = "/runs/report.html" }.ToArray());
        var interrupted = Run(interruptedId, startedAt.AddHours(1), WorkflowRunStatus.Running, "GTS Health Check started.");
        await database.PersistRunBundleAsync(interrupted, WorkflowEvent.Info(interruptedId, "Start", SelrozoWorkflowState.Idle, "Started."), []);

        var nextSession = new LocalRunDatabase(_folder.Options);
        await nextSession.InitializeAsync();
        Assert.Equal(1, await nextSession.ReconcileInterruptedRunsAsync());
        Assert.Equal(0, await nextSession.ReconcileInterruptedRunsAsync());

        var history = await nextSession.GetRecentRunsAsync(100);
        Assert.Equal([interruptedId, completedId], history.Select(run => run.Id));
        Assert.Equal(interrupted with { Status = WorkflowRunStatus.Failed }, history[0]);
        Assert.Equal(completed, history[1]);
        Assert.Equal(completed, await nextSession.GetRunAsync(completedId));
        Assert.Null(await nextSession.GetRunAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task ARunBundleIsWrittenWholeOrNotAtAll()
    {
        var database = new LocalRunDatabase(_folder.Options);
        await database.InitializeAsync();
        var id = Guid.NewGuid();
        var running = Run(id, DateTimeOffset.Now, WorkflowRunStatus.Running, "Vehicle Exploration preview is generating.");
        var startedEvent = WorkflowEvent.Info(id, "Preview", SelrozoWorkflowState.Idle, "Started.");
        await database.PersistRunBundleAsync(running, startedEvent, []);

        // The same event again fails its insert, so the Completed status must not land either.
        await Assert.ThrowsAsync<SqliteException>(() => database.PersistRunBundleAsync(
            running with { Status = WorkflowRunStatus.Completed }, startedEvent, []));

        Assert.Equal(WorkflowRunStatus.Running, (await database.GetRunAsync(id))!.Status);
    }

    [Fact]
    public async Task TheScanEngineKeepsOneRowPerRunWithItsFinalStatus()
    {
        var database = new LocalRunDatabase(_folder.Options);
        var engine = new SelrozoWorkflowEngine(
            new SelrozoEnvironmentDiscovery(),
            new SelrozoStateDetector(),
            new LocalPrototypeAutomationAdapter(),
            new ReportFileManager(_folder.Options),
            database);

        var run = await engine.RunInspectionScanAsync();

        var stored = Assert.Single(await database.GetRecentRunsAsync(100));
        Assert.Equal(run, stored);
        Assert.Equal(WorkflowRunStatus.WaitingForUser, stored.Status);
        Assert.NotNull(stored.CompletedAt);
    }
}
