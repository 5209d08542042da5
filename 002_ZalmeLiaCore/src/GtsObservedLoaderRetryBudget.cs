/*
 * Tracks one adopted browser window identity and counts committed dispatch attempts against a
 * fixed maximum, all under one lock. ObserveLoader adopts the first usable identity. CanDispatch
 * and TryRecordCommittedDispatch admit an attempt only while the phase is Ready and the count is
 * below the maximum. A recorded dispatch moves the phase to HereCommittedPending,
 * TryMarkPromptCommitted advances it to PromptCommittedPending, and TryMarkReviewedResolution
 * returns it to Ready. ObserveCompleteInventory counts consecutive distinct inventories that lack
 * the identity, and reaching the required count clears everything.
 */
namespace ZalmeLia.Core;

/// <summary>
/// One-window observed-loader retry budget. A complete degradation refusal
/// through the exact same accepted browser identity is clean accountability.
/// </summary>
/// <remarks>
/// Two confirmed identity absences are required to eliminate the accepted
/// domain's authority to commit an attempt without disrupting a valid stable
/// cached identity.
/// </remarks>
internal sealed class GtsObservedLoaderRetryBudget
{
    /// <summary>
    /// The number of accepted absence inventories that clears the budget. Each must carry a new
    /// request ID and a strictly later timestamp than the last one counted.
    /// </summary>
    internal const int RequiredAbsenceInventories = 2;

    /// <summary>
    /// Fixed at construction. The constructor guarantees it is at least one.
    /// </summary>
    private readonly int _maximumCommittedAttempts;
    private readonly object _gate = new();

    /// <summary>
    /// Stays null until ObserveLoader adopts a usable identity, and returns to null only through
    /// ClearBudgetLocked.
    /// </summary>
    private GtsBrowserWindowIdentity? _identity;
    private int _committedAttempts;
    private int _confirmedAbsenceInventories;
    /// <summary>
    /// Together with the timestamp below, this records the last counted absence so that replayed or
    /// out-of-order inventories are not counted twice.
    /// </summary>
    private string? _lastAbsenceRequestId;
    private DateTimeOffset _lastAbsenceObservedAtUtc;
    private GtsObservedLoaderRetryPhase _phase = GtsObservedLoaderRetryPhase.Ready;

