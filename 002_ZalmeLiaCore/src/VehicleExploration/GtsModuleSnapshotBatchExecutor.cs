/*
 * Runs a batch of per-controller module snapshot captures through one pilot session, starting from
 * a validated GTS UIA Health Check run and returning to that Health Check after each controller.
 * ExecuteAsync checks authorization and the source run, orders the selected controllers, and
 * writes an intent record and a copy of the source run into the run directory. It then handles
 * each item in turn: observe the screen, run a child pilot executor, and restore the Health Check
 * through the return journal. After every status change SaveAsync rewrites the JSON manifest and
 * HTML summary. The first failure marks that item and every later item, then ends the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

public sealed class GtsModuleSnapshotBatchExecutor
{
    /// <summary>
    /// Shared by every child pilot executor and return journal call, so all controllers run through
    /// this one session in sequence.
    /// </summary>
    private IGtsModuleSnapshotPilotSession session;

    public GtsModuleSnapshotBatchExecutor(IGtsModuleSnapshotPilotSession session)
    {
        this.session = session;
    }

    public async Task<GtsModuleSnapshotBatchResult> ExecuteAsync(
        GtsModuleSnapshotBatchRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The session is only null-checked here, not in the constructor.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        // Authorization is checked against the current time here and again before each controller,
        // so an expiry during the batch stops it at the next controller.
        request.Authorization.ThrowIfInvalid(DateTimeOffset.Now);
        // The batch only reads, so an authorization that permits the RobClear write is refused
        // outright.
        if (request.Authorization.RobClearAuthorized) throw new InvalidOperationException("The passive batch does not accept vehicle-write authorization.");
        var run = request.SourceRun;
        if (run.Provenance.Source != ExplorationSource.GtsUia || !run.Session.AuthenticatedOemSession
            || run.HealthCheck is null || run.Controllers.Count == 0 || run.Vehicle.FullVin.Length != 17)
            throw new InvalidOperationException("The batch requires an authenticated UIA Health Check baseline and full VIN.");
        new ExplorationRunValidator().Validate(run).ThrowIfInvalid();
        var directory = Path.GetFullPath(request.RunDirectory);
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(directory, nameof(request.RunDirectory));
        var plan = ModuleSnapshotPlanCompiler.Compile(request.Definition, run);
        var selections = plan.Queue.Where(item => item.IsSelected).ToArray();
        if (request.ReverseInventoryOrder) Array.Reverse(selections);
        else
        {
            // Maps each definition selection key (universal key, else module name) to its first
            // position; TryAdd keeps the earliest index when keys repeat case-insensitively.
            var selectionOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < request.Definition.Selections.Count; i++)
            {
                var selection = request.Definition.Selections[i];
                selectionOrder.TryAdd(selection.UniversalKey ?? selection.ModuleName, i);
            }
            // Each queue item sorts by its smallest selection index; with selections [ABS,
            // Engine], an item keyed {Engine, ABS} gets min(1, 0) = 0 and comes first.
            selections = selections.OrderBy(item => item.SelectionKeys.Min(key => selectionOrder[key])).ToArray();
        }
        Directory.CreateDirectory(directory);
        // CreateNew throws if batch-intent.json already exists, so a directory that already holds
        // a batch is not written over.
        await using var intent = new FileStream(Path.Combine(directory, "batch-intent.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(intent, new { intentCreatedAt = DateTimeOffset.Now, request.Definition, request.ReverseInventoryOrder, selections = selections.Select(item => item.ControllerId).ToArray(), passivePreparation = false }, JsonDefaults.Options, cancellationToken);
        await intent.FlushAsync(cancellationToken);
        // Forces the intent record to disk before any controller request is sent.
        intent.Flush(flushToDisk: true);
        await new ExplorationRunJsonStore().SaveToPathAsync(Path.Combine(directory, "source-health-check.json"), run, cancellationToken);
        var items = selections.Select(item => new GtsModuleSnapshotBatchItem { Selection = item }).ToArray();
        var result = new GtsModuleSnapshotBatchResult
        {
            StartedAt = DateTimeOffset.Now,
            SourceFingerprint = ModuleSnapshotFingerprint.ComputeSource(run),
            WindowBinding = request.ExpectedWindowBinding,
            Items = items,
            ResolutionIssues = plan.ResolutionIssues,
            ManifestPath = Path.Combine(directory, "batch-summary.json"),
            HtmlReportPath = Path.Combine(directory, "batch-report.html")
        };
        // The first save records every item in its initial state before any controller work
        // starts.
        await SaveAsync(result);
        for (var index = 0; index < items.Length; index++)
        {
            var selection = items[index].Selection;
            // Unavailable items are recorded with zero dispatched actions, and the batch moves on
            // to the next item instead of stopping.
            if (selection.State == ExplorationCompletenessState.Unavailable)
            {
                items[index] = items[index] with { Status = "Unavailable", Reason = selection.Reason, DispatchedActions = 0 };
                progress?.Report($"{selection.ControllerName}: unavailable in current inventory; zero controller requests. Continuing.");
                await SaveAsync(result);
                continue;
            }
            // Folders are numbered by one-based queue position, so index 0 becomes
            // controllers/001.
            var childDirectory = Path.Combine(directory, "controllers", (index + 1).ToString("D3"));
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                request.Authorization.ThrowIfInvalid(DateTimeOffset.Now);
                var observed = await session.ObserveAsync(result.WindowBinding, selection.ControllerName, Path.Combine(directory, "boundary-evidence", (index + 1).ToString("D3")), cancellationToken);
                // The vehicle must keep the same full VIN and the Health Check result screen. A
                // window binding is compared only once one is known, so a null expected binding
                // adopts the first observed one, and every later controller must match it.
                if (observed.ObservedFullVin != run.Vehicle.FullVin
                    || (result.WindowBinding is not null && observed.Binding != result.WindowBinding)
                    || observed.Screen != GtsModuleSnapshotPilotScreen.HealthCheckResult)
                    throw new InvalidOperationException($"The next controller requires the original vehicle and exact Health Check result; observed {observed.Screen}.");
                result = result with { WindowBinding = observed.Binding };
                items[index] = items[index] with { Status = "Running" };
                await SaveAsync(result);
                var child = CreateChildDefinition(request.Definition, selection);
                var executor = new GtsModuleSnapshotPilotExecutor(session);
                // The child gets the binding just confirmed, so it works on the same window.
                var childResult = await executor.ExecuteAsync(new GtsModuleSnapshotPilotRequest(child, run, childDirectory, request.Authorization, ExpectedWindowBinding: result.WindowBinding), progress, cancellationToken);
                var returnReceipt = await GtsModuleSnapshotReturnJournal.ExecuteAsync(session, childResult.Checkpoint, childDirectory, cancellationToken);
                // Only a Captured outcome counts as Complete; any other outcome, or a requested
                // ordinary Freeze Frame, gives Partial.
                var resultStatus = childResult.Checkpoint.Outcome == GtsModuleSnapshotPilotOutcome.Captured ? "Complete" : "Partial";
                var detail = childResult.Checkpoint.StopReason;
                if (selection.CaptureOrdinaryFreezeFrame)
                {
                    resultStatus = "Partial";
                    detail = (detail + " Ordinary Freeze Frame was requested but has no promoted batch contract; it was not dispatched.").Trim();
                }
                // A failed return records the journal message in place of the capture detail, then
                // the throw below sends control to the catch, which stops the batch.
                items[index] = items[index] with
                {
                    Status = returnReceipt.Restored ? resultStatus : "RequiresReview",
                    Reason = returnReceipt.Restored ? detail : returnReceipt.Message,
                    DispatchedActions = childResult.Checkpoint.ActionReceipts.Count(receipt => receipt.SafetyEvidence.WasDispatched),
                    ReturnedToHealthCheck = returnReceipt.Restored,
                    CheckpointPath = childResult.CheckpointPath,
                    HtmlReportPath = childResult.HtmlReportPath
                };
                if (!returnReceipt.Restored) throw new InvalidOperationException(returnReceipt.Message);
                progress?.Report($"{selection.ControllerName}: {resultStatus}; previous Health Check restored. Continuing.");
                await SaveAsync(result);
            }
            catch (Exception ex)
            {
                // Keeps a checkpoint path already recorded, else uses one found on disk in the
                // child folder, so a failed item can still point to partial evidence.
                items[index] = items[index] with { Status = "RequiresReview", Reason = ex.Message, CheckpointPath = items[index].CheckpointPath ?? ExistingCheckpoint(childDirectory) };
                result = result with { Status = "RequiresReview", StopReason = ex.Message };
                // Every later item becomes NotAttempted, because the session state after a failure
                // is unknown.
                for (var later = index + 1; later < items.Length; later++)
                    items[later] = items[later] with { Status = "NotAttempted", Reason = "The prior controller did not leave a verified reusable session." };
                break;
            }
        }
        // RequiresReview from a failure is kept. Otherwise the batch is Complete only with no
        // resolution issues and every item Complete, so one Unavailable item makes it Partial.
        result = result with { CompletedAt = DateTimeOffset.Now, Status = result.Status == "RequiresReview" ? result.Status : (plan.ResolutionIssues.Count == 0 && items.All(item => item.Status == "Complete") ? "Complete" : "Partial") };
        await SaveAsync(result);
        return result;
    }

    /// <summary>
    /// Builds a one-controller ModuleLiveData definition that copies the live data and ROB choices,
    /// always turns Freeze Frame off, and keeps the parent workflow name.
    /// </summary>
    private static GtsModuleSnapshotPilotDefinition CreateChildDefinition(ModuleSnapshotWorkflowDefinition parent, ModuleSnapshotControllerWorkItem selection)
    {
        var step = WorkflowStepDefinition.Create(WorkflowStepKind.ModuleLiveData);
        step.Modules = [new ModuleSelection
        {
            ModuleName = selection.ControllerName, CaptureLiveData = selection.CaptureLiveData,
            RequestRobData = selection.RequestRobData, RequestFreezeFrame = false
        }];
        // A rejected definition throws inside the item's try block, so it ends the batch as
        // RequiresReview.
        if (!ModuleSnapshotWorkflowDefinition.TryCreate(step, false, out var child, out var error) || child is null) throw new InvalidOperationException(error);
        return new GtsModuleSnapshotPilotDefinition { ModuleSnapshot = child with { WorkflowName = parent.WorkflowName } };
    }

    private static string? ExistingCheckpoint(string directory)
    {
        // Looks for the checkpoint at the store's default path under the child folder; null means
        // none was written.
        var path = new GtsModuleSnapshotPilotCheckpointStore().GetDefaultPath(directory);
        return File.Exists(path) ? path : null;
    }

    private static async Task SaveAsync(GtsModuleSnapshotBatchResult result)
    {
        // Writes to a .tmp file and then moves it over the manifest, so the manifest is always a
        // whole earlier or newer version, never a half-written one.
        var temporary = result.ManifestPath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(result, JsonDefaults.Options));
        File.Move(temporary, result.ManifestPath, overwrite: true);
        var html = new StringBuilder("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>Module capture batch</title><style>body{font:16px system-ui;max-width:1100px;margin:32px auto}td,th{text-align:left;vertical-align:top;padding:10px;border-bottom:1px solid #ddd}table{border-collapse:collapse;width:100%}</style><h1>Module capture batch</h1>");
        html.Append($"<p>{Encode(result.Status)}. Local engineering captures. Each linked report retains its own surface completeness and evidence.</p><table><tr><th>Controller</th><th>Status</th><th>Details</th></tr>");
        foreach (var item in result.Items)
        {
            // Links are relative to the batch report folder, with each segment URI-escaped and
            // joined by '/'; a report at controllers/001/report.html beside batch-report.html
            // links as controllers/001/report.html.
            var link = item.HtmlReportPath is null ? string.Empty : " <a href=\"" + Encode(string.Join('/', Path.GetRelativePath(Path.GetDirectoryName(result.HtmlReportPath!)!, item.HtmlReportPath!).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))) + "\">Capture report</a>";
            html.Append($"<tr><td>{Encode(item.Selection.ControllerName)}</td><td>{Encode(item.Status)}</td><td>{Encode(item.Reason)}{link}</td></tr>");
        }
        html.Append("</table>");
        foreach (var issue in result.ResolutionIssues) html.Append($"<p>{Encode(issue.Selection)}: {Encode(issue.Reason)}</p>");
        html.Append("</html>");
        await File.WriteAllTextAsync(result.HtmlReportPath, html.ToString());
    }

    /// <summary>
    /// Null becomes empty text before HTML encoding, so missing reasons print as nothing.
    /// </summary>
    internal static string Encode(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
