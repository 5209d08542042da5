/*
 * Records one exploration decision as init-only values: the requested control and screen context,
 * the classified intent and rule id, the disposition and reason, whether the action was
 * dispatched, and the evidence lists and artifact receipt ids tied to it.
 */
using System;
using System.Collections.Generic;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Non-reversible action-level evidence for an authorized or denied exploration decision.
/// </summary>
public sealed record SafetyActionEvidence
{
    public Guid ActionEvidenceId { get; init; }

    public DateTimeOffset OccurredAt { get; init; }

    public ExplorationScreen Screen { get; init; }

    public ExplorationNavigationOrigin NavigationOrigin { get; init; }

    public string ControlLabel { get; init; } = string.Empty;

    public string? PromptText { get; init; }

    public string? ScreenContractId { get; init; }

    public ExplorationSemanticIntent Intent { get; init; }

    public ExplorationActionDisposition Disposition { get; init; }

    public string RuleId { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;

    public bool WasDispatched { get; init; }

    public TimeSpan? IdleDurationBeforeAction { get; init; }

    /// <summary>
    /// The list and string properties default to empty values rather than null when an initializer
    /// leaves them out.
    /// </summary>
    public IReadOnlyList<string> PreconditionEvidence { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> PostconditionEvidence { get; init; } = Array.Empty<string>();

    public IReadOnlyList<Guid> ArtifactReceiptIds { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<string> EvidencePaths { get; init; } = Array.Empty<string>();
}
