using ZalmeLia.Core;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// What Continue Automation decides about an already-open session: the fallback and its receipt, the
/// sample aggregation and close boundary, the launch thresholds, the prompt owner chain, long-running
/// progress, and the resume action authority.
/// </summary>
public sealed class ResumeDecisionRuleTests
{
    /// <summary>
    /// A and B share these start ticks. Variants add one tick to model a process id reused by a
    /// different process.
    /// </summary>
    private const long Ticks = 638_700_000_000_000_000;
    private static readonly GtsBrowserWindowIdentity A = new(4100, Ticks, 0x1010);
    private static readonly GtsBrowserWindowIdentity B = new(4200, Ticks, 0x2020);
    private static readonly DateTimeOffset Start = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// One unresponsive, restart-safe sample over the given windows. Cases derive from it with
    /// `with`, so each changes only what it names.
    /// </summary>
    private static GtsResumeSessionObservation Unresponsive(params GtsBrowserWindowIdentity[] identities)
        => new(true, false, 0, 1, true, identities);

    /// <summary>
    /// The last column is InventoryComplete. It is false whenever ownership can't be established
    /// from the identities: none given, a reused process id, an unknown process, or identities
    /// changing between samples.
    /// </summary>
    [Theory]
    [InlineData("no session", "LaunchFresh", "NoBrowserHostedSessionObserved", true)]
    [InlineData("loading, responsive", "RecoverLoadingScreen", "LoadingScreenObserved", true)]
    [InlineData("responsive", "PreserveResponsiveUnknown", "ResponsiveSessionUnrecognized", true)]
    [InlineData("unresponsive, restart-safe", "RestartUnresponsiveSession", "OwnedSessionAffirmativelyUnresponsive", true)]
    [InlineData("two windows of one unresponsive process", "RestartUnresponsiveSession", "OwnedSessionAffirmativelyUnresponsive", true)]
    [InlineData("process id reused, one counted", "PreserveUnownedUnresponsiveSession", "UnresponsiveSessionNotSafelyOwned", false)]
    [InlineData("unresponsive, not restart-safe", "PreserveUnownedUnresponsiveSession", "UnresponsiveSessionNotSafelyOwned", true)]
    [InlineData("unresponsive, no identity", "PreserveUnownedUnresponsiveSession", "UnresponsiveSessionNotSafelyOwned", false)]
    [InlineData("an unknown process", "PreserveUnownedUnresponsiveSession", "SessionEvidenceIndeterminate", false)]
    [InlineData("identity changed while sampling", "PreserveUnownedUnresponsiveSession", "SessionIdentityChangedDuringSampling", false)]
    public void OnlyAnAffirmativelyUnresponsiveSafeSessionIsRestartedAndTheReceiptSaysWhy(string situation, string action, string reason, bool inventoryComplete)
    {
        var observation = situation switch
        {
            "no session" => new GtsResumeSessionObservation(false, false, 0, 0, false),
            "loading, responsive" => new GtsResumeSessionObservation(true, true, 1, 0, false, [A]),
            "responsive" => new GtsResumeSessionObservation(true, false, 1, 0, false, [A]),
            "unresponsive, restart-safe" => Unresponsive(A),
            "two windows of one unresponsive process" => Unresponsive(A, A with { NativeWindowHandle = 0x1011 }),
            "process id reused, one counted" => Unresponsive(A, A with { ProcessStartedAtUtcTicks = Ticks + 1 }),
            "unresponsive, not restart-safe" => Unresponsive(A) with { CanSafelyRestartBrowserSession = false },
            "unresponsive, no identity" => Unresponsive(),
            "an unknown process" => Unresponsive(A) with { UnknownProcessCount = 1 },
            _ => Unresponsive(A) with { CanSafelyRestartBrowserSession = false, SessionIdentityStableAcrossSamples = false },
        };

        var decided = GtsLaunchReliabilityPolicy.DecideResumeFallback(observation);
        var receipt = GtsResumeDecisionReceipt.Create(observation, decided, Start);

        Assert.Equal((action, reason, inventoryComplete), (decided.ToString(), receipt.Reason.ToString(), receipt.InventoryComplete));
        // The evidence map carries the same reason text as the receipt, under
        // "resumeDecision.reason".
        Assert.Equal(reason, receipt.ToEvidence()["resumeDecision.reason"]);
    }

