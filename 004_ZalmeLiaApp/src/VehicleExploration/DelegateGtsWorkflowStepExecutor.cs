using ZalmeLia.Core;

namespace ZalmeLia.App.VehicleExploration;

/// <summary>
/// Runs every compiled step of one kind through a delegate of the window, such as the Module
/// Snapshot step, which needs run state only the window holds.
/// </summary>
internal sealed class DelegateGtsWorkflowStepExecutor(
    CustomWorkflowExecutableStepKind kind,
    Func<CustomWorkflowExecutableStep, GtsWorkflowStepExecutionContext, IProgress<string>?, CancellationToken, Task<GtsWorkflowStepExecutionOutcome>> execute)
    : IGtsWorkflowStepExecutor
{
    public bool CanExecute(CustomWorkflowExecutableStep executableStep) => executableStep.Kind == kind;

    public Task<GtsWorkflowStepExecutionOutcome> ExecuteAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
        => execute(executableStep, context, progress, cancellationToken);
}
