/*
 * Drives one selected controller of a GTS window through a bounded loop of observe, choose,
 * prepare, record as pending, execute and verify, and saves every step to a revisioned checkpoint.
 * Each save passes the revision it replaces, so the checkpoint file records an ordered history
 * that a later call can resume. A restart first checks that the stored checkpoint belongs to the
 * same baseline, selection, VIN and controller. It then settles any pending action only by seeing
 * its destination. Every stop goes through FinalizeAsync, which rebuilds an ExplorationRun from
 * the baseline plus the checkpoint, validates it, writes the JSON and HTML artifacts and only then
 * marks the checkpoint terminal. Identifiers come from StableGuid and timestamps from the
 * checkpoint, so a terminal checkpoint rebuilds the same run on resume, and the artifacts already
 * on disk are compared against that rebuild.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Supervises one exact baseline controller: exact action preconditions and exact
/// postcondition verification. Progress is durably committed to a revisioned checkpoint.
/// </summary>
public sealed class GtsModuleSnapshotPilotExecutor
{
    /// <summary>
    /// Limits the iterations of the main loop that do not just watch a passive RoB progress screen.
    /// Passive polls give their iteration back, so only dispatched, recovered and refused steps use
    /// up this budget.
    /// </summary>
    private const int MaximumStateTransitions = 24;
    /// <summary>
    /// Limits the receipts allowed for one action kind over the whole checkpoint, recovered
    /// receipts included. For example, a second OpenHamburger is attempt 2 and is still admitted,
    /// but a third is refused before it is prepared.
    /// </summary>
    private const int MaximumActionAttempts = 2;

    private readonly IGtsModuleSnapshotPilotSession _session;
    private readonly GtsModuleSnapshotPilotCheckpointStore _checkpointStore;
    private readonly ExplorationRunValidator _validator;
    private readonly ExplorationRunJsonStore _jsonStore;
    private readonly VehicleExplorationHtmlReportGenerator _reportGenerator;

    /// <summary>
    /// Only the session is required. The other collaborators default to new instances, and the
    /// default JSON store shares the executor's validator, so both check runs in the same way.
    /// </summary>
    public GtsModuleSnapshotPilotExecutor(
        IGtsModuleSnapshotPilotSession session,
        GtsModuleSnapshotPilotCheckpointStore? checkpointStore = null,
        ExplorationRunValidator? validator = null,
        ExplorationRunJsonStore? jsonStore = null,
        VehicleExplorationHtmlReportGenerator? reportGenerator = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _checkpointStore = checkpointStore ?? new GtsModuleSnapshotPilotCheckpointStore();
        _validator = validator ?? new ExplorationRunValidator();
        _jsonStore = jsonStore ?? new ExplorationRunJsonStore(_validator);
        _reportGenerator = reportGenerator ?? new VehicleExplorationHtmlReportGenerator();
    }

    /// <summary>
    /// Runs or resumes the one selected controller: every step observes, prepares one exact
    /// action, records it as pending, executes it and checks its destination before the next.
    /// An action whose outcome a restart cannot prove ends the run as Indeterminate.
    /// </summary>
    public async Task<GtsModuleSnapshotPilotResult> ExecuteAsync(
        GtsModuleSnapshotPilotRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The request shape and baseline are checked before authorization, so a malformed request
        // fails without reading the authorization at all.
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);
        GtsModuleSnapshotPilotAuthorization authorization = request.Authorization
            ?? throw new InvalidOperationException("The supervised pilot requires the owner's vehicle-state authorization.");
        // Authorization is checked against the current clock here and again on every loop
        // iteration, so an authorization that expires during a run throws out of the loop rather
        // than finalizing.
        authorization.ThrowIfInvalid(DateTimeOffset.Now);
        // The RoB clear carries its own extra authorization check, and it is applied only when the
        // definition asks for a clear.
        if (request.Definition.RobClearRequested) authorization.ThrowIfRobClearInvalid();
        // The run directory is made absolute before the output-path policy sees it, so relative
        // paths cannot slip past the check. BuildRun resolves it the same way when it records the
        // evidence root.
        string directory = Path.GetFullPath(request.RunDirectory);
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(directory, nameof(request.RunDirectory));
        // The compiled plan must hold exactly one selected work item. SingleOrDefault throws when
        // there are two or more, and yields null when there are none, which then throws here.
        ModuleSnapshotControllerWorkItem controller = ModuleSnapshotPlanCompiler.Compile(request.Definition.ModuleSnapshot, request.SourceRun)
            .Queue.SingleOrDefault(item => item.IsSelected)
            ?? throw new InvalidOperationException("The supervised pilot's selection matched no controller of the baseline inventory.");
        // Single throws unless the baseline inventory holds exactly one controller with the
        // selected ID. The displayed DTC and RoB counts from this record are later handed to every
        // execution.
        ControllerRecord baseline = request.SourceRun.Controllers.Single(item => item.ControllerId == controller.ControllerId);
        // The fingerprint of the whole source run is stored in a new checkpoint and compared on
        // resume, so a baseline whose payload changed is refused even if its run ID is the same.
        string sourceFingerprint = ModuleSnapshotFingerprint.ComputeSource(request.SourceRun);
        string checkpointPath = _checkpointStore.GetDefaultPath(directory);
        string baselinePath = Path.Combine(directory, "source-health-check.json");
        string jsonPath = Path.Combine(directory, "vehicle-exploration.json");
        string htmlPath = Path.Combine(directory, "reports", "module-snapshot.html");
        string evidenceDirectory = Path.Combine(directory, "evidence");
        string fullVin = request.SourceRun.Vehicle.FullVin;

        GtsModuleSnapshotPilotCheckpoint checkpoint;
        // Whether a checkpoint file exists decides the path. If it exists, the run resumes or
        // replays its terminal result. If it does not, the baseline is saved and a revision-1
        // checkpoint is created.
        if (File.Exists(checkpointPath))
        {
            checkpoint = await _checkpointStore.LoadAsync(checkpointPath, cancellationToken);
            // This throws on any identity mismatch before anything is observed or written.
            EnsureCheckpointBinding(checkpoint, request, controller, sourceFingerprint);
            // A terminal checkpoint never touches the window again. Its run is rebuilt with the
            // checkpoint's UpdatedAt, which FinalizeAsync set to the same instant it used to build
            // the run, so the rebuild can be compared with the artifacts already written.
            if (checkpoint.IsTerminal)
            {
                ExplorationRun terminalRun = BuildRun(request, checkpoint, jsonPath, htmlPath, checkpoint.UpdatedAt);
                await ReuseOrRestoreTerminalArtifactsAsync(terminalRun, jsonPath, htmlPath, cancellationToken);
                return new GtsModuleSnapshotPilotResult(checkpoint, terminalRun, baselinePath, checkpointPath, jsonPath, htmlPath);
            }
        }
        else
        {
            // The baseline copy is written before the checkpoint exists, so an existing checkpoint
            // always has a baseline file beside it, unless that file was removed later.
            await _jsonStore.SaveToPathAsync(baselinePath, request.SourceRun, cancellationToken);
            DateTimeOffset createdAt = DateTimeOffset.Now;
            // A new checkpoint starts at revision 1 with no actions. WindowBinding is the expected
            // binding from the request, which may be null; in that case the first observation
            // binds the window.
            checkpoint = new GtsModuleSnapshotPilotCheckpoint
            {
                Revision = 1,
                RunId = request.RunId ?? Guid.NewGuid(),
                SourceRunId = request.SourceRun.RunId,
                WorkflowId = request.Definition.ModuleSnapshot.WorkflowId,
                StepId = request.Definition.ModuleSnapshot.StepId,
                FullVin = fullVin,
                SourceFingerprint = sourceFingerprint,
                SelectionFingerprint = request.Definition.ModuleSnapshot.SelectionFingerprint,
                ControllerId = controller.ControllerId,
                ControllerName = controller.ControllerName,
                CreatedAt = createdAt,
                UpdatedAt = createdAt,
                WindowBinding = request.ExpectedWindowBinding,
            };
            // Zero is passed as the previous revision because nothing preceded this first
            // revision.
            await _checkpointStore.SaveAsync(checkpointPath, checkpoint, 0, cancellationToken);
        }

        // As a local function, Finalize captures the checkpoint variable itself, not its value at
        // this point. Each call therefore finalizes whatever checkpoint the loop most recently
        // saved.
        Task<GtsModuleSnapshotPilotResult> Finalize(GtsModuleSnapshotPilotOutcome outcome, string reason) => FinalizeAsync(
            request, checkpointPath, checkpoint, outcome, reason, baselinePath, jsonPath, htmlPath, progress, cancellationToken);
        // This flag comes from the compiled work item. NextAction and EnsureCheckpointBinding read
        // the same setting from the first selection definition.
        bool liveDataRequested = controller.CaptureLiveData;
        // The RoB clear progress messages and the clear deadline live only in this call. After a
        // restart the samples start empty and the deadline starts again from the next passive
        // screen.
        List<string> clearProgress = [];
        DateTimeOffset? clearProgressDeadline = null;
        for (int transition = 0; transition < MaximumStateTransitions; transition++)
        {
            // Cancellation is honoured at the top of each step, before anything is observed,
            // prepared or dispatched.
            cancellationToken.ThrowIfCancellationRequested();
            authorization.ThrowIfInvalid(DateTimeOffset.Now);
            // On a first run the binding passed here is null, and the session reports the window
            // it found in the observation.
            GtsModuleSnapshotPilotObservation observation = await _session.ObserveAsync(checkpoint.WindowBinding, controller.ControllerName, evidenceDirectory, cancellationToken);
            if (checkpoint.WindowBinding is null)
            {
                // The first observed window is saved at once, so every later step, including steps
                // after a restart, must see that same process and window.
                checkpoint = await SaveAsync(checkpointPath, checkpoint, checkpoint with { Revision = checkpoint.Revision + 1, WindowBinding = observation.Binding, UpdatedAt = DateTimeOffset.Now }, cancellationToken);
            }
            else if (!BindingEquals(checkpoint.WindowBinding, observation.Binding))
            {
                return await Finalize(GtsModuleSnapshotPilotOutcome.Indeterminate, "The bound GTS window changed; nothing further was dispatched.");
            }
            // The VIN must match exactly on every screen except the RoB range tested by
            // ScreenMayCoverVin. A screen outside that range with a null or different VIN ends the
            // run as Indeterminate.
            if (!ScreenMayCoverVin(observation.Screen) && observation.ObservedFullVin != fullVin)
            {
                return await Finalize(GtsModuleSnapshotPilotOutcome.Indeterminate, $"The {observation.Screen} screen did not show the baseline VIN; nothing further was dispatched.");
            }

            // A pending action is the write-ahead record of a dispatch whose outcome was never
            // observed: only its exact destination on a fresh look closes it.
            if (checkpoint.PendingAction is { } pending)
            {
                // PostconditionMatches returns false for all three capture actions, so a capture
                // still pending after a restart always ends the run as Indeterminate rather than
                // being trusted.
                if (!PostconditionMatches(pending.Action, observation, controller.ControllerName, fullVin))
                {
                    return await Finalize(GtsModuleSnapshotPilotOutcome.Indeterminate, $"The outcome of {pending.Action} could not be proven after a restart.");
                }
                // The recovered receipt is marked as not dispatched by this call and is flagged as
                // recovered. Its sequence continues after the existing receipts, and it adds to
                // the attempt count of its action.
                GtsModuleSnapshotPilotActionReceipt recovered = BuildReceipt(checkpoint.ActionReceipts.Count + 1, pending, observation, recoveredAfterUnknownOutcome: true, wasDispatched: false);
                // Clearing the pending action and adding the receipt happen in one save, so the
                // write-ahead record is never lost without its receipt. The continue then observes
                // again and uses one transition.
                checkpoint = await SaveAsync(checkpointPath, checkpoint, checkpoint with { Revision = checkpoint.Revision + 1, PendingAction = null, ActionReceipts = [.. checkpoint.ActionReceipts, recovered], UpdatedAt = DateTimeOffset.Now }, cancellationToken);
                continue;
            }

            // The RoB clear runs on its own; its progress screen is only watched, within the deadline.
            if (GtsRobActionPolicy.IsPassiveWaitScreen(observation.Screen))
            {
                // The deadline is fixed at the first passive screen seen in this call and is not
                // reset by later passive screens. With a 12-minute deadline and a 10-second
                // interval, that gives about 72 polls, fewer when observing takes time.
                clearProgressDeadline ??= DateTimeOffset.Now + RobClearProgressDeadline;
                if (DateTimeOffset.Now > clearProgressDeadline)
                {
                    return await Finalize(GtsModuleSnapshotPilotOutcome.Indeterminate, "The RoB clear progress did not finish within its deadline.");
                }
                // Each progress message is kept in order. The messages become the ProgressSamples
                // of a RoB clear receipt if the session returns one later in this call.
                clearProgress.Add(observation.Message);
                // Undoing the increment keeps passive polling out of the transition budget, so
                // only the deadline limits how long the wait can last.
                transition--;
                await Task.Delay(RobClearProgressPollInterval, cancellationToken);
                continue;
            }

            // A null result means the screen has no rule at all. None means a rule matched but
            // nothing can be done from there. Both lead to the same finishing decision.
            GtsModuleSnapshotPilotActionKind? next = NextAction(observation, controller.ControllerName, request.Definition, checkpoint);
            if (next is null or GtsModuleSnapshotPilotActionKind.None)
            {
                // Complete means every requested surface has evidence: the DTC capture always, and
                // Data List, RoB collection and RoB clear only when they were requested.
                bool complete = checkpoint.DtcCapture is not null
                    && (!liveDataRequested || checkpoint.LiveDataCapture is not null)
                    && (!controller.RequestRobData || checkpoint.RobCapture is not null)
                    && (!request.Definition.RobClearRequested || checkpoint.RobClearReceipt is not null);
                // Verified checks the verification of the capture data itself, not just its
                // presence. RoB evidence is not verified here.
                bool verified = checkpoint.DtcCapture?.IsVerifiedComplete() == true
                    && (!liveDataRequested || checkpoint.LiveDataCapture?.IsVerifiedComplete() == true);
                // Captured needs both complete and verified. Otherwise the outcome is
                // Indeterminate when there is no DTC capture and Partial when there is one. A
                // complete but unverified run therefore ends Partial with no stop reason, because
                // the reason stays empty whenever complete is true.
                return await Finalize(
                    complete && verified ? GtsModuleSnapshotPilotOutcome.Captured
                        : checkpoint.DtcCapture is null ? GtsModuleSnapshotPilotOutcome.Indeterminate : GtsModuleSnapshotPilotOutcome.Partial,
                    complete ? string.Empty : $"No reviewed action continues from {observation.Screen}: {observation.Message}");
            }

            GtsModuleSnapshotPilotActionKind action = next.Value;
            // The attempt number counts earlier receipts of the same action kind anywhere in the
            // run. A first dispatch is attempt 1.
            int attempt = checkpoint.ActionReceipts.Count(receipt => receipt.Action == action) + 1;
            // OriginMatches is a second table of allowed source screens that must agree with
            // NextAction. An action kind with no arm there is refused here, even if NextAction
            // produces it.
            if (!OriginMatches(action, observation.Screen) || attempt > MaximumActionAttempts)
            {
                return await Finalize(checkpoint.DtcCapture is null ? GtsModuleSnapshotPilotOutcome.Indeterminate : GtsModuleSnapshotPilotOutcome.Partial,
                    $"{action} is not admitted from {observation.Screen} (attempt {attempt}).");
            }

            // The binding is not null by this point, because the first iteration either had one
            // from the request or saved the observed one.
            GtsModuleSnapshotPilotPreparedAction prepared = await _session.PrepareActionAsync(action, checkpoint.WindowBinding!, controller.ControllerName, attempt, evidenceDirectory, cancellationToken);
            if (GtsRobActionPolicy.IsRobAction(action))
            {
                // For RoB actions, the semantic decision from the session is replaced by the RoB
                // policy's own evaluation of the prepared screen against the authorization.
                prepared = prepared with { SemanticDecision = GtsRobActionPolicy.Evaluate(action, prepared.Precondition.Screen, authorization) };
            }
            // The prepared action must still describe the screen and window this step observed,
            // and both the exact contract and the semantic decision must allow it. Otherwise
            // nothing is dispatched and the run ends.
            if (prepared.Precondition.Screen != observation.Screen || !BindingEquals(prepared.Precondition.Binding, checkpoint.WindowBinding!)
                || !prepared.ExactContract.IsAllowed || !prepared.SemanticDecision.IsAllowed)
            {
                return await Finalize(checkpoint.DtcCapture is null ? GtsModuleSnapshotPilotOutcome.Indeterminate : GtsModuleSnapshotPilotOutcome.Partial,
                    $"{action} was refused before dispatch: {prepared.ExactContract.Reason} {prepared.SemanticDecision.Reason}");
            }

            // The prepared action is saved as pending before execution. If the process dies during
            // ExecutePreparedActionAsync, the next call finds the pending action and resolves it
            // only by its observed destination.
            checkpoint = await SaveAsync(checkpointPath, checkpoint, checkpoint with { Revision = checkpoint.Revision + 1, PendingAction = prepared, UpdatedAt = DateTimeOffset.Now }, cancellationToken);
            GtsModuleSnapshotPilotActionExecution execution = await _session.ExecutePreparedActionAsync(
                prepared, controller.ControllerId, controller.ControllerName, baseline.DisplayedDtcCount, baseline.DisplayedRobCount, evidenceDirectory, cancellationToken);
            // The three capture actions only read the screen. They count as arrived without a
            // destination check, and their receipts record that nothing was dispatched.
            bool capture = action is GtsModuleSnapshotPilotActionKind.CaptureControllerDtc
                or GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData
                or GtsModuleSnapshotPilotActionKind.CaptureControllerRob;
            // Because && binds tighter than ||, the last term applies only to ConfirmRobClear: it
            // counts as arrived when it lands on a passive progress screen, which the loop then
            // watches.
            bool arrived = capture || PostconditionMatches(action, execution.Postcondition, controller.ControllerName, fullVin)
                || action == GtsModuleSnapshotPilotActionKind.ConfirmRobClear && GtsRobActionPolicy.IsPassiveWaitScreen(execution.Postcondition.Screen);
            GtsModuleSnapshotPilotActionReceipt receipt = BuildReceipt(checkpoint.ActionReceipts.Count + 1, prepared, execution.Postcondition, recoveredAfterUnknownOutcome: false, wasDispatched: !capture);
            // A RoB clear receipt from the session is completed from this run's own record.
            // ConfirmedAt comes from the last ConfirmRobClear receipt already saved, without the
            // receipt being built now. The samples come from this call's passive polls. The
            // completion prompt counts as observed if any saved receipt or the current action
            // answered it.
            GtsModuleSnapshotPilotRobClearReceipt? clear = execution.RobClearReceipt is { } refreshed
                ? refreshed with
                {
                    ConfirmedAt = checkpoint.ActionReceipts.LastOrDefault(item => item.Action == GtsModuleSnapshotPilotActionKind.ConfirmRobClear)?.CompletedAt ?? refreshed.ConfirmedAt,
                    ProgressSamples = clearProgress.ToArray(),
                    FinalProgressSample = clearProgress.LastOrDefault()!,
                    CompletionPromptObserved = checkpoint.ActionReceipts.Any(item => item.Action == GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion)
                        || action == GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion,
                }
                : null;
            // One save clears the pending action, appends the receipt and merges evidence. A
            // capture that came back fills or replaces its field, a null keeps the previous one,
            // and DTC and Data List captures are downgraded by normalization first when their
            // Complete state is not verified.
            checkpoint = await SaveAsync(checkpointPath, checkpoint, checkpoint with
            {
                Revision = checkpoint.Revision + 1,
                PendingAction = null,
                ActionReceipts = [.. checkpoint.ActionReceipts, receipt],
                DtcCapture = NormalizeCapture(execution.DtcCapture) ?? checkpoint.DtcCapture,
                LiveDataCapture = NormalizeLiveDataCapture(execution.LiveDataCapture) ?? checkpoint.LiveDataCapture,
                RobCapture = execution.RobCapture ?? checkpoint.RobCapture,
                RobClearReceipt = clear ?? checkpoint.RobClearReceipt,
                UpdatedAt = DateTimeOffset.Now,
            }, cancellationToken);
            progress?.Report($"{action} {(arrived ? "reached" : "did not reach")} its destination ({execution.Postcondition.Screen}).");
            // A missed destination is tried again only by going round the loop again, and only if
            // the next observation leads to the same action. Once a miss happens on attempt 2 or
            // later, the run ends.
            if (!arrived && attempt >= MaximumActionAttempts)
            {
                return await Finalize(checkpoint.DtcCapture is null ? GtsModuleSnapshotPilotOutcome.Indeterminate : GtsModuleSnapshotPilotOutcome.Partial,
                    $"{action} did not reach its reviewed destination; observed {execution.Postcondition.Screen}.");
            }
        }

        // Reached only when 24 counted transitions pass without a stop. The outcome is Partial if
        // a DTC capture exists and Indeterminate if not.
        return await Finalize(checkpoint.DtcCapture is null ? GtsModuleSnapshotPilotOutcome.Indeterminate : GtsModuleSnapshotPilotOutcome.Partial,
            "The supervised pilot exhausted its bounded state transitions.");
    }

    /// <summary>
    /// Writes a terminal result in a fixed order: build, validate, write the artifacts, then save
    /// the checkpoint as terminal.
    /// </summary>
    private async Task<GtsModuleSnapshotPilotResult> FinalizeAsync(
        GtsModuleSnapshotPilotRequest request,
        string checkpointPath,
        GtsModuleSnapshotPilotCheckpoint checkpoint,
        GtsModuleSnapshotPilotOutcome outcome,
        string reason,
        string baselinePath,
        string jsonPath,
        string htmlPath,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        DateTimeOffset at = DateTimeOffset.Now;
        // Any pending action is cleared, because the outcome now states what is known. A blank
        // reason is stored as a null StopReason, and a non-blank one is trimmed.
        GtsModuleSnapshotPilotCheckpoint terminal = checkpoint with
        {
            PendingAction = null,
            Outcome = outcome,
            StopReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            UpdatedAt = at,
        };
        // The run is built from the terminal copy, using the same instant as its UpdatedAt. A
        // later replay of this checkpoint passes that UpdatedAt back to BuildRun and so gets the
        // same timestamps.
        ExplorationRun run = BuildRun(request, terminal, jsonPath, htmlPath, at);
        // Validation throws before any artifact is written, so an invalid run leaves the last
        // saved non-terminal checkpoint and no new files.
        _validator.Validate(run).ThrowIfInvalid();
        await EnsureFinalArtifactsAsync(run, jsonPath, htmlPath, cancellationToken);
        // The finalized status is FinalizedPartial whatever the outcome, and the revision moves
        // one past the last saved checkpoint.
        GtsModuleSnapshotPilotCheckpoint finalized = terminal with
        {
            Revision = checkpoint.Revision + 1L,
            Status = ModuleSnapshotCheckpointStatus.FinalizedPartial,
        };
        // The artifacts are written before the checkpoint becomes terminal. If this save fails,
        // the checkpoint stays non-terminal, and the next call re-enters the loop rather than the
        // replay path.
        await _checkpointStore.SaveAsync(checkpointPath, finalized, checkpoint.Revision, cancellationToken);
        progress?.Report($"Controller capture finalized {outcome}.");
        return new GtsModuleSnapshotPilotResult(finalized, run, baselinePath, checkpointPath, jsonPath, htmlPath);
    }

    /// <summary>
    /// Captures that are null, not Complete or already verified pass through unchanged. Only a
    /// capture that claims Complete without passing IsVerifiedComplete is downgraded to Partial,
    /// and any reason it already has is kept.
    /// </summary>
    private static GtsModuleSnapshotPilotDtcCapture? NormalizeCapture(GtsModuleSnapshotPilotDtcCapture? capture)
    {
        if (capture is null || capture.State != ExplorationCompletenessState.Complete || capture.IsVerifiedComplete())
        {
            return capture;
        }

        return capture with
        {
            State = ExplorationCompletenessState.Partial,
            Reason = string.IsNullOrWhiteSpace(capture.Reason)
                ? "Capture metadata did not prove two stable, non-truncated, error-free reads matching a known Health Check count."
                : capture.Reason,
        };
    }

    /// <summary>
    /// Applies the same downgrade to Data List captures. The default reason lists the checks that
    /// verification rests on, for example five identities with one repeated, which gives
    /// inventoryItems=5 and uniqueIdentities=4.
    /// </summary>
    private static GtsModuleSnapshotPilotLiveDataCapture? NormalizeLiveDataCapture(GtsModuleSnapshotPilotLiveDataCapture? capture)
    {
        if (capture is null || capture.State != ExplorationCompletenessState.Complete || capture.IsVerifiedComplete())
        {
            return capture;
        }
        return capture with
        {
            State = ExplorationCompletenessState.Partial,
            Reason = string.IsNullOrWhiteSpace(capture.Reason)
                ? $"Data List completion was not verified: inventoryStable={capture.IdentityInventoryStable}, countReconciled={capture.CountReconciled}, readErrors={capture.ReadErrorCount}, inventoryItems={capture.ItemIdentityInventory.Count}, uniqueIdentities={capture.ItemIdentityInventory.Distinct(StringComparer.Ordinal).Count()}, blankIdentities={capture.ItemIdentityInventory.Count(string.IsNullOrWhiteSpace)}, capturedRows={capture.Observations.Count}."
                : capture.Reason,
        };
    }

    /// <summary>
    /// Replays a terminal checkpoint's artifacts. Files that exist must match the rebuilt run,
    /// missing ones are created, and both are then read back and compared again.
    /// </summary>
    private async Task ReuseOrRestoreTerminalArtifactsAsync(
        ExplorationRun run,
        string jsonPath,
        string htmlPath,
        CancellationToken cancellationToken)
    {
        _validator.Validate(run).ThrowIfInvalid();
        // The expected JSON and HTML are produced in memory from the rebuilt run, so they can be
        // compared without touching the files already on disk.
        string expectedJson = JsonSerializer.Serialize(run, JsonDefaults.Options);
        string expectedHtml = _reportGenerator.Render(run, Path.GetDirectoryName(htmlPath));

        bool jsonExists = File.Exists(jsonPath);
        bool htmlExists = File.Exists(htmlPath);
        if (jsonExists)
        {
            // The existing JSON is loaded and serialized again, not compared byte for byte, so a
            // file that loads to an equal run passes even if its formatting differs.
            string actualJson = JsonSerializer.Serialize(await _jsonStore.LoadAsync(jsonPath, cancellationToken), JsonDefaults.Options);
            if (!string.Equals(actualJson, expectedJson, StringComparison.Ordinal))
            {
                // A conflicting file stops the replay before anything is written, so existing
                // evidence is never replaced on this path.
                throw new InvalidDataException("The existing Module Snapshot JSON conflicts with its terminal checkpoint. Existing evidence was preserved; automatic replacement was refused.");
            }
        }
        if (htmlExists)
        {
            // The HTML has no loader, so it is compared as raw text with an ordinal comparison.
            string actualHtml = await File.ReadAllTextAsync(htmlPath, cancellationToken);
            if (!string.Equals(actualHtml, expectedHtml, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The existing Module Snapshot HTML conflicts with its terminal checkpoint. Existing evidence was preserved; automatic replacement was refused.");
            }
        }

        // Only missing artifacts are written, and each through a temporary file that is never
        // moved over an existing path.
        if (!jsonExists)
        {
            await WriteMissingTerminalArtifactAsync(jsonPath, expectedJson, cancellationToken);
        }
        if (!htmlExists)
        {
            await WriteMissingTerminalArtifactAsync(htmlPath, expectedHtml, cancellationToken);
        }
        // Both files are read back after any writes, so a file that was changed or written wrongly
        // between the checks and now throws rather than being returned.
        string verifiedJson = JsonSerializer.Serialize(await _jsonStore.LoadAsync(jsonPath, cancellationToken), JsonDefaults.Options);
        string verifiedHtml = await File.ReadAllTextAsync(htmlPath, cancellationToken);
        if (!string.Equals(verifiedJson, expectedJson, StringComparison.Ordinal)
            || !string.Equals(verifiedHtml, expectedHtml, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Module Snapshot terminal artifact verification failed; no controller action was authorized.");
        }
    }

    /// <summary>
    /// Writes the text to a temporary sibling file and moves it into place only if nothing exists
    /// there yet, so the final path never holds a half-written file.
    /// </summary>
    private static async Task WriteMissingTerminalArtifactAsync(
        string path,
        string contents,
        CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory!);
        // The dot-prefixed name with a random GUID keeps concurrent writers apart, and CreateNew
        // throws rather than reusing a file left behind.
        string temporaryPath = Path.Combine(directory!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The file is written as UTF-8 without a byte-order mark, so the bytes on disk hold
            // only the text that was serialized or rendered.
            await using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.Asynchronous))
            await using (StreamWriter writer = new(stream, new UTF8Encoding(false)))
            {
                await writer.WriteAsync(contents.AsMemory(), cancellationToken);
                await writer.FlushAsync(cancellationToken);
            }
            // A cancellation that arrives after flushing still stops the move, so a cancelled
            // write never produces the target file.
            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite off, the move throws if the target appeared after the existence
            // check, and the finally block then removes the temporary file.
            File.Move(temporaryPath, path, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete only
            // cleans up after a failure or cancellation.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Writes the HTML report first and then the JSON. The check afterwards only reloads the JSON
    /// to compare run IDs and confirms the HTML file exists.
    /// </summary>
    private async Task EnsureFinalArtifactsAsync(ExplorationRun run, string jsonPath, string htmlPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(htmlPath)!);
        await _reportGenerator.WriteAsync(run, htmlPath, cancellationToken: cancellationToken);
        await _jsonStore.SaveToPathAsync(jsonPath, run, cancellationToken);
        ExplorationRun verified = await _jsonStore.LoadAsync(jsonPath, cancellationToken);
        if (verified.RunId != run.RunId || !File.Exists(htmlPath))
        {
            throw new InvalidDataException("The supervised pilot final JSON/HTML artifacts did not verify.");
        }
    }

    /// <summary>
    /// Static checks on the request. Being static, it validates the source run with a new
    /// validator, not the injected one.
    /// </summary>
    private static void ValidateRequest(GtsModuleSnapshotPilotRequest request)
    {
        // Only a baseline from the GTS UIA source with an authenticated OEM session is accepted.
        if (request.SourceRun.Provenance.Source != ExplorationSource.GtsUia || !request.SourceRun.Session.AuthenticatedOemSession)
        {
            throw new InvalidOperationException("The pilot accepts only an authenticated GTS UIA Health Check baseline.");
        }
        // The VIN check is on length alone: exactly 17 characters. A run with no controllers, or
        // without a Health Check, is refused.
        if (request.SourceRun.HealthCheck is null || request.SourceRun.Controllers.Count == 0 || request.SourceRun.Vehicle.FullVin.Length != 17)
        {
            throw new InvalidDataException("The pilot baseline requires a full VIN, Health Check, and current controller inventory.");
        }
        // A null RunId means a new GUID is made when the checkpoint is created. Only an explicitly
        // empty GUID is refused.
        if (request.RunId == Guid.Empty)
        {
            throw new ArgumentException("A supplied pilot run ID must not be empty.", nameof(request));
        }
        new ExplorationRunValidator().Validate(request.SourceRun).ThrowIfInvalid();
    }

    /// <summary>
    /// Resume guard: every identity the checkpoint stored must equal what this request derives. Run
    /// ID and window binding are compared only when the request supplies them.
    /// </summary>
    private static void EnsureCheckpointBinding(GtsModuleSnapshotPilotCheckpoint checkpoint, GtsModuleSnapshotPilotRequest request, ModuleSnapshotControllerWorkItem controller, string sourceFingerprint)
    {
        if (checkpoint.SourceRunId != request.SourceRun.RunId
            || checkpoint.WorkflowId != request.Definition.ModuleSnapshot.WorkflowId
            || checkpoint.StepId != request.Definition.ModuleSnapshot.StepId
            || !string.Equals(checkpoint.FullVin, request.SourceRun.Vehicle.FullVin, StringComparison.Ordinal)
            || !string.Equals(checkpoint.SourceFingerprint, sourceFingerprint, StringComparison.Ordinal)
            || !string.Equals(checkpoint.SelectionFingerprint, request.Definition.ModuleSnapshot.SelectionFingerprint, StringComparison.Ordinal)
            || !string.Equals(checkpoint.ControllerId, controller.ControllerId, StringComparison.Ordinal)
            || !string.Equals(checkpoint.ControllerName, controller.ControllerName, StringComparison.Ordinal)
            || (request.RunId is { } overrideRunId && checkpoint.RunId != overrideRunId)
            || (request.ExpectedWindowBinding is { } expectedBinding && checkpoint.WindowBinding != expectedBinding))
        {
            throw new InvalidOperationException("The existing supervised pilot checkpoint does not match the workflow, VIN, baseline payload, selection, or controller.");
        }

        // Reads the first selection without checking the count, so a definition with no selections
        // throws here on resume.
        bool liveDataRequested = request.Definition.ModuleSnapshot.Selections[0].CaptureLiveData;
        // Data List evidence in a checkpoint whose selection has Data List off means the
        // checkpoint and definition disagree, so the resume stops.
        if (!liveDataRequested && checkpoint.LiveDataCapture is not null)
        {
            throw new InvalidDataException("The checkpoint contains Data List evidence although the bound selection has Data List Off.");
        }
        // A terminal Captured outcome is accepted again only if the Data List evidence it needs
        // passes verification.
        if (checkpoint.IsTerminal
            && checkpoint.Outcome == GtsModuleSnapshotPilotOutcome.Captured
            && liveDataRequested
            && checkpoint.LiveDataCapture?.IsVerifiedComplete() != true)
        {
            throw new InvalidDataException("A captured pilot outcome requires verified-complete Data List evidence when the bound selection requests it.");
        }
    }

    /// <summary>
    /// Compares enum values by number: RobCollectionPrompt and the seven members declared right
    /// after it. Reordering that enum changes which screens skip the VIN check.
    /// </summary>
    private static bool ScreenMayCoverVin(GtsModuleSnapshotPilotScreen screen)
        => screen is >= GtsModuleSnapshotPilotScreen.RobCollectionPrompt
            and <= GtsModuleSnapshotPilotScreen.RobCollectionPrompt + 7;

    /// <summary>
    /// Chooses the next action from the observed screen and what the checkpoint already holds. The
    /// first matching switch arm wins, so the order of the arms is part of the plan.
    /// </summary>
    private static GtsModuleSnapshotPilotActionKind? NextAction(
        GtsModuleSnapshotPilotObservation observation,
        string controllerName,
        GtsModuleSnapshotPilotDefinition definition,
        GtsModuleSnapshotPilotCheckpoint checkpoint)
    {
        // Only a single-selection definition supplies the Data List and RoB flags. With any other
        // count, both flags are false.
        ModuleSnapshotSelectionDefinition? selection = definition.ModuleSnapshot.Selections.Count == 1
            ? definition.ModuleSnapshot.Selections[0]
            : null;
        bool liveDataRequested = selection?.CaptureLiveData == true;
        bool robRequested = selection?.RequestRobData == true;
        bool robClearRequested = definition.RobClearRequested;
        // The DTC screen is also how Data List is reached, so a missing Data List capture keeps
        // the DTC path open even after the DTCs are captured.
        bool needsDtcCapture = checkpoint.DtcCapture is null
            || liveDataRequested && checkpoint.LiveDataCapture is null;
        return observation.Screen switch
        {
            GtsModuleSnapshotPilotScreen.HealthCheckResult when robRequested && checkpoint.RobCapture is null
                => GtsModuleSnapshotPilotActionKind.OpenRobCollection,
            GtsModuleSnapshotPilotScreen.HealthCheckResult when robClearRequested
                && checkpoint.RobClearReceipt is null
                && !checkpoint.ActionReceipts.Any(static receipt => GtsRobActionPolicy.IsRobClearAction(receipt.Action))
                => GtsModuleSnapshotPilotActionKind.OpenRobClear,
            GtsModuleSnapshotPilotScreen.HealthCheckResult when needsDtcCapture
                => observation.CanOpenControllerFromHealthCheck
                    ? GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc
                    : GtsModuleSnapshotPilotActionKind.None,
            GtsModuleSnapshotPilotScreen.ConnectedMainMenu
                when needsDtcCapture && (checkpoint.RobCapture is not null) == robRequested
                    && (!robClearRequested || checkpoint.RobClearReceipt is not null)
                => GtsModuleSnapshotPilotActionKind.OpenHamburger,
            GtsModuleSnapshotPilotScreen.HamburgerMenu
                => GtsModuleSnapshotPilotActionKind.OpenSystemSelect,
            GtsModuleSnapshotPilotScreen.SystemSelect
                => GtsModuleSnapshotPilotActionKind.OpenControllerDtc,
            GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt
                => GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable,
            GtsModuleSnapshotPilotScreen.ControllerDtc
                when checkpoint.DtcCapture is null && string.Equals(observation.ControllerName, controllerName, StringComparison.OrdinalIgnoreCase)
                    => GtsModuleSnapshotPilotActionKind.CaptureControllerDtc,
            GtsModuleSnapshotPilotScreen.ControllerDtc
                when liveDataRequested && checkpoint.LiveDataCapture is null
                    && string.Equals(observation.ControllerName, controllerName, StringComparison.OrdinalIgnoreCase)
                => GtsModuleSnapshotPilotActionKind.OpenControllerLiveData,
            GtsModuleSnapshotPilotScreen.ControllerLiveData when liveDataRequested && checkpoint.LiveDataCapture is null
                => GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData,
            GtsModuleSnapshotPilotScreen.RobCollectionPrompt
                => GtsModuleSnapshotPilotActionKind.ConfirmRobCollection,
            GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt
                => GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure,
            GtsModuleSnapshotPilotScreen.RobVehicleControlHistory when checkpoint.RobCapture is null
                => GtsModuleSnapshotPilotActionKind.CaptureControllerRob,
            GtsModuleSnapshotPilotScreen.RobVehicleControlHistory
                => GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory,
            GtsModuleSnapshotPilotScreen.RobClearConfirmation
                => GtsModuleSnapshotPilotActionKind.ConfirmRobClear,
            GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt
                => GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion,
            GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt
                => GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus,
            GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt
                => GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip,
            _ => null,
        };
    }

    /// <summary>
    /// Lists the screens each action may start from. OpenHamburger also accepts HealthCheckResult.
    /// Kinds without an arm, such as OpenHealthCheckFromMenu and DisplayPreviousHealthCheck, are
    /// refused.
    /// </summary>
    private static bool OriginMatches(GtsModuleSnapshotPilotActionKind action, GtsModuleSnapshotPilotScreen screen)
        => action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger =>
                screen is GtsModuleSnapshotPilotScreen.ConnectedMainMenu
                or GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => screen == GtsModuleSnapshotPilotScreen.HamburgerMenu,
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc => screen == GtsModuleSnapshotPilotScreen.SystemSelect,
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc => screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable => screen == GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt,
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc => screen == GtsModuleSnapshotPilotScreen.ControllerDtc,
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData => screen == GtsModuleSnapshotPilotScreen.ControllerDtc,
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData => screen == GtsModuleSnapshotPilotScreen.ControllerLiveData,
            GtsModuleSnapshotPilotActionKind.OpenRobCollection
                or GtsModuleSnapshotPilotActionKind.OpenRobClear => screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection => screen == GtsModuleSnapshotPilotScreen.RobCollectionPrompt,
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure => screen == GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt,
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob
                or GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory => screen == GtsModuleSnapshotPilotScreen.RobVehicleControlHistory,
            GtsModuleSnapshotPilotActionKind.ConfirmRobClear => screen == GtsModuleSnapshotPilotScreen.RobClearConfirmation,
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion => screen == GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt,
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus => screen == GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt,
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip => screen == GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt,
            _ => false,
        };

    /// <summary>
    /// Decides whether an observation is an action's reviewed destination. It is used both after a
    /// live dispatch and when a pending action is settled after a restart.
    /// </summary>
    private static bool PostconditionMatches(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotObservation observation,
        string controllerName,
        string expectedFullVin)
    {
        // The VIN is compared exactly. Most destinations require it, but the RoB collection and
        // clear prompt destinations are accepted without a VIN match.
        bool vinMatches = string.Equals(observation.ObservedFullVin, expectedFullVin, StringComparison.Ordinal);
        return action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger =>
                vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.HamburgerMenu,
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.SystemSelect,
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc or GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc =>
                vinMatches && (observation.Screen == GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt
                    || observation.Screen == GtsModuleSnapshotPilotScreen.ControllerDtc && string.Equals(observation.ControllerName, controllerName, StringComparison.OrdinalIgnoreCase)),
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc => false,
            GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable =>
                vinMatches && observation.Screen is GtsModuleSnapshotPilotScreen.ConnectedMainMenu or GtsModuleSnapshotPilotScreen.HealthCheckResult or GtsModuleSnapshotPilotScreen.SystemSelect,
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData => false,
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob => false,
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData =>
                vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.ControllerLiveData,
            GtsModuleSnapshotPilotActionKind.OpenRobCollection =>
                observation.Screen is GtsModuleSnapshotPilotScreen.RobCollectionPrompt or GtsModuleSnapshotPilotScreen.RobVehicleControlHistory or GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt,
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection =>
                observation.Screen is GtsModuleSnapshotPilotScreen.RobVehicleControlHistory or GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt,
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure =>
                vinMatches && observation.Screen is GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory =>
                vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.OpenRobClear =>
                observation.Screen == GtsModuleSnapshotPilotScreen.RobClearConfirmation,
            GtsModuleSnapshotPilotActionKind.ConfirmRobClear =>
                observation.Screen is GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt or GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt,
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion =>
                observation.Screen == GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt
                || vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus =>
                observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt
                || vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip =>
                vinMatches && observation.Screen == GtsModuleSnapshotPilotScreen.HealthCheckResult,
            _ => false,
        };
    }

    /// <summary>
    /// Bounds the total wait on RoB clear progress screens within one call, counted from the first
    /// such screen.
    /// </summary>
    private static readonly TimeSpan RobClearProgressDeadline = TimeSpan.FromMinutes(12);
    /// <summary>
    /// The pause between observations of a passive progress screen. The pause honours cancellation.
    /// </summary>
    private static readonly TimeSpan RobClearProgressPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds the receipt and its safety evidence for one action, whether it was dispatched, only
    /// read, or recovered after a restart.
    /// </summary>
    private static GtsModuleSnapshotPilotActionReceipt BuildReceipt(
        int sequence,
        GtsModuleSnapshotPilotPreparedAction prepared,
        GtsModuleSnapshotPilotObservation postcondition,
        bool recoveredAfterUnknownOutcome,
        bool wasDispatched)
    {
        // The completion time is taken when the receipt is built, which is after the postcondition
        // was observed, not when the action was dispatched.
        DateTimeOffset completedAt = DateTimeOffset.Now;
        (ExplorationScreen screen, ExplorationNavigationOrigin origin, string controlLabel) =
            ActionPolicyInput(prepared.Action, prepared.Precondition.Screen, prepared.TargetControllerName);
        SafetyActionEvidence evidence = new()
        {
            ActionEvidenceId = StableGuid($"pilot:{sequence}:{prepared.Action}:{prepared.PreparedAt:O}"),
            OccurredAt = completedAt,
            Screen = screen,
            NavigationOrigin = origin,
            ControlLabel = controlLabel,
            ScreenContractId = prepared.ExactContract.ContractId,
            Intent = prepared.SemanticDecision.Intent,
            Disposition = prepared.SemanticDecision.Disposition,
            RuleId = prepared.SemanticDecision.RuleId,
            Reason = recoveredAfterUnknownOutcome
                ? prepared.SemanticDecision.Reason + " Exact control: " + prepared.ExactContract.Reason + " The destination was observed after restart, but pilot dispatch was not proven and is not claimed."
                : prepared.SemanticDecision.Reason + " Exact control: " + prepared.ExactContract.Reason,
            WasDispatched = wasDispatched,
            PreconditionEvidence = [prepared.Precondition.EvidencePath],
            PostconditionEvidence = [postcondition.EvidencePath],
            EvidencePaths = [prepared.Precondition.EvidencePath, postcondition.EvidencePath],
        };
        return new GtsModuleSnapshotPilotActionReceipt
        {
            Sequence = sequence,
            Action = prepared.Action,
            AttemptNumber = prepared.AttemptNumber,
            CompletedAt = completedAt,
            ContractId = prepared.ExactContract.ContractId,
            RecoveredAfterUnknownOutcome = recoveredAfterUnknownOutcome,
            SafetyEvidence = evidence,
        };
    }

    /// <summary>
    /// Maps an action to the screen it is taken on, its navigation origin and the label of its
    /// control. These feed the safety evidence of each receipt.
    /// </summary>
    internal static (ExplorationScreen Screen, ExplorationNavigationOrigin Origin, string ControlLabel) ActionPolicyInput(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotScreen observedScreen,
        string observedControllerName)
        => action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger => (
                observedScreen switch
                {
                    GtsModuleSnapshotPilotScreen.HealthCheckResult => ExplorationScreen.HealthCheckResult,
                    GtsModuleSnapshotPilotScreen.ControllerDtc => ExplorationScreen.ControllerDtc,
                    GtsModuleSnapshotPilotScreen.ControllerLiveData => ExplorationScreen.ControllerDataList,
                    GtsModuleSnapshotPilotScreen.SystemSelect => ExplorationScreen.SystemSelect,
                    _ => ExplorationScreen.ConnectedMainMenu,
                },
                observedScreen == GtsModuleSnapshotPilotScreen.ConnectedMainMenu
                    ? ExplorationNavigationOrigin.MainMenu
                    : ExplorationNavigationOrigin.ReturnControl,
                "Hamburger menu"),
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu => (ExplorationScreen.HamburgerMenu, ExplorationNavigationOrigin.HamburgerMenu, "Health Check"),
            GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck => (ExplorationScreen.HealthCheckPreviousResultPrompt, ExplorationNavigationOrigin.ControllerSurface, "Display"),
            GtsModuleSnapshotPilotActionKind.OpenSystemSelect => (ExplorationScreen.HamburgerMenu, ExplorationNavigationOrigin.HamburgerMenu, "System Select"),
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc => (ExplorationScreen.SystemSelect, ExplorationNavigationOrigin.ControllerSurface, "Open controller " + observedControllerName),
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "Open controller " + observedControllerName),
            GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable => (ExplorationScreen.ControllerUnavailablePrompt, ExplorationNavigationOrigin.ControllerSurface, "OK"),
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc => (ExplorationScreen.ControllerDtc, ExplorationNavigationOrigin.ControllerSurface, "Capture visible data"),
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData => (ExplorationScreen.ControllerDtc, ExplorationNavigationOrigin.ControllerSurface, "Data List"),
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData => (ExplorationScreen.ControllerDataList, ExplorationNavigationOrigin.ControllerSurface, "Capture visible data"),
            GtsModuleSnapshotPilotActionKind.OpenRobCollection => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "RoB indicator"),
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection => (ExplorationScreen.VehicleControlHistory, ExplorationNavigationOrigin.ControllerSurface, "Yes"),
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure => (ExplorationScreen.VehicleControlHistory, ExplorationNavigationOrigin.ControllerSurface, "OK"),
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob => (ExplorationScreen.VehicleControlHistory, ExplorationNavigationOrigin.ControllerSurface, "Capture visible data"),
            GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory => (ExplorationScreen.VehicleControlHistory, ExplorationNavigationOrigin.ControllerSurface, "Back"),
            GtsModuleSnapshotPilotActionKind.OpenRobClear => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "RoB Data Clear"),
            GtsModuleSnapshotPilotActionKind.ConfirmRobClear => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "Yes"),
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "Yes"),
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "Yes"),
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip => (ExplorationScreen.HealthCheckResult, ExplorationNavigationOrigin.ControllerSurface, "No"),
            _ => (ExplorationScreen.Unknown, ExplorationNavigationOrigin.Unknown, action.ToString()),
        };

    /// <summary>
    /// Builds the run from the baseline plus this checkpoint. Identifiers are derived from the run
    /// ID, so the same checkpoint and the same instant yield the same run.
    /// </summary>
    private static ExplorationRun BuildRun(GtsModuleSnapshotPilotRequest request, GtsModuleSnapshotPilotCheckpoint checkpoint, string jsonPath, string htmlPath, DateTimeOffset at)
    {
        ExplorationRun source = request.SourceRun;
        string selectedId = checkpoint.ControllerId;
        IReadOnlyList<DiagnosticTroubleCodeRecord> capturedDtcs = checkpoint.DtcCapture?.Records ?? Array.Empty<DiagnosticTroubleCodeRecord>();
        // Splits the captured DTCs by permanent-only status. For example, 5 records of which 2 are
        // permanent-only give 3 non-permanent and 2 permanent-only.
        int permanentOnlyCount = capturedDtcs.Count(static dtc => DiagnosticTroubleCodePolicy.IsPermanentOnly(dtc.Status));
        int nonPermanentCount = capturedDtcs.Count - permanentOnlyCount;
        // Reconciliation against the displayed count happens only when the capture carries an
        // expected count. Otherwise the field reads "NotEvaluated".
        string countReconciliation = checkpoint.DtcCapture?.ExpectedDtcCount is { } expected
            ? DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(expected, capturedDtcs).ToString()
            : "NotEvaluated";
        SafetyActionEvidence[] actions = checkpoint.ActionReceipts.Select(static receipt => receipt.SafetyEvidence).ToArray();
        // One activity per receipt, with an ID keyed by its index. Only the visible-data capture
        // intent counts as a data capture, and every activity is recorded as not changing vehicle
        // state.
        VehicleActivityRecord[] activity = checkpoint.ActionReceipts.Select((receipt, index) =>
        {
            SafetyActionEvidence evidence = receipt.SafetyEvidence;
            return new VehicleActivityRecord
            {
                ActivityId = StableGuid($"{checkpoint.RunId}:activity:{index}:{evidence.Intent}"),
                OccurredAt = evidence.OccurredAt,
                Kind = evidence.Intent switch
                {
                    ExplorationSemanticIntent.CaptureVisibleData => VehicleActivityKind.DataCapture,
                    _ => VehicleActivityKind.Navigation,
                },
                Surface = evidence.Intent switch
                {
                    ExplorationSemanticIntent.OpenSystemSelect => ExplorationSurface.ControllerInventory,
                    ExplorationSemanticIntent.CaptureVisibleData or ExplorationSemanticIntent.OpenControllerDtc => ExplorationSurface.ControllerDtc,
                    _ => ExplorationSurface.SafetyEvidence,
                },
                ControllerId = evidence.Intent is ExplorationSemanticIntent.CaptureVisibleData or ExplorationSemanticIntent.OpenControllerDtc
                    ? selectedId
                    : null,
                Description = receipt.RecoveredAfterUnknownOutcome
                    ? $"Destination observed after an unknown {evidence.Intent} outcome; pilot dispatch is not claimed ({evidence.ScreenContractId})."
                    : evidence.Intent == ExplorationSemanticIntent.CaptureVisibleData
                        ? $"Supervised cached UIA read: {evidence.Intent}; no vehicle action dispatched ({evidence.ScreenContractId})."
                        : $"Supervised pilot dispatched: {evidence.Intent} ({evidence.ScreenContractId}).",
                ChangedVehicleState = false,
                EvidencePaths = evidence.EvidencePaths,
            };
        }).ToArray();
        string fullSourceDirectory = Path.GetFullPath(request.RunDirectory);
        // The two artifact receipts have fixed, derived IDs and always point at the JSON and HTML
        // paths, whether or not those files have been written yet.
        ArtifactReceipt[] artifacts =
        [
            new()
            {
                ArtifactReceiptId = StableGuid($"{checkpoint.RunId}:artifact:json"),
                Kind = ExplorationArtifactKind.ExplorationJson,
                Producer = ExplorationArtifactProducer.Autoemate,
                LocalPath = Path.GetFullPath(jsonPath),
                CreatedAt = at,
                Metadata = new Dictionary<string, string>
                {
                    ["pilot"] = "true",
                    ["localOnly"] = "true",
                },
            },
            new()
            {
                ArtifactReceiptId = StableGuid($"{checkpoint.RunId}:artifact:html"),
                Kind = ExplorationArtifactKind.Report,
                Producer = ExplorationArtifactProducer.Autoemate,
                LocalPath = Path.GetFullPath(htmlPath),
                CreatedAt = at,
                Metadata = new Dictionary<string, string>
                {
                    ["pilot"] = "true",
                    ["localOnly"] = "true",
                },
            },
        ];

        // The run status is always Partial, and its times span from the checkpoint's creation to
        // the given instant. An outcome that is not yet set is reported as "Active".
        return source with
        {
            RunId = checkpoint.RunId,
            Status = ExplorationRunStatus.Partial,
            StartedAt = checkpoint.CreatedAt,
            CompletedAt = at,
            Provenance = source.Provenance with
            {
                AdapterName = "supervised GTS UIA Module Snapshot DTC pilot",
                AdapterVersion = "pilot-v1",
                EvidenceRootPath = fullSourceDirectory,
                SourceRunIds = [source.RunId.ToString()],
                SourceFields = new Dictionary<string, string>(source.Provenance.SourceFields)
                {
                    ["moduleSnapshot"] = "true",
                    ["moduleSnapshotPilot"] = "true",
                    ["productionDispatchEnabled"] = "false",
                    ["selectedControllerCount"] = "1",
                    ["outcome"] = checkpoint.Outcome?.ToString() ?? "Active",
                    ["monitorsPromoted"] = "false",
                    ["dataListPromoted"] = (checkpoint.LiveDataCapture is not null).ToString().ToLowerInvariant(),
                    ["ordinaryFfdPromoted"] = "false",
                    ["robPromoted"] = (checkpoint.RobCapture is not null).ToString().ToLowerInvariant(),
                    ["robClearDispatched"] = (checkpoint.RobClearReceipt is not null).ToString().ToLowerInvariant(),
                },
            },
            Session = source.Session with
            {
                ConnectedAt = checkpoint.CreatedAt,
                DisconnectedAt = at,
                VehicleActivity = activity,
            },
            HealthCheck = source.HealthCheck is null ? null : source.HealthCheck with
            {
                CapturedControllerCount = source.Controllers.Count,
                CapturedDtcCount = capturedDtcs.Count,
                SummaryFields = new Dictionary<string, string>(source.HealthCheck.SummaryFields)
                {
                    ["moduleSnapshotScope"] = "supervised one-controller pilot: " + checkpoint.ControllerName,
                    ["baselineDisplayedDtcCount"] = source.HealthCheck.DisplayedDtcCount?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
                    ["selectedControllerDisplayedDtcCount"] = checkpoint.DtcCapture?.ExpectedDtcCount?.ToString(CultureInfo.InvariantCulture) ?? "unknown",
                    ["selectedControllerCapturedDtcCount"] = capturedDtcs.Count.ToString(CultureInfo.InvariantCulture),
                    ["selectedControllerNonPermanentOnlyDtcCount"] = nonPermanentCount.ToString(CultureInfo.InvariantCulture),
                    ["selectedControllerPermanentOnlyDtcCount"] = permanentOnlyCount.ToString(CultureInfo.InvariantCulture),
                    ["selectedControllerCountReconciliation"] = countReconciliation,
                },
            },
            Controllers = source.Controllers.Select(controller =>
            {
                // The "is Captured or Partial" pattern binds as one test. The selected controller
                // is marked Communicating only when the pilot reached it with either outcome;
                // otherwise its baseline record is kept as is.
                bool isSelected = controller.ControllerId == selectedId
                    && checkpoint.Outcome is GtsModuleSnapshotPilotOutcome.Captured or GtsModuleSnapshotPilotOutcome.Partial;
                if (!isSelected)
                {
                    return controller;
                }
                return controller with
                {
                    CommunicationState = ControllerCommunicationState.Communicating,
                };
            }).ToArray(),
            DiagnosticTroubleCodes = capturedDtcs,
            // A supervised DTC capture proves only controller-scoped DTC evidence. Baseline
            // Health Check monitor summary text must not become fictitious View Monitors rows.
            Monitors = Array.Empty<MonitorRecord>(),
            FreezeFrames = Array.Empty<FreezeFrameRecord>(),
            LiveDataCaptures = checkpoint.LiveDataCapture is null
                ? Array.Empty<LiveDataCapture>()
                : [new LiveDataCapture
                {
                    // At most one Data List capture is emitted, with an ID derived from the run
                    // and the capture's controller ID.
                    CaptureId = StableGuid($"{checkpoint.RunId}:live-data:{checkpoint.LiveDataCapture.ControllerId}"),
                    ControllerId = checkpoint.LiveDataCapture.ControllerId,
                    CaptureStartedAt = checkpoint.LiveDataCapture.IntervalStartedAt,
                    CaptureCompletedAt = checkpoint.LiveDataCapture.IntervalEndedAt,
                    Observations = checkpoint.LiveDataCapture.Observations,
                    RawFields = new Dictionary<string, string>
                    {
                        ["controllerName"] = checkpoint.LiveDataCapture.ControllerName,
                        ["itemIdentityCount"] = checkpoint.LiveDataCapture.ItemIdentityInventory.Count.ToString(CultureInfo.InvariantCulture),
                        ["identityInventoryStable"] = checkpoint.LiveDataCapture.IdentityInventoryStable.ToString(),
                        ["countReconciled"] = checkpoint.LiveDataCapture.CountReconciled.ToString(),
                        ["evidencePath"] = checkpoint.LiveDataCapture.EvidencePath,
                    },
                }],
            RobRecords = checkpoint.RobCapture?.Records ?? Array.Empty<RobRecord>(),
            // Pilot is strictly one selected controller. Other controller inventories and
            // vehicle-wide CAN/VCH/stored surfaces remain outside the supervised boundary.
            CanBuses = Array.Empty<CanBusRecord>(),
            VehicleControlHistory = Array.Empty<VehicleControlHistoryRecord>(),
            StoredData = Array.Empty<StoredDataRecord>(),
            ArtifactReceipts = artifacts,
            Completeness = BuildCompleteness(source, checkpoint, at, request.Definition.ModuleSnapshot.Selections[0].CaptureLiveData),
            SafetyEvidence = actions,
            Redaction = source.Redaction with
            {
                Notes = [
                    .. source.Redaction.Notes,
                    "This production-disabled supervised pilot captured only the reviewed surfaces for its one selected controller.",
                    "Health Check Monitor Status remains summary text; no controller View Monitors rows are claimed.",
                    "Ordinary FFD, Save, Record, Refresh, Clear DTC, Active Test, and Utility were not dispatched.",
                    .. checkpoint.RobClearReceipt is { } robClearReceipt
                        ? [
                            $"RoB Data Clear was dispatched vehicle-wide under the explicit owner authorization (2026-07-20); the refreshed Health Check read is the post-clear evidence. Final progress: {robClearReceipt.FinalProgressSample ?? robClearReceipt.ProgressSamples.LastOrDefault() ?? "unobserved"}.",
                        ]
                        : Array.Empty<string>(),
                ],
            },
            ReportPaths = new ExplorationReportPaths
            {
                ExplorationJsonPath = Path.GetFullPath(jsonPath),
                HtmlReportPath = Path.GetFullPath(htmlPath),
                OtherLocalPaths = [.. actions.SelectMany(static action => action.EvidencePaths).Distinct(StringComparer.OrdinalIgnoreCase)],
            },
        };
    }

    /// <summary>
    /// Lists what was and was not captured: fixed run-level entries first, then, for every baseline
    /// controller, entries for DTC, monitors, Live Data, ordinary FFD and RoB.
    /// </summary>
    private static IReadOnlyList<CompletenessEntry> BuildCompleteness(ExplorationRun source, GtsModuleSnapshotPilotCheckpoint checkpoint, DateTimeOffset at, bool liveDataRequested)
    {
        List<CompletenessEntry> entries = [];
        entries.Add(Entry(ExplorationSurface.VehicleIdentity, "vehicle", ExplorationCompletenessState.Complete, captured: 1, expected: 1));
        // A baseline marked "historical-pre-clear" in its source fields turns the Health Check and
        // inventory entries Partial and swaps in the historical scope keys.
        bool historicalInventory = source.Provenance.SourceFields.GetValueOrDefault("inventoryFreshness")
            == "historical-pre-clear";
        ExplorationCompletenessState inventoryState = historicalInventory
            ? ExplorationCompletenessState.Partial
            : ExplorationCompletenessState.Complete;
        string? inventoryReason = historicalInventory
            ? "Refresh was declined after DTC Clear. This is historical controller identity, not a current Health Check or current DTC counts."
            : null;
        entries.Add(Entry(
            ExplorationSurface.HealthCheck,
            historicalInventory ? "historical-pre-clear-health-check" : "current-health-check",
            inventoryState,
            captured: source.Controllers.Count,
            expected: source.Controllers.Count,
            reason: inventoryReason));
        entries.Add(Entry(
            ExplorationSurface.ControllerInventory,
            historicalInventory ? "historical-pre-clear-inventory" : "current-health-check-inventory",
            inventoryState,
            captured: source.Controllers.Count,
            expected: source.Controllers.Count,
            reason: inventoryReason));
        entries.Add(Entry(ExplorationSurface.CanBusCheck, "can-bus", ExplorationCompletenessState.SkippedByPolicy, reason: "Outside the one-controller DTC pilot."));
        entries.Add(Entry(ExplorationSurface.VehicleControlHistory, "vch", ExplorationCompletenessState.SkippedByPolicy, reason: "Outside the one-controller DTC pilot."));
        entries.Add(Entry(ExplorationSurface.StoredData, "stored-data", ExplorationCompletenessState.SkippedByPolicy, reason: "Outside the one-controller DTC pilot."));
        // The counts are fixed because BuildRun always emits two artifact receipts and one report.
        // The safety count equals the number of receipts.
        entries.Add(Entry(ExplorationSurface.ArtifactReceipts, "artifacts", ExplorationCompletenessState.Complete, captured: 2, expected: 2));
        entries.Add(Entry(ExplorationSurface.SafetyEvidence, "safety", ExplorationCompletenessState.Complete, captured: checkpoint.ActionReceipts.Count, expected: checkpoint.ActionReceipts.Count));
        entries.Add(Entry(ExplorationSurface.Report, "report", ExplorationCompletenessState.Complete, captured: 1, expected: 1));

        foreach (ControllerRecord controller in source.Controllers)
        {
            bool isSelected = controller.ControllerId == checkpoint.ControllerId;
            // The selected controller is reported Unavailable only when the run ended
            // Indeterminate with no receipt at all, and the baseline already showed it not
            // responding or unsupported.
            bool selectionUnavailable = isSelected
                && checkpoint.ActionReceipts.Count == 0
                && checkpoint.Outcome == GtsModuleSnapshotPilotOutcome.Indeterminate
                && controller.CommunicationState is ControllerCommunicationState.NotResponding or ControllerCommunicationState.Unsupported;
            // With Captured or Partial, the DTC capture's own state is used, or Partial if there
            // is none. Indeterminate gives Partial, and a checkpoint with no outcome gives Failed.
            ExplorationCompletenessState state = selectionUnavailable
                ? ExplorationCompletenessState.Unavailable
                : isSelected
                    ? checkpoint.Outcome switch
                    {
                        GtsModuleSnapshotPilotOutcome.Captured => checkpoint.DtcCapture?.State ?? ExplorationCompletenessState.Partial,
                        GtsModuleSnapshotPilotOutcome.Partial => checkpoint.DtcCapture?.State ?? ExplorationCompletenessState.Partial,
                        GtsModuleSnapshotPilotOutcome.Indeterminate => ExplorationCompletenessState.Partial,
                        _ => ExplorationCompletenessState.Failed,
                    }
                    : ExplorationCompletenessState.SkippedByPolicy;
            // For the selected controller the capture's reason wins over the run's stop reason.
            // Unselected controllers get a fixed reason.
            string? reason = isSelected
                ? checkpoint.DtcCapture?.Reason ?? checkpoint.StopReason
                : "Controller was not selected for this one-controller pilot.";
            // The positional arguments fill expected with the baseline's displayed DTC count and
            // captured with the number of captured records, which is zero for unselected
            // controllers.
            entries.Add(Entry(
                ExplorationSurface.ControllerDtc,
                "controller:" + controller.ControllerId + ":dtc",
                state,
                controller.ControllerId,
                controller.DisplayedDtcCount,
                isSelected ? checkpoint.DtcCapture?.Records.Count ?? 0 : 0,
                reason,
                isSelected && (checkpoint.DtcCapture is not null) ? [checkpoint.DtcCapture.EvidencePath] : []));
            // Monitors and ordinary FFD are never captured here. The selected controller is
            // NotAttempted and the others are SkippedByPolicy, unless the selection was
            // unavailable.
            ExplorationCompletenessState monitorState = selectionUnavailable
                ? ExplorationCompletenessState.Unavailable
                : isSelected
                    ? ExplorationCompletenessState.NotAttempted
                    : ExplorationCompletenessState.SkippedByPolicy;
            string? monitorReason = selectionUnavailable
                ? checkpoint.StopReason
                : isSelected
                    ? "This surface is not promoted in this supervised pilot run."
                    : "Controller was not selected for this one-controller pilot.";
            entries.Add(Entry(ExplorationSurface.ControllerMonitors, "controller:" + controller.ControllerId + ":monitors", monitorState, controller.ControllerId, reason: monitorReason));
            GtsModuleSnapshotPilotLiveDataCapture? live = checkpoint.LiveDataCapture;
            if (isSelected && live is not null)
            {
                entries.Add(Entry(ExplorationSurface.LiveData, "controller:" + controller.ControllerId + ":live-data", live.State, controller.ControllerId,
                    live.ItemIdentityInventory.Count, live.Observations.Count, live.Reason,
                    string.IsNullOrEmpty(live.EvidencePath) ? Array.Empty<string>() : [live.EvidencePath]));
            }
            else
            {
                // When Data List was not requested, the selected controller's Live Data entry is
                // SkippedByPolicy rather than NotAttempted.
                bool monitorsStopped = isSelected && !selectionUnavailable && !liveDataRequested;
                entries.Add(Entry(
                    ExplorationSurface.LiveData,
                    "controller:" + controller.ControllerId + ":live-data",
                    monitorsStopped ? ExplorationCompletenessState.SkippedByPolicy : monitorState,
                    controller.ControllerId,
                    reason: monitorsStopped ? "Data List capture was not requested for this controller." : monitorReason));
            }
            entries.Add(Entry(ExplorationSurface.OrdinaryFreezeFrame, "controller:" + controller.ControllerId + ":ordinary-ffd", monitorState, controller.ControllerId, reason: monitorReason));
            if (isSelected && checkpoint.RobCapture is { } robCapture)
            {
                entries.Add(Entry(
                    ExplorationSurface.Rob,
                    "controller:" + controller.ControllerId + ":rob",
                    robCapture.State,
                    controller.ControllerId,
                    robCapture.DisplayedRobCount,
                    robCapture.Records.Count,
                    robCapture.Reason,
                    string.IsNullOrEmpty(robCapture.EvidencePath) ? [] : [robCapture.EvidencePath]));
            }
            else
            {
                entries.Add(Entry(
                    ExplorationSurface.Rob,
                    "controller:" + controller.ControllerId + ":rob",
                    monitorState,
                    controller.ControllerId,
                    reason: monitorReason));
            }
        }
        return entries;

        // Entry IDs hash the run ID, the surface and the scope, so they stay stable across
        // rebuilds. Scope keys must differ within a surface, or two entries share an ID.
        CompletenessEntry Entry(ExplorationSurface surface, string scope, ExplorationCompletenessState state,
            string? controllerId = null, int? expected = null, int? captured = null, string? reason = null, IReadOnlyList<string>? evidence = null)
            => new()
            {
                CompletenessEntryId = StableGuid($"{checkpoint.RunId}:completeness:{surface}:{scope}"),
                Surface = surface,
                ScopeKey = scope,
                ControllerId = controllerId,
                State = state,
                AttemptedAt = checkpoint.CreatedAt,
                CompletedAt = state < ExplorationCompletenessState.Complete ? null : at,
                ExpectedItemCount = expected,
                CapturedItemCount = captured,
                Reason = reason,
                EvidencePaths = evidence ?? Array.Empty<string>(),
            };
    }

    /// <summary>
    /// Passes the revision being replaced and returns the new checkpoint only after the store
    /// accepts it. If the save throws, the caller's variable keeps the old checkpoint.
    /// </summary>
    private async Task<GtsModuleSnapshotPilotCheckpoint> SaveAsync(
        string path,
        GtsModuleSnapshotPilotCheckpoint current,
        GtsModuleSnapshotPilotCheckpoint next,
        CancellationToken cancellationToken)
    {
        await _checkpointStore.SaveAsync(path, next, current.Revision, cancellationToken);
        return next;
    }

    /// <summary>
    /// A binding matches on process ID, process start time and window handle, with the process name
    /// compared without regard to case.
    /// </summary>
    private static bool BindingEquals(GtsModuleSnapshotPilotWindowBinding left, GtsModuleSnapshotPilotWindowBinding right)
        => left.ProcessId == right.ProcessId
        && left.ProcessStartedAtUtc == right.ProcessStartedAtUtc
        && left.NativeWindowHandle == right.NativeWindowHandle
        && string.Equals(left.ProcessName, right.ProcessName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the first 16 bytes of the SHA-256 of the UTF-8 text, so equal strings always give the
    /// same GUID across runs and machines.
    /// </summary>
    private static Guid StableGuid(string value)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));
}
