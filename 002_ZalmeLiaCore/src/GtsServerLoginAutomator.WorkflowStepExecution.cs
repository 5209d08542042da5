using System.Runtime.CompilerServices;
using System.Windows.Automation;

namespace ZalmeLia.Core;

/// <summary>
/// The workflow step scope of the current run, and the methods whose bodies stand as state
/// machines in GtsServerLoginAutomator.StateMachines.cs, each starting its machine, with the locals of the
/// DTC clear machine.
/// </summary>
public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// The compiled steps of the run in progress; null on a plain resume or between runs. Set by the
    /// app before the run starts and cleared when it ends.
    /// </summary>
    public GtsWorkflowStepExecutionScope? WorkflowStepExecution { get; set; }

    private Task<GtsServerLoginResult> ClearDtcsAndPrintHealthCheckResultCoreAsync(
        IProgress<string>? progress,
        TimeSpan? timeout,
        CancellationToken cancellationToken,
        HealthCheckStepConfig? postClearHealthCheck,
        DtcClearStepConfig? dtcClear)
    {
        ClearDtcsAndPrintStateMachine stateMachine = default;
        stateMachine.builder = AsyncTaskMethodBuilder<GtsServerLoginResult>.Create();
        stateMachine.automator = this;
        stateMachine.progress = progress;
        stateMachine.timeout = timeout;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.postClearHealthCheck = postClearHealthCheck;
        stateMachine.dtcClear = dtcClear;
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>
    /// True while the interim DTC Clear prompt still needs attention (accepted, pending, or read
    /// unstably); false once no prompt is visible.
    /// </summary>
    private static Task<bool> ExecuteDtcClearPromptAcceptanceAsync(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        DtcClearPromptAcceptanceStateMachine stateMachine = default;
        stateMachine.builder = AsyncTaskMethodBuilder<bool>.Create();
        stateMachine.workflowStepExecution = workflowStepExecution;
        stateMachine.progress = progress;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.state = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    /// <summary>Candidate top-level windows, read only while holding the automation lease.</summary>
    private static IEnumerable<AutomationElement> FindCandidateTopLevelWindows() => new CandidateTopLevelWindowEnumerable(-2);

    private partial struct ClearDtcsAndPrintStateMachine
    {
        public int state;
        public AsyncTaskMethodBuilder<GtsServerLoginResult> builder;
        public GtsServerLoginAutomator automator;
        public IProgress<string>? progress;
        public TimeSpan? timeout;
        public CancellationToken cancellationToken;
        public HealthCheckStepConfig? postClearHealthCheck;
        public DtcClearStepConfig? dtcClear;
        private DtcClearPhaseCallbacks? callbacks;
        private string? gtsRelease;
        private DtcClearRuntimeEpisode? previousEpisode;
        private TaskAwaiter<DtcClearDestinationObservation?> pendingObservationAwaiter;
        private DateTimeOffset deadline;
        private IDisposable? evidenceScope;
        private TaskAwaiter<bool> pendingClearAwaiter;
        private TaskAwaiter pendingDeclineAwaiter;
        private TaskAwaiter<(bool Found, bool PrintClicked)> pendingPrintAwaiter;
    }
}
