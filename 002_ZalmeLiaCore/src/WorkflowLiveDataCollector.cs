/*
 * Decides whether a finished workflow run may produce live-data captures and enqueues them in an
 * outbox. Run-level checks come first in a fixed order: completed status, resolved steps,
 * exploration run id, completeness, analysis status, mileage label, then license. The first
 * failure returns zero with a single warning. Each artifact is then re-checked: its export and
 * bound exploration run are loaded, and Automation's reported values are recomputed from that data
 * and must match exactly. Only fully matching artifacts are enqueued in the pending state;
 * mismatches and the listed exception types become warnings and the loop continues.
 */
using Microsoft.Data.Sqlite;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>
/// QueuedCaptures counts only enqueued records that were not rejected; Warnings explains each
/// skipped or quarantined artifact.
/// </summary>
public sealed record WorkflowLiveDataCollectionResult(
    int QueuedCaptures,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Interprets Automation outputs once their files are durable and enqueues valid live-data captures.
/// </summary>
public sealed class WorkflowLiveDataCollector(VehicleLiveDataCaptureOutboxStore outbox)
{
    public async Task<WorkflowLiveDataCollectionResult> QueueAsync(
        WorkflowRun workflow,
        string? licenseId,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        if (workflow.Status != WorkflowRunStatus.Completed)
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because the repair workflow did not complete successfully."]);
        // An empty Steps collection passes this check; any step that is neither succeeded nor
        // skipped blocks the whole run.
        if (workflow.Steps.Any(step => step.Status is not (GtsWorkflowStepExecutionStatus.Succeeded or GtsWorkflowStepExecutionStatus.Skipped)))
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because the repair workflow contains unresolved steps."]);
        if (workflow.Outputs is not { Count: > 0 })
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because Automation did not return an exploration run identifier."]);
        // Guid.Empty counts as invalid even though it parses.
        if (!workflow.Outputs.TryGetValue(VehicleCapabilityOutputKeys.ExplorationRunId, out var runValue)
            || !Guid.TryParse(runValue, out var explorationRunId)
            || explorationRunId == Guid.Empty)
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because Automation did not return a valid exploration run identifier."]);
        // Enum.TryParse here is case-sensitive and also accepts numeric text.
        if (!workflow.Outputs.TryGetValue(VehicleCapabilityOutputKeys.DataCompleteness, out var completenessValue)
            || !Enum.TryParse<ExplorationCompletenessState>(completenessValue, out var reviewedCompleteness))
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because Automation did not return a valid data-completeness classification."]);
        if (!workflow.Outputs.TryGetValue(VehicleCapabilityOutputKeys.DataAnalysisStatus, out var analysisValue)
            || !DataAnalysisStatusRule.TryParse(analysisValue, out var reviewedDataAnalysisStatus))
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because Automation did not return a valid data-analysis status."]);
        // Only a non-blank label is required here; the exact label is compared per artifact below.
        if (!workflow.Outputs.TryGetValue(VehicleCapabilityOutputKeys.MileageSourceLabel, out var mileageSourceLabel)
            || string.IsNullOrWhiteSpace(mileageSourceLabel))
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because Automation did not return a valid mileage source label."]);

        if (string.IsNullOrWhiteSpace(licenseId))
            return new WorkflowLiveDataCollectionResult(0, ["Live-data capture was not queued because no license ID is configured."]);

        // Example: ArtifactIds ['abc', a GUID whose Artifacts entry points to a missing file]
        // yields no candidates and no warning. Only ids that parse as non-empty GUIDs and have an
        // existing file path survive.
        var candidates = workflow.ArtifactIds
            .Select(value => new { ArtifactId = Guid.TryParse(value, out var id) ? id : Guid.Empty, Path = workflow.Artifacts.GetValueOrDefault(value) })
            .Where(item => item.ArtifactId != Guid.Empty && !string.IsNullOrWhiteSpace(item.Path) && File.Exists(item.Path))
            .ToArray();
        var warnings = new List<string>();
        var queued = 0;
        foreach (var candidate in candidates)
        {
            try
            {
                var export = VehicleLogExportDocument.Load(candidate.Path!);
                if (!VehicleLogExportDocument.IsCanonicalExport(export))
                {
                    warnings.Add($"Ignored non-vehicle artifact '{Path.GetFileName(candidate.Path!)}'.");
                    continue;
                }
                // A new store is used for each artifact; the run is loaded from the folder holding
                // the artifact, given this workflow and explorationRunId.
                var explorationRunStore = new ExplorationRunJsonStore();
                var explorationRun = await VehicleArtifactProvenance.LoadBoundAsync(explorationRunStore, Path.GetDirectoryName(candidate.Path!)!, workflow, explorationRunId, token);
                // This is checked inside the loop, so each artifact adds its own copy of this
                // warning when the version input is missing.
                var providedVersion = workflow.Inputs.GetValueOrDefault("capability_version");
                if (string.IsNullOrWhiteSpace(providedVersion))
                {
                    warnings.Add("Live-data capture was not queued because the selected workflow did not provide the exact capability version full_live_data_v1_2_1 release specification.");
                    continue;
                }
                // Both the capability version and the matrix digest from the workflow inputs must
                // equal the exploration run's values exactly.
                if (explorationRun.CapabilityVersion != providedVersion
                    || explorationRun.MatrixSourceDigest != workflow.Inputs.GetValueOrDefault("capability_matrix_sha256"))
                {
                    warnings.Add("Live-data capture was not queued because the Automation's exact approved Exploration Run identity did not match its provenance of the exact approved release provenance.");
                    continue;
                }
                // Completeness is recomputed from the export's systems and the exploration run
                // rather than taken from Automation's output.
                var completeness = VehicleDataCompletenessDeterminer.Determine(export.Document.Systems, explorationRun);
                if (completeness != reviewedCompleteness)
                {
                    warnings.Add("Live-data capture was not queued because Automation's data-completeness result differed from Melvebex's reviewed completeness rule.");
                    continue;
                }
                // The expected analysis status follows from the recomputed completeness and the
                // export's vehicle context.
                var expectedAnalysis = DataAnalysisStatusRule.Determine(completeness, export.Document.CapabilityProfile.VehicleContext);
                if (expectedAnalysis != reviewedDataAnalysisStatus)
                {
                    warnings.Add("Live-data capture was not queued because Automation's data-analysis status differed from Melvebex's reviewed data-analysis rule.");
                    continue;
                }
                // The comparison is ordinal, so 'Operator_Supplied' does not match
                // 'operator_supplied'.
                var expectedMileageSourceLabel = export.Document.VehicleReferenceData.Mileage is null ? "not_provided" : "operator_supplied";
                if (!string.Equals(mileageSourceLabel, expectedMileageSourceLabel, StringComparison.Ordinal))
                {
                    warnings.Add("Live-data capture was not queued because Automation's mileage source label differed from the exact vehicle export.");
                    continue;
                }
                // The captures are all snapshots across all systems in the export, for the vehicle
                // of the bound exploration run.
                var snapshots = export.Document.Systems.SelectMany(system => system.Snapshots).ToArray();
                var vehicle = explorationRun.Vehicle;
                // A version-7 GUID gives a time-ordered record id. A null VIN prefix, year, make
                // or model becomes an empty string, and the capture time falls back to StartedAt
                // when CompletedAt is null. Modules are built from the snapshots' controller names
                // and passed through Distinct.
                var record = await outbox.EnqueueAsync(new(
                    Guid.CreateVersion7(),
                    workflow.Id,
                    licenseId,
                    explorationRunId.ToString(),
                    vehicle.FullVin,
                    VehicleModuleKnowledgeStore.ExtractVinPrefix(vehicle.FullVin) ?? string.Empty,
                    vehicle.Year ?? string.Empty,
                    vehicle.Make ?? string.Empty,
                    vehicle.Model ?? string.Empty,
                    explorationRun.Provenance.Source.ToString(),
                    explorationRun.CompletedAt ?? explorationRun.StartedAt,
                    snapshots.Select(snapshot => new KnownVehicleModule(snapshot.ControllerName)).Distinct().ToArray(),
                    snapshots,
                    VehicleLiveDataCaptureOutboxStore.PendingState,
                    DateTimeOffset.UtcNow,
                    null), token);
                // A quarantined (rejected) record is not counted as queued and surfaces its
                // rejection reason as a warning.
                if (record.SyncState == VehicleLiveDataCaptureOutboxStore.RejectedState)
                    warnings.Add($"Live-data capture for '{Path.GetFileName(candidate.Path!)}' is quarantined: {record.LastSyncError}.");
                else
                    queued++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
            {
                // These failures affect only this artifact; the warning records the exception type
                // name but not its message.
                warnings.Add($"Live-data capture was not queued for '{Path.GetFileName(candidate.Path!)}' because its exploration provenance could not be established: {exception.GetType().Name}.");
                continue;
            }
            catch (Exception exception) when (exception is ObjectDisposedException or SqliteException)
            {
                // Database and disposed-object failures also affect only this artifact. Any other
                // exception escapes the method, so no result is returned, not even for captures
                // already enqueued.
                warnings.Add($"Live-data capture was not queued for '{Path.GetFileName(candidate.Path!)}' due to a {exception.GetType().Name}.");
            }
        }
        return new(queued, warnings);
    }
}
