using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.GtsObservationProbe;

/// <summary>
/// One element of a browser window's control view as read once from UI Automation. Value is read
/// only for the browser's own address bar, never for page content.
/// </summary>
internal sealed record GtsUiNode(
    string Name,
    string AutomationId,
    string ControlType,
    bool IsOffscreen,
    bool IsEnabled,
    bool IsInvokable,
    IReadOnlyList<int> RuntimeId,
    string? Value,
    IReadOnlyList<GtsUiNode> Children);

/// <summary>
/// One top-level window of a reviewed browser process. Root is null when its tree could not be
/// read completely (not responding, deadline reached, UI Automation failure or size cap).
/// </summary>
internal sealed record GtsDesktopWindow(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle,
    string ProcessName,
    long OwnerWindowHandle,
    string Title,
    GtsObservedProcessLiveness Liveness,
    GtsUiNode? Root);

internal sealed record GtsDesktopSnapshot(
    IReadOnlyList<GtsDesktopWindow> Windows,
    bool InventoryComplete,
    bool Truncated);

/// <summary>
/// Answers one resume-snapshot request with a read-only capture of the browser-hosted GTS desktop.
/// Nothing is invoked, clicked, focused or typed; doubt is reported as incomplete evidence.
/// </summary>
internal static class GtsReadOnlyDesktopObserver
{
    private const int MaximumCandidateWindows = 32;
    private const int MaximumContentProviderUnavailable = 32;
    private const string DocumentControlType = "ControlType.Document";
    /// <summary>
    /// Up to six digits per number, e.g. "Checking - System 3 of 12".
    /// </summary>
    private static readonly Regex HealthCheckSystemProgress = new(@"Checking - System \d{1,6} of \d{1,6}", RegexOptions.CultureInvariant);

