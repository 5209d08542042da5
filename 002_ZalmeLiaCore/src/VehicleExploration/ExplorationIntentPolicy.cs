namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Decides what a classified exploration intent may do. Unknown intents are denied as
/// unclassified, mutating intents without a matching reviewed contract as missing review, and
/// routine reads or navigation are allowed only for a live GTS source; for a mock or unknown
/// source they are recorded as classified only, because nothing is dispatched there.
/// </summary>
public sealed class ExplorationIntentPolicy
{
    private readonly ExplorationIntentClassifier _classifier;

    public ExplorationIntentPolicy(ExplorationIntentClassifier? classifier = null)
    {
        _classifier = classifier ?? new ExplorationIntentClassifier();
    }

    /// <summary>The intents whose dispatch needs a matching entry in ExplorationReviewedContracts.</summary>
    public static bool RequiresReviewedContract(ExplorationSemanticIntent intent) =>
        IsReviewedLocalEvidenceIntent(intent) || intent == ExplorationSemanticIntent.PassiveReadKeepAlive;

    /// <summary>The reviewed saves that must be proven by a new local artifact receipt.</summary>
    public static bool IsReviewedLocalEvidenceIntent(ExplorationSemanticIntent intent) => intent
        is ExplorationSemanticIntent.SaveReviewedDtcEvidence
        or ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence
        or ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot
        or ExplorationSemanticIntent.SaveReviewedCanBusEvidence;

    /// <summary>Classifies the request's control and decides on the resulting intent.</summary>
    public ExplorationActionDecision Evaluate(ExplorationActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var classification = _classifier.Classify(request);
        return Evaluate(request.Screen, classification.Intent, request.NavigationOrigin, classification.RuleId,
            request.ScreenContractId, request.IdleDuration, request.Source, request.ControlLabel);
    }

    public ExplorationActionDecision Evaluate(
        ExplorationScreen screen,
        ExplorationSemanticIntent intent,
        ExplorationNavigationOrigin origin,
        string ruleId,
        string? screenContractId = null,
        TimeSpan? idleDuration = null,
        ExplorationSource source = ExplorationSource.Unknown,
        string? controlLabel = null)
    {
        if (intent == ExplorationSemanticIntent.Unknown)
        {
            return new(intent, ExplorationActionDisposition.DeniedUnclassified, ruleId,
                "The control matched no reviewed intent and is denied by default.");
        }

        var live = source is ExplorationSource.GtsUia or ExplorationSource.GtsCdp or ExplorationSource.LiveGts or ExplorationSource.OfflineGtsBackup;
        var allowed = live ? ExplorationActionDisposition.RoutineReadAllowed : ExplorationActionDisposition.ClassifiedOnly;
        if (RequiresReviewedContract(intent))
        {
            return ExplorationReviewedContracts.Matches(screenContractId, intent, screen, source, controlLabel ?? string.Empty)
                ? new(intent, allowed, ruleId, $"Reviewed contract '{screenContractId}' matched {intent} on {screen} ({source}).")
                : new(intent, ExplorationActionDisposition.DeniedMissingReview, ruleId,
                    $"{intent} needs a dispatch-enabled reviewed contract for this screen, source and label.");
        }

        // The enum lists routine reads and navigation from CaptureVisibleData to OpenAutoemateArtifact.
        if (intent is < ExplorationSemanticIntent.CaptureVisibleData or > ExplorationSemanticIntent.OpenAutoemateArtifact)
        {
            return new(intent, ExplorationActionDisposition.DeniedMissingReview, ruleId,
                $"{intent} can change vehicle or tool state and has no reviewed contract; it is never dispatched.");
        }

        return new(intent, allowed, ruleId, live
            ? $"{intent} is a routine read or navigation from {origin}."
            : $"{intent} is classified only; a {source} source has no session to dispatch into.");
    }
}
