/*
 * Classifies one observation response against an expected progress kind without storing anything.
 * It returns a disposition and, once a single matching window is found, that window. The checks
 * run in a fixed order: response-level completeness, then the window count, then the window's
 * origin, tab and screen flags, and finally its liveness.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Pure classifier for the exact complete-inventory request already performed
/// after a successful reload. It cannot dispatch actions or mutate state.
/// </summary>
internal static class GtsObservedProgressPolicy
{
    /// <summary>
    /// Returns Indeterminate for any expected kind other than VehicleConnection or HealthCheck; window
    /// is set only once exactly one candidate is found.
    /// </summary>
    internal static GtsObservedProgressCandidateDisposition Classify(
        GtsObservationResponse response,
        GtsObservedProgressKind expectedKind,
        out GtsObservationWindow? window)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Clearing the window first means every early return before a unique match leaves it null.
        window = null;
        if (expectedKind is not GtsObservedProgressKind.VehicleConnection
            and not GtsObservedProgressKind.HealthCheck)
        {
            return GtsObservedProgressCandidateDisposition.Indeterminate;
        }

        // All four flags must hold. Any one failing, or any window of Indeterminate kind, makes
        // the whole result Indeterminate.
        var successfulCompleteInventory = response.Outcome == GtsObservationOutcome.Complete
            && response.InventoryComplete
            && response.TraversalComplete
            && !response.Truncated;
        if (!successfulCompleteInventory
            || response.Windows.Any(candidate =>
                candidate.ProgressKind == GtsObservedProgressKind.Indeterminate))
        {
            return GtsObservedProgressCandidateDisposition.Indeterminate;
        }

        var matches = response.Windows
            .Where(candidate => candidate.ProgressKind == expectedKind)
            .ToArray();
        // NotObserved is reachable only after the response has passed every completeness check.
        if (matches.Length == 0) {
            return GtsObservedProgressCandidateDisposition.NotObserved;
        }

        // The response must contain exactly one window in total. One matching window plus one
        // window of another kind still gives Indeterminate.
        if (matches.Length != 1 || response.Windows.Count != 1) {
            return GtsObservedProgressCandidateDisposition.Indeterminate;
        }

        var candidateWindow = matches[0];
        // The window is set before the origin and tab checks, so a caller can receive it together
        // with an Indeterminate result.
        window = candidateWindow;
        if (candidateWindow.Origin != GtsObservedOrigin.ConfiguredGts
            || !candidateWindow.HasExactlyOneBrowserTab
            || candidateWindow.ScreenAmbiguous) {
            return GtsObservedProgressCandidateDisposition.Indeterminate;
        }

        // Any liveness other than Responsive or Unresponsive falls through to Indeterminate.
        return candidateWindow.Liveness switch {
            GtsObservedProcessLiveness.Responsive =>
                GtsObservedProgressCandidateDisposition.ReviewedResponsive,
            GtsObservedProcessLiveness.Unresponsive =>
                GtsObservedProgressCandidateDisposition.ReviewedUnresponsive,
            _ => GtsObservedProgressCandidateDisposition.Indeterminate,
        };
    }
}

internal enum GtsObservedProgressCandidateDisposition
{
    NotObserved,
    Indeterminate,
    ReviewedResponsive,
    ReviewedUnresponsive,
}
