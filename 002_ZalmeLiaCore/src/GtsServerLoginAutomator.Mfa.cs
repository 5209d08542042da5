using System.Windows.Automation;

namespace ZalmeLia.Core;

/// <summary>
/// MFA on the sign-in page (email delivery, code entry from the configured code provider, the
/// simulator code) and the dealer SET sign-in with its SMS verification code.
/// </summary>
public sealed partial class GtsServerLoginAutomator
{
    /// <summary>The simulator's fixed MFA code, the same one the CDP login driver enters.</summary>
    private const string LocalMockMfaCode = CdpLoginDriver.LocalMockMfaCode;

    /// <summary>
    /// These UI Automation ids locate the SET pages. The code field id also marks the end of the
    /// code step, because its absence is read as the code having been accepted.
    /// </summary>
    private const string DealerSetLoginLinkAutomationId = "setLoginLink";
    private const string DealerEntraPasswordFieldId = "i0118";
    private const string DealerEntraSignInButtonId = "idSIButton9";
    private const string DealerEntraCodeFieldId = "idTxtBx_SAOTCC_OTC";
    private const string DealerEntraCodeSubmitButtonId = "idSubmit_SAOTCC_Continue";

    /// <summary>
    /// With no provider, every code prompt is left to manual entry. The SMS steps also check
    /// whether the provider implements IMfaCodeRequestCoordinator.
    /// </summary>
    private readonly IMfaCodeProvider? _mfaCodeProvider;

    public GtsServerLoginAutomator(IMfaCodeProvider? mfaCodeProvider = null)
    {
        _mfaCodeProvider = mfaCodeProvider;
    }

    /// <summary>The demo fixture's MFA prompt is answered with the simulator code.</summary>
    private bool ShouldAutoSubmitLocalMockMfa()
    {
        // With no configured target this returns false, so the fixed code is only used for a
        // target recognized as the simulator.
        var launchTarget = ResolveConfiguredLaunchTarget();
        return launchTarget is not null && IsLocalMockLaunchTarget(launchTarget);
    }

    /// <summary>A confirmed sign-in window asking for the one-time code (not the delivery step).</summary>
    private bool IsMfaPromptVisible()
        => FindConfirmedSelrozoLoginBrowserWindows().Any(window =>
            !ContainsMfaEmailDeliveryStep(window)
            && (ContainsMfaCodeEntryText(window) || HasMfaCodeEntryField(window)));

    private bool IsMfaEmailContinueVisible()
        => FindConfirmedSelrozoLoginBrowserWindows().Any(ContainsMfaEmailDeliveryStep);

