/*
 * Re-checks, just before acting, that a reload prompt observed earlier in a loader window is still
 * exactly that prompt, and turns observation responses into summaries and ledger updates. The
 * prompt check runs in a fixed order. First it re-validates the loader status text and the native
 * owner/prompt binding. Then it classifies the prompt's UI Automation descendants by document
 * ancestry and matches the affirmative and Cancel buttons by runtime id, and finally it repeats
 * the native binding check. The remaining methods read or update browser ownership state under
 * _browserOwnershipGate, feed ObservedActionReceiptLedger, and derive restart authority and
 * process counts for a resume session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core
{
    public sealed partial class GtsServerLoginAutomator
    {
        /// <summary>
        /// Returns true with the live affirmative InvokePattern only when every check below passes;
        /// every false return leaves affirmativeInvoke null, so a caller can act on the out value
        /// only after a true result.
        /// </summary>
        private static bool TryInspectObservedOwnedTopLevelReloadPromptAtActionBoundary(
            AutomationElement ownerWindow,
            int expectedProcessId,
            long expectedProcessStartedAtUtcTicks,
            long expectedOwnerNativeWindowHandle,
            string expectedLoaderStatus,
            string expectedLoaderDocumentRuntimeId,
            GtsObservationReloadPrompt expectedPrompt,
            out InvokePattern? affirmativeInvoke)
        {
            affirmativeInvoke = null;
            // The owner handle must fit in an int because GtsLoadingWindowIdentity takes one; a
            // value such as 0x1_0000_0000 is rejected here rather than silently truncated by the
            // cast below.
            if (expectedPrompt.Topology != GtsObservedReloadPromptTopology.OwnedTopLevel ||
                expectedPrompt.PromptNativeWindowHandle == 0 ||
                expectedOwnerNativeWindowHandle < int.MinValue ||
                expectedOwnerNativeWindowHandle > int.MaxValue ||
                !TryValidateObservedLoaderStatusAtActionBoundary(
                    ownerWindow,
                    expectedLoaderStatus,
                    expectedLoaderDocumentRuntimeId))
            {
                return false;
            }

            var loadingIdentity = new GtsLoadingWindowIdentity(
                (int)expectedOwnerNativeWindowHandle,
                expectedProcessId,
                expectedProcessStartedAtUtcTicks);
            // The native binding is checked before any UI Automation work and again as the last
            // condition, so a prompt or loader window that changes during the inspection fails the
            // whole check.
            if (!IsExactOwnedTopLevelPromptBindingAtActionBoundary(
                    loadingIdentity,
                    expectedPrompt.PromptNativeWindowHandle))
            {
                return false;
            }

            // UI Automation calls throw when elements vanish mid-read; the catch turns any such
            // exception into a plain false.
            try
            {
                var prompt = AutomationElement.FromHandle(
                    new IntPtr(expectedPrompt.PromptNativeWindowHandle));
                // Matching the runtime id as well as the handle rejects a different window that
                // happens to reuse the same native handle.
                if (prompt is null ||
                    prompt.Current.ProcessId != expectedProcessId ||
                    prompt.Current.NativeWindowHandle != expectedPrompt.PromptNativeWindowHandle ||
                    prompt.Current.ControlType != ControlType.Window ||
                    !prompt.GetRuntimeId().SequenceEqual(expectedPrompt.PromptRuntimeId))
                {
                    return false;
                }

                // Caching these properties lets the loop read Cached values from one FindAll
                // snapshot instead of making a cross-process call for each property of each
                // element.
                var request = new CacheRequest();
                request.Add(AutomationElement.NameProperty);
                request.Add(AutomationElement.ControlTypeProperty);
                request.Add(AutomationElement.ProcessIdProperty);
                request.Add(AutomationElement.IsEnabledProperty);
                request.Add(AutomationElement.IsOffscreenProperty);
                request.TreeScope = TreeScope.Element;
                AutomationElementCollection descendants;
                using (request.Activate())
                {
                    descendants = prompt.FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition);
                }

                // A prompt with more than 512 descendants is rejected outright instead of being
                // scanned.
                if (descendants.Count > 512)
                {
                    return false;
                }

                // The prompt's own name is always the first text evidence; descendant names are
                // added only when the policy flags them as potential evidence.
                var visibleText = new List<string> { prompt.Current.Name };
                var buttons = new List<AutomationElement>();
                foreach (AutomationElement descendant in descendants)
                {
                    // A Document element counts as inside a document itself; any element whose
                    // ancestry cannot be determined aborts the check. Only elements outside every
                    // document supply text or buttons, so content rendered in a page cannot act as
                    // prompt evidence.
                    var document = descendant.Cached.ControlType == ControlType.Document
                        ? GtsDocumentAncestry.InsideDocument
                        : GetDocumentAncestry(descendant);
                    if (document == GtsDocumentAncestry.Indeterminate)
                    {
                        return false;
                    }

                    if (document == GtsDocumentAncestry.OutsideDocument)
                    {
                        var name = descendant.Cached.Name ?? string.Empty;
                        if (GtsObservedReloadPromptPolicy.ContainsPotentialEvidence([name]))
                        {
                            // Offscreen potential evidence fails the check rather than being
                            // skipped, because the prompt must show all of its relevant text.
                            if (descendant.Cached.IsOffscreen)
                            {
                                return false;
                            }

                            visibleText.Add(name);
                        }

                        // Buttons are collected whatever their name or state; their visibility,
                        // enablement and invoke support are handed to the policy as evidence
                        // instead of being filtered here.
                        if (descendant.Cached.ControlType == ControlType.Button)
                        {
                            buttons.Add(descendant);
                        }
                    }
                }

                // Invoke support is queried live via SupportsInvokePattern, not from the cache.
                var buttonEvidence = buttons
                    .Select(button => new GtsObservedReloadPromptButtonEvidence(
                        button.Cached.Name ?? string.Empty,
                        !button.Cached.IsOffscreen,
                        button.Cached.IsEnabled,
                        SupportsInvokePattern(button)))
                    .ToArray();
                GtsObservedReloadPromptKind kind = default;
                // The policy must resolve a prompt kind equal to the observed one. Exactly one
                // button must then carry the kind's affirmative label and runtime id, exactly one
                // must be "Cancel" with its runtime id, and the binding must still hold.
                if (!GtsObservedReloadPromptPolicy.TryResolveActionableContainer(
                        visibleText,
                        buttonEvidence,
                        out kind) ||
                    kind != expectedPrompt.Kind ||
                    !IsExactRuntimeIdButton(
                        buttons,
                        expectedPrompt.AffirmativeRuntimeId,
                        GtsObservedReloadPromptPolicy.AffirmativeButtonLabel(kind),
                        expectedProcessId,
                        out affirmativeInvoke) ||
                    !IsExactRuntimeIdButton(
                        buttons,
                        expectedPrompt.CancelRuntimeId,
                        "Cancel",
                        expectedProcessId,
                        out _) ||
                    !IsExactOwnedTopLevelPromptBindingAtActionBoundary(
                        loadingIdentity,
                        expectedPrompt.PromptNativeWindowHandle))
                {
                    // The first IsExactRuntimeIdButton call may already have set affirmativeInvoke
                    // before a later condition fails, so it is cleared here.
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

        /// <summary>
        /// Groups visible loader-like text by the runtime id of the document that contains it. It
        /// succeeds only when the policy resolves a single document whose runtime id and built
        /// status both equal the expected values ordinally. More than 8192 descendants, a candidate
        /// text with no locatable document, or any exception gives false.
        /// </summary>
        private static bool TryValidateObservedLoaderStatusAtActionBoundary(
            AutomationElement ownerWindow,
            string expectedLoaderStatus,
            string expectedLoaderDocumentRuntimeId)
        {
            try
            {
                var request = new CacheRequest();
                request.Add(AutomationElement.NameProperty);
                request.Add(AutomationElement.IsOffscreenProperty);
                request.TreeScope = TreeScope.Element;
                AutomationElementCollection descendants;
                using (request.Activate())
                {
                    descendants = ownerWindow.FindAll(TreeScope.Descendants, System.Windows.Automation.Condition.TrueCondition);
                }

                if (descendants.Count > 8192)
                {
                    return false;
                }

                // Keys are document runtime id strings compared ordinally; each list keeps the
                // names in FindAll order.
                var perDocument = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (AutomationElement descendant in descendants)
                {
                    var name = descendant.Cached.Name ?? string.Empty;
                    // Offscreen text and text that the loader-text test rejects are ignored rather
                    // than treated as failures.
                    if (descendant.Cached.IsOffscreen || !IsPotentialObservedLoaderText(name))
                    {
                        continue;
                    }

                    // Candidate loader text whose containing document cannot be found fails
                    // validation instead of being dropped, so the status cannot be computed from
                    // partial text.
                    if (!TryGetContainingDocumentRuntimeId(descendant, out var documentRuntimeId))
                    {
                        return false;
                    }

                    if (!perDocument.TryGetValue(documentRuntimeId, out var values))
                    {
                        values = [];
                        perDocument[documentRuntimeId] = values;
                    }

                    values.Add(name);
                }

                return TryResolveSoleObservedLoaderDocument(
                        perDocument,
                        out var runtimeId,
                        out var status) &&
                    string.Equals(runtimeId, expectedLoaderDocumentRuntimeId, StringComparison.Ordinal) &&
                    string.Equals(status, expectedLoaderStatus, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Acquires the loading process by its full identity, so a reused process id with a
        /// different start time does not match, and disposes it afterwards. The owner must be
        /// disabled, as it is while a modal window it owns is open. The prompt must be a distinct,
        /// visible and enabled window of the same process whose owner chain links exactly to the
        /// loader. Loader window presence is tested both first and last, so the window disappearing
        /// during these calls fails the check.
        /// </summary>
        private static bool IsExactOwnedTopLevelPromptBindingAtActionBoundary(
            GtsLoadingWindowIdentity loadingIdentity,
            long promptNativeWindowHandle)
        {
            if (!TryAcquireExactGtsLoadingProcess(loadingIdentity, out var process) || process is null)
            {
                return false;
            }

            using (process)
            {
                var prompt = new IntPtr(promptNativeWindowHandle);
                var owner = new IntPtr(loadingIdentity.NativeWindowHandle);
                return
                    IsExactGtsLoadingWindowNativePresent(loadingIdentity, process) &&
                    !IsWindowEnabled(owner) &&
                    prompt != IntPtr.Zero &&
                    prompt != owner &&
                    IsWindow(prompt) &&
                    IsWindowVisible(prompt) &&
                    IsWindowEnabled(prompt) &&
                    GetNativeWindowProcessId(promptNativeWindowHandle) == loadingIdentity.ProcessId &&
                    ObserveExactOwnerLinkedBrowserReloadPromptWindow(
                        promptNativeWindowHandle,
                        loadingIdentity,
                        process) == BrowserPromptOwnerChainObservation.ExactLoaderLinked &&
                    IsExactGtsLoadingWindowNativePresent(loadingIdentity, process);
            }
        }

        /// <summary>
        /// Collects every element whose runtime id equals the expected one. An exception on any
        /// element returns false with an empty list rather than a partial one, while empty input
        /// gives true with no matches.
        /// </summary>
        private static bool TryFindRuntimeIdMatches(
            IEnumerable<AutomationElement> elements,
            IReadOnlyList<int> expectedRuntimeId,
            out IReadOnlyList<AutomationElement> matches)
        {
            var found = new List<AutomationElement>();
            foreach (var element in elements)
            {
                try
                {
                    if (element.GetRuntimeId().SequenceEqual(expectedRuntimeId))
                    {
                        found.Add(element);
                    }
                }
                catch
                {
                    matches = Array.Empty<AutomationElement>();
                    return false;
                }
            }

            matches = found;
            return true;
        }

        /// <summary>
        /// Walks control-view parents upward from element, for at most 64 levels, until it reaches
        /// promptContainer. It returns false for a Document element, on reaching a Document, the
        /// owner or the root, on a repeated runtime id, or when the depth runs out. For example,
        /// button→pane→container finds the container at depth 1 and returns true.
        /// </summary>
        private static bool IsChromeDescendantOfPrompt(
            AutomationElement owner,
            AutomationElement promptContainer,
            AutomationElement element)
        {
            try
            {
                if (element.Current.ControlType == ControlType.Document)
                {
                    return false;
                }

                if (element.Equals(promptContainer))
                {
                    return true;
                }

                var walker = TreeWalker.ControlViewWalker;
                var current = element;
                // Each runtime id is joined with dots, so [42, 7, 3] becomes "42.7.3", and
                // revisiting a parent is caught as a failed HashSet add, which stops a cyclic
                // walk.
                var runtimeIds = new HashSet<string>(StringComparer.Ordinal);
                for (var depth = 0; depth < 64; depth++)
                {
                    var parent = walker.GetParent(current);
                    if (parent is null)
                    {
                        return false;
                    }

                    var runtimeId = string.Join(".", parent.GetRuntimeId());
                    if (!runtimeIds.Add(runtimeId) ||
                        parent.Current.ControlType == ControlType.Document ||
                        parent.Equals(owner))
                    {
                        return false;
                    }

                    if (parent.Equals(promptContainer))
                    {
                        return true;
                    }

                    current = parent;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// A live pattern query that maps any automation exception to false, so one vanished button
        /// cannot abort the evidence list.
        /// </summary>
        private static bool SupportsInvokePattern(AutomationElement element)
        {
            try
            {
                return element.TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) &&
                    pattern is InvokePattern;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Filters on cached process, enablement, visibility, exact ordinal name and runtime id,
        /// then requires exactly one match. Duplicates or none give false. Only then is the
        /// InvokePattern fetched live.
        /// </summary>
        private static bool IsExactRuntimeIdButton(
            IReadOnlyList<AutomationElement> buttons,
            IReadOnlyList<int> expectedRuntimeId,
            string expectedName,
            int expectedProcessId,
            out InvokePattern? invoke)
        {
            invoke = null;
            var matches = buttons.Where(button =>
                    {
                        try
                        {
                            return button.Cached.ProcessId == expectedProcessId &&
                                button.Cached.IsEnabled &&
                                !button.Cached.IsOffscreen &&
                                string.Equals(button.Cached.Name, expectedName, StringComparison.Ordinal) &&
                                button.GetRuntimeId().SequenceEqual(expectedRuntimeId);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                .ToArray();
            if (matches.Length != 1 ||
                !matches[0].TryGetCurrentPattern(InvokePattern.Pattern, out var pattern) ||
                pattern is not InvokePattern typed)
            {
                return false;
            }

            invoke = typed;
            return true;
        }

        /// <summary>
        /// Delegates the status text to the shared policy; a null result means no status could be
        /// built from these names.
        /// </summary>
        private static string? TryBuildObservedLoaderStatus(IEnumerable<string> names)
        {
            return GtsObservedLoaderStatusPolicy.TryBuild(names);
        }

        /// <summary>
        /// Accepts only an Indeterminate probe whose child exit is confirmed and whose response
        /// holds exactly one content-provider-unavailable entry. On false the out value is null!,
        /// so callers must check the result. On true it copies that entry's identity and flags
        /// together with the response's completeness flags and counts.
        /// </summary>
        private static bool TryCreateContentProviderUnavailableObservation(
            GtsObservationProbeRunResult probeResult,
            out GtsContentProviderUnavailableObservation observation)
        {
            observation = null!;
            if (probeResult.Disposition != GtsObservationProbeRunDisposition.Indeterminate ||
                !probeResult.ChildExitConfirmed ||
                probeResult.Response is not { ContentProviderUnavailable.Count: 1 } response)
            {
                return false;
            }

            var exactOrigin = response.ContentProviderUnavailable[0];
            observation = new GtsContentProviderUnavailableObservation(
                response.RequestId,
                response.ObservedAtUtc,
                new GtsBrowserWindowIdentity(
                    exactOrigin.ProcessId,
                    exactOrigin.ProcessStartedAtUtcTicks,
                    exactOrigin.NativeWindowHandle),
                exactOrigin.Origin,
                exactOrigin.BrowserChromeTraversalComplete,
                exactOrigin.HasExactlyOneBrowserTab,
                exactOrigin.ShellLiveness,
                exactOrigin.BrowserChromePromptState,
                response.InventoryComplete,
                response.TraversalComplete,
                response.Truncated,
                response.Windows.Count,
                response.ContentProviderUnavailable.Count);
            return true;
        }

        /// <summary>
        /// Requires policy eligibility and then, under the lock, a live lease that grants ownership
        /// for this identity and the current generation. A lease is already expired at exactly
        /// ExpiresAtUtc. The stored launch target must be non-blank and equal launchTarget ignoring
        /// case. Every failure reports ObservedOnly, and success additionally requires a stronger
        /// scope.
        /// </summary>
        private bool TryGetExistingContentProviderRecoveryOwnershipScope(
            GtsContentProviderUnavailableObservation observation,
            string launchTarget,
            out GtsBrowserOwnershipScope scope)
        {
            scope = GtsBrowserOwnershipScope.ObservedOnly;
            if (!GtsContentProviderRecoveryPolicy.IsEligible(observation))
            {
                return false;
            }

            lock (_browserOwnershipGate)
            {
                var lease = _activeBrowserOwnershipLease;
                if (lease is null ||
                    !lease.GrantsOwnership ||
                    lease.Identity != observation.Identity ||
                    lease.Generation != _browserOwnershipGeneration ||
                    DateTimeOffset.UtcNow >= lease.ExpiresAtUtc ||
                    string.IsNullOrWhiteSpace(_browserOwnershipLaunchTarget) ||
                    !string.Equals(
                        _browserOwnershipLaunchTarget,
                        launchTarget,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                scope = lease.Scope;
                return scope != GtsBrowserOwnershipScope.ObservedOnly;
            }
        }

        /// <summary>
        /// A recovery mutation is pending when the ledger holds an unresolved receipt or a loader
        /// retry is queued; either one is enough.
        /// </summary>
        private bool HasPendingObservedRecoveryMutation()
        {
            return ObservedActionReceiptLedger.Snapshot() is not null ||
                _pendingObservedLoaderRetry is not null;
        }

        /// <summary>
        /// Reports the BrowserWindows inventory, not Windows, to the ledger as identities stamped
        /// with the response's request id and time.
        /// </summary>
        private static void ObservePendingObservedActionCompleteInventory(
            GtsObservationResponse response)
        {
            ObservedActionReceiptLedger.ObserveCompleteInventory(
                response.RequestId,
                response.ObservedAtUtc,
                response.BrowserWindows.Select(window => new GtsBrowserWindowIdentity(
                        window.ProcessId,
                        window.ProcessStartedAtUtcTicks,
                        window.NativeWindowHandle))
                    .ToArray());
        }

        /// <summary>
        /// Acts only when a receipt is pending and the response has exactly one window. The last
        /// argument marks the response as complete only when the outcome, inventory and traversal
        /// are complete and nothing was truncated.
        /// </summary>
        private static void TryResolvePendingObservedActionForResponsiveProgress(
            GtsObservationResponse response)
        {
            var pending = ObservedActionReceiptLedger.Snapshot();
            if (pending is null || response.Windows.Count != 1)
            {
                return;
            }

            var window = response.Windows[0];
            var identity = new GtsBrowserWindowIdentity(
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle);
            ObservedActionReceiptLedger.TryResolveReviewedProgressTransition(
                pending,
                identity,
                window.Origin,
                window.Liveness,
                window.Screen,
                window.HasExactlyOneBrowserTab,
                window.ScreenAmbiguous,
                window.ProgressKind,
                response.ObservedAtUtc,
                response.Outcome == GtsObservationOutcome.Complete &&
                    response.InventoryComplete &&
                    response.TraversalComplete &&
                    !response.Truncated);
        }

        /// <summary>
        /// The lease identity is read under the lock but the windows are filtered outside it. With
        /// an active lease, only the window matching all three identity fields is considered. The
        /// loop's only effect comes from GetBrowserOwnershipScope, and it stops at the first window
        /// scoped above ObservedOnly.
        /// </summary>
        private void TryEagerlyBindBrowserOwnershipFromObservation(
            GtsObservationResponse response,
            string launchTarget)
        {
            GtsBrowserWindowIdentity? activeIdentity;
            lock (_browserOwnershipGate)
            {
                activeIdentity = _activeBrowserOwnershipLease?.Identity;
            }

            var candidateWindows = activeIdentity is null
                ? response.Windows
                : response.Windows
                    .Where(window =>
                        window.ProcessId == activeIdentity.ProcessId &&
                        window.ProcessStartedAtUtcTicks == activeIdentity.ProcessStartedAtUtcTicks &&
                        window.NativeWindowHandle == activeIdentity.NativeWindowHandle)
                    .ToArray();
            foreach (var window in candidateWindows)
            {
                var scope = GetBrowserOwnershipScope(window, launchTarget);
                if (scope != GtsBrowserOwnershipScope.ObservedOnly)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a resume-session summary whose identities are distinct and sorted by process id,
        /// start ticks and handle, giving a stable order. If several windows share an identity, the
        /// scope of the last one in the dictionary wins.
        /// </summary>
        private GtsResumeSessionObservation CreateResumeSessionObservation(
            GtsObservationResponse response,
            string launchTarget,
            bool allowRestartAuthority)
        {
            var identities = response.Windows
                .Select(window => new GtsBrowserWindowIdentity(
                    window.ProcessId,
                    window.ProcessStartedAtUtcTicks,
                    window.NativeWindowHandle))
                .Distinct()
                .OrderBy(identity => identity.ProcessId)
                .ThenBy(identity => identity.ProcessStartedAtUtcTicks)
                .ThenBy(identity => identity.NativeWindowHandle)
                .ToArray();
            var ownership = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
            foreach (var window in response.Windows)
            {
                var identity = new GtsBrowserWindowIdentity(
                    window.ProcessId,
                    window.ProcessStartedAtUtcTicks,
                    window.NativeWindowHandle);
                ownership[identity] = GetBrowserOwnershipScope(window, launchTarget);
            }

            // Processes are keyed by process id and start ticks. A group counts as responsive only
            // if all its windows are Responsive, as unresponsive only if all are Unresponsive, and
            // otherwise as indeterminate. For example, groups {R,R}, {R} and {R,U} give 2, 0 and
            // 1.
            var processGroups = response.Windows
                .GroupBy(window => (window.ProcessId, window.ProcessStartedAtUtcTicks))
                .ToArray();
            var liveProcessCount = processGroups.Count(group => group.All(window =>
                window.Liveness == GtsObservedProcessLiveness.Responsive));
            var exitedProcessCount = processGroups.Count(group => group.All(window =>
                window.Liveness == GtsObservedProcessLiveness.Unresponsive));
            var indeterminateProcessCount = processGroups.Length - liveProcessCount - exitedProcessCount;
            // Restart authority needs at least one identity and a non-ObservedOnly scope for each
            // of them; a response with no windows never grants it.
            var hasRestartAuthority = identities.Length > 0 &&
                identities.All(identity => ownership.TryGetValue(identity, out var scope) &&
                    scope != GtsBrowserOwnershipScope.ObservedOnly);
            // Restart is allowed only when the caller permits it, the response is complete and
            // untruncated, every identity is owned, and no process is indeterminate.
            var trustworthy =
                response.Outcome == GtsObservationOutcome.Complete &&
                response.InventoryComplete &&
                response.TraversalComplete &&
                !response.Truncated;
            // An untrustworthy response reports at least one unknown process, so a truncated
            // response with zero indeterminate groups still reports 1.
            return new GtsResumeSessionObservation(
                HasBrowserHostedSession: response.Windows.Count > 0,
                LoadingScreenVisible: response.LoaderStatus is not null ||
                    response.Windows.Any(window => window.Screen == GtsObservedScreen.ServerLogin),
                ResponsiveProcessCount: liveProcessCount,
                UnresponsiveProcessCount: exitedProcessCount,
                CanSafelyRestartBrowserSession: allowRestartAuthority &&
                    trustworthy &&
                    hasRestartAuthority &&
                    indeterminateProcessCount == 0,
                SessionIdentities: identities,
                UnknownProcessCount: trustworthy
                    ? indeterminateProcessCount
                    : Math.Max(1, indeterminateProcessCount),
                OwnershipByIdentity: new ReadOnlyDictionary<
                    GtsBrowserWindowIdentity,
                    GtsBrowserOwnershipScope>(ownership));
        }
    }
}
