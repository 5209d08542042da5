using System.Runtime.CompilerServices;
using System.Windows.Automation;

namespace ZalmeLia.Core;

/// <summary>
/// The workflow step scope of the current run, and the methods whose bodies stand as state
/// machines in GtsServerLoginAutomator.32.cs, each starting its machine, with the locals of the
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
        mu stateMachine = default;
        stateMachine.fsr = AsyncTaskMethodBuilder<GtsServerLoginResult>.Create();
        stateMachine.fss = this;
        stateMachine.progress = progress;
        stateMachine.timeout = timeout;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.postClearHealthCheck = postClearHealthCheck;
        stateMachine.dtcClear = dtcClear;
        stateMachine.fsq = -1;
        stateMachine.fsr.Start(ref stateMachine);
        return stateMachine.fsr.Task;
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
        nf stateMachine = default;
        stateMachine.fvl = AsyncTaskMethodBuilder<bool>.Create();
        stateMachine.workflowStepExecution = workflowStepExecution;
        stateMachine.progress = progress;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.fvk = -1;
        stateMachine.fvl.Start(ref stateMachine);
        return stateMachine.fvl.Task;
    }

    /// <summary>Candidate top-level windows, read only while holding the automation lease.</summary>
    private static IEnumerable<AutomationElement> FindCandidateTopLevelWindows() => new nl(-2);

    private partial struct mu
    {
        public int fsq;
        public AsyncTaskMethodBuilder<GtsServerLoginResult> fsr;
        public GtsServerLoginAutomator fss;
        public IProgress<string>? progress;
        public TimeSpan? timeout;
        public CancellationToken cancellationToken;
        public HealthCheckStepConfig? postClearHealthCheck;
        public DtcClearStepConfig? dtcClear;
        private DtcClearPhaseCallbacks? fst;
        private string? fsu;
        private DtcClearRuntimeEpisode? fsv;
        private TaskAwaiter<DtcClearDestinationObservation?> fsw;
        private DateTimeOffset fsx;
        private IDisposable? fsy;
        private TaskAwaiter<bool> fsz;
        private TaskAwaiter fta;
        private TaskAwaiter<(bool Found, bool PrintClicked)> ftb;
    }
}
