/*
 * Describes one executable step of a custom workflow, tied to its parent step, and derives from
 * its screen contracts and actions whether it needs a desktop lock or writes to the vehicle.
 */
namespace ZalmeLia.Core;

public sealed record CustomWorkflowExecutableStep(
    int Sequence,
    Guid ParentStepId,
    int ParentStepNumber,
    WorkflowStepKind ParentStepKind,
    string ParentStepName,
    CustomWorkflowExecutableStepKind Kind,
    string DisplayName,
    IReadOnlyList<GtsWorkflowScreen> Contracts,
    IReadOnlyList<GtsScreenAction> Actions,
    IReadOnlyDictionary<string, string> Options)
{
    /// <summary>
    /// Looks up each listed screen's contract; true if any contract needs the lock, false when
    /// Contracts is empty.
    /// </summary>
    public bool RequiresDesktopLock =>
        Contracts.Select(GtsScreenContracts.For).Any(contract => contract.RequiresDesktopLock);

    /// <summary>
    /// True when either DTC-clearing action appears anywhere in Actions.
    /// </summary>
    public bool IsVehicleWriteOperation =>
        Actions.Contains(GtsScreenAction.ClickClearAllDtcs)
        || Actions.Contains(GtsScreenAction.AcceptDtcClearPrompt);
}
