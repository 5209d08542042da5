/*
 * Launches a configured target in a browser and closes or confirms prompts on bound browser
 * windows through UI Automation. LaunchConfiguredTarget holds an automation operation lease, can
 * start a local mock server, and records a browser-ownership baseline, either fresh or taken from
 * an observation. It then shell-executes the target or starts Edge with explicit arguments, and
 * its failure paths after a baseline exists call EndPendingBrowserOwnershipLaunch. Launch targets
 * are http/https URLs or .url shortcut files, resolved by TryResolveBrowserLaunchUrl and
 * classified by port, host and path as a local mock or a real local GTS page. A warmup loop probes
 * the real GTS web resources until several consecutive clean passes succeed.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Data.Sqlite;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WinDataProtectionScope = System.Security.Cryptography.DataProtectionScope;
using WinProtectedData = System.Security.Cryptography.ProtectedData;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Closes the one window matching expectedIdentity in two stages: a UIA window-pattern close
    /// under a deadline, then, only if that did not dispatch, a close command sent to the native
    /// handle. actionBoundaryGuard is checked before each stage, and closeDispatchBoundaryGuard is
    /// consulted inside the dispatch itself, counting as Clear when null. RequiresSupervision from
    /// either guard is passed through. LoaderChanged or any other non-Clear value becomes
    /// NotDispatched.
    /// </summary>
    private static GtsBoundWindowCloseDispatchResult TryCloseBoundWindowGracefully(
        GtsBrowserWindowIdentity expectedIdentity,
        Func<GtsStalledLoaderActionBoundaryResult>? actionBoundaryGuard,
        Func<GtsStalledLoaderActionBoundaryResult>? closeDispatchBoundaryGuard)
    {
        // The presence lookup works on a set, so a one-element set limits the match to this
        // identity.
        var expected = new HashSet<GtsBrowserWindowIdentity> { expectedIdentity };
        // Exactly one owned window is required; none, or two windows resolving to the same
        // identity, means nothing is sent.
        if (GetExpectedBrowserWindowPresence(expected, out var ownedWindows) !=
                GtsBrowserIdentityPresence.Present ||
            ownedWindows.Count != 1)
        {
            return GtsBoundWindowCloseDispatchResult.NotDispatched;
        }
        var window = ownedWindows[0];
        if (actionBoundaryGuard is not null)
        {
            // Any result other than Clear or RequiresSupervision, such as LoaderChanged, stops
            // before any close is attempted.
            switch (actionBoundaryGuard())
            {
                case GtsStalledLoaderActionBoundaryResult.Clear:
                    break;
                case GtsStalledLoaderActionBoundaryResult.RequiresSupervision:
                    return GtsBoundWindowCloseDispatchResult.RequiresSupervision;
                default:
                    return GtsBoundWindowCloseDispatchResult.NotDispatched;
            }
        }
        // The lambda re-reads the dispatch guard at dispatch time rather than using a value
        // captured now.
        var dispatch = TryCloseWindowPatternWithDeadline(
            window,
            () => closeDispatchBoundaryGuard?.Invoke() ??
                  GtsStalledLoaderActionBoundaryResult.Clear);
        // Checked before anything else so that no fallback close is sent when the first close may
        // already have reached the window.
        if (dispatch.DispatchResult == UiaActionDispatchResult.OutcomeUnknown)
        {
            return GtsBoundWindowCloseDispatchResult.OutcomeUnknown;
        }
        // A non-Clear boundary reported by the dispatch wins over its dispatch result.
        if (dispatch.ActionBoundary != GtsStalledLoaderActionBoundaryResult.Clear)
        {
            return dispatch.ActionBoundary ==
                GtsStalledLoaderActionBoundaryResult.RequiresSupervision
                ? GtsBoundWindowCloseDispatchResult.RequiresSupervision
                : GtsBoundWindowCloseDispatchResult.NotDispatched;
        }
        // Only a clear, not-dispatched window-pattern attempt reaches the native-handle fallback
        // below.
        if (dispatch.DispatchResult == UiaActionDispatchResult.Dispatched)
        {
            return GtsBoundWindowCloseDispatchResult.Dispatched;
        }
        try
        {
            // The window is looked up again because the pattern attempt may have changed it; if it
            // is gone, the result is NotDispatched rather than a close.
            if (GetExpectedBrowserWindowPresence(expected, out ownedWindows) !=
                    GtsBrowserIdentityPresence.Present)
            {
                return GtsBoundWindowCloseDispatchResult.NotDispatched;
            }
            if (actionBoundaryGuard is not null)
            {
                switch (actionBoundaryGuard())
                {
                    case GtsStalledLoaderActionBoundaryResult.Clear:
                        break;
                    case GtsStalledLoaderActionBoundaryResult.RequiresSupervision:
                        return GtsBoundWindowCloseDispatchResult.RequiresSupervision;
                    default:
                        return GtsBoundWindowCloseDispatchResult.NotDispatched;
                }
            }
            // The fallback uses the handle stored in the identity, not the UIA element found
            // earlier.
            var handle = new IntPtr(expectedIdentity.NativeWindowHandle);
            // Starts as Clear so that a zero handle, which skips the call, leaves the boundary
            // untouched.
            var wmCloseActionBoundary = GtsStalledLoaderActionBoundaryResult.Clear;
            // Short-circuit: with a zero handle no command is sent and WmCloseDispatched is false.
            var WmCloseDispatched =
                handle != IntPtr.Zero &&
                TryRunMutationWhenSensitiveUiaAvailable(
                    () => WmCloseWindowCommandHandle(
                        handle,
                        () => closeDispatchBoundaryGuard?.Invoke() ??
                              GtsStalledLoaderActionBoundaryResult.Clear,
                        out wmCloseActionBoundary));
            // The boundary comes back through the out parameter of the close command and is mapped
            // the same way as in the first stage.
            if (wmCloseActionBoundary != GtsStalledLoaderActionBoundaryResult.Clear)
            {
                return wmCloseActionBoundary ==
                    GtsStalledLoaderActionBoundaryResult.RequiresSupervision
                    ? GtsBoundWindowCloseDispatchResult.RequiresSupervision
                    : GtsBoundWindowCloseDispatchResult.NotDispatched;
            }
            // A failed fallback while the sensitive UIA session is quarantined is reported as
            // unknown, because whether the window reacted cannot be told.
            if (!WmCloseDispatched &&
                IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsBoundWindowCloseDispatchResult.OutcomeUnknown;
            }
            return WmCloseDispatched
                ? GtsBoundWindowCloseDispatchResult.Dispatched
                : GtsBoundWindowCloseDispatchResult.NotDispatched;
        }
        catch
        {
            // Exceptions map like a failed fallback: unknown under quarantine, otherwise
            // NotDispatched.
            return IsSensitiveUiaActionSessionQuarantined()
                ? GtsBoundWindowCloseDispatchResult.OutcomeUnknown
                : GtsBoundWindowCloseDispatchResult.NotDispatched;
        }
    }

    /// <summary>
    /// Looks among the window's descendants for a button named "Close all", then "Leave", and
    /// invokes the first one it can dispatch. A button lacking a runtime id is skipped. A clear but
    /// not-dispatched invoke moves on to the next label. Any exception ends the search with
    /// NotInvoked.
    /// </summary>
    private BrowserClosePromptActionResult TryConfirmBrowserCloseAllTabsPrompt(
        AutomationElement window,
        GtsBrowserOwnershipScope expectedOwnershipScope,
        Func<GtsStalledLoaderActionBoundaryResult>? actionBoundaryGuard = null,
        Func<GtsStalledLoaderActionBoundaryResult>? dispatchBoundaryGuard = null)
    {
        try
        {
            // A window that cannot be given an identity is not acted on at all.
            if (!TryCreateBrowserWindowIdentity(
                    window,
                    out var expectedWindowIdentity))
            {
                return BrowserClosePromptActionResult.NotInvoked;
            }

            // Order matters: "Close all" is tried first, and "Leave" is used only if the first is
            // absent or its invoke did not dispatch.
            foreach (var label in new[] { "Close all", "Leave" })
            {
                var button = window.FindFirst(
                    TreeScope.Descendants,
                    new AndCondition(
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                        new PropertyCondition(AutomationElement.NameProperty, label)));

                if (button is not null &&
                    TryGetAutomationRuntimeId(button, out var buttonRuntimeId))
                {
                    // The action guard is resolved before each invoke; it is skipped entirely when
                    // no guard is supplied.
                    if (actionBoundaryGuard is not null)
                    {
                        switch (ResolveClosePromptActionBoundary(actionBoundaryGuard))
                        {
                            case GtsStalledLoaderActionBoundaryResult.Clear:
                                break;
                            case GtsStalledLoaderActionBoundaryResult.RequiresSupervision:
                                return BrowserClosePromptActionResult.RequiresSupervision;
                            default:
                                return BrowserClosePromptActionResult.NotInvoked;
                        }
                    }
                    var effectiveDispatchBoundaryGuard = dispatchBoundaryGuard;
                    if (actionBoundaryGuard is not null &&
                        effectiveDispatchBoundaryGuard is null)
                    {
                        effectiveDispatchBoundaryGuard = () =>
                            GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
                    }
                    var dispatch = TryInvokeWithDeadline(
                        button,
                        () => ResolveClosePromptActionBoundary(
                            actionBoundaryGuard,
                            dispatchBoundaryGuard: effectiveDispatchBoundaryGuard));
                    // Results are tested in order: unknown outcome, then RequiresSupervision, then
                    // LoaderChanged, then a successful dispatch.
                    if (dispatch.DispatchResult ==
                        UiaActionDispatchResult.OutcomeUnknown)
                    {
                        return BrowserClosePromptActionResult.OutcomeUnknown;
                    }
                    if (dispatch.ActionBoundary ==
                        GtsStalledLoaderActionBoundaryResult.RequiresSupervision)
                    {
                        return BrowserClosePromptActionResult.RequiresSupervision;
                    }
                    if (dispatch.ActionBoundary ==
                        GtsStalledLoaderActionBoundaryResult.LoaderChanged)
                    {
                        return BrowserClosePromptActionResult.NotInvoked;
                    }
                    // A clear result that was not dispatched falls through, and the loop tries the
                    // next label.
                    if (dispatch.DispatchResult == UiaActionDispatchResult.Dispatched)
                    {
                        return BrowserClosePromptActionResult.Invoked;
                    }
                }
            }
        }
        catch
        {
        }

        return BrowserClosePromptActionResult.NotInvoked;
    }

    /// <summary>
    /// Returns true at once for targets that are not real local GTS URLs. Otherwise it probes every
    /// warmup resource in passes and returns true after passesNeeded consecutive failure-free
    /// passes. Any failure resets the count; reaching the deadline returns false; cancellation
    /// throws. Example with the default 4: pass results ok, ok, fail, ok, ok, ok, ok give true on
    /// the seventh probe.
    /// </summary>
    private static async Task<bool> WaitForRealGtsWebResourcesReadyAsync(
        string launchTarget,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int? requiredStablePasses = null,
        TimeSpan? warmupTimeout = null)
    {
        // Targets outside the real local GTS shape count as ready, so the caller proceeds without
        // waiting.
        if (!TryResolveRealGtsLaunchUri(launchTarget, out var launchUri))
        {
            return true;
        }

        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (request, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None ||
                    (request.RequestUri is not null && IsLoopbackHost(request.RequestUri.Host))
        };
        // The client timeout bounds each request, not the whole warmup.
        using var http = new HttpClient(handler) { Timeout = RealGtsWebResourceRequestTimeout };
        // Each path is resolved against the launch URI, so a path starting with "/" replaces
        // GTSMain.html's path while a bare name resolves beside it.
        var resources = RealGtsWebResourceWarmupPaths
            .Select(path => new Uri(launchUri, path))
            .ToArray();
        var passesNeeded = requiredStablePasses ?? 4;
        var started = DateTimeOffset.Now;
        // The deadline is tested only at the top of the loop, so the final pass and its delay can
        // run past it.
        var deadline = started + (warmupTimeout ?? RealGtsWebResourceWarmupTimeout);
        // MinValue makes the first failure be reported immediately; later ones are throttled to
        // one message every five seconds.
        var nextProgress = DateTimeOffset.MinValue;
        string? lastFailure = null;
        var stablePasses = 0;
        while (DateTimeOffset.Now < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lastFailure = await ProbeRealGtsWebResourcesOnceAsync(
                http,
                resources,
                cancellationToken);

            if (lastFailure is null)
            {
                stablePasses++;
                if (stablePasses >= passesNeeded)
                {
                    progress?.Report(
                        "Pre-flight: diagnostic local web resources were stable before browser launch.");
                    return true;
                }

                progress?.Report(
                    $"Pre-flight: diagnostic local web resources responded (stable pass {stablePasses}/{passesNeeded}); verifying they stay ready before browser launch.");
                // A delay follows a successful pass too, so stability is measured across time and
                // not across back-to-back requests.
                await Task.Delay(RealGtsWebResourceWarmupPollDelay, cancellationToken);
                continue;
            }
            // A single failing pass discards all earlier successful passes.
            stablePasses = 0;

            var now = DateTimeOffset.Now;
            if (now >= nextProgress)
            {
                progress?.Report(
                    $"Pre-flight: waiting for diagnostic local web resources before opening browser ({lastFailure}).");
                nextProgress = now.AddSeconds(5);
            }

            await Task.Delay(RealGtsWebResourceWarmupPollDelay, cancellationToken);
        }

        // lastFailure is null here when the last pass succeeded but too few passes fit before the
        // deadline, which produces the "unknown resource failure" text.
        progress?.Report(
            $"Pre-flight: diagnostic local web resources are still not ready ({lastFailure ?? "unknown resource failure"}).");
        return false;
    }

    /// <summary>
    /// Probes every resource in parallel with at most six requests in flight and returns the first
    /// failure message by list position, or null when all pass. An empty list yields null.
    /// </summary>
    internal static async Task<string?> ProbeRealGtsWebResourcesOnceAsync(
        HttpClient http,
        IReadOnlyList<Uri> resources,
        CancellationToken cancellationToken)
    {
        using var gate = new SemaphoreSlim(6);
        var probes = resources
            .Select(async resource =>
            {
                // The wait happens before the try so that Release runs only for a slot that was
                // actually taken.
                await gate.WaitAsync(cancellationToken);
                try
                {
                    return await ProbeRealGtsWebResourceAsync(http, resource, cancellationToken);
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToArray();
        var failures = await Task.WhenAll(probes);
        // Task.WhenAll keeps input order, so the reported failure depends on list order and not on
        // which request finished first.
        return failures.FirstOrDefault(failure => failure is not null);
    }

    /// <summary>
    /// Turns one GET into null on success or a short failure message. The timeout filter catches
    /// cancellation only when the caller's token is not cancelled, which is how an HttpClient
    /// timeout surfaces; cancellation by the caller still propagates. Exception types not listed
    /// also propagate.
    /// </summary>
    private static async Task<string?> ProbeRealGtsWebResourceAsync(
        HttpClient http,
        Uri resource,
        CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead lets the status be checked before the body is downloaded.
            using var response = await http.GetAsync(
                resource,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return $"{resource.AbsolutePath} returned {(int)response.StatusCode}";
            }

            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            return ValidateRealGtsWebResourceBody(resource, body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return $"{resource.AbsolutePath} timed out";
        }
        catch (HttpRequestException exception)
        {
            return $"{resource.AbsolutePath} failed: {exception.Message}";
        }
        catch (IOException exception)
        {
            return $"{resource.AbsolutePath} failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Validates a body by the extension of its path (the query is ignored). An empty body always
    /// fails. A .gif needs at least 6 bytes starting with "GIF". A .js must not look like HTML and
    /// needs at least 64 bytes. A .html needs at least 512 bytes. Anything else fails only when it
    /// looks like an HTML page.
    /// </summary>
    internal static string? ValidateRealGtsWebResourceBody(Uri resource, byte[] body)
    {
        if (body.Length == 0)
        {
            return $"{resource.AbsolutePath} returned an empty body";
        }

        var path = resource.AbsolutePath;
        // Six bytes is the length of the GIF signature plus version, though only the three
        // signature letters are compared.
        if (path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
        {
            return body.Length >= 6 &&
                   body[0] == (byte)'G' &&
                   body[1] == (byte)'I' &&
                   body[2] == (byte)'F'
                ? null
                : $"{path} did not return a GIF body";
        }
        if (path.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
        {
            if (LooksLikeHtmlErrorBody(body))
            {
                return $"{path} returned HTML instead of JavaScript";
            }
            return body.Length >= 64
                ? null
                : $"{path} returned a truncated script body";
        }
        // HTML files are expected to start with HTML, so only their length is checked.
        if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            return body.Length >= 512
                ? null
                : $"{path} returned a truncated HTML body";
        }
        return LooksLikeHtmlErrorBody(body)
            ? $"{path} returned HTML instead of the expected resource"
            : null;
    }

    /// <summary>
    /// Decodes up to the first 128 bytes as ASCII and trims leading whitespace; for example "
    /// &lt;HTML&gt;" matches, while "&lt;?xml" does not.
    /// </summary>
    private static bool LooksLikeHtmlErrorBody(byte[] body)
    {
        var inspect = Math.Min(body.Length, 128);
        var prefix = Encoding.ASCII.GetString(body, 0, inspect).TrimStart();
        return prefix.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
               prefix.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Launches the target only while holding an operation lease. The mutation guard is checked
    /// before the lease and again inside it, so a change while acquiring the lease stops the
    /// launch. With an observation the baseline comes from that evidence. With
    /// reusePendingObservedOwnershipBaseline the already-pending baseline must match it. Returns
    /// true only when a process was started.
    /// </summary>
    private bool LaunchConfiguredTarget(
        string launchTarget,
        GtsObservationResponse? observedLaunchGate = null,
        Func<bool>? finalMutationGuard = null,
        bool reusePendingObservedOwnershipBaseline = false)
    {
        if (finalMutationGuard?.Invoke() == false)
        {
            return false;
        }
        // Failure to get the lease, or a null lease, means nothing is launched and no baseline is
        // touched.
        if (!TryAcquireGtsAutomationOperationLease(out var launchLease, bindToCurrentContext: true) ||
            launchLease is null)
        {
            return false;
        }
        using (launchLease)
        {
            if (finalMutationGuard?.Invoke() == false)
            {
                return false;
            }
            // The mock server is only ensured on a fresh launch, not when a pending baseline is
            // reused.
            if (IsLocalMockLaunchTarget(launchTarget) &&
                !reusePendingObservedOwnershipBaseline)
            {
                EnsureMockGtsServerRunning(
                    launchTarget,
                    finalMutationGuard);
            }
            if (observedLaunchGate is null)
            {
                // Reuse depends on observed evidence; without it the pending launch is ended and
                // nothing starts.
                if (reusePendingObservedOwnershipBaseline)
                {
                    EndPendingBrowserOwnershipLaunch();
                    return false;
                }
                BeginBrowserOwnershipLaunch(launchTarget);
            }
            else
            {
                // Consume the current browser evidence as the pre-launch baseline.
                // Ambiguous or loader-sensitive evidence must fail closed
                // before any browser mutation.
                if (observedLaunchGate.Outcome != GtsObservationOutcome.Complete ||
                    !observedLaunchGate.InventoryComplete ||
                    !observedLaunchGate.TraversalComplete ||
                    observedLaunchGate.Truncated ||
                    observedLaunchGate.Windows.Count > 0 ||
                    observedLaunchGate.LoaderStatus is not null)
                {
                    // Only a reused baseline is pending at this point; a fresh one has not been
                    // begun, so there is nothing to end.
                    if (reusePendingObservedOwnershipBaseline)
                    {
                        EndPendingBrowserOwnershipLaunch();
                    }
                    return false;
                }
                // A fresh launch records the observation as its baseline, while reuse requires the
                // earlier pending baseline to still match it.
                if (!reusePendingObservedOwnershipBaseline)
                {
                    BeginBrowserOwnershipLaunchFromObservation(
                        launchTarget,
                        observedLaunchGate);
                }
                else if (!BrowserOwnershipLaunchBaselineMatchesObservation(
                    launchTarget,
                    observedLaunchGate))
                {
                    EndPendingBrowserOwnershipLaunch();
                    return false;
                }
            }

            try
            {
                // Without observed evidence a live scan stands in. It needs a successful window
                // search with no matches, a complete owned-root scan with no roots, and a baseline
                // that stayed stable.
                if (observedLaunchGate is null)
                {
                    var ownedRootScan = FindAutomationOwnedRealGtsBrowserRootProcesses(launchTarget);
                    if (!TryFindPotentialGtsSessionWindows(launchTarget, out var matches) ||
                        matches.Count > 0 ||
                        !ownedRootScan.Complete ||
                        ownedRootScan.Roots.Count > 0 ||
                        !BrowserOwnershipLaunchBaselineRemainsStable())
                    {
                        EndPendingBrowserOwnershipLaunch();
                        return false;
                    }
                }

                // A target that does not resolve to an http(s) URL, or a machine without a
                // resolvable Edge path, is shell-executed unchanged and maximized.
                if (!TryResolveBrowserLaunchUrl(launchTarget, out var launchUrl) ||
                    !TryResolveEdgeExecutablePath(out var edgePath))
                {
                    var fallbackStarted = TryStartProcessWhenSensitiveUiaAvailable(
                        new ProcessStartInfo(launchTarget)
                        {
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Maximized,
                        },
                        finalMutationGuard);
                    if (!fallbackStarted)
                    {
                        EndPendingBrowserOwnershipLaunch();
                    }
                    return fallbackStarted;
                }

                // Pacing changes only mock URLs and keeps host, port and path, so the mock test
                // that follows gives the same answer as before pacing.
                launchUrl = AddLocalMockSimulationPacing(launchUrl);
                var isLocalMock = IsLocalMockLaunchTarget(launchUrl);
                var isRealLocalGts = IsRealLocalGtsLaunchUrl(launchUrl);
                // Real local GTS targets are opened by shell execute with the original
                // launchTarget, not the resolved URL, and return here.
                if (isRealLocalGts)
                {
                    var started = TryStartProcessWhenSensitiveUiaAvailable(
                        new ProcessStartInfo(launchTarget)
                        {
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Maximized,
                        },
                        finalMutationGuard);
                    if (!started)
                    {
                        EndPendingBrowserOwnershipLaunch();
                    }
                    return started;
                }

                // ArgumentList passes each entry as its own argument, so a profile path containing
                // spaces stays whole.
                var startInfo = new ProcessStartInfo(edgePath)
                {
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("--no-first-run");
                startInfo.ArgumentList.Add("--no-default-browser-check");
                // This Chromium flag exposes page content to UI Automation, which the rest of the
                // automation reads.
                startInfo.ArgumentList.Add("--force-renderer-accessibility");
                if (isLocalMock)
                {
                    startInfo.ArgumentList.Add("--start-maximized");
                }
                if (IsLoopbackBrowserLaunchUrl(launchUrl))
                {
                    // Automation-owned localhost targets use local self-signed
                    // certificates.
                    startInfo.ArgumentList.Add("--allow-insecure-localhost");
                }

                if (isLocalMock || isRealLocalGts)
                {
                    // A dedicated profile under LocalApplicationData keeps automation browsing
                    // apart from the user's normal profile.
                    var browserProfile = isLocalMock
                        ? MockBrowserProfileName
                        : RealGtsBrowserProfileName;
                    var profileDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZalmeLia",
                        browserProfile);
                    // CreateDirectory does nothing when the directory already exists.
                    Directory.CreateDirectory(profileDirectory);
                    startInfo.ArgumentList.Add($"--user-data-dir={profileDirectory}");
                    startInfo.ArgumentList.Add($"--remote-debugging-port={GtsBrowserDebugPort}");
                    startInfo.ArgumentList.Add("--remote-debugging-address=127.0.0.1");
                }

                // The URL goes last, after every switch; --new-window asks for a separate
                // top-level window.
                startInfo.ArgumentList.Add("--new-window");
                startInfo.ArgumentList.Add(launchUrl);
                var edgeStarted = TryStartProcessWhenSensitiveUiaAvailable(
                    startInfo,
                    finalMutationGuard);
                if (!edgeStarted)
                {
                    EndPendingBrowserOwnershipLaunch();
                }
                return edgeStarted;
            }
            catch
            {
                // Any exception ends the pending ownership launch before being rethrown.
                EndPendingBrowserOwnershipLaunch();
                throw;
            }
        }
    }

    /// <summary>
    /// Runs Process.Start through the sensitive-UIA mutation gate, checking the mutation guard
    /// immediately before the start. False means the guard or the gate refused.
    /// </summary>
    private static bool TryStartProcessWhenSensitiveUiaAvailable(
        ProcessStartInfo startInfo,
        Func<bool>? finalMutationGuard = null)
    {
        return TryRunMutationWhenSensitiveUiaAvailable(() =>
        {
            if (finalMutationGuard?.Invoke() == false)
            {
                return false;
            }
            Process.Start(startInfo);
            return true;
        });
    }

    /// <summary>
    /// Accepts an absolute http/https URI as-is. Otherwise the target must be an existing file with
    /// a .url extension, and the first "URL=" line holding an http(s) URI is returned trimmed. For
    /// example a Windows path such as C:\x.url parses with the file scheme and so falls through to
    /// the file read. I/O errors yield false, and url is empty on false.
    /// </summary>
    private static bool TryResolveBrowserLaunchUrl(string launchTarget, out string url)
    {
        url = string.Empty;
        if (Uri.TryCreate(launchTarget, UriKind.Absolute, out var directUri) &&
            (directUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
             directUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            url = launchTarget;
            return true;
        }

        try
        {
            if (!File.Exists(launchTarget) ||
                !Path.GetExtension(launchTarget).Equals(".url", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (var line in File.ReadLines(launchTarget))
            {
                if (!line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The key match is case-insensitive, and the value is trimmed before parsing;
                // lines that fail to parse are skipped rather than ending the search.
                var value = line["URL=".Length..].Trim();
                if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
                    (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                     uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                {
                    url = value;
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    internal static string AddLocalMockSimulationPacing(string launchTarget)
    {
        if (!IsLocalMockLaunchUrl(launchTarget) ||
            !Uri.TryCreate(launchTarget, UriKind.Absolute, out var launchUri))
        {
            return launchTarget;
        }

        // Query parameter names are matched after percent-decoding so an
        // encoded variant cannot bypass the defaults.
        var queryParts = launchUri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        AddQueryParameterIfMissing(queryParts, "speed", "3");
        AddQueryParameterIfMissing(queryParts, "minWait", LocalMockSimulationMinVisibleWaitMs);
        AddQueryParameterIfMissing(queryParts, "reset", "1");

        // UriBuilder keeps scheme, host, port, path and fragment; only the query is replaced.
        var builder = new UriBuilder(launchUri)
        {
            Query = string.Join("&", queryParts)
        };
        return builder.Uri.AbsoluteUri;
    }

    private static void AddQueryParameterIfMissing(List<string> queryParts, string key, string value)
    {
        if (queryParts.Any(part => QueryParameterKeyEquals(part, key)))
        {
            return;
        }

        // New keys and values are escaped, while existing query parts are kept exactly as
        // supplied.
        queryParts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
    }

    /// <summary>
    /// A part without '=' counts as its own key, so a bare "reset" blocks the default; "Speed=2"
    /// and "%73peed=2" both match "speed".
    /// </summary>
    private static bool QueryParameterKeyEquals(string queryPart, string key)
    {
        var equals = queryPart.IndexOf('=');
        var rawKey = equals >= 0 ? queryPart[..equals] : queryPart;
        return Uri.UnescapeDataString(rawKey).Equals(key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank targets are rejected before any file lookup.
    /// </summary>
    private static bool IsLocalMockLaunchTarget(string launchTarget)
    {
        return !string.IsNullOrWhiteSpace(launchTarget) &&
               TryResolveBrowserLaunchUrl(launchTarget, out var url) &&
               IsLocalMockLaunchUrl(url);
    }

    private static bool IsLocalMockLaunchUrl(string launchTarget)
    {
        if (!Uri.TryCreate(launchTarget, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Port == 35005 &&
               IsLoopbackHost(uri.Host) &&
               (uri.AbsolutePath.EndsWith("/demo/start.html", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith("/GetResource/gts/GTSMain.html", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsRealLocalGtsConfiguredLaunchTarget(string launchTarget)
    {
        return TryResolveBrowserLaunchUrl(launchTarget, out var url) &&
               IsRealLocalGtsLaunchUrl(url);
    }

    /// <summary>
    /// The exact form also requires no query and no fragment, so "...GTSMain.html?speed=3" passes
    /// the plain check but fails this one.
    /// </summary>
    private static bool IsExactRealLocalGtsConfiguredLaunchTarget(string launchTarget)
    {
        return TryResolveBrowserLaunchUrl(launchTarget, out var url) &&
               IsExactRealLocalGtsLaunchUrl(url);
    }

    /// <summary>
    /// launchUri is only meaningful when this returns true.
    /// </summary>
    private static bool TryResolveRealGtsLaunchUri(
        string launchTarget,
        out Uri launchUri)
    {
        launchUri = null!;
        return TryResolveBrowserLaunchUrl(launchTarget, out var url) &&
               IsRealLocalGtsLaunchUrl(url) &&
               Uri.TryCreate(url, UriKind.Absolute, out launchUri!);
    }

    /// <summary>
    /// Requires https, loopback port 50005, the exact GTSMain path compared case-insensitively, and
    /// no user info; a query or fragment is still allowed here.
    /// </summary>
    private static bool IsRealLocalGtsLaunchUrl(string launchTarget)
    {
        if (!Uri.TryCreate(launchTarget, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
               uri.Port == 50005 &&
               IsLoopbackHost(uri.Host) &&
               uri.AbsolutePath.Equals("/GetResource/gts/GTSMain.html", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsExactRealLocalGtsLaunchUrl(string launchTarget)
    {
        return IsRealLocalGtsLaunchUrl(launchTarget) &&
               Uri.TryCreate(launchTarget, UriKind.Absolute, out var uri) &&
               string.IsNullOrEmpty(uri.Query) &&
               string.IsNullOrEmpty(uri.Fragment);
    }

    private static bool IsLoopbackBrowserLaunchUrl(string launchTarget)
    {
        return Uri.TryCreate(launchTarget, UriKind.Absolute, out var uri) &&
               IsLoopbackHost(uri.Host);
    }

    private static bool IsLoopbackHost(string host)
    {
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("[::1]", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes sure a mock server answers on port 35005 before launch. A listening port that serves a
    /// successful response is left alone. A listening port that does not is freed by stopping the
    /// mock server processes, waiting up to three seconds, and giving up if it stays bound. A Node
    /// server is then started and given up to five seconds to listen. All errors are swallowed, and
    /// the result is not reported.
    /// </summary>
    private static void EnsureMockGtsServerRunning(
        string launchTarget,
        Func<bool>? finalMutationGuard)
    {
        try
        {
            if (!TryAcquireGtsAutomationOperationLease(out var serverLease, bindToCurrentContext: true) ||
                serverLease is null)
            {
                return;
            }
            using (serverLease)
            {
                if (finalMutationGuard?.Invoke() == false)
                {
                    return;
                }
                // A target that neither resolves nor parses as a URI makes this constructor throw,
                // which the outer catch absorbs.
                var uri = new Uri(
                    TryResolveBrowserLaunchUrl(launchTarget, out var launchUrl) ? launchUrl : launchTarget);
                var port = uri.Port;
                // Other ports, or no server script found, mean nothing is started.
                if (port != 35005 || !TryLocateMockGtsServerScript(out var serverDirectory))
                {
                    return;
                }

                var serverScript = Path.GetFullPath(Path.Combine(serverDirectory, "server.js"));
                if (IsPortListening(port))
                {
                    // The readiness check requests the launch URL itself, not just the port.
                    if (IsHttpEndpointReady(uri.AbsoluteUri))
                    {
                        return;
                    }

                    StopRepoMockGtsServerProcesses(serverScript, port, finalMutationGuard);
                    var releaseDeadline = DateTime.UtcNow.AddSeconds(3);
                    while (DateTime.UtcNow < releaseDeadline && IsPortListening(port))
                    {
                        Thread.Sleep(100);
                    }
                    if (IsPortListening(port))
                    {
                        return;
                    }
                }

                // The port is passed both as an argument and as MOCK_PORT, and the script's
                // directory is used as the working directory.
                var startInfo = new ProcessStartInfo(ResolveNodeExecutable())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = serverDirectory,
                    ArgumentList =
                    {
                        serverScript,
                        $"--port={port}"
                    },
                    Environment =
                    {
                        ["MOCK_PORT"] = port.ToString()
                    }
                };

                if (!TryStartProcessWhenSensitiveUiaAvailable(startInfo, finalMutationGuard))
                {
                    return;
                }

                // The loop only waits for the port; a server that never listens is not reported,
                // and control simply returns.
                var deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline && !IsPortListening(port))
                {
                    Thread.Sleep(100);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blocks on a single GET with a one-second timeout; a non-success status or any exception
    /// gives false.
    /// </summary>
    private static bool IsHttpEndpointReady(string url)
    {
        try
        {
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(1)
            };
            using var response = http.GetAsync(url).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
