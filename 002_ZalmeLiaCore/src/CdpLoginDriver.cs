/*
 * Pushes a login through its server-login, credential, MFA-method and code screens by polling
 * pages through a PlaywrightDriverClient, classifying each page and acting once per screen. The
 * run ends at a post-login screen, an MFA wait timeout, a stall, cancellation, or the overall
 * deadline. DriveLoginAsync keeps all per-run state in locals: one-shot flags, timers for loader
 * stalls and code waits, and a single outstanding dealer code request. Helpers reach pages through
 * ordered lists of URL fragments and titles, and RunGuardedMutationAsync checks for cancellation
 * or stop before and after every page change. Loader screens are tracked by a status signature;
 * when it stops changing, recovery clicks a retry link, then reloads, and turns indeterminate
 * worker outcomes into cancellation.
 */
using ZalmeLia.Core;

namespace ZalmeLia.Core;

/// <summary>
/// Drives the GTS login flow entirely over the Chrome DevTools Protocol path (the Node
/// Playwright worker connected back to the app-launched real Chrome). Instead of clicking and
/// typing through desktop UI Automation, every action goes straight to the live page. Unlike the
/// UIA path, a CDP attach genuinely isolates this browser session from any other.
/// <para>
/// The core is a generic observe-act loop: look at the current page, decide which workflow
/// screen it is on, act once, and repeat until MFA is reached (or home, a checkpoint, or the
/// timeout). Driving the loop off the <i>current page</i>, rather than a hard-coded script,
/// means dialogs and extra interstitials between screens simply classify as their own screen
/// and get handled instead of stacking up as unclicked modals.
/// </para>
/// </summary>
public sealed class CdpLoginDriver
{
    /// <summary>
    /// Optional source of one-time codes. When null, both the email MFA path and the dealer SMS
    /// path just wait for the user to type the code. When it also implements
    /// IMfaCodeRequestCoordinator, dealer requests are prepared and later completed through that
    /// interface.
    /// </summary>
    private readonly IMfaCodeProvider? _mfaCodeProvider;
    /// <summary>
    /// Submitted only when the MFA prompt's URL is a loopback host on port 35005, as checked by
    /// IsLocalMockUrl.
    /// </summary>
    internal const string LocalMockMfaCode = "123456";

    // Consecutive polls on an unchanging screen before we decide the loop has stalled and stop
    // early so the operator can take over manually.
    private const int StallThreshold = 40;

    /// <summary>
    /// Signature is the last canonical loader status seen, and LastProgressAt is when that
    /// signature first appeared. CurrentObservationAuthoritative records whether the latest loader
    /// observation produced a signature at all. The default value (null, null, false) means no
    /// loader is being tracked, and HasLoadingStalled returns false for it.
    /// </summary>
    internal readonly record struct LoadingProgressState(
        string? Signature,
        DateTimeOffset? LastProgressAt,
        bool CurrentObservationAuthoritative);

    /// <summary>
    /// Used when the caller passes no timeout. With a 400 ms pause, the stall limit of 40 repeats
    /// on one screen needs about 41 extra polls, so at least roughly 16 seconds of pauses plus
    /// observation time.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(8);
    /// <summary>
    /// Pause between loop iterations, and also between polls inside the wait helpers and after a
    /// cleared Edge prompt.
    /// </summary>
    private static readonly TimeSpan StepPause = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Bound on WaitForLeaveAsync. When it expires, that helper returns without error and the main
    /// loop simply observes again.
    /// </summary>
    private static readonly TimeSpan TransitionTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long a loader signature must stay unchanged, while still readable, before recovery is
    /// attempted.
    /// </summary>
    private static readonly TimeSpan LoadingRetryGrace = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between two recovery attempts. The comparison is strict, so a recovery 25 s
    /// after the last one is not yet allowed.
    /// </summary>
    private static readonly TimeSpan LoadingRetryInterval = TimeSpan.FromSeconds(25);
    /// <summary>
    /// How long RecoverLoadingScreenAsync watches for progress after its retry click before falling
    /// back to a reload.
    /// </summary>
    private static readonly TimeSpan LoadingRetryPostconditionTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Measured separately for the email prompt and the dealer code prompt, each from the first
    /// poll that saw that prompt.
    /// </summary>
    private static readonly TimeSpan MfaWaitTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Gap between mailbox lookups on the email MFA path. The dealer SMS path polls its provider
    /// once per second instead.
    /// </summary>
    private static readonly TimeSpan MfaEmailPollDelay = TimeSpan.FromSeconds(8);

    public CdpLoginDriver(IMfaCodeProvider? mfaCodeProvider = null)
    {
        _mfaCodeProvider = mfaCodeProvider;
    }

