/*
 * Gates a Module Snapshot on same-run evidence, then hands it to GtsModuleSnapshotBatchExecutor.
 * CaptureHistoricalInventoryAsync runs only in simulation, before a planned DTC Clear that
 * declines the post-clear refresh, and durably stores that pre-clear Health Check inventory.
 * ExecuteAsync later checks the initial Health Check receipts, any DTC Clear receipts and refresh
 * choice, and writes an intent file. It then re-observes the window to confirm the same binding
 * and full VIN. Its baseline is either a fresh Health Check read or, on the no-refresh path, the
 * stored inventory. Both methods depend on ValidateInitialHandoff and ObserveHandoffAsync, which
 * share the injected session.
 */
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Carries the exact same vehicle through Health Check/DTC Clear to Module Snapshot.</summary>
public sealed class GtsModuleSnapshotHandoffExecutor
{
    /// <summary>
    /// Used by ObserveHandoffAsync to check the window, and passed to the batch executor that
    /// performs the capture.
    /// </summary>
    private readonly IGtsModuleSnapshotPilotSession _session;
    /// <summary>
    /// Reads the Health Check result for a window binding; the no-refresh path of ExecuteAsync
    /// skips it and reuses the stored pre-clear capture.
    /// </summary>
    private readonly Func<GtsModuleSnapshotPilotWindowBinding, CancellationToken, Task<GtsHealthCheckResultCapture>> _readBaseline;

    public GtsModuleSnapshotHandoffExecutor(
        IGtsModuleSnapshotPilotSession session,
        Func<GtsModuleSnapshotPilotWindowBinding, CancellationToken, Task<GtsHealthCheckResultCapture>> readBaseline)
    {
        _session = session;
        _readBaseline = readBaseline;
    }

