/*
 * Immutable records describe one observation of a UI window (its screen, binding, controller and
 * VIN text, message, evidence path and a list of described controls), plus a separate
 * allow-or-deny decision with a contract id and reason.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotPilotObservation
{
    public GtsModuleSnapshotPilotScreen Screen { get; init; }

    public GtsModuleSnapshotPilotWindowBinding Binding { get; init; }

    public string ControllerName { get; init; } = string.Empty;

    public string ObservedFullVin { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string EvidencePath { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, and string members default to empty, so a fresh observation never
    /// holds null.
    /// </summary>
    public IReadOnlyList<GtsModuleSnapshotPilotControl> RelevantControls { get; init; } =
        [];

    public bool CanOpenControllerFromHealthCheck { get; init; }
}

public sealed record GtsModuleSnapshotPilotControl
{
    public string AutomationId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string ControlType { get; init; } = string.Empty;

    public string ClassName { get; init; } = string.Empty;

    public bool IsEnabled { get; init; }

    public bool IsOffscreen { get; init; }

    public string RuntimeId { get; init; } = string.Empty;

    public string ScopeAutomationId { get; init; } = string.Empty;

    public IReadOnlyList<string> SupportedPatterns { get; init; } = [];
}

/// <summary>
/// Positional record whose value equality compares all three fields.
/// </summary>
public sealed record GtsModuleSnapshotPilotExactContractDecision(
    bool IsAllowed,
    string ContractId,
    string Reason);
