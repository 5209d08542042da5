namespace ZalmeLia.Core;

/// <summary>
/// Runs compiled workflow steps through the first registered executor that can execute each one,
/// in registration order, and turns every outcome into an execution record.
/// </summary>
public sealed class GtsWorkflowStepRunner
{
    private static readonly IReadOnlyDictionary<string, string> EmptyData = new Dictionary<string, string>();
    private readonly IReadOnlyList<IGtsWorkflowStepExecutor> _executors;

    public GtsWorkflowStepRunner(IEnumerable<IGtsWorkflowStepExecutor> executors)
    {
        ArgumentNullException.ThrowIfNull(executors);
        _executors = executors.ToArray();
    }

    /// <summary>
    /// One Planned record per step that an executor owns; a step nobody owns is Blocked up front.
    /// </summary>
    public IReadOnlyList<GtsWorkflowStepExecutionRecord> CreateExecutionPlan(
        IReadOnlyList<CustomWorkflowExecutableStep> executableSteps,
        GtsWorkflowStepExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(executableSteps);
        ArgumentNullException.ThrowIfNull(context);
        return executableSteps
            .Select(step => FindExecutor(step) is null
                ? CreateRecord(step, GtsWorkflowStepExecutionStatus.Blocked, $"No executor is registered for {step.Kind}.", EmptyData)
                : CreateRecord(step, GtsWorkflowStepExecutionStatus.Planned, $"{step.DisplayName} is planned for {context.WorkflowName}.", EmptyData))
            .ToArray();
    }

    public async Task<GtsWorkflowStepExecutionRecord> ExecuteAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        IGtsWorkflowStepExecutor? executor = FindExecutor(executableStep);
        if (executor is null)
        {
            return CreateRecord(executableStep, GtsWorkflowStepExecutionStatus.Blocked, $"No executor is registered for {executableStep.Kind}.", EmptyData);
        }

        progress?.Report($"Workflow step {executableStep.Sequence}: {executableStep.DisplayName}.");
        GtsWorkflowStepExecutionOutcome outcome = await executor.ExecuteAsync(executableStep, context, progress, cancellationToken);
        return CreateRecord(executableStep, outcome.Status, outcome.Message, outcome.Data);
    }

    private IGtsWorkflowStepExecutor? FindExecutor(CustomWorkflowExecutableStep executableStep)
        => _executors.FirstOrDefault(executor => executor.CanExecute(executableStep));

    internal static GtsWorkflowStepExecutionRecord CreateRecord(
        CustomWorkflowExecutableStep step,
        GtsWorkflowStepExecutionStatus status,
        string message,
        IReadOnlyDictionary<string, string> data)
        => new(
            step.Sequence,
            step.ParentStepId,
            step.ParentStepNumber,
            step.ParentStepKind,
            step.ParentStepName,
            step.Kind,
            step.DisplayName,
            step.Contracts.Select(screen => GtsScreenContracts.For(screen).ContractName).ToArray(),
            step.Actions,
            step.Options,
            data,
            step.RequiresDesktopLock,
            step.IsVehicleWriteOperation,
            status,
            message);
}
