using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.Core;

/// <summary>Complete saved session: automation atoms, health checks, and captured session facts.</summary>
public sealed record SavedAutomationReport(
    WorkflowRun Run,
    IReadOnlyList<SavedHealthCheckPage> HealthChecks,
    IReadOnlyList<VehicleExplorationReportDocument> Captures,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Returns every saved capture for <paramref name="module" />.</summary>
    public IReadOnlyList<SavedModuleCapture> ForModule(ModuleScan module)
    {
        // Completeness entries are filtered by controller name only, so two matched controllers
        // sharing a name in one document each receive the same entries.
        return Captures
            .SelectMany(document => document.Controllers
                .Where(controller => Matches(module, controller, document.Controllers))
                .Select(controller => new SavedModuleCapture(
                    document.Session.StartedAt,
                    document.Session.CompletedAt,
                    controller,
                    [.. document.Completeness
                        .Where(entry => string.Equals(entry.Controller, controller.Name, StringComparison.OrdinalIgnoreCase))])))
            .ToArray();
    }

    /// <summary>Returns whether the saved session contains any additional data for the module.</summary>
    public bool HasAdditionalData(ModuleScan module)
        => ForModule(module).Any(capture => HasAdditionalData(capture.Controller));

    /// <summary>Returns the saved device-report controllers attached to a health-check page and module.</summary>
    public static IReadOnlyList<VehicleExplorationReportController> HealthCheckControllers(SavedHealthCheckPage page, ModuleScan module)
        => page.Document.Controllers.Where(controller => Matches(module, controller, page.Document.Controllers)).ToArray();

    /// <summary>
    /// A NoDtc state counts as data on its own, so a clean scan with no other content is still
    /// reported as having something to show.
    /// </summary>
    public static bool HasAdditionalData(VehicleExplorationReportController controller)
        => controller.Dtcs.Count > 0 || controller.Monitors.Count > 0 || controller.LiveDataCaptures.Any(capture => capture.Observations.Count > 0)
            || controller.FreezeFrames.Any(frame => frame.Parameters.Count > 0)
            || controller.RobRecords.Count > 0
            || controller.State == VehicleExplorationReportState.NoDtc;

    /// <summary>
    /// A controller belongs to the module only if names match case-insensitively; when both sides
    /// carry an address, the address must match too, otherwise the name must be unique in the
    /// document's inventory.
    /// </summary>
    private static bool Matches(ModuleScan module, VehicleExplorationReportController controller, IReadOnlyList<VehicleExplorationReportController> inventory)
    {
        if (!string.Equals(module.Name, controller.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A blank address on either side means the address cannot tell instances apart, so
        // matching falls through to the uniqueness check below.
        if (!string.IsNullOrWhiteSpace(module.Address)
            && !string.IsNullOrWhiteSpace(controller.Address))
        {
            return string.Equals(module.Address, controller.Address, StringComparison.OrdinalIgnoreCase);
        }

        // Controller names appear in more than one chapter, but a named saved
        // inventory entry is copied to every chapter it belongs to. Allow a name
        // fallback only when the persisted session definitely has one instance.
        return inventory.Count(item => string.Equals(item.Name, module.Name, StringComparison.OrdinalIgnoreCase)) == 1;
    }
}