    /// <summary>
    /// A single sample that differs turns the aggregate away from restart. After a responsive
    /// sample the count stops at 2, so later samples are not aggregated. An unknown process counts
    /// all three samples yet still reads as PreserveResponsiveUnknown.
    /// </summary>
    [Theory]
    [InlineData("three stable unresponsive samples", "RestartUnresponsiveSession", 3)]
    [InlineData("identity changed in the last sample", "PreserveUnownedUnresponsiveSession", 3)]
    [InlineData("one sample not restart-safe", "PreserveUnownedUnresponsiveSession", 3)]
    [InlineData("a responsive host in the second sample", "PreserveResponsiveUnknown", 2)]
    [InlineData("an unknown process in the second sample", "PreserveResponsiveUnknown", 3)]
    public void ARestartVerdictNeedsEverySampleRestartSafeOnTheSameIdentities(string situation, string action, int sampleCount)
    {
        GtsResumeSessionObservation[] samples = situation switch
        {
            "identity changed in the last sample" => [Unresponsive(A), Unresponsive(A), Unresponsive(B)],
            "one sample not restart-safe" => [Unresponsive(A), Unresponsive(A) with { CanSafelyRestartBrowserSession = false }, Unresponsive(A)],
            "a responsive host in the second sample" => [Unresponsive(A), new(true, false, 1, 0, false, [A]), Unresponsive(A)],
            "an unknown process in the second sample" => [Unresponsive(A), Unresponsive(A) with { UnknownProcessCount = 1 }, Unresponsive(A)],
            _ => [Unresponsive(A), Unresponsive(A), Unresponsive(A)],
        };

        var aggregate = GtsLaunchReliabilityPolicy.AggregateResumeSessionObservations(samples);

        Assert.Equal((action, sampleCount), (GtsLaunchReliabilityPolicy.DecideResumeFallback(aggregate).ToString(), aggregate.SampleCount));
    }

    /// <summary>
    /// Closing needs exactly one expected identity (duplicates of it collapse to one). The
    /// observation must show only that window, with no loading screen, from one sample, and it must
    /// be restart-safe.
    /// </summary>
    [Theory]
    [InlineData("exact", true)]
    [InlineData("duplicate copies of the expected window", true)]
    [InlineData("two expected windows", false)]
    [InlineData("another window observed", false)]
    [InlineData("loading screen visible", false)]
    [InlineData("aggregated over two samples", false)]
    [InlineData("not restart-safe", false)]
    public void AStuckSessionIsClosedOnlyOnItsOneExpectedWindowAtTheBoundary(string situation, bool closable)
    {
        GtsBrowserWindowIdentity[] expected = situation switch
        {
            "duplicate copies of the expected window" => [A, A],
            "two expected windows" => [A, B],
            _ => [A],
        };
        var observation = situation switch
        {
            "two expected windows" => Unresponsive(A, B) with { UnresponsiveProcessCount = 2 },
            "another window observed" => Unresponsive(B),
            "loading screen visible" => Unresponsive(A) with { LoadingScreenVisible = true },
            "aggregated over two samples" => Unresponsive(A) with { SampleCount = 2 },
            "not restart-safe" => Unresponsive(A) with { CanSafelyRestartBrowserSession = false },
            _ => Unresponsive(A),
        };

        Assert.Equal(closable, GtsLaunchReliabilityPolicy.CanForceTerminateUnresponsiveSessionAtBoundary(expected, observation));
    }

    /// <summary>
    /// Columns: transient, child exited, before deadline, prior dropouts, fresh launch, elapsed.
    /// Outside a fresh launch, one prior dropout is retried even at 99 s, but two are not. A fresh
    /// launch retries after five priors at 19 s but not at 20 s. A false precondition refuses even
    /// with no priors.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 1, false, 99, true)]
    [InlineData(true, true, true, 2, false, 0, false)]
    [InlineData(true, true, true, 5, true, 19, true)]
    [InlineData(true, true, true, 5, true, 20, false)]
    [InlineData(true, false, true, 0, true, 0, false)]
    [InlineData(true, true, false, 0, true, 0, false)]
    [InlineData(false, true, true, 0, true, 0, false)]
    public void AnObservationDropoutIsRetriedTwiceOrWithinTheFreshLaunchGrace(bool transient, bool childExited, bool beforeDeadline,
        int priorDropouts, bool freshLaunch, int elapsedSeconds, bool retried)
        => Assert.Equal(retried, GtsLaunchReliabilityPolicy.ShouldRetryIsolatedObservationDropout(
            transient, childExited, beforeDeadline, priorDropouts, freshLaunch, TimeSpan.FromSeconds(elapsedSeconds)));

