/*
 * Runs an inspection or completion scan as one fixed pipeline: it prepares the database and a run
 * directory, discovers the environment, launches or attaches automation, detects the workflow
 * state, runs the inspection steps (plus DTC clearing for completion runs), and records candidate
 * report files. Every step is announced through EmitAsync, which sends the same event to the
 * progress callback, the database and the run directory's event log. The run record is immutable,
 * so each change makes a new copy with `with` and upserts it again. An optional WorkflowControl
 * supplies pause points between stages, where a technician can take over.
 */
namespace ZalmeLia.Core;

public sealed class SelrozoWorkflowEngine
{
    private readonly ISelrozoEnvironmentDiscovery _discovery;
    private readonly SelrozoStateDetector _stateDetector;
    private readonly IAutomationAdapter _automationAdapter;
    private readonly ReportFileManager _reportFileManager;
    private readonly LocalRunDatabase _database;

    public SelrozoWorkflowEngine(
        ISelrozoEnvironmentDiscovery discovery,
        SelrozoStateDetector stateDetector,
        IAutomationAdapter automationAdapter,
        ReportFileManager reportFileManager,
        LocalRunDatabase database)
    {
        _discovery = discovery;
        _stateDetector = stateDetector;
        _automationAdapter = automationAdapter;
        _reportFileManager = reportFileManager;
        _database = database;
    }

    /// <summary>
    /// Runs the shared pipeline with only the inspection steps.
    /// </summary>
    public Task<WorkflowRun> RunInspectionScanAsync(IProgress<WorkflowEvent>? progress = null, WorkflowControl? control = null, CancellationToken cancellationToken = default)
        => RunAsync(ScanWorkflowKind.Inspection, progress, control, cancellationToken);

    /// <summary>
    /// Runs the same pipeline, then adds DTC clearing and post-clear verification after the
    /// inspection steps.
    /// </summary>
    public Task<WorkflowRun> RunCompletionScanAsync(IProgress<WorkflowEvent>? progress = null, WorkflowControl? control = null, CancellationToken cancellationToken = default)
        => RunAsync(ScanWorkflowKind.Completion, progress, control, cancellationToken);

