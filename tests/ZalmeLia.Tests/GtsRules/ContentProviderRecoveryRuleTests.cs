using ZalmeLia.Core;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// When a window stuck on the content-provider-unavailable page may be closed: eligibility of one
/// observation, the stable confirmation, the fresh boundary just before the close, and the absence
/// proof after it.
/// </summary>
public sealed class ContentProviderRecoveryRuleTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly GtsBrowserWindowIdentity Window = new(4200, 638_700_000_000_000_000, 0x2020);

    /// <summary>
    /// Eligibility needs TraversalComplete false, no candidate windows and exactly one unavailable
    /// page; changing any of these fails it.
    /// </summary>
    private static GtsContentProviderUnavailableObservation Unavailable(string requestId, int seconds) =>
        new(requestId, Start.AddSeconds(seconds), Window, GtsObservedOrigin.ConfiguredGts, BrowserChromeTraversalComplete: true,
            HasExactlyOneBrowserTab: true, GtsObservedProcessLiveness.Responsive, GtsObservedBrowserChromePromptState.NoPromptObserved,
            InventoryComplete: true, TraversalComplete: false, Truncated: false, CandidateWindowCount: 0, ContentProviderUnavailableCount: 1);

    private static GtsContentProviderAbsenceObservation Absent(string requestId, int seconds) =>
        new(requestId, Start.AddSeconds(seconds), ResponseComplete: true, InventoryComplete: true, TraversalComplete: true,
            Truncated: false, ExactPriorIdentityAbsent: true, CandidateWindowCount: 0, ContentProviderUnavailableCount: 0);

    /// <summary>
    /// The three samples are ten seconds apart and span exactly twenty, the smallest passing span.
    /// </summary>
    private static readonly GtsContentProviderUnavailableObservation[] Confirmed = [Unavailable("r1", 0), Unavailable("r2", 10), Unavailable("r3", 20)];

    [Theory]
    [InlineData("eligible", true)]
    [InlineData("local-time timestamp", false)]
    [InlineData("browser prompt state unknown", false)]
    [InlineData("inventory incomplete", false)]
    [InlineData("page traversal complete", false)]
    [InlineData("a candidate window", false)]
    public void AnObservationIsEligibleOnlyWhenEveryCheckHolds(string situation, bool eligible)
    {
        var sample = Unavailable("r1", 0);
        sample = situation switch
        {
            "local-time timestamp" => sample with { ObservedAtUtc = sample.ObservedAtUtc.ToOffset(TimeSpan.FromHours(1)) },
            "browser prompt state unknown" => sample with { BrowserChromePromptState = GtsObservedBrowserChromePromptState.Indeterminate },
            "inventory incomplete" => sample with { InventoryComplete = false },
            "page traversal complete" => sample with { TraversalComplete = true },
            "a candidate window" => sample with { CandidateWindowCount = 1 },
            _ => sample,
        };

        Assert.Equal(eligible, GtsContentProviderRecoveryPolicy.IsEligible(sample));
    }

    /// <summary>Samples are "requestId@seconds"; "x:" marks an ineligible one, "w:" one of another window.</summary>
    [Theory]
    [InlineData(true, "r1@0", "r2@10", "r3@20")]
    [InlineData(false, "r1@0", "r2@5", "r3@10")]
    [InlineData(false, "r1@0", "r2@21", "r3@26")]
    [InlineData(false, "r1@0", "r2@10", "r2@20")]
    [InlineData(false, "r1@0", "w:r2@10", "r3@20")]
    [InlineData(false, "r1@0", "r2@10", "x:r3@20")]
    [InlineData(false, "r1@0", "r2@10")]
    [InlineData(true, "x:r0@0", "w:r1@5", "r2@10", "r3@20", "r4@30")]
    public void ConfirmationNeedsTheLastThreeDistinctSamplesOfOneWindowFiveToTwentySecondsApartOverTwenty(bool stable, params string[] samples)
    {
        var parsed = samples.Select(sample =>
        {
            // A one-letter prefix with ':' is stripped before the "id@seconds" part is parsed.
            var body = sample.Length > 2 && sample[1] == ':' ? sample[2..] : sample;
            var observation = Unavailable(body[..body.IndexOf('@')], int.Parse(body[(body.IndexOf('@') + 1)..]));
            return sample[0] switch
            {
                'x' when sample[1] == ':' => observation with { Truncated = true },
                'w' when sample[1] == ':' => observation with { Identity = Window with { NativeWindowHandle = 0x3030 } },
                _ => observation,
            };
        }).ToArray();

        Assert.Equal(stable, GtsContentProviderRecoveryPolicy.HasStableConfirmation(parsed));
    }

    [Theory]
    [InlineData("fresh", true)]
    [InlineData("real GTS target", false)]
    [InlineData("tab owned only", false)]
    [InlineData("an action pending", false)]
    [InlineData("UI actions quarantined", false)]
    [InlineData("boundary over two seconds old", false)]
    [InlineData("boundary in the future", false)]
    [InlineData("boundary reuses a confirmed request", false)]
    [InlineData("boundary on another window", false)]
    public void AConfirmedWindowIsClosedOnlyAtAFreshBoundaryOnTheLocalMockItOwns(string situation, bool closable)
    {
        var boundary = situation switch
        {
            "boundary reuses a confirmed request" => Unavailable("r2", 25),
            "boundary on another window" => Unavailable("r4", 25) with { Identity = Window with { NativeWindowHandle = 0x3030 } },
            _ => Unavailable("r4", 25),
        };
        // Boundary at 25: at 26 it is one second old, at 27.5 it is 2.5 seconds (over two), and at
        // 24 it lies one second in the future.
        var now = situation switch
        {
            "boundary over two seconds old" => Start.AddSeconds(27.5),
            "boundary in the future" => Start.AddSeconds(24),
            _ => Start.AddSeconds(26),
        };

        // Closing needs the local mock, process ownership, no pending action and no quarantine.
        Assert.Equal(closable, GtsContentProviderRecoveryPolicy.CanCloseAtFreshBoundary(Confirmed, boundary,
            situation == "real GTS target" ? GtsObservationTargetEnvironment.RealLocalGts : GtsObservationTargetEnvironment.LocalMock,
            situation == "tab owned only" ? GtsBrowserOwnershipScope.TabOwned : GtsBrowserOwnershipScope.ProcessOwned,
            hasPendingObservedAction: situation == "an action pending", sensitiveUiaQuarantined: situation == "UI actions quarantined", now));
    }

    [Theory]
    [InlineData("two after the close", true)]
    [InlineData("only one", false)]
    [InlineData("one taken at the close", false)]
    [InlineData("one request recorded twice", false)]
    [InlineData("out of order", false)]
    [InlineData("the page still shown", false)]
    [InlineData("an incomplete inventory", false)]
    public void AbsenceIsProvenByTwoDistinctCompleteInventoriesAfterTheClose(string situation, bool proven)
    {
        // Absence samples must be strictly after the close, so one taken at 30 does not count.
        var closedAt = Start.AddSeconds(30);
        GtsContentProviderAbsenceObservation[] samples = situation switch
        {
            "only one" => [Absent("a1", 31)],
            "one taken at the close" => [Absent("a1", 30), Absent("a2", 32)],
            "one request recorded twice" => [Absent("a1", 31), Absent("a1", 32)],
            "out of order" => [Absent("a1", 32), Absent("a2", 31)],
            "the page still shown" => [Absent("a1", 31), Absent("a2", 32) with { ContentProviderUnavailableCount = 1 }],
            "an incomplete inventory" => [Absent("a1", 31) with { InventoryComplete = false }, Absent("a2", 32)],
            _ => [Absent("a1", 31), Absent("a2", 32)],
        };

        Assert.Equal(proven, GtsContentProviderRecoveryPolicy.HasStableAbsence(samples, closedAt));
    }
}
