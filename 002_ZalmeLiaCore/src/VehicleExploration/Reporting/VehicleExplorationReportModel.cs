using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Local report start/finish timestamps. These connect to the current GTS abort
/// surface but are not part of GTS observation v1.
/// </summary>
public sealed record VehicleExplorationReportSession
{
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Null while the session has not finished.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// Has no initializer, so it stays null unless set, unlike the string members of the other
    /// records.
    /// </summary>
    public string StatusDetail { get; init; }
}

public sealed record VehicleExplorationReportProvenance
{
    /// <summary>
    /// Defaults to "unavailable" rather than empty, so a report built without capture details still
    /// names the gap.
    /// </summary>
    public string CaptureSource { get; init; } = "unavailable";

    public string Transport { get; init; } = "unavailable";

    public string GtsVersion { get; init; } = string.Empty;

    public string AppVersion { get; init; } = string.Empty;

    public DateTimeOffset GeneratedAt { get; init; }

    public string RedactionNote { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public sealed record VehicleExplorationReportController
{
    public string Key { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public string CommunicationStatus { get; init; } = string.Empty;

    public string MonitorStatus { get; init; } = string.Empty;

    /// <summary>
    /// Null means no ROB count was displayed, which is distinct from a displayed count of zero.
    /// </summary>
    public int? DisplayedRobCount { get; init; }

    /// <summary>
    /// A controller defaults to NotObserved, so a record built without setting State never reads as
    /// observed.
    /// </summary>
    public VehicleExplorationReportState State { get; init; }
        = VehicleExplorationReportState.NotObserved;

    /// <summary>
    /// Null means no DTC count was displayed, which is distinct from a displayed count of zero.
    /// </summary>
    public int? DisplayedDtcCount { get; init; }

    /// <summary>
    /// Kept separate from the count itself, because a non-null DisplayedDtcCount does not by itself
    /// show it agrees with the Dtcs rows.
    /// </summary>
    public bool DtcCountReconciled { get; init; }

    public string CalibrationId { get; init; } = string.Empty;

    /// <summary>
    /// Compatibility summary of the ordered machine-readable updates below.
    /// The wire contract stops exposing this identifier, but retaining it lets
    /// text-only report consumers keep showing update ids during migration.
    /// </summary>
    public string UpdateStatus { get; init; } = string.Empty;

    /// <summary>
    /// Listed in order, so consumers that rebuild the UpdateStatus text should keep this sequence
    /// rather than sorting it.
    /// </summary>
    public IReadOnlyList<CalibrationUpdate> Calibrations { get; init; }
        = Array.Empty<CalibrationUpdate>();

    public string Configure { get; init; } = string.Empty;

    public string RobDisplay { get; init; } = string.Empty;

    public IReadOnlyList<VehicleExplorationReportDtc> Dtcs { get; init; }
        = Array.Empty<VehicleExplorationReportDtc>();

    public IReadOnlyList<VehicleExplorationReportMonitor> Monitors { get; init; }
        = Array.Empty<VehicleExplorationReportMonitor>();

    public IReadOnlyList<VehicleExplorationReportFreezeFrame> FreezeFrames { get; init; }
        = Array.Empty<VehicleExplorationReportFreezeFrame>();

    public IReadOnlyList<VehicleExplorationReportRob> RobRecords { get; init; }
        = Array.Empty<VehicleExplorationReportRob>();

    public IReadOnlyList<VehicleExplorationReportLiveDataCapture> LiveDataCaptures { get; init; }
        = Array.Empty<VehicleExplorationReportLiveDataCapture>();

    public string OutcomeDetail { get; init; } = string.Empty;
}

public sealed record VehicleExplorationReportDtc
{
    public string Code { get; init; }

    public string Description { get; init; }

    public string Status { get; init; }

    public string Source { get; init; }

    /// <summary>
    /// Populated only by the pre-clear Request Permanent codes view and retained
    /// for text-report consumers. GTS 9.25.1.0 permanent DTCs are the Confirmed
    /// rows above, so this stays false for the normal active-DTC summary.
    /// </summary>
    public bool IsPermanentOnly { get; init; }
}
