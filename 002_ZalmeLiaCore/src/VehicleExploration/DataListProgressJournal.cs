/*
 * Writes a per-capture evidence directory of JSON files for Data List progress. The constructor
 * validates the run and inventory and writes start.json. AppendAsync writes one row file per
 * verified row in strictly increasing traversal order, and Finish or PreserveFailure writes
 * terminal.json. Every file goes through Write, which publishes a flushed temporary file under its
 * final name and never replaces an existing file. AppendAsync returns a Task, which matches the
 * persistVerifiedRow delegate of CaptureAsync.
 */
using System.Text.Json;
namespace ZalmeLia.Core.VehicleExploration;

internal sealed class DataListProgressJournal
{
    internal const string Schema = "autoemate.data-list-progress.v1";
    /// <summary>
    /// A fresh id per instance names the directory, so each journal writes into its own new folder.
    /// </summary>
    private readonly Guid _captureId = Guid.NewGuid();
    private readonly Guid _runId;
    private readonly string _controllerId;
    /// <summary>
    /// Keyed by AutomationId; AppendAsync uses it to reject rows outside the bound inventory or
    /// rows whose identity differs from the inventory entry.
    /// </summary>
    private readonly Dictionary<string, DataListRowIdentity> _inventory;
    private readonly HashSet<string> _persisted = new(StringComparer.Ordinal);
    /// <summary>
    /// Starting at -1 lets the first append accept any non-negative traversal order.
    /// </summary>
    private int _lastTraversalOrder = -1;

    internal string DirectoryPath { get; }
    internal int PersistedRows => _persisted.Count;

    internal DataListProgressJournal(
        string evidenceDirectory,
        Guid runId,
        GtsModuleSnapshotPilotWindowBinding binding,
        string controllerId,
        string controllerName,
        string fullVin,
        IReadOnlyList<DataListRowIdentity> inventory,
        DateTimeOffset startedAt)
    {
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(evidenceDirectory);
        if (runId == Guid.Empty || !DtcClearPhaseReceipt.IsFullVin(fullVin) || string.IsNullOrWhiteSpace(controllerId) ||
            string.IsNullOrWhiteSpace(controllerName) || inventory.Any(row => row.Ordinal < 0 || string.IsNullOrWhiteSpace(row.AutomationId)) ||
            inventory.Select(row => row.AutomationId).Distinct(StringComparer.Ordinal).Count() != inventory.Count ||
            inventory.Select(row => row.Ordinal).Distinct().Count() != inventory.Count)
            throw new InvalidDataException("Data List progress requires a run, full VIN, controller and unambiguous inventory.");
        _runId = runId;
        _controllerId = controllerId;
        // The unique-id check above keeps ToDictionary from throwing on a duplicate key here.
        _inventory = inventory.ToDictionary(row => row.AutomationId, StringComparer.Ordinal);
        DirectoryPath = Path.Combine(evidenceDirectory, $"data-list-capture-{_captureId:N}");
        Directory.CreateDirectory(DirectoryPath);
        Write("start.json", new
        {
            Schema,
            CaptureId = _captureId,
            ParentRunId = runId,
            PilotWindowBinding = binding,
            FullVin = fullVin,
            ControllerId = controllerId,
            ControllerName = controllerName,
            StartedAtUtc = startedAt.ToUniversalTime(),
            ObservedIdentityOrder = inventory.OrderBy(row => row.Ordinal).Select(row => row.AutomationId).ToArray(),
            TraversalOrder = inventory.OrderBy(row => row.TraversalOrder).ToArray(),
            Provenance = "Data List verified-row progress; native versus fixture provenance belongs to the parent run",
            SensitiveValuesPreserved = false
        });
    }

    internal Task AppendAsync(DataListRowRead row)
    {
        // Rows must arrive in forward order: once traversal order 4 has been written, a row with
        // order 4 or lower is rejected even if it was never persisted.
        if (!_inventory.TryGetValue(row.Identity.AutomationId, out var inventoryRow) || inventoryRow != row.Identity ||
            !row.Columns.HasVerifiedValue || row.ReadError is not null || row.Identity.TraversalOrder <= _lastTraversalOrder ||
            _persisted.Contains(row.Identity.AutomationId))
            throw new InvalidDataException("Only a new, verified, forward Data List row from the bound inventory may be persisted.");
        // The file name comes from Ordinal padded to six digits, so ordinal 12 gives
        // row-000012.json.
        Write($"row-{row.Identity.Ordinal:D6}.json", new
        {
            Schema,
            CaptureId = _captureId,
            ParentRunId = _runId,
            row.Identity,
            row.Columns,
            row.Position,
            row.Viewport,
            Observation = GtsModuleSnapshotUiaPilotSession.CreateLiveDataObservation(_controllerId, row)
        });
        // State advances only after Write returns, so a failed write leaves the row eligible to be
        // appended again.
        _persisted.Add(row.Identity.AutomationId);
        _lastTraversalOrder = row.Identity.TraversalOrder;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The completion time uses the system clock, not an injected one. Because Write never
    /// overwrites, calling this after terminal.json already exists throws.
    /// </summary>
    internal void Finish(ExplorationCompletenessState state, bool identityInventoryStable, bool countReconciled, string? finalEvidencePath) =>
        Write("terminal.json", new
        {
            Schema,
            CaptureId = _captureId,
            ParentRunId = _runId,
            State = state.ToString(),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            PersistedRows,
            IdentityInventoryStable = identityInventoryStable,
            ExpectedCountReconciled = countReconciled,
            FinalEvidencePath = finalEvidencePath,
            SensitiveValuesPreserved = false
        });

    /// <summary>
    /// Records a failed capture without masking the caller's exception. Cancellation maps to
    /// Cancelled and anything else to Faulted, and a failed terminal write is only noted by its
    /// type name in original.Data.
    /// </summary>
    internal void PreserveFailure(Exception original)
    {
        try { Write("terminal.json", new { Schema, CaptureId = _captureId, ParentRunId = _runId, State = original is OperationCanceledException ? "Cancelled" : "Faulted", CompletedAtUtc = DateTimeOffset.UtcNow, PersistedRows, ExceptionType = original.GetType().Name, IdentityInventoryStable = false, ExpectedCountReconciled = false, SensitiveValuesPreserved = false }); }
        catch (Exception failure) { original.Data["DataListProgressTerminalWriteError"] = failure.GetType().Name; }
    }

    private void Write(string name, object payload)
    {
        var destination = Path.Combine(DirectoryPath, name);
        // CreateNew on a Guid-suffixed name fails rather than reusing any existing file.
        var temporary = Path.Combine(DirectoryPath, $".{name}.{Guid.NewGuid():N}.tmp");
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(output, payload, JsonDefaults.Options);
            // Flushing to disk before the move means the final name appears only after the content
            // is fully on disk.
            output.Flush(flushToDisk: true);
        }
        // With overwrite set to false, each name can be written only once; a second write to the
        // same name throws an IOException and leaves the first file intact.
        File.Move(temporary, destination, overwrite: false);
    }
}
