using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// After one controller of a batch, returns the bound window to the Health Check Result and
/// records the outcome (module-return.json) next to that controller's capture.
/// </summary>
public static class GtsModuleSnapshotReturnJournal
{
    /// <summary>
    /// A failed return is recorded, not thrown. Cancellation propagates and leaves no journal file.
    /// </summary>
    public static async Task<GtsModuleSnapshotReturnReceipt> ExecuteAsync(
        IGtsModuleSnapshotPilotSession session,
        GtsModuleSnapshotPilotCheckpoint checkpoint,
        string controllerDirectory,
        CancellationToken cancellationToken = default)
    {
        GtsModuleSnapshotReturnReceipt receipt;
        try
        {
            // A capture without a window binding counts as a failed return.
            var binding = checkpoint.WindowBinding
                ?? throw new InvalidOperationException("The controller capture never bound a GTS window.");
            var navigation = await GtsModuleSnapshotNavigation.ReturnToHealthCheckAsync(
                session, binding, checkpoint.FullVin, checkpoint.ControllerId, checkpoint.ControllerName,
                Path.Combine(controllerDirectory, "return-evidence"), cancellationToken);
            receipt = new(true, $"Returned to the Health Check Result with {navigation.Count} action(s).",
                [.. navigation.Select(item => item.Prepared.Action)]);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed return lists no actions, even when some ran before the failure.
            receipt = new(false, "The previous Health Check could not be restored: " + exception.Message, []);
        }

        // The journal is written on success and on failure; CreateDirectory does nothing when the
        // directory exists.
        Directory.CreateDirectory(controllerDirectory);
        await File.WriteAllTextAsync(Path.Combine(controllerDirectory, "module-return.json"),
            JsonSerializer.Serialize(receipt, JsonDefaults.Options), cancellationToken);
        return receipt;
    }
}

public sealed record GtsModuleSnapshotReturnReceipt(
    bool Restored,
    string Message,
    IReadOnlyList<GtsModuleSnapshotPilotActionKind> Actions);
