using Microsoft.Win32;
using ZalmeLia.GtsObservation.Contracts;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Waits after a launch until the first page is recognized, a login is clicked, a known state
    /// resumes, or the deadline passes. A sensitive-action quarantine always wins and is checked
    /// after every step that can touch the UI. Returns null only when an attached loader vanished
    /// without a recognized destination, so the caller goes back to session recognition.
    /// </summary>
    private async Task<GtsServerLoginResult> WaitForKnownAutomationStateAfterLaunchCoreAsync(
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        bool allowDeadlineExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A reused or recovery-established browser is already past a pre-login page. Keep its evidence
        // deadline unchanged. Restarting here accidentally turned a stable resumable S/B NEO-SQL screen
        // into another eight-minute fresh-login observation and delayed entry by many minutes.
        DateTimeOffset absoluteDeadline = allowDeadlineExtension
            ? DateTimeOffset.Now.Add(FreshLaunchOverallTimeout)
            : deadline;
        // MinValue makes the first pass focus, probe and allow a retry at once instead of waiting
        // a full interval.
        DateTimeOffset nextFocusAttempt = DateTimeOffset.MinValue;
        DateTimeOffset nextLoadingProbeAt = DateTimeOffset.MinValue;
        DateTimeOffset nextLoadingRetryAfter = DateTimeOffset.MinValue;
        DateTimeOffset lastLoadingChangedAt = DateTimeOffset.Now;
        // Each recovery kind has its own counter; the already-launched and failed-launch
        // recoveries are allowed only while theirs is zero, so each runs at most once per call.
        int loadingCleanRelaunchAttempts = 0;
        int loadingInPageRetryAttempts = 0;
        int loadingStatusChangeCount = 0;
        bool hasObservedLoadingStatus = false;
        int consecutiveStaticLoaderSamples = 0;
        int visualActivityStallDeferrals = 0;
        int launchFailureCleanupAttempts = 0;
        int alreadyLaunchedRecoveryAttempts = 0;
        string? lastLoadingSignature = null;
        // A mixed file/VPN live retry already owns a real browser. Do not put the fresh-launch loader
        // grace into effect until this process has actually launched/reconnected; existing-session
        // recognition must be able to see the transient "Server Login Page" and start the workflow.
        DateTimeOffset? firstLoadingSeenAt = launched ? null : DateTimeOffset.Now;
        // When launched is false all three loader clocks start now, so an existing session gets
        // the bounded recognition grace; when launched is true they stay null until a loader is
        // actually seen.
        DateTimeOffset? lastLoadingSeenAt = firstLoadingSeenAt;
        DateTimeOffset? attachedLoaderLastSeenAt = firstLoadingSeenAt;

        // First-page manager recognition is intentionally singular here. There is no
        // alternative uppercase/lowercase contract, no localized service wait inventory,
        // and no fallback path. A Loading screen only affects the bounded startup budget;
        // the real login-page worker below becomes authoritative as soon as it appears.
        while (DateTimeOffset.Now < deadline)
        {
            // Cancellation is checked before the quarantine test so a cancelled caller never
            // receives a quarantine result built on stale state.
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            }

            DateTimeOffset now = DateTimeOffset.Now;
            if (now >= nextFocusAttempt)
            {
                // Focusing drives the window, so the quarantine is rechecked right after it.
                TryFocusAndMaximizeGtsWindow(progress);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                }
                // Focus and maximize are retried at most once per second, not on every poll.
                nextFocusAttempt = now.AddSeconds(1);
            }

            // Ownership binding runs every pass, before the login scan, so the scan sees the
            // current browser.
            TryEagerlyBindBrowserOwnership(launchTarget);

            // The login-page scan runs on every pass, not only on probe passes, so a visible
            // Server Login page is acted on without waiting for the probe interval.
            var quickLoginResult = await TryClickServerLoginIfVisibleAsync(
                launched,
                launchTarget,
                deadline,
                loginInput,
                progress,
                cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
            }
            // A non-null login result ends the wait immediately, even with a loader still
            // recorded.
            if (quickLoginResult is not null)
            {
                return quickLoginResult;
            }

            if (now >= nextLoadingProbeAt)
            {
                // Probes are throttled. For example, with a one-second interval, a pass at 10.2 s
                // schedules the next probe at 11.2 s whatever the poll delay.
                nextLoadingProbeAt = now + LoadingStateProbeInterval;
                if (TryFindGtsAlreadyLaunchedWindows(out var alreadyLaunchedWindows) &&
                    // The already-open family covers every local-file launch variant, including a NEO-SQL
                    // connection page waiting at DB Session Change. Recover it by exiting and relaunching
                    // once; never claim success merely because some GTS window is already present.
                    IsRealLocalGtsConfiguredLaunchTarget(launchTarget) &&
                    alreadyLaunchedRecoveryAttempts == 0)
                {
                    var recoveryResult = await TryRecoverFromGtsAlreadyLaunchedAsync(
                        launchTarget,
                        alreadyLaunchedWindows,
                        progress,
                        cancellationToken);
                    if (recoveryResult == GtsLoadingRecoveryResult.UiaSessionQuarantined)
                    {
                        return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                    }
                    if (recoveryResult == GtsLoadingRecoveryResult.PromptRequiresSupervision)
                    {
                        return new GtsServerLoginResult(
                            launched,
                            false,
                            false,
                            "A browser close confirmation or its exact state requires manual review. ZalmeLia preserved the current session and did not launch a replacement. Resolve the visible prompt, then use Continue Automation.",
                            launchTarget,
                            CaptureWindowEvidence());
                    }
                    // After a relaunch every piece of loader history is cleared, so the new
                    // browser's loader is judged from scratch. The static-sample count is not
                    // cleared here; the next early sample resets it unless it is Static.
                    if (recoveryResult == GtsLoadingRecoveryResult.BrowserRelaunched)
                    {
                        alreadyLaunchedRecoveryAttempts++;
                        loadingCleanRelaunchAttempts++;
                        nextLoadingRetryAfter = DateTimeOffset.Now + LoadingRetryInterval;
                        lastLoadingSignature = null;
                        firstLoadingSeenAt = null;
                        lastLoadingSeenAt = null;
                        lastLoadingChangedAt = DateTimeOffset.Now;
                        loadingStatusChangeCount = 0;
                        hasObservedLoadingStatus = false;
                        visualActivityStallDeferrals = 0;

                        // The recovery developed a fresh local browser, so its full loading grace is fully restored.
                        // Use the caller's fixed outer deadline rather than overall+launch timeout: adding those two
                        // guards inflated a stuck fresh launch to 33 minutes before the Manager could report failure.
                        if (allowDeadlineExtension)
                        {
                            // The extension is capped at absoluteDeadline, which is fixed once at
                            // entry. For example, with a 30-minute cap set at minute 0 and a
                            // relaunch at minute 28, an 8-minute fresh-launch window still ends at
                            // minute 30.
                            var extendedFreshLaunchDeadline = Min(
                                absoluteDeadline,
                                DateTimeOffset.Now + FreshLaunchTimeout);
                            // The deadline only ever moves later. An extension that would shorten
                            // it is ignored and produces no progress report.
                            if (extendedFreshLaunchDeadline > deadline)
                            {
                                deadline = extendedFreshLaunchDeadline;
                                progress?.Report("Restarted the first-page wait after closing the already-open browser session and relaunching.");
                            }
                        }

                        // Continue skips the rest of the probe, so loading detection starts on the
                        // next pass against the relaunched browser.
                        await Task.Delay(LaunchPollDelay, cancellationToken);
                        continue;
                    }
                }

                // This check is reached when the already-launched recovery did not relaunch. Like
                // that recovery, it runs only for a real local launch target and only once per
                // call.
                if (TryFindGtsFailedLaunchWindows(out var failedLaunchWindows) &&
                    IsRealLocalGtsConfiguredLaunchTarget(launchTarget) &&
                    launchFailureCleanupAttempts == 0)
                {
                    var recoveryResult = await TryRecoverFromGtsFailedLaunchAsync(
                        launchTarget,
                        failedLaunchWindows,
                        progress,
                        cancellationToken);
                    if (recoveryResult == GtsLoadingRecoveryResult.UiaSessionQuarantined)
                    {
                        return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                    }
                    if (recoveryResult == GtsLoadingRecoveryResult.PromptRequiresSupervision)
                    {
                        return new GtsServerLoginResult(
                            launched,
                            false,
                            false,
                            "The failed-launch browser close requires manual review. ZalmeLia preserved the current session and did not launch a replacement. Resolve the visible prompt, then use Continue Automation.",
                            launchTarget,
                            CaptureWindowEvidence());
                    }
                    // Same reset and extension as the already-launched relaunch, counted against
                    // the failed-launch budget.
                    if (recoveryResult == GtsLoadingRecoveryResult.BrowserRelaunched)
                    {
                        launchFailureCleanupAttempts++;
                        loadingCleanRelaunchAttempts++;
                        nextLoadingRetryAfter = DateTimeOffset.Now + LoadingRetryInterval;
                        lastLoadingSignature = null;
                        firstLoadingSeenAt = null;
                        lastLoadingSeenAt = null;
                        lastLoadingChangedAt = DateTimeOffset.Now;
                        loadingStatusChangeCount = 0;
                        hasObservedLoadingStatus = false;
                        visualActivityStallDeferrals = 0;
                        if (allowDeadlineExtension)
                        {
                            var extendedFreshLaunchDeadline = Min(
                                absoluteDeadline,
                                DateTimeOffset.Now + FreshLaunchTimeout);
                            if (extendedFreshLaunchDeadline > deadline)
                            {
                                deadline = extendedFreshLaunchDeadline;
                                progress?.Report("Restarted the first-page wait after clearing launch-failure state and relaunching.");
                            }
                        }

                        await Task.Delay(LaunchPollDelay, cancellationToken);
                        continue;
                    }
                }

                if (TryGetGtsLoadingScreen(launchTarget, out var loadingElement, out var loadingSignature))
                {
                    GtsLoadingWindowIdentity? loadingWindowIdentity = null;
                    // Without a window identity, visual sampling reports Unknown and no recovery
                    // action may be applied below.
                    if (loadingElement is not null &&
                        TryCreateGtsLoadingWindowIdentity(loadingElement, out var observedLoadingWindowIdentity))
                    {
                        loadingWindowIdentity = observedLoadingWindowIdentity;
                    }
                    // ??= keeps the first sighting across probes; only a reset sets it back to
                    // null.
                    firstLoadingSeenAt ??= now;
                    lastLoadingSeenAt = now;
                    attachedLoaderLastSeenAt = now;
                    // No status tree is healthy silence, not a Loading->Loading signature change.
                    // A visible unbundled loader can sit for several minutes while the browser finishes.
                    // Treating every 1 s UIA probe as a new "status update" and resetting the stall clock
                    // turned a healthy screen into launch-context-missing -> overall timeout.
                    var loaderStatusUnavailable = string.Equals(
                        loadingSignature,
                        "loader-status-unavailable",
                        StringComparison.Ordinal);
                    if (!loaderStatusUnavailable &&
                        !string.Equals(loadingSignature, lastLoadingSignature, StringComparison.Ordinal))
                    {
                        // Only a real text change resets the stall clock and the static-sample
                        // count. A repeated or unavailable signature leaves both running.
                        lastLoadingSignature = loadingSignature;
                        hasObservedLoadingStatus = true;
                        lastLoadingChangedAt = now;
                        loadingStatusChangeCount++;
                        consecutiveStaticLoaderSamples = 0;
                        visualActivityStallDeferrals = 0;
                        progress?.Report($"Diagnostic launch is still loading (status update {loadingStatusChangeCount}, elapsed {(now - firstLoadingSeenAt.Value).TotalSeconds:0.0}s): {TruncateForProgress(loadingSignature, 140)}");
                    }
                    else if (loaderStatusUnavailable && !hasObservedLoadingStatus && lastLoadingSignature is null)
                    {
                        // First visual of a bundled loader: anchor the diagnostic context without
                        // inventing a status update or entering the stuck-status recovery path.
                        lastLoadingSignature = loadingSignature;
                    }

                    // firstLoadingSeenAt was set just above, so Value cannot be null here.
                    var loadingVisibleFor = now - firstLoadingSeenAt.Value;
                    var brokenLoaderDetected = false;
                    // Early visual sampling covers only the window between the sampling minimum
                    // and the stall minimum; the status-stall rule takes over after that.
                    if (loadingVisibleFor >= BrokenLoaderVisualSamplingMinVisibleDuration &&
                        loadingVisibleFor < LoadingStallMinimumVisibleDuration)
                    {
                        GtsLoadingVisualActivity earlyVisual =
                            loadingWindowIdentity is null
                                ? GtsLoadingVisualActivity.Unknown
                                : await TryObserveGtsLoadingVisualActivityAsync(
                                    loadingWindowIdentity,
                                    cancellationToken).ConfigureAwait(false);
                        if (IsSensitiveUiaActionSessionQuarantined())
                        {
                            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                        }
                        // Any Active or Unknown sample breaks the run, so five consecutive Static
                        // samples are needed before a broken loader can be declared.
                        consecutiveStaticLoaderSamples = earlyVisual == GtsLoadingVisualActivity.Static
                            ? consecutiveStaticLoaderSamples + 1
                            : 0;

                        // A browser zygote that never applies the popup-loader layout can remain on
                        // a stale full-size page with responsive class names. Combine native spinner
                        // stillness with status inactivity, but only after a substantial fixed delay
                        // rather than racing the screen's legitimate late-start animation.
                        if (GtsLaunchReliabilityPolicy.ShouldRecoverStaticBrokenLoader(
                            loadingVisibleFor,
                            now - lastLoadingChangedAt,
                            consecutiveStaticLoaderSamples,
                            requiredStaticSamples: 5) &&
                            now >= nextLoadingRetryAfter)
                        {
                            brokenLoaderDetected = true;
                            progress?.Report($"Diagnostic loader appears stuck: the icon stayed static and status text did not advance for {(now - lastLoadingChangedAt).TotalSeconds:0.0}s after {loadingStatusChangeCount} observed status update(s); beginning bounded recovery.");
                        }
                    }

                    // Stuck-status needs the loader visible for the minimum duration, status
                    // frozen past the threshold, and the retry back-off elapsed.
                    var stuckStatusDetected =
                        loadingVisibleFor >= LoadingStallMinimumVisibleDuration &&
                        now - lastLoadingChangedAt >= LoadingStallRetryThreshold &&
                        now >= nextLoadingRetryAfter;
                    if (brokenLoaderDetected || stuckStatusDetected)
                    {
                        // A broken-loader detection already has five static samples, so a fresh
                        // visual check is taken only for the status-stall path.
                        if (!brokenLoaderDetected)
                        {
                            GtsLoadingVisualActivity visualActivity =
                                loadingWindowIdentity is null
                                    ? GtsLoadingVisualActivity.Unknown
                                    : await TryObserveGtsLoadingVisualActivityAsync(
                                        loadingWindowIdentity,
                                        cancellationToken).ConfigureAwait(false);
                            if (IsSensitiveUiaActionSessionQuarantined())
                            {
                                return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                            }
                            // Clock lag has been a prior GTS false positive. A frozen
                            // spinner image, especially without an observed DOM language switch, is not
                            // enough to discard the browser and token. Sustained visual motion or an
                            // unexpected visual sample remains bounded by the overall launch timeout.
                            // Unknown remains bounded too: a property-sensor failure should not keep a
                            // stuck reference screen open indefinitely or trigger unobservable recovery.
                            if (visualActivity != GtsLoadingVisualActivity.Static)
                            {
                                var deferralReason = visualActivity == GtsLoadingVisualActivity.Active
                                    ? "Diagnostic loader is still visually active; continuing to wait instead of relaunching."
                                    : "Diagnostic loader is still visible, but visual stall could not be confirmed; continuing to wait instead of relaunching.";
                                // At most two deferrals per stall. A third non-static sample falls
                                // through to recovery, so spinner motion cannot postpone recovery
                                // forever.
                                if (visualActivityStallDeferrals < 2)
                                {
                                    visualActivityStallDeferrals++;
                                    progress?.Report($"{deferralReason} Visual deferral {visualActivityStallDeferrals}/{2}; status-text progress remains authoritative.");
                                    // Continue skips the trailing poll delay; the five-second
                                    // back-off is what limits how often this path runs.
                                    nextLoadingRetryAfter = DateTimeOffset.Now.AddSeconds(5);
                                    continue;
                                }

                                progress?.Report("Diagnostic status text remained frozen through the bounded visual-activity grace period; spinner movement alone no longer counts as healthy progress.");
                            }
                        }

                        // Recovery acts on one bound window; without an identity it is deferred
                        // five seconds and retried instead of acting on an unbound window.
                        if (loadingWindowIdentity is null)
                        {
                            progress?.Report("The frozen loader could not be bound to a stable browser window identity; preserving it instead of applying an unscoped recovery action.");
                            nextLoadingRetryAfter = DateTimeOffset.Now.AddSeconds(5);
                            continue;
                        }
                        var recoveryResult = await TryRecoverFromStalledGtsLoadingAsync(
                            launchTarget,
                            loadingWindowIdentity,
                            loadingSignature!,
                            loadingCleanRelaunchAttempts,
                            loadingInPageRetryAttempts,
                            progress,
                            cancellationToken);
                        // The quarantine is checked before the result, so a quarantine raised
                        // during recovery wins even if recovery reported something else.
                        if (IsSensitiveUiaActionSessionQuarantined())
                        {
                            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                        }

                        if (recoveryResult == GtsLoadingRecoveryResult.UiaSessionQuarantined)
                        {
                            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                        }
                        if (recoveryResult == GtsLoadingRecoveryResult.PromptRequiresSupervision)
                        {
                            // No GTS work has started from a loader-owned reload prompt. Expose an
                            // explicit unknown-visible supervision boundary rather than letting a
                            // later transition be mistaken for launch/login success. Nothing in this
                            // prompt family may be clicked, closed, or used for a fresh relaunch.
                            return new GtsServerLoginResult(
                                launched,
                                false,
                                false,
                                "Browser reload-confirmation evidence was observed in the loader tree or an owner-linked top-level window, or its exact topology could not be safely ruled out. ZalmeLia preserved the loader without clicking a prompt, closing it, or relaunching. If a prompt is visible, confirm it manually, then use Continue Automation.",
                                launchTarget,
                                CaptureWindowEvidence());
                        }

                        // A recovery that did nothing backs off five seconds; a real action waits
                        // the full retry interval so the reloaded page can load.
                        var observedRecoveryAction = recoveryResult != GtsLoadingRecoveryResult.None;
                        nextLoadingRetryAfter = DateTimeOffset.Now +
                            (observedRecoveryAction ? LoadingRetryInterval : TimeSpan.FromSeconds(5));
                        if (observedRecoveryAction)
                        {
                            // Both successful recoveries restart page-load detection. Give the next
                            // first page/login the normal bounded time instead of treating the old
                            // stalled deadline as already expired. The absolute launch timeout above
                            // still prevents an unbounded retry loop.
                            if (recoveryResult == GtsLoadingRecoveryResult.InPageRetryClicked)
                            {
                                loadingInPageRetryAttempts++;

                                // An in-page retry extends the deadline only for a real local
                                // target; a relaunch below extends it whenever extension is
                                // allowed.
                                if (allowDeadlineExtension && IsRealLocalGtsConfiguredLaunchTarget(launchTarget))
                                {
                                    var extendedFreshLaunchDeadline = Min(
                                        absoluteDeadline,
                                        DateTimeOffset.Now + FreshLaunchTimeout);
                                    if (extendedFreshLaunchDeadline > deadline)
                                    {
                                        deadline = extendedFreshLaunchDeadline;
                                        progress?.Report("Restarted the first-page wait after the in-page retry reloaded the loader.");
                                    }
                                }
                            }

                            if (recoveryResult == GtsLoadingRecoveryResult.BrowserRelaunched)
                            {
                                loadingCleanRelaunchAttempts++;
                                if (allowDeadlineExtension)
                                {
                                    var extendedFreshLaunchDeadline = Min(
                                        absoluteDeadline,
                                        DateTimeOffset.Now + FreshLaunchTimeout);
                                    if (extendedFreshLaunchDeadline > deadline)
                                    {
                                        deadline = extendedFreshLaunchDeadline;
                                        progress?.Report("Restarted the first-page wait after relaunching the stalled browser load.");
                                    }
                                }
                            }

                            // Forget the failed attempt's status text so the replacement load gets a
                            // full observation window and visual-spinner sampling restarts cleanly.
                            lastLoadingSignature = null;
                            // Clearing firstLoadingSeenAt also ends any early-sampling window
                            // until the loader is seen again.
                            firstLoadingSeenAt = null;
                            lastLoadingSeenAt = null;
                            lastLoadingChangedAt = DateTimeOffset.Now;
                            loadingStatusChangeCount = 0;
                            hasObservedLoadingStatus = false;
                            consecutiveStaticLoaderSamples = 0;
                            visualActivityStallDeferrals = 0;
                        }
                    }
                }
                else
                {
                    // The resume path runs only when no loader is visible, so a half-rendered
                    // destination behind a loader is never acted on.
                    var knownAutomationResult = await TryResumeKnownAutomationStateAsync(
                        launched,
                        launchTarget,
                        deadline,
                        loginInput,
                        progress,
                        cancellationToken);
                    if (IsSensitiveUiaActionSessionQuarantined())
                    {
                        return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
                    }

                    if (knownAutomationResult is not null)
                    {
                        // A license-caution-only result is not final here; the loop waits and
                        // rescans instead of returning it.
                        if (IsLicenseCautionOnlyResult(knownAutomationResult))
                        {
                            // Login/field actions may discover a diagnostic license caution while
                            // the browser transitions from Server Login to the reference manager.
                            // Reference-state workers decide whether a library takeover is
                            // actionable; this first-page worker must instead keep waiting for the
                            // actual reference page. Reporting the caution as a fatal pre-login
                            // failure created the intermittent "say Reference, then get Server
                            // Login" shape on remote home sessions.
                            progress?.Report("License caution cleared during launch transition; continuing destination detection.");
                            await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                            continue;
                        }
                        return knownAutomationResult;
                    }

                    // Do not stop the fresh-login wait merely because a loader that ZalmeLia attached
                    // to has vanished. S/B NEO-SQL can end the loader on a DB
                    // Session Change page with focus in the GTS window; the Server Login button is below
                    // the mounted-browser region and may first become exposed on a later UIA heartbeat.
                    // Abandoning here marked the remote line Authenticating even though the virtual PC
                    // was visibly waiting for LOGIN.
                    //
                    // Reuse the same bounded destination observers rather than inventing a separate
                    // detector. If no supported session becomes visible, surrender this first-page wait
                    // after the bounded recognition grace. The caller's resumable session resolver then preserves
                    // the exact server/VPN/GTS coordinate and does not allocate a new Server Login.
                    if (!lastLoadingSeenAt.HasValue ||
                        GtsLaunchReliabilityPolicy.ShouldResetLoadingObservation(now - lastLoadingSeenAt.Value))
                    {
                        // Only a session not launched by this call can give up here. A fresh
                        // launch keeps waiting until its deadline, because
                        // attachedLoaderLastSeenAt is never cleared.
                        if (!launched && attachedLoaderLastSeenAt.HasValue &&
                            now - attachedLoaderLastSeenAt.Value >= ExistingSessionRecognitionTimeout)
                        {
                            progress?.Report("The attached loader disappeared without exposing a reviewed destination during the bounded transition grace; returning to session recognition.");
                            return null;
                        }
                        // The reset leaves attachedLoaderLastSeenAt untouched, so the recognition
                        // timeout above keeps counting from the last real sighting.
                        lastLoadingSignature = null;
                        firstLoadingSeenAt = null;
                        lastLoadingSeenAt = null;
                        lastLoadingChangedAt = now;
                        loadingStatusChangeCount = 0;
                        hasObservedLoadingStatus = false;
                        consecutiveStaticLoaderSamples = 0;
                        visualActivityStallDeferrals = 0;
                    }
                }
            }

            // Reached on passes that neither returned nor continued; the early continues above
            // apply their own delays.
            await Task.Delay(LaunchPollDelay, cancellationToken);
        }

        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
        }

        // Last-chance final focus plus one last Login-page scan before declaring
        // a timeout. If the final scan cannot finish before its ownership deadline, the resumable
        // runtime classification below still preserves whatever page actually exists.
        TryFocusAndMaximizeGtsWindow(progress);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
        }

        // The final scans get their own short budget, because the loop deadline has already
        // passed.
        var finalScanDeadline = DateTimeOffset.Now + FinalServerLoginScanTimeout;
        var finalLoginResult = await TryClickServerLoginIfVisibleAsync(
            launched,
            launchTarget,
            finalScanDeadline,
            loginInput,
            progress,
            cancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return CreateSensitiveUiaActionQuarantineResult(launched, launchTarget);
        }
        if (finalLoginResult is not null)
        {
            return finalLoginResult;
        }

        // May return null, which tells the caller to classify the session itself; a quarantine
        // raised during this scan still overrides it.
        var finalKnownState = await TryResumeKnownAutomationStateAsync(
            launched,
            launchTarget,
            finalScanDeadline,
            loginInput,
            progress,
            cancellationToken);
        return IsSensitiveUiaActionSessionQuarantined()
            ? CreateSensitiveUiaActionQuarantineResult(launched, launchTarget)
            : finalKnownState;
    }

    /// <summary>
    /// Reports whether sensitive automation must stop. This can set the quarantine as a side
    /// effect: a pending, unrevoked sensitive action found here is promoted to a permanent
    /// quarantine under the gate.
    /// </summary>
    private static bool IsSensitiveUiaActionSessionQuarantined()
    {
        lock (SensitiveUiaActionQuarantineGate)
        {
            // Once set, the flag stays non-zero for the process; nothing shown clears it.
            if (_sensitiveUiaActionQuarantined != 0)
            {
                return true;
            }

            if (_pendingSensitiveUiaAction is null)
            {
                return false;
            }

            // A worker can abandon its await before the click/checkbox callback has crossed the
            // native production boundary. Once ordered admission revokes a real lease, quarantining
            // must not discard a later command's valid read capability merely because an already
            // revoked entry awaits its epoch-guarded cleanup. If cleanup runs first, exact identity
            // checks make these calls no-ops.
            if (_pendingSensitiveUiaAction.DispatchLease.WasRevokedBeforeDispatch)
            {
                return false;
            }

            SetSensitiveUiaActionQuarantineLocked(
                _pendingSensitiveUiaAction,
                "A second GTS automation operation was refused while a sensitive cross-process UI Automation action was still unresolved.");
            return true;
        }
    }
    /// <summary>
    /// Broader than the quarantine test: a pending action or a conflicting operation also makes the
    /// session unavailable, without setting the quarantine.
    /// </summary>
    private static bool IsSensitiveUiaActionSessionUnavailable()
    {
        lock (SensitiveUiaActionQuarantineGate)
        {
            return _sensitiveUiaActionQuarantined != 0 || _pendingSensitiveUiaAction is not null || HasConflictingGtsAutomationOperationLocked();
        }
    }
    private static bool IsCurrentGtsAutomationOperationOwnerLocked()
    {
        // The current operation is read from CurrentGtsAutomationOperation, so a caller outside
        // the owning flow never counts as the owner.
        var current = CurrentGtsAutomationOperation.Value;
        return current is not null && current.IsActive;
    }
    private static bool HasConflictingGtsAutomationOperationLocked()
    {
        // Conflict rules: draining readers always conflict. Held leases conflict when the caller
        // is not the active owner, when more than one lease is held, or when the owner has a
        // mutation in flight and this thread is not inside a mutation boundary. The owner check
        // runs first, which keeps the null-forgiving read of Value from running when no owner
        // exists.
        return _drainingModuleReadWorkers > 0 ||
            (_activeGtsAutomationOperationLeases > 0 &&
                (!IsCurrentGtsAutomationOperationOwnerLocked() ||
                    _activeGtsAutomationOperationLeases > 1 ||
                    (CurrentGtsAutomationOperation.Value!.ActiveMutationCount > 0 &&
                        _currentThreadGtsMutationBoundaryDepth == 0)));
    }

    /// Coordinator-owned admission barrier for the visible UIA cursor.
    public bool IsUiaAutomationSessionUnavailable => IsSensitiveUiaActionSessionUnavailable();

    /// Owner-local worker task obtained atomically with UIA lease admission/registration.
    public Task PendingUiaReadDrainCompletion
    {
        get
        {
            lock (SensitiveUiaActionQuarantineGate)
            {
                // The values are copied under the lock, so the returned task covers only drains
                // registered at the moment of the call.
                return Task.WhenAll(PendingModuleReadDrains.Values.ToArray());
            }
        }
    }

    /// Coordinator-visible UIA worker drain state. Unlike quarantine, this never strands a resumable
    /// page: the backed-off worker releases its source-epoch lease within its fixed delay.
    public bool IsUiaAutomationReadDraining
    {
        get
        {
            lock (SensitiveUiaActionQuarantineGate)
            {
                return _drainingModuleReadWorkers > 0;
            }
        }
    }

    /// Exposed for callers that can surface session health without polling enterprise runtime probes.
    public bool IsUiaAutomationSessionQuarantined => IsSensitiveUiaActionSessionQuarantined();

    /// Operator-visible reason when cross-process UIA reentrancy has been isolated.
    public string? UiaAutomationSessionQuarantineReason
    {
        get
        {
            // This check can itself set the quarantine, so reading the reason may change the
            // session state.
            if (!IsSensitiveUiaActionSessionQuarantined())
            {
                return null;
            }

            return GetSensitiveUiaActionQuarantineMessage();
        }
    }

    private static string GetSensitiveUiaActionQuarantineMessage()
    {
        lock (SensitiveUiaActionQuarantineGate)
        {
            // An empty or whitespace reason falls back to the generic unknown-outcome text.
            var reason = string.IsNullOrWhiteSpace(_sensitiveUiaActionQuarantineReason)
                ? "A sensitive cross-process UI Automation action has an unknown outcome."
                : _sensitiveUiaActionQuarantineReason;
            return reason +
                " This ZalmeLia process is quarantined so the pending action cannot overlap another GTS action. Preserve the current browser state and restart ZalmeLia before resuming automation.";
        }
    }

    private static GtsServerLoginResult CreateSensitiveUiaActionQuarantineResult(bool launched, string? launchTarget)
    {
        var message = GetSensitiveUiaActionQuarantineMessage();
        return new GtsServerLoginResult(
            launched,
            false,
            false,
            message,
            launchTarget,
            new Dictionary<string, string?>
            {
                ["uiaSessionQuarantined"] = bool.TrueString,
                ["quarantineReason"] = message
            });
    }

    internal static bool ShouldRefuseUiaAutomationExecution()
    {
        // Uses the promoting check, so asking whether to refuse can turn a pending sensitive
        // action into a quarantine.
        return IsSensitiveUiaActionSessionQuarantined();
    }

    internal static GtsWorkflowStepExecutionOutcome CreateSensitiveUiaActionQuarantineStepOutcome()
    {
        return new GtsWorkflowStepExecutionOutcome(
            GtsWorkflowStepExecutionStatus.Failed,
            GetSensitiveUiaActionQuarantineMessage(),
            new Dictionary<string, string?>
            {
                ["driver"] = "uia",
                ["quarantined"] = bool.TrueString
            });
    }
}
