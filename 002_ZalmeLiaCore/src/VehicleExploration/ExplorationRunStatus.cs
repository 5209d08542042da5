namespace ZalmeLia.Core.VehicleExploration;

public enum ExplorationRunStatus
{
    Running,
    Completed,
    Partial,
    Failed,
    Cancelled
}

/// <summary>How a controller answered; Unknown is the default when nothing was observed.</summary>
public enum ControllerCommunicationState
{
    Unknown,
    Communicating,
    PreviouslyCommunicating,
    NotResponding,
    Unsupported,
    UnexpectedResults
}

/// <summary>How a controller's captured DTCs compare with the count it displayed.</summary>
public enum DiagnosticTroubleCodeCountReconciliation
{
    Exact,
    Mismatch,
    PermanentOnlySupplement
}
