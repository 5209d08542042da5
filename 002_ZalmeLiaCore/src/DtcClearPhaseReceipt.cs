/*
 * Records the evidence from a DTC-clear phase and decides whether it proves a finished run, either
 * with the health check refreshed or with the refresh declined. Both computed flags delegate to
 * IsCompleteFor, which requires UTC timestamps in strict order: clear confirmation, then the
 * refresh response or legacy proof, then the scan transition when refreshed, then destination
 * verification. The refresh choice and destination must also match the requested outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed record DtcClearPhaseReceipt(
    Guid RunId,
    bool ClearConfirmationDispatched,
    bool ClearCompletionVerified,
    DtcClearRefreshChoice RefreshChoice,
    bool RefreshResponseDispatched,
    DtcClearDestination Destination,
    DtcClearSessionBinding Session,
    string VehicleVin,
    DateTimeOffset? DestinationVerifiedAtUtc)
{
    public DateTimeOffset? ClearConfirmationDispatchedAtUtc { get; init; }

    /// <summary>
    /// Proof that the scan transition was verified without an explicit refresh response. It is
    /// accepted only for an automatic refresh on a legacy GTS release profile.
    /// </summary>
    public bool LegacyScanTransitionVerified { get; init; }

    public DateTimeOffset? RefreshResponseDispatchedAtUtc { get; init; }
    public DateTimeOffset? ScanTransitionObservedAtUtc { get; init; }

    /// <summary>
    /// GTS release used to select the workflow profile for the legacy refresh proof.
    /// </summary>
    public string? GtsRelease { get; init; }

    public bool PostClearScanCompleted => IsCompleteFor(refreshRequested: true);
    public bool RefreshDeclinedVerified => IsCompleteFor(refreshRequested: false);

    /// <summary>
    /// A declined run must carry no scan transition and no legacy proof, and the legacy branch is
    /// open only when a refresh was requested.
    /// </summary>
    public bool IsCompleteFor(bool refreshRequested) =>
        RunId != Guid.Empty
        && ClearConfirmationDispatched
        && ClearCompletionVerified
        && Session is { IsValid: true }
        && IsFullVin(VehicleVin)
        && DestinationVerifiedAtUtc is
        {
            // A zero offset demands a UTC value, and positive ticks rule out the default
            // timestamp.
            Offset: { Ticks: 0L },
            Ticks: > 0L
        } destinationVerified
        && destinationVerified <= DateTimeOffset.UtcNow
        && ClearConfirmationDispatchedAtUtc is
        {
            Offset: { Ticks: 0L },
            Ticks: > 0L
        } confirmationDispatched
        && confirmationDispatched < destinationVerified
        && ((RefreshResponseDispatched
                && !LegacyScanTransitionVerified
                && RefreshResponseDispatchedAtUtc is
                {
                    // Only UTC is checked here, because being later than the confirmation already
                    // keeps this timestamp positive.
                    Offset: { Ticks: 0L }
                } refreshResponseDispatched
                && refreshResponseDispatched > confirmationDispatched
                && refreshResponseDispatched < destinationVerified
                && RefreshChoice == (refreshRequested
                    ? DtcClearRefreshChoice.Refresh
                    : DtcClearRefreshChoice.Decline))
            || (refreshRequested
                && !RefreshResponseDispatched
                && RefreshChoice == DtcClearRefreshChoice.LegacyAutomaticRefresh
                && RefreshResponseDispatchedAtUtc is null
                && LegacyScanTransitionVerified
                && GtsVersionPolicy.Select(GtsRelease) == GtsWorkflowProfile.LegacyThrough20260300102))
        && (refreshRequested
            || ScanTransitionObservedAtUtc is null
            && !LegacyScanTransitionVerified)
        && (!refreshRequested
            || ScanTransitionObservedAtUtc is
            {
                // On the legacy branch RefreshResponseDispatchedAtUtc is null, so the scan
                // transition must follow the clear confirmation instead of a refresh response.
                Offset: { Ticks: 0L }
            } scanTransitionObserved
            && scanTransitionObserved > RefreshResponseDispatchedAtUtc.GetValueOrDefault(confirmationDispatched)
            && scanTransitionObserved < destinationVerified)
        && Destination == (refreshRequested
            ? DtcClearDestination.RefreshedHealthCheckResult
            : DtcClearDestination.DeclinedHealthCheckResult);

    /// <summary>
    /// Accepts exactly 17 characters drawn from digits and uppercase A to Z other than I, O and Q,
    /// so lowercase letters or a 16-character value fail.
    /// </summary>
    internal static bool IsFullVin(string? value) =>
        value is { Length: 17 }
        && value.All(character =>
            character is >= '0' and <= '9'
            or >= 'A' and <= 'Z'
            and not ('I' or 'O' or 'Q'));
}

/// <summary>The answer given to the post-clear refresh prompt.</summary>
public enum DtcClearRefreshChoice
{
    /// <summary>
    /// This is the default value, and IsCompleteFor never accepts it.
    /// </summary>
    Unresolved,
    Refresh,
    Decline,
    LegacyAutomaticRefresh,
}

public enum DtcClearDestination
{
    /// <summary>
    /// This is the default value, so a receipt that has no verified destination is never complete.
    /// </summary>
    Unverified,
    RefreshedHealthCheckResult,
    DeclinedHealthCheckResult,
}
