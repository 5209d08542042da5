/*
 * Classifies a stream of loader status samples for one session at a time and returns a disposition
 * that says whether recovery may proceed. Observe is the only entry point. It returns
 * Indeterminate for malformed or out-of-order samples and restarts all counters when the session
 * key changes. Otherwise it either records a new authoritative status or counts a static sample,
 * then checks elapsed-time and sample-count thresholds from the options. All fields are shared
 * per-session state, so samples for a session must arrive in non-decreasing time order.
 */
using System;

namespace ZalmeLia.Core;

/// <summary>
/// Tracks loader status observations per session and decides when recovery is allowed.
/// </summary>
internal sealed class GtsLoaderStatusTracker
{
    /// <summary>
    /// Marker for an unreadable status; it is never stored as authoritative, so it counts as a
    /// static sample instead of restarting the unchanged window.
    /// </summary>
    internal const string StatusUnavailable = "loader-status-unavailable";

    private readonly GtsLoaderStatusTrackerOptions _options;

    private string? _sessionKey;
    private string? _lastAuthoritativeStatus;
    private DateTimeOffset _firstObservedAtUtc;
    private DateTimeOffset _lastAuthoritativeChangeAtUtc;
    private DateTimeOffset _lastSampleAtUtc;
    private int _authoritativeStatusChangeCount;
    private int _consecutiveStaticSamples;

    internal GtsLoaderStatusTracker(GtsLoaderStatusTrackerOptions? options = null)
    {
        _options = options ?? GtsLoaderStatusTrackerOptions.Default;
        // Options are validated once here, so Observe reads the thresholds without checking them
        // again.
        _options.Validate();
    }

    internal bool HasActiveSession => _sessionKey is not null;

    /// <summary>
    /// Records one complete run-level status observation and decides whether the automation
    /// loop can resume. The caller remains responsible for interval timing.
    /// </summary>
    internal GtsLoaderStatusEvaluation Observe(
        string sessionKey,
        string observedStatus,
        DateTimeOffset observedAtUtc)
    {
        // Offsets other than zero are rejected rather than converted, which keeps every
        // elapsed-time subtraction between UTC instants; rejected samples leave state untouched.
        if (string.IsNullOrWhiteSpace(sessionKey)
            || string.IsNullOrWhiteSpace(observedStatus)
            || observedAtUtc.Offset != TimeSpan.Zero)
        {
            return CreateIndeterminate(sessionKey ?? string.Empty, observedStatus ?? string.Empty, observedAtUtc);
        }

        var isNewSession = !string.Equals(_sessionKey, sessionKey, StringComparison.Ordinal);
        if (isNewSession)
        {
            // A changed key discards all progress from the previous session, so alternating
            // between two keys never builds up static samples.
            Reset(sessionKey, observedAtUtc);
        }
        else if (observedAtUtc < _lastSampleAtUtc)
        {
            // An earlier timestamp in the same session would yield negative elapsed times, so it
            // is reported without touching state.
            return CreateIndeterminate(sessionKey, observedStatus, observedAtUtc);
        }

        _lastSampleAtUtc = observedAtUtc;

        var isAuthoritative = !string.Equals(observedStatus, StatusUnavailable, StringComparison.Ordinal);
        GtsLoaderStatusDisposition disposition;

        if (isAuthoritative && !string.Equals(_lastAuthoritativeStatus, observedStatus, StringComparison.Ordinal))
        {
            _lastAuthoritativeStatus = observedStatus;
            _lastAuthoritativeChangeAtUtc = observedAtUtc;
            _authoritativeStatusChangeCount++;
            _consecutiveStaticSamples = 0;
            // Only a status seen on the session's first sample is Initializing; a first real
            // status that follows earlier unavailable samples in the same session is
            // StatusUpdating.
            disposition = _authoritativeStatusChangeCount == 1 && isNewSession
                ? GtsLoaderStatusDisposition.Initializing
                : GtsLoaderStatusDisposition.StatusUpdating;
        }
        else
        {
            _consecutiveStaticSamples++;
            var visibleElapsed = observedAtUtc - _firstObservedAtUtc;
            var statusElapsed = observedAtUtc - _lastAuthoritativeChangeAtUtc;
            // Until a real status has been seen, both windows use MarkerOnlyBeforeRecovery, and
            // since the change time still equals the first-seen time, both elapsed values are
            // equal.
            var hasNoAuthoritativeChange = _authoritativeStatusChangeCount == 0;
            var visibilityRequired = hasNoAuthoritativeChange
                ? _options.MarkerOnlyBeforeRecovery
                : _options.MinimumVisibleBeforeRecovery;
            var minimumUnchangedRequired = hasNoAuthoritativeChange
                ? _options.MarkerOnlyBeforeRecovery
                : _options.StatusUnchangedBeforeRecovery;
            // For example, if the status changes at t=0 and repeats at t=10s, 20s and 40s, with a
            // 30s unchanged window and three required samples, the third repeat gives three static
            // samples and 40s ≥ 30s, so recovery is allowed once the visibility window is also
            // met.
            var canRecover =
                visibleElapsed >= visibilityRequired
                && statusElapsed >= minimumUnchangedRequired
                && _consecutiveStaticSamples >= _options.RequiredStaticSamples;

            disposition = canRecover
                ? GtsLoaderStatusDisposition.RecoveryAllowed
                : isNewSession
                    ? GtsLoaderStatusDisposition.Initializing
                    : GtsLoaderStatusDisposition.Stabilizing;
        }

        return new GtsLoaderStatusEvaluation(
            disposition,
            sessionKey,
            observedStatus,
            _lastAuthoritativeStatus,
            _firstObservedAtUtc,
            _lastAuthoritativeChangeAtUtc,
            observedAtUtc - _firstObservedAtUtc,
            observedAtUtc - _lastAuthoritativeChangeAtUtc,
            _authoritativeStatusChangeCount,
            _consecutiveStaticSamples,
            isNewSession,
            isAuthoritative);
    }

    /// <summary>
    /// Clearing the key makes the next Observe start a new session, even when it passes the same
    /// key again.
    /// </summary>
    internal void Reset()
    {
        _sessionKey = null;
        _lastAuthoritativeStatus = null;
        _firstObservedAtUtc = default;
        _lastAuthoritativeChangeAtUtc = default;
        _lastSampleAtUtc = default;
        _authoritativeStatusChangeCount = 0;
        _consecutiveStaticSamples = 0;
    }

    private void Reset(string sessionKey, DateTimeOffset observedAtUtc)
    {
        _sessionKey = sessionKey;
        _lastAuthoritativeStatus = null;
        _firstObservedAtUtc = observedAtUtc;
        _lastAuthoritativeChangeAtUtc = observedAtUtc;
        _lastSampleAtUtc = observedAtUtc;
        _authoritativeStatusChangeCount = 0;
        _consecutiveStaticSamples = 0;
    }

    private GtsLoaderStatusEvaluation CreateIndeterminate(
        string sessionKey,
        string observedStatus,
        DateTimeOffset observedAtUtc)
    {
        // Indeterminate results report zero elapsed times and are never marked as a reset or as
        // authoritative.
        return new GtsLoaderStatusEvaluation(
            GtsLoaderStatusDisposition.Indeterminate,
            sessionKey,
            observedStatus,
            _lastAuthoritativeStatus,
            _firstObservedAtUtc,
            _lastAuthoritativeChangeAtUtc,
            TimeSpan.Zero,
            TimeSpan.Zero,
            _authoritativeStatusChangeCount,
            _consecutiveStaticSamples,
            BindingReset: false,
            IsAuthoritativeStatus: false);
    }
}
