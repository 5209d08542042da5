/*
 * Declares nested types that the automator uses to drive a guarded DTC Clear and Health Check
 * workflow one screen at a time. Each screen executor binds to a workflow screen and decides
 * whether it can handle a context. It detects its screen with a visibility check, executes by
 * running a synchronous step method, and maps that step's outcome together with the screen
 * expected next. SensitiveUiaGuardedScreenExecutor wraps another executor and checks a quarantine
 * condition around its calls. DtcClearRuntimeEpisode bundles the per-run state that DTC Clear
 * phases share: journals, receipt, wait monitor and stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using MimeKit;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using ZalmeLia.GtsObservation.Contracts;
using TreeScope = System.Windows.Automation.TreeScope;
using MailFolder = MailKit.IMailFolder;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Identifies a browser process by its id together with its start time in UTC ticks and the URL
    /// it is expected to show.
    /// </summary>
    private sealed record GtsOwnedBrowserProcessIdentity(int ProcessId, long ProcessStartedAtUtcTicks, string ExpectedUrl);

    /// <summary>
    /// Only the first six values are required; every later flag defaults to false, so a result from
    /// a run that stopped after login or MFA sets nothing else.
    /// </summary>
    private sealed record LoginAutomationResult(
        bool CredentialsSubmitted,
        bool MfaRequired,
        bool MfaSubmitted,
        bool MfaCompleted,
        bool ManualMfaCompleted,
        string Message,
        bool LicenseCautionAccepted = false,
        bool ConnectToVehicleClicked = false,
        bool VehicleVinWizardDetected = false,
        bool BatteryVoltageLowWizardDetected = false,
        bool HealthCheckClicked = false,
        bool HealthCheckCompletionAccepted = false,
        bool HealthCheckPrintClicked = false)
    {
        /// <summary>
        /// Shared instance with every flag false and an empty message, built once by the static
        /// initializer.
        /// </summary>
        public static LoginAutomationResult Empty { get; } =
            new LoginAutomationResult(false, false, false, false, false, string.Empty, false, false, false, false, false, false, false);
    }

    /// <summary>
    /// Mutable per-run state for one DTC Clear attempt; identity fields are fixed at construction,
    /// while Receipt, ScanTransition and LastAuthority are reassigned as phases progress.
    /// </summary>
    private sealed class DtcClearRuntimeEpisode
    {
        public DtcClearRuntimeEpisode(Guid runId, string runDirectory, bool refreshRequested, DtcClearSessionBinding session, string vehicleVin, string release, string launchTarget)
        {
            RunId = runId;
            // The prompt journal and the diagnostic journal below are both keyed on the same runId
            // and runDirectory, so their records belong to the same run.
            Journal = new DtcClearPromptJournal(runId, runDirectory);
            RefreshRequested = refreshRequested;
            Session = session;
            VehicleVin = vehicleVin;
            Release = release;
            LaunchTarget = launchTarget;
            // The receipt starts unresolved: clear flags false, refresh choice Unresolved and
            // destination Unverified, carrying the session and VIN given here.
            Receipt = new DtcClearPhaseReceipt(runId, false, false, DtcClearRefreshChoice.Unresolved, false, DtcClearDestination.Unverified, session, vehicleVin, null);
            Diagnostics = new DtcClearPhaseDiagnosticJournal(runId, runDirectory);
            WaitMonitor = new DtcClearWaitMonitor();
            // Started at construction, so Elapsed measures time since the episode object was
            // created, not since any later phase began.
            Elapsed = Stopwatch.StartNew();
        }

        internal Guid RunId { get; }

        internal DtcClearPromptJournal Journal { get; }

        internal bool RefreshRequested { get; }

        internal DtcClearSessionBinding Session { get; }

        internal string VehicleVin { get; }

        internal string Release { get; }

        internal string LaunchTarget { get; }

        internal DtcClearPhaseReceipt Receipt { get; set; }

        /// <summary>
        /// Not assigned by the constructor; set later once a scan transition has been observed.
        /// </summary>
        internal GtsObservationResponse ScanTransition { get; set; }

        internal GtsObservationResponse LastAuthority { get; set; }

        internal DtcClearPhaseDiagnosticJournal Diagnostics { get; }

        internal DtcClearWaitMonitor WaitMonitor { get; }

        internal Stopwatch Elapsed { get; }
    }

    /// <summary>
    /// Carries only a message; it gives a stopped wait its own exception type, separate from other
    /// failures.
    /// </summary>
    private sealed class DtcClearWaitStoppedException : Exception
    {
        public DtcClearWaitStoppedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Owns the Clear All DTCs click on the Health Check Result screen and hands off to the interim
    /// prompt screen.
    /// </summary>
    private sealed class ClearAllDtcsScreenExecutor : IGtsWorkflowStepScreenExecutor, IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.HealthCheckResult;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        /// <summary>
        /// Authorization alone is not enough: the step must also set its
        /// requiresHealthCheckResultVisible option to true.
        /// </summary>
        public bool CanOwnStep(CustomWorkflowExecutableStep executableStep)
        {
            return IsAuthorizedDtcExecutableStep(executableStep, CustomWorkflowExecutableStepKind.ClickClearAllDtcs, Screen, GtsScreenAction.ClickClearAllDtcs)
                && StepOptionIsTrue(executableStep, "requiresHealthCheckResultVisible");
        }

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            // A null step short-circuits here, so CanOwnStep is never called with null.
            return context.ExecutableStep is not null
                && CanOwnStep(context.ExecutableStep)
                && IsHealthCheckDtcClearExecutionContext(context);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            // The visibility check runs synchronously and is wrapped in a completed task.
            return Task.FromResult(IsHealthCheckResultVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the Health Check Result screen for guarded DTC Clear.", null)
                : GtsScreenDetectionResult.NoMatch(Contract, "The Health Check Result screen is not currently detected for guarded DTC Clear.", null));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // The click step runs synchronously on the calling thread; the returned task is
            // already complete.
            GtsWorkflowStepExecutionOutcome outcome = ClickClearAllDtcsStep(context.Progress, context.CancellationToken);
            // On success the workflow expects the DTC Clear interim prompt as the next screen.
            return Task.FromResult(ToScreenOutcome(Contract, outcome, GtsWorkflowScreen.DtcClearInterimPrompt));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            // Returns the action outcome unchanged, so whether the action succeeded is decided
            // entirely by the step's own result.
            return Task.FromResult(actionOutcome);
        }
    }

    /// <summary>
    /// Accepts the prompts that follow Clear All DTCs and hands off to the Health Check completion
    /// prompt.
    /// </summary>
    private sealed class DtcClearPromptScreenExecutor : IGtsWorkflowStepScreenExecutor, IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.DtcClearInterimPrompt;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanOwnStep(CustomWorkflowExecutableStep executableStep)
        {
            // Requires the confirmClearPrompts option to be true in addition to authorization.
            return IsAuthorizedDtcExecutableStep(executableStep, CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts, Screen, GtsScreenAction.AcceptDtcClearPrompt)
                && StepOptionIsTrue(executableStep, "confirmClearPrompts");
        }

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return context.ExecutableStep is not null
                && CanOwnStep(context.ExecutableStep)
                && IsHealthCheckDtcClearExecutionContext(context);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            return Task.FromResult(IsDtcClearInterimPromptVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the guarded DTC Clear prompt.", null)
                : GtsScreenDetectionResult.NoMatch(Contract, "The guarded DTC Clear prompt is not currently detected.", null));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // The TryParse result is ignored: a missing or malformed workflowRunId leaves runId at
            // default(Guid), and the step still runs.
            Guid.TryParse(context.Data.GetValueOrDefault("workflowRunId"), out Guid runId);
            // Run id and run directory come from context data, so the step can record its prompts
            // against this workflow run.
            GtsWorkflowStepExecutionOutcome outcome = AcceptDtcClearPromptStep(
                context.Progress,
                context.CancellationToken,
                runId,
                context.Data.GetValueOrDefault("runDirectory"));
            return Task.FromResult(ToScreenOutcome(Contract, outcome, GtsWorkflowScreen.HealthCheckCompletionPrompt));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }

    /// <summary>
    /// Decorator that forwards every member to an inner executor but reports a quarantine result
    /// whenever ShouldRefuseUiaAutomationExecution is true.
    /// </summary>
    private sealed class SensitiveUiaGuardedScreenExecutor : IGtsWorkflowStepScreenExecutor, IGtsScreenExecutor
    {
        private readonly IGtsScreenExecutor _inner;

        public SensitiveUiaGuardedScreenExecutor(IGtsScreenExecutor inner)
        {
            _inner = inner;
        }

        public GtsWorkflowScreen Screen => _inner.Screen;

        public GtsScreenContract Contract => _inner.Contract;

        public bool CanOwnStep(CustomWorkflowExecutableStep executableStep)
        {
            // Step ownership is false when the inner executor does not implement the step-owning
            // interface.
            return _inner is IGtsWorkflowStepScreenExecutor stepExecutor && stepExecutor.CanOwnStep(executableStep);
        }

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            // Checked once before delegating; a refusal makes the executor decline the context
            // entirely.
            return !ShouldRefuseUiaAutomationExecution() && _inner.CanHandle(context);
        }

        public async Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            // Checked before and again after the await, because the condition can become true
            // while inner detection runs; either way the result becomes AmbiguousMatch rather than
            // NoMatch.
            if (ShouldRefuseUiaAutomationExecution())
            {
                return GtsScreenDetectionResult.AmbiguousMatch(Contract, GetSensitiveUiaActionQuarantineMessage(), SensitiveUiaQuarantineData());
            }

            GtsScreenDetectionResult result = await _inner.DetectAsync(context);
            return ShouldRefuseUiaAutomationExecution()
                ? GtsScreenDetectionResult.AmbiguousMatch(Contract, GetSensitiveUiaActionQuarantineMessage(), SensitiveUiaQuarantineData())
                : result;
        }

        public async Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // A refusal before the call means the inner action never runs.
            if (ShouldRefuseUiaAutomationExecution())
            {
                return CreateSensitiveUiaActionQuarantineScreenOutcome(Contract);
            }

            GtsScreenExecutionOutcome result = await _inner.ExecuteAsync(context);
            // If the refusal appears only after the inner action finished, that action has already
            // happened, but its outcome is replaced by the quarantine outcome.
            return ShouldRefuseUiaAutomationExecution()
                ? CreateSensitiveUiaActionQuarantineScreenOutcome(Contract)
                : result;
        }

        public async Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            // Same before-and-after check as execution, so a refusal at either point replaces
            // verification with the quarantine outcome.
            if (ShouldRefuseUiaAutomationExecution())
            {
                return CreateSensitiveUiaActionQuarantineScreenOutcome(Contract);
            }

            GtsScreenExecutionOutcome result = await _inner.VerifyAsync(context, actionOutcome);
            return ShouldRefuseUiaAutomationExecution()
                ? CreateSensitiveUiaActionQuarantineScreenOutcome(Contract)
                : result;
        }
    }

    /// <summary>
    /// Starts a Health Check from the Main Menu, both for explicit steps and for resume dispatch.
    /// </summary>
    private sealed class MainMenuHealthCheckScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.MainMenu;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            // Three ways to qualify: a StartHealthCheck step for this screen, a MainMenu resume
            // entry, or a context with neither a step nor a resume entry.
            return CanHandleExecutableStep(context.ExecutableStep, CustomWorkflowExecutableStepKind.StartHealthCheck, Screen)
                || CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.MainMenu)
                || (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            return Task.FromResult(IsMainMenuVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the GTS Main Menu.", null)
                : GtsScreenDetectionResult.NoMatch(Contract, "The GTS Main Menu is not currently detected.", null));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            GtsWorkflowStepExecutionOutcome outcome = ClickMainMenuHealthCheckStep(context.Progress, context.CancellationToken);
            // Clicking Health Check is expected to lead straight to the Health Check completion
            // prompt.
            return Task.FromResult(ToScreenOutcome(Contract, outcome, GtsWorkflowScreen.HealthCheckCompletionPrompt));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }

    private sealed partial class HealthCheckResultPrintSaveScreenExecutor : IGtsWorkflowStepScreenExecutor, IGtsScreenExecutor
    {
        /// <summary>
        /// Bound to the same HealthCheckResult screen as ClearAllDtcsScreenExecutor.
        /// </summary>
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.HealthCheckResult;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);
    }
}
