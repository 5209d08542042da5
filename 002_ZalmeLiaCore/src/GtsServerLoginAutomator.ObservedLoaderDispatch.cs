/*
 * Clicks two kinds of browser controls through UI Automation: the loader page's "Here"/"click
 * here" retry link, and the affirmative button of a reload prompt. Both dispatch methods check the
 * observed window first, take an operation lease and enter a resume action scope bound to the
 * browser window's identity. They then pass a boolean guard and an action to
 * RunSensitiveUiaActionWithDeadline through TryDispatchSensitiveUiaAction. Each guard re-reads the
 * live automation tree with cached properties. It requires one loader document whose status equals
 * the observed one and one exact target control. The retry path records a budgeted attempt before
 * invoking, and the prompt path checks a ticket-based dispatch gate and reports which stage it
 * reached.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows.Automation;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Joins the pending receipt's fields and the prompt's fields with ':' under the invariant
    /// culture, so numbers format the same on every machine. Runtime-id arrays are joined with '.',
    /// for example [42, 7, 3] becomes "42.7.3". A change in any single field, such as the attempt
    /// number or one runtime id, therefore gives a different string.
    /// </summary>
    private static string CreateObservedReloadPromptTicket(
        ObservedLoaderRetryReceipt pending,
        GtsObservationReloadPrompt prompt)
    {
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{pending.ProcessId}:{pending.ProcessStartedAtUtcTicks}:{pending.NativeWindowHandle}:{pending.Attempt}:{pending.DispatchedAtUtc.UtcTicks}:{pending.LoaderStatus}:{pending.LoaderDocumentRuntimeId}:{prompt.Kind}:{prompt.Topology}:{prompt.PromptNativeWindowHandle}:{string.Join('.', prompt.PromptRuntimeId)}:{string.Join('.', prompt.AffirmativeRuntimeId)}:{string.Join('.', prompt.CancelRuntimeId)}");
    }

    /// <summary>
    /// Returns NotDispatched when nothing was attempted and OutcomeUnknown when no lease can be
    /// taken while the sensitive-action session is quarantined. Any other result comes from the
    /// deadline run. The out values carry the loader document runtime id and the budget attempt
    /// number only when the result is Dispatched.
    /// </summary>
    private UiaActionDispatchResult TryInvokeObservedLoaderRetryWithDeadline(
        GtsObservationResponse response,
        GtsObservationWindow loaderWindow,
        string launchTarget,
        CancellationToken cancellationToken,
        out string loaderDocumentRuntimeId,
        out int committedAttempt)
    {
        // Both outs are reset first, so every early return leaves them at null and 0.
        loaderDocumentRuntimeId = null;
        committedAttempt = 0;
        cancellationToken.ThrowIfCancellationRequested();
        // The observation must have reported a loader status and exactly one browser tab;
        // otherwise no lease is taken at all.
        if (response.LoaderStatus is null || !loaderWindow.HasExactlyOneBrowserTab)
        {
            return UiaActionDispatchResult.NotDispatched;
        }

        var identity = new GtsBrowserWindowIdentity(
            loaderWindow.ProcessId,
            loaderWindow.ProcessStartedAtUtcTicks,
            loaderWindow.NativeWindowHandle);
        // The retry budget is consulted before the lease. When it forbids a dispatch, the lease is
        // never requested.
        var observedLoader = ObservedLoaderRetryBudget.ObserveLoader(identity);
        // Short-circuit order matters here: a successful acquire that still yields a null token is
        // treated the same as a failed acquire.
        if (!observedLoader.MayDispatch
            || !TryAcquireGtsAutomationOperationLease(
                out var leaseToken,
                bindToCurrentContext: true)
            || leaseToken is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? UiaActionDispatchResult.OutcomeUnknown
                : UiaActionDispatchResult.NotDispatched;
        }

        // Disposal of the lease and of the authority scope below happens at method exit, after the
        // deadline run has returned.
        using var operationLease = leaseToken;
        var actionScope = new GtsResumeActionScope(
            launchTarget,
            new GtsResumeActionAuthority(
                identity,
                GtsResumeAuthorizedOrigin.ConfiguredGts),
            TryFindPotentialGtsSessionWindowsWithinReservedOperation);
        using var authority = EnterResumeActionScope(actionScope);
        // These locals are written inside the guard and action lambdas. They are copied to the
        // outs only after a Dispatched result.
        string boundaryLoaderDocumentRuntimeId = null;
        int boundaryCommittedAttempt = 0;
        var result = RunSensitiveUiaActionWithDeadline(
            dispatchLease =>
            {
                AutomationElement boundaryWindow = null;
                System.Windows.Automation.InvokePattern boundaryInvoke = null;
                // The guard checks cancellation both first and last, and in between checks
                // inventory, rebinding, one tab and the exact retry control. Because &&
                // short-circuits, boundaryInvoke and boundaryLoaderDocumentRuntimeId are set only
                // when the inspection succeeds. The budget check comes last, after the UI has been
                // confirmed.
                return TryDispatchSensitiveUiaAction(
                    dispatchLease,
                    () => !cancellationToken.IsCancellationRequested
                        && actionScope.TryValidateCompleteInventory()
                        && actionScope.TryRebindWindow(out boundaryWindow)
                        && boundaryWindow is not null
                        && HasExactlyOneBrowserTab(boundaryWindow)
                        && TryInspectObservedLoaderRetryAtActionBoundary(
                            boundaryWindow,
                            loaderWindow.ProcessId,
                            response.LoaderStatus,
                            out boundaryInvoke,
                            out boundaryLoaderDocumentRuntimeId)
                        && ObservedLoaderRetryBudget.CanDispatch(identity)
                        && !cancellationToken.IsCancellationRequested,
                    () =>
                    {
                        // The attempt is recorded before Invoke, so it counts against the budget
                        // even if Invoke then throws. A refusal here throws instead of invoking,
                        // which keeps the recorded count and the clicks in step.
                        if (!ObservedLoaderRetryBudget.TryRecordCommittedDispatch(
                                identity,
                                out boundaryCommittedAttempt))
                        {
                            throw new InvalidOperationException(
                                "The exact loader retry budget changed after its final action-boundary guard.");
                        }

                        // Uses the pattern fetched during this same guard, not one from the
                        // earlier observation.
                        boundaryInvoke.Invoke();
                    });
            },
            actionSafety: GtsSensitiveActionSafety.Conservative);
        if (result == UiaActionDispatchResult.Dispatched)
        {
            loaderDocumentRuntimeId = boundaryLoaderDocumentRuntimeId;
            committedAttempt = boundaryCommittedAttempt;
        }

        return result;
    }

    /// <summary>
    /// Snapshots every descendant of the browser window in one cached FindAll and accepts the retry
    /// only when a set of conditions holds. There must be no reload-prompt evidence outside
    /// documents and exactly one invokable retry label. That label must sit in the sole loader
    /// document, whose texts include the retry instruction and whose status equals the expected
    /// one. Any exception yields false with both outs cleared.
    /// </summary>
    private static bool TryInspectObservedLoaderRetryAtActionBoundary(
        AutomationElement window,
        int expectedProcessId,
        string expectedLoaderStatus,
        out System.Windows.Automation.InvokePattern invoke,
        out string loaderDocumentRuntimeId)
    {
        invoke = null;
        loaderDocumentRuntimeId = null;
        try
        {
            // The window title is read live. If the title itself carries reload-prompt evidence,
            // the retry is refused at the check below.
            var rootName = window.Current.Name ?? string.Empty;
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.NameProperty);
            cacheRequest.Add(AutomationElement.AutomationIdProperty);
            cacheRequest.Add(AutomationElement.ControlTypeProperty);
            cacheRequest.Add(AutomationElement.ProcessIdProperty);
            cacheRequest.Add(AutomationElement.IsEnabledProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            // TreeScope.Element in the cache request caches the six properties for each found
            // element only, not for their subtrees.
            cacheRequest.TreeScope = TreeScope.Element;
            AutomationElementCollection descendants;
            using (cacheRequest.Activate())
            {
                descendants = window.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            }

            // More than 8192 descendants makes the inspection fail instead of scanning an
            // unbounded tree.
            if (descendants.Count > 8192
                || ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                    .ContainsPotentialEvidence(new[] { rootName }))
            {
                return false;
            }

            // Visible loader text is grouped by the runtime id of its containing document, so
            // texts from different documents are never mixed when the status is built.
            var loaderNamesByDocument = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            var candidates = new List<(AutomationElement Element, string DocumentKey)>();
            foreach (AutomationElement element in descendants)
            {
                string name = element.Cached.Name ?? string.Empty;
                if (!element.Cached.IsOffscreen && IsPotentialObservedLoaderText(name))
                {
                    // A visible loader text whose document cannot be resolved fails the whole
                    // inspection rather than being skipped.
                    if (!TryGetContainingDocumentRuntimeId(element, out string loaderDocumentKey))
                    {
                        return false;
                    }

                    if (!loaderNamesByDocument.TryGetValue(loaderDocumentKey, out var values))
                    {
                        values = new List<string>();
                        loaderNamesByDocument[loaderDocumentKey] = values;
                    }

                    values.Add(name);
                }

                // An element that carries reload-prompt evidence must be shown to lie inside a
                // document, unless it is the browser's own navigation reload control. Evidence
                // outside a document, or with indeterminate ancestry, means a prompt may be
                // showing in browser chrome, so the retry is refused. Document elements count as
                // inside without a walk.
                if (!ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                        .IsBrowserNavigationReloadControl(
                            name,
                            element.Cached.AutomationId,
                            element.Cached.ControlType.ProgrammaticName)
                    && ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                        .ContainsPotentialEvidence(new[] { name }))
                {
                    var ancestry = element.Cached.ControlType == ControlType.Document
                        ? GtsDocumentAncestry.InsideDocument
                        : GetDocumentAncestry(element);
                    if (ancestry != GtsDocumentAncestry.InsideDocument)
                    {
                        return false;
                    }
                }

                if (!IsExactObservedLoaderRetryLabel(name))
                {
                    continue;
                }

                // Every element with an exact retry label must pass every test. It must sit in a
                // resolvable document, be a hyperlink or button of the expected process, and be
                // enabled, onscreen and invokable. A single failing label aborts the inspection
                // instead of being ignored.
                if (!TryGetContainingDocumentRuntimeId(element, out var candidateDocumentKey)
                    || !(element.Cached.ControlType == ControlType.Hyperlink
                        || element.Cached.ControlType == ControlType.Button)
                    || element.Cached.ProcessId != expectedProcessId
                    || !element.Cached.IsEnabled
                    || element.Cached.IsOffscreen
                    || !element.TryGetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern, out var pattern)
                    || pattern is not System.Windows.Automation.InvokePattern)
                {
                    return false;
                }

                candidates.Add((element, candidateDocumentKey));
            }

            // Exactly one candidate is required, and it must sit in the one document that yields a
            // loader status. That document's texts must include the retry instruction, and its
            // status must equal the expected status ordinally. Two matching labels, or a label in
            // a different document, fail here.
            if (candidates.Count != 1
                || !TryResolveSoleObservedLoaderDocument(
                    loaderNamesByDocument,
                    out var loaderDocumentKeyAtBoundary,
                    out var loaderStatusAtBoundary)
                || !string.Equals(
                    loaderDocumentKeyAtBoundary,
                    candidates[0].DocumentKey,
                    StringComparison.Ordinal)
                || !loaderNamesByDocument.TryGetValue(
                    loaderDocumentKeyAtBoundary,
                    out var loaderNamesAtBoundary)
                || !HasExactObservedLoaderRetryInstruction(loaderNamesAtBoundary)
                || !string.Equals(
                    loaderStatusAtBoundary,
                    expectedLoaderStatus,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // The pattern is fetched again from the chosen element, because the earlier fetch in
            // the loop only tested that one existed.
            invoke = candidates[0].Element.TryGetCurrentPattern(
                System.Windows.Automation.InvokePattern.Pattern,
                out var frozenPattern)
                    ? frozenPattern as System.Windows.Automation.InvokePattern
                    : null;
            if (invoke is null)
            {
                return false;
            }

            loaderDocumentRuntimeId = loaderDocumentKeyAtBoundary;
            return true;
        }
        catch
        {
            // Clears both outs so a partial result from before the exception is never returned.
            invoke = null;
            loaderDocumentRuntimeId = null;
            return false;
        }
    }

    /// <summary>
    /// Builds a status for each document's loader texts and keeps the documents whose status is
    /// non-null. Take(2) stops after the second match, so two or more matching documents fail just
    /// as zero do. For example, document A with a status and document B with a null status resolves
    /// to A. An empty dictionary returns false, leaving both outs as empty strings.
    /// </summary>
    private static bool TryResolveSoleObservedLoaderDocument(
        IReadOnlyDictionary<string, List<string>> loaderNamesByDocument,
        out string loaderDocumentRuntimeId,
        out string loaderStatus)
    {
        loaderDocumentRuntimeId = string.Empty;
        loaderStatus = string.Empty;
        var candidates = loaderNamesByDocument
            .Select(pair => (
                DocumentRuntimeId: pair.Key,
                Status: TryBuildObservedLoaderStatus(pair.Value)))
            .Where(candidate => candidate.Status is not null)
            .Take(2)
            .ToArray();
        if (candidates.Length != 1)
        {
            return false;
        }

        loaderDocumentRuntimeId = candidates[0].DocumentRuntimeId;
        loaderStatus = candidates[0].Status;
        return true;
    }

    /// <summary>
    /// Splitting on a null separator array splits on whitespace, so runs of spaces and line breaks
    /// collapse to one space. For example, "  Click\n here " becomes "Click here" and matches
    /// regardless of case. "click here now" and blank input do not match.
    /// </summary>
    private static bool IsExactObservedLoaderRetryLabel(string value)
    {
        string compact = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(" ", value.Split(
                null as char[],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return compact.Equals("Here", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("click here", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any single name contains either phrase, ignoring case. An empty sequence returns
    /// false.
    /// </summary>
    private static bool HasExactObservedLoaderRetryInstruction(IEnumerable<string> names)
    {
        return names.Any(name =>
            name.Contains("If launching time", StringComparison.OrdinalIgnoreCase)
            || name.Contains("If launch takes", StringComparison.OrdinalIgnoreCase));
    }

    internal static bool IsPotentialObservedLoaderText(string value)
    {
        return ZalmeLia.GtsObservation.Contracts.GtsObservedLoaderStatusPolicy
            .ContainsPotentialEvidence(value);
    }

    /// <summary>
    /// Walks from the element itself up the control view for at most 32 levels and reads live
    /// rather than cached properties. The first Document found supplies the key, its runtime id
    /// joined with '.'. A null, empty, longer than 32 or all-zero runtime id is rejected. Reaching
    /// a Window with a nonzero native handle first, running out of parents, exceeding the depth or
    /// any exception all return false with an empty key.
    /// </summary>
    private static bool TryGetContainingDocumentRuntimeId(
        AutomationElement element,
        out string documentKey)
    {
        documentKey = string.Empty;
        try
        {
            var walker = TreeWalker.ControlViewWalker;
            AutomationElement current = element;
            for (int depth = 0; current is not null && depth < 32; depth++)
            {
                var controlType = current.Current.ControlType;
                if (controlType == ControlType.Document)
                {
                    var runtimeId = current.GetRuntimeId();
                    if (runtimeId is null
                        || runtimeId.Length is 0 or > 32
                        || runtimeId.All(static value => value == 0))
                    {
                        return false;
                    }

                    documentKey = string.Join('.', runtimeId);
                    return true;
                }

                if (controlType == ControlType.Window
                    && current.Current.NativeWindowHandle != 0)
                {
                    return false;
                }

                current = walker.GetParent(current);
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Clicks the affirmative button of an observed reload prompt, either inside browser chrome or
    /// in an owned top-level window, after re-checking it at the action boundary.
    /// boundaryDiagnostic keeps "before operation reservation" on every early return. After the
    /// deadline run it names the last stage reached, the elapsed time and whether the click was
    /// committed.
    /// </summary>
    private UiaActionDispatchResult TryInvokeObservedReloadPromptWithDeadline(
        GtsObservationResponse response,
        GtsObservationWindow loaderWindow,
        string launchTarget,
        GtsObservationReloadPrompt prompt,
        string expectedLoaderDocumentRuntimeId,
        CancellationToken cancellationToken,
        out string boundaryDiagnostic)
    {
        boundaryDiagnostic = "before operation reservation";
        cancellationToken.ThrowIfCancellationRequested();
        // Unlike the retry path, the tab and permission checks come before the lease, and no
        // budget is consulted before acquiring it.
        if (!loaderWindow.HasExactlyOneBrowserTab
            || !IsAutomaticObservedReloadPromptDispatchAllowed(launchTarget, prompt))
        {
            return UiaActionDispatchResult.NotDispatched;
        }

        if (!TryAcquireGtsAutomationOperationLease(
                out var leaseToken,
                bindToCurrentContext: true)
            || leaseToken is null)
        {
            return IsSensitiveUiaActionSessionQuarantined()
                ? UiaActionDispatchResult.OutcomeUnknown
                : UiaActionDispatchResult.NotDispatched;
        }

        using var operationLease = leaseToken;
        var identity = new GtsBrowserWindowIdentity(
            loaderWindow.ProcessId,
            loaderWindow.ProcessStartedAtUtcTicks,
            loaderWindow.NativeWindowHandle);
        var actionScope = new GtsResumeActionScope(
            launchTarget,
            new GtsResumeActionAuthority(
                identity,
                GtsResumeAuthorizedOrigin.ConfiguredGts),
            TryFindPotentialGtsSessionWindowsWithinReservedOperation);
        // For an owned top-level prompt, the prompt's identity reuses the loader's process id and
        // start ticks with the prompt's own window handle. Nested prompts have no separate
        // identity.
        bool isOwnedTopLevelPrompt = prompt.Topology
            == GtsObservedReloadPromptTopology.OwnedTopLevel;
        var promptIdentity = isOwnedTopLevelPrompt
            ? new GtsBrowserWindowIdentity(
                loaderWindow.ProcessId,
                loaderWindow.ProcessStartedAtUtcTicks,
                prompt.PromptNativeWindowHandle)
            : null;
        using var authority = EnterResumeActionScope(actionScope);
        // The guard and action overwrite boundaryStage as they progress, and the stopwatch starts
        // before the deadline run. Together they let the diagnostic report where a timeout or
        // refusal happened, for example "stage: inspecting prompt; elapsed: 850 ms; dispatch
        // committed: False".
        string boundaryStage = "waiting for action worker";
        var boundaryStopwatch = Stopwatch.StartNew();
        // Written with Interlocked and read with Volatile after the run, so the final diagnostic
        // sees the action's write.
        int dispatchCommitted = 0;
        var result = RunSensitiveUiaActionWithDeadline(
            dispatchLease =>
            {
                AutomationElement promptAtBoundary = null;
                return TryDispatchSensitiveUiaAction(
                    dispatchLease,
                    () =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return false;
                        }

                        boundaryStage = "validating inventory";
                        if (!actionScope.TryValidateCompleteInventory())
                        {
                            return false;
                        }

                        boundaryStage = "resolving browser";
                        if (!actionScope.TryRebindWindow(out var boundaryWindow)
                            || boundaryWindow is null)
                        {
                            return false;
                        }

                        boundaryStage = "checking loader tabs";
                        if (!HasExactlyOneBrowserTab(boundaryWindow))
                        {
                            return false;
                        }

                        boundaryStage = "inspecting prompt";
                        // Only the pass/fail result of the inspection is used here. The
                        // affirmative invoke pattern is discarded, and the action finds its button
                        // again by runtime id.
                        if (!TryInspectObservedReloadPromptAtActionBoundary(
                                boundaryWindow,
                                loaderWindow.ProcessId,
                                loaderWindow.ProcessStartedAtUtcTicks,
                                loaderWindow.NativeWindowHandle,
                                response.LoaderStatus,
                                expectedLoaderDocumentRuntimeId,
                                prompt,
                                out _))
                        {
                            return false;
                        }

                        // For an owned top-level prompt, the window behind the observed handle
                        // must resolve to a top-level window of the loader's process. It must not
                        // be minimized, its handle must be unchanged, it must pass the
                        // owned-prompt check against both identities, and an action ticket must be
                        // buildable. Only then is it kept for the action.
                        if (isOwnedTopLevelPrompt)
                        {
                            boundaryStage = "resolving owned prompt window";
                            AutomationElement promptWindow = ResolveTopLevelWindow(
                                AutomationElement.FromHandle(new IntPtr(prompt.PromptNativeWindowHandle)));
                            if (promptWindow is null
                                || promptWindow.Current.ProcessId != loaderWindow.ProcessId
                                || IsWindowMinimized(promptWindow)
                                || promptWindow.Current.NativeWindowHandle
                                    != prompt.PromptNativeWindowHandle
                                || !IsWindowActionableOwnedGtsLoginPromptAtActionBoundary(
                                    promptWindow,
                                    loaderWindow.ProcessId,
                                    identity,
                                    promptIdentity)
                                || !TryBuildObservedReloadPromptActionTicket(
                                    response,
                                    loaderWindow,
                                    prompt,
                                    out _))
                            {
                                return false;
                            }

                            promptAtBoundary = promptWindow;
                        }

                        boundaryStage = "checking retry budget";
                        // The gate receives the action ticket, or null when no ticket can be
                        // built. Cancellation is checked once more after the gate answers.
                        return _observedReloadPromptDispatchGate.CanDispatch(
                            TryBuildObservedReloadPromptActionTicket(
                                response,
                                loaderWindow,
                                prompt,
                                out var ticket)
                                ? ticket
                                : null)
                            && !cancellationToken.IsCancellationRequested;
                    },
                    () =>
                    {
                        // Owned prompts are clicked through the window captured by the guard.
                        // Nested prompts are found again by process id and affirmative runtime id.
                        boundaryStage = "invoking affirmation";
                        bool dispatched;
                        if (isOwnedTopLevelPrompt)
                        {
                            dispatched = TryDispatchExactObservedReloadPromptAffirmativeAtBoundary(
                                promptAtBoundary,
                                expectedProcessId: loaderWindow.ProcessId,
                                prompt.AffirmativeRuntimeId);
                        }
                        else
                        {
                            dispatched =
                                TryDispatchObservedReloadPromptAffirmativeButtonAtActionBoundary(
                                    loaderWindow.ProcessId,
                                    prompt.AffirmativeRuntimeId);
                        }

                        // A failed click throws, and dispatchCommitted is set only after a click
                        // reported success.
                        if (!dispatched)
                        {
                            throw new InvalidOperationException(
                                "The exact loader-reload prompt became stale before its final guarded affirmation.");
                        }

                        Interlocked.Exchange(ref dispatchCommitted, 1);
                    });
            },
            actionSafety: GtsSensitiveActionSafety.Conservative);
        // Bools format as True or False in this message.
        boundaryDiagnostic =
            $"stage: {Volatile.Read(in boundaryStage)}; elapsed: {boundaryStopwatch.ElapsedMilliseconds} ms; dispatch committed: {Volatile.Read(in dispatchCommitted) != 0}";
        return result;
    }

    /// <summary>
    /// Both the expected status and the loader document id are required. Owned top-level prompts go
    /// to a separate inspection. Otherwise only a nested browser-chrome prompt with a zero window
    /// handle is accepted. The check requires the sole loader document and status to be unchanged
    /// and the prompt, affirmative and cancel runtime ids to match one element each. The evidence
    /// around the prompt must resolve to the expected kind with exact affirmative and Cancel
    /// buttons. Any exception yields false.
    /// </summary>
    private static bool TryInspectObservedReloadPromptAtActionBoundary(
        AutomationElement window,
        int expectedProcessId,
        long expectedProcessStartedAtUtcTicks,
        long expectedOwnerNativeWindowHandle,
        string expectedLoaderStatus,
        string expectedLoaderDocumentRuntimeId,
        GtsObservationReloadPrompt expectedPrompt,
        out System.Windows.Automation.InvokePattern affirmativeInvoke)
    {
        GtsObservedReloadPromptKind resolvedKind = default;
        affirmativeInvoke = null;
        if (expectedLoaderStatus is null
            || string.IsNullOrWhiteSpace(expectedLoaderDocumentRuntimeId))
        {
            return false;
        }

        if (expectedPrompt.Topology == GtsObservedReloadPromptTopology.OwnedTopLevel)
        {
            return TryInspectObservedOwnedTopLevelReloadPromptAtActionBoundary(
                window,
                expectedProcessId,
                expectedProcessStartedAtUtcTicks,
                expectedOwnerNativeWindowHandle,
                expectedLoaderStatus,
                expectedLoaderDocumentRuntimeId,
                expectedPrompt,
                out affirmativeInvoke);
        }

        if (expectedPrompt.Topology != GtsObservedReloadPromptTopology.NestedBrowserChrome
            || expectedPrompt.PromptNativeWindowHandle != 0)
        {
            return false;
        }

        try
        {
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.NameProperty);
            cacheRequest.Add(AutomationElement.AutomationIdProperty);
            cacheRequest.Add(AutomationElement.ControlTypeProperty);
            cacheRequest.Add(AutomationElement.ProcessIdProperty);
            cacheRequest.Add(AutomationElement.IsEnabledProperty);
            cacheRequest.Add(AutomationElement.IsOffscreenProperty);
            cacheRequest.TreeScope = TreeScope.Element;
            AutomationElementCollection descendants;
            using (cacheRequest.Activate())
            {
                descendants = window.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            }

            // Same 8192-element cap as the retry inspection.
            if (descendants.Count > 8192)
            {
                return false;
            }

            // A list copy is kept because the descendants are scanned again below and searched for
            // runtime ids three times.
            var descendantList = new List<AutomationElement>(descendants.Count);
            var loaderNamesByDocument = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Groups visible loader text by document exactly as the retry inspection does, so the
            // document and status can be compared with those recorded when the retry was
            // dispatched.
            foreach (AutomationElement candidate in descendants)
            {
                descendantList.Add(candidate);
                string name = candidate.Cached.Name ?? string.Empty;
                if (candidate.Cached.IsOffscreen || !IsPotentialObservedLoaderText(name))
                {
                    continue;
                }

                if (!TryGetContainingDocumentRuntimeId(
                        candidate,
                        out string loaderDocumentKey))
                {
                    return false;
                }

                if (!loaderNamesByDocument.TryGetValue(
                        loaderDocumentKey,
                        out var values))
                {
                    values = new List<string>();
                    loaderNamesByDocument[loaderDocumentKey] = values;
                }

                values.Add(name);
            }

            // The loader must still be in the same document with the same status that the earlier
            // retry produced; a reloaded or changed page fails here.
            if (!TryResolveSoleObservedLoaderDocument(
                    loaderNamesByDocument,
                    out var loaderDocumentKeyAtPromptBoundary,
                    out var loaderStatusAtPromptBoundary)
                || !string.Equals(
                    loaderDocumentKeyAtPromptBoundary,
                    expectedLoaderDocumentRuntimeId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    loaderStatusAtPromptBoundary,
                    expectedLoaderStatus,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // Each recorded runtime id must match exactly one current element. Zero matches or
            // duplicates fail.
            if (!TryFindRuntimeIdMatches(descendantList, expectedPrompt.PromptRuntimeId, out var prompts)
                || !TryFindRuntimeIdMatches(descendantList, expectedPrompt.AffirmativeRuntimeId, out var affirmatives)
                || !TryFindRuntimeIdMatches(descendantList, expectedPrompt.CancelRuntimeId, out var cancels)
                || prompts.Count != 1 || affirmatives.Count != 1 || cancels.Count != 1)
            {
                return false;
            }

            AutomationElement prompt = prompts[0];
            AutomationElement affirmative = affirmatives[0];
            AutomationElement cancel = cancels[0];
            // The prompt must belong to the expected process, be onscreen, be a pane or window and
            // lie outside any document. Both the affirmative and the cancel buttons must lie in
            // chrome beneath it.
            if (prompt.Cached.ProcessId != expectedProcessId
                || prompt.Cached.IsOffscreen
                || (prompt.Cached.ControlType != ControlType.Pane
                    && prompt.Cached.ControlType != ControlType.Window)
                || GetDocumentAncestry(prompt) != GtsDocumentAncestry.OutsideDocument
                || !IsChromeDescendantOfPrompt(window, prompt, affirmative)
                || !IsChromeDescendantOfPrompt(window, prompt, cancel))
            {
                return false;
            }

            var literalNames = new List<string>();
            var buttons = new List<AutomationElement>();
            // Second pass over the snapshot, which gathers the prompt's literal text and its
            // buttons. Evidence inside a document is ignored. Evidence outside a document must be
            // onscreen and must lie either beneath the prompt, where it is collected, or above it
            // as an ancestor; anything else aborts. Indeterminate ancestry also aborts.
            foreach (AutomationElement descendant in descendantList)
            {
                string name = descendant.Cached.Name ?? string.Empty;
                bool actionable = !descendant.Cached.IsOffscreen;
                bool browserNavigationReload =
                    ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                        .IsBrowserNavigationReloadControl(
                            name,
                            descendant.Cached.AutomationId,
                            descendant.Cached.ControlType.ProgrammaticName);
                if (!browserNavigationReload
                    && ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                        .ContainsPotentialEvidence(new[] { name }))
                {
                    var ancestry = descendant.Cached.ControlType == ControlType.Document
                        ? GtsDocumentAncestry.InsideDocument
                        : GetDocumentAncestry(descendant);
                    if (ancestry == GtsDocumentAncestry.Indeterminate)
                    {
                        return false;
                    }

                    if (ancestry == GtsDocumentAncestry.OutsideDocument)
                    {
                        if (!actionable)
                        {
                            return false;
                        }

                        if (IsChromeDescendantOfPrompt(window, prompt, descendant))
                        {
                            literalNames.Add(name);
                        }
                        else if (!IsChromeDescendantOfPrompt(window, descendant, prompt))
                        {
                            return false;
                        }
                    }
                }

                // Buttons beneath the prompt are collected except the browser's own navigation
                // reload control, so it never feeds the kind resolution.
                if (!browserNavigationReload
                    && descendant.Cached.ControlType == ControlType.Button
                    && IsChromeDescendantOfPrompt(window, prompt, descendant))
                {
                    buttons.Add(descendant);
                }
            }

            // Each button is reduced to its name, onscreen state, enabled state and invoke support
            // for the policy check.
            var resolvedButtons = buttons.Select(button => new GtsObservedReloadPromptButtonEvidence(
                button.Cached.Name ?? string.Empty,
                !button.Cached.IsOffscreen,
                button.Cached.IsEnabled,
                SupportsInvokePattern(button))).ToArray();
            // The policy must resolve the collected texts and buttons to a prompt kind equal to
            // the observed kind. The affirmative button must carry the expected runtime id and the
            // label the policy assigns to that kind. The cancel button must carry its runtime id
            // and the label "Cancel". Only the affirmative check's invoke pattern is kept.
            if (!ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                    .TryResolveActionableContainer(literalNames, resolvedButtons, out resolvedKind)
                || resolvedKind != expectedPrompt.Kind
                || !IsExactRuntimeIdButton(
                    buttons,
                    expectedPrompt.AffirmativeRuntimeId,
                    ZalmeLia.GtsObservation.Contracts.GtsObservedReloadPromptPolicy
                        .AffirmativeButtonLabel(resolvedKind),
                    expectedProcessId,
                    out affirmativeInvoke)
                || !IsExactRuntimeIdButton(
                    buttons,
                    expectedPrompt.CancelRuntimeId,
                    "Cancel",
                    expectedProcessId,
                    out System.Windows.Automation.InvokePattern _)
            )
            {
                // Clears any pattern set by a passing affirmative check when a later condition
                // fails.
                affirmativeInvoke = null;
                return false;
            }

            return true;
        }
        catch
        {
            affirmativeInvoke = null;
            return false;
        }
    }
}
