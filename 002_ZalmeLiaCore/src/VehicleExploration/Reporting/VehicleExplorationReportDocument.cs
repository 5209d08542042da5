/*
 * Immutable records that hold a vehicle exploration report as one tree. The top document owns the
 * vehicle identity, session, provenance, health check and overall state, plus lists of
 * controllers, buses, control history events, stored data, reconciliations, completeness entries
 * and artifacts. Every property is init-only and has a non-null default, so a document built with
 * no initializer already has empty lists, fresh sub-records and the NotObserved state.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration.Reporting;

public sealed record VehicleExplorationReportDocument
{
    /// <summary>
    /// Defaults to 1 unless an initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public Guid RunId { get; init; }
    public VehicleExplorationReportVehicle Vehicle { get; init; } = new();
    public VehicleExplorationReportSession Session { get; init; } = new();
    public VehicleExplorationReportProvenance Provenance { get; init; } = new();
    public VehicleExplorationReportHealthCheck HealthCheck { get; init; } = new();
    /// <summary>
    /// Defaults to NotObserved, like HealthCheck.State, and neither record sets one from the other.
    /// </summary>
    public VehicleExplorationReportState OverallState { get; init; } = VehicleExplorationReportState.NotObserved;
    /// <summary>
    /// The lists default to empty arrays rather than null, so readers can loop over them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<VehicleExplorationReportController> Controllers { get; init; }
        = Array.Empty<VehicleExplorationReportController>();
    public IReadOnlyList<VehicleExplorationReportCanBus> CanBuses { get; init; }
        = Array.Empty<VehicleExplorationReportCanBus>();
    public IReadOnlyList<VehicleExplorationReportVchEvent> VehicleControlHistory { get; init; }
        = Array.Empty<VehicleExplorationReportVchEvent>();
    public IReadOnlyList<VehicleExplorationReportStoredData> StoredData { get; init; }
        = Array.Empty<VehicleExplorationReportStoredData>();
    public IReadOnlyList<VehicleExplorationReportReconciliation> Reconciliations { get; init; }
        = Array.Empty<VehicleExplorationReportReconciliation>();
    public IReadOnlyList<VehicleExplorationReportCompleteness> Completeness { get; init; }
        = Array.Empty<VehicleExplorationReportCompleteness>();
    public IReadOnlyList<VehicleExplorationReportArtifact> Artifacts { get; init; }
        = Array.Empty<VehicleExplorationReportArtifact>();
}

public sealed record VehicleExplorationReportVehicle
{
    /// <summary>
    /// Every vehicle field is a nullable string, so odometer and voltage stay as raw text and null
    /// leaves a value absent.
    /// </summary>
    public string? Vin { get; init; }
    public string? Year { get; init; }
    public string? Make { get; init; }
    public string? Model { get; init; }
    public string? Odometer { get; init; }
    public string? Voltage { get; init; }
}

public sealed record VehicleExplorationReportHealthCheck
{
    public VehicleExplorationReportState State { get; init; } = VehicleExplorationReportState.NotObserved;
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public string? OverallStatus { get; init; }
    /// <summary>
    /// These nullable booleans keep three states: true, false, and null when nothing was set.
    /// </summary>
    public bool? AdditionalInformationRetrieved { get; init; }
    public bool? CampaignOpen { get; init; }
    public bool? PermanentDtcPresent { get; init; }
    /// <summary>
    /// Displayed and captured counts are stored separately and nothing here makes them agree, so 12
    /// displayed against 10 captured can be held as is.
    /// </summary>
    public int? DisplayedControllerCount { get; init; }
    public int? CapturedControllerCount { get; init; }
    public int? DisplayedDtcCount { get; init; }
    public int? CapturedDtcCount { get; init; }
    /// <summary>
    /// Each instance gets its own empty dictionary, exposed only through the read-only interface.
    /// </summary>
    public IReadOnlyDictionary<string, string> SummaryFields { get; init; }
        = new Dictionary<string, string>();
}
