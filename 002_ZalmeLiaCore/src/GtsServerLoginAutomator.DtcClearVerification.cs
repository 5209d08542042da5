/*
 * Finds dealer sign-in controls and drives the DTC clear phase of a health-check workflow. The UI
 * Automation helpers search only browser windows that are already open; they take the
 * verification-code field, its Verify button, the set-login link or the Text method button, and
 * bind each control to the window it came from. The DTC part loops through the same steps: it
 * probes the desktop out of process, rebuilds the episode receipt from the prompt journal through
 * DtcClearPhasePolicy, logs a diagnostic entry and, once completion is proven, writes a receipt
 * file. All of this state lives on the current DtcClearRuntimeEpisode, which is updated in place:
 * Receipt, LastAuthority and ScanTransition.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;
using ZalmeLia.Core.VehicleExploration;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    public string? SimulationGtsRelease { get; set; }

    /// <summary>
    /// True only when a recorded health-check completion prompt answer succeeded with phase
    /// "post-clear" and its promptTiming was not "before-scan". A missing promptTiming reads as
    /// null, which is not "before-scan", so it counts. When WorkflowStepExecution is null, the
    /// null-conditional gives null, and null == true is false.
    /// </summary>
    private bool HasAcceptedLegacyDtcCompletion()
        => WorkflowStepExecution?.ExecutionRecords.Any(static record =>
            record.StepKind == CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt
            && record.Status == GtsWorkflowStepExecutionStatus.Succeeded
            && record.Options.GetValueOrDefault("phase") == "post-clear"
            && record.Data.GetValueOrDefault("promptTiming") != "before-scan") == true;

    /// <summary>
    /// Enters the code and presses the button, in this order: find the field, find the button in
    /// the same window, bring that window forward, wait, scroll, type, wait, click. Each failure
    /// reports a reason and returns false before any later step runs. No message ever includes the
    /// code itself.
    /// </summary>
    private static bool TrySubmitDealerMfaCode(MfaCodeResult codeResult, IProgress<string>? progress)
    {
        // A null result means no browser window holds an enabled control with this id, for example
        // when the page has moved on since the code was requested.
        if (FindDealerElement(DealerEntraCodeFieldId) is not (AutomationElement verificationWindow, AutomationElement codeField))
        {
            progress?.Report("Dealer flow: received an OTP but the verification-code field is no longer available.");
            return false;
        }

        // UIA ids are window-local. Bind the button to the same window
        // that supplied the field instead of letting the shared finder
        // select an unrelated window with a colliding control id.
        AutomationElement? verifyButton = FindByAutomationId(verificationWindow, DealerEntraCodeSubmitButtonId)
            ?? FindVisibleButtonByExactName(verificationWindow, "Verify")
            ?? FindVisibleButtonByExactName(verificationWindow, "Continue");
        if (verifyButton is null)
        {
            progress?.Report("Dealer flow: received an OTP but could not find the Verify button. The code was not entered.");
            return false;
        }

        // The settle delay lets the foreground change take effect before the field is scrolled and
        // typed into.
        TryBringWindowToForeground(verificationWindow);
        Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
        TryScrollIntoView(codeField);
        // verifyValue asks for the written value to be checked, so a field that dropped or changed
        // the text counts as a failure and the button is not pressed.
        if (!TrySetLoginFieldValue(codeField, codeResult.Code, verifyValue: true))
        {
            progress?.Report("Dealer flow: received an OTP but could not enter it in the verification field.");
            return false;
        }

        // A second settle delay gives the page time to react to the typed code before Verify is
        // pressed.
        Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
        // Keep the sensitive interaction in the exact OTP window.
        if (!TryInvokeOrForegroundClick(
            verifyButton,
            verificationWindow,
            bringToForeground: true,
            progress,
            "Entered the dealer verification code, but could not bring the Verify button to the foreground.",
            GtsSensitiveActionSafety.Conservative))
        {
            return false;
        }

        // Only the code's source and its local receive time (short time format) are reported.
        progress?.Report(
            $"Dealer flow: submitted a fresh verification code from {codeResult.SourceDescription} received at {codeResult.ReceivedAt.LocalDateTime:t}.");
        return true;
    }

    /// <summary>
    /// Only the first flag carries the caller's credentialsSubmitted value; every other flag is
    /// false, and the message is the current quarantine message.
    /// </summary>
    private static LoginAutomationResult CreateDealerSensitiveUiaQuarantineResult(bool credentialsSubmitted)
        => new(
            credentialsSubmitted,
            false,
            false,
            false,
            false,
            GetSensitiveUiaActionQuarantineMessage(),
            false,
            false,
            false,
            false,
            false,
            false,
            false);

    /// <summary>Returns already-owned visible browser windows without launching a browser.</summary>
    private static IEnumerable<AutomationElement> FindCandidateBrowserWindows()
    {
        // Enumeration is lazy, so a caller that stops at the first match never inspects later
        // windows.
        foreach (var window in FindCandidateTopLevelWindows())
        {
            bool isBrowser;
            try
            {
                // GetProcessById throws if the process has exited. Treating any failure as "not a
                // browser" keeps one dead window from ending the whole enumeration.
                isBrowser = IsBrowserProcess(Process.GetProcessById(window.Current.ProcessId).ProcessName);
            }
            catch
            {
                isBrowser = false;
            }

            if (isBrowser)
            {
                yield return window;
            }
        }
    }

    /// <summary>
    /// Returns the first browser window that contains an enabled element with this id. A disabled
    /// match, or a lookup that throws, is skipped so later windows still get a chance.
    /// </summary>
    private static (AutomationElement Window, AutomationElement Element)? FindDealerElement(string automationId)
    {
        foreach (var window in FindCandidateBrowserWindows())
        {
            AutomationElement? element;
            try
            {
                element = FindByAutomationId(window, automationId);
            }
            catch
            {
                element = null;
            }
            if (element is not null && IsElementEnabled(element))
            {
                return (window, element);
            }
        }
        return null;
    }

    /// <summary>Return only an already-rendered control; never mutate or prepare a dealer page.</summary>
    private static (AutomationElement Window, AutomationElement LoginLink)? FindDealerSetLoginLinkAcrossWindows()
    {
        // The stable control ID is window-local, so an unrelated dealer window
        // may contain a colliding control. Search every owned browser window.
        if (FindDealerElement(DealerSetLoginLinkAutomationId) is (var window, var link))
        {
            return (window, link);
        }

        // Second pass, used only when no window exposes the stable id: match by accessible name
        // instead, again returning the window that supplied the link.
        foreach (var fallbackWindow in FindCandidateBrowserWindows())
        {
            AutomationElement? fallbackLink;
            try
            {
                fallbackLink = FindDealerSetLoginLink(fallbackWindow);
            }
            catch
            {
                fallbackLink = null;
            }
            if (fallbackLink is not null)
            {
                return (fallbackWindow, fallbackLink);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first enabled Button in any browser window whose accessible name passes
    /// DealerTextMethodButtonNameMatches. Elements that throw while being read, such as ones
    /// removed mid-walk, are skipped.
    /// </summary>
    private static (AutomationElement Window, AutomationElement Button)? FindDealerTextMethodButton()
    {
        foreach (var window in FindCandidateBrowserWindows())
        {
            foreach (var button in FindDescendants(window))
            {
                try
                {
                    if (button.Current.ControlType == ControlType.Button
                        && button.Current.IsEnabled
                        && DealerTextMethodButtonNameMatches(button.Current.Name))
                    {
                        return (window, button);
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Examples: "Text" and "Text  me at ***12" (normalized to "Text me at ***12") match. "Send
    /// text" does not, and neither does "Textual", because a trailing space is required after
    /// "text".
    /// </summary>
    internal static bool DealerTextMethodButtonNameMatches(string? name)
    {
        // The live dealer sentence can include descendants that mention a
        // masked phone number. Accept only a Text-first accessible name,
        // never arbitrary text containing the word.
        string normalized = NormalizeUiText(name);
        return normalized.Equals("text", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("text ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A stale or unreadable element counts as disabled rather than throwing into the caller's
    /// search loop.
    /// </summary>
    private static bool IsElementEnabled(AutomationElement element)
    {
        try
        {
            return element.Current.IsEnabled;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A failed scroll is ignored, so typing into the field is still attempted afterwards.
    /// </summary>
    private static void TryScrollIntoView(AutomationElement element)
    {
        try
        {
            TryScrollIntoViewWithDeadline(element);
        }
        catch
        {
        }
    }

    /// <summary>
    /// If the matching element cannot be acted on itself, which is typical of a text node inside a
    /// link, the nearest actionable ancestor is returned instead. Read failures skip that
    /// descendant.
    /// </summary>
    internal static AutomationElement? FindDealerSetLoginLink(AutomationElement root)
    {
        foreach (var descendant in FindDescendants(root))
        {
            try
            {
                if (!DealerSetLoginLinkNameMatches(descendant.Current.Name))
                {
                    continue;
                }

                if (IsActionable(descendant))
                {
                    return descendant;
                }

                AutomationElement? actionableAncestor = FindActionableAncestor(descendant);
                if (actionableAncestor is not null)
                {
                    return actionableAncestor;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up the control view and checks at most four parents, for depths 0 to 3. For example, a
    /// text node inside a span inside a link finds the link at depth 1. Returns null if nothing
    /// actionable is found or the walk throws.
    /// </summary>
    private static AutomationElement? FindActionableAncestor(AutomationElement element)
    {
        try
        {
            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement? parent = walker.GetParent(element);
            for (int depth = 0; parent is not null && depth < 4; depth++)
            {
                if (IsActionable(parent))
                {
                    return parent;
                }

                parent = walker.GetParent(parent);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Whitespace is collapsed first, so "Set\n  Login here" matches, while "SetLogin" does not.
    /// </summary>
    internal static bool DealerSetLoginLinkNameMatches(string? name)
        => NormalizeUiText(name).Contains("set login", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, and RemoveEmptyEntries drops the
    /// empty pieces between runs. Example: "  Set\tLogin  " becomes "Set Login". Null becomes an
    /// empty string.
    /// </summary>
    private static string NormalizeUiText(string? value)
        => string.Join(' ', (value ?? string.Empty).Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Case-insensitive substring test over each descendant's Name; descendants that throw are
    /// skipped. An empty text matches the first readable descendant.
    /// </summary>
    private static bool ContainsDescendantText(AutomationElement root, string text)
    {
        foreach (var descendant in FindDescendants(root))
        {
            try
            {
                if (descendant.Current.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Needs exactly one AcceptDtcClearPrompts step in the plan, plus a succeeded record of that
    /// kind with the same ParentStepId. With zero or two such steps the result is false, whatever
    /// records exist.
    /// </summary>
    internal static bool HasVerifiedDtcClearConfirmation(GtsWorkflowStepExecutionScope? scope)
    {
        if (scope is null)
        {
            return false;
        }

        CustomWorkflowExecutableStep[] confirmations = scope.ExecutableSteps
            .Where(static step => step.Kind == CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts)
            .ToArray();
        return confirmations.Length == 1
            && scope.ExecutionRecords.Any(record =>
                record.ParentStepId == confirmations[0].ParentStepId
                && record.StepKind == CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts
                && record.Status == GtsWorkflowStepExecutionStatus.Succeeded);
    }

    /// <summary>
    /// Evaluates the phase from the episode receipt, then feeds the result and the elapsed time to
    /// the wait monitor. It appends a diagnostic entry and may report progress. When the monitor
    /// says to stop, it throws DtcClearWaitStoppedException, so no code after the caller's call to
    /// this method runs.
    /// </summary>
    private void RecordDtcPhaseEvaluation(
        DtcClearRuntimeEpisode episode,
        DtcClearObservationStage stage,
        GtsObservationResponse? response,
        DtcClearDestinationObservation? destination,
        IProgress<string>? progress,
        string? probeDisposition = null)
    {
        var evaluation = DtcClearPhaseDiagnostics.Evaluate(
            episode.Receipt,
            episode.RefreshRequested,
            stage,
            response,
            destination,
            episode.ScanTransition,
            HasAcceptedLegacyDtcCompletion());
        // Elapsed is read once, so the monitor, the diagnostic entry and the progress message all
        // share the same value.
        TimeSpan elapsed = episode.Elapsed.Elapsed;
        DtcClearWaitEvaluation progressWindow = episode.WaitMonitor.Observe(elapsed, evaluation);
        episode.Diagnostics.Append(new DtcClearPhaseDiagnosticEntry(
            "autoemate.dtc-clear-phase-observation.v1",
            episode.RunId,
            DateTimeOffset.UtcNow,
            elapsed,
            stage.ToString(),
            episode.Receipt,
            evaluation,
            progressWindow,
            episode.LastAuthority,
            destination,
            episode.ScanTransition,
            probeDisposition));
        if (progressWindow.ReportProgress && progress is not null)
        {
            // A stop reason takes priority. Otherwise the message shows whole seconds; for
            // example, 42.6 s prints as "43s".
            progress.Report(progressWindow.StopReason
                ?? $"{DtcClearPhaseDiagnostics.Message(evaluation)} Elapsed: {elapsed.TotalSeconds:F0}s.");
        }
        if (progressWindow.ShouldStop)
        {
            throw new DtcClearWaitStoppedException(progressWindow.StopReason!);
        }
    }

    /// <summary>
    /// With no active episode, every candidate window is returned unfiltered. With one, a window is
    /// kept only when its process id, process start ticks and native handle equal the episode
    /// session, it has exactly one tab, and its origin is the configured GTS target. A read that
    /// fails through TryReadDtcClearObservation drops the window.
    /// </summary>
    private static IEnumerable<AutomationElement> FindHealthCheckPhaseWindows()
    {
        IEnumerable<AutomationElement> candidates = FindCandidateTopLevelWindows();
        DtcClearRuntimeEpisode? episode = CurrentDtcClearEpisode.Value;
        if (episode is null)
        {
            return candidates;
        }

        return candidates.Where(window => TryReadDtcClearObservation(() =>
            TryCreateBrowserWindowIdentity(window, out GtsBrowserWindowIdentity identity)
            && episode.Session == new DtcClearSessionBinding(
                identity.ProcessId,
                identity.ProcessStartedAtUtcTicks,
                identity.NativeWindowHandle)
            && HasExactlyOneBrowserTab(window)
            && TryGetResumeAuthorizedOrigin(
                window,
                episode.LaunchTarget,
                out GtsResumeAuthorizedOrigin origin)
            && origin == GtsResumeAuthorizedOrigin.ConfiguredGts,
            out bool authorized) && authorized);
    }

    /// <summary>
    /// Prompt identity is not authority. Every observation accepted for either clear mutation or completion 
    /// use comes from this typed snapshot of health-check evidence.
    /// </summary>
    private async Task<GtsObservationResponse?> ObserveDtcPhaseAuthorityAsync(
        DtcClearRuntimeEpisode episode,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Each probe gets a deadline 12 seconds from now.
        GtsObservationProbeRunResult observation = await ObserveDesktopOutOfProcessAsync(
            episode.LaunchTarget,
            DateTimeOffset.UtcNow.AddSeconds(12),
            cancellationToken);
        // LastAuthority is stored even when the probe did not complete. The receipt is rebuilt
        // from the journal alone, with null passed for both the destination and the scan
        // transition.
        episode.LastAuthority = observation.Response;
        episode.Receipt = DtcClearPhasePolicy.Evaluate(
            episode.RunId,
            episode.Session,
            episode.VehicleVin,
            episode.Journal.Read(),
            null,
            null) with { GtsRelease = episode.Release };

        // Only a Completed probe counts as phase evidence. Any other disposition is passed on as
        // null.
        GtsObservationResponse? phaseObservation =
            observation.Disposition == GtsObservationProbeRunDisposition.Completed
                ? observation.Response
                : null;
        // The scan transition is stored before the diagnostic is recorded, so the evaluation below
        // already sees it.
        if (phaseObservation is not null && DtcClearPhasePolicy.IsScanTransition(
            episode.Receipt,
            phaseObservation))
        {
            episode.ScanTransition = phaseObservation;
        }
        // The probe disposition is logged for every attempt, bound or not. This call may throw to
        // stop the wait.
        RecordDtcPhaseEvaluation(
            episode,
            DtcClearObservationStage.Authority,
            phaseObservation,
            null,
            progress,
            observation.Disposition.ToString());
        // An observation that does not bind to the episode session is logged but returned as null,
        // so the caller retries instead of acting on another window.
        return phaseObservation is not null
            && DtcClearPhasePolicy.IsBoundObservation(phaseObservation, episode.Session)
            ? phaseObservation
            : null;
    }

    /// <summary>
    /// Null means there was no operation lease, the probe failed, or the re-read disagreed. A
    /// non-null result with false means something was observed but it was not a verified
    /// health-check result for the expected session.
    /// </summary>
    private async Task<DtcClearDestinationObservation?> ObserveDtcClearResultAsync(
        string runDirectory,
        string launchTarget,
        DtcClearSessionBinding? expected,
        CancellationToken cancellationToken)
    {
        // Without the automation lease no probe runs. The using statement releases the lease when
        // the method exits.
        if (!TryAcquireGtsAutomationOperationLease(out GtsAutomationOperationLease? operationLease, bindToCurrentContext: true)
            || operationLease is null)
        {
            return null;
        }
        using GtsAutomationOperationLease observationLease = operationLease;
        GtsObservationProbeRunResult observation = await ObserveDesktopOutOfProcessAsync(
            launchTarget,
            DateTimeOffset.UtcNow.AddSeconds(12),
            cancellationToken);
        if (observation.Disposition != GtsObservationProbeRunDisposition.Completed
            || observation.Response is null)
        {
            return null;
        }
        GtsObservationResponse response = observation.Response;
        DtcClearSessionBinding? observedSession = DtcClearPhasePolicy.ResultSession(response);
        // && binds tighter than ||: the observation is rejected when no session can be derived, or
        // when an expected session was given and differs. A null expected accepts any session.
        if (observedSession is null || expected is not null && expected != observedSession)
        {
            return new DtcClearDestinationObservation(response, null, false);
        }
        GtsObservationWindow window = response.Windows[0];
        // The reader is bound to the exact process, start time and window handle of the probed
        // window, so its UIA read cannot drift to another window.
        GtsModuleSnapshotUiaPilotSession reader = new(WorkflowStepExecution?.Context.RunId, false);
        try
        {
            var header = await reader.ObserveAsync(
                new GtsModuleSnapshotPilotWindowBinding
                {
                    ProcessId = window.ProcessId,
                    ProcessStartedAtUtc = new DateTime(window.ProcessStartedAtUtcTicks, DateTimeKind.Utc),
                    NativeWindowHandle = window.NativeWindowHandle,
                    ProcessName = window.ProcessName
                },
                "DTC phase identity",
                Path.Combine(runDirectory, "dtc-phase-evidence"),
                cancellationToken);
            // The identity read must show the Health Check Result screen and a full VIN; anything
            // else is returned as unverified.
            if (header.Screen != GtsModuleSnapshotPilotScreen.HealthCheckResult
                || !DtcClearPhaseReceipt.IsFullVin(header.ObservedFullVin))
            {
                return new DtcClearDestinationObservation(response, null, false);
            }
            // A second probe after the UIA read must report the same session; otherwise null is
            // returned and the VIN is not trusted.
            GtsObservationProbeRunResult reread = await ObserveDesktopOutOfProcessAsync(
                launchTarget,
                DateTimeOffset.UtcNow.AddSeconds(12),
                cancellationToken);
            if (reread.Disposition != GtsObservationProbeRunDisposition.Completed
                || reread.Response is null
                || DtcClearPhasePolicy.ResultSession(reread.Response) != observedSession)
            {
                return null;
            }
            return new DtcClearDestinationObservation(
                reread.Response,
                header.ObservedFullVin,
                true);
        }
        finally
        {
            // If the reader is left quarantined, a session-wide quarantine is set under the gate,
            // which blocks later sensitive actions. If a read is still draining, the lease is kept
            // until that drain completes instead of being released when the using block ends.
            if (reader.IsQuarantined)
            {
                lock (SensitiveUiaActionQuarantineGate)
                {
                    SetSensitiveUiaActionQuarantineLocked(
                        "The DTC phase identity reader has an unresolved UIA operation. Preserve GTS and restart AutOEMate before further automation.");
                }
            }
            else if (reader.IsDrainingRead)
            {
                observationLease.RetainUntilReadDrained(reader.DrainCompletion);
            }
        }
    }

    /// <summary>
    /// Verifies that the recorded mutation reached the requested target. The
    /// read-and-drain lease is released before the file is written.
    /// </summary>
    private async Task<bool> VerifyDtcClearDestinationAsync(
        DtcClearRuntimeEpisode episode,
        string runDirectory,
        string launchTarget,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The journal is read once, so both receipt evaluations below use the same entries.
        IReadOnlyList<DtcClearPromptEntry> entries = episode.Journal.Read();
        var mutated = DtcClearPhasePolicy.Evaluate(
            episode.RunId,
            episode.Session,
            episode.VehicleVin,
            entries,
            null,
            null);
        episode.Receipt = mutated with { GtsRelease = episode.Release };
        // The journal contains mutation-time identities only. Destination
        // evidence must bind to the same typed session used for the phase.
        if (!episode.Receipt.ClearConfirmationDispatched)
        {
            // If no clear confirmation was dispatched, only an authority diagnostic is recorded
            // and no destination probe runs.
            RecordDtcPhaseEvaluation(episode, DtcClearObservationStage.Authority, episode.LastAuthority, null, progress);
            return false;
        }
        DtcClearDestinationObservation? result = await ObserveDtcClearResultAsync(
            runDirectory,
            launchTarget,
            episode.Session,
            cancellationToken);
        // A quarantine raised during the observation ends verification before any receipt is
        // evaluated or written.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return false;
        }
        if (result is not null && DtcClearPhasePolicy.IsScanTransition(episode.Receipt, result.Response))
        {
            episode.ScanTransition = result.Response;
        }
        // Computed once, so the automatic-refresh adjustment and the completion requirement see
        // the same value.
        bool legacyRefreshCompleted = HasAcceptedLegacyDtcCompletion();
        var observed = DtcClearPhasePolicy.Evaluate(
            episode.RunId,
            episode.Session,
            episode.VehicleVin,
            entries,
            result,
            episode.ScanTransition);
        episode.Receipt = observed with { GtsRelease = episode.Release };
        // The legacy automatic-refresh adjustment applies only when a refresh was configured and
        // the receipt records Refresh as the choice.
        if (episode.RefreshRequested
            && episode.Receipt.RefreshChoice == DtcClearRefreshChoice.Refresh)
        {
            episode.Receipt = DtcClearPhasePolicy.WithLegacyAutomaticRefresh(
                episode.Receipt,
                episode.Release,
                episode.ScanTransition,
                legacyRefreshCompleted,
                result);
        }
        episode.Receipt = DtcClearPhasePolicy.RequireConfiguredCompletion(
            episode.Receipt,
            episode.RefreshRequested,
            legacyRefreshCompleted);
        // This call may throw to stop the wait, in which case no receipt file is written.
        RecordDtcPhaseEvaluation(episode, DtcClearObservationStage.Destination, result?.Response, result, progress);
        // Under the legacy profile, a requested refresh also needs an accepted post-clear
        // completion prompt before the phase can count as complete.
        if (episode.RefreshRequested
            && GtsVersionPolicy.Select(episode.Release) == GtsWorkflowProfile.LegacyThrough20260300102
            && !legacyRefreshCompleted)
        {
            return false;
        }
        bool applicable = episode.Receipt.IsCompleteFor(episode.RefreshRequested);
        if (!applicable)
        {
            return false;
        }
        // The file name holds 32 hex digits from a new Guid. CreateNew throws rather than
        // overwrite an existing file.
        string receipt = Path.Combine(runDirectory, $"dtc-clear-phase-{Guid.NewGuid():N}.json");
        await using var output = new FileStream(
            receipt,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);
        await JsonSerializer.SerializeAsync(
            output,
            new
            {
                schemaVersion = "autoemate.dtc-clear-phase.v1",
                receipt = episode.Receipt,
                scanTransition = episode.ScanTransition,
                destination = result
            },
            cancellationToken: cancellationToken);
        // FlushAsync empties the stream buffer, and Flush(flushToDisk: true) then asks the OS to
        // write the data to disk before true is returned.
        await output.FlushAsync(cancellationToken);
        output.Flush(flushToDisk: true);
        return true;
    }

    /// <summary>Completes the schema-bound decline prompt without re-entering clear logic.</summary>
    private async Task WaitForDeclinedDtcRefreshAsync(
        DtcClearRuntimeEpisode episode,
        GtsWorkflowStepExecutionScope scope,
        string launchTarget,
        DateTimeOffset deadline,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("Waiting for DTC Clear completion, then declining the configured post-clear refresh.");
        // Returns normally after completion, after a quarantine, or when the deadline passes; the
        // caller cannot tell these apart from the return value. Cancellation throws.
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return;
            }
            GtsObservationResponse? authority = await ObserveDtcPhaseAuthorityAsync(
                episode,
                progress,
                cancellationToken);
            if (authority is null)
            {
                // Polls once per second until a bound authority observation appears.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                continue;
            }
            using IDisposable _ = EnterObservationEvidenceScope(authority);
            // Prompt acceptance runs inside an evidence scope tied to this authority. Destination
            // verification runs only on an iteration where no prompt was accepted, since an
            // accepted prompt means the screen is still changing.
            bool accepted = await ExecuteDtcClearPromptAcceptanceAsync(scope, progress, cancellationToken);
            bool completed = !accepted && await VerifyDtcClearDestinationAsync(
                episode,
                scope.Context.RunDirectory,
                launchTarget,
                progress,
                cancellationToken);
            if (completed)
            {
                return;
            }
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    /// <summary>
    /// The core workflow runs through RunVersionedWorkflowAsync with the same cancellation token.
    /// </summary>
    public Task<GtsServerLoginResult> ClearDtcsAndPrintHealthCheckResultAsync(
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        HealthCheckStepConfig? postClearHealthCheck = null,
        DtcClearStepConfig? dtcClear = null)
        => RunVersionedWorkflowAsync(
            () => ClearDtcsAndPrintHealthCheckResultCoreAsync(progress, timeout, cancellationToken, postClearHealthCheck, dtcClear),
            cancellationToken);

    /// <summary>Authorizes the workflow-scoped clear producer with all three required adapter entries present.</summary>
    internal static bool TryAuthorizeDtcClearWorkflow(
        GtsWorkflowStepExecutionScope? workflowStepExecution,
        DtcClearStepConfig dtcClear,
        out string reason)
    {
        // Checks run in order and the first failure sets reason; on success, reason stays empty.
        reason = string.Empty;
        if (workflowStepExecution is null)
        {
            reason = "no active workflow scope is attached.";
            return false;
        }
        if (workflowStepExecution.Context.PlanKind != CustomWorkflowExecutionPlanKind.HealthCheckDtcClear)
        {
            reason = $"active workflow plan is {workflowStepExecution.Context.PlanKind}, not HealthCheckDtcClear.";
            return false;
        }
        // The checks below read the normalized config, not the raw argument.
        var normalized = DtcClearStepConfig.Normalize(dtcClear);
        if (!normalized.RequireHealthCheckResultVisible)
        {
            reason = "DTC Clear requires a visible Health Check Result screen.";
            return false;
        }
        if (!normalized.ConfirmClearPrompts)
        {
            reason = "DTC Clear requires reviewed prompt acceptance to be enabled.";
            return false;
        }
        bool hasClick = workflowStepExecution.ExecutableSteps.Any(static step =>
            step.Kind == CustomWorkflowExecutableStepKind.ClickClearAllDtcs);
        bool hasPromptAcceptance = workflowStepExecution.ExecutableSteps.Any(static step =>
            step.Kind == CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts);
        if (!hasClick)
        {
            reason = "the active workflow has no Click Clear All DTCs executable step.";
            return false;
        }
        if (!hasPromptAcceptance)
        {
            reason = "the active workflow has no DTC Clear prompt acceptance executable step.";
            return false;
        }
        // One producer cannot have two refresh eligibilities or two handler brackets.
        CustomWorkflowExecutableStep[] acceptances = workflowStepExecution.ExecutableSteps
            .Where(static step => step.Kind == CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts)
            .ToArray();
        // && binds tighter than ||. The check rejects unless there is exactly one acceptance step
        // and one click step. A compiled choice, if present, must equal "Yes" or "No" as
        // configured. With refresh off, the option must also be present and equal "No". Example:
        // refresh on with the option missing passes; refresh off with it missing fails, because
        // null != "No".
        if (acceptances.Length != 1
            || workflowStepExecution.ExecutableSteps.Count(static step =>
                step.Kind == CustomWorkflowExecutableStepKind.ClickClearAllDtcs) != 1
            || acceptances[0].Options.TryGetValue("postClearRefreshChoice", out string? compiledChoice)
            && compiledChoice != (normalized.PostClearHealthCheck ? "Yes" : "No")
            || !normalized.PostClearHealthCheck && acceptances[0].Options.GetValueOrDefault(
                "postClearRefreshChoice") != "No")
        {
            reason = "the compiled clear episode is ambiguous or does not match the configured refresh choice.";
            return false;
        }
        return true;
    }

    public Task<GtsWorkflowStepExecutionOutcome> ExecuteClearAllDtcsStepAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        ArgumentNullException.ThrowIfNull(context);
        // Quarantine is checked before the episode, so a quarantined session never reaches the
        // click.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return Task.FromResult(CreateSensitiveUiaActionQuarantineStepOutcome());
        }
        // The episode must exist and belong to this run; one left from another run is refused.
        var episode = CurrentDtcClearEpisode.Value;
        if (episode is null || episode.RunId != context.RunId)
        {
            return Task.FromResult(new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Failed,
                "Clear DTC entry has no active exact-session clear episode."));
        }
        // The click runs synchronously and its outcome is wrapped in a completed task.
        return Task.FromResult(ClickClearAllDtcsStep(progress, cancellationToken));
    }
}
