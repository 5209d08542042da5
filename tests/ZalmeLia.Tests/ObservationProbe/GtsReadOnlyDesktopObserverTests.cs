using ZalmeLia.GtsObservation.Contracts;
using ZalmeLia.GtsObservationProbe;

namespace ZalmeLia.Tests.ObservationProbe;

/// <summary>
/// The observer's rules that need no desktop: from window trees as UI Automation would give them
/// to the response, which must pass the contract's own validation.
/// </summary>
public sealed class GtsReadOnlyDesktopObserverTests
{
    /// <summary>
    /// There is no scheme here. Origin classification accepts bare host:port text as well as https
    /// URLs.
    /// </summary>
    private const string GtsLocation = "127.0.0.1:50005/GetResource/gts/GTSMain.html";
    /// <summary>
    /// Each node gets a fresh runtime id so that prompt buttons can be told apart by id. The
    /// counter is shared across tests, so only uniqueness can be relied on, never a value.
    /// </summary>
    private static int nextRuntimeId = 100;

    /// <summary>
    /// The control type is written in UI Automation's "ControlType.X" form.
    /// </summary>
    private static GtsUiNode Node(string controlType, string name = "", params GtsUiNode[] children)
        => new(name, "", "ControlType." + controlType, false, true, controlType == "Button", [42, nextRuntimeId++], null, children);

    private static GtsUiNode AddressBar(string location)
        => Node("Edit", "Address and search bar") with { Value = location };

    /// <summary>A single-tab browser window: tab strip, address bar, the toolbar's own Reload button, extra chrome, then the page.</summary>
    private static GtsUiNode Browser(string location, GtsUiNode? document, params GtsUiNode[] chrome)
        => Node("Window", "GTS - Microsoft Edge",
            [
                Node("Pane", "", [Node("TabItem", "GTS"), AddressBar(location), Node("Button", "Reload") with { AutomationId = "view_1003" }, .. chrome]),
                .. (document is null ? Array.Empty<GtsUiNode>() : new[] { document }),
            ]);

    private static GtsUiNode LoaderPage()
        => Node("Document", "GTS", Node("Text", "Loading GTS+ Interface Files"), Node("Text", "Please Wait: Establishing connection to GTS+ Platform"));

    private static GtsUiNode ConfirmFormResubmissionDialog()
        => Node("Pane", "",
            Node("Text", "Confirm Form Resubmission"),
            Node("Text", "To display this page, the browser needs to resend the information you entered earlier."),
            Node("Button", "Continue"),
            Node("Button", "Cancel"));

    /// <summary>
    /// All windows share one process id and start time; only the handle, owner, title, liveness and
    /// tree vary.
    /// </summary>
    private static GtsDesktopWindow Window(int handle, GtsUiNode? root, string title = "GTS - Microsoft Edge", long owner = 0,
        GtsObservedProcessLiveness liveness = GtsObservedProcessLiveness.Responsive)
        => new(4000, 638_000_000_000_000_000, handle, "msedge", owner, title, liveness, root);

    private static GtsObservationResponse Observe(GtsObservationRequest request, bool inventoryComplete, params GtsDesktopWindow[] windows)
    {
        // Every response built here must also pass IsValidResponseForRequest, so each test checks
        // the observer against the contract too.
        GtsObservationResponse response = GtsReadOnlyDesktopObserver.Build(
            request, new GtsDesktopSnapshot(windows, inventoryComplete, false), DateTimeOffset.UtcNow);
        Assert.True(GtsObservationProtocol.IsValidResponseForRequest(response, request, out string reason), reason);
        return response;
    }

    private static GtsObservationResponse Observe(params GtsDesktopWindow[] windows)
        => Observe(ObservationProbeProgramTests.ValidRequest(), true, windows);

