/*
 * Defines an immutable per-run event record and three factories that differ only in severity. Each
 * stamps a fresh Guid and the local current time with its offset, and uses an empty dictionary
 * when no data is passed, so Data is never null from these factories.
 */
namespace ZalmeLia.Core;

public sealed record WorkflowEvent(
    Guid Id,
    Guid RunId,
    DateTimeOffset Timestamp,
    WorkflowEventSeverity Severity,
    string Step,
    SelrozoWorkflowState State,
    string Message,
    IReadOnlyDictionary<string, string> Data)
{
    /// <summary>
    /// A new empty Dictionary is made per call, so events created without data share no instance.
    /// </summary>
    public static WorkflowEvent Info(Guid runId, string step, SelrozoWorkflowState state, string message, IReadOnlyDictionary<string, string>? data = null)
        => new(Guid.NewGuid(), runId, DateTimeOffset.Now, WorkflowEventSeverity.Info, step, state, message, data ?? new Dictionary<string, string>());

    public static WorkflowEvent Warning(Guid runId, string step, SelrozoWorkflowState state, string message, IReadOnlyDictionary<string, string>? data = null)
        => new(Guid.NewGuid(), runId, DateTimeOffset.Now, WorkflowEventSeverity.Warning, step, state, message, data ?? new Dictionary<string, string>());

    public static WorkflowEvent Error(Guid runId, string step, SelrozoWorkflowState state, string message, IReadOnlyDictionary<string, string>? data = null)
        => new(Guid.NewGuid(), runId, DateTimeOffset.Now, WorkflowEventSeverity.Error, step, state, message, data ?? new Dictionary<string, string>());
}
