namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Gating decision for the Simulation-only Vehicle Exploration Preview.</summary>
public sealed record VehicleExplorationPreviewDecision(bool CanExecute, string Message);

/// <summary>
/// Central policy for the C# vehicle-exploration preview. It deliberately has no
/// dependency on WebView or GTS handles so all production/simulation branches are
/// testable without live target coordinates.
/// </summary>
public static class VehicleExplorationPreviewPolicy
{
    /// <summary>
    /// The preview must never save or restore an armed target, so it cannot leave one behind for
    /// production use.
    /// </summary>
    public static bool CanPersistOrRestoreArmedTarget(bool isVehicleExplorationPreview) => !isVehicleExplorationPreview;
    public static bool CanSmartScanDispatch(bool isVehicleExplorationPreview) => !isVehicleExplorationPreview;

    public static VehicleExplorationPreviewDecision Evaluate(bool simulationMode, bool fromSmartScan)
    {
        // The Smart Scan check comes first, so a Smart Scan trigger is refused even in Simulation
        // Mode. The preview runs only when started manually.
        if (fromSmartScan)
        {
            return new VehicleExplorationPreviewDecision(
                false,
                "Vehicle Exploration Preview is manual and Simulation-only; Smart Scan did not consume this vehicle trigger.");
        }

        // Outside Simulation Mode the preview is always refused, and the message confirms no real
        // exploration started.
        if (!simulationMode)
        {
            return new VehicleExplorationPreviewDecision(
                false,
                "Vehicle Exploration is production-disabled. Enable Simulation Mode to run the synthetic preview; no real-GTS exploration was started.");
        }

        return new VehicleExplorationPreviewDecision(true, "Synthetic Vehicle Exploration Preview is allowed in Simulation Mode.");
    }
}
