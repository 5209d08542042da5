using ZalmeLia.Core;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// The GTS launch's loader rules: the status text the observation builds, the tracker that decides
/// when a stalled loader may be retried, and the retry budget (two attempts, as the automator holds it).
/// </summary>
public sealed class LoaderStatusRuleTests
{
    private const string LoaderContext = "Loading GTS+ Interface Files";
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
    private static readonly GtsBrowserWindowIdentity Loader = new(4100, 638_700_000_000_000_000, 0x1010);

    /// <summary>Steps are "status@seconds"; "U" is the unavailable marker, a "k2:" prefix another loader key.</summary>
    private static GtsLoaderStatusEvaluation Feed(GtsLoaderStatusTracker tracker, string step)
    {
        // Steps without a prefix use key "k1".
        var (key, rest) = step.Contains(':') ? (step[..step.IndexOf(':')], step[(step.IndexOf(':') + 1)..]) : ("k1", step);
        var status = rest[..rest.IndexOf('@')];
        // Invariant culture keeps the seconds parse independent of the machine locale.
        return tracker.Observe(key, status == "U" ? GtsLoaderStatusTracker.StatusUnavailable : status,
            Start.AddSeconds(double.Parse(rest[(rest.IndexOf('@') + 1)..], System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Theory]
    [InlineData("RecoveryAllowed", "A@0", "A@10", "A@15", "A@20")]
    [InlineData("Stabilizing", "A@0", "A@10", "A@15", "A@19")]
    [InlineData("Stabilizing", "A@0", "A@30", "A@31")]
    [InlineData("Stabilizing", "A@0", "B@6", "B@10", "B@15", "B@20")]
    [InlineData("RecoveryAllowed", "A@0", "B@6", "B@10", "B@15", "B@21")]
    [InlineData("RecoveryAllowed", "U@0", "U@6", "U@12")]
    [InlineData("Stabilizing", "A@0", "A@6", "A@12", "A@13")]
    [InlineData("RecoveryAllowed", "A@0", "U@10", "U@15", "U@20")]
    [InlineData("Initializing", "A@0", "A@10", "A@15", "A@20", "k2:A@21")]
    public void RecoveryNeedsTwentySecondsVisibleFifteenUnchangedAndThreeStaticSamples(string disposition, params string[] steps)
    {
        var tracker = new GtsLoaderStatusTracker();
        GtsLoaderStatusEvaluation last = null!;
        foreach (var step in steps) last = Feed(tracker, step);

        Assert.Equal(disposition, last.Disposition.ToString());
    }

    [Theory]
    [InlineData("offset timestamp")]
    [InlineData("older than the last sample")]
    [InlineData("blank status")]
    [InlineData("blank key")]
    public void AMalformedSampleIsIndeterminateAndLeavesTheHistoryAsItWas(string fault)
    {
        // A@0 and A@10 are recorded; the bad sample must not enter the history, or A@20 would not
        // give three static samples.
        var tracker = new GtsLoaderStatusTracker();
        Feed(tracker, "A@0");
        Feed(tracker, "A@10");

        var bad = fault switch
        {
            "offset timestamp" => tracker.Observe("k1", "A", Start.AddSeconds(12).ToOffset(TimeSpan.FromHours(2))),
            "older than the last sample" => tracker.Observe("k1", "A", Start.AddSeconds(5)),
            "blank status" => tracker.Observe("k1", " ", Start.AddSeconds(12)),
            _ => tracker.Observe(" ", "A", Start.AddSeconds(12)),
        };
        Feed(tracker, "A@15");
        var last = Feed(tracker, "A@20");

        Assert.Equal(GtsLoaderStatusDisposition.Indeterminate, bad.Disposition);
        Assert.Equal((GtsLoaderStatusDisposition.RecoveryAllowed, 3), (last.Disposition, last.ConsecutiveStaticSamples));
    }

    /// <summary>
    /// Without loader context the lines build nothing.
    /// </summary>
    [Theory]
    [InlineData("null", "Please Wait: Initializing modules")]
    [InlineData(GtsObservedLoaderStatusPolicy.StatusUnavailable, LoaderContext)]
    [InlineData("stage:gts-platform", LoaderContext, "Please Wait: Checking - Establishing connection to GTS+ Platform")]
    [InlineData("stage:login-controller | stage:market-configuration", "Loading GTS", "Market Configuration", "Login Controller", "Login Controller")]
    [InlineData(GtsObservedLoaderStatusPolicy.StatusUnavailable, LoaderContext, "Determining System Language", "Establishing connection to GTS+ Platform",
        "Network Environment", "Market Configuration", "Login Controller", "Initializing a", "Checking b", "Connecting c", "Connecting d")]
    public void TheLoaderStatusNeedsLoaderContextAndIsOneSortedCanonicalLine(string expected, params string[] lines)
    {
        var status = GtsObservedLoaderStatusPolicy.TryBuild(lines);

        Assert.Equal(expected, status ?? "null");
        if (status is not null) Assert.True(GtsObservedLoaderStatusPolicy.IsCanonical(status));
    }

    [Theory]
    [InlineData("Initializing modules If launch takes longer please click here", "RecoveryAllowed")]
    [InlineData("PLEASE WAIT -  initializing\n modules", "RecoveryAllowed")]
    [InlineData("Please Wait: Initializing drivers", "StatusUpdating")]
    public void WordingThatDiffersOnlyByItsPromptOrRetryHintKeepsTheLoaderStatic(string lastLine, string disposition)
    {
        // Samples at 0, 8, 16 and 24 satisfy every span, so only a status change can block
        // recovery.
        var tracker = new GtsLoaderStatusTracker();
        string Status(string line) => GtsObservedLoaderStatusPolicy.TryBuild([LoaderContext, line])!;
        tracker.Observe("k1", Status("Please Wait: Initializing modules"), Start);
        tracker.Observe("k1", Status("Initializing modules"), Start.AddSeconds(8));
        tracker.Observe("k1", Status("Please Wait: Initializing modules"), Start.AddSeconds(16));

        var last = tracker.Observe("k1", Status(lastLine), Start.AddSeconds(24));

        Assert.Equal(disposition, last.Disposition.ToString());
    }

    [Fact]
    public void EachCommittedRetryWaitsForAReviewedResolutionAndTheBudgetEndsAtTwo()
    {
        var budget = new GtsObservedLoaderRetryBudget(2);
        Assert.True(budget.ObserveLoader(Loader).MayDispatch);

        // After a committed dispatch, no further dispatch until one prompt commit and a reviewed
        // resolution.
        Assert.True(budget.TryRecordCommittedDispatch(Loader, out var first));
        Assert.Equal(1, first);
        Assert.False(budget.CanDispatch(Loader));
        Assert.False(budget.TryRecordCommittedDispatch(Loader, out _));
        Assert.True(budget.TryMarkPromptCommitted(Loader));
        Assert.False(budget.TryMarkPromptCommitted(Loader));
        Assert.False(budget.CanDispatch(Loader));
        Assert.True(budget.TryMarkReviewedResolution(Loader));

        Assert.True(budget.TryRecordCommittedDispatch(Loader, out var second));
        Assert.Equal(2, second);
        Assert.True(budget.TryMarkReviewedResolution(Loader));
        Assert.False(budget.CanDispatch(Loader));
        // Two attempts used: observing the loader again degrades as exhausted.
        var exhausted = budget.ObserveLoader(Loader);
        Assert.Equal((GtsObservedLoaderRetryBudgetDisposition.DegradeExhausted, 2, false), (exhausted.Disposition, exhausted.CommittedAttempts, exhausted.MayDispatch));

        // Only a separately reviewed destination of the held window releases it.
        Assert.False(budget.TryClearForReviewedDestination(Loader with { NativeWindowHandle = 0x2020 }));
        Assert.True(budget.TryClearForReviewedDestination(Loader));
        Assert.True(budget.ObserveLoader(Loader).MayDispatch);
    }

    [Theory]
    [InlineData("another process", true)]
    [InlineData("the same process id started again", true)]
    [InlineData("an unusable window on a fresh budget", false)]
    public void OnlyTheBoundUsableWindowMayUseTheBudget(string candidate, bool bindFirst)
    {
        var budget = new GtsObservedLoaderRetryBudget(2);
        if (bindFirst) budget.ObserveLoader(Loader);
        var other = candidate switch
        {
            "another process" => Loader with { ProcessId = 4200 },
            "the same process id started again" => Loader with { ProcessStartedAtUtcTicks = Loader.ProcessStartedAtUtcTicks + 1 },
            _ => Loader with { NativeWindowHandle = 0 },
        };

        Assert.Equal(GtsObservedLoaderRetryBudgetDisposition.IdentityConflict, budget.ObserveLoader(other).Disposition);
        Assert.False(budget.TryRecordCommittedDispatch(other, out _));
        Assert.Equal(bindFirst ? Loader : null, budget.Snapshot().Identity);
    }

    /// <summary>Steps after one committed attempt: "id@seconds" is an inventory without the held window,
    /// "seen" one that shows it, "loader" the loader observed again.</summary>
    [Theory]
    [InlineData(true, "r1@1", "r2@2")]
    [InlineData(false, "r1@1")]
    [InlineData(false, "r1@1", "r1@2")]
    [InlineData(false, "r1@2", "r2@2")]
    [InlineData(false, "r1@1", "seen", "r2@3")]
    [InlineData(false, "r1@1", "loader", "r2@3")]
    public void TwoDistinctCompleteInventoriesWithoutTheHeldWindowClearTheBudget(bool cleared, params string[] steps)
    {
        var budget = new GtsObservedLoaderRetryBudget(2);
        budget.ObserveLoader(Loader);
        budget.TryRecordCommittedDispatch(Loader, out _);
        // A window that is not held; its presence does not stop clearing.
        var elsewhere = new GtsBrowserWindowIdentity(4300, 638_700_000_000_000_001, 0x3030);
        foreach (var step in steps)
        {
            // Seeing the held window or the loader again restarts the absence count.
            if (step == "loader") budget.ObserveLoader(Loader);
            else if (step == "seen") budget.ObserveCompleteInventory("seen", Start, [elsewhere, Loader]);
            else budget.ObserveCompleteInventory(step[..step.IndexOf('@')], Start.AddSeconds(int.Parse(step[(step.IndexOf('@') + 1)..])), [elsewhere]);
        }

        var snapshot = budget.Snapshot();
        Assert.Equal(cleared, snapshot.Identity is null && snapshot.CommittedAttempts == 0);
    }
}
