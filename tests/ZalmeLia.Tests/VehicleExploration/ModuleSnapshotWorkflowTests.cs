using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Tests.VehicleExploration;

/// <summary>The simulation Module Snapshot: its plan runs to completion from a checkpoint that a second run resumes.</summary>
public sealed class ModuleSnapshotWorkflowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own temp root, and Dispose
    /// deletes it with everything the run wrote.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zalmelia-snapshot-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static ModuleSnapshotWorkflowDefinition Definition()
    {
        var step = WorkflowStepDefinition.Create(WorkflowStepKind.ModuleLiveData);
        step.Modules = [new ModuleSelection { ModuleName = "Engine" }, new ModuleSelection { ModuleName = "ABS/VSC" }, new ModuleSelection { ModuleName = "Airbag" }];
        // The refusal reason is the assertion message, so a definition that stops compiling shows
        // why.
        Assert.True(ModuleSnapshotWorkflowDefinition.TryCreate(step, false, out var definition, out var reason), reason);
        return definition!;
    }

    [Fact]
    public async Task AnInterruptedSnapshotResumesAtTheInterruptedControllerAndFinishesOnce()
    {
        var source = await new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath);
        // The run directory is named for this source's RunId. A directory named otherwise is
        // refused, as the last test shows.
        var request = new MockModuleSnapshotWorkflowRequest(source, Definition(), Path.Combine(_root, $"snapshot_{source.RunId:N}"),
            new ModuleSnapshotConfirmations(ModuleSnapshotWorkflowDefinition.RequiredConfirmationKeys.ToArray()), new MockModuleSnapshotAdapter(source));
        var executor = new MockModuleSnapshotWorkflowExecutor();

        // Failing at "abs" leaves a checkpoint saved mid-queue: engine Complete, abs still
        // InProgress.
        await Assert.ThrowsAsync<OperationCanceledException>(() => executor.ExecuteAsync(
            request with { FaultInjection = new MockModuleSnapshotFaultInjection("abs", ExplorationCompletenessState.Failed) }));
        var checkpointPath = Path.Combine(request.RunDirectory, ModuleSnapshotCheckpointStore.CheckpointFileName);
        var stopped = await new ModuleSnapshotCheckpointStore().LoadAsync(checkpointPath);
        Assert.Equal(ModuleSnapshotCheckpointPhase.InProgress, stopped.Phase);
        Assert.Equal(ExplorationCompletenessState.Complete, stopped.Queue.Single(item => item.ControllerId == "engine").State);
        Assert.Equal(ExplorationCompletenessState.InProgress, stopped.Queue.Single(item => item.ControllerId == "abs").State);

        // The same request without the fault resumes from that checkpoint rather than starting
        // over.
        var result = await executor.ExecuteAsync(request);

        Assert.Equal(ModuleSnapshotCheckpointPhase.Completed, result.Checkpoint.Phase);
        var engine = result.Checkpoint.Queue.Single(item => item.ControllerId == "engine");
        var abs = result.Checkpoint.Queue.Single(item => item.ControllerId == "abs");
        // One attempt means the resume did not run engine again. Abs keeps its interrupted attempt
        // ahead of the one that finished.
        Assert.Single(engine.Attempts);
        Assert.Equal([ModuleSnapshotAttemptStatus.Interrupted, ModuleSnapshotAttemptStatus.Partial], abs.Attempts.Select(attempt => attempt.Status));
        // The fixture has no data for airbag, so it ends Unavailable instead of failing the run.
        Assert.Equal(ExplorationCompletenessState.Unavailable, result.Checkpoint.Queue.Single(item => item.ControllerId == "airbag").State);
        Assert.Equal(ExplorationRunStatus.Completed, (await new ExplorationRunJsonStore().LoadAsync(result.JsonPath)).Status);
        Assert.Contains("SYNTHFAKEVN000001", await File.ReadAllTextAsync(result.HtmlReportPath));

        // A run on a completed checkpoint writes nothing, so the revision stays where it was.
        var again = await executor.ExecuteAsync(request);
        Assert.Equal(result.Checkpoint.Revision, again.Checkpoint.Revision);
        Assert.True(again.Checkpoint.Matches(request.Definition, source));
    }

    [Fact]
    public async Task AControllerThatTimedOutIsReportedTimedOutOnItsSurfacesNotWithTheSourcesCompleteState()
    {
        var fixture = await new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath);
        // Only the engine's monitor surface is timed out in the source. The engine's DTC surface
        // must still come out TimedOut with no items, not Complete.
        var source = fixture with
        {
            Completeness = fixture.Completeness.Select(entry => entry.ControllerId == "engine" && entry.Surface == ExplorationSurface.ControllerMonitors
                ? entry with { State = ExplorationCompletenessState.TimedOut }
                : entry).ToArray()
        };
        var request = new MockModuleSnapshotWorkflowRequest(source, Definition(), Path.Combine(_root, $"snapshot_{source.RunId:N}"),
            new ModuleSnapshotConfirmations(ModuleSnapshotWorkflowDefinition.RequiredConfirmationKeys.ToArray()), new MockModuleSnapshotAdapter(source));

        var run = await new ExplorationRunJsonStore().LoadAsync((await new MockModuleSnapshotWorkflowExecutor().ExecuteAsync(request)).JsonPath);

        var engineDtc = run.Completeness.Single(entry => entry.ControllerId == "engine" && entry.Surface == ExplorationSurface.ControllerDtc);
        Assert.Equal((ExplorationCompletenessState.TimedOut, 0), (engineDtc.State, engineDtc.CapturedItemCount));
    }

    [Fact]
    public async Task ARunWithoutItsConfirmationsOrOutsideItsOwnDirectoryNeverStarts()
    {
        var source = await new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath);
        // One key is not the full set of required confirmations, so the run is refused.
        var request = new MockModuleSnapshotWorkflowRequest(source, Definition(), Path.Combine(_root, $"snapshot_{source.RunId:N}"),
            new ModuleSnapshotConfirmations(["module-snapshot.synthetic-fixture-only"]), new MockModuleSnapshotAdapter(source));
        var executor = new MockModuleSnapshotWorkflowExecutor();

        await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync(request));
        await Assert.ThrowsAsync<InvalidOperationException>(() => executor.ExecuteAsync(request with
        {
            RunDirectory = Path.Combine(_root, "someone-else"),
            ConfirmationItems = new ModuleSnapshotConfirmations(ModuleSnapshotWorkflowDefinition.RequiredConfirmationKeys.ToArray())
        }));
        // Neither refused run creates a directory or checkpoint under the root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_root));
    }

    [Fact]
    public async Task ThePilotCheckpointRoundTripsAndRefusesAStaleRevision()
    {
        var store = new GtsModuleSnapshotPilotCheckpointStore();
        var path = store.GetDefaultPath(_root);
        var first = new GtsModuleSnapshotPilotCheckpoint { Revision = 1, RunId = Guid.NewGuid(), FullVin = "SYNTHFAKEVN000001", ControllerId = "engine", CreatedAt = DateTimeOffset.Now };

        // The last argument is the revision expected on disk, and 0 stands for no file yet.
        await store.SaveAsync(path, first, 0);
        await store.SaveAsync(path, first with { Revision = 2, Outcome = GtsModuleSnapshotPilotOutcome.Partial }, 1);

        var loaded = await store.LoadAsync(path);
        Assert.Equal((2L, GtsModuleSnapshotPilotOutcome.Partial, first.RunId), (loaded.Revision, loaded.Outcome, loaded.RunId));
        // The file is now at revision 2, so a save that expects revision 1 is stale and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(path, first with { Revision = 2 }, 1));
    }
}