    internal GtsObservedLoaderRetryBudget(int maximumCommittedAttempts)
    {
        if (maximumCommittedAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumCommittedAttempts),
                maximumCommittedAttempts,
                "The loader retry budget must contain at least one attempt.");
        }

        _maximumCommittedAttempts = maximumCommittedAttempts;
    }

    internal GtsObservedLoaderRetryBudgetSnapshot ObserveCompleteInventory(
        string requestId,
        DateTimeOffset observedAtUtc,
        IReadOnlyCollection<GtsBrowserWindowIdentity> browserWindows)
    {
        ArgumentNullException.ThrowIfNull(browserWindows);

        lock (_gate) {
            // With no adopted identity there is nothing to prove absent, so any partial absence
            // count is discarded.
            if (_identity is null) {
                ResetAbsenceProofLocked();
                return SnapshotLocked();
            }

            // A sighting of the identity resets the count, so the required absences must be
            // consecutive with no sighting between them.
            if (browserWindows.Any(identity => identity == _identity)) {
                ResetAbsenceProofLocked();
                return SnapshotLocked();
            }

            // Blank, replayed or non-advancing inventories are ignored without resetting the
            // proof. After counting ("r1", t=10), both ("r1", t=20) and ("r2", t=10) return
            // unchanged.
            if (string.IsNullOrWhiteSpace(requestId)
                || observedAtUtc <= DateTimeOffset.MinValue
                || string.Equals(requestId, _lastAbsenceRequestId, StringComparison.Ordinal)
                || observedAtUtc <= _lastAbsenceObservedAtUtc)
            {
                return SnapshotLocked();
            }

            // Trace: identity A is adopted. Inventory r1 without A makes the count 1. A later r2
            // without A makes it 2, which is ≥ 2, so the identity becomes null, attempts 0 and the
            // phase Ready.
            _confirmedAbsenceInventories++;
            _lastAbsenceRequestId = requestId;
            _lastAbsenceObservedAtUtc = observedAtUtc;

            if (_confirmedAbsenceInventories >= RequiredAbsenceInventories) {
                ClearBudgetLocked();
            }

            return SnapshotLocked();
        }
    }

    internal GtsObservedLoaderRetryBudgetSnapshot ObserveLoader(
        GtsBrowserWindowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // An unusable identity is reported as a conflict and leaves all state untouched.
            if (!identity.IsUsable) {
                return SnapshotLocked(GtsObservedLoaderRetryBudgetDisposition.IdentityConflict);
            }

            if (_identity is null) {
                _identity = identity;
                _committedAttempts = 0;
                ResetAbsenceProofLocked();
                return SnapshotLocked();
            }

            // A different identity never replaces the adopted one. Only a full clear frees the
            // slot.
            if (_identity != identity) {
                return SnapshotLocked(GtsObservedLoaderRetryBudgetDisposition.IdentityConflict);
            }

            ResetAbsenceProofLocked();
            return SnapshotLocked();
        }
    }

    internal bool CanDispatch(GtsBrowserWindowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // The answer can go stale once the lock is released, which is why
            // TryRecordCommittedDispatch re-checks the same conditions itself.
            return identity.IsUsable
                && _identity == identity
                && _phase == GtsObservedLoaderRetryPhase.Ready
                && _committedAttempts < _maximumCommittedAttempts;
        }
    }

    internal bool TryRecordCommittedDispatch(
        GtsBrowserWindowIdentity identity,
        out int committedAttempt)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // On refusal, the out value is the current count without an increment.
            committedAttempt = _committedAttempts;
            if (!identity.IsUsable
                || _identity != identity
                || _phase != GtsObservedLoaderRetryPhase.Ready
                || _committedAttempts >= _maximumCommittedAttempts)
            {
                return false;
            }

            // With a maximum of 2, the first record makes the phase pending, and a second is
            // refused until TryMarkReviewedResolution restores Ready. Attempt 2 then commits, and
            // a third is refused until the budget is cleared.
            _committedAttempts++;
            _phase = GtsObservedLoaderRetryPhase.HereCommittedPending;
            committedAttempt = _committedAttempts;
            ResetAbsenceProofLocked();
            return true;
        }
    }

    /// <summary>
    /// Marks only the independently observed safe event. This transition is
    /// deliberately not inferred from HERE and deliberately does not return the
    /// retry authority to Ready.
    /// </summary>
    internal bool TryMarkPromptCommitted(GtsBrowserWindowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // Valid only from HereCommittedPending, so a second call for the same attempt fails.
            if (!identity.IsUsable
                || _identity != identity
                || _phase != GtsObservedLoaderRetryPhase.HereCommittedPending)
            {
                return false;
            }

            _phase = GtsObservedLoaderRetryPhase.PromptCommittedPending;
            ResetAbsenceProofLocked();
            return true;
        }
    }

    /// <summary>
    /// A complete, reviewed observation cleared the committed window. Only then
    /// may another attempt use the exhausted browser domain.
    /// </summary>
    internal bool TryMarkReviewedResolution(GtsBrowserWindowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // Either pending phase is accepted. The attempt count is not reset, so the maximum
            // still caps all attempts for this identity.
            if (!identity.IsUsable
                || _identity != identity
                || _phase == GtsObservedLoaderRetryPhase.Ready)
            {
                return false;
            }

            _phase = GtsObservedLoaderRetryPhase.Ready;
            ResetAbsenceProofLocked();
            return true;
        }
    }

    /// <summary>
    /// Releases an earlier proof only after a different exact owned browser
    /// identity has already been separately reviewed and accepted.
    /// </summary>
    internal bool TryClearForReviewedDestination(
        GtsBrowserWindowIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);

        lock (_gate) {
            // Unlike the other transitions, this checks neither IsUsable nor the phase. It also
            // resets the attempt count.
            if (_identity != identity) {
                return false;
            }

            ClearBudgetLocked();
            return true;
        }
    }

    internal GtsObservedLoaderRetryBudgetSnapshot Snapshot()
    {
        lock (_gate) {
            return SnapshotLocked();
        }
    }

    internal void ResetForTesting()
    {
        lock (_gate) {
            ClearBudgetLocked();
        }
    }

    private GtsObservedLoaderRetryBudgetSnapshot SnapshotLocked(
        GtsObservedLoaderRetryBudgetDisposition? disposition = null)
    {
        // An explicit disposition wins. Otherwise the result follows the count alone and ignores
        // the phase: with a maximum of 3, three attempts give DegradeExhausted, while one attempt
        // in a pending phase still reads Ready.
        var resolved = disposition
            ?? (_committedAttempts < _maximumCommittedAttempts
                ? GtsObservedLoaderRetryBudgetDisposition.Ready
                : GtsObservedLoaderRetryBudgetDisposition.DegradeExhausted);

        return new GtsObservedLoaderRetryBudgetSnapshot(
            _identity,
            _committedAttempts,
            _confirmedAbsenceInventories,
            resolved,
            _phase);
    }

    private void ClearBudgetLocked()
    {
        _identity = null;
        _committedAttempts = 0;
        _phase = GtsObservedLoaderRetryPhase.Ready;
        ResetAbsenceProofLocked();
    }

    /// <summary>
    /// MinValue lets any valid timestamp pass the later-than check. The check also rejects MinValue
    /// itself.
    /// </summary>
    private void ResetAbsenceProofLocked()
    {
        _confirmedAbsenceInventories = 0;
        _lastAbsenceRequestId = null;
        _lastAbsenceObservedAtUtc = DateTimeOffset.MinValue;
    }
}
