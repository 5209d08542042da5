/*
 * Holds the shared timing budgets, caches and per-flow ambient state for the login automator, plus
 * the lease types that coordinate sensitive UI Automation actions. A dispatch lease settles a race
 * between a worker that wants to perform an action and a waiting side that wants to revoke it: one
 * compare-exchange on a single state field decides which of them wins, and the loser backs off. An
 * operation context counts nested leases and mutations under SensitiveUiaActionQuarantineGate. An
 * operation lease gives back its share on dispose. RetainUntilReadDrained keeps that share alive
 * until a given worker task finishes. Ambient values are stored in AsyncLocal fields, so they flow
 * into continuations and child tasks of the operation that set them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shell;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Lock for the context counters, _drainingModuleReadWorkers, PendingModuleReadDrains and the
    /// clearing of CurrentGtsAutomationOperation; every access to these in this code happens inside
    /// it.
    /// </summary>
    private static readonly object SensitiveUiaActionQuarantineGate = new();
    /// <summary>
    /// An AsyncLocal write made inside a child flow does not propagate back to the parent flow, so
    /// clearing it affects only the current flow and the flows it starts afterwards.
    /// </summary>
    private static readonly AsyncLocal<GtsAutomationOperationContext?> CurrentGtsAutomationOperation = new();
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan CdpLoginTimeout = TimeSpan.FromMinutes(8);
    private static readonly TimeSpan FreshLaunchTimeout = TimeSpan.FromSeconds(180);
    /// <summary>
    /// Added to FreshLaunchTimeout below to form the recovery reserve: 40 s + 180 s = 220 s.
    /// </summary>
    private static readonly TimeSpan ContentProviderUnavailableCleanupReserve = TimeSpan.FromSeconds(40);
    // Root Cause F3.2: recovery has two sequential consumers after the first
    // failure — bounded browser cleanup and replacement-launch acquisition.
    private static readonly TimeSpan OwnedRecoveryCleanupAndReplacementReserve =
        ContentProviderUnavailableCleanupReserve + FreshLaunchTimeout;
    private static readonly TimeSpan FreshLaunchOverallTimeout = TimeSpan.FromMinutes(8);
    private static readonly TimeSpan RealGtsWebResourceWarmupTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each warmup request gets 3 s, and requests are repeated every 750 ms inside the 30 s warmup
    /// window.
    /// </summary>
    private static readonly TimeSpan RealGtsWebResourceRequestTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RealGtsWebResourceWarmupPollDelay = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan RealGtsWebResourcePostStallWarmupTimeout = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan RealGtsResourcePrewarmMaximumSampleAge = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan LoadingStallMinimumVisibleDuration = TimeSpan.FromSeconds(35);
    private static readonly TimeSpan LoadingStallRetryThreshold = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan LoadingVisualActivitySampleDelay = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan LoadingRetryInterval = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan LoadingStateProbeInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan BrowserReloadPromptPollTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BrowserReloadPromptPollDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan LoadingRetryNavigationPostconditionTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FinalServerLoginScanTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ExistingSessionRecognitionTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan FreshLaunchUnknownContentRecognitionGrace = TimeSpan.FromSeconds(120);
    /// <summary>
    /// A window claim being acquired is held for only 45 s, while a confirmed ownership lease lasts
    /// 12 h.
    /// </summary>
    private static readonly TimeSpan BrowserWindowOwnershipAcquisitionLifetime = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan BrowserWindowOwnershipLeaseLifetime = TimeSpan.FromHours(12);
    private static readonly TimeSpan ResumeRecognitionPollDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan LoginFieldTransitionTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BrokenLoaderVisualSamplingMinVisibleDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ManualMfaTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MfaContinueClickTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SensitiveUiaActionTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan MfaCodePromptDetectionTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MfaEmailPollDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan MfaPostPromptSettleDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PostCredentialTransitionTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan PostConnectVinWizardTimeout = TimeSpan.FromSeconds(75);
    private static readonly TimeSpan VimConnectionErrorRecoverySettleDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MainMenuAfterVehicleConnectionTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HealthCheckCompletionTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan HealthCheckResultPrintTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan HealthCheckResultBeforePromptGrace = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan HealthCheckResultReadyAfterLoadingSettle = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FastPollDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan LaunchPollDelay = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan UiSettleDelay = TimeSpan.FromMilliseconds(125);
    /// <summary>
    /// Fixed size and position used for the local mock CDP browser window.
    /// </summary>
    private static readonly PlaywrightPresentationOptions LocalMockCdpPresentation =
        new(
            Enabled: true,
            WindowWidth: 900,
            WindowHeight: 650,
            WindowX: 80,
            WindowY: 1200);
    private static readonly string[] AutomationBrowserProfileNames =
    {
        "mock-edge-profile",
        "gts-edge-profile"
    };
    /// <summary>
    /// Relative resource paths; the first entry is empty.
    /// </summary>
    private static readonly string[] RealGtsWebResourceWarmupPaths = {
        "",
        "styles/images/spinner.gif",
        "js/gts/GTSMain.js",
        "js/gts/GTSWorker.js",
        "js/gts/GTSLoginSession.js",
        "js/gts/common/gts_platform_api.js",
        "js/gts/common/gts_platform_raw_interface.js",
        "js/gts/common/gts_worker_api.js",
        "js/gts/common/platform_connect_session.js",
        "js/gts/login/login_controller.js",
        "js/gts/login/login_worker_api.js"
    };
    /// <summary>
    /// Each of the three spellings appears once as an internet shortcut (.url) and once as a shell
    /// link (.lnk), giving six names.
    /// </summary>
    private static readonly string[] ShortcutNames =
    {
        "GTS+.url",
        "GTS+.lnk",
        "GTS Plus.url",
        "GTS Plus.lnk",
        "GTSPlus.url",
        "GTSPlus.lnk"
    };
    /// <summary>
    /// Keyed by the receipt id that RetainUntilReadDrained creates; entries are added and removed
    /// only under SensitiveUiaActionQuarantineGate.
    /// </summary>
    private static readonly Dictionary<Guid, Task> PendingModuleReadDrains = new();
    private static readonly TimeSpan ClipboardOperationTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Candidate window scans are cached for one second, and CandidateWindowScanLock guards the
    /// cached list and its timestamp.
    /// </summary>
    private static readonly object CandidateWindowScanLock = new();
    private static readonly TimeSpan CandidateWindowScanTtl = TimeSpan.FromSeconds(1);
    private static IReadOnlyList<AutomationElement> _cachedCandidateWindows = Array.Empty<AutomationElement>();
    /// <summary>
    /// Starts at DateTimeOffset.MinValue, so the empty initial cache is older than any TTL.
    /// </summary>
    private static DateTimeOffset _cachedCandidateWindowsAt = DateTimeOffset.MinValue;
    // Root Cause d401dbe98a3f: the per-HWND browser-content verdict. Memoized
    // positives/negatives keyed by window HWND.
    private static readonly object BrowserContentVerdictLock = new();
    /// <summary>
    /// Each entry stores the verdict together with the time it was observed, so that entries older
    /// than BrowserContentVerdictTtl (5 s) can be told apart from fresh ones.
    /// </summary>
    private static readonly Dictionary<IntPtr, (bool IsContent, DateTimeOffset ObservedAt)> BrowserContentVerdicts = new();
    private static readonly TimeSpan BrowserContentVerdictTtl = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DealerEntraTransitionTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan DealerCodeEntryTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DealerPhoneReadyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DealerCodePollDelay = TimeSpan.FromSeconds(1);
    private static readonly AsyncLocal<DtcClearRuntimeEpisode?> CurrentDtcClearEpisode = new();
    // Root Cause 33ee5aa9a242: the GTS service is loaded before its browser
    // opens, so a run started inside that window must still recognize it.
    private static readonly TimeSpan GtsObservationProbeTimeout = TimeSpan.FromSeconds(9);
    private static readonly GtsObservationProbeCoordinator ObservationProbeCoordinator =
        new();
    private static readonly AsyncLocal<GtsObservationResponse?> CurrentObservationEvidence = new();
    private static readonly object ObservationProbeDeploymentGate = new();
    private static readonly GtsObservedActionReceiptLedger ObservedActionReceiptLedger = new();
    private static readonly GtsObservedLoaderRetryBudget ObservedLoaderRetryBudget = new(2);
    /// <summary>
    /// Drawn from the cryptographic RNG when the type initializes, so the 32-byte key is different
    /// on each process start and is never persisted; a MAC made with it can be checked only within
    /// the same process.
    /// </summary>
    private static readonly byte[] UserConfigurationSnapshotHmacKey = RandomNumberGenerator.GetBytes(32);
    private static readonly AsyncLocal<GtsResumeActionScope?> CurrentGtsResumeActionScope = new();

    /// <summary>
    /// Returns result unchanged when no resume decision receipt has been recorded on the operation
    /// state; otherwise it returns the result with that receipt's evidence attached.
    /// </summary>
    private static GtsServerLoginResult With(
        GtsServerLoginResult result,
        ref GtsOperationState context)
        => context.lastResumeDecisionReceipt is not null
            ? AttachResumeDecisionEvidence(result, context.lastResumeDecisionReceipt)
            : result;

    private sealed record ResumeDecisionEvidenceGroups(
        IReadOnlyDictionary<string, string> Primary,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Priors);

    private readonly record struct GtsGuardedUiaActionDispatchResult(
        UiaActionDispatchResult DispatchResult,
        GtsStalledLoaderActionBoundaryResult ActionBoundary);

    /// <summary>
    /// Decides exactly once whether a sensitive action runs or is withdrawn. _state moves only out
    /// of Available, so DispatchCommitted and Revoked are both final.
    /// </summary>
    private sealed class SensitiveUiaActionDispatchLease
    {
        private const int Available = 0;
        private const int DispatchCommitted = 1;
        private const int Revoked = 2;
        private readonly CancellationTokenSource _cancellation = new();
        private int _state;
        /// <summary>
        /// Zero means not revoked; any other value holds the UTC ticks of the revocation.
        /// </summary>
        private long _timedOutAtUtcTicks;

        /// <summary>The action deadline; the worker checks it between its slower proof steps.</summary>
        internal DateTimeOffset Deadline { get; init; } = DateTimeOffset.MaxValue;

        /// <summary>Cancelled when the lease is revoked, so a worker still proving its target stops.</summary>
        public CancellationToken CancellationToken => _cancellation.Token;

        /// <summary>
        /// True after a revocation, and also once the deadline passes without one. With the default
        /// MaxValue deadline, only a revocation makes it true.
        /// </summary>
        public bool IsTimedOut => TimedOutAtUtc.HasValue || DateTimeOffset.UtcNow >= Deadline;

        /// <summary>When the waiting side revoked the lease; null while it has not.</summary>
        public DateTimeOffset? TimedOutAtUtc
            => Interlocked.Read(ref _timedOutAtUtcTicks) is var ticks and not 0
                ? new DateTimeOffset(ticks, TimeSpan.Zero)
                : null;

        /// <summary>
        /// The dispatch delegate runs synchronously on the caller's thread, and only after this
        /// call has won the transition to DispatchCommitted. A second call, or a call made after a
        /// revocation, returns false without running anything. If dispatch throws, the state stays
        /// committed and the exception propagates.
        /// </summary>
        public bool TryDispatch(Action dispatch)
        {
            ArgumentNullException.ThrowIfNull(dispatch);
            if (Interlocked.CompareExchange(ref _state, DispatchCommitted, Available) != Available)
            {
                return false;
            }

            dispatch();
            return true;
        }

        /// <summary>
        /// The state changes before the token is cancelled, so a worker that wakes on cancellation
        /// and then calls TryDispatch is certain to lose. The timestamp compare-exchange only fills
        /// a zero slot, which keeps the first recorded time.
        /// </summary>
        public bool TryRevokeBeforeDispatch()
        {
            if (Interlocked.CompareExchange(ref _state, Revoked, Available) != Available)
            {
                return false;
            }

            // Written only after winning the transition to Revoked, so TimedOutAtUtc is non-null
            // exactly when the lease was revoked.
            Interlocked.CompareExchange(ref _timedOutAtUtcTicks, DateTimeOffset.UtcNow.UtcTicks, 0);
            _cancellation.Cancel();
            return true;
        }

        public bool WasDispatchCommitted
            => Volatile.Read(ref _state) == DispatchCommitted;

        public bool WasRevokedBeforeDispatch
            => Volatile.Read(ref _state) == Revoked;
    }

    /// <summary>
    /// Pairs the worker task and its lease with an event that waiters can block on until the
    /// outcome has been classified.
    /// </summary>
    private sealed record SensitiveUiaActionRegistration(
        Task<UiaActionDispatchResult> Task,
        SensitiveUiaActionDispatchLease DispatchLease,
        ManualResetEventSlim ClassificationCompleted)
    {
        private int _classificationCompleted;

        public bool IsClassificationCompleted
            => Volatile.Read(ref _classificationCompleted) != 0;

        /// <summary>
        /// The flag is set before the event is signalled, so any thread woken by the event already
        /// sees IsClassificationCompleted as true.
        /// </summary>
        public void MarkClassificationCompleted()
        {
            Interlocked.Exchange(ref _classificationCompleted, 1);
            ClassificationCompleted.Set();
        }
    }

    /// <summary>
    /// Shared by an operation and its nested leases. The counters are plain properties; the code
    /// here changes ActiveNestedLeaseCount only under SensitiveUiaActionQuarantineGate.
    /// </summary>
    private sealed class GtsAutomationOperationContext
    {
        /// <summary>
        /// Starts at 1, so a new context is active until Deactivate sets it to 0.
        /// </summary>
        private int _active = 1;
        internal object MutationGate { get; } = new();

        internal int ActiveMutationCount { get; set; }

        internal int ActiveNestedLeaseCount { get; set; }

        internal bool GlobalLeaseReleased { get; set; }

        public bool IsActive => Volatile.Read(ref _active) != 0;

        public void Deactivate()
            => Interlocked.Exchange(ref _active, 0);
    }

    /// <summary>
    /// A share in an operation context. Depending on its flags it is a nested lease, the owner of
    /// the global lease, or a lease that does nothing on dispose.
    /// </summary>
    private sealed class GtsAutomationOperationLease : IDisposable
    {
        private readonly GtsAutomationOperationContext _context;
        private readonly bool _ownsGlobalLease;
        private readonly bool _boundToCurrentContext;
        private readonly bool _tracksNestedLease;
        private int _disposed;

        /// <summary>
        /// The parameter names differ from the fields they set: releaseGlobalLease sets
        /// _ownsGlobalLease, restoreExecutionContext sets _boundToCurrentContext, and
        /// detachedFromCreatingContext sets _tracksNestedLease.
        /// </summary>
        public GtsAutomationOperationLease(
            GtsAutomationOperationContext context,
            bool releaseGlobalLease,
            bool restoreExecutionContext,
            bool detachedFromCreatingContext = false)
        {
            _context = context;
            _ownsGlobalLease = releaseGlobalLease;
            _boundToCurrentContext = restoreExecutionContext;
            _tracksNestedLease = detachedFromCreatingContext;
        }

        public void Dispose()
        {
            // The Interlocked exchange makes dispose idempotent and safe to call from several
            // threads; only the first call does any work.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // A nested lease only gives back its count. Clamping at zero keeps the counter from
            // going negative. The nested path never deactivates the context or touches the ambient
            // value.
            if (_tracksNestedLease)
            {
                lock (SensitiveUiaActionQuarantineGate)
                {
                    _context.ActiveNestedLeaseCount = Math.Max(
                        0,
                        _context.ActiveNestedLeaseCount - 1);
                    ReleaseGtsAutomationOperationContextIfIdleLocked(_context);
                }

                return;
            }

            // A lease that neither tracks a nested count nor owns the global lease has nothing to
            // release.
            if (!_ownsGlobalLease)
            {
                return;
            }

            lock (SensitiveUiaActionQuarantineGate)
            {
                _context.Deactivate();
                // The ambient value is cleared only for a lease bound to this flow, and only while
                // the flow still points at this context, so a context installed later is not
                // wiped.
                if (_boundToCurrentContext
                    && ReferenceEquals(CurrentGtsAutomationOperation.Value, _context))
                {
                    CurrentGtsAutomationOperation.Value = null;
                }

                ReleaseGtsAutomationOperationContextIfIdleLocked(_context);
            }
        }

        /// <summary>
        /// Forwards to TryRunMutationInGtsAutomationOperationContext with this lease's context.
        /// </summary>
        public bool TryRunReservedSharedMutation(Func<bool> mutation)
            => TryRunMutationInGtsAutomationOperationContext(_context, mutation, false);

        /// <summary>
        /// Keeps the context counted as busy until the given worker task completes. For example,
        /// two retained workers raise ActiveNestedLeaseCount by 2, and each completion takes 1 back
        /// off. The call throws ObjectDisposedException once the lease is disposed or the global
        /// lease has been released.
        /// </summary>
        public void RetainUntilReadDrained(Task exactWorkerCompletion)
        {
            ArgumentNullException.ThrowIfNull(exactWorkerCompletion);
            var receiptId = Guid.NewGuid();
            lock (SensitiveUiaActionQuarantineGate)
            {
                ObjectDisposedException.ThrowIf(
                    Volatile.Read(ref _disposed) != 0
                    || _context.GlobalLeaseReleased,
                    this);
                // The counts are registered under the lock before the continuation is attached.
                // Even a task that has already completed therefore decrements only after it has
                // been counted.
                _context.ActiveNestedLeaseCount++;
                _drainingModuleReadWorkers++;
                PendingModuleReadDrains.Add(receiptId, exactWorkerCompletion);
            }

            _ = exactWorkerCompletion.ContinueWith(
                completed =>
                {
                    // Reading Exception marks a faulted task's exception as observed, so it does
                    // not surface as an unobserved task exception.
                    _ = completed.Exception;
                    lock (SensitiveUiaActionQuarantineGate)
                    {
                        // Unlike the decrement in Dispose, this one is not clamped; it pairs
                        // exactly with the increment above.
                        _context.ActiveNestedLeaseCount--;
                        _drainingModuleReadWorkers--;
                        PendingModuleReadDrains.Remove(receiptId);
                        ReleaseGtsAutomationOperationContextIfIdleLocked(_context);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Detaches this context from the current flow only. The context stays active and its
        /// counts are unchanged.
        /// </summary>
        public void UnbindFromCurrentExecutionContext()
        {
            lock (SensitiveUiaActionQuarantineGate)
            {
                if (ReferenceEquals(
                    CurrentGtsAutomationOperation.Value,
                    _context))
                {
                    CurrentGtsAutomationOperation.Value = null;
                }
            }
        }
    }
}
