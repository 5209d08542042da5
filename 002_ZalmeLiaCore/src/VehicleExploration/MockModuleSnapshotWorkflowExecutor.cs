/*
 * Runs a resumable, checkpointed Module Snapshot over a queue of controllers, calling only the
 * request's mock adapter. ExecuteAsync compiles a plan from the request definition and source run,
 * loads or creates a checkpoint, and resets any controller left in progress. It then repeatedly
 * picks the next selected, not-started controller, saves a pre-controller checkpoint, calls the
 * adapter, classifies the result and saves a post-controller checkpoint. Every checkpoint carries
 * an ExplorationRun rebuilt from the source run by BuildRun, and each SaveAsync call passes the
 * revision it expects on disk. When no work remains, the final JSON and HTML are written, the
 * checkpoint is marked Completed, and both artifacts are read back and checked against it.
 */
using ZalmeLia.Core.VehicleExploration.Reporting;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Executes an explicitly selected Module Snapshot through the typed synthetic mock only.
/// This executor cannot dispatch a browser, vehicle, GTS, UIA, J2534, or hardware action.
/// </summary>
public sealed class MockModuleSnapshotWorkflowExecutor
{
    /// <summary>
    /// Shared by DetermineOutcome and BuildCompleteness, so a RoB request gives the same text on
    /// the controller outcome, which it forces to Partial, and on that controller's SkippedByPolicy
    /// RoB completeness entry.
    /// </summary>
    private const string RequestedRobNotCapturedReason =
        "RoB was requested but this fixture executor does not capture it. Other requested surfaces were processed; native UIA RoB validation is separate.";

    private readonly ModuleSnapshotCheckpointStore _checkpointStore;
    private readonly ExplorationRunValidator _validator;
    private readonly ExplorationRunJsonStore _jsonStore;
    private readonly VehicleExplorationHtmlReportGenerator _reportGenerator;

    public MockModuleSnapshotWorkflowExecutor(
        ModuleSnapshotCheckpointStore? checkpointStore = null,
        ExplorationRunValidator? validator = null,
        ExplorationRunJsonStore? jsonStore = null,
        VehicleExplorationHtmlReportGenerator? reportGenerator = null)
    {
        // The validator is created first because the default checkpoint store and JSON store are
        // built with it, so when defaults are used all three share one validator instance.
        _validator = validator ?? new ExplorationRunValidator();
        _checkpointStore = checkpointStore ?? new ModuleSnapshotCheckpointStore(_validator);
        _jsonStore = jsonStore ?? new ExplorationRunJsonStore(_validator);
        _reportGenerator = reportGenerator ?? new VehicleExplorationHtmlReportGenerator();
    }

