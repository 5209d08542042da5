namespace ZalmeLia.Core;

/// <summary>
/// One selected child-action execution attempt. Vehicle-capable records identify whether a physical write may have occurred.
/// </summary>
public sealed record GtsWorkflowStepExecutionRecord(
    int Sequence,
    Guid ParentStepId,
    int ParentStepNumber,
    WorkflowStepKind ParentStepKind,
    string ParentStepName,
    CustomWorkflowExecutableStepKind StepKind,
    string DisplayName,
    IReadOnlyList<string> ContractNames,
    IReadOnlyList<GtsScreenAction> Actions,
    IReadOnlyDictionary<string, string> Options,
    IReadOnlyDictionary<string, string> Data,
    bool RequiresDesktopLock,
    bool IsVehicleWriteOperation,
    GtsWorkflowStepExecutionStatus Status,
    string Message)
{
    /// <summary>The reviewed intent the step answered, when its executor names one in its data; null otherwise.</summary>
    public string? IntentId => Data.GetValueOrDefault("intentId");
}
