namespace ZalmeLia.Core;

/// <summary>
/// The compiled steps of one workflow run, bound to the runner that executes them. Every executed
/// or externally reported step becomes an execution record, kept in order and handed to the
/// run's recorder.
/// </summary>
public sealed class GtsWorkflowStepExecutionScope
{
    private readonly GtsWorkflowStepRunner _runner;
    private readonly Func<GtsWorkflowStepExecutionRecord, CancellationToken, Task> _recordAsync;
    private readonly List<GtsWorkflowStepExecutionRecord> _records = [];
    private readonly Lock _gate = new();

    public GtsWorkflowStepExecutionScope(
        GtsWorkflowStepRunner runner,
        GtsWorkflowStepExecutionContext context,
        IReadOnlyList<CustomWorkflowExecutableStep> executableSteps,
        Func<GtsWorkflowStepExecutionRecord, CancellationToken, Task> recordAsync)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executableSteps);
        ArgumentNullException.ThrowIfNull(recordAsync);
        _runner = runner;
        Context = context;
        ExecutableSteps = executableSteps;
        _recordAsync = recordAsync;
    }

    public GtsWorkflowStepExecutionContext Context { get; }

    public IReadOnlyList<CustomWorkflowExecutableStep> ExecutableSteps { get; }

    /// <summary>A snapshot of the records so far, oldest first.</summary>
    public IReadOnlyList<GtsWorkflowStepExecutionRecord> ExecutionRecords
    {
        get
        {
            lock (_gate)
            {
                return _records.ToArray();
            }
        }
    }

    /// <summary>
    /// Runs the first compiled step of this kind (and phase, when one is given) through the runner
    /// and records the result. Null when the workflow compiled no such step, so the caller can
    /// take its direct path.
    /// </summary>
    public async Task<GtsWorkflowStepExecutionRecord?> ExecuteAsync(
        CustomWorkflowExecutableStepKind kind,
        string? phase,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        CustomWorkflowExecutableStep? step = FindStep(kind, phase);
        if (step is null)
        {
            return null;
        }

        GtsWorkflowStepExecutionRecord record = await _runner.ExecuteAsync(step, Context, progress, cancellationToken);
        await AddAsync(record, cancellationToken);
        return record;
    }

    /// <summary>
    /// Records the result of a step that was carried out outside the runner (for example by the
    /// CDP driver). Nothing is recorded when the workflow compiled no such step.
    /// </summary>
    public async Task RecordAsync(
        CustomWorkflowExecutableStepKind kind,
        string? phase,
        GtsWorkflowStepExecutionStatus status,
        string message,
        IReadOnlyDictionary<string, string> data,
        CancellationToken cancellationToken)
    {
        CustomWorkflowExecutableStep? step = FindStep(kind, phase);
        if (step is null)
        {
            return;
        }

        await AddAsync(GtsWorkflowStepRunner.CreateRecord(step, status, message, data), cancellationToken);
    }

    private CustomWorkflowExecutableStep? FindStep(CustomWorkflowExecutableStepKind kind, string? phase)
        => ExecutableSteps.FirstOrDefault(step => step.Kind == kind
            && (phase is null
                || (step.Options.TryGetValue("phase", out string? stepPhase)
                    && stepPhase.Equals(phase, StringComparison.OrdinalIgnoreCase))));

    private Task AddAsync(GtsWorkflowStepExecutionRecord record, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            _records.Add(record);
        }

        return _recordAsync(record, cancellationToken);
    }
}
