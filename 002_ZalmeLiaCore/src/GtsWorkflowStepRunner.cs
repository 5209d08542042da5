namespace ZalmeLia.Core;

/// <summary>
/// Runs compiled workflow steps through the first executor that owns each step, in the order the
/// executors were given (contract-owned screen executors before the app's own), and turns every
/// attempt into an execution record.
/// </summary>
public sealed class GtsWorkflowStepRunner(IEnumerable<IGtsWorkflowStepExecutor> executors)
{
    private static readonly IReadOnlyDictionary<string, string> NoData = new Dictionary<string, string>();
    private readonly IReadOnlyList<IGtsWorkflowStepExecutor> _executors = executors.ToArray();

    /// <summary>
    /// One Planned record per step that an executor owns; a step no executor owns is recorded as
    /// Skipped before anything runs.
    /// </summary>
    public IReadOnlyList<GtsWorkflowStepExecutionRecord> CreateExecutionPlan(
        IReadOnlyList<CustomWorkflowExecutableStep> executableSteps,
        GtsWorkflowStepExecutionContext context)
        => executableSteps
            .Select(step => FindExecutor(step) is null
                ? CreateRecord(step, GtsWorkflowStepExecutionStatus.Skipped, $"No executor owns {step.DisplayName} in the {context.PlanKind} plan.", NoData)
                : CreateRecord(step, GtsWorkflowStepExecutionStatus.Planned, $"{step.DisplayName} is planned.", NoData))
            .ToList();

    public async Task<GtsWorkflowStepExecutionRecord> ExecuteAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var executor = FindExecutor(executableStep);
        if (executor is null)
        {
            return CreateRecord(executableStep, GtsWorkflowStepExecutionStatus.Skipped, $"No executor owns {executableStep.DisplayName}.", NoData);
        }

        var outcome = await executor.ExecuteAsync(executableStep, context, progress, cancellationToken);
        return CreateRecord(executableStep, outcome.Status, outcome.Message, outcome.Data ?? NoData);
    }

    private IGtsWorkflowStepExecutor? FindExecutor(CustomWorkflowExecutableStep step) =>
        _executors.FirstOrDefault(executor => executor.CanExecute(step));

    private static GtsWorkflowStepExecutionRecord CreateRecord(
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
