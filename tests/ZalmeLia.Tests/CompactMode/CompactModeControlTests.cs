using System.Collections.Concurrent;
using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.CompactMode;

/// <summary>
/// The compact strip's Pause, Resume and Stop act on the run's WorkflowControl and on the
/// AutomationRequestGate that admits one automation request at a time.
/// </summary>
public sealed class CompactModeControlTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private sealed class Steps : IProgress<WorkflowEvent>
    {
        public ConcurrentQueue<string> Seen { get; } = new();

        public void Report(WorkflowEvent value) => Seen.Enqueue(value.Step);
    }

    /// <summary>
    /// Polls every 10 ms and fails the test after 30 seconds.
    /// </summary>
    private static async Task UntilPausedAsync(WorkflowControl control)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !control.IsPaused; await Task.Delay(10))
            Assert.True(DateTime.UtcNow < deadline, "The run never paused.");
    }

    private SelrozoWorkflowEngine Engine(LocalRunDatabase database) => new(new SelrozoEnvironmentDiscovery(), new SelrozoStateDetector(),
        new LocalPrototypeAutomationAdapter(), new ReportFileManager(_folder.Options), database);

    [Fact]
    public async Task ARunPausedForTheTechnicianResumesToItsEndOrIsStoppedAsCancelled()
    {
        var database = new LocalRunDatabase(_folder.Options);
        var gate = new AutomationRequestGate();
        using var stop = new CancellationTokenSource();
        var control = new WorkflowControl();
        var steps = new Steps();
        WorkflowRun? finished = null;
        // While this request holds the gate, ResolveSimulationMode(false) returns true. With no
        // request running, it returns false.
        var request = gate.TryRunAsync(async () => finished = await Engine(database).RunInspectionScanAsync(steps, control, stop.Token), simulationMode: true);

        // The local adapter has no taught Health Check step, so the run pauses for a manual takeover.
        await UntilPausedAsync(control);
        Assert.True(control.ManualTakeoverRequested);
        Assert.Equal("Start Health Check", steps.Seen.Last());
        // The gate admits one request at a time, even while that request is paused.
        Assert.False(await gate.TryRunAsync(() => Task.CompletedTask));
        Assert.True(gate.ResolveSimulationMode(false));

        control.Resume();
        Assert.True(await request.WaitAsync(TimeSpan.FromSeconds(30)));
        // Resuming after a manual takeover finishes as WaitingForUser, not as a completed run.
        Assert.Equal(WorkflowRunStatus.WaitingForUser, finished!.Status);
        Assert.Equal(["Capture scan data", "Selrozo database", "Finish"], steps.Seen.SkipWhile(step => step != "Capture scan data"));

        // The same hand-over, this time answered with Stop (gate first, then the run's token).
        control = new WorkflowControl();
        steps = new Steps();
        var stopped = gate.TryRunAsync(() => Engine(database).RunInspectionScanAsync(steps, control, stop.Token));
        await UntilPausedAsync(control);
        // RequestStop returns true only while a request is active. The run itself ends only once
        // its token is cancelled.
        Assert.True(gate.RequestStop());
        Assert.Throws<OperationCanceledException>(gate.ThrowIfStopRequested);
        stop.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stopped.WaitAsync(TimeSpan.FromSeconds(30)));
        // A cancelled request still clears the gate's active and stop flags.
        Assert.False(gate.IsActive || gate.IsStopRequested);
        var runs = await database.GetRecentRunsAsync(10);
        // Runs come back newest first.
        Assert.Equal([WorkflowRunStatus.Cancelled, WorkflowRunStatus.WaitingForUser], runs.Select(run => run.Status));
    }

    [Fact]
    public async Task PauseHoldsEveryWaiterUntilResumeAndCancellingAWaitLeavesThePause()
    {
        var control = new WorkflowControl();
        // With no pause, the wait completes at once.
        await control.WaitIfPausedAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1));

        control.RequestPause("Paused by user.");
        // A takeover requested during a pause keeps the first reason.
        control.RequestManualTakeover("Takeover.");
        var waiting = control.WaitIfPausedAsync(CancellationToken.None);
        using var cancelled = new CancellationTokenSource();
        var abandoned = control.WaitIfPausedAsync(cancelled.Token);
        // Cancelling one waiter ends only that wait and leaves the pause in place.
        cancelled.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);
        Assert.Equal((true, true, "Paused by user."), (control.IsPaused, control.ManualTakeoverRequested, control.PauseReason));
        Assert.False(waiting.IsCompleted);

        control.Resume();
        await waiting.WaitAsync(TimeSpan.FromSeconds(1));
        Assert.Equal((false, false, ""), (control.IsPaused, control.ManualTakeoverRequested, control.PauseReason));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TheGateIsFreeAgainAfterARequestEndsOrThrowsAndStopsOnlyWhatRuns(bool throws)
    {
        var gate = new AutomationRequestGate();
        // With nothing running, a stop is refused and ThrowIfStopRequested does not throw.
        Assert.False(gate.RequestStop());
        gate.ThrowIfStopRequested();
        Assert.False(gate.ResolveSimulationMode(false));

        // A failing request's exception comes out of TryRunAsync instead of false, and the gate is
        // still released.
        var run = gate.TryRunAsync(() => throws ? Task.FromException(new InvalidOperationException()) : Task.CompletedTask);
        if (throws) await Assert.ThrowsAsync<InvalidOperationException>(() => run);
        else Assert.True(await run);

        Assert.False(gate.IsActive);
        Assert.True(await gate.TryRunAsync(() => Task.CompletedTask));
    }
}
