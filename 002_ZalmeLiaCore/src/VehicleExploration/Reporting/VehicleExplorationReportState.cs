namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Human-facing state reported for the VIN. This is intentionally separate
/// from the internal technical status recorded on each GTS object.
/// </summary>
public enum VehicleExplorationReportState
{
    Complete,
    Partial,
    Healthy,
    NoDtc,
    Unavailable,
    TimedOut,
    PolicySkipped,
    Failed,
    NotObserved
}
