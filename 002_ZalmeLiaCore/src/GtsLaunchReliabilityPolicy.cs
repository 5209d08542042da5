/*
 * Holds timing thresholds and pure decision functions, with no state kept between calls. The
 * window-owner check takes delegates for window existence, owner lookup and process lookup. It
 * walks from a candidate window toward the loader and turns any doubt into Indeterminate. The
 * resume decisions work on GtsResumeSessionObservation values. AggregateResumeSessionObservations
 * folds several polls into one, and DecideResumeFallback and the boundary predicates then read
 * that result. All of them share HasAffirmativeAllProcessUnresponsiveEvidence and the sorted,
 * de-duplicated identity lists from NormalizeSessionIdentities.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Names the reliability thresholds and decisions used while launching,
/// logging in and resuming sessions.
/// </summary>
internal static class GtsLaunchReliabilityPolicy
{
    /// <summary>
    /// The minimum time a broken loader icon must be visible before ShouldRecoverStaticBrokenLoader
    /// can fire. The unchanged-status threshold below must also be met, and both comparisons are
    /// inclusive.
    /// </summary>
    internal static readonly TimeSpan BrokenIconInitialStatusGrace = TimeSpan.FromSeconds(12);
    internal static readonly TimeSpan BrokenIconStatusUnchangedThreshold = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A gap in positive loading observations shorter than this is tolerated. At exactly 3 seconds
    /// or more, ShouldResetLoadingObservation returns true.
    /// </summary>
    internal static readonly TimeSpan LoadingObservationDropoutGrace = TimeSpan.FromSeconds(3);
    /// <summary>
    /// After a fresh launch, dropouts beyond the standard retry limit are still retried within this
    /// window, but only while no reviewed candidate has been seen yet.
    /// </summary>
    internal static readonly TimeSpan FreshLaunchObservationStabilizationGrace = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Maximum owner hops from a candidate window to the exact started loader
    /// HWND. This supports bounded nesting while preventing an invalid or
    /// cyclic owner chain from stalling one monitor tick.
    /// </summary>
    internal const int BrowserPromptOwnerChainMaxDepth = 8;

    /// <summary>
    /// Number of consecutive isolated observation dropouts that are retried
    /// regardless of the fresh-launch stabilization grace.
    /// </summary>
    internal const int StandardObservationDropoutRetryLimit = 2;

    /// <summary>
    /// All three conditions must hold at once. For example, 12 s visible, 10 s unchanged and 3 of 3
    /// samples gives true. At 11.9 s visible the result is false whatever the other values are.
    /// </summary>
    internal static bool ShouldRecoverStaticBrokenLoader(
        TimeSpan visibleFor,
        TimeSpan statusUnchangedFor,
        int consecutiveStaticSamples,
        int requiredStaticSamples)
        => visibleFor >= BrokenIconInitialStatusGrace
           && statusUnchangedFor >= BrokenIconStatusUnchangedThreshold
           && consecutiveStaticSamples >= requiredStaticSamples;

    internal static bool ShouldResetLoadingObservation(TimeSpan timeSinceLastPositiveObservation)
        => timeSinceLastPositiveObservation >= LoadingObservationDropoutGrace;

    /// <summary>
    /// The first three flags are hard gates. After them, a retry is allowed while fewer than 2
    /// prior consecutive dropouts have occurred. Prior counts of 0 and 1 retry. A prior count of 2
    /// retries only on a fresh launch that has no reviewed candidate yet and has been monitored for
    /// under 20 s.
    /// </summary>
    internal static bool ShouldRetryIsolatedObservationDropout(
        bool isTransientDisposition,
        bool childExitConfirmed,
        bool beforeOverallDeadline,
        int priorConsecutiveDropouts,
        bool freshLaunchBeforeFirstReviewedCandidate,
        TimeSpan freshLaunchMonitorElapsed)
        => isTransientDisposition
            && childExitConfirmed
            && beforeOverallDeadline
            && (priorConsecutiveDropouts < StandardObservationDropoutRetryLimit
                || (freshLaunchBeforeFirstReviewedCandidate
                    && freshLaunchMonitorElapsed < FreshLaunchObservationStabilizationGrace));

    /// <summary>
    /// Only an affirmatively unresponsive browser routes to the fallback. Any other or unknown liveness value
    /// keeps the state indeterminate instead of acting.
    /// </summary>
    internal static GtsObservedAutomationLivenessDisposition DecideObservedAutomationLiveness(
        GtsObservedProcessLiveness liveness)
        => liveness switch
        {
            GtsObservedProcessLiveness.Responsive => GtsObservedAutomationLivenessDisposition.HandleReviewedState,
            GtsObservedProcessLiveness.Unresponsive => GtsObservedAutomationLivenessDisposition.RouteToUnresponsiveFallback,
            _ => GtsObservedAutomationLivenessDisposition.PreserveIndeterminate
        };

    /// <summary>
    /// Observation is read-only and bounded by the process owner chain. A broken
    /// owner chain or unreadable link is Indeterminate, not proof of independent
    /// UI.
    /// </summary>
    internal static bool BrowserPromptOwnerChainReachesExactLoader(
        long candidateWindowHandle,
        long loaderWindowHandle,
        int expectedProcessId,
        Func<long, bool> windowExists,
        Func<long, long> getOwnerWindow,
        Func<long, int> getWindowProcessId)
        => ObserveBrowserPromptOwnerChain(
                candidateWindowHandle,
                loaderWindowHandle,
                expectedProcessId,
                windowExists,
                getOwnerWindow,
                getWindowProcessId)
            == BrowserPromptOwnerChainObservation.ExactLoaderLinked;

    /// <summary>
    /// Uses only the supplied lookups, so it can be exercised with fake delegates.
    /// ExactLoaderLinked requires an owner hop to land on loaderWindowHandle within 8 hops, with
    /// every visited window in expectedProcessId.
    /// </summary>
    internal static BrowserPromptOwnerChainObservation ObserveBrowserPromptOwnerChain(
        long candidateWindowHandle,
        long loaderWindowHandle,
        int expectedProcessId,
        Func<long, bool> windowExists,
        Func<long, long> getOwnerWindow,
        Func<long, int> getWindowProcessId)
    {
        if (candidateWindowHandle == 0
            || loaderWindowHandle == 0
            || expectedProcessId <= 0)
        {
            return BrowserPromptOwnerChainObservation.Indeterminate;
        }

        // A window is not treated as owned by itself, so passing the loader as the candidate gives
        // NotLinked.
        if (candidateWindowHandle == loaderWindowHandle)
        {
            return BrowserPromptOwnerChainObservation.NotLinked;
        }

        try
        {
            // The loader is checked first. A vanished loader leaves nothing to compare against, so
            // the result is Indeterminate. A vanished candidate simply cannot belong to the
            // loader.
            if (!windowExists(loaderWindowHandle))
            {
                return BrowserPromptOwnerChainObservation.Indeterminate;
            }

            if (!windowExists(candidateWindowHandle))
            {
                return BrowserPromptOwnerChainObservation.NotLinked;
            }

            var loaderProcess = getWindowProcessId(loaderWindowHandle);
            var candidateProcess = getWindowProcessId(candidateWindowHandle);
            // A process id of zero or less means the lookup could not be read, so the answer stays
            // undecided. A readable but different process gives a definite NotLinked.
            if (loaderProcess <= 0 || candidateProcess <= 0)
            {
                return BrowserPromptOwnerChainObservation.Indeterminate;
            }

            if (loaderProcess != expectedProcessId || candidateProcess != expectedProcessId)
            {
                return BrowserPromptOwnerChainObservation.NotLinked;
            }

            // A HWND is proof of independence only if it is in the same
            // exact started loader process. Another process with the same
            // owner value or a reused HWND cannot prove inherited ownership.
            var visited = new HashSet<long> { candidateWindowHandle };
            // The candidate is seeded into visited so that an owner chain looping back to it is
            // caught as a cycle.
            var current = candidateWindowHandle;
            for (var hop = 0; hop < BrowserPromptOwnerChainMaxDepth; hop++)
            {
                var owner = getOwnerWindow(current);
                if (owner == 0)
                {
                    // GetWindow can race with a transient owner relationship.
                    // Revalidate both handles and their process identities once
                    // before treating end-of-chain as authoritative non-owner.
                    if (!windowExists(current)
                        || !windowExists(loaderWindowHandle)
                        || getWindowProcessId(current) != expectedProcessId
                        || getWindowProcessId(loaderWindowHandle) != expectedProcessId)
                    {
                        return BrowserPromptOwnerChainObservation.Indeterminate;
                    }

                    // The second lookup decides the outcome. A nonzero owner now continues the
                    // walk as usual. A second zero, after a second revalidation, is the only way a
                    // chain end becomes NotLinked.
                    owner = getOwnerWindow(current);
                    if (owner == 0)
                    {
                        if (!windowExists(current)
                            || !windowExists(loaderWindowHandle)
                            || getWindowProcessId(current) != expectedProcessId
                            || getWindowProcessId(loaderWindowHandle) != expectedProcessId)
                        {
                            return BrowserPromptOwnerChainObservation.Indeterminate;
                        }

                        return BrowserPromptOwnerChainObservation.NotLinked;
                    }
                }

                // A repeated owner (a cycle) or an owner that no longer exists makes the chain
                // unreadable. The result is then Indeterminate rather than NotLinked.
                if (!visited.Add(owner) || !windowExists(owner))
                {
                    return BrowserPromptOwnerChainObservation.Indeterminate;
                }

                var ownerProcess = getWindowProcessId(owner);
                if (ownerProcess <= 0)
                {
                    return BrowserPromptOwnerChainObservation.Indeterminate;
                }
                if (ownerProcess != expectedProcessId)
                {
                    return BrowserPromptOwnerChainObservation.NotLinked;
                }

                // The process match is checked before the handle comparison. So if the loader
                // handle is reported under another process at this point, the result is NotLinked.
                if (owner == loaderWindowHandle)
                {
                    return BrowserPromptOwnerChainObservation.ExactLoaderLinked;
                }

                current = owner;
            }
        }
        catch
        {
            // Any exception thrown by a delegate is treated as an unreadable chain.
            return BrowserPromptOwnerChainObservation.Indeterminate;
        }

        // Reached only after 8 hops without hitting either the loader or a chain end, so a deeper
        // chain is reported as Indeterminate.
        return BrowserPromptOwnerChainObservation.Indeterminate;
    }

    /// <summary>
    /// With no browser-hosted session, the result is a fresh launch. With zero responsive and some
    /// unresponsive hosts, a restart happens only if restart is marked safe and the
    /// full-unresponsive evidence holds; otherwise the session is preserved. Every other case falls
    /// to the loading-screen check.
    /// </summary>
    internal static GtsResumeFallbackAction DecideResumeFallback(GtsResumeSessionObservation observation)
    {
        if (!observation.HasBrowserHostedSession)
        {
            return GtsResumeFallbackAction.LaunchFresh;
        }

        if (observation.ResponsiveProcessCount == 0
            && observation.UnresponsiveProcessCount > 0)
        {
            return observation.CanSafelyRestartBrowserSession
                   && HasAffirmativeAllProcessUnresponsiveEvidence(observation)
                ? GtsResumeFallbackAction.RestartUnresponsiveSession
                : GtsResumeFallbackAction.PreserveUnownedUnresponsiveSession;
        }

        return observation.LoadingScreenVisible
            ? GtsResumeFallbackAction.RecoverLoadingScreen
            : GtsResumeFallbackAction.PreserveResponsiveUnknown;
    }

    /// <summary>
    /// A stuck Resume may be closed at the boundary only when exactly one usable
    /// expected identity matches the single observed sample, that identity is
    /// stable, restart is safe, no loading screen is visible, and every observed
    /// browser host is affirmatively unresponsive.
    /// </summary>
    internal static bool CanCloseUnresponsiveSessionAtBoundary(
        IReadOnlyCollection<GtsBrowserWindowIdentity> expectedIdentities,
        GtsResumeSessionObservation boundaryObservation)
    {
        // A null collection is treated as empty, which fails the count checks below.
        var expectedList = (expectedIdentities ?? Array.Empty<GtsBrowserWindowIdentity>()).ToArray();
        var expected = NormalizeSessionIdentities(expectedList);
        var observed = NormalizeSessionIdentities(boundaryObservation.SessionIdentities);
        // Counts distinct (process id, start time) pairs, so two window handles in one process
        // count as one process.
        var distinctProcesses = expected
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct()
            .Count();

        // SequenceEqual compares the normalized lists, so ordering and duplicates in either input
        // do not matter. Any extra or missing observed identity fails the check. SampleCount must
        // be exactly 1, so an observation aggregated from two or more polls fails.
        return expected.Count > 0
               && expected.All(identity => identity.IsUsable)
               && expected.Count == 1
               && distinctProcesses == 1
               && expected.SequenceEqual(observed)
               && boundaryObservation.SampleCount == 1
               && boundaryObservation.SessionIdentityStableAcrossSamples
               && boundaryObservation.CanSafelyRestartBrowserSession
               && !boundaryObservation.LoadingScreenVisible
               && HasAffirmativeAllProcessUnresponsiveEvidence(boundaryObservation);
    }

    /// <summary>
    /// Requires exactly one distinct expected identity and then delegates to the
    /// boundary predicate, so only that single identity can unlock the
    /// force-close path.
    /// </summary>
    internal static bool CanForceTerminateUnresponsiveSessionAtBoundary(
        IReadOnlyCollection<GtsBrowserWindowIdentity> expectedIdentities,
        GtsResumeSessionObservation boundaryObservation)
    {
        var expectedList = (expectedIdentities ?? Array.Empty<GtsBrowserWindowIdentity>()).ToArray();
        var expected = NormalizeSessionIdentities(expectedList);
        // Normalizing before the count check means duplicate entries of one identity still count
        // as a single identity.
        return expected.Count == 1
               && CanCloseUnresponsiveSessionAtBoundary(expected, boundaryObservation);
    }

    /// <summary>
    /// A verdict is conservatively advanced only after consecutive restart-safe
    /// polls. Responsive hosts and loading evidence still dominate aggregation.
    /// A fully unresponsive verdict also requires an exact same session identity
    /// set across all polled safe samples.
    /// </summary>
    internal static GtsResumeSessionObservation AggregateResumeSessionObservations(
        IReadOnlyList<GtsResumeSessionObservation> samples)
    {
        // An empty poll list yields a no-session observation: zero counts, no identities,
        // SampleCount 0 and the stability flag set. DecideResumeFallback then chooses LaunchFresh.
        if (samples.Count == 0)
        {
            return new GtsResumeSessionObservation(false, false, 0, 0, false, null, 0, samples.Count, null, true);
        }

        // The same no-session result applies when no poll saw a browser-hosted session. Here
        // SampleCount records how many polls were taken.
        if (samples.All(observation => !observation.HasBrowserHostedSession))
        {
            return new GtsResumeSessionObservation(
                false,
                false,
                0,
                0,
                false,
                null,
                0,
                samples.Count,
                null,
                true);
        }

        // Polls are scanned in order, stopping at the first one that shows a responsive host, or a
        // loading screen without full unresponsive evidence. For example, the polls [unresponsive,
        // responsive, unresponsive] return the second poll with SampleCount 2.
        for (var index = 0; index < samples.Count; index++)
        {
            var observation = samples[index];
            if (observation.ResponsiveProcessCount > 0
                || (observation.LoadingScreenVisible
                    && !HasAffirmativeAllProcessUnresponsiveEvidence(observation)))
            {
                // Identities, ownership and the highest unknown count are merged only from polls
                // up to the hit. A hit on the first poll counts as stable by itself.
                var bounded = samples.Take(index + 1).ToArray();
                return observation with
                {
                    SampleCount = index + 1,
                    SessionIdentities = CollectObservedIdentities(bounded),
                    UnknownProcessCount = bounded.Max(item => item.UnknownProcessCount),
                    OwnershipByIdentity = CollectObservedOwnership(bounded),
                    SessionIdentityStableAcrossSamples = index == 0 || HaveSameSessionIdentity(bounded)
                };
            }
        }

        // Reached only when no poll had a responsive host. The unresponsive verdict needs every
        // poll to carry full evidence. Restart stays safe only if every poll allowed it and the
        // identities matched across all polls.
        if (samples.All(HasAffirmativeAllProcessUnresponsiveEvidence))
        {
            var stableIdentity = HaveSameSessionIdentity(samples);
            // The last poll supplies the fields not overridden here, such as the process counts
            // and the loading flag.
            return samples[^1] with
            {
                CanSafelyRestartBrowserSession = samples.All(observation => observation.CanSafelyRestartBrowserSession)
                    && stableIdentity,
                SampleCount = samples.Count,
                SessionIdentities = CollectObservedIdentities(samples),
                OwnershipByIdentity = CollectObservedOwnership(samples),
                SessionIdentityStableAcrossSamples = stableIdentity
            };
        }

        // Mixed evidence ends here, for example a poll with an unknown-liveness process and no
        // loading screen. Both counts are reported as zero and restart is disabled, so
        // DecideResumeFallback yields PreserveResponsiveUnknown.
        return new GtsResumeSessionObservation(
            HasBrowserHostedSession: true,
            LoadingScreenVisible: false,
            ResponsiveProcessCount: 0,
            UnresponsiveProcessCount: 0,
            CanSafelyRestartBrowserSession: false,
            SessionIdentities: CollectObservedIdentities(samples),
            UnknownProcessCount: samples.Max(observation => observation.UnknownProcessCount),
            SampleCount: samples.Count,
            OwnershipByIdentity: CollectObservedOwnership(samples),
            SessionIdentityStableAcrossSamples: false);
    }

    /// <summary>
    /// Every distinct browser-hosted process identity (PID and start time) must
    /// be counted as unresponsive; any responsive, unknown, or empty session
    /// result fails.
    /// </summary>
    private static bool HasAffirmativeAllProcessUnresponsiveEvidence(GtsResumeSessionObservation observation)
    {
        var identities = NormalizeSessionIdentities(observation.SessionIdentities);
        var distinctProcesses = identities
            .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
            .Distinct()
            .Count();

        // Example: identities for PIDs 10 and 20, where 10 owns two windows, give 2 distinct
        // processes. The check then passes only with UnresponsiveProcessCount 2, no responsive
        // hosts and no unknown hosts. A count of 1 or 3 fails.
        return observation.HasBrowserHostedSession
               && distinctProcesses > 0
               && observation.ResponsiveProcessCount == 0
               && observation.UnknownProcessCount == 0
               && observation.UnresponsiveProcessCount == distinctProcesses;
    }

    /// <summary>
    /// Compares each poll's normalized identity list with the first poll's. An empty first list
    /// counts as unstable, so a session without identities cannot meet any stability requirement.
    /// </summary>
    private static bool HaveSameSessionIdentity(IReadOnlyList<GtsResumeSessionObservation> samples)
    {
        var expected = NormalizeSessionIdentities(samples[0].SessionIdentities);
        if (expected.Count == 0)
        {
            return false;
        }

        return samples.Skip(1).All(sample => expected.SequenceEqual(
            NormalizeSessionIdentities(sample.SessionIdentities)));
    }

    /// <summary>
    /// Sorting by process id, then start time, then window handle gives a canonical order.
    /// SequenceEqual therefore compares contents, not lookup order. Distinct relies on the identity
    /// type's own equality.
    /// </summary>
    private static IReadOnlyList<GtsBrowserWindowIdentity> NormalizeSessionIdentities(
        IReadOnlyList<GtsBrowserWindowIdentity> identities)
        => (identities ?? Array.Empty<GtsBrowserWindowIdentity>())
            .Distinct()
            .OrderBy(identity => identity.ProcessId)
            .ThenBy(identity => identity.ProcessStartedAtUtcTicks)
            .ThenBy(identity => identity.NativeWindowHandle)
            .ToArray();

    /// <summary>
    /// Builds the union of identities across polls in the same canonical order, treating a null
    /// list as empty.
    /// </summary>
    private static IReadOnlyList<GtsBrowserWindowIdentity> CollectObservedIdentities(
        IEnumerable<GtsResumeSessionObservation> samples)
        => samples
            .SelectMany(sample => sample.SessionIdentities ?? Array.Empty<GtsBrowserWindowIdentity>())
            .Distinct()
            .OrderBy(identity => identity.ProcessId)
            .ThenBy(identity => identity.ProcessStartedAtUtcTicks)
            .ThenBy(identity => identity.NativeWindowHandle)
            .ToArray();

    /// <summary>
    /// When polls disagree about one identity, the scope with the lower enum value wins, whatever
    /// the order of the polls. A null map is skipped.
    /// </summary>
    private static IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope> CollectObservedOwnership(
        IEnumerable<GtsResumeSessionObservation> samples)
    {
        var result = new Dictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>();
        foreach (var sample in samples)
        {
            if (sample.OwnershipByIdentity is null)
            {
                continue;
            }

            foreach (var (identity, scope) in sample.OwnershipByIdentity)
            {
                if (!result.TryGetValue(identity, out var existing) || scope < existing)
                {
                    result[identity] = scope;
                }
            }
        }

        return result;
    }
}

/// <summary>
/// The three-way result of the owner-chain walk. Indeterminate is kept apart from NotLinked so that
/// an unreadable chain is never mistaken for a proven non-link.
/// </summary>
internal enum BrowserPromptOwnerChainObservation
{
    NotLinked,
    ExactLoaderLinked,
    Indeterminate,
}

/// <summary>
/// The result of DecideObservedAutomationLiveness. Any liveness value not listed there maps to
/// PreserveIndeterminate.
/// </summary>
internal enum GtsObservedAutomationLivenessDisposition
{
    HandleReviewedState,
    RouteToUnresponsiveFallback,
    PreserveIndeterminate,
}
