using System.Windows.Threading;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

internal sealed record GtsResumeActionAuthority(
    GtsBrowserWindowIdentity Identity,
    GtsResumeAuthorizedOrigin Origin);

/// <summary>
/// Pure fail-closed policy for resume action authority. Authorization refusal
/// is indistinguishable from absence at the action boundary.
/// </summary>
internal static class GtsResumeActionScopePolicy
{
    internal static GtsResumeActionInventoryDecision DecideInventory(
        bool inventoryComplete,
        int authorizedSessionCount)
    {
        if (authorizedSessionCount < 0) {
            throw new ArgumentOutOfRangeException(nameof(authorizedSessionCount));
        }

        if (!inventoryComplete) {
            return GtsResumeActionInventoryDecision.RefuseIncompleteInventory;
        }

        // Two or more authorized sessions never select one; the reviewed transition is preserved
        // instead.
        return authorizedSessionCount switch
        {
            0 => GtsResumeActionInventoryDecision.NoAuthorizedSession,
            1 => GtsResumeActionInventoryDecision.AuthorizeSingleSession,
            _ => GtsResumeActionInventoryDecision.PreserveReviewedTransition
        };
    }

    internal static bool IsExactActionBoundaryMatch(
        GtsResumeActionAuthority expected,
        GtsBrowserWindowIdentity? observedIdentity,
        GtsResumeAuthorizedOrigin observedOrigin)
        => expected.Identity == observedIdentity && expected.Origin == observedOrigin;

    /// <summary>
    /// Coordinate, global keystroke and native input fallbacks are all refused while a resume
    /// action scope is active.
    /// </summary>
    internal static bool CanUseCoordinateLoginFallback(bool resumeActionScopeActive)
        => !resumeActionScopeActive;

    internal static bool CanUseGlobalLoginKeystroke(bool resumeActionScopeActive)
        => !resumeActionScopeActive;

    internal static bool CanUseNativeInputFallback(bool resumeActionScopeActive)
        => !resumeActionScopeActive;

    /// <summary>
    /// Both the automation id and one of two exact casings of the name must match; other casings
    /// are rejected.
    /// </summary>
    internal static bool IsReviewedForgeRockLoginButton(
        string? automationId,
        string? name)
        => string.Equals(automationId, "loginButton_0", StringComparison.Ordinal)
            && (string.Equals(name, "Log In", StringComparison.Ordinal)
                || string.Equals(name, "LOG IN", StringComparison.Ordinal));
}

internal sealed record GtsResumeDecisionIdentityReceipt(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle,
    GtsBrowserOwnershipScope? OwnershipScope);

/// <summary>
/// Monotonic one-way gate for a resume action-authority inventory sequence.
/// After an incomplete observation has been reviewed, no later complete
/// inventory can re-authorize that sequence to select a candidate.
/// </summary>
internal sealed class GtsResumeActionInventoryAuthorization
{
    /// <summary>
    /// Zero means still authorizable; once set to 1 it is never cleared.
    /// </summary>
    private int _invalidated;

    internal bool IsInvalidated => Volatile.Read(ref _invalidated) != 0;

    internal bool TryAuthorize(bool inventoryComplete, int authorizedSessionCount)
    {
        if (IsInvalidated) {
            return false;
        }

        // Every decision other than granting authority ends the sequence, including
        // an eventual no-candidate or already-materialized terminal observation.
        if (GtsResumeActionScopePolicy.DecideInventory(
                inventoryComplete,
                authorizedSessionCount)
            != GtsResumeActionInventoryDecision.AuthorizeSingleSession)
        {
            Interlocked.Exchange(ref _invalidated, 1);
            return false;
        }

        // An independent inventory request or callback may have cancelled this
        // gate while policy was evaluated. Its cancellation is not replaced.
        return !IsInvalidated;
    }
}

internal enum GtsResumeAuthorizedOrigin
{
    ConfiguredGts,
    SelrozoLogin,
    ApprovedHealthCheckResult,
}

internal enum GtsResumeActionInventoryDecision
{
    RefuseIncompleteInventory,
    NoAuthorizedSession,
    AuthorizeSingleSession,
    PreserveReviewedTransition,
}
