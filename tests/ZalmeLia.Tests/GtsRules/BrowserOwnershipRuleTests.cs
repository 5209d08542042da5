using ZalmeLia.Core;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// Which browser window the launch may treat as its own: one lease per launch, on a new single-tab
/// window only, lost for good on any failed revalidation; and the command-line checks' refusals that
/// need no Windows tokenizer.
/// </summary>
public sealed class BrowserOwnershipRuleTests
{
    /// <summary>
    /// Both windows share the start ticks; Launched differs by five ticks, pid and handle.
    /// </summary>
    private const long Ticks = 638_700_000_000_000_000;
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly GtsBrowserWindowIdentity Existing = new(4100, Ticks, 0x1010);
    private static readonly GtsBrowserWindowIdentity Launched = new(4200, Ticks + 5, 0x2020);

    private static GtsBrowserSessionCandidate Candidate(GtsBrowserWindowIdentity identity, bool dedicatedProfile = true)
        => new(identity, GtsBrowserCandidateMatch.Exact, GtsBrowserTabCountEvidence.ExactlyOne, dedicatedProfile);

    /// <summary>
    /// Existing is the baseline at launch start, and the launch is valid for two minutes.
    /// </summary>
    private static (GtsBrowserSessionOwnershipTracker Tracker, long Generation) BeginLaunch()
    {
        var tracker = new GtsBrowserSessionOwnershipTracker();
        return (tracker, tracker.BeginLaunch([Existing], Start, TimeSpan.FromMinutes(2)));
    }

    [Theory]
    [InlineData("new window, dedicated profile", "ProcessOwned")]
    [InlineData("new window, shared profile", "TabOwned")]
    [InlineData("window already open before the launch", "ObservedOnly")]
    [InlineData("a baseline handle in another process", "ObservedOnly")]
    [InlineData("two tabs", "ObservedOnly")]
    [InlineData("no exact match", "ObservedOnly")]
    [InlineData("at the end of validity", "ObservedOnly")]
    [InlineData("an older launch's generation", "ObservedOnly")]
    [InlineData("a second candidate of the same launch", "ObservedOnly")]
    public void OnlyOneNewExactSingleTabWindowPerLaunchIsOwned(string situation, string scope)
    {
        var (tracker, generation) = BeginLaunch();
        var candidate = situation switch
        {
            "new window, shared profile" => Candidate(Launched, dedicatedProfile: false),
            "window already open before the launch" => Candidate(Existing),
            "a baseline handle in another process" => Candidate(Launched with { NativeWindowHandle = Existing.NativeWindowHandle }),
            "two tabs" => Candidate(Launched) with { TabCountEvidence = GtsBrowserTabCountEvidence.Multiple },
            "no exact match" => Candidate(Launched) with { Match = GtsBrowserCandidateMatch.None },
            _ => Candidate(Launched),
        };
        // Validity is half-open: exactly Start+2min is already expired.
        var at = situation == "at the end of validity" ? Start.AddMinutes(2) : Start.AddSeconds(5);
        // Starting another launch makes the first generation stale.
        if (situation == "an older launch's generation") tracker.BeginLaunch([Existing], Start, TimeSpan.FromMinutes(2));
        // The first grant uses up the launch's single lease, so a later candidate is only
        // observed.
        if (situation == "a second candidate of the same launch") tracker.Evaluate(generation, Candidate(Launched with { NativeWindowHandle = 0x3030 }), at);

        var lease = tracker.Evaluate(generation, candidate, at);

        Assert.Equal(scope, lease.Scope.ToString());
        Assert.Equal(scope != "ObservedOnly", lease.GrantsOwnership);
    }

    /// <summary>The first revalidation is the situation's; the second is the unchanged window, a second later.</summary>
    [Theory]
    [InlineData("the same window", "ProcessOwned", "ProcessOwned")]
    [InlineData("dedicated profile evidence lost", "ObservedOnly", "ObservedOnly")]
    [InlineData("a second tab opened", "ObservedOnly", "ObservedOnly")]
    [InlineData("another window", "ObservedOnly", "ObservedOnly")]
    [InlineData("after expiry", "ObservedOnly", "ObservedOnly")]
    [InlineData("a new launch began", "ObservedOnly", "ObservedOnly")]
    [InlineData("a stale observed-only lease", "ObservedOnly", "ProcessOwned")]
    public void AFailedRevalidationDropsTheLeaseForGoodButAStaleLeaseCannotDropANewerOne(string situation, string first, string second)
    {
        var (tracker, generation) = BeginLaunch();
        // Evaluated first, yet observed-only, so the following grant is still the launch's one
        // lease.
        var stale = tracker.Evaluate(generation, Candidate(Existing), Start.AddSeconds(1));
        var lease = tracker.Evaluate(generation, Candidate(Launched), Start.AddSeconds(2));
        // A new launch at 3s invalidates the lease before it is revalidated.
        if (situation == "a new launch began") tracker.BeginLaunch([Existing], Start.AddSeconds(3), TimeSpan.FromMinutes(2));
        var (checkedLease, candidate, at) = situation switch
        {
            "dedicated profile evidence lost" => (lease, Candidate(Launched, dedicatedProfile: false), Start.AddSeconds(10)),
            "a second tab opened" => (lease, Candidate(Launched) with { TabCountEvidence = GtsBrowserTabCountEvidence.NotExactlyOne }, Start.AddSeconds(10)),
            "another window" => (lease, Candidate(Launched with { NativeWindowHandle = 0x3030 }), Start.AddSeconds(10)),
            "after expiry" => (lease, Candidate(Launched), lease.ExpiresAtUtc),
            "a stale observed-only lease" => (stale, Candidate(Existing), Start.AddSeconds(10)),
            _ => (lease, Candidate(Launched), Start.AddSeconds(10)),
        };

        Assert.Equal(first, tracker.Revalidate(checkedLease, candidate, at).ToString());
        // The unchanged window a second later stays dropped after any failure. A stale
        // observed-only lease failing leaves the newer lease owned.
        Assert.Equal(second, tracker.Revalidate(lease, Candidate(Launched), Start.AddSeconds(11)).ToString());
    }

    /// <summary>
    /// Each row stops before the Win32 tokenizer (an open quote, or an expected value that is not an
    /// absolute directory or http(s) URL); a row that reached it would need Windows.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Browser\\chrome.exe --user-data-dir=C:\\P https://gts.example/", "dir", "url")]
    [InlineData("chrome.exe \"--user-data-dir=C:\\P\\\" https://gts.example/", "dir", "url")]
    [InlineData("chrome.exe --user-data-dir=profiles\\gts https://gts.example/", "profiles\\gts", "ftp://gts.example/")]
    public void ACommandLineThatCannotBeSplitExactlyOrAnInexactExpectationIsRefused(string commandLine, string directory, string url)
    {
        // The temp path is absolute, so the first two rows fail on quoting alone.
        var expectedDirectory = directory == "dir" ? Path.GetTempPath() : directory;
        var expectedUrl = url == "url" ? "https://gts.example/" : url;

        Assert.False(GtsBrowserCommandLineValidator.HasExactDedicatedUserDataDirectory(commandLine, expectedDirectory));
        Assert.False(GtsBrowserCommandLineValidator.HasExactPositionalUrl(commandLine, expectedUrl));
    }
}
