/*
 * Holds at most one live OTP request and brokers a fresh phone-delivered code for it, with every
 * state change taken under a single lock. PrepareForCodeAsync and TryGetLatestCodeAsync go through
 * Activate, which binds or reuses the active request and may return a debounced notification that
 * is raised through CodeRequested after the lock is released. Phone replies arrive through
 * MarkPhoneReady, which completes the request's Ready task, and SubmitCode, which buffers a code.
 * TryGetLatestCodeAsync hands a buffered code out once and closes the request, and
 * CompleteCodeRequest closes it explicitly. Expiry is applied lazily against the injected clock,
 * and closed ids stay blocked until their own expiry.
 */
namespace ZalmeLia.Core.Mobile;

/// <summary>
/// Activates a request and then waits for an explicit phone readiness/code response.
/// </summary>
public sealed class RelayMfaCodeProvider : IMfaCodeProvider, IMfaCodeRequestCoordinator
{
    /// <summary>
    /// Used when the request has no expiry, so a RequestedAt of 10:00 gives an ExpiresAt of 10:05.
    /// </summary>
    private static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum gap between notifications for one active request: after a notification at 10:00:00,
    /// a call at 10:00:20 returns none and a call at 10:00:30 returns a new one.
    /// </summary>
    private static readonly TimeSpan RequestDebounce = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Guards _active, _closedRequests and the mutable fields of the active request; CodeRequested
    /// is raised only outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every expiry and debounce check reads this clock; it defaults to the local
    /// DateTimeOffset.Now.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private ActiveRequest? _active;
    /// <summary>
    /// Maps each closed request id to its expiry; Activate refuses to rebind a listed id and
    /// removes entries once their expiry has passed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _closedRequests = new();

