namespace ZalmeLia.Core;

/// <summary>Detects, drives and verifies one GTS screen under its screen contract.</summary>
public interface IGtsScreenExecutor
{
    GtsWorkflowScreen Screen { get; }

    GtsScreenContract Contract { get; }

    bool CanHandle(GtsScreenExecutionContext context);

    Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context);

    Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context);

    Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome);
}

/// <summary>A screen executor that decides for itself which compiled workflow steps it owns.</summary>
public interface IGtsWorkflowStepScreenExecutor
{
    bool CanOwnStep(CustomWorkflowExecutableStep executableStep);
}

/// <summary>Runs one compiled workflow step of the kinds it can execute.</summary>
public interface IGtsWorkflowStepExecutor
{
    bool CanExecute(CustomWorkflowExecutableStep executableStep);

    Task<GtsWorkflowStepExecutionOutcome> ExecuteAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>What one workflow step execution reported; Data is never null.</summary>
public sealed record GtsWorkflowStepExecutionOutcome(
    GtsWorkflowStepExecutionStatus Status,
    string Message,
    IReadOnlyDictionary<string, string>? Data = null)
{
    public IReadOnlyDictionary<string, string> Data { get; init; } = Data ?? new Dictionary<string, string>();
}