    /// <summary>
    /// Visible 15 s and unchanged 11 s with 3 of 3 static samples recovers. Unchanged 9 s, visible
    /// 11 s, or only 2 samples each refuse, so both durations and the sample minimum must all be
    /// met.
    /// </summary>
    [Theory]
    [InlineData(15, 11, 3, true)]
    [InlineData(15, 9, 3, false)]
    [InlineData(11, 11, 3, false)]
    [InlineData(15, 11, 2, false)]
    public void AStaticBrokenLoaderRecoversOnlyPastBothGracesWithItsStaticSamples(int visible, int unchanged, int samples, bool recover)
        => Assert.Equal(recover, GtsLaunchReliabilityPolicy.ShouldRecoverStaticBrokenLoader(
            TimeSpan.FromSeconds(visible), TimeSpan.FromSeconds(unchanged), samples, 3));

    /// <summary>Windows are "handle>owner:pid"; the loader is 0x10 in process 7, the candidate 0x20.</summary>
    [Theory]
    [InlineData("ExactLoaderLinked", "0x20>0x30:7", "0x30>0x10:7")]
    [InlineData("NotLinked", "0x20>0x0:7")]
    [InlineData("NotLinked", "0x20>0x30:7", "0x30>0x10:8")]
    [InlineData("NotLinked", "0x20>0x10:8")]
    [InlineData("Indeterminate", "0x20>0x30:7")]
    [InlineData("Indeterminate", "0x20>0x10:7", "no loader")]
    [InlineData("Indeterminate", "0x20>0x21:7", "0x21>0x22:7", "0x22>0x23:7", "0x23>0x24:7", "0x24>0x25:7",
        "0x25>0x26:7", "0x26>0x27:7", "0x27>0x28:7", "0x28>0x10:7")]
    public void APromptIsTheLoadersOnlyThroughAnIntactSameProcessOwnerChain(string expected, params string[] windows)
    {
        // The loader 0x10 is the chain's root, owned by 0 in process 7. The "no loader" case
        // leaves it out, so the walk can't confirm the end.
        var graph = new Dictionary<long, (long Owner, int Process)>();
        if (!windows.Contains("no loader")) graph[0x10] = (0, 7);
        foreach (var window in windows.Where(window => window != "no loader"))
        {
            var parts = window.Split('>', ':');
            graph[Convert.ToInt64(parts[0], 16)] = (Convert.ToInt64(parts[1], 16), int.Parse(parts[2]));
        }

        // Unknown handles answer owner 0 and process 0. A chain ending at a handle the graph lacks
        // (0x30) is Indeterminate, while an explicit owner 0 is NotLinked.
        var observed = GtsLaunchReliabilityPolicy.ObserveBrowserPromptOwnerChain(0x20, 0x10, 7,
            graph.ContainsKey, handle => graph.TryGetValue(handle, out var w) ? w.Owner : 0, handle => graph.TryGetValue(handle, out var w) ? w.Process : 0);

        Assert.Equal(expected, observed.ToString());
    }

    /// <summary>Steps are "text@seconds"; "s2:" observes under another session key.</summary>
    [Theory]
    [InlineData("StaticWithinBudget", "Checking - System 1 of 5@0")]
    [InlineData("Advanced", "Checking - System 1 of 5@0", "Checking - System 2 of 5@30")]
    [InlineData("StaticWithinBudget", "Checking - System 1 of 5@0", "Checking - System 2 of 5@30", "Checking - System 2 of 5@140")]
    [InlineData("Stalled", "Checking - System 1 of 5@0", "Checking - System 2 of 5@30", "Checking - System 2 of 5@150")]
    [InlineData("StaticWithinBudget", "Checking  - System 2 of 5@0", "Checking -\nSystem 2 of 5@5")]
    [InlineData("Indeterminate", "System 5 of 12@0", "System 4 of 12@5")]
    [InlineData("Indeterminate", "System 5 of 12@0", "System 5 of 13@5")]
    [InlineData("Advanced", "System 5 of 12@0", "Please Wait@5", "System 4 of 12@10")]
    [InlineData("Indeterminate", "System 2 of 5@10", "System 2 of 5@5")]
    [InlineData("StaticWithinBudget", "System 2 of 5@0", "s2:System 2 of 5@200")]
    public void LongRunningProgressStallsOnlyTwoMinutesAfterItsLastAdvanceAndRefusesRegression(string disposition, params string[] steps)
    {
        var tracker = new GtsResumeProgressTracker();
        GtsResumeProgressEvaluation last = null!;
        foreach (var step in steps)
        {
            var session = step.StartsWith("s2:") ? "s2" : "s1";
            // The time is split off at the last '@', so step text may itself contain '@'.
            var text = step.StartsWith("s2:") ? step[3..] : step;
            last = tracker.Observe(new(GtsResumeProgressStateKind.HealthCheck, session, "health-check",
                text[..text.LastIndexOf('@')], Start.AddSeconds(int.Parse(text[(text.LastIndexOf('@') + 1)..]))));
        }

        Assert.Equal(disposition, last.Disposition.ToString());
    }