    [Fact]
    public void ALoaderWithOneNestedReloadPromptIsReportedAsOneActionableProof()
    {
        GtsUiNode dialog = ConfirmFormResubmissionDialog();
        // The prompt sits in the browser chrome beside the loader page, which is the nested
        // topology.
        GtsObservationResponse response = Observe(Window(0x1010, Browser(GtsLocation, LoaderPage(), dialog)));

        Assert.Equal(GtsObservationOutcome.Complete, response.Outcome);
        // The stage comes from the loader page's text about connecting to the GTS+ Platform.
        Assert.Equal("stage:gts-platform", response.LoaderStatus);
        GtsObservationWindow window = Assert.Single(response.Windows);
        Assert.Equal((GtsObservedOrigin.ConfiguredGts, GtsObservedScreen.Loader, true), (window.Origin, window.Screen, window.HasExactlyOneBrowserTab));
        Assert.Equal(GtsObservedReloadPromptKind.ConfirmFormResubmission, window.ReloadPrompt.Kind);
        Assert.Equal(GtsObservedReloadPromptTopology.NestedBrowserChrome, window.ReloadPrompt.Topology);
        Assert.Equal(dialog.RuntimeId, window.ReloadPrompt.PromptRuntimeId);
        // Children 2 and 3 are Continue and Cancel, in the order ConfirmFormResubmissionDialog
        // builds them.
        Assert.Equal(dialog.Children[2].RuntimeId, window.ReloadPrompt.AffirmativeRuntimeId);
        Assert.Equal(dialog.Children[3].RuntimeId, window.ReloadPrompt.CancelRuntimeId);
    }

    [Fact]
    public void AnOwnedTopLevelPromptIsBoundToItsLoaderByHandle()
    {
        // The same dialog content as a top-level window of its own, bound to the loader only
        // through its owner handle.
        GtsUiNode promptWindow = Node("Window", "Microsoft Edge", ConfirmFormResubmissionDialog().Children.ToArray());
        GtsObservationResponse response = Observe(
            Window(0x1010, Browser(GtsLocation, LoaderPage())),
            Window(0x2020, promptWindow, "GTS", owner: 0x1010));

        // The prompt window is inventoried but read only as its owner's prompt, not as a page.
        Assert.Equal(GtsObservationOutcome.Complete, response.Outcome);
        // Both windows are inventoried, but only the loader is a candidate window.
        Assert.Equal(2, response.BrowserWindows.Count);
        GtsObservationWindow window = Assert.Single(response.Windows);
        Assert.Equal(GtsObservedReloadPromptTopology.OwnedTopLevel, window.ReloadPrompt.Topology);
        Assert.Equal(0x2020, window.ReloadPrompt.PromptNativeWindowHandle);
        Assert.Equal(promptWindow.RuntimeId, window.ReloadPrompt.PromptRuntimeId);
    }

    [Theory]
    [InlineData("two loaders each with a prompt")]
    [InlineData("prompt window not read")]
    [InlineData("prompt without its Cancel button")]
    public void PromptDoubtOnALoaderIsReportedAsIndeterminatePromptEvidence(string situation)
    {
        // Each situation leaves a loader's prompt in doubt. Either two loaders each have one, or
        // the owned window has no tree, or Take(3) drops the Cancel button.
        GtsDesktopWindow[] windows = situation switch
        {
            "two loaders each with a prompt" =>
            [
                Window(0x1010, Browser(GtsLocation, LoaderPage(), ConfirmFormResubmissionDialog())),
                Window(0x3030, Browser(GtsLocation, LoaderPage(), ConfirmFormResubmissionDialog())),
            ],
            "prompt window not read" =>
            [
                Window(0x1010, Browser(GtsLocation, LoaderPage())),
                Window(0x2020, null, "Microsoft Edge", owner: 0x1010),
            ],
            _ => [Window(0x1010, Browser(GtsLocation, LoaderPage(),
                ConfirmFormResubmissionDialog() with { Children = ConfirmFormResubmissionDialog().Children.Take(3).ToArray() }))],
        };

        GtsObservationResponse response = Observe(windows);

        Assert.NotEmpty(response.Windows);
        // Doubt never yields a partly bound prompt. The prompt is null and the evidence is flagged
        // indeterminate.
        Assert.All(response.Windows, window =>
        {
            Assert.Null(window.ReloadPrompt);
            Assert.True(window.ReloadPromptEvidenceIndeterminate);
        });
    }

