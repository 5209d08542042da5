using System;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Raised only after an observation found more than one exact match.</summary>
public sealed class GtsModuleSnapshotControlMatchException : InvalidOperationException
{
    /// <summary>Observation carried into the failure; no side effect was attempted.</summary>
    public GtsModuleSnapshotPilotObservation Observation { get; }

    /// <summary>Number of exact candidates found when the guard failed closed.</summary>
    public int ControlCount { get; }

    public GtsModuleSnapshotControlMatchException(GtsModuleSnapshotPilotObservation observation, int controlCount)
        : base($"The {observation.Screen} observation matched {controlCount} exact controls; none was chosen.")
    {
        Observation = observation;
        ControlCount = controlCount;
    }
}

/// <summary>
/// Immutable value produced after a current precondition was revalidated. UI Automation live
/// objects, COM references and elements never enter this type.
/// </summary>
public sealed record GtsModuleSnapshotPilotPreparedAction
{
    /// <summary>The one side effect admitted by the proof.</summary>
    public required GtsModuleSnapshotPilotActionKind Action { get; init; }

    /// <summary>Controller selected before the proposal was created.</summary>
    public required string TargetControllerName { get; init; } = string.Empty;

    /// <summary>One-based invocation attempt captured during preparation.</summary>
    public required int AttemptNumber { get; init; }

    /// <summary>Time the proof was assembled.</summary>
    public required DateTimeOffset PreparedAt { get; init; }

    /// <summary>Immediate pre-action observation and aggregate revision.</summary>
    public required GtsModuleSnapshotPilotObservation Precondition { get; init; } = new();

    /// <summary>Exact control identity dispatched through UIA.</summary>
    public required GtsModuleSnapshotPilotControl Control { get; init; } = new();

    /// <summary>Transparent executable contract that matched the immediate precondition.</summary>
    public required GtsModuleSnapshotPilotExactContractDecision ExactContract { get; init; }
        = new(false, string.Empty, string.Empty);

    /// <summary>Semantic gate evaluated before any concrete side effect.</summary>
    public required ExplorationActionDecision SemanticDecision { get; init; }
        = new(ExplorationSemanticIntent.Unknown, ExplorationActionDisposition.DeniedUnclassified, string.Empty, string.Empty);
}