    /// <summary>
    /// Returns RequiresUser false only when a post-login screen is reached. Code-wait timeouts
    /// return ReachedMfaCodeEntry true with RequiresUser true; a stall or the deadline returns
    /// false and true. Cancellation, a shouldStop request or an indeterminate loader recovery leave
    /// as OperationCanceledException rather than as a result.
    /// </summary>
    public async Task<CdpLoginResult> DriveLoginAsync(
        PlaywrightDriverClient client,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        Func<bool>? shouldStop = null)
    {
        // Checked only at the top of each iteration, so a wait already in progress (up to 20 s, or
        // a provider call) can run past it.
        var deadline = DateTimeOffset.Now + (timeout ?? DefaultTimeout);
        // These one-shot flags are set only after their actions succeed. From then on the matching
        // screen is only waited on and never acted on again, and the flags are copied into every
        // result.
        var serverLoginClicked = false;
        var credentialsSubmitted = false;
        var mfaMethodContinued = false;
        // Dealer-set: whether we have clicked the 'Click here for SET Login' link on login.html.
        var dealerSetLinkClicked = false;
        // Set after the Text method is clicked, so the method page is never clicked twice.
        var dealerTextMethodClicked = false;
        // Start of the dealer code wait. Being non-null also makes a later successful result
        // report ReachedMfaCodeEntry.
        DateTimeOffset? dealerCodePromptSince = null;
        // MinValue lets the first dealer lookup run at once; later lookups are throttled to one
        // per second.
        var nextDealerCodeLookupAt = DateTimeOffset.MinValue;
        // Created once per run and reused, so phone preparation, lookups and completion all refer
        // to the same request. It is completed before every return and again in the finally block.
        MfaCodeRequest? dealerCodeRequest = null;
        // After one provider exception, no further dealer lookups are made and only manual entry
        // remains.
        var dealerCodeLookupFailed = false;
        // lastScreen and sameScreenCount drive stall detection. lastScreen is also the screen
        // reported when the deadline expires.
        var lastScreen = GtsWorkflowScreen.Unknown;
        var sameScreenCount = 0;
        // Reset to default whenever a non-loader page is seen.
        var loadingProgress = default(LoadingProgressState);
        // Null until the first recovery, which lets the first stall trigger recovery without
        // waiting for an interval.
        DateTimeOffset? lastLoadingRecovery = null;
        // First time the email MFA prompt was seen. It starts the five-minute wait and marks
        // ReachedMfaCodeEntry on success.
        DateTimeOffset? mfaPromptSince = null;
        // Set when the email-method Continue is clicked. It becomes the lower bound that mailbox
        // lookups use for a fresh code.
        DateTimeOffset? mfaEmailRequestedAt = null;
        // Mailbox lookups share the same throttle-time, counter and failure-latch pattern as the
        // dealer path.
        var nextMfaEmailLookupAt = DateTimeOffset.MinValue;
        var mfaEmailLookupAttempt = 0;
        var mfaEmailLookupFailed = false;

        // The finally block completes the dealer code request on every exit path, including thrown
        // exceptions and cancellation.
        try
        {
            while (DateTimeOffset.Now < deadline)
            {
            // Checked first so a stop request is honoured before any page is touched.
            ThrowIfStopped(shouldStop, cancellationToken);

            // Every SSO tab the ClickAsync path opens gets tried - a single failed observe is not
            // proof the login window is gone; a still-visible but transiently unresponsive page
            // used to be able to end the whole run, which a later verbose probe then mistook for
            // "already signed in" from.
            await TryAllowEdgeExternalAppAccessPromptAsync(client, progress, "CDP login", cancellationToken, shouldStop);
            // The first tab in ObserveRelevantAsync's order that answers is the one classified
            // this iteration.
            var observation = await ObserveRelevantAsync(client, cancellationToken);
            ThrowIfStopped(shouldStop, cancellationToken);
            // No listed tab answered. The loop pauses and retries without touching the stall
            // counter, so unreachable pages never count as a stall.
            if (observation is null)
            {
                await Task.Delay(StepPause, cancellationToken);
                continue;
            }

            // The screen is classified before the loader check, but loader pages skip all screen
            // handling.
            var screen = ClassifyScreen(observation.Url, observation.VisibleText);
            var isLaunchLoading = IsLaunchLoading(observation.VisibleText);
            // The URL is cut to scheme, host and path and the text is reduced to its length, so
            // credentials, query tokens and codes stay out of progress messages.
            progress?.Report($"CDP login: detected {screen} url={RedactUrlForProgress(observation.Url)} {DescribeVisibleTextForProgress(observation.VisibleText)}");

            if (isLaunchLoading)
            {
                // One timestamp is used for both the state update and the stall check, so the two
                // cannot disagree.
                var observedAt = DateTimeOffset.Now;
                var previousProgress = loadingProgress;
                // Example: loader text gives signature A at 10:00:00 and the same A at 10:00:30,
                // so the state is stalled (30 s elapsed, at least the grace). If signature B
                // appears at 10:00:20 instead, LastProgressAt moves to 10:00:20 and the stall
                // clock restarts.
                loadingProgress = ObserveLoadingProgress(loadingProgress, observation.VisibleText, observedAt);
                // Only logs when both the old and new signatures exist and differ. The first
                // sighting of a loader logs nothing.
                if (previousProgress.Signature is not null &&
                    loadingProgress.Signature is not null &&
                    !string.Equals(previousProgress.Signature, loadingProgress.Signature, StringComparison.Ordinal))
                {
                    progress?.Report($"CDP login: diagnostic loader status advanced to {loadingProgress.Signature}; resetting the stalled-loader timer.");
                }

                // Example: stalled at 10:00:30, so recovery runs then. Another stall seen at
                // 10:00:50 waits, because only 20 s have passed. The next attempt can happen after
                // 10:00:55.
                if (HasLoadingStalled(loadingProgress, observedAt, LoadingRetryGrace) &&
                    (lastLoadingRecovery is null || DateTimeOffset.Now - lastLoadingRecovery.Value > LoadingRetryInterval))
                {
                    // Recorded before the attempt, so an attempt that fails quietly or runs long
                    // still delays the next one by the interval.
                    lastLoadingRecovery = DateTimeOffset.Now;
                    // This call sits outside the loop's error handler. Any exception it raises,
                    // including the OperationCanceledException it uses for indeterminate outcomes,
                    // leaves DriveLoginAsync.
                    await RecoverLoadingScreenAsync(client, loadingProgress.Signature, progress, cancellationToken, shouldStop);
                }

                await Task.Delay(StepPause, cancellationToken);
                continue;
            }

            // Any non-loader page clears loader tracking, so a later loader starts a fresh grace
            // period.
            loadingProgress = default;

            // Dealer screens are checked before the generic screens. A page that is not a dealer
            // screen falls through to the consultant handling below.
            if (loginInput.LoginKind == SelrozoLoginKind.DealerSet)
            {
                var dealerScreen = ClassifyDealerScreen(observation.Url, observation.VisibleText);
                if (dealerScreen == DealerLoginScreen.SetLoginLink)
                {
                    // If the link click throws, the exception leaves DriveLoginAsync, because the
                    // dealer branch is outside the loop's error handler.
                    if (!dealerSetLinkClicked)
                    {
                        await ClickSsoAsync(client, "a:has-text(\"Click here for SET Login\")", "SET Login link", cancellationToken, shouldStop);
                        dealerSetLinkClicked = true;
                        progress?.Report("CDP login: dealer flow - clicked 'Click here for SET Login'.");
                    }

                    // lastScreen is set to a generic value for reporting only. Dealer branches
                    // continue before the stall counter is updated, so they never count toward a
                    // stall; they end only through the code timeout, a later screen or the
                    // deadline.
                    lastScreen = GtsWorkflowScreen.UsernameEntry;
                    await Task.Delay(StepPause, cancellationToken);
                    continue;
                }

                if (dealerScreen == DealerLoginScreen.SetPasswordEntry)
                {
                    if (!credentialsSubmitted)
                    {
                        // The username check only produces a warning, since this page only asks
                        // for the password.
                        if (!observation.VisibleText.Contains(loginInput.Username, StringComparison.OrdinalIgnoreCase))
                        {
                            progress?.Report("CDP login: dealer flow - the account shown does not visibly match the saved username; continuing.");
                        }

                        // Shares credentialsSubmitted with the consultant path, so a generic
                        // UsernameEntry or PasswordEntry page seen later will not submit again.
                        await FillSsoAsync(client, "#i0118", loginInput.Password, "dealer password", cancellationToken, shouldStop);
                        await ClickSsoAsync(client, "#idSIButton9", "Sign in", cancellationToken, shouldStop);
                        credentialsSubmitted = true;
                        progress?.Report("CDP login: dealer flow - submitted the SET password.");
                        // Waits up to 20 s for the observed URL to stop containing "set-password"
                        // before polling resumes.
                        await WaitForLeaveAsync(client, "set-password", cancellationToken, shouldStop);
                    }

                    lastScreen = GtsWorkflowScreen.PasswordEntry;
                    await Task.Delay(StepPause, cancellationToken);
                    continue;
                }

                if (dealerScreen == DealerLoginScreen.SetMethodSelection)
                {
                    if (!dealerTextMethodClicked)
                    {
                        // Created on the method page with a hint taken from the visible "Text…"
                        // option, so the later code prompt reuses this request instead of creating
                        // one without a hint.
                        if (dealerCodeRequest is null)
                        {
                            dealerCodeRequest = MfaCodeRequest.CreateSms(
                                DateTimeOffset.Now,
                                accountHint: ExtractDealerSmsHint(observation.VisibleText));
                        }

                        // Paired phones get up to 30 s to acknowledge before Text is clicked, so
                        // the SMS is requested only after the receivers have been asked to get
                        // ready.
                        await PrepareDealerCodeRequestAsync(dealerCodeRequest, TimeSpan.FromSeconds(30), progress, cancellationToken, shouldStop);
                        await ClickSsoAsync(client, "button:has-text(\"Text\")", "Text verification method", cancellationToken, shouldStop);
                        dealerTextMethodClicked = true;
                        progress?.Report("CDP login: dealer flow - requested the SMS verification code.");
                        await WaitForLeaveAsync(client, "set-verify", cancellationToken, shouldStop);
                    }

                    lastScreen = GtsWorkflowScreen.MfaEmailDelivery;
                    await Task.Delay(StepPause, cancellationToken);
                    continue;
                }

                if (dealerScreen == DealerLoginScreen.SetCodePrompt)
                {
                    // The first sighting starts the wait clock. If the method page was never seen,
                    // a request without a hint is created, and readiness is requested with zero
                    // wait because the SMS may already be on its way.
                    if (dealerCodePromptSince is null)
                    {
                        dealerCodePromptSince = DateTimeOffset.Now;
                        dealerCodeRequest ??= MfaCodeRequest.CreateSms(dealerCodePromptSince.Value);
                        await PrepareDealerCodeRequestAsync(dealerCodeRequest, TimeSpan.Zero, progress, cancellationToken, shouldStop);
                        progress?.Report(_mfaCodeProvider is null
                            ? "CDP login: dealer flow - verification code required. Enter it in the browser; automation resumes automatically."
                            : "CDP login: dealer flow - verification code required. Waiting for a paired phone; manual entry remains available.");
                    }
                    else if (DateTimeOffset.Now - dealerCodePromptSince.Value > MfaWaitTimeout)
                    {
                        // The dealer wait timing out is still reported as having reached code
                        // entry, with manual takeover, like the email MFA timeout. The outstanding request is
                        // released first.
                        CompleteDealerCodeRequest(dealerCodeRequest);
                        return new CdpLoginResult(
                            serverLoginClicked,
                            credentialsSubmitted,
                            mfaMethodContinued,
                            ReachedMfaCodeEntry: true,
                            RequiresUser: true,
                            GtsWorkflowScreen.MfaCodePrompt,
                            "Dealer verification code was not entered within the wait window; finish login manually.");
                    }

                    // A lookup needs four things: no earlier provider failure, a provider, a
                    // request, and the one-second throttle to have passed.
                    if (!dealerCodeLookupFailed &&
                        _mfaCodeProvider is not null &&
                        dealerCodeRequest is not null &&
                        DateTimeOffset.Now >= nextDealerCodeLookupAt)
                    {
                        // Set before the call, so even a slow or empty lookup waits one second
                        // before the next one.
                        nextDealerCodeLookupAt = DateTimeOffset.Now.AddSeconds(1);
                        try
                        {
                            // A null result means no code has arrived yet; the branch falls
                            // through and polls again on a later iteration.
                            var codeResult = await _mfaCodeProvider.TryGetLatestCodeAsync(dealerCodeRequest, cancellationToken);
                            if (codeResult is not null)
                            {
                                // After submitting, the request is completed and the loop
                                // continues past the lastScreen update. The next poll then
                                // classifies whatever page follows.
                                await FillSsoAsync(client, "#idTxtBx_SAOTCC_OTC", codeResult.Code, "dealer verification code", cancellationToken, shouldStop);
                                await ClickSsoAsync(client, "#idSubmit_SAOTCC_Continue", "Verify dealer code", cancellationToken, shouldStop);
                                CompleteDealerCodeRequest(dealerCodeRequest);
                                progress?.Report($"CDP login: dealer flow - submitted a fresh verification code from {codeResult.SourceDescription} received at {codeResult.ReceivedAt.LocalDateTime:t}.");
                                await WaitForLeaveAsync(client, "set-code", cancellationToken, shouldStop);
                                await Task.Delay(StepPause, cancellationToken);
                                continue;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Latched, so one broken source does not produce an error message on
                            // every one-second poll.
                            dealerCodeLookupFailed = true;
                            progress?.Report($"CDP login: dealer flow - the configured MFA source failed ({ex.Message}); enter the code manually.");
                        }
                    }

                    lastScreen = GtsWorkflowScreen.MfaCodePrompt;
                    await Task.Delay(StepPause, cancellationToken);
                    continue;
                }
            }

            // MFA is the terminal autonomous destination for the login phase: stop as soon as the
            // tabs screen is the active CDP page. In local mock mode, submit the deterministic
            // simulator code first so the diagnostic harness can validate the login path.
            if (screen == GtsWorkflowScreen.MfaCodePrompt)
            {
                // True only on the first poll that sees the prompt; later polls reuse the original
                // start time.
                var startedWaitingForCode = mfaPromptSince is null;
                mfaPromptSince ??= DateTimeOffset.Now;

                // Mock pages get the fixed code on every sighting, bypassing both the provider and
                // the wait timeout.
                if (IsLocalMockUrl(observation.Url))
                {
                    await FillSsoAsync(client, "#idToken1", LocalMockMfaCode, "Simulator MFA code", cancellationToken, shouldStop);
                    await ClickSsoAsync(client, "#loginButton_0", "Submit MFA code", cancellationToken, shouldStop);
                    progress?.Report("CDP login: entered the simulator MFA code.");
                    // Waits for the observed URL to drop "mfa-code.html" so the same prompt is not
                    // filled again on the next poll.
                    await WaitForLeaveAsync(client, "mfa-code.html", cancellationToken, shouldStop);
                    await Task.Delay(StepPause, cancellationToken);
                    continue;
                }

                // The timeout check sits in the else branch, so it never fires on the first
                // sighting. It uses a strict comparison, so exactly five minutes does not end the
                // wait.
                if (startedWaitingForCode)
                {
                    progress?.Report(_mfaCodeProvider is null
                        ? "CDP login: reached MFA - enter the one-time code in the browser; automation resumes automatically."
                        : "CDP login: reached MFA - watching the saved mailbox for a fresh MFA code.");
                }
                else if (DateTimeOffset.Now - mfaPromptSince.Value > MfaWaitTimeout)
                {
                    return new CdpLoginResult(
                        serverLoginClicked,
                        credentialsSubmitted,
                        mfaMethodContinued,
                        ReachedMfaCodeEntry: true,
                        RequiresUser: true,
                        screen,
                        "MFA one-time code was not entered within the wait window; finish login manually.");
                }

                // The provider is asked at most once every 8 seconds, and never again after a
                // failure.
                if (_mfaCodeProvider is not null &&
                    !mfaEmailLookupFailed &&
                    DateTimeOffset.Now >= nextMfaEmailLookupAt)
                {
                    // Scheduled before the lookup, so a failed or empty lookup still waits the
                    // full delay.
                    nextMfaEmailLookupAt = DateTimeOffset.Now.Add(MfaEmailPollDelay);
                    mfaEmailLookupAttempt++;
                    // Fresh means at or after RequestedAt. If Continue was clicked this run, that
                    // click time is used; otherwise two minutes before the prompt was first seen.
                    // Example: prompt first seen at 10:05:00 with no Continue click gives
                    // 10:03:00, so a code sent shortly before the prompt is detected still
                    // qualifies.
                    var request = new MfaCodeRequest(
                        RequestedAt: mfaEmailRequestedAt ?? mfaPromptSince.Value.Subtract(TimeSpan.FromMinutes(2)));
                    progress?.Report($"CDP login: MFA mailbox check {mfaEmailLookupAttempt} looking for a fresh MFA code.");
                    try
                    {
                        var codeResult = await _mfaCodeProvider.TryGetLatestCodeAsync(
                            request,
                            cancellationToken);
                        // Same as the dealer path: fill, submit, wait to leave the prompt, then
                        // reclassify on the next iteration.
                        if (codeResult is not null)
                        {
                            await FillSsoAsync(client, "#idToken1", codeResult.Code, "Email MFA code", cancellationToken, shouldStop);
                            await ClickSsoAsync(client, "#loginButton_0", "Submit MFA code", cancellationToken, shouldStop);
                            progress?.Report($"CDP login: submitted a fresh MFA code from {codeResult.SourceDescription} received at {codeResult.ReceivedAt.LocalDateTime:t}.");
                            await WaitForLeaveAsync(client, "mfa-code.html", cancellationToken, shouldStop);
                            await Task.Delay(StepPause, cancellationToken);
                            continue;
                        }

                        progress?.Report($"CDP login: MFA mailbox check {mfaEmailLookupAttempt} found no fresh matching MFA code; checking again in {(int)MfaEmailPollDelay.TotalSeconds} seconds.");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // After this, mailbox lookups stop and the user must type the code; the
                        // wait timeout still applies.
                        mfaEmailLookupFailed = true;
                        progress?.Report($"CDP login: could not read the saved MFA mailbox ({ex.Message}); continue by entering the code manually.");
                    }
                }

                // The MFA branch continues before the stall counter, so waiting on the code never
                // counts as a stall.
                lastScreen = screen;
                await Task.Delay(StepPause, cancellationToken);
                continue;
            }

            // Unknown pages never count, and any change of screen resets the count to 0. Example:
            // MainMenu is handled below, but UsernameEntry seen 42 times in a row reaches 41,
            // which exceeds 40 and ends the run.
            sameScreenCount = screen != GtsWorkflowScreen.Unknown && screen == lastScreen ? sameScreenCount + 1 : 0;
            lastScreen = screen;
            if (sameScreenCount > StallThreshold)
            {
                // The dealer request is released before returning; the finally block then calls
                // the same method again.
                CompleteDealerCodeRequest(dealerCodeRequest);
                return new CdpLoginResult(
                    serverLoginClicked,
                    credentialsSubmitted,
                    mfaMethodContinued,
                    ReachedMfaCodeEntry: false,
                    RequiresUser: true,
                    screen,
                    $"CDP login stalled on {screen}; manual takeover required.");
            }

            // Errors other than cancellation are reported and retried on the next poll. Each
            // one-shot flag is set only after its action succeeds, so a failed step repeats.
            try
            {
                switch (screen)
                {
                    case GtsWorkflowScreen.ServerLogin:
                        if (!serverLoginClicked)
                        {
                            // Country and login-type selects are set first. Failures there are
                            // reported and do not stop the Server Login click.
                            await EnsureStartPageSelectionsAsync(client, loginInput.LoginKind, progress, cancellationToken, shouldStop);
                            // Clicks a button or a link labelled Server Login on the page whose
                            // URL contains "GetResource/gts".
                            await RunGuardedMutationAsync(
                                () => client.ClickAsync(
                                    "button:has-text(\"Server Login\"), a:has-text(\"Server Login\")",
                                    "GetResource/gts",
                                    label: "Server Login",
                                    cancellationToken: cancellationToken),
                                shouldStop,
                                cancellationToken);
                            progress?.Report("CDP login: clicked Server Login; waiting for the sign-in window.");
                            // If no auth page appears within 20 s, the exception is caught below
                            // and serverLoginClicked stays false, so the next ServerLogin poll
                            // repeats the selections and the click.
                            await WaitForSsoLaunchAsync(client, cancellationToken, shouldStop);
                            serverLoginClicked = true;
                        }
                        break;

                    // Both screens go through the same form: username, then password, then Log In.
                    // This works whichever of the two fields the classifier saw first.
                    case GtsWorkflowScreen.UsernameEntry:
                    case GtsWorkflowScreen.PasswordEntry:
                        if (!credentialsSubmitted)
                        {
                            await FillSsoAsync(client, "#idToken1", loginInput.Username, "username", cancellationToken, shouldStop);
                            await FillSsoAsync(client, "#idToken2", loginInput.Password, "password", cancellationToken, shouldStop);
                            await ClickSsoAsync(client, "#loginButton_0", "Log In", cancellationToken, shouldStop);
                            credentialsSubmitted = true;
                            progress?.Report("CDP login: submitted sign-in credentials.");
                            // Waits until the observed URL no longer contains "login.html", or the
                            // tab closes, or 20 s pass.
                            await WaitForLeaveAsync(client, "login.html", cancellationToken, shouldStop);
                        }
                        break;

                    case GtsWorkflowScreen.MfaEmailDelivery:
                        if (!mfaMethodContinued)
                        {
                            // The time is recorded before the click, so an email sent in reply to
                            // it is at or after RequestedAt.
                            mfaEmailRequestedAt = DateTimeOffset.Now;
                            await ClickSsoAsync(client, "#loginButton_0", "Continue MFA email", cancellationToken, shouldStop);
                            mfaMethodContinued = true;
                            progress?.Report("CDP login: chose the email MFA method and continued.");
                            await WaitForLeaveAsync(client, "mfa.html", cancellationToken, shouldStop);
                        }
                        break;

                    // Any of these screens means login has finished. ReachedMfaCodeEntry records
                    // whether either code prompt was seen during this run.
                    case GtsWorkflowScreen.LicenseCaution:
                    case GtsWorkflowScreen.UserInformationUnavailablePrompt:
                    case GtsWorkflowScreen.UserConfiguration:
                    case GtsWorkflowScreen.ConnectToVehicle:
                    case GtsWorkflowScreen.VehicleConnection:
                    case GtsWorkflowScreen.MainMenu:
                    case GtsWorkflowScreen.HealthCheckReusePrompt:
                    case GtsWorkflowScreen.RobCollectionFailurePrompt:
                        CompleteDealerCodeRequest(dealerCodeRequest);
                        return new CdpLoginResult(
                            serverLoginClicked,
                            credentialsSubmitted,
                            mfaMethodContinued,
                            ReachedMfaCodeEntry: mfaPromptSince is not null || dealerCodePromptSince is not null,
                            RequiresUser: false,
                            screen,
                            $"Login complete; reached {screen}.");

                    // MfaCodePrompt is handled above and continues before reaching here, so only
                    // the other four screens arrive at this no-op case.
                    case GtsWorkflowScreen.MfaCodePrompt:
                    case GtsWorkflowScreen.VehicleVinWizard:
                    case GtsWorkflowScreen.BatteryVoltageLowWizard:
                    case GtsWorkflowScreen.HealthCheckCompletionPrompt:
                    case GtsWorkflowScreen.HealthCheckResult:
                        break; // requires manual handling, or not part of the login phase
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The message carries the screen and the exception text only. The loop goes on to
                // its normal pause.
                progress?.Report($"CDP login: recoverable error on {screen}: {ex.Message}");
            }

            await Task.Delay(StepPause, cancellationToken);
            }
        }
        finally
        {
            CompleteDealerCodeRequest(dealerCodeRequest);
        }

        // Reached only when the deadline passes inside the loop. It reports the last classified
        // screen, which may be a dealer or MFA screen assigned above.
        return new CdpLoginResult(
            serverLoginClicked,
            credentialsSubmitted,
            mfaMethodContinued,
            ReachedMfaCodeEntry: false,
            RequiresUser: true,
            lastScreen,
            "CDP login did not reach MFA / home before timeout.");
    }

    /// <summary>
    /// Does nothing unless the provider also coordinates requests. The readiness result is only
    /// reported and never changes the login flow.
    /// </summary>
    private async Task PrepareDealerCodeRequestAsync(
        MfaCodeRequest? request,
        TimeSpan readinessTimeout,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop)
    {
        ThrowIfStopped(shouldStop, cancellationToken);
        // A plain code provider has nothing to prepare, so the method returns before any message
        // is reported.
        if (_mfaCodeProvider is not IMfaCodeRequestCoordinator coordinator)
        {
            return;
        }

        progress?.Report("CDP login: dealer flow - asking paired phones to prepare for the SMS code.");
        // Waits up to readinessTimeout for a paired phone to acknowledge. A zero timeout is passed
        // once the code prompt is already showing.
        var ready = await coordinator.PrepareForCodeAsync(request!, readinessTimeout, cancellationToken);
        ThrowIfStopped(shouldStop, cancellationToken);
        progress?.Report(ready
            ? "CDP login: dealer flow - a paired phone is ready."
            : "CDP login: dealer flow - no phone acknowledged in time; manual entry remains available.");
    }

    /// <summary>
    /// A null request, an empty RequestId or a provider that is not a coordinator makes this a
    /// no-op, so it can be called on every exit path.
    /// </summary>
    private void CompleteDealerCodeRequest(MfaCodeRequest? request)
    {
        if (!string.IsNullOrEmpty(request?.RequestId) &&
            _mfaCodeProvider is IMfaCodeRequestCoordinator coordinator)
        {
            coordinator.CompleteCodeRequest(request.RequestId);
        }
    }

    /// <summary>
    /// Returns the first trimmed, non-empty line that starts with "Text" (case-insensitive), cut to
    /// 64 characters. Example: a 70-character matching line returns its first 64 characters; null
    /// text or no matching line returns null.
    /// </summary>
    private static string? ExtractDealerSmsHint(string? visibleText)
    {
        var lines = visibleText?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        foreach (var line in lines)
        {
            if (!line.StartsWith("Text", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return line.Length <= 64 ? line : line[..64];
        }

        return null;
    }

    /// <summary>
    /// Sets the two purely cosmetic Server Login selects (country + login type) on the start page,
    /// so all later pages reflect the real selection (the ISO page greets by country; the
    /// Conversion page labels dealers by login type). Both defaults already match the consultant
    /// flow, so this only matters for dealer runs, but it keeps the flow correct no matter what the
    /// GTS session remembers. Best-effort: a failure (for example the page has no such select)
    /// must never block the login itself.
    /// </summary>
    private static async Task EnsureStartPageSelectionsAsync(
        PlaywrightDriverClient client,
        SelrozoLoginKind loginKind,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop)
    {
        // Country is always set to the same value. Login type depends on loginKind. Each select is
        // attempted independently, so a failure on the first does not skip the second.
        await TrySelectStartPageOptionAsync(client, "#country_affiliate_list", "United States", "Country", progress, cancellationToken, shouldStop);
        await TrySelectStartPageOptionAsync(client, "#affiliate_type_list", GtsServerLoginAutomator.ResolveAffiliateTypeSelection(loginKind), "Login type", progress, cancellationToken, shouldStop);
    }

    /// <summary>
    /// Each select waits at most 4 s. Every failure except cancellation becomes a progress message,
    /// so Server Login always proceeds.
    /// </summary>
    private static async Task TrySelectStartPageOptionAsync(
        PlaywrightDriverClient client,
        string selector,
        string value,
        string label,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop)
    {
        try
        {
            await RunGuardedMutationAsync(
                () => client.SelectOptionAsync(
                    selector,
                    value,
                    "GetResource/gts",
                    timeoutMs: 4000,
                    label: $"{label} = {value}",
                    cancellationToken: cancellationToken),
                shouldStop,
                cancellationToken);
            progress?.Report($"CDP login: {label} set to '{value}'.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress?.Report($"CDP login: could not set {label} to '{value}' ({ex.Message}); continuing to Server Login.");
        }
    }

    /// <summary>
    /// Returns the first target that answers. SSO and dealer tabs are listed ahead of the
    /// diagnostic tab, so an open login window is classified before the page that launched it.
    /// </summary>
    private static async Task<DriverObservation?> ObserveRelevantAsync(PlaywrightDriverClient client, CancellationToken cancellationToken)
    {
        // Try every SSO intermediary the click path can open first, then fall back to the main
        // diagnostic tab.
        var targets = new (string? Url, string? Title)[]
        {
            (null, "ForgeRock"),
            (null, "Demo Portal Access"),
            (null, "Sign in to your account"),
            ("idm.selrozo", null),
            ("login.microsoftonline", null),
            ("login.html", null),
            ("set-password", null),
            ("set-verify", null),
            ("set-code", null),
            ("GetResource/gts", null)
        };
        // A bare catch also swallows cancellation; the caller's ThrowIfStopped right after a null
        // result turns it back into an exception.
        foreach (var target in targets)
        {
            try
            {
                return await client.ObserveAsync(target.Url, target.Title, cancellationToken);
            }
            catch
            {
                // Not present right now; try the next target instead of guessing.
            }
        }

        return null;
    }

    /// <summary>
    /// Polls the worker's page with no URL or title filter. It returns once that URL no longer
    /// contains the fragment, and also stops when the tab has closed or 20 s pass. Other worker
    /// exceptions propagate to the caller.
    /// </summary>
    private static async Task WaitForLeaveAsync(PlaywrightDriverClient client, string urlFragment, CancellationToken cancellationToken, Func<bool>? shouldStop)
    {
        var deadline = DateTimeOffset.Now + TransitionTimeout;
        while (DateTimeOffset.Now < deadline)
        {
            ThrowIfStopped(shouldStop, cancellationToken);
            DriverObservation observation;
            try
            {
                observation = await client.ObserveAsync(cancellationToken: cancellationToken);
            }
            catch (PlaywrightDriverException ex) when (ex.Message.Contains("Target page", StringComparison.OrdinalIgnoreCase) ||
                                                       ex.Message.Contains("has been closed", StringComparison.OrdinalIgnoreCase))
            {
                break; // the tab we were watching is gone, which is the same outcome as navigating away
            }

            // Example: with fragment "login.html", a page at ".../login.html?x=1" keeps polling,
            // while ".../mfa.html" returns.
            if (!observation.Url.Contains(urlFragment, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await Task.Delay(StepPause, cancellationToken);
        }
    }

    /// <summary>
    /// Best-effort clear of the Edge "Allow this app to open" prompt that can surface mid-run
    /// when the page navigates or a custom protocol handler is referenced. Returns
    /// <see langword="true"/> when the prompt was observed and clicked this attempt; repeated
    /// invocations on a healthy page are harmless (each click falls into the no-match catch
    /// handler).
    /// </summary>
    internal static async Task<bool> TryAllowEdgeExternalAppAccessPromptAsync(
        PlaywrightDriverClient client,
        IProgress<string>? progress,
        string progressPrefix,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop = null)
    {
        // Both the Edge dialog URL and a page titled Permission are tried, with Allow before OK
        // for each.
        var pageTargets = new (string? Url, string? Title)[]
        {
            ("edge://permission-request-dialog", null),
            (null, "Permission")
        };
        var selectors = new[]
        {
            "text=Allow",
            "button:has-text(\"Allow\")",
            "text=OK",
            "button:has-text(\"OK\")"
        };

        // At most 2 targets × 4 selectors, so 8 clicks of up to 1 s each when every page exists
        // but no button matches.
        foreach (var target in pageTargets)
        {
            foreach (var selector in selectors)
            {
                try
                {
                    await RunGuardedMutationAsync(
                        () => client.ClickAsync(
                            selector,
                            target.Url,
                            timeoutMs: 1000,
                            title: target.Title,
                            label: "Allow Edge prompt",
                            cancellationToken: cancellationToken),
                        shouldStop,
                        cancellationToken);
                    // The short pause lets the page settle after the dialog closes, before the
                    // caller observes.
                    progress?.Report($"{progressPrefix}: allowed Edge prompt for diagnostic app/service access.");
                    await Task.Delay(StepPause, cancellationToken);
                    return true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // With no matching page, no selector can succeed, so the method moves to the
                    // next target. Other failures try the next selector on the same page.
                    if (ex.Message.Contains("No open page matched", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    continue;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Fills a field wherever the SSO prompt rendered, walking the candidate tabs in order. A
    /// failure on every tab is a real problem worth retrying next poll, so it is rethrown rather
    /// than swallowed.
    /// </summary>
    private static async Task FillSsoAsync(PlaywrightDriverClient client, string selector, string value, string label, CancellationToken cancellationToken, Func<bool>? shouldStop)
    {
        // Each candidate tab is tried in SsoTargets order; the first that accepts the fill ends
        // the method. If every tab fails, the last failure is rethrown.
        Exception? lastError = null;
        foreach (var target in SsoTargets())
        {
            try
            {
                await RunGuardedMutationAsync(
                    () => client.FillAsync(selector, value, pageUrl: target.Url, title: target.Title, label: label, cancellationToken: cancellationToken),
                    shouldStop,
                    cancellationToken);
                return;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                lastError = ex;
            }
        }

        // The fallback exception can only be used if SsoTargets yields nothing; otherwise the last
        // tab's error is thrown.
        throw lastError ?? new PlaywrightDriverException($"Could not fill {selector} on the SSO page.");
    }

    /// <summary>
    /// Uses the same ordered walk as FillSsoAsync, so a click goes to the same tab a preceding fill
    /// reached.
    /// </summary>
    private static async Task ClickSsoAsync(PlaywrightDriverClient client, string selector, string label, CancellationToken cancellationToken, Func<bool>? shouldStop)
    {
        Exception? lastError = null;
        foreach (var target in SsoTargets())
        {
            try
            {
                await RunGuardedMutationAsync(
                    () => client.ClickAsync(selector, target.Url, title: target.Title, label: label, cancellationToken: cancellationToken),
                    shouldStop,
                    cancellationToken);
                return;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                lastError = ex;
            }
        }

        throw lastError ?? new PlaywrightDriverException($"Could not click {selector} on the SSO page.");
    }

    /// <summary>
    /// Every tab a login interaction can land on, in priority order.
    /// </summary>
    private static IEnumerable<(string? Url, string? Title)> SsoTargets()
    {
        // Title matches come first, then URL fragments. The first tab that accepts an action
        // receives it.
        yield return (null, "ForgeRock");
        yield return (null, "Demo Portal Access");
        yield return (null, "Sign in to your account");
        yield return ("idm.selrozo", null);
        yield return ("login.microsoftonline", null);
        yield return ("login.html", null);
        // Dealer-set SET portal tabs. These tab URLs never appear in the consultant path.
        yield return ("set-password", null);
        yield return ("set-verify", null);
        yield return ("set-code", null);
        // The email MFA pages come last, after the dealer fragments.
        yield return ("mfa.html", null);
        yield return ("mfa-code.html", null);
    }

    /// <summary>
    /// Waits for the Server Login SSO window to come up. This never ends the wait early because a
    /// page happens to be unreachable for a moment, and polls until an intermediary or destination
    /// page actually appears.
    /// </summary>
    private static async Task WaitForSsoLaunchAsync(PlaywrightDriverClient client, CancellationToken cancellationToken, Func<bool>? shouldStop)
    {
        // Only the last target's error is kept, so the timeout message shows the most recent
        // failure.
        Exception? lastError = null;
        // This 20 s bound is separate from TransitionTimeout, which holds the same length.
        var deadline = DateTimeOffset.Now + TimeSpan.FromSeconds(20);
        var targets = new (string? Url, string? Title)[]
        {
            (null, "ForgeRock"),
            (null, "Demo Portal Access"),
            // Intermediary pages the SSO chain may briefly visit between the diagnostic tab and
            // the eventual login page.
            ("idm.selrozo", null),
            ("login.html", null),
            ("mfa.html", null),
            ("mfa-code.html", null),
            // Local mock SSO pages are brief handoffs before the final mock sign-in form.
            ("blank.html", null)
        };
        while (DateTimeOffset.Now < deadline)
        {
            ThrowIfStopped(shouldStop, cancellationToken);
            foreach (var target in targets)
            {
                try
                {
                    // Any target that answers counts as launched, including a mock "blank.html"
                    // handoff, and the main loop classifies it later.
                    await client.ObserveAsync(target.Url, target.Title, cancellationToken);
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lastError = ex;
                }
            }

            await Task.Delay(StepPause, cancellationToken);
        }

        var detail = lastError is null ? string.Empty : $" Last worker error: {lastError.Message}";
        // Thrown to DriveLoginAsync's error handler, which reports it so the ServerLogin step is
        // retried.
        throw new PlaywrightDriverException("CDP login: Server Login clicked, but no sign-in/auth page appeared before timeout." + detail);
    }

    /// <summary>
    /// Server Login launches a diagnostic-app loader ("Loading GTS+ Interface Files" and
    /// "Loading diagnostic interface") while the app downloads its interface files. Those
    /// files can stall and leave the screen up forever, so the loading screen exposes a
    /// plain "click here" link to retry a hung download. If the retry produces no progress,
    /// the diagnostic page is reloaded.
    /// </summary>
    private static async Task RecoverLoadingScreenAsync(PlaywrightDriverClient client, string? expectedLoadingSignature, IProgress<string>? progress, CancellationToken cancellationToken, Func<bool>? shouldStop)
    {
        // The page is re-observed right before the click, because state measured up to 25 s
        // earlier may no longer be true.
        ThrowIfStopped(shouldStop, cancellationToken);
        DriverObservation observation;
        try
        {
            observation = await client.ObserveAsync("GetResource/gts", cancellationToken: cancellationToken);
            ThrowIfStopped(shouldStop, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (PlaywrightDriverException ex) when (IsWorkerRequestOutcomeIndeterminate(ex, "observe"))
        {
            // A timed-out observe or an exited worker leaves page state unknown. Cancellation ends
            // DriveLoginAsync so an operator takes over rather than having input sent blindly.
            throw new OperationCanceledException(
                "CDP stalled-loader recovery requires manual takeover because action-boundary observation has an indeterminate outcome.",
                ex,
                cancellationToken);
        }
        catch
        {
            // Any other observe failure skips this attempt. lastLoadingRecovery is already set, so
            // the next attempt waits the full interval.
            return;
        }

        // This final observation immediately precedes any recovery input. If the loader advanced
        // or cannot be revalidated here, let the new status establish fresh timing rather than
        // retrying a page that is no longer the one that was observed.
        var currentLoadingSignature = GetAuthoritativeLoadingStatusSignature(observation.VisibleText);
        // Recovery is abandoned in four cases: a destination or new status is now visible, the
        // page is no longer a loader, no signature can be read, or the signature differs from the
        // stalled one.
        if (HasLoadingRecoveryProgress(expectedLoadingSignature, observation) ||
            !IsLaunchLoading(observation.VisibleText) ||
            currentLoadingSignature is null ||
            !string.Equals(currentLoadingSignature, expectedLoadingSignature, StringComparison.Ordinal))
        {
            progress?.Report("CDP login: stalled-loader recovery was cancelled because the loader advanced or could not be revalidated at the action boundary.");
            return;
        }

        // Remembered only to choose the wording of the reload message; a failed click still gets a
        // chance to show progress.
        Exception? clickFailure = null;
        try
        {
            // The "click here" text is clicked on the diagnostic page, with a 4 s limit.
            await RunGuardedMutationAsync(
                () => client.ClickAsync(
                    "text=click here",
                    "GetResource/gts",
                    timeoutMs: 4000,
                    label: "Retry diagnostic loading",
                    cancellationToken: cancellationToken),
                shouldStop,
                cancellationToken);
            progress?.Report("CDP login: loading screen stayed up; clicked the retry link and is verifying loader progress.");
        }
        catch (PlaywrightDriverException ex) when (IsFailClosedLoaderRetryFailure(ex))
        {
            progress?.Report($"CDP login: stalled-loader retry stopped at an indeterminate dialog/worker boundary ({ex.Message}); no reload was stacked behind it.");
            // No reload is attempted after an indeterminate retry, so two recovery actions are
            // never stacked on an unknown outcome.
            throw new OperationCanceledException(
                "CDP stalled-loader recovery requires manual takeover because its dialog/action outcome was indeterminate.",
                ex,
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            clickFailure = ex;
            progress?.Report($"CDP login: loading retry link was not clickable ({ex.Message}); checking for navigation before considering reload.");
        }

        // A true result means a new status or a recognized screen appeared within 12 s, and the
        // main loop takes over from there.
        if (await WaitForLoadingRecoveryProgressAsync(
                client,
                expectedLoadingSignature,
                cancellationToken,
                shouldStop))
        {
            progress?.Report("CDP login: loading retry produced a changed status or a recognized destination.");
            return;
        }

        progress?.Report(clickFailure is null
            ? "CDP login: loading retry produced no navigation or status progress; reloading the diagnostic page."
            : "CDP login: loading retry failed and no navigation or status progress was observed; reloading the diagnostic page.");
        try
        {
            // Reload failures that are not indeterminate are not caught here; they leave through
            // DriveLoginAsync as well, since its call site is outside the loop's error handler.
            await RunGuardedMutationAsync(
                () => client.ReloadAsync("GetResource/gts", cancellationToken: cancellationToken),
                shouldStop,
                cancellationToken);
        }
        catch (PlaywrightDriverException ex) when (IsWorkerRequestOutcomeIndeterminate(ex, "reload"))
        {
            // A timed-out reload or an exited worker gets the same manual-takeover cancellation as
            // the observe and click cases.
            throw new OperationCanceledException(
                "CDP stalled-loader recovery requires manual takeover because fallback reload has an indeterminate outcome.",
                ex,
                cancellationToken);
        }
    }

    /// <summary>
    /// Gives a retry link a short bounded opportunity to change the page. Status movement resets
    /// stall timing; a recognized destination hands control back to the normal classifier.
    /// </summary>
    private static async Task<bool> WaitForLoadingRecoveryProgressAsync(
        PlaywrightDriverClient client,
        string? expectedLoadingSignature,
        CancellationToken cancellationToken,
        Func<bool>? shouldStop)
    {
        // Polls every 400 ms for up to 12 s, so about 30 observations at most.
        var deadline = DateTimeOffset.Now + LoadingRetryPostconditionTimeout;
        while (DateTimeOffset.Now < deadline)
        {
            ThrowIfStopped(shouldStop, cancellationToken);
            try
            {
                var observed = await client.ObserveAsync("GetResource/gts", cancellationToken: cancellationToken);
                ThrowIfStopped(shouldStop, cancellationToken);
                // Progress means a recognized screen or a loader status other than
                // expectedLoadingSignature.
                if (HasLoadingRecoveryProgress(expectedLoadingSignature, observed))
                {
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (PlaywrightDriverException ex) when (IsWorkerRequestOutcomeIndeterminate(ex, "observe"))
            {
                // Indeterminate observation stops recovery the same way as at the action boundary,
                // instead of falling through to a reload.
                throw new OperationCanceledException(
                    "CDP stalled-loader recovery requires manual takeover because progress observation has an indeterminate outcome.",
                    ex,
                    cancellationToken);
            }
            catch
            {
                // The page is navigating; poll again until the bounded postcondition expires.
            }

            // Other observe failures are treated as navigation and polled again until the bound
            // expires.
            await Task.Delay(StepPause, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Two triggers for fail-closed handling: a worker message containing the LOADER_RETRY_DIALOG_
    /// marker (matched case-sensitively), or an indeterminate click.
    /// </summary>
    private static bool IsFailClosedLoaderRetryFailure(PlaywrightDriverException exception) =>
        exception.Message.Contains("LOADER_RETRY_DIALOG_", StringComparison.Ordinal) ||
        IsWorkerRequestOutcomeIndeterminate(exception, "click");

    /// <summary>
    /// Example: for command "reload", a message containing "Playwright worker 'reload' timed out"
    /// matches. A message saying the worker exited matches for every command.
    /// </summary>
    private static bool IsWorkerRequestOutcomeIndeterminate(PlaywrightDriverException exception, string command) =>
        exception.Message.Contains($"Playwright worker '{command}' timed out", StringComparison.OrdinalIgnoreCase) ||
        exception.Message.Contains("Playwright worker exited", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loader progress is deliberately independent of a particular message: successive status
    /// text, even for the same phase, proves the page is advancing.
    /// </summary>
    internal static LoadingProgressState ObserveLoadingProgress(LoadingProgressState previous, string? visibleText, DateTimeOffset observedAt)
    {
        // No signature keeps the prior signature and time but marks the observation as
        // non-authoritative, which blocks a stall decision on this poll.
        var signature = GetAuthoritativeLoadingStatusSignature(visibleText);
        if (signature is null)
        {
            return previous with { CurrentObservationAuthoritative = false };
        }

        // Same signature as before: LastProgressAt keeps its original value, so elapsed time
        // builds up toward the stall threshold.
        if (previous.Signature is not null &&
            string.Equals(previous.Signature, signature, StringComparison.Ordinal))
        {
            return previous with { CurrentObservationAuthoritative = true };
        }

        // Treat each distinct loader label as distinct progress, even when similar labels carry
        // different details.
        return new LoadingProgressState(signature, observedAt, CurrentObservationAuthoritative: true);
    }

    /// <summary>
    /// All four conditions are needed, and the threshold is inclusive. Example: signature first
    /// seen at 10:00:00 and observed at 10:00:30 with a 30 s threshold counts as stalled, while
    /// 10:00:29 does not.
    /// </summary>
    internal static bool HasLoadingStalled(LoadingProgressState progress, DateTimeOffset observedAt, TimeSpan stallThreshold)
    {
        return progress.Signature is not null &&
               progress.LastProgressAt is { } lastProgress &&
               progress.CurrentObservationAuthoritative &&
               observedAt - lastProgress >= stallThreshold;
    }

    /// <summary>
    /// Recovery counts as progress only when the page reports a recognized destination or a
    /// different loader status than the one that was expected.
    /// </summary>
    internal static bool HasLoadingRecoveryProgress(string? expectedLoadingSignature, DriverObservation observation)
    {
        // Any recognized workflow screen counts as progress, even if a loader was still expected.
        if (ClassifyScreen(observation.Url, observation.VisibleText) != GtsWorkflowScreen.Unknown)
        {
            return true;
        }

        // A page that is neither a known screen nor a loader is not counted as progress, so
        // recovery keeps polling or reloads.
        if (!IsLaunchLoading(observation.VisibleText))
        {
            return false;
        }

        // Example: expected "A" and observed "B" counts as progress; observed "A", or no readable
        // signature, does not. An expected null with any observed signature also counts.
        var observedSignature = GetAuthoritativeLoadingStatusSignature(observation.VisibleText);
        return observedSignature is not null &&
               !string.Equals(observedSignature, expectedLoadingSignature, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null or whitespace text yields null without calling the canonicalizer. Otherwise whatever
    /// the canonicalizer returns, including null, is the signature.
    /// </summary>
    internal static string? GetAuthoritativeLoadingStatusSignature(string? visibleText)
    {
        return string.IsNullOrWhiteSpace(visibleText)
            ? null
            : GtsServerLoginAutomator.CanonicalizeGtsLoadingStatusText(visibleText);
    }

    /// <summary>
    /// The token is checked first, so caller cancellation produces its usual exception. A true
    /// shouldStop throws OperationCanceledException with its own message and no token.
    /// </summary>
    internal static void ThrowIfStopped(Func<bool>? shouldStop, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (shouldStop?.Invoke() == true)
        {
            throw new OperationCanceledException("The CDP driver stopped because the GTS automation session became unavailable.");
        }
    }

    /// <summary>
    /// The stop check runs both before and after the mutation, so a stop raised during the mutation
    /// is reported as soon as it returns. Exceptions from the mutation pass through unchanged.
    /// </summary>
    internal static async Task<T> RunGuardedMutationAsync<T>(
        Func<Task<T>> mutation,
        Func<bool>? shouldStop,
        CancellationToken cancellationToken)
    {
        ThrowIfStopped(shouldStop, cancellationToken);
        var result = await mutation();
        ThrowIfStopped(shouldStop, cancellationToken);
        return result;
    }

    /// <summary>
    /// Returns Unknown when the probe picks no screen. Unknown is what stall counting ignores and
    /// what loader recovery treats as no destination.
    /// </summary>
    internal static GtsWorkflowScreen ClassifyScreen(string? url, string? visibleText) =>
        GtsScreenTextProbe.Evaluate(url, visibleText).BestScreenOrUnknown;

    /// <summary>
    /// Only the text length is reported. Example: null text gives "text=&lt;redacted; chars=0&gt;".
    /// </summary>
    internal static string DescribeVisibleTextForProgress(string? visibleText)
    {
        var length = visibleText?.Length ?? 0;
        return $"text=<redacted; chars={length}>";
    }

    internal static string RedactUrlForProgress(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "<redacted-url>";
        }

        return uri.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// Classifies dealer-set SET portal pages (landing link, password, verification method and
    /// code). Called only when the session is configured for DealerSet, so it cannot affect the
    /// consultant flow. Returns None when the page is not a dealer screen.
    /// </summary>
    internal static DealerLoginScreen ClassifyDealerScreen(string? url, string? visibleText)
    {
        // Null URL or text is treated as empty, so every check below simply fails for it.
        var u = url ?? string.Empty;
        var t = visibleText ?? string.Empty;

        // The SET portal is recognized by URL: either the Microsoft sign-in host or one of the
        // dealer page fragments.
        var isSetSso = Contains(u, "login.microsoftonline") || Contains(u, "set-password", "set-verify", "set-code");
        // Checks go from the latest step backwards, so a page matching several rules takes the
        // later step. Example: a set-code URL whose text has both "Enter password" and
        // "verification code" classifies as SetCodePrompt.
        if (isSetSso && Contains(t, "Enter code", "verification code"))
        {
            return DealerLoginScreen.SetCodePrompt;
        }

        if (isSetSso && Contains(t, "Verify your identity") && Contains(t, "Text"))
        {
            return DealerLoginScreen.SetMethodSelection;
        }

        if (isSetSso && Contains(t, "Enter password"))
        {
            return DealerLoginScreen.SetPasswordEntry;
        }

        // The landing link is the only check that does not need a SET URL; it needs idm.selrozo or
        // login.html plus the link text.
        if ((Contains(u, "idm.selrozo") || Contains(u, "login.html")) && Contains(t, "Click here for SET Login"))
        {
            return DealerLoginScreen.SetLoginLink;
        }

        return DealerLoginScreen.None;
    }

    /// <summary>
    /// True when any term occurs anywhere in the text, ignoring case. With no terms it returns
    /// false.
    /// </summary>
    private static bool Contains(string text, params string[] terms) => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>The loader screen, distinct from real workflow text that merely mentions the word
    /// "loading" (for example GTS+'s login or collection-continuation prompts).</summary>
    internal static bool IsLaunchLoading(string? text)
    {
        // Any workflow heading wins over loader wording, so a real screen that mentions loading is
        // never mistaken for a loader.
        if (Contains(text, "Server Login", "Connect to Vehicle", "Main Menu", "Health Check"))
        {
            return false;
        }

        // A loader is either one of the two interface-file phrases, or a portal page with "Please
        // Wait", a "click here" link and a readable status signature.
        var hardInterfaceLoading = Contains(text, "Loading GTS+ Interface Files") || Contains(text, "Loading diagnostic interface");
        var portalLoader = Contains(text, "Please Wait") && Contains(text, "click here") && GetAuthoritativeLoadingStatusSignature(text) is not null;
        return hardInterfaceLoading || portalLoader;
    }

    private static bool IsLocalMockUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // Only port 35005 on localhost or an IPv4 or IPv6 loopback address counts as mock. Both
        // bracketed and bare forms of ::1 are compared.
        return uri.Port == 35005 &&
               (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("[::1]", StringComparison.OrdinalIgnoreCase));
    }
}
