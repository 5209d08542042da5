/*
 * Nested helpers of GtsServerLoginAutomator for the Health Check flow and for guarded resume
 * actions. Two screen executors claim workflow steps or resume entries, detect their screen and
 * delegate the UI work to the automator's step methods. A background monitor repeatedly probes web
 * resources and counts consecutive clean passes. Disposable scopes restore ambient values when
 * they end. GtsResumeActionScope binds resume actions to one authorized browser window: each
 * action boundary re-checks the window inventory, identity and origin. Any mismatch invalidates
 * the scope for good, and the lease invalidates it when disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using MimeKit;
using MimeKit.Cryptography;
using MailKit.Net.Smtp;
using MailKit.Security;
using ObservationContracts = ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private sealed partial class HealthCheckResultPrintSaveScreenExecutor : IGtsWorkflowStepScreenExecutor
    {
        /// <summary>
        /// A print-report step is owned only if its Contracts list holds all four of these screens;
        /// a step missing any one of them (for example SavePrintOutputAs) fails CanOwnStep.
        /// </summary>
        private static readonly GtsWorkflowScreen[] RequiredPrintContracts =
        [
            GtsWorkflowScreen.HealthCheckResult,
            GtsWorkflowScreen.EdgePrintPreview,
            GtsWorkflowScreen.WindowsPrintDialog,
            GtsWorkflowScreen.SavePrintOutputAs,
        ];

        /// <summary>
        /// Owns a print-report step that names every screen of the print/save flow.
        /// </summary>
        public bool CanOwnStep(CustomWorkflowExecutableStep executableStep)
            => executableStep.Kind == CustomWorkflowExecutableStepKind.PrintHealthCheckReport
                && RequiredPrintContracts.All(executableStep.Contracts.Contains);

        /// <summary>
        /// Three cases are accepted: an owned print step, a Health Check Result resume entry, or a
        /// context carrying neither a step nor a resume entry.
        /// </summary>
        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return (context.ExecutableStep is not null && CanOwnStep(context.ExecutableStep))
                || CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.HealthCheckResult)
                || (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        /// <summary>
        /// An owned step matches without looking at the screen, because the print core waits for
        /// the result or print/save UI itself. Any other context matches only while the Health
        /// Check Result screen is visible.
        /// </summary>
        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            if (context.ExecutableStep is not null && CanOwnStep(context.ExecutableStep))
            {
                return Task.FromResult(GtsScreenDetectionResult.Match(
                    Contract,
                    "Health Check print/save context is valid; the executor will wait for Health Check Result or owned print/save UI."));
            }

            return Task.FromResult(IsHealthCheckResultVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the Health Check Result screen.")
                : GtsScreenDetectionResult.NoMatch(Contract, "The Health Check Result screen is not currently detected."));
        }

        /// <summary>
        /// A context that reached here through a resume entry or an empty context has no executable
        /// step, so it gets the "missing-workflow-step" failure instead of running the print flow.
        /// </summary>
        public async Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            if (context.ExecutableStep is null)
            {
                return GtsScreenExecutionOutcome.Failure(
                    Contract,
                    "Health Check print/save requires a workflow executable step.",
                    "missing-workflow-step");
            }

            // The step and context data are turned into a print request, and the core's outcome is
            // mapped onto this executor's contract.
            var outcome = await ExecuteHealthCheckPrintReportStepCoreAsync(
                    CreateHealthCheckPrintExecutionRequest(context.ExecutableStep, context.Data),
                    context.Progress,
                    context.CancellationToken);
            return ToScreenOutcome(Contract, outcome);
        }

        /// <summary>
        /// The outcome from ExecuteAsync is returned unchanged; no further screen check runs here.
        /// </summary>
        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
            => Task.FromResult(actionOutcome);
    }

    /// <summary>
    /// Answers the Health Check completion prompt and expects the Health Check Result screen to
    /// follow.
    /// </summary>
    private sealed class HealthCheckCompletionPromptScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.HealthCheckCompletionPrompt;
        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanHandle(GtsScreenExecutionContext context) =>
            CanHandleExecutableStep(
                context.ExecutableStep,
                CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt,
                Screen) ||
            CanHandleResumeEntry(
                context.ResumeDispatchEntry,
                GtsResumeDispatchHandler.HealthCheckCompletionPrompt) || (context.ExecutableStep is null && context.ResumeDispatchEntry is null);

        /// <summary>
        /// The preparation view and the completion prompt both count as a match, so the executor
        /// can take over before the prompt itself appears.
        /// </summary>
        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context) =>
            Task.FromResult(
                IsHealthCheckPreparationVisible() || IsHealthCheckCompletionPromptVisible()
                    ? GtsScreenDetectionResult.Match(
                        Contract,
                        "Detected the Health Check completion prompt.")
                    : GtsScreenDetectionResult.NoMatch(
                        Contract,
                        "The Health Check completion prompt is not currently detected."));

        /// <summary>
        /// The prompt choice is resolved twice from the same step: once for the completion prompt
        /// (isPreparation false) and once for the preparation view, passed as the last argument.
        /// The work runs synchronously and is wrapped in a completed task.
        /// </summary>
        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            var outcome = AcceptHealthCheckCompletionPromptStep(
                ResolveHealthCheckPromptChoice(context.ExecutableStep, isPreparation: false),
                context.Progress,
                context.CancellationToken,
                ResolveHealthCheckPromptChoice(context.ExecutableStep, isPreparation: true));
            return Task.FromResult(
                ToScreenOutcome(
                    Contract,
                    outcome,
                    nextExpectedScreen: GtsWorkflowScreen.HealthCheckResult));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
            => Task.FromResult(actionOutcome);
    }

    /// <summary>
    /// Polls a fixed set of web resources under the launch URI until disposed, keeping a count of
    /// consecutive fully successful probe rounds.
    /// </summary>
    private sealed class GtsRealResourcePrewarmMonitor : IDisposable
    {
        private readonly CancellationTokenSource _cancellation;
        private readonly Task _loop;
        private readonly object _gate = new();
        private int _consecutivePasses;
        private DateTimeOffset _lastPassAtUtc;

        internal GtsRealResourcePrewarmMonitor(string launchTarget, CancellationToken cancellationToken)
        {
            // The linked source ends the loop either when the caller's token is cancelled or when
            // Dispose cancels it.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _cancellation.Token;
            // Flow is suppressed so the background loop does not inherit the caller's execution
            // context, including any AsyncLocal values. Task.Run gets CancellationToken.None so
            // the loop always starts; the token is checked inside RunAsync.
            using (ExecutionContext.SuppressFlow())
            {
                _loop = Task.Run(
                    () => RunAsync(launchTarget, token),
                    CancellationToken.None);
            }
        }

        /// <summary>
        /// Stability needs enough consecutive passes and a recent last pass. For example, with
        /// requiredPasses 3 and maximumSampleAge 10 s, three passes with the last one 4 s ago
        /// return true; 12 s ago returns false. A default timestamp means no round has passed yet.
        /// </summary>
        internal bool IsProvenStable(int requiredPasses, TimeSpan maximumSampleAge, DateTimeOffset nowUtc)
        {
            lock (_gate)
            {
                return _consecutivePasses >= requiredPasses
                    && _lastPassAtUtc != default
                    && nowUtc - _lastPassAtUtc <= maximumSampleAge;
            }
        }

        /// <summary>
        /// If the launch target does not resolve, the loop returns at once and the monitor never
        /// reports stable. Every exception is swallowed, including the cancellation raised by
        /// Task.Delay when Dispose runs.
        /// </summary>
        private async Task RunAsync(string launchTarget, CancellationToken cancellationToken)
        {
            try
            {
                if (!TryResolveRealGtsLaunchUri(launchTarget, out var launchUri))
                {
                    return;
                }

                using var handler = new HttpClientHandler();
                using var http = new HttpClient(handler)
                {
                    Timeout = RealGtsWebResourceRequestTimeout,
                };
                // Each warmup path is resolved against the launch URI using the Uri(base,
                // relative) rules.
                var resources = RealGtsWebResourceWarmupPaths
                    .Select(path => new Uri(launchUri, path))
                    .ToArray();
                while (!cancellationToken.IsCancellationRequested)
                {
                    var failure = await ProbeRealGtsWebResourcesOnceAsync(http, resources, cancellationToken)
                        .ConfigureAwait(false);
                    // Count and timestamp are updated under the same lock IsProvenStable reads, so
                    // a reader never sees a new count with an old timestamp. A single failed round
                    // resets the count to zero but keeps the last pass time.
                    lock (_gate)
                    {
                        if (failure is null)
                        {
                            _consecutivePasses++;
                            _lastPassAtUtc = DateTimeOffset.UtcNow;
                        }
                        else
                        {
                            _consecutivePasses = 0;
                        }
                    }

                    await Task.Delay(RealGtsWebResourceWarmupPollDelay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels the loop and returns without awaiting it; the loop stops at its next
        /// cancellation check or delay.
        /// </summary>
        public void Dispose()
        {
            _cancellation.Cancel();
            _cancellation.Dispose();
            _ = _loop;
        }
    }

    /// <summary>
    /// Restores the ambient observation evidence that was current before this scope began.
    /// </summary>
    private sealed class ObservationEvidenceScope : IDisposable
    {
        private int _disposed;
        private readonly ObservationContracts.GtsObservationResponse? _previous;

        public ObservationEvidenceScope(ObservationContracts.GtsObservationResponse? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Only the first Dispose, even under concurrent calls, writes the previous value back.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            CurrentObservationEvidence.Value = _previous;
        }
    }

    /// <summary>
    /// Carries the executable path of an observation probe as a disposable value.
    /// </summary>
    private sealed class VerifiedObservationProbeDeployment : IDisposable
    {
        public VerifiedObservationProbeDeployment(string executablePath)
        {
            ExecutablePath = executablePath;
        }

        internal string ExecutablePath { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Record value equality compares all eight fields, so two receipts are equal only when
    /// process, start time, window, loader state, times and attempt all match.
    /// </summary>
    private sealed record ObservedLoaderRetryReceipt(
        int ProcessId,
        long ProcessStartedAtUtcTicks,
        long NativeWindowHandle,
        string LoaderStatus,
        string LoaderDocumentRuntimeId,
        DateTimeOffset DispatchedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        int Attempt);

    /// <summary>
    /// Pairs a live automation element with the snapshot taken of it during a dialog scan.
    /// </summary>
    private sealed record ScannedKnownDialogElement(
        AutomationElement Element,
        GtsDialogElementSnapshot Snapshot);

    /// <summary>
    /// Guards resume actions so each one dispatches only against the exact browser window and
    /// origin the authority was granted for.
    /// </summary>
    private sealed class GtsResumeActionScope
    {
        private readonly string _launchTarget;
        private readonly GtsResumeActionAuthority _authority;
        private readonly TryFindPotentialResumeWindows _findPotentialWindows;
        private readonly GtsResumeActionInventoryAuthorization _inventoryAuthorization = new();
        /// <summary>
        /// Null while the scope is valid; the first reason written stays for the life of the scope.
        /// </summary>
        private string? _invalidationReason;

        internal GtsResumeActionScope(
            string launchTarget,
            GtsResumeActionAuthority authority,
            TryFindPotentialResumeWindows findPotentialWindows)
        {
            _launchTarget = launchTarget;
            _authority = authority;
            _findPotentialWindows = findPotentialWindows;
        }

        internal bool IsInvalidated => Volatile.Read(in _invalidationReason) is not null;
        /// <summary>
        /// When the scope is still valid, or a reason cannot be read, a generic rebinding message
        /// is returned.
        /// </summary>
        internal string InvalidationReason => Volatile.Read(in _invalidationReason)
            ?? "The exact authorized diagnostic browser identity or origin could not be rebound.";

        /// <summary>The exact window identity this scope was authorized for.</summary>
        internal GtsBrowserWindowIdentity FreshWindow => _authority.Identity;

        /// <summary>
        /// Re-reads the full window inventory for the launch target, lets the inventory
        /// authorization accept its count, and then compares the first window's identity and origin
        /// with the authority. Any failed step invalidates the scope permanently.
        /// </summary>
        internal bool TryValidateCompleteInventory()
        {
            if (IsInvalidated || !_findPotentialWindows(_launchTarget, out var windows)
                || !_inventoryAuthorization.TryAuthorize(true, windows.Count)
                || !TryCreateBrowserWindowIdentity(windows[0], out var authorizedWindow)
                || !TryGetResumeAuthorizedOrigin(windows[0], _launchTarget, out var authorizedOrigin)
                || !GtsResumeActionScopePolicy.IsExactActionBoundaryMatch(
                    _authority,
                    authorizedWindow,
                    authorizedOrigin))
            {
                Invalidate("The complete diagnostic browser inventory changed after resume authorization; no action may inherit the earlier scope.");
                return false;
            }

            // Checked again because another thread may have invalidated the scope while the
            // inventory was being read.
            return !IsInvalidated;
        }

        /// <summary>
        /// Looks up only the authorized identity and requires it to be Present as exactly one
        /// window. It then compares identity and origin again, so a reused HWND in another process
        /// or a navigated origin fails.
        /// </summary>
        internal bool TryRebindWindow(out AutomationElement window)
        {
            window = null!;
            if (IsInvalidated)
            {
                return false;
            }

            var snapshot = GetExpectedBrowserWindowPresence(
                new HashSet<GtsBrowserWindowIdentity> { _authority.Identity },
                out var windows);
            if (snapshot != GtsBrowserIdentityPresence.Present || windows.Count != 1)
            {
                Invalidate("The authorized diagnostic browser PID/start/HWND identity changed or became unreadable.");
                return false;
            }

            var current = windows[0];
            if (!TryCreateBrowserWindowIdentity(current, out var currentIdentity)
                || !TryGetResumeAuthorizedOrigin(current, _launchTarget, out var currentOrigin)
                || !GtsResumeActionScopePolicy.IsExactActionBoundaryMatch(
                    _authority,
                    currentIdentity,
                    currentOrigin))
            {
                Invalidate("The authorized diagnostic browser no longer has the exact reviewed PID/start/HWND/origin identity.");
                return false;
            }

            // A concurrent invalidation during the comparisons still blocks the rebind.
            if (IsInvalidated)
            {
                return false;
            }

            window = current;
            return true;
        }

        /// <summary>
        /// The inventory is validated before the window is rebound, so a changed window set
        /// invalidates the scope before any single window is accepted. The final check catches
        /// invalidation from other threads.
        /// </summary>
        internal bool TryAuthorizeWindowAtActionBoundary()
        {
            return !IsInvalidated
                && TryValidateCompleteInventory()
                && TryRebindWindow(out _)
                && !IsInvalidated;
        }

        /// <summary>
        /// Finds the same element again by its automation runtime id under the freshly rebound
        /// window, so a stale element reference is never used to dispatch.
        /// </summary>
        internal bool TryRebindElementAtActionBoundary(
            AutomationElement element,
            out AutomationElement reboundElement)
        {
            reboundElement = null!;
            if (IsInvalidated
                || !TryValidateCompleteInventory()
                || !TryRebindWindow(out var window)
                || window is null
                || !TryGetAutomationRuntimeId(element, out var runtimeId)
                || !TryResolveExactElementAtDispatchBoundary(window, runtimeId, out var rebound)
                || rebound is null)
            {
                Invalidate("The resume action target was no longer a unique descendant of the exact authorized browser window.");
                return false;
            }

            // Reading Current properties of a UI Automation element can throw once the element is
            // gone; such a failure invalidates the scope instead of escaping.
            try
            {
                if (rebound.Current.ProcessId != _authority.Identity.ProcessId)
                {
                    Invalidate("The resume action target changed process identity at its dispatch boundary.");
                    return false;
                }

                if (IsInvalidated)
                {
                    return false;
                }

                reboundElement = rebound;
                return true;
            }
            catch
            {
                Invalidate("The resume action target became unreadable at its dispatch boundary.");
                return false;
            }
        }

        private void Invalidate(string reason)
        {
            // CompareExchange writes only while the field is null. If "inventory changed" is
            // recorded first, a later "lease ended" leaves that reason in place.
            Interlocked.CompareExchange(ref _invalidationReason, reason, null);
        }

        /// <summary>
        /// Called when the lease is disposed, so any forked async flow still holding this scope
        /// fails every later action boundary.
        /// </summary>
        internal void InvalidateAfterLeaseEnds()
        {
            Invalidate("The exact resume action scope lease ended; no forked execution context may dispatch a later action.");
        }
    }

    /// <summary>
    /// Makes a scope the ambient one for a block. Disposing always invalidates the scope, but it
    /// restores the previous ambient scope only if this scope is still current, leaving a newer
    /// nested scope untouched.
    /// </summary>
    private sealed class GtsResumeActionScopeLease : IDisposable
    {
        private readonly GtsResumeActionScope _scope;
        private readonly GtsResumeActionScope? _previous;
        private int _disposed;

        internal GtsResumeActionScopeLease(GtsResumeActionScope scope, GtsResumeActionScope? previous)
        {
            _scope = scope;
            _previous = previous;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _scope.InvalidateAfterLeaseEnds();
            if (ReferenceEquals(CurrentGtsResumeActionScope.Value, _scope))
            {
                CurrentGtsResumeActionScope.Value = _previous;
            }
        }
    }

    private sealed partial record GtsResumeProgressProbe(
        GtsResumeProgressStateKind StateKind,
        string SessionKey,
        string SignatureKey,
        string ProgressText)
    {
        /// <summary>
        /// Copies the four probe fields and stamps them with the given observation time.
        /// </summary>
        internal GtsResumeProgressObservation ToObservation(DateTimeOffset observedAtUtc)
            => new(StateKind, SessionKey, SignatureKey, ProgressText, observedAtUtc);
    }
}