    /// <summary>Execute or resume a Module Snapshot. The request must be an already confirmed mock invocation.</summary>
    public async Task<MockModuleSnapshotWorkflowResult> ExecuteAsync(
        MockModuleSnapshotWorkflowRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Confirmations are checked first, before any path is resolved or any file is read.
        request.ConfirmationItems.EnsureRequiredConfirmations(ModuleSnapshotWorkflowDefinition.RequiredConfirmationKeys);
        // All three artifact paths below are derived from the directory returned by the policy,
        // not from the raw request value.
        String runDirectory = ArtifactPathPolicy.RequireOwnedRunDirectory(request.RunDirectory, request.SourceRun.RunId);
        String checkpointPath = Path.Combine(runDirectory, ModuleSnapshotCheckpointStore.CheckpointFileName);
        String jsonPath = Path.Combine(runDirectory, "vehicle-exploration.json");
        String htmlPath = Path.Combine(runDirectory, "reports", "module-snapshot.html");
        // The plan is compiled again on every call, resumes included. It supplies the queue for a
        // new checkpoint, the EvaluationOrder used to pick the next controller, and the binding
        // compared against a stored checkpoint.
        ModuleSnapshotPlan plan = ModuleSnapshotPlanCompiler.Compile(request.Definition, request.SourceRun);

        // A null result is treated as a fresh run and leads to the initial checkpoint below.
        ModuleSnapshotCheckpoint? checkpoint = await _checkpointStore.LoadAsync(checkpointPath, request.SourceRun, cancellationToken);
        if (checkpoint is not null)
        {
            // Resuming with a different queue or different resolution issues would mix two
            // selections in one run, so the call refuses instead of continuing.
            if (!QueueBindingMatches(checkpoint, plan))
            {
                throw new InvalidOperationException(
                    "The existing Module Snapshot checkpoint used different selected controllers. Create a new run instead of overwriting progress.");
            }

            // A controller left InProgress by a stopped process is reset to NotStarted here, so
            // the loop below retries it instead of skipping it.
            checkpoint = await RecoverInterruptedControllerAsync(checkpoint, request, checkpointPath, progress, cancellationToken);
        }
        else
        {
            // One timestamp serves as CreatedAt, as UpdatedAt and as the start time passed to
            // BuildRun, so the initial checkpoint and its run agree.
            DateTimeOffset createdAt = DateTimeOffset.Now;
            // Revision starts at 1. Each later save writes Revision + 1 and passes the previous
            // value as the expected revision.
            ModuleSnapshotCheckpoint initialRun = new()
            {
                RunId = request.SourceRun.RunId,
                Definition = request.Definition,
                WorkflowId = request.Definition.WorkflowId,
                StepId = request.Definition.StepId,
                SourceRunId = request.SourceRun.RunId,
                FullVin = request.SourceRun.Vehicle.FullVin,
                SourceFingerprint = ModuleSnapshotFingerprint.ComputeSource(request.SourceRun),
                InventoryFingerprint = plan.InventoryFingerprint,
                SelectionFingerprint = request.Definition.SelectionFingerprint,
                Revision = 1,
                Phase = ModuleSnapshotCheckpointPhase.InProgress,
                CreatedAt = createdAt,
                UpdatedAt = createdAt,
                Queue = plan.Queue,
                ResolutionIssues = plan.ResolutionIssues,
                Run = BuildRun(
                    request,
                    plan.Queue,
                    plan.ResolutionIssues,
                    request.SourceRun.RunId,
                    createdAt,
                    completedAt: null,
                    runDirectory: runDirectory,
                    jsonPath: jsonPath,
                    htmlPath: htmlPath,
                    finalized: false)
            };
            // The code continues from the checkpoint this call returns, not from initialRun.
            checkpoint = await _checkpointStore.EnsureInitialAsync(checkpointPath, initialRun, cancellationToken);
        }

        // A rerun against a finished checkpoint does not call the adapter again. It only verifies
        // that the artifacts on disk still match and then returns the stored result.
        if (checkpoint.Phase == ModuleSnapshotCheckpointPhase.Completed)
        {
            await ValidateFinalArtifactsAsync(checkpoint, jsonPath, htmlPath, cancellationToken);
            return new MockModuleSnapshotWorkflowResult(checkpoint, checkpointPath, jsonPath, htmlPath);
        }

        // Each pass handles exactly one controller. Items that ended Failed, TimedOut or Partial
        // are no longer NotStarted, so this call does not retry them, and the loop ends once no
        // selected NotStarted item remains.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An item's rank is the smallest EvaluationOrder value among its SelectionKeys. For
            // example, keys mapped to 4 and 1 rank as 1 and run before an item ranked 2. Every
            // selected item needs at least one key, and each key must be present in
            // EvaluationOrder.
            ModuleSnapshotControllerWorkItem? maybeController = checkpoint.Queue
                .Where(item => item.IsSelected && item.State == ExplorationCompletenessState.NotStarted)
                .OrderBy(item => item.SelectionKeys.Select(key => plan.EvaluationOrder[key]).Min())
                .FirstOrDefault();
            if (maybeController is null)
            {
                break;
            }

            // The pre-controller save records the item as InProgress with a new open attempt.
            // RecoverInterruptedControllerAsync looks for exactly this state after a stop.
            checkpoint = await BeginControllerAsync(
                checkpoint,
                maybeController,
                request,
                checkpointPath,
                runDirectory,
                jsonPath,
                htmlPath,
                cancellationToken);
            // The item is re-read from the updated checkpoint so it carries the open attempt that
            // CompleteControllerAsync closes. The stale maybeController has no such attempt, and
            // passing it would throw.
            ModuleSnapshotControllerWorkItem controller = checkpoint.Queue.Single(item => item.ControllerId == maybeController.ControllerId);
            progress?.Report("Module Snapshot selecting " + controller.ControllerName + ".");

            ExplorationCompletenessState state;
            string? reason;
            // Fault injection saves one more revision with the controller still InProgress and
            // then throws. A later call therefore goes through the recovery path for this
            // controller.
            if (request.FaultInjection?.ControllerId == controller.ControllerId)
            {
                state = request.FaultInjection.State;
                reason = request.FaultInjection.Reason;
                // The queue is unchanged here, so the rebuilt run shows this controller as in
                // progress, with no records captured for it.
                ExplorationRun interruptedRun = BuildRun(
                    request,
                    checkpoint.Queue,
                    checkpoint.ResolutionIssues,
                    checkpoint.RunId,
                    checkpoint.CreatedAt,
                    completedAt: null,
                    runDirectory: runDirectory,
                    jsonPath: jsonPath,
                    htmlPath: htmlPath,
                    finalized: false);
                checkpoint = checkpoint with
                {
                    Revision = checkpoint.Revision + 1,
                    UpdatedAt = DateTimeOffset.Now,
                    Run = interruptedRun
                };
                // The expected revision is Revision - 1 because the record above was already
                // incremented; it equals the revision that is on disk.
                await _checkpointStore.SaveAsync(
                    checkpointPath,
                    checkpoint,
                    checkpoint.Revision - 1,
                    cancellationToken);
                throw new OperationCanceledException("Module Snapshot fault injection after the configured atomic controller boundary.", cancellationToken);
            }
            // The adapter returns a run that is used only to classify this controller's outcome.
            // The records stored in the snapshot are taken from request.SourceRun by BuildRun. The
            // capture flags are passed as the strings "true" and "false".
            ExplorationRun result = request.MockAdapter.Execute(toolId: "automate.04", parameters: new Dictionary<String, String?>
            {
                ["confirmed"] = "true",
                ["browserDispatch"] = "true",
                ["controllerId"] = controller.ControllerId,
                ["captureLiveData"] = controller.CaptureLiveData ? "true" : "false",
                ["captureOrdinaryFreezeFrame"] = controller.CaptureOrdinaryFreezeFrame ? "true" : "false"
            });
            (state, reason) = DetermineOutcome(result, controller);

            // The post-controller save writes the controller's final state and closes its attempt,
            // so a stop after this point does not repeat the controller.
            checkpoint = await CompleteControllerAsync(
                checkpoint,
                controller,
                state,
                reason,
                request,
                checkpointPath,
                runDirectory,
                jsonPath,
                htmlPath,
                cancellationToken);
            progress?.Report("Module Snapshot finished " + controller.ControllerName + " as " + state + ".");
        }

        // The same instant becomes the run's CompletedAt, the receipts' CreatedAt and the
        // completed checkpoint's UpdatedAt.
        DateTimeOffset completedAt = DateTimeOffset.Now;
        ExplorationRun finalRun = BuildRun(
            request,
            checkpoint.Queue,
            checkpoint.ResolutionIssues,
            checkpoint.RunId,
            checkpoint.CreatedAt,
            completedAt,
            runDirectory,
            jsonPath,
            htmlPath,
            finalized: true);
        // Validation happens before anything final is written. If it fails, the checkpoint stays
        // InProgress and no final artifacts are produced by this call.
        _validator.Validate(finalRun).ThrowIfInvalid();
        // JSON and HTML are written before the checkpoint is marked Completed. If the process
        // stops in between, the next call finds an InProgress checkpoint with no work left, the
        // loop exits at once, and both artifacts are rebuilt and rewritten.
        await _jsonStore.SaveToPathAsync(jsonPath, finalRun, cancellationToken);
        await _reportGenerator.WriteAsync(finalRun, htmlPath, cancellationToken: cancellationToken);

