/*
 * Drives a browser sign-in page through UI Automation: it finds the username and password edits in
 * confirmed login windows, fills them, submits, then polls until an MFA prompt appears, the login
 * window closes, or a timeout passes. Control runs from TrySubmitLoginAsync through one of several
 * routes (dealer-set, the idToken1/idToken2 form, password-only, or username then password) into
 * HandlePostCredentialSubmitAsync, which hands off to HandleMfaAsync or CompletePostLoginAsync.
 * Every step returns a LoginAutomationResult whose flags record how far it got. When
 * CurrentGtsResumeActionScope holds a value, the code will not send a global Enter keystroke or
 * run the general popup clearer. Static helpers also decide whether open browser sessions are too
 * ambiguous to automate, and rebuild a health-check resume context from the run's execution
 * records.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Windows.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private async Task<LoginAutomationResult> TrySubmitLoginAsync(SelrozoLoginInput input, DateTimeOffset deadline, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Clearing a save-password prompt and focusing the login window first keeps the field
        // lookups below from hitting an overlay or a background window.
        TryDismissSavePasswordPrompt(progress);
        TryFocusSelrozoLoginBrowserWindow(progress);

        // Dealer-set logins go entirely through their own route, and none of the field probing
        // below runs for them.
        if (input.LoginKind == SelrozoLoginKind.DealerSet)
        {
            return await TrySubmitDealerSetLoginAsync(input, progress, cancellationToken);
        }

        // A null result means the two-field form was not present, so the generic username and
        // password detection continues.
        var forgeRockResult = await TrySubmitForgeRockLoginAsync(input, progress, cancellationToken);
        if (forgeRockResult is not null)
        {
            return forgeRockResult;
        }

        // The page is a password-only step when a password edit is visible and no username edit
        // is. The username lookup is skipped, because waiting for it would spend the short field
        // deadline for nothing.
        if (FindPasswordField() is not null && FindUsernameField() is null)
        {
            progress?.Report("Detected password-only login step.");
            return await SubmitPasswordAndContinueAsync(input, deadline, progress, cancellationToken);
        }

        progress?.Report("Submitting username/email.");
        // This wait is capped by ShortLoginFieldDeadline, so a missing username field fails
        // quickly instead of using up the whole outer deadline.
        var usernameField = await WaitForUsernameFieldAsync(ShortLoginFieldDeadline(deadline), cancellationToken);
        // Failing to find the field and failing to set a verified value are handled alike. If a
        // password edit is visible, the password route still runs. Otherwise the browser fallback
        // is tried, and only if that also fails is a not-submitted result returned.
        if (usernameField is null || !TrySetLoginFieldValue(usernameField, input.Username, verifyValue: true))
        {
            if (FindPasswordField() is not null)
            {
                progress?.Report("Username/email field was not detected, but password step is visible.");
                return await SubmitPasswordAndContinueAsync(input, deadline, progress, cancellationToken);
            }

            if (TrySubmitSelrozoLoginByBrowserFallback(input, progress))
            {
                return await HandlePostCredentialSubmitAsync(progress, cancellationToken);
            }

            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "Username/email field was not detected.");
        }

        // A username-first flow shows the password on a second page. When no password edit has
        // appeared yet, Next or Continue is clicked and the UI gets a settle delay before the
        // password wait starts.
        var passwordVisibleAfterUsername = FindPasswordField() is not null;
        if (!passwordVisibleAfterUsername)
        {
            TryClickFirstAction("next", "continue");
            await Task.Delay(UiSettleDelay, cancellationToken);
        }

        return await SubmitPasswordAndContinueAsync(input, deadline, progress, cancellationToken);
    }

    /// <summary>
    /// Shared password stage, reached from the password-only check, the missing-username check and
    /// the end of the username-first flow. It fills any visible username again, retries the
    /// two-field form, then waits for the password edit, enters it and clicks Log In.
    /// </summary>
    private async Task<LoginAutomationResult> SubmitPasswordAndContinueAsync(SelrozoLoginInput input, DateTimeOffset deadline, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        TryDismissSavePasswordPrompt(progress);

        if (input.LoginKind == SelrozoLoginKind.DealerSet)
        {
            return await TrySubmitDealerSetLoginAsync(input, progress, cancellationToken);
        }

        // When the username is visible on the same page as the password, it is filled (and
        // verified) so the submit carries both values. Nothing is reported if this fill fails.
        TryFillVisibleUsername(input);

        // The page may have changed since the first check, for example after Next was clicked, so
        // the two-field form is probed again here.
        var forgeRockResult = await TrySubmitForgeRockLoginAsync(input, progress, cancellationToken);
        if (forgeRockResult is not null)
        {
            return forgeRockResult;
        }

        progress?.Report("Submitting password.");
        var passwordField = await WaitForPasswordFieldAsync(ShortLoginFieldDeadline(deadline), cancellationToken);
        if (passwordField is null)
        {
            if (TrySubmitSelrozoLoginByBrowserFallback(input, progress))
            {
                return await HandlePostCredentialSubmitAsync(progress, cancellationToken);
            }

            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "Password field was not detected.");
        }

        // Unlike the username, the password is entered with verifyValue false, so the text is not
        // read back after it is set.
        if (!TrySetLoginFieldValue(passwordField, input.Password, verifyValue: false))
        {
            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "Password field was detected, but password could not be entered.");
        }

        progress?.Report("Clicking the Log In button.");
        // ClickLoginSubmitAsync gets the outer deadline, not the short field deadline. When the
        // click fails, CredentialsSubmitted is still true, because both values are already in the
        // form.
        if (!await ClickLoginSubmitAsync(deadline, cancellationToken))
        {
            return new LoginAutomationResult(
                CredentialsSubmitted: true,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "Username/password were entered, but the Log In button could not be clicked.");
        }

        await Task.Delay(UiSettleDelay, cancellationToken);
        return await HandlePostCredentialSubmitAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Handles the page whose edits have automation ids idToken1 and idToken2. It returns null (so
    /// the caller keeps going) when no confirmed login window exists or when either id is missing.
    /// When both are present it always returns a result, success or failure.
    /// </summary>
    private async Task<LoginAutomationResult?> TrySubmitForgeRockLoginAsync(SelrozoLoginInput input, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var window = FindSelrozoLoginBrowserWindow();
        if (window is null)
        {
            return null;
        }

        var usernameField = FindByAutomationId(window, "idToken1");
        var passwordField = FindByAutomationId(window, "idToken2");
        if (usernameField is null || passwordField is null)
        {
            return null;
        }

        // A second foreground attempt, after a settle delay, gives a slow window another chance.
        // The final flag decides below whether the Enter keystroke may be sent.
        var windowInForeground = TryBringWindowToForeground(window);
        await Task.Delay(UiSettleDelay, cancellationToken);
        if (!windowInForeground)
        {
            windowInForeground = TryBringWindowToForeground(window);
            await Task.Delay(UiSettleDelay, cancellationToken);
        }

        progress?.Report("Submitting username/email and password on the login form.");
        if (!TrySetLoginFieldValue(usernameField, input.Username, verifyValue: true))
        {
            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "ForgeRock username/email field was detected, but username could not be entered.");
        }

        if (!TrySetLoginFieldValue(passwordField, input.Password, verifyValue: false))
        {
            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "ForgeRock password field was detected, but password could not be entered.");
        }

        // A keystroke goes to whatever window has focus, so whether it may be used depends on
        // whether a scoped resume is active. When the policy refuses it, the only accepted submit
        // is the exact loginButton_0 element, invoked through UIA. Its absence, or any dispatch
        // result other than Dispatched, ends with a not-submitted result.
        if (!GtsResumeActionScopePolicy.CanUseGlobalLoginKeystroke(CurrentGtsResumeActionScope.Value is not null))
        {
            var reviewedLoginButton = FindByAutomationId(window, "loginButton_0");
            if (reviewedLoginButton is null
                || TryInvokeReviewedForgeRockLoginButtonWithDeadline(reviewedLoginButton)
                    != UiaActionDispatchResult.Dispatched)
            {
                return new LoginAutomationResult(
                    CredentialsSubmitted: false,
                    MfaRequired: false,
                    MfaSubmitted: false,
                    MfaCompleted: false,
                    ManualMfaCompleted: false,
                    Message: "Credentials were filled, but scoped resume refused the global Enter fallback because an exact reviewed ForgeRock Log In button could not be rebound and invoked. Complete submission manually or use Continue Automation after the page changes.");
            }

            await Task.Delay(UiSettleDelay, cancellationToken);
            return await HandlePostCredentialSubmitAsync(progress, cancellationToken);
        }

        // The foreground is retried only if both earlier attempts failed. If it still fails, Enter
        // is withheld and the credentials are left filled for the user.
        if (!windowInForeground && !TryBringWindowToForeground(window))
        {
            return new LoginAutomationResult(
                CredentialsSubmitted: false,
                MfaRequired: false,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "Credentials were filled, but the sign-in window could not be brought to the foreground. Click the sign-in window and use Continue Automation.");
        }

        PressKey(VK_RETURN);
        await Task.Delay(UiSettleDelay, cancellationToken);

        return await HandlePostCredentialSubmitAsync(progress, cancellationToken);
    }

    /// <summary>
    /// Polls after a submit until one of three outcomes occurs. MFA is checked first, then whether
    /// the login window is gone (treated as success), then whether the credential form is still
    /// showing. Only after the whole PostCredentialTransitionTimeout passes does it report that no
    /// transition was seen.
    /// </summary>
    private async Task<LoginAutomationResult> HandlePostCredentialSubmitAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        TryDismissSavePasswordPrompt(progress);

        // submittedAt is taken after the save-password prompt is dismissed, so any time spent on
        // that prompt does not count toward the 8-second grace below.
        var submittedAt = DateTimeOffset.Now;
        var transitionDeadline = DateTimeOffset.Now.Add(PostCredentialTransitionTimeout);
        while (DateTimeOffset.Now < transitionDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The email-continue check runs twice: once to enter this branch, and once more to
            // tell HandleMfaAsync whether to try clicking Continue.
            if (IsMfaPromptVisible() || IsMfaEmailContinueVisible())
            {
                return await HandleMfaAsync(attemptEmailContinue: IsMfaEmailContinueVisible(), progress, cancellationToken);
            }

            if (!IsSelrozoLoginBrowserWindowVisible())
            {
                return await CompletePostLoginAsync(new LoginAutomationResult(
                    CredentialsSubmitted: true,
                    MfaRequired: false,
                    MfaSubmitted: false,
                    MfaCompleted: false,
                    ManualMfaCompleted: false,
                    Message: "Username/password submitted."), WorkflowStepExecution, progress, cancellationToken);
            }

            // A visible username or password edit may only mean the page has not changed yet. With
            // the submit at t=0, a form still visible at t=3 s leads to another poll. At t=8 s or
            // later the loop returns a not-advanced result, even though the overall transition
            // timeout has not run out.
            if (FindUsernameField() is not null || FindPasswordField() is not null)
            {
                if (DateTimeOffset.Now - submittedAt >= TimeSpan.FromSeconds(8))
                {
                    return new LoginAutomationResult(
                        CredentialsSubmitted: true,
                        MfaRequired: false,
                        MfaSubmitted: false,
                        MfaCompleted: false,
                        ManualMfaCompleted: false,
                        Message: "Username/password submit did not advance; the credential form is still visible.");
                }
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return new LoginAutomationResult(
            CredentialsSubmitted: true,
            MfaRequired: false,
            MfaSubmitted: false,
            MfaCompleted: false,
            ManualMfaCompleted: false,
            Message: "Username/password were submitted, but login did not show MFA or return to the diagnostic app before the transition timeout.");
    }

    /// <summary>
    /// Asks for the emailed code when a Continue button is offered, then waits for the MFA prompt
    /// to clear. That can happen through the local mock code, through a code from _mfaCodeProvider,
    /// or through manual entry. ManualMfaCompleted is set only when the prompt cleared and neither
    /// automatic submit succeeded.
    /// </summary>
    private async Task<LoginAutomationResult> HandleMfaAsync(bool attemptEmailContinue, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("MFA challenge detected. Checking for preselected email delivery.");
        // This time is recorded before Continue is clicked and is passed to
        // TrySubmitEmailMfaCodeAsync together with the wait deadline.
        var mfaEmailRequestedAt = DateTimeOffset.Now;
        // Because of the && short circuit, the Continue click is attempted only when the caller
        // saw the email-continue control.
        var mfaContinueClicked = attemptEmailContinue && await ClickMfaContinueIfPresentAsync(DateTimeOffset.Now.Add(MfaContinueClickTimeout), cancellationToken);

        if (mfaContinueClicked)
        {
            progress?.Report("Clicked MFA Continue to send the email code.");
            var mfaPromptVisible = await WaitForMfaCodeEntryPromptAsync(
                DateTimeOffset.Now.Add(MfaCodePromptDetectionTimeout),
                cancellationToken);

            progress?.Report(mfaPromptVisible
                ? "MFA code prompt detected. Enter and submit the code in the browser. Automation is paused and will resume when the prompt clears."
                : "MFA email delivery was requested, but the code prompt was not confidently detected. Automation will keep watching for MFA completion.");
        }
        else
        {
            progress?.Report("No MFA Continue button was found. Enter and submit the MFA code in the browser if the code prompt is already visible.");
        }

        var mockMfaSubmitted = false;
        var emailMfaSubmitted = false;
        // One ManualMfaTimeout deadline, fixed here, bounds both the emailed-code submit and the
        // wait for the prompt to clear.
        var mfaWaitDeadline = DateTimeOffset.Now.Add(ManualMfaTimeout);
        // The email branch runs when mock submission is off, or when the mock prompt did not
        // appear within 10 seconds. If mock mode is on and the prompt appeared but the mock submit
        // failed, the email branch is skipped and the code goes straight to the shared wait.
        if (ShouldAutoSubmitLocalMockMfa() && await WaitForMfaCodeEntryPromptAsync(DateTimeOffset.Now.AddSeconds(10), cancellationToken))
        {
            mockMfaSubmitted = TrySubmitLocalMockMfaCode(progress);
            if (mockMfaSubmitted)
            {
                progress?.Report("Simulation Mode entered the simulator MFA code automatically.");
                await Task.Delay(UiSettleDelay, cancellationToken);
                // A successful mock submit returns at once, without waiting for the prompt to
                // clear.
                return await CompletePostLoginAsync(new LoginAutomationResult(
                    CredentialsSubmitted: true,
                    MfaRequired: true,
                    MfaSubmitted: true,
                    MfaCompleted: true,
                    ManualMfaCompleted: false,
                    Message: "MFA prompt cleared after Simulation Mode entered the mock code. Login automation resumed."), WorkflowStepExecution, progress, cancellationToken);
            }
        }
        else if (_mfaCodeProvider is not null && await WaitForMfaCodeEntryPromptAsync(DateTimeOffset.Now.AddSeconds(2), cancellationToken))
        {
            emailMfaSubmitted = await TrySubmitEmailMfaCodeAsync(mfaEmailRequestedAt, mfaWaitDeadline, progress, cancellationToken);
            if (emailMfaSubmitted)
            {
                progress?.Report("Entered the emailed MFA code automatically.");
                await Task.Delay(UiSettleDelay, cancellationToken);
            }
        }

        // waitAfter is now plus MfaPostPromptSettleDelay only when Continue was clicked, and plain
        // now otherwise. It is passed to the clear-wait as its second argument.
        var waitAfter = mfaContinueClicked
            ? DateTimeOffset.Now.Add(MfaPostPromptSettleDelay)
            : DateTimeOffset.Now;
        var proceededPastMfa = await WaitForMfaPromptClearedAsync(mfaWaitDeadline, waitAfter, progress, cancellationToken);
        var mfaSubmitted = mockMfaSubmitted || emailMfaSubmitted;
        // When the prompt did not clear, MfaSubmitted is reported as false even if a code was
        // typed in automatically. Only the cleared case reports which route completed MFA.
        var result = proceededPastMfa
            ? new LoginAutomationResult(
                CredentialsSubmitted: true,
                MfaRequired: true,
                MfaSubmitted: mfaSubmitted,
                MfaCompleted: true,
                ManualMfaCompleted: !mfaSubmitted,
                Message: mockMfaSubmitted
                    ? "MFA prompt cleared after Simulation Mode entered the mock code. Login automation resumed."
                    : emailMfaSubmitted
                    ? "MFA prompt cleared after the emailed code was entered automatically. Login automation resumed."
                    : "MFA prompt cleared after manual entry. Login automation resumed.")
            : new LoginAutomationResult(
                CredentialsSubmitted: true,
                MfaRequired: true,
                MfaSubmitted: false,
                MfaCompleted: false,
                ManualMfaCompleted: false,
                Message: "MFA prompt did not clear before timeout. Finish login manually or run Continue Automation after the prompt changes.");

        return proceededPastMfa
            ? await CompletePostLoginAsync(result, WorkflowStepExecution, progress, cancellationToken)
            : result;
    }

    /// <summary>
    /// Runs all three popup handlers and reports whether any of them acted. The |= operator, unlike
    /// ||, does not short-circuit, so a dismissed save-password prompt does not stop the other two
    /// handlers from running.
    /// </summary>
    private static bool TryClearKnownBlockingPopups(IProgress<string>? progress)
    {
        var dismissed = false;

        // During a scoped resume, this general clearer is refused outright and returns false
        // without touching any window.
        if (CurrentGtsResumeActionScope.Value is not null)
        {
            progress?.Report("Scoped resume withheld the catch-all popup clearer; only an exact reviewed page or prompt handler may mutate the authorized browser.");
            return false;
        }

        dismissed |= TryDismissSavePasswordPrompt(progress);
        dismissed |= TryAcceptExternalAppAccessPrompt(progress);
        dismissed |= TryAcceptLicenseCaution(progress);
        return dismissed;
    }

    /// <summary>
    /// Polls until the deadline for an editable element. A name containing one of nameTerms is
    /// preferred; otherwise the first editable found is taken. It returns null on timeout and
    /// throws on cancellation.
    /// </summary>
    private static async Task<AutomationElement?> WaitForEditableFieldAsync(DateTimeOffset deadline, CancellationToken cancellationToken, params string[] nameTerms)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var match = FindEditableByNameContains(nameTerms) ?? FindFirstEditable();
            if (match is not null)
            {
                return match;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return null;
    }

    private async Task<AutomationElement?> WaitForUsernameFieldAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var field = FindUsernameField();
            if (field is not null)
            {
                return field;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Searches the confirmed login windows in order and returns the first editable whose name
    /// contains a username-like term, so a username edit in any other window is never returned.
    /// </summary>
    private AutomationElement? FindUsernameField()
    {
        foreach (var root in FindConfirmedSelrozoLoginBrowserWindows())
        {
            if (FindEditableByNameContains(root, "username", "user name", "user id", "email", "login") is { } field)
            {
                return field;
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the phase, additional-information choice and report settings for resuming after a
    /// health check, using only this run's execution records and plan. Each rejection sets reason
    /// and returns false with context null.
    /// </summary>
    internal static bool TryResolveHealthCheckResultResumeContext(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        out GtsHealthCheckCompletionResumeContext? context,
        out string reason)
    {
        context = null;
        reason = string.Empty;
        if (workflowStepExecution is null)
        {
            reason = "No active workflow execution scope is attached.";
            return false;
        }

        // Index order is kept, so "latest" means last in ExecutionRecords. Records that are only
        // Planned, LegacyDelegated or Skipped are dropped, while failed or other attempted records
        // stay in and can block the match below.
        var healthChecks = workflowStepExecution.ExecutionRecords
            .Select((record, index) => (record, index))
            .Where(item => item.record.StepKind is CustomWorkflowExecutableStepKind.StartHealthCheck or CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt
                && item.record.Status is not (GtsWorkflowStepExecutionStatus.Planned or GtsWorkflowStepExecutionStatus.LegacyDelegated or GtsWorkflowStepExecutionStatus.Skipped))
            .ToArray();
        if (healthChecks.Length == 0)
        {
            reason = "The active run has no successful Health Check completion-prompt receipt.";
            return false;
        }

        var latestLifecycle = healthChecks[^1];
        // The newest attempted lifecycle record must be a succeeded prompt answer. Example: Start
        // ok (0), Prompt ok (1), Start failed (2) gives a latest of index 2, a Start, so the
        // request is rejected even though an earlier pair succeeded.
        if (latestLifecycle.record.StepKind != CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt
            || latestLifecycle.record.Status != GtsWorkflowStepExecutionStatus.Succeeded)
        {
            reason = "A newer Health Check lifecycle action exists without a later successful completion-prompt receipt; the visible result is not current-run provenance.";
            return false;
        }

        var promptRecord = latestLifecycle.record;
        // Only succeeded starts before the prompt's index count, and the last of them is paired
        // with the prompt.
        var priorStarts = healthChecks
            .Where(item => item.index < latestLifecycle.index
                && item.record.StepKind == CustomWorkflowExecutableStepKind.StartHealthCheck
                && item.record.Status == GtsWorkflowStepExecutionStatus.Succeeded)
            .ToArray();
        if (priorStarts.Length == 0)
        {
            reason = "The completion receipt has no prior successful same-run Health Check start receipt for the same workflow phase.";
            return false;
        }

        var startRecord = priorStarts[^1].record;
        if (startRecord.ParentStepId != promptRecord.ParentStepId)
        {
            reason = "The latest successful Health Check start and completion receipts belong to different workflow phases; the visible result was preserved.";
            return false;
        }

        // Each record is matched back to the plan by Sequence, ParentStepId and Kind. Take(2) is
        // enough to tell exactly one match from zero or several, and anything but exactly one
        // match rejects the request.
        var prompts = workflowStepExecution.ExecutableSteps
            .Where(step => step.Sequence == promptRecord.Sequence
                && step.ParentStepId == promptRecord.ParentStepId
                && step.Kind == CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt)
            .Take(2)
            .ToArray();
        var starts = workflowStepExecution.ExecutableSteps
            .Where(step => step.Sequence == startRecord.Sequence
                && step.ParentStepId == startRecord.ParentStepId
                && step.Kind == CustomWorkflowExecutableStepKind.StartHealthCheck)
            .Take(2)
            .ToArray();
        if (prompts.Length != 1 || starts.Length != 1)
        {
            reason = "The successful Health Check lifecycle receipts do not map uniquely to the active executable plan.";
            return false;
        }

        var prompt = prompts[0];
        var start = starts[0];
        // The prompt's phase must be present and non-blank, and the start's phase must equal it,
        // ignoring case. If the start step has no phase at all, the request is rejected.
        if (!prompt.Options.TryGetValue("phase", out var phase)
            || string.IsNullOrWhiteSpace(phase)
            || !start.Options.TryGetValue("phase", out var startPhase)
            || !string.Equals(phase, startPhase, StringComparison.OrdinalIgnoreCase))
        {
            reason = "The paired Health Check start and completion receipts do not carry one matching active-plan phase.";
            return false;
        }

        // Enum.TryParse also accepts numeric strings that name no member, so IsDefined is needed
        // to reject values such as an out-of-range number.
        if (!prompt.Options.TryGetValue("additionalInformationChoice", out var rawChoice)
            || !Enum.TryParse<HealthCheckAdditionalInformationChoice>(rawChoice, ignoreCase: true, out var choice)
            || !Enum.IsDefined(choice))
        {
            reason = "The active completion-prompt plan does not contain one reviewed additional-information choice.";
            return false;
        }

        // A report is eligible when any plan step under the same parent is a print-report step
        // whose phase option matches.
        var hasReportPrintEligibility = workflowStepExecution.ExecutableSteps.Any(step => step.ParentStepId == promptRecord.ParentStepId
            && step.Kind == CustomWorkflowExecutableStepKind.PrintHealthCheckReport
            && StepOptionEquals(step, "phase", phase));
        context = new GtsHealthCheckCompletionResumeContext(
            phase,
            choice,
            hasReportPrintEligibility,
            CreateHealthCheckReportFileName(phase, workflowStepExecution.Context.RunId));
        return true;
    }

    /// <summary>
    /// Returns true with an ambiguous-session result when automation must not pick a page, and
    /// false with result null when the sessions are unambiguous (or none exist). Any window without
    /// a browser identity, or one that is classed as both GTS and login or as neither, ends the
    /// check at once as ambiguous.
    /// </summary>
    private static bool TryCreateAmbiguousResumeSessionResult(
        bool launched,
        string launchTarget,
        IReadOnlyList<AutomationElement> potentialSessions,
        out GtsServerLoginResult? result)
    {
        result = null;
        if (potentialSessions.Count == 0)
        {
            return false;
        }

        var simulationTarget = IsLocalMockLaunchTarget(launchTarget);
        var gtsIdentities = new List<GtsBrowserWindowIdentity>();
        var selrozoIdentities = new List<GtsBrowserWindowIdentity>();
        foreach (var session in potentialSessions)
        {
            if (!TryCreateBrowserWindowIdentity(session, out var identity))
            {
                result = CreateAmbiguousResumeSessionResult(launched, launchTarget);
                return true;
            }

            var gts = ContainsConfirmedConfiguredGtsSessionOrigin(session, simulationTarget);
            var selrozo = ContainsConfirmedSelrozoLoginOrigin(session, simulationTarget);
            if (gts == selrozo)
            {
                // Identity/origin evidence is missing or simultaneously claims both classes.
                // Keep the operator's page and select no reviewed action for this invocation.
                result = CreateAmbiguousResumeSessionResult(launched, launchTarget);
                return true;
            }

            (gts ? gtsIdentities : selrozoIdentities).Add(identity);
        }

        // Only one window is present and it was classified as exactly one kind, so there is
        // nothing to choose between.
        if (potentialSessions.Count == 1)
        {
            return false;
        }

        // The one exception for several windows: exactly one GTS and one login identity, both in
        // the same process with the same start ticks, where some window shows a configured GTS
        // origin together with a Server Login anchor. Two GTS windows, or two from different
        // processes, fall through to ambiguous.
        if (gtsIdentities.Count == 1
            && selrozoIdentities.Count == 1
            && gtsIdentities[0].ProcessId == selrozoIdentities[0].ProcessId
            && gtsIdentities[0].ProcessStartedAtUtcTicks == selrozoIdentities[0].ProcessStartedAtUtcTicks
            && potentialSessions.Any(window => ContainsConfirmedConfiguredGtsSessionOrigin(window, simulationTarget)
                && ContainsServerLoginDocumentAnchor(window)))
        {
            // The same browser process showing the server-login page still binds one target page.
            return false;
        }

        result = CreateAmbiguousResumeSessionResult(launched, launchTarget);
        return true;
    }

    /// <summary>
    /// The result reports that nothing was clicked and no prompt was detected. The evidence entry
    /// tags the observation with the LaunchMonitorDeadline action.
    /// </summary>
    private static GtsServerLoginResult CreateAmbiguousResumeSessionResult(bool launched, string launchTarget)
    {
        return new GtsServerLoginResult(
            launched,
            ServerLoginClicked: false,
            LoginPromptDetected: false,
            Message: "Multiple diagnostic browser sessions or conflicting reviewed pages are open. ZalmeLia preserved them and did not choose a page for automation; close the stale GTS tab/window, then use Continue Automation.",
            LaunchTarget: launchTarget,
            Evidence: new Dictionary<string, string>
            {
                ["launchObservation.action"] = "LaunchMonitorDeadline"
            });
    }

    /// <summary>
    /// Builds a result for scoped-resume cases, appending the reviewed caller reason to a fixed
    /// note. Current window evidence is merged with two flags that
    /// IsResumeActionScopeRedetectionResult reads back later.
    /// </summary>
    private static GtsServerLoginResult CreateResumeActionScopeRedetectionResult(
        bool launched,
        string launchTarget,
        string reason)
    {
        return new GtsServerLoginResult(
            launched,
            ServerLoginClicked: false,
            LoginPromptDetected: false,
            Message: reason + " The session will be re-detected within the bounded resume loop; no action was reported as successful.",
            LaunchTarget: launchTarget,
            Evidence: MergeAutomationEvidence(
                CaptureWindowEvidence(),
                new Dictionary<string, string>
                {
                    ["resumeActionScopeRedetectionRequired"] = bool.TrueString,
                    ["resumeActionScopeMutationAuthorized"] = bool.FalseString
                }));
    }

    private static bool IsResumeActionScopeRedetectionResult(GtsServerLoginResult result)
    {
        // bool.TrueString is "True", and bool.TryParse reads it back. The key is matched ignoring
        // case, and any unparsable or false value counts as not requiring redetection.
        return result.Evidence.Any(pair => pair.Key.Equals("resumeActionScopeRedetectionRequired", StringComparison.OrdinalIgnoreCase)
            && bool.TryParse(pair.Value, out var required)
            && required);
    }

    /// <summary>
    /// Looks for an exact "Server Login" name first, then for a name containing it. Any UIA
    /// exception, such as the window closing during the search, is treated as no anchor.
    /// </summary>
    private static bool ContainsServerLoginDocumentAnchor(AutomationElement window)
    {
        try
        {
            return FindExactNameFast(window, "Server Login") is not null
                || FindElementByNameContains(window, "Server Login", true) is not null;
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// Takes the earlier of the outer deadline and now plus LoginFieldTransitionTimeout. For
    /// example, with the outer deadline 5 s away and a 20 s field timeout, the 5 s deadline wins.
    /// </summary>
    private DateTimeOffset ShortLoginFieldDeadline(DateTimeOffset outerDeadline)
    {
        return Min(outerDeadline, DateTimeOffset.Now + LoginFieldTransitionTimeout);
    }

    private void TryFillVisibleUsername(SelrozoLoginInput input)
    {
        var usernameField = FindUsernameField();
        if (usernameField is not null)
        {
            TrySetLoginFieldValue(usernameField, input.Username, verifyValue: true);
        }
    }

    private async Task<AutomationElement?> WaitForPasswordFieldAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var field = FindPasswordField();
            if (field is not null)
            {
                return field;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Marks a field as a one-time code field by its name or by automation id callback_0_0 or
    /// callback_0_1, so that such a field is not taken for the login password even when it is
    /// marked as a password. Any UIA exception gives false.
    /// </summary>
    private static bool IsOneTimeCodeField(AutomationElement candidate)
    {
        try
        {
            var current = candidate.Current;
            var name = current.Name;
            if (!string.IsNullOrWhiteSpace(name)
                && ContainsAny(name, "one time", "one-time", "passcode", "otp", "verification code", "security code", "authentication code"))
            {
                return true;
            }

            current = candidate.Current;
            return current.AutomationId is "callback_0_0" or "callback_0_1";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first enabled, on-screen password edit with a usable bounding box that sits
    /// inside a document, searching window by window. If none is inside a document, it returns the
    /// first qualifying edit found outside one. A candidate that throws during inspection, for
    /// example because it vanished, is skipped.
    /// </summary>
    private AutomationElement? FindPasswordField()
    {
        AutomationElement? fallback = null;
        foreach (var window in FindConfirmedSelrozoLoginBrowserWindows())
        {
            foreach (var candidate in FindDescendants(window))
            {
                try
                {
                    if (!Equals(candidate.Current.ControlType, ControlType.Edit) || !candidate.Current.IsEnabled || candidate.Current.IsOffscreen || !HasUsableBoundingRectangle(candidate))
                    {
                        continue;
                    }

                    // If the password property cannot be read as a bool, the candidate is treated
                    // as not a password field.
                    var isPassword = candidate.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty) as bool? ?? false;
                    if (!isPassword || IsOneTimeCodeField(candidate))
                    {
                        continue;
                    }

                    if (IsInsideDocument(candidate))
                    {
                        return candidate;
                    }

                    fallback ??= candidate;
                }
                catch
                {
                    continue;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// Each pass tries a direct click, then scrolls the candidate windows down and tries again,
    /// then tries the browser fallback, and only then waits. The save-password prompt is cleared at
    /// the start of every pass so that it cannot cover the button.
    /// </summary>
    private async Task<bool> ClickLoginSubmitAsync(DateTimeOffset deadline, CancellationToken cancellationToken)
    {
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TryDismissSavePasswordPrompt();

            if (TryClickLoginSubmitAction())
            {
                return true;
            }

            ScrollCandidateWindowsDown();
            await Task.Delay(FastPollDelay, cancellationToken);
            if (TryClickLoginSubmitAction())
            {
                return true;
            }

            if (TryClickBrowserLoginSubmitFallback())
            {
                return true;
            }

            await Task.Delay(FastPollDelay, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Dismisses the prompt only when a Not now or Never action exists and the window also shows
    /// save-password text or a Save action. This keeps an unrelated "Not now" button from being
    /// clicked. It stops after the first dismissal.
    /// </summary>
    private static bool TryDismissSavePasswordPrompt(IProgress<string>? progress = null)
    {
        foreach (var window in FindCandidateTopLevelWindows())
        {
            var notNow = FindVisibleActionByExactName(window, "Not now") ?? FindVisibleActionByExactName(window, "Never");
            if (notNow is null)
            {
                continue;
            }

            var promptLooksLikeSavePassword = FindElementByNameContains(window, "Save your password", false) is not null
                || FindVisibleActionByExactName(window, "Save") is not null;
            if (promptLooksLikeSavePassword && TryInvokeOrClick(notNow, true, null, GtsSensitiveActionSafety.Conservative))
            {
                progress?.Report("Dismissed Edge save-password prompt with Not now.");
                // This method is static and synchronous, so the settle delay blocks the calling
                // thread instead of being awaited.
                Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
                return true;
            }
        }

        return false;
    }
}
