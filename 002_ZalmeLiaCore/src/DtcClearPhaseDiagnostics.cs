using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

internal enum DtcClearObservationStage
{
    Authority,
    Destination,
}

/// <summary>What one DTC Clear phase observation proved, as journaled beside the receipt.</summary>
internal sealed record DtcClearPhaseEvaluation(
    DtcClearObservationStage Stage,
    bool RefreshRequested,
    bool ObservationBound,
    bool ClearConfirmationDispatched,
    bool ClearCompletionVerified,
    DtcClearRefreshChoice RefreshChoice,
    bool ScanTransitionObserved,
    bool DestinationHeaderVerified,
    DtcClearDestination Destination,
    bool Complete);

internal static class DtcClearPhaseDiagnostics
{
    internal static DtcClearPhaseEvaluation Evaluate(
        DtcClearPhaseReceipt receipt,
        bool refreshRequested,
        DtcClearObservationStage stage,
        GtsObservationResponse? response,
        DtcClearDestinationObservation? destination,
        GtsObservationResponse? scanTransition,
        bool legacyCompletionAccepted)
        => new(
            stage,
            refreshRequested,
            response is not null && DtcClearPhasePolicy.IsBoundObservation(response, receipt.Session),
            receipt.ClearConfirmationDispatched,
            receipt.ClearCompletionVerified,
            receipt.RefreshChoice,
            scanTransition is not null && DtcClearPhasePolicy.IsScanTransition(receipt, scanTransition),
            destination?.HeaderVerified == true,
            receipt.Destination,
            // A requested refresh on the legacy profile also needs its accepted completion answer.
            receipt.IsCompleteFor(refreshRequested)
                && (!refreshRequested
                    || legacyCompletionAccepted
                    || GtsVersionPolicy.Select(receipt.GtsRelease) != GtsWorkflowProfile.LegacyThrough20260300102));

    internal static string Message(DtcClearPhaseEvaluation evaluation)
        => $"DTC Clear {evaluation.Stage}: confirmation {(evaluation.ClearConfirmationDispatched ? "sent" : "not sent")}, "
            + $"completion {(evaluation.ClearCompletionVerified ? "verified" : "not verified")}, "
            + $"refresh answer {evaluation.RefreshChoice}, destination {evaluation.Destination}"
            + (evaluation.Complete ? "; phase verified." : ".");
}

internal sealed record DtcClearWaitEvaluation(bool ReportProgress, bool ShouldStop, string? StopReason);

/// <summary>
/// Watches the evaluations of one DTC Clear wait: progress is reported when the evaluation changes
/// and otherwise every ProgressInterval; the wait stops once the refresh prompt was answered
/// against the requested mode, since no later observation can verify the phase then.
/// </summary>
internal sealed class DtcClearWaitMonitor
{
    internal static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(30);
    private DtcClearPhaseEvaluation? _last;
    private TimeSpan _lastReportedAt;

    internal DtcClearWaitEvaluation Observe(TimeSpan elapsed, DtcClearPhaseEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        var requestedChoice = evaluation.RefreshRequested ? DtcClearRefreshChoice.Refresh : DtcClearRefreshChoice.Decline;
        if (evaluation.RefreshChoice is DtcClearRefreshChoice.Refresh or DtcClearRefreshChoice.Decline
            && evaluation.RefreshChoice != requestedChoice)
        {
            return new(true, true,
                $"The post-clear refresh prompt was answered {evaluation.RefreshChoice}, but this workflow requested {requestedChoice}; the DTC Clear phase cannot be verified and is preserved for manual review.");
        }

        // The stage alternates within one pass, so it alone is no change worth reporting.
        var state = evaluation with { Stage = default };
        var report = state != _last || elapsed - _lastReportedAt >= ProgressInterval;
        _last = state;
        if (report)
        {
            _lastReportedAt = elapsed;
        }

        return new(report, false, null);
    }
}