    /// <summary>
    /// On success, or on any failure other than cancellation, this returns the run record.
    /// Cancellation is rethrown after the Cancelled record is saved.
    /// </summary>
    private async Task<WorkflowRun> RunAsync(ScanWorkflowKind kind, IProgress<WorkflowEvent>? progress, WorkflowControl? control, CancellationToken cancellationToken)
    {
        // The database must be ready before anything else, because the new run is upserted a few
        // lines below.
        await _database.InitializeAsync(cancellationToken);
        var runId = Guid.NewGuid();
        // The directory is created before the record because the record stores its path, and every
        // emitted event is appended into it.
        var runDirectory = _reportFileManager.CreateRunDirectory(runId, kind, string.Empty);
        // A new run starts as Running with no completion time, an empty vehicle and an Unknown
        // state.
        var run = new WorkflowRun(
            runId,
            kind,
            DateTimeOffset.Now,
            null,
            WorkflowRunStatus.Running,
            VehicleSnapshot.Empty,
            SelrozoWorkflowState.Unknown,
            runDirectory,
            $"{kind} scan started.");
        // Everything up to the try block runs unguarded, so a failure here reaches the caller
        // without a Failed record being saved.
        await PersistRunAsync(run, cancellationToken);
        await EmitAsync(run, progress, "Start", SelrozoWorkflowState.Unknown, $"{kind} scan run created.", cancellationToken);

        try
        {
            await WaitIfPausedAsync(control, cancellationToken);
            var environment = await _discovery.DiscoverAsync(cancellationToken);
            await _reportFileManager.WriteJsonAsync(Path.Combine(runDirectory, "environment_snapshot.json"), environment, cancellationToken);
            // The event's state only reflects whether GTS+ is already running. run.CurrentState
            // stays Unknown until detection.
            await EmitAsync(run, progress, "Environment discovery", environment.IsGtsPlusRunning ? SelrozoWorkflowState.GtsPlusReady : SelrozoWorkflowState.GtsPlusLaunching, BuildEnvironmentSummary(environment), cancellationToken);

            await WaitIfPausedAsync(control, cancellationToken);
            var attach = await _automationAdapter.LaunchOrAttachAsync(environment, cancellationToken);
            // A failed attach does not stop the run. It is reported as ManualTakeoverRequired and
            // the pipeline continues.
            await EmitAsync(run, progress, "Launch/attach", attach.IsAttached ? SelrozoWorkflowState.GtsPlusReady : SelrozoWorkflowState.ManualTakeoverRequired, attach.Message, cancellationToken, attach.Data);

            await WaitIfPausedAsync(control, cancellationToken);
            // The observation that came back from attach is reused, and the browser is observed
            // again only when attach returned the empty observation.
            var observation = attach.Observation == BrowserObservation.Empty
                ? await _automationAdapter.ObserveAsync(cancellationToken)
                : attach.Observation;
            var state = _stateDetector.Detect(environment, observation);
            await _reportFileManager.WriteStateObservationAsync(runDirectory, state, cancellationToken);
            await _database.AddStateObservationAsync(run.Id, state, cancellationToken);
            // P0 shows confidence as a whole percentage, for example 0.87 becomes "87%".
            await EmitAsync(run, progress, "Identify state", state.State, $"{state.State} ({state.Confidence:P0} confidence): {state.ExpectedNextAction}", cancellationToken);
            // The detected vehicle and state are copied into the run before the inspection steps,
            // so they receive and persist the updated record.
            run = run with { Vehicle = state.Vehicle, CurrentState = state.State };
            await PersistRunAsync(run, cancellationToken);

            // Completion runs always run the inspection core first, then their additions.
            await ExecuteInspectionCoreAsync(run, progress, control, cancellationToken);
            if (kind == ScanWorkflowKind.Completion)
            {
                await ExecuteCompletionAdditionsAsync(run, progress, control, cancellationToken);
            }

            // The run directory is scanned only after capture, which was given this same
            // directory, and each hit is recorded under the kind "candidate-report".
            var candidateReports = _reportFileManager.FindLikelyReportFiles(runDirectory);
            foreach (var report in candidateReports)
            {
                await _database.AddFileAsync(run.Id, "candidate-report", report, cancellationToken);
            }

            // A normal finish does not mark the run completed. It ends as WaitingForUser with
            // ManualTakeoverRequired, because the taught steps still remain.
            var terminalSummary = kind == ScanWorkflowKind.Inspection
                ? "Prototype inspection run completed environment/state checks and is waiting for taught Health Check/report steps."
                : "Prototype completion run completed environment/state checks and is waiting for taught DTC clear/re-run steps.";
            run = run with
            {
                Status = WorkflowRunStatus.WaitingForUser,
                CurrentState = SelrozoWorkflowState.ManualTakeoverRequired,
                CompletedAt = DateTimeOffset.Now,
                Summary = terminalSummary
            };
            await PersistRunAsync(run, cancellationToken);
            // metadata.json is written only on this path. Cancelled and failed runs are only
            // upserted to the database.
            await _reportFileManager.WriteJsonAsync(Path.Combine(runDirectory, "metadata.json"), run, cancellationToken);
            await EmitAsync(run, progress, "Finish", run.CurrentState, terminalSummary, cancellationToken);
            return run;
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None keeps the final save from being cancelled by the same token
            // that stopped the run. No Error event is emitted before rethrowing.
            run = run with { Status = WorkflowRunStatus.Cancelled, CompletedAt = DateTimeOffset.Now, Summary = "Run was cancelled." };
            await PersistRunAsync(run, CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a Failed run with UnexpectedDialog as its state and the
            // exception message as its summary. It is returned rather than thrown, so callers must
            // check Status.
            run = run with
            {
                Status = WorkflowRunStatus.Failed,
                CompletedAt = DateTimeOffset.Now,
                CurrentState = SelrozoWorkflowState.UnexpectedDialog,
                Summary = ex.Message
            };
            await PersistRunAsync(run, CancellationToken.None);
            await EmitAsync(run, progress, "Error", SelrozoWorkflowState.UnexpectedDialog, ex.Message, CancellationToken.None);
            return run;
        }
    }

    private async Task ExecuteInspectionCoreAsync(WorkflowRun run, IProgress<WorkflowEvent>? progress, WorkflowControl? control, CancellationToken cancellationToken)
    {
        await WaitIfPausedAsync(control, cancellationToken);
        await EmitAsync(run, progress, "Validate preconditions", run.CurrentState, "Validating Selrozo process, J2534 registration, and current workflow state.", cancellationToken);

        var startHealthCheck = await _automationAdapter.StartHealthCheckAsync(cancellationToken);
        // The Start Health Check event's state follows RequiresUser: ManualTakeoverRequired when a
        // technician is needed, HealthCheckRunning otherwise.
        await EmitAsync(run, progress, "Start Health Check", startHealthCheck.RequiresUser ? SelrozoWorkflowState.ManualTakeoverRequired : SelrozoWorkflowState.HealthCheckRunning, startHealthCheck.Message, cancellationToken, startHealthCheck.Data);
        // The run pauses for the technician only when a control exists. Without one, it goes
        // straight on to capture even if user action was reported.
        if (startHealthCheck.RequiresUser && control is not null)
        {
            control.RequestManualTakeover("Health Check start requires technician action or a taught automation step.");
            await WaitIfPausedAsync(control, cancellationToken);
        }

        var capture = await _automationAdapter.CaptureReportsAsync(run.RunDirectory, cancellationToken);
        await EmitAsync(run, progress, "Capture scan data", capture.RequiresUser ? SelrozoWorkflowState.ManualTakeoverRequired : SelrozoWorkflowState.ScanDataCaptured, capture.Message, cancellationToken, capture.Data);

        await EmitAsync(run, progress, "Selrozo database", SelrozoWorkflowState.ManualTakeoverRequired, "Selrozo database integration is staged for teaching mode. Exact lookup steps remain technician-defined.", cancellationToken);
    }

    private async Task ExecuteCompletionAdditionsAsync(WorkflowRun run, IProgress<WorkflowEvent>? progress, WorkflowControl? control, CancellationToken cancellationToken)
    {
        var clearDtcs = await _automationAdapter.ClearDtcsAsync(cancellationToken);
        // The Clear DTCs event always reports ManualTakeoverRequired, whatever the adapter
        // returned. Only RequiresUser together with a control decides whether the run pauses.
        await EmitAsync(run, progress, "Clear DTCs", SelrozoWorkflowState.ManualTakeoverRequired, clearDtcs.Message, cancellationToken, clearDtcs.Data);
        if (clearDtcs.RequiresUser && control is not null)
        {
            control.RequestManualTakeover("DTC clearing requires explicit technician confirmation.");
            await WaitIfPausedAsync(control, cancellationToken);
        }

        await EmitAsync(run, progress, "Post-clear verification", SelrozoWorkflowState.ManualTakeoverRequired, "Post-clear Health Check and inspection-vs-completion comparison are ready, but need captured scan data from the taught flow.", cancellationToken);
    }

    private async Task PersistRunAsync(WorkflowRun run, CancellationToken cancellationToken)
        => await _database.UpsertRunAsync(run, cancellationToken);

    /// <summary>
    /// A null control means there is no pause point, so the completed task lets the caller continue
    /// at once.
    /// </summary>
    private static Task WaitIfPausedAsync(WorkflowControl? control, CancellationToken cancellationToken)
        => control?.WaitIfPausedAsync(cancellationToken) ?? Task.CompletedTask;

    private async Task EmitAsync(
        WorkflowRun run,
        IProgress<WorkflowEvent>? progress,
        string step,
        SelrozoWorkflowState state,
        string message,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // Every event is reported at Info level, including the Error event.
        var workflowEvent = WorkflowEvent.Info(run.Id, step, state, message, data);
        // Progress is reported before the awaited writes, so a listener sees the event even if the
        // database or file append then throws.
        progress?.Report(workflowEvent);
        await _database.AppendEventAsync(workflowEvent, cancellationToken);
        await _reportFileManager.AppendEventAsync(run.RunDirectory, workflowEvent, cancellationToken);
    }

    /// <summary>
    /// Produces text such as "GTS+ running; 2 J2534 device(s); no GTS/Selrozo services found."
    /// Running status outranks installed status.
    /// </summary>
    private static string BuildEnvironmentSummary(SelrozoEnvironmentSnapshot environment)
    {
        var gts = environment.IsGtsPlusRunning
            ? "GTS+ running"
            : environment.HasGtsPlusInstall
                ? "GTS+ installed but not running"
                : "GTS+ not found";
        // The count is read from the J2534Devices list but shown only when HasJ2534Device is true.
        var j2534 = environment.HasJ2534Device
            ? $"{environment.J2534Devices.Count} J2534 device(s)"
            : "no J2534 device found";
        // Services are judged by count alone, with no check of which services were found.
        var services = environment.Services.Count > 0
            ? $"{environment.Services.Count} GTS/Selrozo service(s)"
            : "no GTS/Selrozo services found";
        return $"{gts}; {j2534}; {services}.";
    }
}