        ModuleSnapshotCheckpoint completed = checkpoint with
        {
            Revision = checkpoint.Revision + 1,
            UpdatedAt = completedAt,
            Phase = ModuleSnapshotCheckpointPhase.Completed,
            Run = finalRun
        };
        // Passes checkpoint.Revision, the revision on disk, while completed holds Revision + 1.
        await _checkpointStore.SaveAsync(
            checkpointPath,
            completed,
            checkpoint.Revision,
            cancellationToken);
        // The artifacts are read back from disk so the returned result is confirmed against what
        // was actually written.
        await ValidateFinalArtifactsAsync(completed, jsonPath, htmlPath, cancellationToken);
        return new MockModuleSnapshotWorkflowResult(completed, checkpointPath, jsonPath, htmlPath);
    }

    /// <summary>
    /// Throws InvalidDataException when either file is absent, when the stored JSON's run id or
    /// source fingerprint differs from the checkpoint's run, or when the HTML fails a basic shape
    /// and VIN check. It returns nothing on success.
    /// </summary>
    private async Task ValidateFinalArtifactsAsync(
        ModuleSnapshotCheckpoint checkpoint,
        String jsonPath,
        String htmlPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(jsonPath) || !File.Exists(htmlPath))
        {
            throw new InvalidDataException("The finalized Module Snapshot checkpoint is missing its JSON or HTML artifact.");
        }

        ExplorationRun finalRun = await _jsonStore.LoadAsync(jsonPath, cancellationToken);
        // The two runs are compared through their source fingerprints with an ordinal comparison,
        // not through object equality.
        if (finalRun.RunId != checkpoint.RunId
            || !String.Equals(
                ModuleSnapshotFingerprint.ComputeSource(finalRun),
                ModuleSnapshotFingerprint.ComputeSource(checkpoint.Run),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The finalized Module Snapshot JSON no longer matches its validated checkpoint.");
        }

        String html = await File.ReadAllTextAsync(htmlPath, cancellationToken);
        // A light content check only: at least 256 characters, a doctype marker in any letter
        // case, and the checkpoint's full VIN matched exactly.
        if (html.Length < 256
            || !html.Contains("<!doctype html", StringComparison.OrdinalIgnoreCase)
            || !html.Contains(checkpoint.FullVin, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The finalized Module Snapshot HTML report is empty, truncated, or no longer bound to the checkpoint VIN.");
        }
    }

    /// <summary>
    /// Turns a controller stopped mid-attempt back into pending work and saves one new revision.
    /// With no InProgress item the checkpoint is returned unchanged and nothing is saved.
    /// SingleOrDefault throws if more than one item is InProgress; the loop only ever begins one
    /// controller at a time.
    /// </summary>
    private async Task<ModuleSnapshotCheckpoint> RecoverInterruptedControllerAsync(
        ModuleSnapshotCheckpoint checkpoint,
        MockModuleSnapshotWorkflowRequest request,
        String checkpointPath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ModuleSnapshotControllerWorkItem? active = checkpoint.Queue.SingleOrDefault(item => item.State == ExplorationCompletenessState.InProgress);
        if (active is null)
        {
            return checkpoint;
        }

        DateTimeOffset now = DateTimeOffset.Now;
        List<ModuleSnapshotControllerAttempt> attempts = active.Attempts.ToList();
        // The open attempt is closed as Interrupted rather than removed. The retry is then
        // numbered Count + 1: after one interrupted attempt, the retry is attempt 2.
        int index = attempts.FindLastIndex(attempt => attempt.Status == ModuleSnapshotAttemptStatus.InProgress);
        if (index >= 0)
        {
            attempts[index] = attempts[index] with
            {
                CompletedAt = now,
                Status = ModuleSnapshotAttemptStatus.Interrupted,
                Reason = "The prior process stopped after the pre-controller checkpoint; this controller will be retried from its safe boundary."
            };
        }

        // NotStarted lets the main loop select this controller again. The recovery reason stays
        // until BeginControllerAsync clears it.
        ModuleSnapshotControllerWorkItem recovered = active with
        {
            State = ExplorationCompletenessState.NotStarted,
            Reason = "Recovered an interrupted attempt; no partial controller data was accepted.",
            Attempts = attempts
        };
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue = Replace(checkpoint.Queue, recovered);
        ExplorationRun run = BuildRun(
            request,
            queue,
            checkpoint.ResolutionIssues,
            checkpoint.RunId,
            checkpoint.CreatedAt,
            completedAt: null,
            runDirectory: request.RunDirectory,
            jsonPath: Path.Combine(request.RunDirectory, "vehicle-exploration.json"),
            htmlPath: Path.Combine(request.RunDirectory, "reports", "module-snapshot.html"),
            finalized: false);
        ModuleSnapshotCheckpoint next = checkpoint with
        {
            Revision = checkpoint.Revision + 1,
            UpdatedAt = now,
            Queue = queue,
            Run = run
        };
        // The reset is saved before progress is reported, so a report is only seen for recovery
        // that has been persisted.
        await _checkpointStore.SaveAsync(checkpointPath, next, checkpoint.Revision, cancellationToken);
        progress?.Report("Module Snapshot recovered interrupted controller " + active.ControllerName + "; retrying from the safe pre-controller boundary.");
        return next;
    }

    /// <summary>
    /// Opens a new attempt numbered Attempts.Count + 1, marks the item InProgress and saves. This
    /// is the boundary that recovery resumes from.
    /// </summary>
    private async Task<ModuleSnapshotCheckpoint> BeginControllerAsync(
        ModuleSnapshotCheckpoint checkpoint,
        ModuleSnapshotControllerWorkItem controller,
        MockModuleSnapshotWorkflowRequest request,
        String checkpointPath,
        String runDirectory,
        String jsonPath,
        String htmlPath,
        CancellationToken cancellationToken)
    {
        DateTimeOffset startedAt = DateTimeOffset.Now;
        ModuleSnapshotControllerAttempt attempt = new()
        {
            AttemptNumber = controller.Attempts.Count + 1,
            StartedAt = startedAt,
            Status = ModuleSnapshotAttemptStatus.InProgress
        };
        // Reason is cleared so an old recovery or failure note does not become the InProgress
        // reason that ControllerEntry reports for this controller.
        ModuleSnapshotControllerWorkItem pending = controller with
        {
            State = ExplorationCompletenessState.InProgress,
            Reason = null,
            Attempts = [.. controller.Attempts, attempt]
        };
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue = Replace(checkpoint.Queue, pending);
        ExplorationRun run = BuildRun(
            request,
            queue,
            checkpoint.ResolutionIssues,
            checkpoint.RunId,
            checkpoint.CreatedAt,
            completedAt: null,
            runDirectory: runDirectory,
            jsonPath: jsonPath,
            htmlPath: htmlPath,
            finalized: false);
        ModuleSnapshotCheckpoint next = checkpoint with
        {
            Revision = checkpoint.Revision + 1,
            UpdatedAt = startedAt,
            Queue = queue,
            Run = run
        };
        await _checkpointStore.SaveAsync(checkpointPath, next, checkpoint.Revision, cancellationToken);
        return next;
    }

    /// <summary>
    /// Closes the item's most recent InProgress attempt with the outcome, sets the item's state and
    /// reason, and saves. It throws when no open attempt exists, which happens when the item was
    /// not passed through BeginControllerAsync first.
    /// </summary>
    private async Task<ModuleSnapshotCheckpoint> CompleteControllerAsync(
        ModuleSnapshotCheckpoint checkpoint,
        ModuleSnapshotControllerWorkItem controller,
        ExplorationCompletenessState state,
        String? reason,
        MockModuleSnapshotWorkflowRequest request,
        String checkpointPath,
        String runDirectory,
        String jsonPath,
        String htmlPath,
        CancellationToken cancellationToken)
    {
        DateTimeOffset completedAt = DateTimeOffset.Now;
        List<ModuleSnapshotControllerAttempt> attempts = controller.Attempts.ToList();
        int index = attempts.FindLastIndex(attempt => attempt.Status == ModuleSnapshotAttemptStatus.InProgress);
        if (index < 0)
        {
            throw new InvalidDataException("Controller '" + controller.ControllerId + "' has no active Module Snapshot attempt.");
        }

        // The attempt status comes from MapAttemptStatus. Any state it does not list, such as
        // Ambiguous, is recorded as Failed on the attempt, while the item keeps the original
        // state.
        attempts[index] = attempts[index] with
        {
            CompletedAt = completedAt,
            Status = MapAttemptStatus(state),
            Reason = reason,
        };
        ModuleSnapshotControllerWorkItem completed = controller with
        {
            State = state,
            Reason = reason,
            Attempts = attempts
        };
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue = Replace(checkpoint.Queue, completed);
        ExplorationRun run = BuildRun(
            request,
            queue,
            checkpoint.ResolutionIssues,
            checkpoint.RunId,
            checkpoint.CreatedAt,
            completedAt: null,
            runDirectory: runDirectory,
            jsonPath: jsonPath,
            htmlPath: htmlPath,
            finalized: false);
        ModuleSnapshotCheckpoint next = checkpoint with
        {
            Revision = checkpoint.Revision + 1,
            UpdatedAt = completedAt,
            Queue = queue,
            Run = run
        };
        await _checkpointStore.SaveAsync(checkpointPath, next, checkpoint.Revision, cancellationToken);
        return next;
    }

    /// <summary>
    /// Required surfaces are always DTC and monitors, plus live data and ordinary freeze frame when
    /// the item asks for them. Precedence: a missing entry gives Failed, then any Failed, then any
    /// TimedOut, then Partial when RoB was requested or any entry is not Complete, else Complete.
    /// For example, DTC Complete, monitors TimedOut and live data Failed gives Failed, because
    /// failures are checked before timeouts.
    /// </summary>
    private static (ExplorationCompletenessState State, String? Reason) DetermineOutcome(
        ExplorationRun source,
        ModuleSnapshotControllerWorkItem item)
    {
        var expectedSurfaces = new List<ExplorationSurface>
        {
            ExplorationSurface.ControllerDtc,
            ExplorationSurface.ControllerMonitors
        };
        if (item.CaptureLiveData)
        {
            expectedSurfaces.Add(ExplorationSurface.LiveData);
        }
        if (item.CaptureOrdinaryFreezeFrame)
        {
            expectedSurfaces.Add(ExplorationSurface.OrdinaryFreezeFrame);
        }

        // Entries keep the index order of expectedSurfaces, holding null where the adapter run has
        // no entry for that surface and controller. This lets Zip pair each surface with its
        // lookup.
        CompletenessEntry?[] entries = expectedSurfaces.Select(surface => source.Completeness.FirstOrDefault(entry =>
            entry.Surface == surface && String.Equals(entry.ControllerId, item.ControllerId, StringComparison.Ordinal))).ToArray();
        ExplorationSurface[] missingSurfaces = expectedSurfaces.Zip(entries).Where(pair => pair.Second is null).Select(pair => pair.First).ToArray();
        if (missingSurfaces.Length > 0)
        {
            return (ExplorationCompletenessState.Failed, "The synthetic source has no completeness contract for " + String.Join(", ", missingSurfaces) + ".");
        }
        // The null-forgiving operators below hold because any null entry has already returned
        // above.
        if (entries.Any(entry => entry!.State == ExplorationCompletenessState.Failed))
        {
            return (ExplorationCompletenessState.Failed, JoinReasons(entries.Select(entry => entry!.Reason)) ?? "One or more requested mock surfaces failed.");
        }
        if (entries.Any(entry => entry!.State == ExplorationCompletenessState.TimedOut))
        {
            return (ExplorationCompletenessState.TimedOut, JoinReasons(entries.Select(entry => entry!.Reason)) ?? "One or more requested mock surfaces timed out.");
        }

        // This first typed execution intentionally does not capture RoB. A selected RoB request must not look like a
        // complete snapshot even though the other fixture surfaces may be valid. Native UIA capture remains separate.
        if (item.RequestRobData || entries.Any(entry => entry!.State != ExplorationCompletenessState.Complete))
        {
            // The entry reasons, plus the RoB reason when RoB was requested, are joined. The fixed
            // message is used only when every reason is blank.
            return (ExplorationCompletenessState.Partial, JoinReasons(entries.Select(entry => entry!.Reason).Append(item.RequestRobData ? RequestedRobNotCapturedReason : null))
                ?? "One or more requested surfaces are partial.");
        }

        return (ExplorationCompletenessState.Complete, null);
    }

    /// <summary>
    /// Rebuilds the whole run from request.SourceRun on every call, never from a previous
    /// checkpoint's run. DTCs and monitors are kept only for selected controllers whose state is
    /// Complete or Partial. Live data and freeze frames also need the item's capture flag.
    /// ReportPaths and receipts are filled only when finalized.
    /// </summary>
    private static ExplorationRun BuildRun(
        MockModuleSnapshotWorkflowRequest request,
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue,
        IReadOnlyList<ModuleSnapshotResolutionIssue> resolutionIssues,
        Guid runId,
        DateTimeOffset startedAt,
        DateTimeOffset? completedAt,
        String runDirectory,
        String jsonPath,
        String htmlPath,
        Boolean finalized)
    {
        ExplorationRun source = request.SourceRun;
        String absoluteRunDirectory = Path.GetFullPath(runDirectory);
        // The start is the earliest of the source start, the passed start and any safety-evidence
        // time. For example, source 10:00, passed 10:05 and evidence at 09:58 gives 09:58. With no
        // evidence it is the earlier of the first two.
        DateTimeOffset eventualStart = source.SafetyEvidence.Count == 0
            ? (source.StartedAt < startedAt ? source.StartedAt : startedAt)
            : source.SafetyEvidence.Select(item => item.OccurredAt).Prepend(startedAt).Prepend(source.StartedAt).Min();

        // Failed, TimedOut, NotStarted and InProgress controllers contribute no records. Only
        // Complete and Partial count as captured.
        HashSet<String> capturedIds = queue
            .Where(item => item.IsSelected && item.State is ExplorationCompletenessState.Complete or ExplorationCompletenessState.Partial)
            .Select(item => item.ControllerId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<String> dataListIds = queue
            .Where(item => item.CaptureLiveData && capturedIds.Contains(item.ControllerId))
            .Select(item => item.ControllerId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<String> freezeFrameIds = queue
            .Where(item => item.CaptureOrdinaryFreezeFrame && capturedIds.Contains(item.ControllerId))
            .Select(item => item.ControllerId)
            .ToHashSet(StringComparer.Ordinal);
        HashSet<String> selectedIds = queue
            .Where(item => item.IsSelected)
            .Select(item => item.ControllerId)
            .ToHashSet(StringComparer.Ordinal);

        DiagnosticTroubleCodeRecord[] dtcs = source.DiagnosticTroubleCodes.Where(item => capturedIds.Contains(item.ControllerId)).ToArray();
        MonitorRecord[] monitors = source.Monitors.Where(item => capturedIds.Contains(item.ControllerId)).ToArray();
        FreezeFrameRecord[] freezeFrames = source.FreezeFrames.Where(item => freezeFrameIds.Contains(item.ControllerId)).ToArray();
        LiveDataCapture[] liveData = source.LiveDataCaptures.Where(item => dataListIds.Contains(item.ControllerId)).ToArray();
        // Builds that are not finalized are stamped with the current time, so each intermediate
        // checkpoint shows when it was built.
        DateTimeOffset at = completedAt ?? DateTimeOffset.Now;
        // Keeps evidence whose Disposition is not ClassifiedOnly, ClassifiedOnly evidence with one
        // of the listed intents, and OpenControllerDtc evidence whose ControlLabel ends with a
        // selected controller id, ignoring case. The last clause groups as && before ||.
        SafetyActionEvidence[] selectedEvidence = source.SafetyEvidence.Where(evidence =>
            evidence.Disposition != ExplorationActionDisposition.ClassifiedOnly
            || evidence.Intent
                is ExplorationSemanticIntent.WriteAutoemateEvidence
                or ExplorationSemanticIntent.OpenHealthCheck
                or ExplorationSemanticIntent.OpenSystemSelect
                or ExplorationSemanticIntent.SaveReviewedDtcEvidence
                or ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence
                or ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot
            || evidence.Intent == ExplorationSemanticIntent.OpenControllerDtc
                && selectedIds.Any(controllerId => evidence.ControlLabel.EndsWith(controllerId, StringComparison.OrdinalIgnoreCase))).ToArray();
        IReadOnlyList<CompletenessEntry> completeness = BuildCompleteness(
            source,
            queue,
            resolutionIssues,
            dtcs,
            monitors,
            freezeFrames,
            liveData,
            request.Definition,
            startedAt,
            at,
            finalized);
        // Exactly two receipts are produced, JSON and HTML, and only for the final build. This
        // matches the count of 2 that BuildCompleteness reports for ArtifactReceipts.
        ArtifactReceipt[] receipts = finalized
            ? [
                new()
                {
                    // The id is hashed from the run id and a fixed suffix, so rebuilding the final
                    // run gives the same receipt ids.
                    ArtifactReceiptId = StableGuid($"{runId}:artifact:json"),
                    Kind = ExplorationArtifactKind.ExplorationJson,
                    Producer = ExplorationArtifactProducer.Autoemate,
                    LocalPath = Path.GetFullPath(jsonPath),
                    CreatedAt = at,
                    Metadata = new Dictionary<String, String?>
                    {
                        ["source"] = "mock-gts Module Snapshot fixture",
                        ["localOnly"] = "true"
                    }
                },
                new()
                {
                    ArtifactReceiptId = StableGuid($"{runId}:artifact:html"),
                    Kind = ExplorationArtifactKind.Report,
                    Producer = ExplorationArtifactProducer.Autoemate,
                    LocalPath = Path.GetFullPath(htmlPath),
                    CreatedAt = at,
                    Metadata = new Dictionary<String, String?>
                    {
                        ["source"] = "AutOEMate Module Snapshot report",
                        ["localOnly"] = "true"
                    }
                }
            ]
            : [];

        // Copies the source fields and then sets these keys. Indexer assignment in the initializer
        // replaces any same-named key from the source instead of throwing.
        Dictionary<String, String?> provenanceFields = new(source.Provenance.SourceFields)
        {
            ["moduleSnapshot"] = "true",
            ["selectionFingerprint"] = request.Definition.SelectionFingerprint,
            ["selectedControllerCount"] = queue.Count(item => item.IsSelected).ToString(),
            ["resolutionIssueCount"] = resolutionIssues.Count.ToString(),
            ["browserDispatchClaimed"] = "false",
            ["robDispatchEnabled"] = "false"
        };

        // Members not listed here carry over unchanged from the source run. Status stays Running
        // until the final build.
        return source with
        {
            RunId = runId,
            Status = finalized ? ExplorationRunStatus.Completed : ExplorationRunStatus.Running,
            StartedAt = eventualStart,
            CompletedAt = finalized ? at : null,
            Provenance = source.Provenance with
            {
                AdapterName = "mock-gts Module Snapshot fixture executor",
                EvidenceRootPath = absoluteRunDirectory,
                SourceFields = provenanceFields
            },
            Session = source.Session with
            {
                ConnectedAt = eventualStart,
                DisconnectedAt = finalized ? at : null,
                // No synthetic export promises device/battery/security data; omit unavailable telemetry instead of faking it.
                VehicleActivity = []
            },
            HealthCheck = source.HealthCheck is null
                ? null
                : source.HealthCheck with
                {
                    CapturedControllerCount = source.Controllers.Count,
                    CapturedDtcCount = dtcs.Length,
                    SummaryFields = new Dictionary<String, String?>(source.HealthCheck.SummaryFields)
                    {
                        ["moduleSnapshotScope"] = "selected controllers from current synthetic inventory"
                    }
                },
            DiagnosticTroubleCodes = dtcs,
            Monitors = monitors,
            FreezeFrames = freezeFrames,
            LiveDataCaptures = liveData,
            RobRecords = [],
            CanBuses = [],
            VehicleControlHistory = [],
            StoredData = [],
            ArtifactReceipts = receipts,
            Completeness = completeness,
            SafetyEvidence = selectedEvidence,
            Redaction = source.Redaction with
            {
                Notes =
                [
                    .. source.Redaction.Notes,
                    "Module Snapshot used typed synthetic fixture data only; no browser, UIA, GTS, J2534, or vehicle dispatch occurred.",
                    "RoB was excluded by policy from this first Module Snapshot execution slice."
                ]
            },
            // JSON must be saved without report paths first, because the validator rejects paths before their receipts
            // exist. The executor sets both fields together only inside the final persistence transaction.
            ReportPaths = finalized
                ? new() { ExplorationJsonPath = Path.GetFullPath(jsonPath), HtmlReportPath = Path.GetFullPath(htmlPath) }
                : new()
        };
    }

    /// <summary>
    /// Produces nine fixed run-level entries, one entry per resolution issue, and five per queue
    /// item (DTC, monitors, live data, ordinary freeze frame, RoB), including items that were not
    /// selected. For example, two issues and three controllers give 9 + 2 + 15 = 26 entries.
    /// </summary>
    private static IReadOnlyList<CompletenessEntry> BuildCompleteness(
        ExplorationRun source,
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue,
        IReadOnlyList<ModuleSnapshotResolutionIssue> resolutionIssues,
        IReadOnlyList<DiagnosticTroubleCodeRecord> dtcs,
        IReadOnlyList<MonitorRecord> monitors,
        IReadOnlyList<FreezeFrameRecord> freezeFrames,
        IReadOnlyList<LiveDataCapture> liveData,
        ModuleSnapshotWorkflowDefinition definition,
        DateTimeOffset startedAt,
        DateTimeOffset at,
        Boolean finalized)
    {
        List<CompletenessEntry> entries =
        [
            Entry(ExplorationSurface.VehicleIdentity, "vehicle", ExplorationCompletenessState.Complete, startedAt, at, 1, 1),
            Entry(ExplorationSurface.HealthCheck, "health-check:source-inventory", ExplorationCompletenessState.Complete, startedAt, at, source.Controllers.Count, source.Controllers.Count),
            Entry(ExplorationSurface.ControllerInventory, "system-select:source-inventory", ExplorationCompletenessState.Complete, startedAt, at, source.Controllers.Count, source.Controllers.Count),
            Entry(ExplorationSurface.CanBusCheck, "can-bus", ExplorationCompletenessState.SkippedByPolicy, startedAt, at, reason: "Module Snapshot does not capture CAN Bus Check."),
            Entry(ExplorationSurface.VehicleControlHistory, "vch", ExplorationCompletenessState.SkippedByPolicy, startedAt, at, reason: "Module Snapshot does not capture Vehicle Control History."),
            Entry(ExplorationSurface.StoredData, "stored-data", ExplorationCompletenessState.SkippedByPolicy, startedAt, at, reason: "Module Snapshot does not open Stored Data."),
            Entry(ExplorationSurface.ArtifactReceipts, "artifact-receipts", finalized ? ExplorationCompletenessState.Complete : ExplorationCompletenessState.InProgress, startedAt, at, finalized ? 2 : null, finalized ? 2 : null, finalized ? null : "Final JSON/HTML receipts are written after all controller checkpoints."),
            Entry(ExplorationSurface.SafetyEvidence, "safety-evidence", ExplorationCompletenessState.Partial, startedAt, at, reason: "Fixture actions are classified plans with WasDispatched=false; the separate browser gate proves mock dispatch telemetry."),
            Entry(ExplorationSurface.Report, "module-snapshot-report", finalized ? ExplorationCompletenessState.Complete : ExplorationCompletenessState.InProgress, startedAt, at, finalized ? 1 : null, finalized ? 1 : null, finalized ? null : "The technician report is generated after all controller checkpoints.")
        ];

        foreach (ModuleSnapshotResolutionIssue issue in resolutionIssues)
        {
            // The scope key hashes step id, issue code and selection, so each issue gets a
            // distinct scope that stays the same across rebuilds. Only the ambiguous code maps to
            // Ambiguous; every other code maps to Unavailable.
            entries.Add(Entry(
                ExplorationSurface.ControllerInventory,
                "selection:" + StableGuid(definition.StepId + ":" + issue.Code + ":" + issue.Selection).ToString("N"),
                issue.Code == "MODULE_SELECTION_AMBIGUOUS"
                    ? ExplorationCompletenessState.Ambiguous
                    : ExplorationCompletenessState.Unavailable,
                startedAt,
                at,
                expected: 1,
                captured: 0,
                reason: issue.Reason));
        }

        foreach (ModuleSnapshotControllerWorkItem item in queue)
        {
            // Each queue ControllerId must match exactly one source controller; Single throws on
            // none or several.
            ControllerRecord source1 = source.Controllers.Single(controller => controller.ControllerId == item.ControllerId);
            // The expected count for DTCs is the controller's displayed count, while monitors,
            // live data and freeze frames use the unfiltered source totals. Live data counts
            // observations, not captures. Captured counts come from the filtered arrays, so they
            // are zero for controllers that were not captured.
            entries.Add(ControllerEntry(source, item, ExplorationSurface.ControllerDtc, source1.DisplayedDtcCount,
                dtcs.Count(record => record.ControllerId == item.ControllerId), requested: true, startedAt, at));
            entries.Add(ControllerEntry(source, item, ExplorationSurface.ControllerMonitors, source.Monitors.Count(record => record.ControllerId == item.ControllerId),
                monitors.Count(record => record.ControllerId == item.ControllerId), requested: true, startedAt, at));
            entries.Add(ControllerEntry(source, item, ExplorationSurface.LiveData, source.LiveDataCaptures.Where(capture => capture.ControllerId == item.ControllerId).Sum(capture => capture.Observations.Count),
                liveData.Where(capture => capture.ControllerId == item.ControllerId).Sum(capture => capture.Observations.Count),
                item.CaptureLiveData, startedAt, at));
            entries.Add(ControllerEntry(source, item, ExplorationSurface.OrdinaryFreezeFrame, source.FreezeFrames.Count(frame => frame.ControllerId == item.ControllerId),
                freezeFrames.Count(frame => frame.ControllerId == item.ControllerId), item.CaptureOrdinaryFreezeFrame, startedAt, at));
            // RoB is always SkippedByPolicy with zero captured. The expected count is still the
            // displayed RoB count, so the gap stays visible.
            entries.Add(Entry(
                ExplorationSurface.Rob,
                "controller:" + item.ControllerId + ":rob",
                ExplorationCompletenessState.SkippedByPolicy,
                startedAt,
                at,
                expected: source1.DisplayedRobCount,
                captured: 0,
                reason: item.RequestRobData ? RequestedRobNotCapturedReason : "RoB was not requested for this controller.",
                controllerId: item.ControllerId));
        }

        return entries;
    }

    private static CompletenessEntry ControllerEntry(
        ExplorationRun source,
        ModuleSnapshotControllerWorkItem item,
        ExplorationSurface surface,
        Int32? expected,
        Int32 captured,
        Boolean requested,
        DateTimeOffset startedAt,
        DateTimeOffset at)
    {
        // The suffix completes the scope key "controller:<id>:<suffix>", which Entry hashes into
        // the entry id. Changing a suffix therefore changes the ids of those entries.
        String suffix = surface switch
        {
            ExplorationSurface.ControllerDtc => "dtc",
            ExplorationSurface.ControllerMonitors => "monitors",
            ExplorationSurface.LiveData => "live-data",
            ExplorationSurface.OrdinaryFreezeFrame => "ordinary-ffd",
            _ => surface.ToString().ToLowerInvariant()
        };
        // Checks run in this order: not selected, optional surface not requested, unavailable,
        // pending, failed, timed out or ambiguous. Only captured controllers reach the source completeness
        // lookup, and only they report a nonzero captured count.
        if (!item.IsSelected)
        {
            return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, ExplorationCompletenessState.SkippedByPolicy, startedAt, at, expected, 0, "Controller was not selected for this Module Snapshot.", item.ControllerId);
        }
        if (!requested)
        {
            return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, ExplorationCompletenessState.SkippedByPolicy, startedAt, at, expected, 0, "This optional surface was not selected for the controller.", item.ControllerId);
        }
        if (item.State == ExplorationCompletenessState.Unavailable)
        {
            return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, ExplorationCompletenessState.Unavailable, startedAt, at, expected, 0, item.Reason ?? "Controller was unavailable in the current inventory.", item.ControllerId);
        }
        if (item.State is ExplorationCompletenessState.NotStarted or ExplorationCompletenessState.InProgress)
        {
            return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, item.State, startedAt, at, expected, 0,
                item.Reason ?? (item.State == ExplorationCompletenessState.InProgress ? "Controller capture is in progress." : "Controller capture has not started."),
                item.ControllerId);
        }
        if (item.State is ExplorationCompletenessState.Failed or ExplorationCompletenessState.TimedOut or ExplorationCompletenessState.Ambiguous)
        {
            return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, item.State, startedAt, at, expected, 0,
                item.Reason ?? "The controller attempt did not produce an atomic accepted snapshot.", item.ControllerId);
        }

        CompletenessEntry? matching = source.Completeness.FirstOrDefault(entry => entry.Surface == surface && entry.ControllerId == item.ControllerId);
        // For a captured controller, the source run's entry for this surface supplies the state
        // and reason when one exists. Otherwise the item's own Complete or Partial state and its
        // reason are used.
        ExplorationCompletenessState state = matching?.State ?? item.State;
        String? reason = matching?.Reason ?? item.Reason;
        return Entry(surface, "controller:" + item.ControllerId + ":" + suffix, state, startedAt, at, expected, captured, reason, item.ControllerId);
    }

    /// <summary>
    /// The entry id is a hash of surface and scope, so the same surface and scope give the same id
    /// in every rebuild and checkpoint. CompletedAt is left null while the state is NotStarted or
    /// InProgress.
    /// </summary>
    private static CompletenessEntry Entry(
        ExplorationSurface surface,
        String scope,
        ExplorationCompletenessState state,
        DateTimeOffset attemptedAt,
        DateTimeOffset at,
        Int32? expected = null,
        Int32? captured = null,
        String? reason = null,
        String? controllerId = null) => new()
        {
            CompletenessEntryId = StableGuid("module-snapshot:completeness:" + surface + ":" + scope),
            Surface = surface,
            ScopeKey = scope,
            ControllerId = controllerId,
            State = state,
            AttemptedAt = attemptedAt,
            CompletedAt = state is ExplorationCompletenessState.NotStarted or ExplorationCompletenessState.InProgress ? null : at,
            ExpectedItemCount = expected,
            CapturedItemCount = captured,
            Reason = reason
        };

    /// <summary>
    /// Returns a new array with the item that has the same ControllerId swapped in, keeping order.
    /// The existing queue is not modified, which keeps each checkpoint record separate.
    /// </summary>
    private static IReadOnlyList<ModuleSnapshotControllerWorkItem> Replace(
        IReadOnlyList<ModuleSnapshotControllerWorkItem> queue,
        ModuleSnapshotControllerWorkItem replacement) => queue.Select(item => item.ControllerId == replacement.ControllerId ? replacement : item).ToArray();

    /// <summary>
    /// Compares the stored queue with the freshly compiled plan item by item, in order, together
    /// with the resolution issues. State, Reason and Attempts are not compared, because they change
    /// as the run progresses.
    /// </summary>
    private static Boolean QueueBindingMatches(ModuleSnapshotCheckpoint checkpoint, ModuleSnapshotPlan plan)
    {
        if (!checkpoint.ResolutionIssues.SequenceEqual(plan.ResolutionIssues) || checkpoint.Queue.Count != plan.Queue.Count)
        {
            return false;
        }

        return checkpoint.Queue.Zip(plan.Queue).All(pair =>
            pair.First.Sequence == pair.Second.Sequence
            && String.Equals(pair.First.ControllerId, pair.Second.ControllerId, StringComparison.Ordinal)
            && String.Equals(pair.First.ControllerName, pair.Second.ControllerName, StringComparison.Ordinal)
            && String.Equals(pair.First.Address, pair.Second.Address, StringComparison.Ordinal)
            && String.Equals(pair.First.Group, pair.Second.Group, StringComparison.Ordinal)
            && pair.First.IsSelected == pair.Second.IsSelected
            && pair.First.CaptureLiveData == pair.Second.CaptureLiveData
            && pair.First.CaptureOrdinaryFreezeFrame == pair.Second.CaptureOrdinaryFreezeFrame
            && pair.First.RequestRobData == pair.Second.RequestRobData
            && pair.First.SelectionKeys.SequenceEqual(pair.Second.SelectionKeys, StringComparer.Ordinal));
    }

    /// <summary>
    /// Complete, Partial, Unavailable and TimedOut map one to one; every other state, including
    /// Ambiguous, NotStarted and InProgress, maps to Failed.
    /// </summary>
    private static ModuleSnapshotAttemptStatus MapAttemptStatus(ExplorationCompletenessState state) => state switch
    {
        ExplorationCompletenessState.Complete => ModuleSnapshotAttemptStatus.Complete,
        ExplorationCompletenessState.Partial => ModuleSnapshotAttemptStatus.Partial,
        ExplorationCompletenessState.Unavailable => ModuleSnapshotAttemptStatus.Unavailable,
        ExplorationCompletenessState.TimedOut => ModuleSnapshotAttemptStatus.TimedOut,
        _ => ModuleSnapshotAttemptStatus.Failed
    };

    /// <summary>
    /// Drops null and whitespace reasons, removes exact duplicates while keeping first-seen order,
    /// and joins the rest with single spaces. It returns null when nothing remains, so each
    /// caller's ?? fallback message applies.
    /// </summary>
    private static String? JoinReasons(IEnumerable<String?> reasons)
    {
        String[] values = reasons
            .Where(reason => !String.IsNullOrWhiteSpace(reason))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return values.Length == 0 ? null : String.Join(" ", values);
    }

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 hash of the UTF-8 text, so equal input strings
    /// always produce equal ids across processes and resumes.
    /// </summary>
    private static Guid StableGuid(String value) => new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));
}
