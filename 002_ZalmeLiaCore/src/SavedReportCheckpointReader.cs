/*
 * Rebuilds a stored exploration run from a saved single-controller checkpoint, without contacting
 * a vehicle. ReadNativeAsync loads the checkpoint and the Health Check run saved as
 * source-health-check.json two directory levels above it. It rejects the pair unless both belong
 * to the requested run, the same vehicle and one of that run's controllers. It then returns a copy
 * of the Health Check run in which captured data and per-controller completeness come from the
 * checkpoint. Nothing is kept between calls.
 */
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>Parses a verified native checkpoint without opening a vehicle connection.</summary>
internal static class SavedReportCheckpointReader
{
    public static async Task<ExplorationRun> ReadNativeAsync(string path, Guid workflowRunId, CancellationToken cancellationToken)
    {
        var checkpoint = await new GtsModuleSnapshotPilotCheckpointStore().LoadAsync(path, cancellationToken);
        // The workflow root is the checkpoint file's grandparent directory: for
        // /runs/r1/modules/cp.json it is /runs/r1, where the Health Check file is expected.
        var workflowRoot = Directory.GetParent(Path.GetDirectoryName(path)!)!.FullName;
        var workflowRun = await new ExplorationRunJsonStore().LoadAsync(Path.Combine(workflowRoot, "source-health-check.json"), cancellationToken);
        // Every check must pass. Both run ids must equal the requested id, the VINs must match
        // ignoring case, the fingerprint recomputed from the loaded Health Check must equal the
        // stored one, and a controller with both the same id and name must exist in the run. Any
        // mismatch throws, so a checkpoint placed next to another run's Health Check is never
        // merged.
        if (checkpoint.SourceRunId != workflowRunId || workflowRun.RunId != workflowRunId || !string.Equals(checkpoint.FullVin, workflowRun.Vehicle.FullVin, StringComparison.OrdinalIgnoreCase) ||
            checkpoint.SourceFingerprint != ModuleSnapshotFingerprint.ComputeSource(workflowRun) ||
            !workflowRun.Controllers.Any(controller => controller.ControllerId == checkpoint.ControllerId && controller.Name == checkpoint.ControllerName))
            throw new InvalidDataException("The retained module capture does not match this run's Health Check.");
        var entries = new List<CompletenessEntry>();
        // Builds one completeness entry scoped to the checkpoint's controller, using the
        // checkpoint's creation and update times as attempt and completion times; each call gets a
        // fresh id.
        void Add(ExplorationSurface surface, ExplorationCompletenessState state, string reason, int? expected, int captured) => entries.Add(new CompletenessEntry
        {
            CompletenessEntryId = Guid.NewGuid(),
            Surface = surface,
            ScopeKey = checkpoint.ControllerId,
            ControllerId = checkpoint.ControllerId,
            State = state,
            Reason = reason,
            AttemptedAt = checkpoint.CreatedAt,
            CompletedAt = checkpoint.UpdatedAt,
            ExpectedItemCount = expected,
            CapturedItemCount = captured
        });
        // A surface gets an entry only when its capture exists. The expected count comes from a
        // different field for each surface (expected DTC count, live-data item inventory size,
        // displayed ROB count), while the captured count is the number of records or observations.
        if (checkpoint.DtcCapture is { } dtc) Add(ExplorationSurface.ControllerDtc, dtc.State, dtc.Reason, dtc.ExpectedDtcCount, dtc.Records.Count);
        if (checkpoint.LiveDataCapture is { } live) Add(ExplorationSurface.LiveData, live.State, live.Reason, live.ItemIdentityInventory.Count, live.Observations.Count);
        if (checkpoint.RobCapture is { } rob) Add(ExplorationSurface.Rob, rob.State, rob.Reason, rob.DisplayedRobCount, rob.Records.Count);
        // The result is a copy of the Health Check run with the checkpoint's own RunId, Partial
        // status and provenance that points at the source run. The moduleSnapshot flag goes into a
        // new dictionary copied from the source, so the loaded run's dictionary is not changed.
        // DTC, ROB and live data come from the checkpoint or are empty when absent. The other
        // record lists are emptied. Completeness keeps only the Health Check's entries with no
        // controller and appends the checkpoint's entries.
        return workflowRun with
        {
            RunId = checkpoint.RunId,
            Status = ExplorationRunStatus.Partial,
            StartedAt = checkpoint.CreatedAt,
            CompletedAt = checkpoint.UpdatedAt,
            Provenance = workflowRun.Provenance with
            {
                SourceRunIds = [workflowRunId.ToString()],
                SourceFields = new Dictionary<string, string>(workflowRun.Provenance.SourceFields)
                {
                    ["moduleSnapshot"] = "true"
                }
            },
            DiagnosticTroubleCodes = checkpoint.DtcCapture?.Records ?? Array.Empty<DiagnosticTroubleCodeRecord>(),
            LiveDataCaptures = checkpoint.LiveDataCapture is { } liveCapture ? new[]
            {
                new LiveDataCapture { CaptureId = checkpoint.RunId, ControllerId = checkpoint.ControllerId, CaptureStartedAt = liveCapture.IntervalStartedAt, CaptureCompletedAt = liveCapture.IntervalEndedAt, Observations = liveCapture.Observations }
            } : Array.Empty<LiveDataCapture>(),
            RobRecords = checkpoint.RobCapture?.Records ?? Array.Empty<RobRecord>(),
            Monitors = Array.Empty<MonitorRecord>(),
            FreezeFrames = Array.Empty<FreezeFrameRecord>(),
            CanBuses = Array.Empty<CanBusRecord>(),
            VehicleControlHistory = Array.Empty<VehicleControlHistoryRecord>(),
            StoredData = Array.Empty<StoredDataRecord>(),
            Completeness = workflowRun.Completeness.Where(entry => entry.ControllerId is null).Concat(entries).ToArray()
        };
    }
}
