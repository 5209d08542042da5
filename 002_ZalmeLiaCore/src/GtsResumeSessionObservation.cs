/*
 * Snapshot of a browser-hosted session used for resume decisions, combining process responsiveness
 * counts with optional per-window identities and ownership; SessionProcessIdentities collapses
 * those identities into a set of process id and start-tick pairs, which is empty when no
 * identities were given.
 */
namespace ZalmeLia.Core;

internal sealed record GtsResumeSessionObservation(
    bool HasBrowserHostedSession,
    bool LoadingScreenVisible,
    int ResponsiveProcessCount,
    int UnresponsiveProcessCount,
    bool CanSafelyRestartBrowserSession,
    IReadOnlyList<GtsBrowserWindowIdentity>? SessionIdentities = null,
    int UnknownProcessCount = 0,
    int SampleCount = 1,
    IReadOnlyDictionary<GtsBrowserWindowIdentity, GtsBrowserOwnershipScope>? OwnershipByIdentity = null,
    bool SessionIdentityStableAcrossSamples = true)
{
    /// <summary>Each observed browser process as its id paired with its start ticks.</summary>
    internal IReadOnlySet<KeyValuePair<int, long>> SessionProcessIdentities =>
        (SessionIdentities ?? []).Select(identity => new KeyValuePair<int, long>(identity.ProcessId, identity.ProcessStartedAtUtcTicks)).ToHashSet();
}