    public static GtsObservationResponse Capture(GtsObservationRequest request)
    {
        // The request's own duration bounds the capture on this machine's monotonic clock; the
        // requester's wall clock may differ from ours.
        TimeSpan budget = request.DeadlineUtc - request.RequestedAtUtc;
        Stopwatch clock = Stopwatch.StartNew();
        GtsDesktopSnapshot? snapshot = null;
        Exception? failure = null;
        var worker = new Thread(() =>
        {
            try
            {
                snapshot = GtsDesktopWindowReader.Read(() => clock.Elapsed >= budget);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        })
        {
            // A new thread joins the multithreaded apartment, where UI Automation clients belong.
            IsBackground = true,
            Name = "gts-read-only-observer",
        };
        worker.Start();

        // A UI Automation call blocked by a hung provider cannot outlive the deadline: the
        // background worker is abandoned and the inventory reported as incomplete.
        if (!worker.Join(budget))
        {
            // The abandoned worker keeps running and its result is discarded; the empty,
            // incomplete snapshot makes the outcome Indeterminate.
            return Build(request, new GtsDesktopSnapshot([], false, false), DateTimeOffset.UtcNow);
        }

        if (failure is not null)
        {
            // Rethrows the worker's exception with its original stack trace.
            ExceptionDispatchInfo.Throw(failure);
        }

        // Non-null here: the worker finished without failure, and Read always returns a snapshot.
        return Build(request, snapshot!, DateTimeOffset.UtcNow);
    }

    internal static GtsObservationResponse Build(
        GtsObservationRequest request,
        GtsDesktopSnapshot snapshot,
        DateTimeOffset observedAtUtc)
    {
        // These flags only ever move toward incomplete; each set flag adds one gap sentence to the
        // summary.
        bool traversalComplete = true;
        bool truncated = snapshot.Truncated;
        var candidates = new List<(GtsObservationWindow Window, string? LoaderStatus)>();
        var unavailable = new List<GtsObservationContentProviderUnavailable>();
        foreach (GtsDesktopWindow window in snapshot.Windows)
        {
            // A window owned by another browser window is read only as its owner's prompt.
            if (window.OwnerWindowHandle != 0
                && snapshot.Windows.Any(owner => owner.NativeWindowHandle == window.OwnerWindowHandle))
            {
                // Skipped only when the owner is in this snapshot; an owned window whose owner was
                // not listed is classified on its own.
                continue;
            }

            GtsObservedTitleKind titleKind = ClassifyTitle(window.Title);
            if (window.Root is null)
            {
                // An unread window may be a GTS window: only its title can place it.
                traversalComplete = false;
                // A title alone yields a candidate with unknown origin and screen and no prompt.
                if (titleKind != GtsObservedTitleKind.Unknown)
                {
                    candidates.Add((CreateWindow(window, titleKind, GtsObservedOrigin.Unknown, false,
                        GtsObservedScreen.Unknown, false, GtsObservedProgressKind.None, null, false, null), null));
                }

                continue;
            }

            var page = new PageEvidence();
            page.Read(window.Root, null, true);
            GtsObservedOrigin origin = ClassifyOrigin(page.Locations, request);
            // Windows with neither a known origin nor a known title are dropped without making the
            // observation incomplete.
            if (origin == GtsObservedOrigin.Unknown && titleKind == GtsObservedTitleKind.Unknown)
            {
                continue;
            }

            bool oneTab = page.TabCount == 1;
            // Owned windows must also share process id and start time, so a handle from another
            // process is never taken as this window's prompt.
            var owned = snapshot.Windows
                .Where(candidate => candidate.OwnerWindowHandle == window.NativeWindowHandle
                    && candidate.ProcessId == window.ProcessId
                    && candidate.ProcessStartedAtUtcTicks == window.ProcessStartedAtUtcTicks)
                .ToArray();
            bool promptEvidence = page.PromptEvidence
                || owned.Any(prompt => prompt.Root is null || HasPromptEvidence(prompt.Root, true));
            var prompts = FindPrompts(window.Root, GtsObservedReloadPromptTopology.NestedBrowserChrome, 0)
                .Concat(owned.Where(prompt => prompt.Root is not null).SelectMany(prompt =>
                    FindPrompts(prompt.Root!, GtsObservedReloadPromptTopology.OwnedTopLevel, prompt.NativeWindowHandle)))
                .ToArray();

            if (!page.HasDocument)
            {
                // The chrome was read but the page-content provider exposed no document.
                traversalComplete = false;
                // Only a configured-origin, single-tab, responsive window with no prompt sign is
                // recorded as an unavailable provider; any other case remains incomplete traversal
                // only.
                if (origin == GtsObservedOrigin.ConfiguredGts
                    && oneTab
                    && window.Liveness == GtsObservedProcessLiveness.Responsive
                    && !promptEvidence
                    && prompts.Length == 0)
                {
                    unavailable.Add(new GtsObservationContentProviderUnavailable(
                        window.ProcessId,
                        window.ProcessStartedAtUtcTicks,
                        window.NativeWindowHandle,
                        origin,
                        true,
                        true,
                        window.Liveness,
                        GtsObservedBrowserChromePromptState.NoPromptObserved));
                }

                continue;
            }

            // Loader resolution takes precedence: a resolved or indeterminate loader skips screen
            // classification.
            GtsObservedLoaderDocumentResolution loader = GtsObservedLoaderDocumentPolicy.Resolve(page.LoaderTexts);
            GtsObservedScreen screen;
            bool ambiguous;
            string? loaderStatus = null;
            if (loader.Kind == GtsObservedLoaderDocumentResolutionKind.Resolved)
            {
                (screen, ambiguous, loaderStatus) = (GtsObservedScreen.Loader, false, loader.LoaderStatus);
            }
            else if (loader.Kind == GtsObservedLoaderDocumentResolutionKind.Indeterminate)
            {
                (screen, ambiguous, loaderStatus) = (GtsObservedScreen.Loader, true, GtsObservedLoaderStatusPolicy.StatusUnavailable);
            }
            else
            {
                // The location is used only when exactly one address bar was read; otherwise the
                // screen is judged from text alone.
                screen = ClassifyScreen(page.Locations.Count == 1 ? page.Locations[0] : string.Empty, string.Join('\n', page.DocumentTexts), out ambiguous);
            }

            // Progress is not read on loader screens.
            var (progressKind, progressText) = screen == GtsObservedScreen.Loader
                ? (GtsObservedProgressKind.None, null)
                : ClassifyProgress(page.DocumentTexts);
            GtsObservationReloadPrompt? reloadPrompt = null;
            bool promptIndeterminate = false;
            bool configuredLoader = screen == GtsObservedScreen.Loader && origin == GtsObservedOrigin.ConfiguredGts;
            // A prompt becomes actionable only when it is the single prompt on an unambiguous,
            // configured-origin loader screen in a responsive single-tab window.
            if (prompts.Length == 1
                && configuredLoader
                && !ambiguous
                && oneTab
                && window.Liveness == GtsObservedProcessLiveness.Responsive)
            {
                reloadPrompt = prompts[0];
            }
            else if (promptEvidence || prompts.Length > 0)
            {
                // Prompt doubt can only be carried by a configured-origin loader window.
                if (configuredLoader)
                {
                    promptIndeterminate = true;
                }
                else
                {
                    // Prompt signs on any other window make the whole traversal incomplete.
                    traversalComplete = false;
                }
            }

            candidates.Add((CreateWindow(window, titleKind, origin, oneTab, screen, ambiguous,
                progressKind, progressText, promptIndeterminate, reloadPrompt), loaderStatus));
        }

        // Two prompt proofs compete: neither may be acted on.
        if (candidates.Count(candidate => candidate.Window.ReloadPrompt is not null) > 1)
        {
            // Both prompts become indeterminate; the competing-prompt rule runs before the
            // candidate cap, so it counts every candidate.
            candidates = candidates
                .Select(candidate => candidate.Window.ReloadPrompt is null
                    ? candidate
                    : (candidate.Window with { ReloadPrompt = null!, ReloadPromptEvidenceIndeterminate = true }, candidate.LoaderStatus))
                .ToList();
        }

        if (candidates.Count > MaximumCandidateWindows)
        {
            truncated = true;
            // Candidates keep snapshot order, so the first 32 are kept.
            candidates = candidates.Take(MaximumCandidateWindows).ToList();
        }

        if (unavailable.Count > MaximumContentProviderUnavailable)
        {
            truncated = true;
            unavailable = unavailable.Take(MaximumContentProviderUnavailable).ToList();
        }

        var statuses = candidates
            .Where(candidate => candidate.LoaderStatus is not null)
            .Select(candidate => candidate.LoaderStatus!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Differing loader statuses collapse to StatusUnavailable; none gives null.
        string? responseLoaderStatus = statuses.Length switch
        {
            0 => null,
            1 => statuses[0],
            _ => GtsObservedLoaderStatusPolicy.StatusUnavailable,
        };

        // Unavailable-provider evidence is only exact beside a complete, untruncated inventory
        // without a loader; otherwise it stays as incomplete traversal.
        if (unavailable.Count > 0
            && (!snapshot.InventoryComplete || truncated || responseLoaderStatus is not null))
        {
            unavailable.Clear();
        }

        var gaps = new List<string>();
        if (!snapshot.InventoryComplete)
        {
            gaps.Add("the browser-window inventory was incomplete");
        }

        if (!traversalComplete)
        {
            gaps.Add("not every browser window's content could be read");
        }

        if (truncated)
        {
            gaps.Add("the inventory exceeded the response limits");
        }

        return new GtsObservationResponse(
            GtsObservationProtocol.SchemaVersion,
            request.Operation,
            request.RequestId,
            request.Nonce,
            gaps.Count == 0 ? GtsObservationOutcome.Complete : GtsObservationOutcome.Indeterminate,
            gaps.Count == 0
                ? $"Read {snapshot.Windows.Count} browser window(s); {candidates.Count} GTS window(s) observed."
                : $"Observation incomplete: {string.Join("; ", gaps)}.",
            observedAtUtc,
            snapshot.InventoryComplete,
            traversalComplete,
            truncated,
            responseLoaderStatus!,
            snapshot.Windows
                .Select(window => new GtsObservationBrowserWindow(
                    window.ProcessId,
                    window.ProcessStartedAtUtcTicks,
                    window.NativeWindowHandle,
                    window.ProcessName))
                .ToArray(),
            unavailable,
            candidates.Select(candidate => candidate.Window).ToArray());
    }

    internal static bool IsAddressBar(string controlType, string name, string automationId)
        => controlType == "ControlType.Edit"
            && (name == "Address and search bar" || automationId == "urlbar-input");

    internal static GtsObservedOrigin ClassifyOrigin(IReadOnlyList<string> locations, GtsObservationRequest request)
    {
        // One readable address bar is needed; none or several leave the origin unknown.
        if (locations.Count != 1)
        {
            return GtsObservedOrigin.Unknown;
        }

        // Address bars usually hide the scheme, e.g. "127.0.0.1:50005/GetResource/gts/GTSMain.html".
        string value = locations[0].Trim();
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            if (!Uri.TryCreate("http://" + value, UriKind.Absolute, out uri))
            {
                return GtsObservedOrigin.Unknown;
            }
        }

        // A location carrying user info is never classified.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return GtsObservedOrigin.Unknown;
        }

        bool mock = request.TargetEnvironment == GtsObservationTargetEnvironment.LocalMock;
        // Requires a loopback host and exactly the configured port; any other host or port is not
        // the configured endpoint.
        bool configuredEndpoint = uri.IsLoopback && uri.Port == request.ConfiguredLoopbackPort;
        string path = uri.AbsolutePath;
        bool authenticationPath = path.Contains("login.html", StringComparison.OrdinalIgnoreCase)
            || path.Contains("password.html", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/mfa", StringComparison.OrdinalIgnoreCase);
        // In the mock, "/demo/" also qualifies, but mock authentication pages count as login; in
        // other environments an authentication page under "/GetResource/gts/" still counts as
        // configured GTS.
        if (configuredEndpoint
            && (path.StartsWith("/GetResource/gts/", StringComparison.OrdinalIgnoreCase)
                || (mock && path.StartsWith("/demo/", StringComparison.OrdinalIgnoreCase)))
            && !(mock && authenticationPath))
        {
            return GtsObservedOrigin.ConfiguredGts;
        }

        // Outside the mock, login is recognised by host alone, on any port or path.
        bool login = mock
            ? configuredEndpoint && authenticationPath
            : uri.Host.Contains("idm.selrozo", StringComparison.OrdinalIgnoreCase);
        return login ? GtsObservedOrigin.SelrozoLogin : GtsObservedOrigin.Unknown;
    }

    internal static GtsObservedTitleKind ClassifyTitle(string? title)
    {
        string value = title?.Trim() ?? string.Empty;
        // Order matters: "GTS - Vehicle Connection" is VehicleConnection, not Gts. A null or blank
        // title is Unknown.
        if (value.Contains("Vehicle Connection", StringComparison.OrdinalIgnoreCase))
        {
            return GtsObservedTitleKind.VehicleConnection;
        }

        if (value.Contains("Health Check", StringComparison.OrdinalIgnoreCase))
        {
            return GtsObservedTitleKind.HealthCheck;
        }

        if (new[] { "Selrozo - Sign In", "Selrozo Sign In", "ForgeRock", "Access Management" }
            .Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            return GtsObservedTitleKind.SelrozoLogin;
        }

        // The prefixes need a separator, so "GTSX" does not match, while "GTS+" matches anywhere
        // in the title.
        return value.Equals("GTS", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("GTS -", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("GTS |", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("GTS:", StringComparison.OrdinalIgnoreCase)
            || value.Contains("GTS+", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Techstream", StringComparison.OrdinalIgnoreCase)
                ? GtsObservedTitleKind.Gts
                : GtsObservedTitleKind.Unknown;
    }

    /// <summary>
    /// Scores every screen the page text and location could be; the highest score wins and a tie
    /// between different screens is reported as ambiguous.
    /// </summary>
    internal static GtsObservedScreen ClassifyScreen(string url, string text, out bool ambiguous)
    {
        ambiguous = false;
        // A launch-loading page can show login or menu words; it is no destination yet.
        if (Any(text, "Loading GTS+ Interface Files", "Loading diagnostic interface")
            && !Any(text, "Server Login", "Connect to Vehicle", "Main Menu", "Health Check", "S30101-DL-002"))
        {
            return GtsObservedScreen.Unknown;
        }

        bool Url(string term) => url.Contains(term, StringComparison.OrdinalIgnoreCase);
        (GtsObservedScreen Screen, int Score, bool Matched)[] signals =
        [
            (GtsObservedScreen.MfaCodePrompt, 100, Url("mfa-code")),
            (GtsObservedScreen.MfaCodePrompt, 95, Any(text, "enter the code", "passcode", "verification code")
                || (Any(text, "one-time password", "one time password")
                    && !Any(text, "Send one-time password", "Send one time password", "validation method"))),
            (GtsObservedScreen.MfaEmailDelivery, 90, Url("mfa")),
            (GtsObservedScreen.MfaEmailDelivery, 85, Any(text, "DUO MFA", "validation method", "Send one-time password")),
            (GtsObservedScreen.PasswordEntry, 96, Url("/password.html")),
            (GtsObservedScreen.PasswordEntry, 92, Url("idm.selrozo") && Any(text, "Enter password")),
            (GtsObservedScreen.UsernameEntry, 80, Url("login.html") || Url("idm.selrozo")),
            (GtsObservedScreen.UsernameEntry, 70, (Url("idm.selrozo") || Url("/GetResource/gts/")) && Any(text, "SIGN IN", "Corporate Login")),
            (GtsObservedScreen.LicenseCaution, 95, Any(text, "caution") && Any(text, "license", "expire")),
            (GtsObservedScreen.UserInformationUnavailablePrompt, 110,
                All(text, "S30101-DL-001", "Unable to read user information. Opening setting screen now.")),
            (GtsObservedScreen.AlreadyLaunchedFailure, 110, All(text, "S30101-DL-002") && Any(text, "already")),
            (GtsObservedScreen.FailedLaunch, 110, All(text, "S30101-DL-002") && !Any(text, "already")),
            (GtsObservedScreen.UserConfiguration, 105, All(text, "User Configuration", "User ID", "User Name", "Brand", "Language", "Decision")),
            (GtsObservedScreen.ReturnToHomeConfirmation, 140,
                GtsExistingSessionResetContract.ContainsExactReturnHomePrompt(text) && Any(text, "Yes") && Any(text, "No")),
            (GtsObservedScreen.ExistingSessionExitMenu, 125,
                GtsExistingSessionResetContract.ContainsExitToHomeLabel(text) && Any(text, "Health Check Result", "Main Menu")),
            (GtsObservedScreen.HealthCheckCompletionPrompt, 100, Any(text, "HealthCheck has completed", "retrieve additional information")),
            (GtsObservedScreen.HealthCheckPreparation, 120, GtsHealthCheckPreparationContract.IsPresent(text)),
            (GtsObservedScreen.HealthCheckReusePrompt, 110, All(text, "S30700-DL-015", "display the last Health Check result?", "DISPLAY", "AGAIN")),
            (GtsObservedScreen.HealthCheckResult, 85, Any(text, "Health Check Result", "DTC information", "Checking - System")),
            (GtsObservedScreen.RobCollectionFailurePrompt, 110,
                All(text, "S316-DL-007", "The data collection has failed. Confirm IG ON / Engine/Ready OFF.", "OK")),
            (GtsObservedScreen.DtcClearInterimPrompt, 90, GtsDtcClearPromptText.IsReviewedPrompt(text)
                || Any(text, "DTCs will be cleared", "clearing DTC")
                || (Any(text, "Clear All DTC", "Clear DTC") && Any(text, "Yes") && Any(text, "No") && Any(text, "Are you sure"))),
            (GtsObservedScreen.ServerLogin, 70, Any(text, "Server Login")),
            VehicleConnectionSignal(text),
        ];

        // Each screen counts once at its best score, e.g. "mfa-code" matches both MFA URL signals:
        // MfaCodePrompt 100 beats MfaEmailDelivery 90, not ambiguous.
        var best = signals
            .Where(signal => signal.Matched)
            .GroupBy(signal => signal.Screen)
            .Select(group => (Screen: group.Key, Score: group.Max(signal => signal.Score)))
            .OrderByDescending(match => match.Score)
            .ToArray();
        if (best.Length == 0)
        {
            return GtsObservedScreen.Unknown;
        }

        // On a tie the screen listed first in signals wins and is flagged ambiguous, e.g.
        // "passcode" with "caution" and "license": MfaCodePrompt 95 against LicenseCaution 95.
        ambiguous = best.Length > 1 && best[1].Score == best[0].Score;
        return best[0].Screen;
    }

    /// <summary>
    /// The vehicle-connection branches, first match wins, the low-voltage warning before all.
    /// </summary>
    private static (GtsObservedScreen, int, bool) VehicleConnectionSignal(string text)
    {
        if (Any(text, "Chassis Component") && Any(text, "DTC") && Any(text, "Learning Value") && Any(text, "battery voltage"))
        {
            return (GtsObservedScreen.BatteryVoltageLowWizard, 100, true);
        }

        if (Any(text, "Vehicle Connection Wizard") && Any(text, "VIN"))
        {
            return (GtsObservedScreen.VehicleVinWizard, 95, true);
        }

        if (Any(text, "S301-DL-019") || (Any(text, "Vehicle Connection Wizard") && Any(text, "Please Wait")))
        {
            return (GtsObservedScreen.VehicleConnection, 80, true);
        }

        if (Any(text, "Vehicle Connection")
            && !Any(text, "Vehicle Connection Wizard")
            && (Any(text, "Confirm the Information", "press Next")
                || new[] { "Division:", "Model:", "Model Year:", "Engine:" }.Count(term => Any(text, term)) >= 3))
        {
            return (GtsObservedScreen.VehicleConnection, 85, true);
        }

        if (Any(text, "Main Menu") && Any(text, "Health Check"))
        {
            return (GtsObservedScreen.MainMenu, 85, true);
        }

        // With no match this returns Matched false, so the signal drops out.
        return (GtsObservedScreen.ConnectToVehicle, 70, Any(text, "Connect to Vehicle"));
    }

    /// <summary>
    /// Long-running progress shown by the page, in the exact wording the contract accepts. The
    /// Health Check dialog code outranks its other wording; two kinds or two different system
    /// counters at once are indeterminate.
    /// </summary>
    internal static (GtsObservedProgressKind Kind, string? Text) ClassifyProgress(IEnumerable<string> visibleTexts)
    {
        var texts = visibleTexts.ToArray();
        // Progress wording is matched case-sensitively.
        bool vehicleConnection = texts.Any(text => text.Contains("Vehicle Connection in progress", StringComparison.Ordinal));
        var healthCheck = texts
            .SelectMany(text => new[]
            {
                text.Contains("S30700-DL-017", StringComparison.Ordinal) ? "S30700-DL-017" : null,
                text.Contains("Health Check in progress", StringComparison.Ordinal) ? "Health Check in progress" : null,
            }.Concat(HealthCheckSystemProgress.Matches(text).Select(match => match.Value)))
            .Where(value => value is not null)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (vehicleConnection && healthCheck.Length > 0)
        {
            return (GtsObservedProgressKind.Indeterminate, null);
        }

        if (vehicleConnection)
        {
            return (GtsObservedProgressKind.VehicleConnection, "Vehicle Connection in progress");
        }

        // The dialog code outranks any system counter.
        if (healthCheck.Contains("S30700-DL-017"))
        {
            return (GtsObservedProgressKind.HealthCheck, "S30700-DL-017");
        }

        // Counters are distinct, so one counter repeated in two texts stays determinate; "System 3
        // of 12" and "System 4 of 12" together are indeterminate.
        var counters = healthCheck.Where(value => value!.StartsWith("Checking", StringComparison.Ordinal)).ToArray();
        return counters.Length switch
        {
            1 => (GtsObservedProgressKind.HealthCheck, counters[0]),
            > 1 => (GtsObservedProgressKind.Indeterminate, null),
            _ => healthCheck.Length > 0
                ? (GtsObservedProgressKind.HealthCheck, "Health Check in progress")
                : (GtsObservedProgressKind.None, null),
        };
    }

    /// <summary>
    /// Reload prompts resolved from browser chrome, outside any document. An owned top-level prompt
    /// is its whole window; a nested prompt is the innermost chrome container that resolves.
    /// </summary>
    private static IEnumerable<GtsObservationReloadPrompt> FindPrompts(
        GtsUiNode root,
        GtsObservedReloadPromptTopology topology,
        long promptNativeWindowHandle)
    {
        var prompts = new List<GtsObservationReloadPrompt>();
        var texts = new List<string>();
        var buttons = new List<GtsUiNode>();
        bool offscreenEvidence = false;
        // The root itself is never a nested prompt; an owned window's root is judged whole below.
        Collect(root, texts, buttons, ref offscreenEvidence, prompts, topology == GtsObservedReloadPromptTopology.NestedBrowserChrome, true);
        // An owned window becomes a prompt only if none of its prompt text is offscreen.
        if (topology == GtsObservedReloadPromptTopology.OwnedTopLevel && !offscreenEvidence
            && TryCreatePrompt(root, texts, buttons, topology, promptNativeWindowHandle, out var prompt))
        {
            prompts.Add(prompt);
        }

        return prompts;
    }

    /// <summary>
    /// Gathers the prompt-like texts and buttons of one chrome subtree; returns whether a nested
    /// prompt was found inside it, so that only the innermost container is taken.
    /// </summary>
    private static bool Collect(
        GtsUiNode node,
        List<string> texts,
        List<GtsUiNode> buttons,
        ref bool offscreenEvidence,
        List<GtsObservationReloadPrompt> prompts,
        bool nested,
        bool isRoot)
    {
        bool found = false;
        var ownTexts = new List<string>();
        var ownButtons = new List<GtsUiNode>();
        bool ownOffscreen = false;
        // Document subtrees are skipped, so page content never forms or feeds a prompt.
        foreach (GtsUiNode child in node.Children.Where(child => child.ControlType != DocumentControlType))
        {
            if (IsPromptEvidence(child))
            {
                ownTexts.Add(child.Name);
                ownOffscreen |= child.IsOffscreen;
            }

            if (child.ControlType == "ControlType.Button")
            {
                ownButtons.Add(child);
            }

            // Descendants' texts and buttons collect into this node's lists, so a container is
            // judged on everything beneath it.
            found |= Collect(child, ownTexts, ownButtons, ref ownOffscreen, prompts, nested, false);
        }

        // A container becomes a prompt only if no descendant already did and none of its prompt
        // text is offscreen; this keeps only the innermost one.
        if (nested && !isRoot && !found && !ownOffscreen
            && TryCreatePrompt(node, ownTexts, ownButtons, GtsObservedReloadPromptTopology.NestedBrowserChrome, 0, out var prompt))
        {
            prompts.Add(prompt);
            found = true;
        }

        // Texts still pass upward after a find, but found stops every ancestor from forming a
        // second prompt.
        texts.AddRange(ownTexts);
        buttons.AddRange(ownButtons);
        offscreenEvidence |= ownOffscreen;
        return found;
    }

    private static bool TryCreatePrompt(
        GtsUiNode container,
        IReadOnlyList<string> texts,
        IReadOnlyList<GtsUiNode> buttons,
        GtsObservedReloadPromptTopology topology,
        long promptNativeWindowHandle,
        out GtsObservationReloadPrompt prompt)
    {
        prompt = null!;
        if (texts.Count == 0
            || !GtsObservedReloadPromptPolicy.TryResolveActionableContainer(
                texts.Prepend(container.Name),
                buttons.Select(button => new GtsObservedReloadPromptButtonEvidence(
                    button.Name, !button.IsOffscreen, button.IsEnabled, button.IsInvokable)),
                out var kind))
        {
            return false;
        }

        // Exactly one matching button is required; Single throws on none or several.
        GtsUiNode affirmative = buttons.Single(button => GtsObservedReloadPromptPolicy.IsExactAffirmativeButton(kind, button.Name));
        GtsUiNode cancel = buttons.Single(button => button.Name == "Cancel");
        IReadOnlyList<int>[] runtimeIds = [container.RuntimeId, affirmative.RuntimeId, cancel.RuntimeId];
        // Each id needs one to 32 parts, not all zero, and the three must differ, e.g. [42, 7]
        // joins to "42.7".
        if (runtimeIds.Any(id => id.Count is 0 or > 32 || id.All(value => value == 0))
            || runtimeIds.Select(id => string.Join('.', id)).Distinct().Count() != 3)
        {
            return false;
        }

        prompt = new GtsObservationReloadPrompt(kind, topology, promptNativeWindowHandle,
            container.RuntimeId, affirmative.RuntimeId, cancel.RuntimeId);
        return true;
    }

    private static bool IsPromptEvidence(GtsUiNode node)
        => !GtsObservedReloadPromptPolicy.IsBrowserNavigationReloadControl(node.Name, node.AutomationId, node.ControlType)
            && GtsObservedReloadPromptPolicy.ContainsPotentialEvidence([node.Name]);

    private static bool HasPromptEvidence(GtsUiNode node, bool includeSelf)
        => (includeSelf && IsPromptEvidence(node))
            || node.Children.Any(child => child.ControlType != DocumentControlType && HasPromptEvidence(child, true));

    private static GtsObservationWindow CreateWindow(
        GtsDesktopWindow window,
        GtsObservedTitleKind titleKind,
        GtsObservedOrigin origin,
        bool oneTab,
        GtsObservedScreen screen,
        bool ambiguous,
        GtsObservedProgressKind progressKind,
        string? progressText,
        bool promptIndeterminate,
        GtsObservationReloadPrompt? reloadPrompt)
        => new(
            window.ProcessId,
            window.ProcessStartedAtUtcTicks,
            window.NativeWindowHandle,
            window.ProcessName,
            titleKind,
            origin,
            false,
            oneTab,
            window.Liveness,
            screen,
            ambiguous,
            progressKind,
            progressText!,
            promptIndeterminate,
            reloadPrompt!);

    /// <summary>
    /// Any is case-insensitive, while All is ordinal and case-sensitive for exact codes and
    /// messages.
    /// </summary>
    private static bool Any(string text, params string[] terms)
        => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static bool All(string text, params string[] terms)
        => terms.All(term => text.Contains(term, StringComparison.Ordinal));

    /// <summary>
    /// What one window's tree shows: chrome (outside any document) gives the address bar, the tab
    /// strip and prompt evidence; documents give the visible page text and loader text.
    /// </summary>
    private sealed class PageEvidence
    {
        public List<string> Locations { get; } = [];
        public List<string> DocumentTexts { get; } = [];
        public List<GtsObservedLoaderTextObservation> LoaderTexts { get; } = [];
        public int TabCount { get; private set; }
        public bool HasDocument { get; private set; }
        public bool PromptEvidence { get; private set; }

        public void Read(GtsUiNode node, IReadOnlyList<int>? documentRuntimeId, bool isRoot)
        {
            // A nested document replaces the id, so text is attributed to the innermost document.
            if (node.ControlType == DocumentControlType)
            {
                HasDocument = true;
                documentRuntimeId = node.RuntimeId;
            }

            if (documentRuntimeId is null)
            {
                // Tabs and address bars are counted only outside documents.
                TabCount += node.ControlType == "ControlType.TabItem" ? 1 : 0;
                if (node.Value is not null && IsAddressBar(node.ControlType, node.Name, node.AutomationId))
                {
                    Locations.Add(node.Value);
                }

                // The window's own name is the page title, which the page controls.
                PromptEvidence |= !isRoot && IsPromptEvidence(node);
            }
            else if (!node.IsOffscreen && !string.IsNullOrWhiteSpace(node.Name))
            {
                DocumentTexts.Add(node.Name);
            }

            // Loader texts include offscreen and outside-document names with their visibility and
            // scope; outside a document the id is empty.
            if (!string.IsNullOrWhiteSpace(node.Name))
            {
                LoaderTexts.Add(new GtsObservedLoaderTextObservation(
                    node.Name,
                    !node.IsOffscreen,
                    documentRuntimeId is null ? GtsObservedLoaderTextScope.OutsideDocument : GtsObservedLoaderTextScope.InsideDocument,
                    documentRuntimeId ?? []));
            }

            foreach (GtsUiNode child in node.Children)
            {
                Read(child, documentRuntimeId, false);
            }
        }
    }
}
