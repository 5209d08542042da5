namespace ZalmeLia.Core;

internal sealed record GtsLoaderStatusTrackerOptions(
    TimeSpan MinimumVisibleBeforeRecovery,
    TimeSpan StatusUnchangedBeforeRecovery,
    int RequiredStaticSamples,
    TimeSpan MarkerOnlyBeforeRecovery)
{
    /// <summary>
    /// Recovery waits for 20 seconds of visibility, 15 seconds with the status unchanged, and 3
    /// static samples. A screen showing only the marker needs just 12 seconds.
    /// </summary>
    internal static GtsLoaderStatusTrackerOptions Default { get; } = new(
        MinimumVisibleBeforeRecovery: TimeSpan.FromSeconds(20),
        StatusUnchangedBeforeRecovery: TimeSpan.FromSeconds(15),
        RequiredStaticSamples: 3,
        MarkerOnlyBeforeRecovery: TimeSpan.FromSeconds(12));

    /// <summary>
    /// Rejects zero and negative budgets. With a zero duration or sample count, a loading screen
    /// could qualify for recovery on its first sight.
    /// </summary>
    internal void Validate()
    {
        if (MinimumVisibleBeforeRecovery <= TimeSpan.Zero ||
            StatusUnchangedBeforeRecovery <= TimeSpan.Zero ||
            RequiredStaticSamples <= 0 ||
            MarkerOnlyBeforeRecovery <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(GtsLoaderStatusTrackerOptions), "Loader status tracking budgets and sample counts must be positive.");
        }
    }
}

/// <summary>
/// Result of one loader check, with its disposition plus the timing and counts behind it.
/// </summary>
internal sealed record GtsLoaderStatusEvaluation(
    GtsLoaderStatusDisposition Disposition,
    string? SessionKey,
    string? ObservedStatus,
    string? LastAuthoritativeStatus,
    DateTimeOffset FirstObservedAtUtc,
    DateTimeOffset LastAuthoritativeChangeAtUtc,
    TimeSpan VisibleFor,
    TimeSpan StatusUnchangedFor,
    int AuthoritativeStatusChangeCount,
    int ConsecutiveStaticSamples,
    bool BindingReset,
    bool IsAuthoritativeStatus);

internal enum GtsLoaderStatusDisposition
{
    Initializing,
    StatusUpdating,
    Stabilizing,
    RecoveryAllowed,
    Indeterminate,
}