    /// <summary>Clicks Continue on the email delivery step, which sends the code by email.</summary>
    private async Task<bool> ClickMfaContinueIfPresentAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        // Every pass rescans all confirmed sign-in windows, because the delivery step can show up
        // in any of them.
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A quarantined session stops before any click. False here means the same as Continue
            // not being found.
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            foreach (var window in FindConfirmedSelrozoLoginBrowserWindows())
            {
                if (!ContainsMfaEmailDeliveryStep(window))
                {
                    continue;
                }

                // The automation id is tried first, then a button named exactly Continue, then any
                // visible action with that name.
                var continueButton = FindByAutomationId(window, "loginButton_0")
                                     ?? FindButtonByExactName(window, "Continue")
                                     ?? FindVisibleActionByExactName(window, "Continue");
                // If the click fails in one window, the loop moves to the next window and, after
                // the delay, to another pass.
                if (continueButton is not null && TryInvokeOrForegroundClick(
                        continueButton,
                        window,
                        bringToForeground: true,
                        null,
                        "Found MFA Continue, but could not bring the sign-in window to the foreground.",
                        GtsSensitiveActionSafety.Conservative))
                {
                    return true;
                }
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>True once a code field and its submit control are both shown.</summary>
    private async Task<bool> WaitForMfaCodeEntryPromptAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            // Only whether the code entry is found matters here, so the found elements are
            // discarded.
            if (TryFindMfaCodeEntry(out _, out _, out _))
            {
                return true;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// True once neither the code prompt nor the delivery step is visible at or after waitAfter;
    /// false when the deadline passes first.
    /// </summary>
    private async Task<bool> WaitForMfaPromptClearedAsync(
        DateTimeOffset deadline,
        DateTimeOffset waitAfter,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Progress is reported at most every 30 seconds, so a long manual entry does not flood the
        // progress output.
        var nextWaitingProgress = DateTimeOffset.Now.AddSeconds(30);
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            // Both checks only count at or after waitAfter. An empty read before then keeps
            // polling.
            if (DateTimeOffset.Now >= waitAfter && !IsMfaPromptVisible() && !IsMfaEmailContinueVisible())
            {
                return true;
            }

            if (DateTimeOffset.Now >= nextWaitingProgress)
            {
                progress?.Report("Still waiting for the MFA prompt to clear.");
                nextWaitingProgress = DateTimeOffset.Now.AddSeconds(30);
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Polls the code provider for a code that arrived after requestedAt and submits the first one.
    /// Stops when the prompt is gone (entered by hand), the provider fails, or the deadline passes.
    /// </summary>
    private async Task<bool> TrySubmitEmailMfaCodeAsync(
        DateTimeOffset requestedAt,
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Without a provider there is nothing to poll, and the code stays a manual entry.
        if (_mfaCodeProvider is null)
        {
            return false;
        }

        var attempt = 0;
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A code entry that is gone means the prompt was answered by hand or left, so the
            // mailbox is not polled again.
            if (IsSensitiveUiaActionSessionQuarantined() || !TryFindMfaCodeEntry(out _, out _, out _))
            {
                return false;
            }

            attempt++;
            progress?.Report($"MFA mailbox check {attempt} looking for a fresh MFA code.");
            MfaCodeResult? codeResult;
            try
            {
                // requestedAt goes into every request so that only codes arriving after the
                // request qualify.
                codeResult = await _mfaCodeProvider.TryGetLatestCodeAsync(new MfaCodeRequest(requestedAt), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates. Any other provider error ends automation for this
                // prompt.
                throw;
            }
            catch (Exception ex)
            {
                progress?.Report($"Could not read the saved MFA mailbox ({ex.Message}); enter the code manually.");
                return false;
            }

            if (codeResult is not null)
            {
                // Only the first code returned is tried. If it cannot be submitted, the method
                // returns false instead of waiting for another code.
                var submitted = TrySubmitMfaCode(codeResult.Code, codeResult.SourceDescription, progress);
                if (submitted)
                {
                    progress?.Report($"Submitted a fresh MFA code from {codeResult.SourceDescription} received at {codeResult.ReceivedAt.LocalDateTime:t}.");
                }

                return submitted;
            }

            await Task.Delay(MfaEmailPollDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Dealer SET sign-in: clicks the SET Login link, enters the password on the SET page, asks for
    /// the verification code by text (paired phones are told first) and enters the code a phone
    /// relays; manual entry stays possible throughout. Ends with the post-login steps.
    /// </summary>
    private async Task<LoginAutomationResult> TrySubmitDealerSetLoginAsync(
        SelrozoLoginInput input,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var linkClicked = false;
        // One transition timeout covers both clicking the SET link and waiting for the password
        // page.
        var passwordDeadline = DateTimeOffset.Now.Add(DealerEntraTransitionTimeout);
        (AutomationElement Window, AutomationElement Element)? password;
        while ((password = FindDealerElement(DealerEntraPasswordFieldId)) is null && DateTimeOffset.Now < passwordDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return CreateDealerSensitiveUiaQuarantineResult(false);
            }

            // The link is clicked at most once. Later passes only wait for the password field.
            if (!linkClicked && FindDealerSetLoginLinkAcrossWindows() is (var linkWindow, var link)
                && TryInvokeOrForegroundClick(
                    link,
                    linkWindow,
                    bringToForeground: true,
                    progress,
                    "Dealer flow: found the SET Login link, but could not bring its window to the foreground.",
                    GtsSensitiveActionSafety.SafeNavigation))
            {
                linkClicked = true;
                progress?.Report("Dealer flow: clicked the SET Login link.");
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        // On timeout, the message tells apart a link that was never found and a page that did not
        // load after the click.
        if (password is not (var passwordWindow, var passwordField))
        {
            return new LoginAutomationResult(false, false, false, false, false, linkClicked
                ? "Dealer flow: clicked SET Login, but the SET password page did not appear."
                : "Dealer flow: the SET Login link was not found.");
        }

        // A mismatch is only reported, and the password is still entered.
        if (!ContainsDescendantText(passwordWindow, input.Username))
        {
            progress?.Report("Dealer flow: the account shown does not visibly match the saved username; continuing.");
        }

        TryBringWindowToForeground(passwordWindow);
        // This blocking pause gives the foregrounded window UiSettleDelay before the password is
        // set.
        Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
        if (!TrySetLoginFieldValue(passwordField, input.Password, false))
        {
            return new LoginAutomationResult(false, false, false, false, false,
                "Dealer flow: the SET password field was found, but the password could not be entered.");
        }

        var signIn = FindByAutomationId(passwordWindow, DealerEntraSignInButtonId)
                     ?? FindVisibleButtonByExactName(passwordWindow, "Sign in");
        if (signIn is null || !TryInvokeOrForegroundClick(
                signIn,
                passwordWindow,
                bringToForeground: true,
                progress,
                "Dealer flow: entered the password, but could not bring Sign in to the foreground.",
                GtsSensitiveActionSafety.Conservative))
        {
            // A quarantine takes priority over the plain click-failure message.
            return IsSensitiveUiaActionSessionQuarantined()
                ? CreateDealerSensitiveUiaQuarantineResult(false)
                : new LoginAutomationResult(false, false, false, false, false,
                    "Dealer flow: the password was entered, but Sign in could not be clicked.");
        }

        progress?.Report("Dealer flow: submitted the SET password.");
        // This is declared outside the try so the finally can close the request on every exit,
        // early returns included.
        MfaCodeRequest? codeRequest = null;
        try
        {
            // The page after Sign in is the Text method choice, the code prompt, or (no MFA) the
            // diagnostic app; two empty reads a poll apart count as signed in.
            var codePromptDeadline = DateTimeOffset.Now.Add(DealerEntraTransitionTimeout);
            // A pass that still shows the password field neither counts nor resets this. Two
            // counted passes, not necessarily back to back, end the flow as signed in.
            var emptyReads = 0;
            var codePromptShown = false;
            while (DateTimeOffset.Now < codePromptDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateDealerSensitiveUiaQuarantineResult(true);
                }

                if (FindDealerElement(DealerEntraCodeFieldId) is not null)
                {
                    codePromptShown = true;
                    break;
                }

                // The Text method is only clicked while no request exists, so each run asks for at
                // most one SMS.
                if (codeRequest is null && FindDealerTextMethodButton() is (var methodWindow, var textButton))
                {
                    codeRequest = MfaCodeRequest.CreateSms(DateTimeOffset.Now);
                    // Phones are prepared before the click, so the request exists before the code
                    // is sent.
                    await PrepareDealerCodeRequestAsync(codeRequest, DealerPhoneReadyTimeout, progress, cancellationToken);
                    if (!TryInvokeOrForegroundClick(
                            textButton,
                            methodWindow,
                            bringToForeground: true,
                            progress,
                            "Dealer flow: could not bring the Text verification method to the foreground.",
                            GtsSensitiveActionSafety.Conservative))
                    {
                        return IsSensitiveUiaActionSessionQuarantined()
                            ? CreateDealerSensitiveUiaQuarantineResult(true)
                            : new LoginAutomationResult(true, true, false, false, false,
                                "Dealer flow: could not click the Text verification method; finish sign-in manually.");
                    }

                    progress?.Report("Dealer flow: requested the SMS verification code.");
                    // Counting restarts after the SMS request, and once a request exists the
                    // signed-in branch can no longer fire.
                    emptyReads = 0;
                }
                else if (codeRequest is null && FindDealerElement(DealerEntraPasswordFieldId) is null && ++emptyReads >= 2)
                {
                    return await CompletePostLoginAsync(
                        new LoginAutomationResult(true, false, false, false, false, "Dealer flow: signed in through SET Login."),
                        WorkflowStepExecution,
                        progress,
                        cancellationToken);
                }

                await Task.Delay(DealerCodePollDelay, cancellationToken);
            }

            if (!codePromptShown)
            {
                // The second flag records whether an SMS code was requested before the wait ran
                // out.
                return new LoginAutomationResult(true, codeRequest is not null, false, false, false,
                    "Dealer flow: the verification-code page did not appear; finish sign-in manually.");
            }

            if (codeRequest is null)
            {
                // The code prompt appeared without a Text choice. A request is still created, so
                // lookups get a start time; its readiness timeout is zero.
                codeRequest = MfaCodeRequest.CreateSms(DateTimeOffset.Now);
                await PrepareDealerCodeRequestAsync(codeRequest, TimeSpan.Zero, progress, cancellationToken);
            }

            progress?.Report(_mfaCodeProvider is null
                ? "Dealer flow: verification code required. Enter it in the browser; automation resumes automatically."
                : "Dealer flow: verification code required. Waiting for a paired phone; manual entry remains available.");
            // The code window starts when the prompt appears and is separate from the transition
            // timeout.
            var codeDeadline = DateTimeOffset.Now.Add(DealerCodeEntryTimeout);
            var codeSubmitted = false;
            var lookupFailed = false;
            while (DateTimeOffset.Now < codeDeadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return CreateDealerSensitiveUiaQuarantineResult(true);
                }

                // The code field leaving the page means the code was accepted, typed here or by hand.
                if (FindDealerElement(DealerEntraCodeFieldId) is null)
                {
                    // The manual-entry flag is the inverse of codeSubmitted: a field that
                    // disappears without an automated submit counts as entered by hand.
                    return await CompletePostLoginAsync(
                        new LoginAutomationResult(true, true, codeSubmitted, true, !codeSubmitted, codeSubmitted
                            ? "Dealer flow: the relayed verification code was accepted."
                            : "Dealer flow: the verification code was entered manually."),
                        WorkflowStepExecution,
                        progress,
                        cancellationToken);
                }

                // After a submit, lookups stop and the loop only waits for the field to go. A
                // failed provider is not asked again.
                if (!codeSubmitted && !lookupFailed && _mfaCodeProvider is not null)
                {
                    try
                    {
                        // The same request is reused on every pass. A null result means no code
                        // yet, and the next poll tries again.
                        var codeResult = await _mfaCodeProvider.TryGetLatestCodeAsync(codeRequest, cancellationToken);
                        if (codeResult is not null)
                        {
                            codeSubmitted = TrySubmitDealerMfaCode(codeResult, progress);
                            if (!codeSubmitted && IsSensitiveUiaActionSessionQuarantined())
                            {
                                return CreateDealerSensitiveUiaQuarantineResult(true);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // One failure stops the lookups for this run; manual entry stays possible.
                        lookupFailed = true;
                        progress?.Report($"Dealer flow: the configured MFA source failed ({ex.Message}); enter the code manually.");
                    }
                }

                await Task.Delay(DealerCodePollDelay, cancellationToken);
            }

            return new LoginAutomationResult(true, true, codeSubmitted, false, false,
                "Dealer verification code was not entered within the wait window; finish sign-in manually.");
        }
        finally
        {
            // Any request that got an id is closed here, including on cancellation or an
            // exception, so the coordinator learns the request is over.
            if (!string.IsNullOrEmpty(codeRequest?.RequestId) && _mfaCodeProvider is IMfaCodeRequestCoordinator coordinator)
            {
                coordinator.CompleteCodeRequest(codeRequest.RequestId);
            }
        }
    }

    /// <summary>Tells paired phones a code is coming, when the provider coordinates requests.</summary>
    private async Task PrepareDealerCodeRequestAsync(
        MfaCodeRequest request,
        TimeSpan readinessTimeout,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A provider without coordination skips the readiness step, and the SMS is requested at
        // once.
        if (_mfaCodeProvider is not IMfaCodeRequestCoordinator coordinator)
        {
            return;
        }

        progress?.Report("Dealer flow: asking paired phones to prepare for the SMS code.");
        var ready = await coordinator.PrepareForCodeAsync(request, readinessTimeout, cancellationToken);
        // Readiness is only reported, and the flow continues either way.
        progress?.Report(ready
            ? "Dealer flow: a paired phone is ready."
            : "Dealer flow: no phone acknowledged in time; manual entry remains available.");
    }
}