    [Fact]
    public void PromptTextOverAPageThatIsNoLoaderMakesTheObservationIndeterminate()
    {
        GtsUiNode mainMenu = Node("Document", "GTS", Node("Text", "Main Menu"), Node("Text", "Health Check"));
        // Reload-prompt wording beside a main menu page rather than a loader.
        GtsObservationResponse response = Observe(Window(0x1010, Browser(GtsLocation, mainMenu,
            Node("Text", "Reload site?"), Node("Text", "Changes you made may not be saved."))));

        GtsObservationWindow window = Assert.Single(response.Windows);
        Assert.Equal(GtsObservedScreen.MainMenu, window.Screen);
        // The doubt is carried by the whole traversal, not by this window's prompt flag.
        Assert.False(window.ReloadPromptEvidenceIndeterminate);
        Assert.False(response.TraversalComplete);
        Assert.Equal(GtsObservationOutcome.Indeterminate, response.Outcome);
    }

    [Theory]
    [InlineData("exact", true)]
    [InlineData("two tabs", false)]
    [InlineData("not responding", false)]
    [InlineData("beside a loader", false)]
    [InlineData("inventory incomplete", false)]
    public void AConfiguredWindowWithoutPageContentIsListedOnlyOnExactChromeEvidence(string situation, bool listed)
    {
        // A second tab item breaks the exactly-one-tab evidence.
        GtsUiNode[] extraChrome = situation == "two tabs" ? [Node("TabItem", "New tab")] : [];
        // Chrome with no Document node, so the page content could not be read.
        GtsUiNode chromeOnly = Browser(GtsLocation, null, extraChrome);
        var windows = new List<GtsDesktopWindow>
        {
            Window(0x1010, chromeOnly, liveness: situation == "not responding"
                ? GtsObservedProcessLiveness.Unresponsive
                : GtsObservedProcessLiveness.Responsive),
        };
        if (situation == "beside a loader")
        {
            windows.Add(Window(0x3030, Browser(GtsLocation, LoaderPage())));
        }

        GtsObservationResponse response = Observe(
            ObservationProbeProgramTests.ValidRequest(), situation != "inventory incomplete", [.. windows]);

        // Only the exact case is listed. Listed or not, the window stays out of Windows and the
        // outcome stays indeterminate.
        Assert.Equal(listed ? 1 : 0, response.ContentProviderUnavailable.Count);
        Assert.DoesNotContain(response.Windows, window => window.NativeWindowHandle == 0x1010);
        Assert.False(response.TraversalComplete);
        Assert.Equal(GtsObservationOutcome.Indeterminate, response.Outcome);
    }

    [Fact]
    public void OnlyGtsWindowsBecomeCandidatesAndAnUnreadWindowLeavesTheTraversalIncomplete()
    {
        // The address is not GTS but the page text looks like GTS. The address, not the text,
        // decides whether a window is a candidate.
        GtsUiNode userPage = Browser("example.org/news", Node("Document", "News", Node("Text", "Main Menu Health Check")));
        GtsObservationResponse complete = Observe(Window(0x1010, userPage, "News - Microsoft Edge"));

        Assert.Equal(GtsObservationOutcome.Complete, complete.Outcome);
        Assert.Single(complete.BrowserWindows);
        Assert.Empty(complete.Windows);

        // With no tree to read, the GTS title alone keeps this window as a candidate with Unknown
        // origin, so the outcome cannot be Complete.
        GtsObservationResponse unread = Observe(
            Window(0x1010, userPage, "News - Microsoft Edge"),
            Window(0x3030, null, "GTS - Microsoft Edge", liveness: GtsObservedProcessLiveness.Unresponsive));

        GtsObservationWindow hung = Assert.Single(unread.Windows);
        Assert.Equal((0x3030L, GtsObservedOrigin.Unknown, GtsObservedProcessLiveness.Unresponsive), (hung.NativeWindowHandle, hung.Origin, hung.Liveness));
        Assert.Equal(GtsObservationOutcome.Indeterminate, unread.Outcome);
    }