    /// <summary>
    /// Must run before any clear is clicked, because ExecuteAsync's no-refresh path requires an
    /// inventory captured strictly before the clear confirmation was dispatched.
    /// </summary>
    public async Task<GtsModuleSnapshotHistoricalInventory> CaptureHistoricalInventoryAsync(
        GtsModuleSnapshotHandoffRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateInitialHandoff(request);
        // Any clear-step record or clicked clear means the screen is no longer pre-clear, so
        // capture is refused; it is also refused outside simulation or when a refresh or
        // post-clear Health Check is planned.
        if (!request.Scope.Context.SimulationMode || !request.Plan.IncludesDtcClear ||
            request.Plan.PostClearRefreshRequested || request.Plan.PostClearHealthCheck is not null ||
            request.InitialResult.DtcClearClicked || request.DtcClearStageResult is not null ||
            request.Scope.ExecutionRecords.Any(record => record.StepKind is
                CustomWorkflowExecutableStepKind.ClickClearAllDtcs or CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts))
        {
            throw new InvalidOperationException(
                "Historical inventory must be captured before this mock workflow's no-refresh DTC Clear; the live destination is not promoted.");
        }

        var directory = request.Scope.Context.RunDirectory;
        Directory.CreateDirectory(directory);
        // FileMode.CreateNew throws if the file already exists, so a run directory can hold only
        // one inventory, and a second call fails before the window is observed.
        await using var file = new FileStream(
            Path.Combine(directory, "module-pre-clear-inventory.json"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);
        // Confirms the window still shows the Health Check result with a full VIN and the expected
        // binding; evidence goes to its own subfolder.
        var before = await ObserveHandoffAsync(request, Path.Combine(directory, "module-pre-clear-evidence"), cancellationToken);
        var baseline = await _readBaseline(before.Binding, cancellationToken);
        // The baseline VIN must equal the VIN read from the screen, tying the inventory to the
        // vehicle actually displayed.
        if (!baseline.IsCaptured || baseline.Vehicle.Vin != before.ObservedFullVin)
        {
            throw new InvalidOperationException("The pre-clear inventory did not bind the same current vehicle.");
        }
        GtsHealthCheckExplorationAdapter.CreateBaseline(baseline, request.Scope.Context.RunId, directory);
        // ToArray copies the module and DTC lists into new arrays, so later edits to the source
        // lists cannot change the stored inventory.
        var immutable = baseline with
        {
            Modules = System.Array.AsReadOnly(baseline.Modules.ToArray()),
            Dtcs = System.Array.AsReadOnly(baseline.Dtcs.ToArray())
        };
        // Run id, initial step id, binding and UTC time are the fields ValidateHistoricalInventory
        // later compares against the request and the clear receipt.
        var inventory = new GtsModuleSnapshotHistoricalInventory(
            request.Scope.Context.RunId,
            request.Plan.InitialHealthCheck.Id,
            before.Binding,
            DateTimeOffset.UtcNow,
            immutable);
        // The stream flush followed by Flush(flushToDisk: true) ensures the inventory is on disk
        // before the clear step can proceed.
        await JsonSerializer.SerializeAsync(file, inventory, JsonDefaults.Options, cancellationToken);
        await file.FlushAsync(cancellationToken);
        file.Flush(flushToDisk: true);
        return inventory;
    }

    public async Task<GtsModuleSnapshotBatchResult> ExecuteAsync(
        GtsModuleSnapshotHandoffRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var plan = request.Plan.ModuleSnapshot
            ?? throw new InvalidOperationException("No Module Snapshot was compiled into this workflow.");
        request.Authorization.ThrowIfInvalid(DateTimeOffset.Now);
        ValidateInitialHandoff(request);
        var scope = request.Scope;
        // True only when a clear is planned without refresh; for example, IncludesDtcClear true
        // and PostClearRefreshRequested false selects the historical-inventory path, while a
        // passive-only plan always reads a fresh baseline.
        var noRefresh = request.Plan.IncludesDtcClear && !request.Plan.PostClearRefreshRequested;
        if (request.Plan.IncludesDtcClear)
        {
            var dtcClear = request.DtcClearStageResult;
            // A planned post-clear Health Check must exist exactly when a refresh was requested,
            // and the refresh path also needs the accepted completion prompt.
            if (dtcClear is null || !dtcClear.DtcClearClicked || dtcClear.BatteryVoltageLowWizardDetected ||
                dtcClear.VehicleVinWizardDetected || request.Plan.DtcClear is null ||
                noRefresh != (request.Plan.PostClearHealthCheck is null) ||
                !noRefresh && !dtcClear.HealthCheckCompletionAccepted)
            {
                throw new InvalidOperationException(
                    "Module capture requires this workflow's completed DTC Clear and its requested refresh disposition.");
            }
            ValidateClearReceipt(request, dtcClear.DtcClearReceipt, noRefresh);
            // Runs after ValidateClearReceipt, which has already rejected a null dispatch time
            // that the inventory timestamp is compared against.
            if (noRefresh) ValidateHistoricalInventory(request, dtcClear.DtcClearReceipt);
            foreach (var kind in new[]
            {
                CustomWorkflowExecutableStepKind.ClickClearAllDtcs,
                CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts
            })
            {
                // Both clear steps need a succeeded record under this plan's clear step, and the
                // prompt record's refresh choice must be "No" for noRefresh and "Yes" otherwise.
                if (!scope.ExecutionRecords.Any(record =>
                    record.ParentStepId == request.Plan.DtcClear.Id && record.StepKind == kind &&
                    record.Status == GtsWorkflowStepExecutionStatus.Succeeded &&
                    (kind != CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts ||
                    record.Options.GetValueOrDefault("postClearRefreshChoice") == (noRefresh ? "No" : "Yes"))))
                {
                    throw new InvalidOperationException($"Module capture lacks its same-run {kind} receipt.");
                }
            }
        }
        else if (request.InitialResult.DtcClearClicked || request.DtcClearStageResult is not null)
        {
            // Without a planned clear, any sign that one happened invalidates the passive
            // baseline.
            throw new InvalidOperationException("A passive-only Module Snapshot cannot adopt an unplanned DTC Clear.");
        }

        var moduleDirectory = Path.Combine(scope.Context.RunDirectory, "module-snapshot");
        Directory.CreateDirectory(moduleDirectory);
        // CreateNew again limits a run to one handoff; the intent is flushed to disk before the
        // window is touched.
        await using var intentFile = new FileStream(
            Path.Combine(moduleDirectory, "handoff-intent.json"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);
        // Direction records which baseline source follows, and the simulation flag is fixed false
        // in this record.
        await JsonSerializer.SerializeAsync(intentFile, new
        {
            scope.Context.RunId,
            plan.SelectionFingerprint,
            request.ExpectedWindowBinding,
            AuthorizedAt = DateTimeOffset.Now,
            SimulationPromotedToLive = false,
            Direction = noRefresh ? "refresh-declined-historical-inventory" : "current-health-check"
        }, JsonDefaults.Options, cancellationToken);
        await intentFile.FlushAsync(cancellationToken);
        intentFile.Flush(flushToDisk: true);
        var observed = await ObserveHandoffAsync(request, Path.Combine(moduleDirectory, "handoff-evidence"), cancellationToken);
        // DtcClearStageResult is non-null here because the clear branch above threw otherwise.
        if (request.Plan.IncludesDtcClear &&
            observed.ObservedFullVin != request.DtcClearStageResult!.DtcClearReceipt.VehicleVin)
        {
            throw new InvalidOperationException("The current module destination does not match the DTC Clear receipt's vehicle identity.");
        }
        // HistoricalInventory is non-null on this path because ValidateHistoricalInventory
        // rejected a missing one.
        var baseline = noRefresh
            ? request.HistoricalInventory!.Capture
            : await _readBaseline(observed.Binding, cancellationToken);
        // The stored inventory is also checked against the VIN on screen now, catching a vehicle
        // change since capture.
        if (!baseline.IsCaptured || baseline.Vehicle.Vin != observed.ObservedFullVin)
        {
            throw new InvalidOperationException("The bound Health Check inventory could not be captured for the same VIN.");
        }
        Directory.CreateDirectory(moduleDirectory);
        await File.WriteAllTextAsync(
            Path.Combine(moduleDirectory, noRefresh
                ? "handoff-historical-inventory-capture.json"
                : "handoff-health-check-capture.json"),
            JsonSerializer.Serialize(baseline, JsonDefaults.Options),
            cancellationToken);
        // The historical baseline is stamped with the inventory's pre-clear capture time rather
        // than the current time.
        var exploration = noRefresh
            ? GtsHealthCheckExplorationAdapter.CreateHistoricalInventoryBaseline(
                baseline,
                scope.Context.RunId,
                moduleDirectory,
                request.HistoricalInventory!.CapturedAtUtc)
            : GtsHealthCheckExplorationAdapter.CreateBaseline(
                baseline,
                scope.Context.RunId,
                moduleDirectory);
        // On the no-refresh path, only controller identities come from before the clear, so the
        // message reports DTC counts as unknown.
        progress?.Report(noRefresh
            ? $"Refresh declined. Using {exploration.Controllers.Count} historical controller identities; fresh DTC counts remain unknown. Starting Module Snapshot."
            : $"Health Check handoff verified {exploration.Controllers.Count} current controllers. Starting Module Snapshot.");

        // The observed binding equals the requested one, which ObserveHandoffAsync checked, and
        // the batch keeps enforcing it.
        var executor = new GtsModuleSnapshotBatchExecutor(_session);
        return await executor.ExecuteAsync(
            new GtsModuleSnapshotBatchRequest(
                plan,
                exploration,
                moduleDirectory,
                request.Authorization,
                ExpectedWindowBinding: observed.Binding),
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Callers have run ValidateInitialHandoff first, so ModuleSnapshot is non-null; First throws
    /// if the compiled selection list is empty.
    /// </summary>
    private async Task<GtsModuleSnapshotPilotObservation> ObserveHandoffAsync(
        GtsModuleSnapshotHandoffRequest request,
        string evidenceDirectory,
        CancellationToken cancellationToken)
    {
        var observed = await _session.ObserveAsync(
            request.ExpectedWindowBinding,
            request.Plan.ModuleSnapshot!.Selections.First().ModuleName,
            evidenceDirectory,
            cancellationToken);
        // Any other screen, a partial VIN or a changed window binding ends the handoff.
        if (observed.Screen != GtsModuleSnapshotPilotScreen.HealthCheckResult ||
            !DtcClearPhaseReceipt.IsFullVin(observed.ObservedFullVin) ||
            observed.Binding != request.ExpectedWindowBinding)
        {
            throw new InvalidOperationException("The Health Check handoff lost its exact completed result or vehicle identity.");
        }
        return observed;
    }

    /// <summary>
    /// Shared gate for both public paths: it checks authorization, the binding and run id, the
    /// initial Health Check receipts, and a compiled capture step matching the selection.
    /// </summary>
    private static void ValidateInitialHandoff(GtsModuleSnapshotHandoffRequest request)
    {
        var definition = request.Plan.ModuleSnapshot
            ?? throw new InvalidOperationException("No Module Snapshot was compiled into this workflow.");
        request.Authorization.ThrowIfInvalid(DateTimeOffset.Now);
        var scope = request.Scope;
        // A wizard for low battery or VIN entry, or an unaccepted completion prompt, means the
        // initial Health Check did not finish cleanly.
        if (request.ExpectedWindowBinding is null || scope.Context.RunId == Guid.Empty ||
            request.InitialResult.BatteryVoltageLowWizardDetected || request.InitialResult.VehicleVinWizardDetected ||
            !request.InitialResult.HealthCheckCompletionAccepted)
        {
            throw new InvalidOperationException("Module capture requires the completed passive Health Check from this workflow.");
        }
        foreach (var kind in new[]
        {
            CustomWorkflowExecutableStepKind.StartHealthCheck,
            CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt
        })
        {
            // Both the start and completion-prompt steps need succeeded records tagged "initial"
            // under the plan's initial Health Check step.
            if (!scope.ExecutionRecords.Any(record =>
                record.ParentStepId == request.Plan.InitialHealthCheck.Id &&
                record.StepKind == kind &&
                record.Status == GtsWorkflowStepExecutionStatus.Succeeded &&
                record.Options.GetValueOrDefault("phase") == "initial"))
            {
                throw new InvalidOperationException($"Module capture lacks its same-run initial {kind} receipt.");
            }
        }
        // The selection fingerprint ties the request to the compiled capture step of this
        // workflow.
        if (!scope.ExecutableSteps.Any(step => step.Kind == CustomWorkflowExecutableStepKind.CaptureModuleSnapshot &&
            step.ParentStepId == definition.StepId &&
            step.Options.GetValueOrDefault("selectionFingerprint") == definition.SelectionFingerprint))
        {
            throw new InvalidOperationException("Module capture does not match this workflow's compiled selection.");
        }
    }

    /// <summary>
    /// IsCompleteFor receives true when a refresh was requested. The receipt's session must match
    /// the expected binding's process id, process start ticks and window handle.
    /// </summary>
    private static void ValidateClearReceipt(
        GtsModuleSnapshotHandoffRequest request,
        DtcClearPhaseReceipt? receipt,
        bool noRefresh)
    {
        var expected = request.ExpectedWindowBinding!;
        // Dispatch time must be non-default UTC, no later than destination verification, which
        // itself cannot be in the future. For example, dispatch at T and verification at T plus
        // two seconds passes, while verification before dispatch fails.
        if (receipt is null || !receipt.IsCompleteFor(!noRefresh) ||
            receipt.RunId != request.Scope.Context.RunId ||
            receipt.Session != new DtcClearSessionBinding(expected.ProcessId, expected.ProcessStartedAtUtc.Ticks, expected.NativeWindowHandle) ||
            receipt.ClearConfirmationDispatchedAtUtc is null ||
            receipt.ClearConfirmationDispatchedAtUtc.Value.Offset != TimeSpan.Zero ||
            receipt.ClearConfirmationDispatchedAtUtc.Value == default(DateTimeOffset) ||
            receipt.ClearConfirmationDispatchedAtUtc > receipt.DestinationVerifiedAtUtc ||
            receipt.DestinationVerifiedAtUtc > DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("Module capture lacks this run's completed clear, exact refresh choice, and bound destination receipt.");
        }
    }

    /// <summary>
    /// Only simulation runs may use a stored inventory, and only when the receipt verifies that the
    /// refresh was declined.
    /// </summary>
    private static void ValidateHistoricalInventory(GtsModuleSnapshotHandoffRequest request, DtcClearPhaseReceipt? receipt)
    {
        var inventory = request.HistoricalInventory;
        // The inventory must be strictly earlier than the clear dispatch: captured one second
        // before dispatch passes, while an equal timestamp fails. Its VIN must also match the
        // receipt's vehicle.
        if (!request.Scope.Context.SimulationMode || receipt is null || !receipt.RefreshDeclinedVerified ||
            inventory is null || inventory.RunId != request.Scope.Context.RunId ||
            inventory.InitialHealthCheckStepId != request.Plan.InitialHealthCheck.Id ||
            inventory.Binding != request.ExpectedWindowBinding ||
            inventory.CapturedAtUtc == default || inventory.CapturedAtUtc.Offset != TimeSpan.Zero ||
            inventory.CapturedAtUtc >= receipt.ClearConfirmationDispatchedAtUtc ||
            inventory.Capture.Vehicle.Vin != receipt.VehicleVin)
        {
            throw new InvalidOperationException(
                "No-refresh Module Snapshot lacks the same-run pre-clear inventory, affirmative clear/decline receipt, or verified vehicle/session destination. Live no-refresh navigation is not promoted.");
        }
    }
}
