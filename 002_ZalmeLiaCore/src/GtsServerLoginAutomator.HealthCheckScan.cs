using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Answers the S30700-DL-015 prompt only when the current workflow scope contains a
    /// StartHealthCheck step. A null scope, or a scope without that step, returns false without
    /// looking at any window.
    /// </summary>
    private static bool TryAnswerHealthCheckReusePromptForWorkflowScan(GtsWorkflowStepExecutionScope? workflowStepExecution, IProgress<string>? progress)
    {
        if (workflowStepExecution is null ||
            !workflowStepExecution.ExecutableSteps.Any(static step => step.Kind == CustomWorkflowExecutableStepKind.StartHealthCheck))
        {
            return false;
        }

        foreach (var root in FindHealthCheckPhaseWindows())
        {
            AutomationElement? continueButton = null;
            var exactIntegrityTitleVisible = false;
            var exactDisplayPaneVisible = false;
            var duplicateTemplateResponse = false;
            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.IsOffscreen)
                    {
                        continue;
                    }

                    var name = element.Current.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // Only this exact, case-sensitive title counts. Similar codes such as DL-014
                    // or DL-016 are handled by other methods.
                    if (name.Trim().Equals("S30700-DL-015", StringComparison.Ordinal))
                    {
                        exactIntegrityTitleVisible = true;
                        continue;
                    }

                    var normalizedName = name.Trim();
                    if (normalizedName.Equals("DISPLAY", StringComparison.Ordinal) ||
                        normalizedName.Equals("Display", StringComparison.Ordinal))
                    {
                        exactDisplayPaneVisible = true;
                        continue;
                    }

                    if (!normalizedName.Equals("AGAIN", StringComparison.Ordinal) &&
                        !normalizedName.Equals("Scan again", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (!element.Current.IsEnabled)
                    {
                        continue;
                    }

                    // A second enabled AGAIN or Scan again control makes the choice ambiguous, so
                    // the whole window is skipped instead of picking either one.
                    if (continueButton is not null)
                    {
                        duplicateTemplateResponse = true;
                        break;
                    }

                    continueButton = element;
                }
                catch
                {
                    // Disappearing UIA elements should not block the automation.
                }
            }

            // The title code, the Display pane and exactly one enabled continue control must all
            // be present in the same window before anything is clicked.
            if (duplicateTemplateResponse ||
                !exactIntegrityTitleVisible ||
                !exactDisplayPaneVisible ||
                continueButton is null)
            {
                continue;
            }

            // A failed dispatch returns false at once rather than trying the next window, so one
            // invoke attempt is made per call.
            if (TryInvokeWithDeadline(continueButton, null, GtsSensitiveActionSafety.Conservative) != UiaActionDispatchResult.Dispatched)
            {
                return false;
            }

            progress?.Report("Answered the exact S30700-DL-015 Health Check reuse prompt with a new scan: the active workflow step explicitly requested a Health Check.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reports true only when the DL-014 title, the VIN mismatch text and an enabled OK button are
    /// all visible in one window. Signals spread across different windows do not combine.
    /// </summary>
    private static bool IsExactHealthCheckVinMismatchWarningVisible()
    {
        foreach (var root in FindHealthCheckPhaseWindows())
        {
            var titleVisible = false;
            var warningVisible = false;
            var okVisible = false;
            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.IsOffscreen)
                    {
                        continue;
                    }

                    var name = element.Current.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var normalizedName = name.Trim();
                    if (normalizedName.Equals("S30700-DL-014", StringComparison.Ordinal))
                    {
                        titleVisible = true;
                    }
                    else if (normalizedName.Contains("VIN of the currently connected vehicle does not match", StringComparison.OrdinalIgnoreCase))
                    {
                        warningVisible = true;
                    }
                    else if (normalizedName.Equals("OK", StringComparison.Ordinal) &&
                             element.Current.ControlType == ControlType.Button &&
                             element.Current.IsEnabled)
                    {
                        okVisible = true;
                    }
                }
                catch
                {
                    // Disappearing UIA elements should not block the automation.
                }
            }

            if (titleVisible && warningVisible && okVisible)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Answers the S30700-DL-016 All-ECUs prompt with No, and only inside a workflow step that
    /// starts a Health Check.
    /// </summary>
    private static bool TryAnswerHealthCheckAllEcusPromptForWorkflowScan(GtsWorkflowStepExecutionScope? workflowStepExecution, IProgress<string>? progress)
    {
        if (workflowStepExecution is null ||
            !workflowStepExecution.ExecutableSteps.Any(static step => step.Kind == CustomWorkflowExecutableStepKind.StartHealthCheck))
        {
            return false;
        }

        foreach (var root in FindHealthCheckPhaseWindows())
        {
            AutomationElement? noButton = null;
            var exactTitleVisible = false;
            var exactPromptVisible = false;
            var yesButtonVisible = false;
            var duplicateTemplateResponse = false;
            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.IsOffscreen)
                    {
                        continue;
                    }

                    var name = element.Current.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    var normalized = name.Trim();
                    if (normalized.Equals("S30700-DL-016", StringComparison.Ordinal))
                    {
                        exactTitleVisible = true;
                        continue;
                    }

                    if (normalized.Contains("perform Health Check on All ECUs", StringComparison.OrdinalIgnoreCase))
                    {
                        exactPromptVisible = true;
                        continue;
                    }

                    if (normalized.Equals("Yes", StringComparison.Ordinal))
                    {
                        yesButtonVisible = true;
                        continue;
                    }

                    if (!normalized.Equals("No", StringComparison.Ordinal) ||
                        !element.Current.IsEnabled)
                    {
                        continue;
                    }

                    if (noButton is not null)
                    {
                        duplicateTemplateResponse = true;
                        break;
                    }

                    noButton = element;
                }
                catch
                {
                    // Disappearing UIA elements should not block the automation.
                }
            }

            // Yes is required only as evidence that this is the two-button prompt. Only No is ever
            // clicked.
            if (duplicateTemplateResponse ||
                !exactTitleVisible ||
                !exactPromptVisible ||
                !yesButtonVisible ||
                noButton is null)
            {
                continue;
            }

            if (TryInvokeWithDeadline(noButton, null, GtsSensitiveActionSafety.Conservative) != UiaActionDispatchResult.Dispatched)
            {
                return false;
            }

            progress?.Report("Answered the exact S30700-DL-016 All-ECUs prompt with No: the workflow runs the standard present-ECU Health Check.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// A visible preparation screen or completion prompt means the result is not final yet, so this
    /// returns false before any window is scanned.
    /// </summary>
    private static bool IsHealthCheckResultVisible()
    {
        if (IsHealthCheckPreparationVisible() || IsHealthCheckCompletionPromptVisible())
        {
            return false;
        }

        foreach (var root in FindCandidateTopLevelWindows())
        {
            if (ContainsHealthCheckResult(root))
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<bool> IsHealthCheckResultVisibleOverCdpAsync(CancellationToken cancellationToken)
    {
        // A quarantined session means an earlier action had an unknown outcome. The browser
        // channel is not touched at all.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return false;
        }

        // The debug endpoint gets only 750 ms to appear. If it does not, this reports not visible
        // rather than waiting.
        if (!await WaitForCdpEndpointAsync(GtsBrowserDebugPort, DateTimeOffset.Now.AddMilliseconds(750), cancellationToken))
        {
            return false;
        }

        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return false;
        }

        using (operationLease)
        {
            try
            {
                await using var client = PlaywrightDriverClient.CreateDefault(ResolveNodeExecutable(), null);
                // Starting the driver is routed through the mutation gate, so it does not run
                // while sensitive UI Automation is unavailable.
                if (!TryRunMutationWhenSensitiveUiaAvailable(() =>
                    {
                        client.Start();
                        return true;
                    }))
                {
                    return false;
                }

                await client.ConnectOverCdpAsync($"http://127.0.0.1:{GtsBrowserDebugPort}", "health-check-result.html", null, null, cancellationToken);
                // Quarantine is checked again after every await, because another action may have
                // changed the session state in the meantime.
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                var observation = await client.ObserveAsync("health-check-result.html", cancellationToken: cancellationToken);
                if (IsSensitiveUiaActionSessionQuarantined())
                {
                    return false;
                }

                return CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText) == GtsWorkflowScreen.HealthCheckResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed up to the caller. Any other failure means the result is
                // reported as not visible.
                throw;
            }
            catch
            {
                return false;
            }
        }
    }

    private static async Task<bool> TryClickHealthCheckResultPrintAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (TryClickHealthCheckResultPrintViaUiA(progress))
        {
            return true;
        }

        // UI Automation failed, and the browser fallback is skipped if that failure left the
        // session quarantined.
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            progress?.Report("Health Check Result print fallback was withheld because the preceding UI Automation action has an unknown outcome. Restart ZalmeLia before resuming automation.");
            return false;
        }

        return await TryClickHealthCheckResultPrintOverCdpAsync(progress, cancellationToken);
    }

    private static bool TryClickHealthCheckResultPrintViaUiA(IProgress<string>? progress)
    {
        foreach (var root in FindCandidateTopLevelWindows())
        {
            if (!ContainsHealthCheckResult(root))
            {
                continue;
            }

            // The two automation IDs are tried before the name, so a Print button matched by ID
            // takes precedence over any other control named Print.
            var printButton = FindByAutomationId(root, "v_c_health_btn_vdr_print") ??
                              FindByAutomationId(root, "h_common_btn_print") ??
                              FindButtonByExactName(root, "Print");
            if (printButton is null)
            {
                progress?.Report("Detected Health Check Result screen, but the Print button was not found.");
                continue;
            }

            // Inside a resume action scope only a pattern invoke is tried. A foreground click is
            // used only outside that scope.
            var clicked = CurrentGtsResumeActionScope.Value is not null
                ? TryInvokeWithDeadline(printButton, null, GtsSensitiveActionSafety.Conservative) == UiaActionDispatchResult.Dispatched
                : TryInvokeOrForegroundClick(
                    printButton,
                    root,
                    true,
                    progress,
                    "Detected Health Check Result screen, but could not bring the diagnostic app to the foreground.",
                    GtsSensitiveActionSafety.Conservative);
            if (clicked)
            {
                progress?.Report("Clicked Print on the Health Check Result screen.");
                return true;
            }

            progress?.Report("Detected Health Check Result screen, but could not click Print.");
        }

        return false;
    }

    private static async Task<bool> WaitForHealthCheckResultReadyToPrintOverCdpAsync(PlaywrightDriverClient client, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var observation = await client.ObserveAsync("health-check-result.html", cancellationToken: cancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return false;
        }

        if (CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText) != GtsWorkflowScreen.HealthCheckResult)
        {
            return false;
        }

        if (IsHealthCheckBlockingProgressText(observation.VisibleText))
        {
            progress?.Report("Health Check Result is still finishing the final module read; waiting before Print.");
        }

        try
        {
            // Waits up to 30,000 ms for the module read dialog to leave the DOM. A timeout or
            // driver error is reported and treated as not ready.
            await client.WaitForSelectorAsync("#moduleReadDialog", "health-check-result.html", null, "detached", 30_000, cancellationToken);
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            progress?.Report($"Health Check Result final loading screen is not done yet: {TruncateForProgress(error.Message, 140)}");
            return false;
        }

        // After the dialog is gone, the page gets a settle delay and is observed again, because
        // the loading text can still be showing just after the dialog detaches.
        await Task.Delay(HealthCheckResultReadyAfterLoadingSettle, cancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return false;
        }

        observation = await client.ObserveAsync("health-check-result.html", cancellationToken: cancellationToken);
        if (IsSensitiveUiaActionSessionQuarantined())
        {
            return false;
        }

        if (CdpLoginDriver.ClassifyScreen(observation.Url, observation.VisibleText) != GtsWorkflowScreen.HealthCheckResult)
        {
            return false;
        }

        // Blocking text on the first observation only produces a report. On the second observation
        // it means not ready.
        if (IsHealthCheckBlockingProgressText(observation.VisibleText))
        {
            progress?.Report("Health Check Result final loading text is still visible; waiting before Print.");
            return false;
        }

        return true;
    }

    private static async Task<bool> IsCdpPageOpenAsync(int port, string urlFragment, CancellationToken cancellationToken)
    {
        try
        {
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(2)
            };
            // /json/list is the DevTools list of open targets. The URL fragment is matched
            // case-insensitively against the raw JSON, so it can match any field, not only the
            // URL.
            var pages = await http.GetStringAsync($"http://127.0.0.1:{port}/json/list", cancellationToken);
            return pages.Contains(urlFragment, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool ContainsHealthCheckResult(AutomationElement root)
    {
        // Preparation and completion screens are ruled out before the result markers are checked,
        // so their controls cannot make the window look like a result.
        if (ContainsHealthCheckPreparationCode(root))
        {
            return false;
        }

        if (FindHealthCheckCompletionPrompt(root) is not null)
        {
            return false;
        }

        var hasTitle = false;
        var hasSystem = false;
        var hasDtc = false;
        var hasPrint = false;
        AutomationElementCollection candidates;
        try
        {
            var title = root.Current;
            // The window's own name counts as the title, in addition to any descendant named
            // Health Check Result.
            hasTitle = title.Name.Contains("Health Check Result", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Disappearing UIA elements should not block the workflow.
        }

        try
        {
            // The four properties are prefetched in one cross-process call, which is why the loop
            // below reads Cached and not Current.
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.NameProperty);
            cacheRequest.Add(AutomationElement.ControlTypeProperty);
            cacheRequest.Add(AutomationElement.IsEnabledProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            using (cacheRequest.Activate())
            {
                candidates = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            }
        }
        catch
        {
            // If the tree cannot be read, the window is not treated as a result.
            return false;
        }

        foreach (AutomationElement element in candidates)
        {
            try
            {
                var name = element.Cached.Name;
                // Any blocking progress text or visible progress bar rejects the whole window,
                // even when all four markers are present.
                if (IsHealthCheckBlockingProgressText(name))
                {
                    return false;
                }

                if (element.Cached.ControlType == ControlType.ProgressBar &&
                    !element.Cached.IsOffscreen)
                {
                    return false;
                }

                if (name.Equals("Health Check Result", StringComparison.OrdinalIgnoreCase))
                {
                    hasTitle = true;
                }

                if (name.Equals("System", StringComparison.OrdinalIgnoreCase))
                {
                    hasSystem = true;
                }

                if (name.Equals("DTC", StringComparison.OrdinalIgnoreCase))
                {
                    hasDtc = true;
                }

                // Print counts only when it is an enabled, on-screen button, so a disabled Print
                // means not ready.
                if (name.Equals("Print", StringComparison.OrdinalIgnoreCase) &&
                    element.Cached.ControlType == ControlType.Button &&
                    element.Cached.IsEnabled &&
                    !element.Cached.IsOffscreen)
                {
                    hasPrint = true;
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return hasTitle && hasSystem && hasDtc && hasPrint;
    }

    internal static bool IsHealthCheckBlockingProgressText(string? text)
    {
        return GtsResumeLongRunningStatePolicy.IsHealthCheckBlockingProgressText(text);
    }

    private static AutomationElement? FindExactName(AutomationElement root, string name)
    {
        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    element.Current.IsEnabled &&
                    !element.Current.IsOffscreen)
                {
                    return element;
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return null;
    }

    private static AutomationElement? FindVisibleActionByExactName(AutomationElement root, string name)
    {
        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    element.Current.IsEnabled &&
                    !element.Current.IsOffscreen &&
                    IsActionable(element))
                {
                    return element;
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return null;
    }

    private static AutomationElement? FindEditableByNameContains(params string[] terms)
    {
        // An edit inside a document is returned at once. Otherwise the first matching edit, in
        // window order, is kept as a fallback.
        AutomationElement? fallbackTextEntry = null;
        var orderedWindows = FindCandidateTopLevelWindows();
        foreach (var root in orderedWindows)
        {
            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.ControlType != ControlType.Edit ||
                        !element.Current.IsEnabled ||
                        element.Current.IsOffscreen ||
                        !HasUsableBoundingRectangle(element) ||
                        IsReadOnlyEdit(element))
                    {
                        continue;
                    }

                    var name = element.Current.Name;
                    // The browser's address bar is an editable field, and it is excluded so that
                    // text never lands there.
                    if (name.Equals("Address and search bar", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (terms.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (IsInsideDocument(element))
                        {
                            return element;
                        }

                        fallbackTextEntry ??= element;
                    }
                }
                catch
                {
                    // Disappearing UIA elements should not block the workflow.
                }
            }
        }

        return fallbackTextEntry;
    }

    private static AutomationElement? FindEditableByNameContains(AutomationElement root, params string[] terms)
    {
        AutomationElement? fallbackTextEntry = null;
        foreach (var element in FindDescendants(root))
        {
            try
            {
                if (element.Current.ControlType != ControlType.Edit ||
                    !element.Current.IsEnabled ||
                    element.Current.IsOffscreen ||
                    !HasUsableBoundingRectangle(element) ||
                    IsReadOnlyEdit(element))
                {
                    continue;
                }

                var name = element.Current.Name;
                if (name.Equals("Address and search bar", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (terms.Any(term => name.Contains(term, StringComparison.OrdinalIgnoreCase)))
                {
                    if (IsInsideDocument(element))
                    {
                        return element;
                    }

                    fallbackTextEntry ??= element;
                }
            }
            catch
            {
                // Disappearing UIA elements should not block the workflow.
            }
        }

        return fallbackTextEntry;
    }

    private static bool IsReadOnlyEdit(AutomationElement element)
    {
        try
        {
            return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) &&
                   pattern is ValuePattern valuePattern &&
                   valuePattern.Current.IsReadOnly;
        }
        catch
        {
            // If the read-only check fails, the edit is treated as writable.
            return false;
        }
    }

    private static AutomationElement? FindFirstEditable()
    {
        var orderedWindows = FindCandidateTopLevelWindows();
        foreach (var root in orderedWindows)
        {
            foreach (var element in FindDescendants(root))
            {
                try
                {
                    if (element.Current.ControlType == ControlType.Edit &&
                        element.Current.IsEnabled &&
                        !element.Current.IsOffscreen &&
                        !IsReadOnlyEdit(element))
                    {
                        return element;
                    }
                }
                catch
                {
                    // Disappearing UIA elements should not block the workflow.
                }
            }
        }

        return null;
    }

    private static bool TryClickFirstAction(params string[] terms)
    {
        foreach (var term in terms)
        {
            // Terms are tried in the order given, and the first one whose element is found and
            // clicked wins.
            var action = FindElementByNameContains(term, true);
            if (action is not null && TryInvokeOrClick(action, false, null, GtsSensitiveActionSafety.Conservative))
            {
                return true;
            }
        }

        return false;
    }

    private static void ScrollCandidateWindowsDown()
    {
        foreach (var root in FindCandidateTopLevelWindows())
        {
            // The wheel fallback is used only when pattern scrolling fails and the policy allows
            // native input for the current scope.
            if (!TryScrollElementDown(root) &&
                GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null))
            {
                TrySetFocusWithDeadline(root);
                TryRunMutationWhenSensitiveUiaAvailable(() =>
                {
                    // A negative wheel delta scrolls down. 720 is six standard 120-unit notches.
                    mouse_event(MouseEventWheel, 0, 0, unchecked((uint)-720), UIntPtr.Zero);
                    return true;
                });
            }
        }
    }

    private static bool TryScrollElementDown(AutomationElement element)
    {
        // The root is tried first, then descendants in tree order. The first one that scrolls
        // stops the search.
        if (TryScrollDownWithDeadline(element))
        {
            return true;
        }

        foreach (var descendant in FindDescendants(element))
        {
            if (TryScrollDownWithDeadline(descendant))
            {
                return true;
            }
        }

        return false;
    }

    private static bool TrySetValue(AutomationElement element, string value)
    {
        // The focus result is ignored, because setting the value does not depend on focus.
        TrySetFocusWithDeadline(element);

        if (TrySetValueWithDeadline(element, value))
        {
            return true;
        }

        return TryPasteValue(element, value);
    }

    private static bool TrySetLoginFieldValue(AutomationElement element, string value, bool verifyValue)
    {
        if (!TryPasteValue(element, value, selectExistingText: true))
        {
            return false;
        }

        // Verification is optional. When it is requested, the field must read back the exact value
        // within 750 ms.
        return !verifyValue || WaitForElementValue(element, value, TimeSpan.FromMilliseconds(750));
    }

    private static bool WaitForElementValue(AutomationElement element, string expectedValue, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.Now.Add(timeout);
        while (DateTimeOffset.Now < deadline)
        {
            if (string.Equals(TryGetElementValue(element), expectedValue, StringComparison.Ordinal))
            {
                return true;
            }

            // Polls every 50 ms, so a 750 ms timeout gives about fifteen reads.
            Thread.Sleep(50);
        }

        return false;
    }

    private static string? TryGetElementValue(AutomationElement element)
    {
        // Returns null when the session is unavailable or no lease is held, so a waiting caller
        // simply keeps polling until its deadline.
        if (IsSensitiveUiaActionSessionUnavailable() ||
            !TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return null;
        }

        using (operationLease)
        {
            try
            {
                return element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern valuePattern
                    ? valuePattern.Current.Value
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    private static bool TryPasteValue(AutomationElement element, string value, bool selectExistingText = false)
    {
        if (IsSensitiveUiaActionSessionUnavailable() ||
            !TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return false;
        }

        using (operationLease)
        {
            // Without native input permission, only the direct value pattern is used, with no
            // click, keystrokes or clipboard.
            if (!GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null))
            {
                return TrySetElementValueDirect(element, value);
            }

            var clicked = TryClickElement(element);
            if (clicked)
            {
                Thread.Sleep(50);
            }

            if (TrySetElementValueDirect(element, value))
            {
                return true;
            }

            // Keystrokes are sent only if the click succeeded, since typing relies on focus that
            // the click provides.
            if (IsSensitiveUiaActionSessionQuarantined() || !clicked)
            {
                return false;
            }

            if (selectExistingText && !PressModifiedKey(NativeMethods.VkControl, NativeMethods.VkA))
            {
                return false;
            }

            if (selectExistingText)
            {
                Thread.Sleep(25);
            }

            if (TypeTextViaSendInput(value))
            {
                Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
                return true;
            }
        }

        // The clipboard path runs after the using block has released the lease.
        NativeInputTargetReceipt? pasteTargetReceipt = null;
        return PasteValueViaClipboard(value,
            prepareTarget: () =>
            {
                if (!TryClickElement(element))
                {
                    return false;
                }

                Thread.Sleep(50);
                if (!PressModifiedKey(NativeMethods.VkControl, NativeMethods.VkA))
                {
                    return false;
                }

                // The receipt records the focused target after select-all. The paste is sent only
                // while that same target is still current.
                return TryCaptureNativeInputTargetReceipt(element.Current.ProcessId, out pasteTargetReceipt);
            },
            isCommandTargetCurrent: () => pasteTargetReceipt is not null &&
                                       IsNativeInputTargetReceiptCurrent(pasteTargetReceipt));
    }

    private static bool TrySetElementValueDirect(AutomationElement element, string value)
    {
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, bindToCurrentContext: true) ||
            operationLease is null)
        {
            return false;
        }

        using (operationLease)
        {
            if (!TrySetValueWithDeadline(element, value) ||
                IsSensitiveUiaActionSessionQuarantined())
            {
                return false;
            }

            bool isPassword;
            try
            {
                isPassword = element.Current.IsPassword;
            }
            catch
            {
                isPassword = false;
            }

            // Password fields cannot be read back, so a dispatched set is accepted without
            // checking the value.
            return isPassword ||
                   WaitForElementValue(element, value, TimeSpan.FromMilliseconds(400));
        }
    }

    private static bool PasteTextIntoActiveElement(string value, bool selectExistingText, bool allowClipboardFallback = true)
    {
        // Typing goes to whatever currently has focus. It is refused when native input is not
        // allowed or the session is unavailable.
        if (!GtsResumeActionScopePolicy.CanUseNativeInputFallback(CurrentGtsResumeActionScope.Value is not null) ||
            IsSensitiveUiaActionSessionUnavailable())
        {
            return false;
        }

        if (selectExistingText)
        {
            if (!PressModifiedKey(NativeMethods.VkControl, NativeMethods.VkA))
            {
                return false;
            }

            Thread.Sleep(25);
        }

        if (TypeTextViaSendInput(value))
        {
            Thread.Sleep((int)UiSettleDelay.TotalMilliseconds);
            return true;
        }

        // The clipboard is used only when typing fails and the caller allowed it.
        return allowClipboardFallback && PasteValueViaClipboard(value);
    }
}