    public RelayMfaCodeProvider(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>Raised when a live code is needed so it can be relayed to the phone.</summary>
    public event Action<RelayOtpRequest>? CodeRequested;

    /// <summary>
    /// An expired request is found here lazily, its waiters get false and it is recorded as closed;
    /// otherwise the caller gets a new snapshot record rather than the live object.
    /// </summary>
    public RelayOtpRequest? GetActiveRequest()
    {
        lock (_gate)
        {
            DateTimeOffset now = _now();
            if (_active is null)
            {
                return null;
            }

            if (_active.ExpiresAt <= now)
            {
                _active.Ready.TrySetResult(false);
                _closedRequests[_active.RequestId] = _active.ExpiresAt;
                _active = null;
                return null;
            }

            return new RelayOtpRequest(_active.RequestId, _active.RequestedAt, _active.ExpiresAt, _active.Channel, _active.AccountHint);
        }
    }

    /// <summary>Wake the selected phone and wait until it reports that fresh fetching may begin.</summary>
    public async Task<bool> PrepareForCodeAsync(
        MfaCodeRequest request,
        TimeSpan readinessTimeout,
        CancellationToken cancellationToken = default)
    {
        (ActiveRequest? active, RelayOtpRequest? activation) = Activate(request, notify: true);
        // The lock is already released here; when Activate declined, the notification is null too,
        // so nothing is raised.
        Raise(activation);
        // A null active means the id was closed or the request had already expired; a zero or
        // negative timeout still sends the notification but does not wait.
        if (active == null || readinessTimeout <= TimeSpan.Zero)
        {
            return false;
        }

        try
        {
            // The task resolves true only through MarkPhoneReady and false when the request is
            // closed, replaced or found expired; a timeout maps to false, while cancellation
            // propagates as an exception.
            return await active.Ready.Task.WaitAsync(readinessTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Validates a phone readiness heartbeat against the active request.</summary>
    public bool MarkPhoneReady(string requestId, string sourcePhoneId)
    {
        if (!RelayMessages.IsValidRequestId(requestId) || string.IsNullOrWhiteSpace(sourcePhoneId))
        {
            return false;
        }

        // Lowercased to match the form Activate stores.
        requestId = requestId.Trim().ToLowerInvariant();
        lock (_gate)
        {
            DateTimeOffset now = _now();
            if (_active is null || _active.RequestId != requestId || _active.ExpiresAt <= now)
            {
                return false;
            }

            // The first phone to respond binds the request and other phones are refused; repeat
            // reports from the bound phone keep returning true.
            if (_active.SourcePhoneId is not null &&
                !_active.SourcePhoneId.Equals(sourcePhoneId, StringComparison.Ordinal))
            {
                return false;
            }

            _active.SourcePhoneId = sourcePhoneId;
            _active.Ready.TrySetResult(true);
            return true;
        }
    }

    /// <summary>
    /// Validates an inbound relay code against the active request before it becomes
    /// visible to Acquire. Returns true when a valid code was buffered.
    /// </summary>
    public bool SubmitCode(string requestId, string code, DateTimeOffset receivedAt, string sourcePhoneId, string? sourceLabel = null)
    {
        if (!RelayMessages.IsValidRequestId(requestId) || !RelayMessages.IsValidOtp(code) || string.IsNullOrWhiteSpace(sourcePhoneId))
        {
            return false;
        }

        requestId = requestId.Trim().ToLowerInvariant();
        lock (_gate)
        {
            DateTimeOffset now = _now();
            if (_active is null || _active.RequestId != requestId || _active.ExpiresAt <= now)
            {
                return false;
            }

            // Accepts codes received from one minute before RequestedAt up to ExpiresAt inclusive:
            // for a 10:00 to 10:05 request, 09:59:30 passes but 09:58:59 and 10:05:01 fail.
            if (receivedAt < _active.RequestedAt.Subtract(TimeSpan.FromMinutes(1)) ||
                receivedAt > _active.ExpiresAt)
            {
                return false;
            }

            if (_active.SourcePhoneId is not null &&
                !_active.SourcePhoneId.Equals(sourcePhoneId, StringComparison.Ordinal))
            {
                // Single-consumer buffer keyed to the first responder; ignore stragglers.
                return false;
            }

            // A later code from the bound phone overwrites the earlier one; buffering a code does
            // not complete Ready.
            _active.SourcePhoneId ??= sourcePhoneId;
            _active.Code = new Buffered(code.Trim(), receivedAt, sourceLabel);
            return true;
        }
    }

    public Task<MfaCodeResult?> TryGetLatestCodeAsync(MfaCodeRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        (ActiveRequest? active, RelayOtpRequest? activationNotification) = Activate(request, notify: true);
        MfaCodeResult? inbound = null;
        if (active != null)
        {
            lock (_gate)
            {
                // ReferenceEquals rejects the case where another thread replaced or closed the
                // request between Activate's lock and this one.
                if (ReferenceEquals(_active, active) && active.Code is { } buffered)
                {
                    inbound = new MfaCodeResult(
                        buffered.Code,
                        buffered.ReceivedAt,
                        buffered.SourceLabel == null ? "paired phone" : $"paired phone ({buffered.SourceLabel})");
                    // The code is handed out once: the request closes, and its id cannot be
                    // reactivated until its expiry.
                    _closedRequests[active.RequestId] = active.ExpiresAt;
                    _active = null;
                }
            }
        }

        if (inbound == null)
        {
            // With no code yet, repeated polling prompts the phone at most once per debounce
            // window; when a code is returned, the notification is dropped.
            Raise(activationNotification);
        }

        // All work is synchronous, so the task is already complete.
        return Task.FromResult(inbound);
    }

    public void CompleteCodeRequest(string requestId)
    {
        if (!RelayMessages.IsValidRequestId(requestId))
        {
            return;
        }

        requestId = requestId.Trim().ToLowerInvariant();
        lock (_gate)
        {
            // Covers both a null active request and a different id; neither is touched.
            if (_active?.RequestId != requestId)
            {
                return;
            }

            // Waiters in PrepareForCodeAsync are released with false.
            _active.Ready.TrySetResult(false);
            _closedRequests[_active.RequestId] = _active.ExpiresAt;
            _active = null;
        }
    }

    /// <summary>
    /// Bind / return the current active request. When <paramref name="notify"/> is true and the
    /// request was not notified within the debounce window, a notification is returned so the
    /// caller can prompt the phone.
    /// </summary>
    private (ActiveRequest? Active, RelayOtpRequest? Notification) Activate(
        MfaCodeRequest request,
        bool notify)
    {
        lock (_gate)
        {
            DateTimeOffset now = _now();
            // Ids are pruned once their expiry passes, after which they may be bound again.
            foreach (KeyValuePair<string, DateTimeOffset> closed in
                _closedRequests.Where(pair => pair.Value <= now).ToArray())
            {
                _closedRequests.Remove(closed.Key);
            }

            if (_active != null && _active.ExpiresAt <= now)
            {
                _active.Ready.TrySetResult(false);
                _closedRequests[_active.RequestId] = _active.ExpiresAt;
                _active = null;
            }

            // A missing or malformed id becomes null, so a fresh id is generated and matching
            // falls back to RequestedAt and channel.
            string? requestedId = RelayMessages.IsValidRequestId(request.RequestId)
                ? request.RequestId.Trim().ToLowerInvariant()
                : null;
            if (requestedId != null && _closedRequests.ContainsKey(requestedId))
            {
                return (null, null);
            }

            // Without an id, a request stamped 10:00 on the same channel reuses the active one; a
            // different timestamp or channel replaces it.
            bool reusableActive = _active != null &&
                (requestedId != null ? _active.RequestId == requestedId :
                 _active.RequestedAt == request.RequestedAt && _active.Channel == request.Channel);
            if (!reusableActive)
            {
                DateTimeOffset expiresAt = request.ExpiresAt ?? request.RequestedAt.Add(DefaultLifetime);
                // A request that is already past its expiry is never bound.
                if (expiresAt <= now)
                {
                    return (null, null);
                }

                // The superseded request releases its waiters with false and its id is blocked
                // until its expiry.
                if (_active != null)
                {
                    _active.Ready.TrySetResult(false);
                    _closedRequests[_active.RequestId] = _active.ExpiresAt;
                }

                // Guid "N" gives 32 lowercase hex digits, so a generated id passes
                // IsValidRequestId and already equals its normalized form.
                _active = new ActiveRequest(requestedId ?? Guid.NewGuid().ToString("N"), request.RequestedAt, expiresAt, request.Channel, request.AccountHint);
            }

            RelayOtpRequest? notification = null;
            if (notify && (_active!.LastNotifiedAt is null || now - _active.LastNotifiedAt.Value >= RequestDebounce))
            {
                _active.LastNotifiedAt = now;
                notification = new RelayOtpRequest(_active.RequestId, _active.RequestedAt, _active.ExpiresAt, _active.Channel, _active.AccountHint);
            }

            return (_active, notification);
        }
    }

    private void Raise(RelayOtpRequest? request)
    {
        if (request != null)
        {
            CodeRequested?.Invoke(request);
        }
    }

    /// <summary>
    /// Mutable per-request state, changed only under _gate.
    /// </summary>
    private sealed class ActiveRequest
    {
        public ActiveRequest(string requestId, DateTimeOffset requestedAt, DateTimeOffset expiresAt, MfaCodeChannel channel, string? accountHint)
        {
            RequestId = requestId;
            RequestedAt = requestedAt;
            ExpiresAt = expiresAt;
            Channel = channel;
            AccountHint = accountHint;
            // RunContinuationsAsynchronously keeps code that awaits Ready from resuming inline
            // inside the lock, where TrySetResult is called.
            Ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string RequestId { get; }

        public DateTimeOffset RequestedAt { get; }

        public DateTimeOffset ExpiresAt { get; }

        public MfaCodeChannel Channel { get; }

        public string? AccountHint { get; }

        public TaskCompletionSource<bool> Ready { get; }

        /// <summary>
        /// Set by the first MarkPhoneReady or SubmitCode that matches the request.
        /// </summary>
        public string? SourcePhoneId { get; set; }

        /// <summary>
        /// Drives the RequestDebounce check in Activate.
        /// </summary>
        public DateTimeOffset? LastNotifiedAt { get; set; }

        /// <summary>
        /// The latest valid code from the bound phone; TryGetLatestCodeAsync consumes it.
        /// </summary>
        public Buffered? Code { get; set; }
    }

    private sealed record Buffered(string Code, DateTimeOffset ReceivedAt, string? SourceLabel);
}
