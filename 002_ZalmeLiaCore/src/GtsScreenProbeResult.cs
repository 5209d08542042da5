namespace ZalmeLia.Core;

/// <summary>
/// A ranked fingerprint match. Matching records why a contract was selected without
/// forcing action modules to know about probing internals.
/// </summary>
public sealed record GtsScreenProbeMatch(
    GtsWorkflowScreen Screen,
    string ContractName,
    int Score,
    IReadOnlyList<string> MatchedSignals);

/// <summary>
/// Screen-probe result. The ordered <see cref="Matches"/> list allows ties between the
/// two best matches to be reported as ambiguous.
/// </summary>
public sealed record GtsScreenProbeResult(IReadOnlyList<GtsScreenProbeMatch> Matches)
{
    /// <summary>
    /// Assumes Matches is already sorted by descending score; the list is not sorted here. Empty
    /// lists give null.
    /// </summary>
    public GtsScreenProbeMatch? Best => Matches.FirstOrDefault();

    /// <summary>
    /// Only the top two scores are compared; equal top scores, for example 5 and 5, make the result
    /// ambiguous.
    /// </summary>
    public bool IsAmbiguous => Matches.Count > 1 && Matches[0].Score == Matches[1].Score;

    /// <summary>
    /// Both an empty match list and a tie collapse to Unknown.
    /// </summary>
    public GtsWorkflowScreen BestScreenOrUnknown =>
        Best is not null && !IsAmbiguous
            ? Best.Screen
            : GtsWorkflowScreen.Unknown;
}