    /// <summary>
    /// Dropouts at 1, 2 and 3 s keep the binding, but a fourth loses it. A dropout at 4 s is past
    /// the three-second window, and one before the observation (-1 s) is not preserved either. The
    /// observation at 4 s then resets the binding exactly when it was not preserved.
    /// </summary>
    [Theory]
    [InlineData(true, 1, 2, 3)]
    [InlineData(false, 1, 2, 3, 3)]
    [InlineData(false, 4)]
    [InlineData(false, -1)]
    public void ThreeDropoutsWithinThreeSecondsKeepTheProgressBinding(bool preserved, params int[] dropoutSeconds)
    {
        var tracker = new GtsResumeProgressTracker();
        tracker.Observe(new(GtsResumeProgressStateKind.VehicleConnection, "s1", "vehicle-connection", "Please Wait", Start));
        GtsResumeProgressEvaluation last = null!;
        foreach (var seconds in dropoutSeconds) last = tracker.ObserveDropout(Start.AddSeconds(seconds));

        Assert.Equal(preserved, last.ObservationDropoutPreserved);
        Assert.Equal(!preserved, tracker.Observe(new(GtsResumeProgressStateKind.VehicleConnection, "s1", "vehicle-connection", "Please Wait", Start.AddSeconds(4))).BindingReset);
    }

    /// <summary>
    /// Launch loading is checked first and needs its own wording, since a "Loading" line for the
    /// Main Menu is None. A Health Check screen counts only while it blocks. The title alone or
    /// "has completed" is None, but the progress page URL stays in progress even when its text says
    /// complete.
    /// </summary>
    [Theory]
    [InlineData(null, "Loading GTS+ Interface Files S301-DL-019", GtsResumeLongRunningState.LaunchLoading)]
    [InlineData(null, "Loading diagnostic interface Main Menu", GtsResumeLongRunningState.None)]
    [InlineData("http://127.0.0.1/gts/health-check", "Health Check", GtsResumeLongRunningState.None)]
    [InlineData("http://127.0.0.1/gts/health-check", "Please Wait", GtsResumeLongRunningState.HealthCheckInProgress)]
    [InlineData(null, "Health Check Checking - System 3 of 12", GtsResumeLongRunningState.HealthCheckInProgress)]
    [InlineData(null, "HealthCheck has completed. Checking - System 12 of 12", GtsResumeLongRunningState.None)]
    [InlineData("http://127.0.0.1/gts/health-check-progress.html", "Health Check complete", GtsResumeLongRunningState.HealthCheckInProgress)]
    [InlineData(null, "S301-DL-019 Please Wait", GtsResumeLongRunningState.VehicleConnectionInProgress)]
    public void ALongRunningScreenIsClassifiedLoadingFirstAndHealthCheckOnlyWhileItBlocks(string? url, string text, GtsResumeLongRunningState state)
        => Assert.Equal(state, GtsResumeLongRunningStatePolicy.Classify(url, text));

    /// <summary>Inventories are "c" (complete) or "i" (incomplete) followed by the authorized session count.</summary>
    [Theory]
    [InlineData(true, "c1")]
    [InlineData(true, "c1", "c1")]
    [InlineData(false, "i1", "c1")]
    [InlineData(false, "c0", "c1")]
    [InlineData(false, "c2", "c1")]
    public void ResumeActionAuthorityNeedsOneSessionInACompleteInventoryAndNeverComesBack(bool authorized, params string[] inventories)
    {
        // Authority needs a complete inventory with exactly one session. Once refused (incomplete,
        // zero or two), a later good inventory is still refused. Repeating a good one keeps it.
        // The count is read as one digit.
        var gate = new GtsResumeActionInventoryAuthorization();
        var last = false;
        foreach (var inventory in inventories) last = gate.TryAuthorize(inventory[0] == 'c', inventory[1] - '0');

        Assert.Equal(authorized, last);
    }

    [Fact]
    public void TheMainMenuResumesThroughItsOneNormalRouteBesideItsResetEntryAndIsProbedOnce()
    {
        var resolution = GtsResumeDispatchPlan.ForScreen(GtsWorkflowScreen.MainMenu);

        Assert.Equal((GtsResumeScreenResolutionKind.Dispatch, GtsResumeDispatchHandler.MainMenu), (resolution.Kind, resolution.DispatchEntry?.Handler));
        // Main Menu must appear exactly once in the probe order.
        Assert.Single(GtsResumeDispatchPlan.ContractProbeOrder, screen => screen == GtsWorkflowScreen.MainMenu);
    }
}
