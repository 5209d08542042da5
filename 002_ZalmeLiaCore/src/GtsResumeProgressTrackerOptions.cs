namespace ZalmeLia.Core;

/// <summary>
/// Time limits for how long a screen may stay unchanged before the wait is judged stalled, plus the
/// tolerance for missed observations.
/// </summary>
internal sealed record GtsResumeProgressTrackerOptions(
    TimeSpan HealthCheckStaticBudget,
    TimeSpan VehicleConnectionStaticBudget,
    TimeSpan ObservationDropoutBudget,
    int MaxConsecutiveObservationDropouts)
{
    /// <summary>
    /// With the default of 3, a fourth missed observation in a row goes past the allowance.
    /// </summary>
    internal const int DefaultMaxConsecutiveObservationDropouts = 3;

    internal static readonly TimeSpan DefaultHealthCheckStaticBudget =
        TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan DefaultVehicleConnectionStaticBudget =
        TimeSpan.FromMinutes(2);
    internal static readonly TimeSpan DefaultObservationDropoutBudget =
        TimeSpan.FromSeconds(3);

    internal static GtsResumeProgressTrackerOptions Default { get; } = new(
        DefaultHealthCheckStaticBudget,
        DefaultVehicleConnectionStaticBudget,
        DefaultObservationDropoutBudget,
        DefaultMaxConsecutiveObservationDropouts);

    /// <summary>
    /// Every budget must be strictly positive and the dropout count must be at least 1; a zero
    /// value would make the first observation already exceed its limit.
    /// </summary>
    internal void Validate()
    {
        if (HealthCheckStaticBudget <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(HealthCheckStaticBudget),
                HealthCheckStaticBudget,
                "The Health Check static budget must be positive.");
        }

        if (VehicleConnectionStaticBudget <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(VehicleConnectionStaticBudget),
                VehicleConnectionStaticBudget,
                "The Vehicle Connection static budget must be positive.");
        }

        if (ObservationDropoutBudget <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(ObservationDropoutBudget),
                ObservationDropoutBudget,
                "The observation-dropout budget must be positive.");
        }

        if (MaxConsecutiveObservationDropouts <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaxConsecutiveObservationDropouts),
                MaxConsecutiveObservationDropouts,
                "At least one bounded observation dropout must be allowed.");
        }
    }
}

internal sealed record GtsResumeProgressObservation(
    GtsResumeProgressStateKind StateKind,
    string? SessionKey,
    string? SignatureKey,
    string? ProgressText,
    DateTimeOffset ObservedAtUtc);

/// <summary>
/// The verdict for one observation, keeping the binding keys and timing so the caller can see why a
/// wait was kept or abandoned.
/// </summary>
internal sealed record GtsResumeProgressEvaluation(
    GtsResumeProgressDisposition Disposition,
    GtsResumeProgressStateKind? StateKind,
    string? SessionKey,
    string? SignatureKey,
    DateTimeOffset ObservedAtUtc,
    DateTimeOffset? FirstObservedAtUtc,
    DateTimeOffset? LastAdvancedAtUtc,
    TimeSpan StaticDuration,
    int? CurrentSystem,
    int? TotalSystems,
    int ConsecutiveObservationDropouts,
    bool BindingReset,
    bool ObservationDropoutPreserved,
    string Reason);

internal enum GtsResumeProgressStateKind
{
    HealthCheck,
    VehicleConnection,
}

internal enum GtsResumeProgressDisposition
{
    Advanced,
    StaticWithinBudget,
    Stalled,
    Indeterminate,
}