    /// <summary>
    /// Another port, user info in the URL, or a non-loopback host all give Unknown. The mock's
    /// login page is recognised by its own path on the mock port.
    /// </summary>
    [Theory]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "127.0.0.1:50005/GetResource/gts/GTSMain.html", GtsObservedOrigin.ConfiguredGts)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "https://localhost:50005/GetResource/gts/main-menu.html", GtsObservedOrigin.ConfiguredGts)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "127.0.0.1:50006/GetResource/gts/GTSMain.html", GtsObservedOrigin.Unknown)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "https://user@127.0.0.1:50005/GetResource/gts/GTSMain.html", GtsObservedOrigin.Unknown)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "10.0.0.5:50005/GetResource/gts/GTSMain.html", GtsObservedOrigin.Unknown)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, "https://idm.selrozo.example/login.html", GtsObservedOrigin.SelrozoLogin)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, "localhost:35005/demo/main-menu.html", GtsObservedOrigin.ConfiguredGts)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, "localhost:35005/GetResource/gts/login.html", GtsObservedOrigin.SelrozoLogin)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, "localhost:50005/GetResource/gts/GTSMain.html", GtsObservedOrigin.Unknown)]
    public void TheOriginFollowsTheRequestedEnvironmentAndPort(
        GtsObservationTargetEnvironment environment, int port, string location, GtsObservedOrigin expected)
    {
        Assert.Equal(expected, GtsReadOnlyDesktopObserver.ClassifyOrigin([location], ObservationProbeProgramTests.ValidRequest(environment, port)));
    }

    /// <summary>
    /// The licence caution still yields MfaCodePrompt but is flagged ambiguous. Loading text
    /// together with SIGN IN gives Unknown without the flag. The two S30101-DL-002 screens differ
    /// only in their message line.
    /// </summary>
    [Theory]
    [InlineData("", "Main Menu\nHealth Check", GtsObservedScreen.MainMenu, false)]
    [InlineData("", "Return to the Home screen.\nThe connection between the GTS+ and the vehicle is disconnected, do you want to return to the home screen?\nExit to Home\nMain Menu\nYes\nNo", GtsObservedScreen.ReturnToHomeConfirmation, false)]
    [InlineData("idm.selrozo.example/password.html", "Enter password", GtsObservedScreen.PasswordEntry, false)]
    [InlineData("", "Loading diagnostic interface\nSIGN IN", GtsObservedScreen.Unknown, false)]
    [InlineData("", "Caution: your license will expire\nEnter the code", GtsObservedScreen.MfaCodePrompt, true)]
    [InlineData("", "Loading GTS+ Interface Files\nS30101-DL-002\nGTS+ is already launched.\nOK", GtsObservedScreen.AlreadyLaunchedFailure, false)]
    [InlineData("", "Loading GTS+ Interface Files\nS30101-DL-002\nFailed to launch GTS+.\nOK", GtsObservedScreen.FailedLaunch, false)]
    public void TheScreenIsTheBestScoredSignalAndATieIsAmbiguous(string url, string text, GtsObservedScreen expected, bool ambiguous)
    {
        Assert.Equal(expected, GtsReadOnlyDesktopObserver.ClassifyScreen(url, text, out bool observedAmbiguous));
        Assert.Equal(ambiguous, observedAmbiguous);
    }

    /// <summary>
    /// An error code after a check line is reported in its place. Two different progress lines give
    /// Indeterminate, and "Health Check Result" is no progress at all.
    /// </summary>
    [Theory]
    [InlineData(new[] { "Health Check", "Checking - System 3 of 12" }, GtsObservedProgressKind.HealthCheck, "Checking - System 3 of 12")]
    [InlineData(new[] { "Checking - System 3 of 12", "S30700-DL-017" }, GtsObservedProgressKind.HealthCheck, "S30700-DL-017")]
    [InlineData(new[] { "Please Wait", "Vehicle Connection in progress" }, GtsObservedProgressKind.VehicleConnection, "Vehicle Connection in progress")]
    [InlineData(new[] { "Vehicle Connection in progress", "Health Check in progress" }, GtsObservedProgressKind.Indeterminate, null)]
    [InlineData(new[] { "Checking - System 3 of 12", "Checking - System 4 of 12" }, GtsObservedProgressKind.Indeterminate, null)]
    [InlineData(new[] { "Health Check Result" }, GtsObservedProgressKind.None, null)]
    public void ProgressIsReportedOnlyInTheContractsWording(string[] texts, GtsObservedProgressKind kind, string? text)
    {
        Assert.Equal((kind, text), GtsReadOnlyDesktopObserver.ClassifyProgress(texts));
    }
}
