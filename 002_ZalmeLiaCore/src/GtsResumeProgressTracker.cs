/*
 * Follows one long-running progress state across repeated observations and reports each step as an
 * evaluation snapshot. Observe either creates a binding keyed by state kind, session and
 * signature, advances it, or resets it. ObserveDropout accounts for observations that returned
 * nothing. All calls share the single mutable _binding. Callers are expected to supply
 * observations in time order, and a timestamp earlier than the previous one resets the baseline.
 */
using System.Text.RegularExpressions;

namespace ZalmeLia.Core;

/// <summary>
/// Binds one long-running GTS responsive state to its session/signature and independent budget, then
/// reports whether its system-progress is advancing. Callers own UIA observation and normalized text.
/// It never invokes controls, closes applications, or turns static/mismatched evidence into success.
/// </summary>
internal sealed class GtsResumeProgressTracker
{
    /// <summary>
    /// Matches phrases such as "System 3 of 12" and captures the two numbers. The \b anchors stop
    /// it from matching inside longer words or digit runs.
    /// </summary>
    private static readonly Regex SystemProgressPattern = new(
        @"\bSystem\s+(?<current>\d+)\s+of\s+(?<total>\d+)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex WhitespacePattern = new(@"\s+", RegexOptions.CultureInvariant);
    private readonly GtsResumeProgressTrackerOptions _options;
    /// <summary>
    /// Holds the one active binding, or null when nothing is tracked or the binding was released.
    /// </summary>
    private Binding? _binding;

    internal GtsResumeProgressTracker(
        GtsResumeProgressTrackerOptions? options = null)
    {
        _options = options ?? GtsResumeProgressTrackerOptions.Default;
        _options.Validate();
    }

    internal GtsResumeProgressEvaluation Observe(GtsResumeProgressObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // The keys are trimmed, so surrounding whitespace alone never starts a new binding.
        var session = observation.SessionKey.Trim();
        var signature = observation.SignatureKey.Trim();
        var normalizedText = Normalize(observation.ProgressText);
        // Whitespace-only progress text also normalizes to empty here. Any missing piece releases
        // the current binding instead of keeping it.
        if (session.Length == 0 || signature.Length == 0 || normalizedText.Length == 0)
        {
            return ReleaseBinding(
                observation.ObservedAtUtc,
                "The progress observation lacked a stable session, signature, or status-text binding; preserve the session and re-detect it.");
        }

        // A change in any identity part starts fresh with an unchanged progress baseline.
        // Differences in progress text are not compared on this path.
        if (_binding is null ||
            _binding.StateKind != observation.StateKind ||
            !string.Equals(_binding.SessionKey, session, StringComparison.Ordinal) ||
            !string.Equals(_binding.SignatureKey, signature, StringComparison.Ordinal))
        {
            var established = CreateBinding(
                observation.StateKind,
                session,
                signature,
                normalizedText,
                observation.ObservedAtUtc);
            _binding = established;
            return Evaluate(
                established,
                GtsResumeProgressDisposition.StaticWithinBudget,
                observation.ObservedAtUtc,
                bindingReset: true,
                "Established a new state/session/signature progress binding; waiting within its independent static budget.");
        }

        var binding = _binding;
        // When the clock moves backwards, elapsed-time arithmetic would turn negative, so the
        // baseline restarts at the new observation.
        if (observation.ObservedAtUtc < binding.LastObservedAtUtc)
        {
            _binding = CreateBinding(
                observation.StateKind,
                session,
                signature,
                normalizedText,
                observation.ObservedAtUtc);
            return Evaluate(
                _binding,
                GtsResumeProgressDisposition.Indeterminate,
                observation.ObservedAtUtc,
                bindingReset: true,
                "The progress clock moved backwards; reset the baseline and preserve the session for re-observation.");
        }

        var hasSystemProgress = TryParseSystemProgress(normalizedText, out var currentSystem, out var totalSystems);
        // Runs only when both the stored and the new text parse. For example, stored 5 of 12
        // followed by 4 of 12, or followed by 6 of 13, resets the baseline and returns
        // Indeterminate. Stored 5 of 12 followed by 5 of 12 passes on to the advance checks.
        if (binding.CurrentSystem is { } previousSystem &&
            binding.TotalSystems is { } previousTotal &&
            hasSystemProgress &&
            (currentSystem < previousSystem || totalSystems != previousTotal))
        {
            _binding = CreateBinding(
                observation.StateKind,
                session,
                signature,
                normalizedText,
                observation.ObservedAtUtc);
            return Evaluate(
                _binding,
                GtsResumeProgressDisposition.Indeterminate,
                observation.ObservedAtUtc,
                bindingReset: true,
                "The parsed System X of Y sequence regressed or changed total; reset the baseline and preserve the session for re-observation.");
        }

        var systemAdvanced = binding.CurrentSystem is { } last && hasSystemProgress && currentSystem > last;
        // The text comparison ignores case, so a change only in capitalisation is not an advance.
        // Any other change to the normalized text counts as one, even when no System X of Y value
        // is present.
        var textAdvanced = !string.Equals(
            binding.NormalizedProgressText,
            normalizedText,
            StringComparison.OrdinalIgnoreCase);
        var advanced = systemAdvanced || textAdvanced;
        // The binding is updated before the result is chosen. When the new text has no parsable
        // progress, the stored numbers are cleared, so a later reappearance is not checked for
        // regression against the older value.
        binding.LastObservedAtUtc = observation.ObservedAtUtc;
        binding.ConsecutiveObservationDropouts = 0;
        binding.NormalizedProgressText = normalizedText;
        binding.CurrentSystem = hasSystemProgress ? currentSystem : null;
        binding.TotalSystems = hasSystemProgress ? totalSystems : null;

        if (advanced)
        {
            binding.LastAdvancedAtUtc = observation.ObservedAtUtc;
            return Evaluate(
                binding,
                GtsResumeProgressDisposition.Advanced,
                observation.ObservedAtUtc,
                bindingReset: false,
                "The bound progress text or monotonic System X of Y value advanced.");
        }

        // The budget is measured from the last advance, not from the first observation. For
        // example, with a 5-minute budget and the last advance at t=0, an observation at t=5min is
        // Stalled because the comparison is >=, while one at t=4min59s is still
        // StaticWithinBudget.
        var staticBudget = GetStaticBudget(binding.StateKind);
        if (observation.ObservedAtUtc - binding.LastAdvancedAtUtc >= staticBudget)
        {
            return Evaluate(
                binding,
                GtsResumeProgressDisposition.Stalled,
                observation.ObservedAtUtc,
                bindingReset: false,
                "The responsive progress state exceeded its no-advance budget; preserve it and return explicit manual-review evidence without close or relaunch.");
        }

        return Evaluate(
            binding,
            GtsResumeProgressDisposition.StaticWithinBudget,
            observation.ObservedAtUtc,
            bindingReset: false,
            "The bound progress state is static but remains within its no-advance budget.");
    }

    /// <summary>
    /// Records one missing observation against the active binding. With no binding there is nothing
    /// to keep, and the result is an empty Indeterminate snapshot.
    /// </summary>
    internal GtsResumeProgressEvaluation ObserveDropout(DateTimeOffset observedAtUtc)
    {
        var binding = _binding;
        if (binding is null)
        {
            return new GtsResumeProgressEvaluation(
                GtsResumeProgressDisposition.Indeterminate,
                StateKind: null,
                SessionKey: null,
                SignatureKey: null,
                observedAtUtc,
                FirstObservedAtUtc: null,
                LastAdvancedAtUtc: null,
                StaticDuration: TimeSpan.Zero,
                CurrentSystem: null,
                TotalSystems: null,
                ConsecutiveObservationDropouts: 0,
                BindingReset: false,
                ObservationDropoutPreserved: false,
                "No active long-running progress binding exists.");
        }

        // The counter is incremented before the check. With a maximum of 2, the first and second
        // dropouts preserve the binding and the third releases it.
        binding.ConsecutiveObservationDropouts++;
        // A dropout timestamp earlier than the last observation gives TimeSpan.MaxValue. That
        // exceeds any finite budget, so such a dropout always releases the binding.
        var preserveSincePreviousObservation = observedAtUtc >= binding.LastObservedAtUtc
            ? observedAtUtc - binding.LastObservedAtUtc
            : TimeSpan.MaxValue;
        if (binding.ConsecutiveObservationDropouts <= _options.MaxConsecutiveObservationDropouts &&
            preserveSincePreviousObservation <= _options.ObservationDropoutBudget)
        {
            return Evaluate(
                binding,
                GtsResumeProgressDisposition.Indeterminate,
                observedAtUtc,
                bindingReset: false,
                "The progress UIA observation dropped out briefly; retain its binding and wait for bounded re-observation.",
                observationDropoutPreserved: true);
        }

        return ReleaseBinding(
            observedAtUtc,
            "The progress observation dropout exceeded its bounded count or duration; release the old binding and re-detect the current reviewed state.");
    }

    /// <summary>
    /// Every match must hold positive values with current ≤ total, and all matches must agree.
    /// "System 2 of 5 … System 2 of 5" yields 2 and 5. Mixed pairs, "System 0 of 5", "System 6 of
    /// 5" and numbers too large for int all return false. On false, both outputs stay 0.
    /// </summary>
    internal static bool TryParseSystemProgress(
        string? progressText,
        out int currentSystem,
        out int totalSystems)
    {
        currentSystem = 0;
        totalSystems = 0;
        if (string.IsNullOrWhiteSpace(progressText))
        {
            return false;
        }

        var matches = SystemProgressPattern.Matches(progressText);
        if (matches.Count == 0)
        {
            return false;
        }

        (int Current, int Total)? parsed = null;
        foreach (Match match in matches)
        {
            if (!int.TryParse(match.Groups["current"].Value, out var current) ||
                !int.TryParse(match.Groups["total"].Value, out var total) ||
                current <= 0 ||
                total <= 0 ||
                current > total)
            {
                return false;
            }

            var candidate = (current, total);
            if (parsed is { } first && first != candidate)
            {
                return false;
            }

            parsed = candidate;
        }

        if (parsed is not { } progress)
        {
            return false;
        }

        currentSystem = progress.Current;
        totalSystems = progress.Total;
        return true;
    }

    /// <summary>
    /// All three timestamps start at the observation time, so a new binding reports a
    /// StaticDuration of zero and begins its budget from that moment.
    /// </summary>
    private Binding CreateBinding(
        GtsResumeProgressStateKind stateKind,
        string sessionKey,
        string signatureKey,
        string normalizedProgressText,
        DateTimeOffset observedAtUtc)
    {
        var hasProgress = TryParseSystemProgress(normalizedProgressText, out var current, out var total);
        return new Binding(
            stateKind,
            sessionKey,
            signatureKey,
            normalizedProgressText,
            firstObservedAtUtc: observedAtUtc,
            lastObservedAtUtc: observedAtUtc,
            lastAdvancedAtUtc: observedAtUtc,
            currentSystem: hasProgress ? current : null,
            totalSystems: hasProgress ? total : null,
            consecutiveObservationDropouts: 0);
    }

    /// <summary>
    /// Clears the tracked binding and returns Indeterminate with BindingReset set. The released
    /// binding's identity, timestamps and counts are carried into the result, or nulls and zero
    /// when nothing was bound.
    /// </summary>
    private GtsResumeProgressEvaluation ReleaseBinding(
        DateTimeOffset observedAtUtc,
        string reason)
    {
        var released = _binding;
        _binding = null;
        return new GtsResumeProgressEvaluation(
            GtsResumeProgressDisposition.Indeterminate,
            released?.StateKind,
            released?.SessionKey,
            released?.SignatureKey,
            observedAtUtc,
            released?.FirstObservedAtUtc,
            released?.LastAdvancedAtUtc,
            released is null || observedAtUtc < released.LastAdvancedAtUtc
                ? TimeSpan.Zero
                : observedAtUtc - released.LastAdvancedAtUtc,
            released?.CurrentSystem,
            released?.TotalSystems,
            released?.ConsecutiveObservationDropouts ?? 0,
            BindingReset: true,
            ObservationDropoutPreserved: false,
            reason);
    }

    /// <summary>
    /// Builds the snapshot from the binding's current fields. StaticDuration is the time since the
    /// last advance, clamped to zero if the observation time is earlier.
    /// </summary>
    private static GtsResumeProgressEvaluation Evaluate(
        Binding binding,
        GtsResumeProgressDisposition disposition,
        DateTimeOffset observedAtUtc,
        bool bindingReset,
        string reason,
        bool observationDropoutPreserved = false) =>
        new(
            disposition,
            binding.StateKind,
            binding.SessionKey,
            binding.SignatureKey,
            observedAtUtc,
            binding.FirstObservedAtUtc,
            binding.LastAdvancedAtUtc,
            observedAtUtc < binding.LastAdvancedAtUtc
                ? TimeSpan.Zero
                : observedAtUtc - binding.LastAdvancedAtUtc,
            binding.CurrentSystem,
            binding.TotalSystems,
            binding.ConsecutiveObservationDropouts,
            bindingReset,
            observationDropoutPreserved,
            reason);

    /// <summary>
    /// Every state kind except VehicleConnection uses the health-check budget.
    /// </summary>
    private TimeSpan GetStaticBudget(GtsResumeProgressStateKind stateKind) =>
        stateKind switch
        {
            GtsResumeProgressStateKind.VehicleConnection =>
                _options.VehicleConnectionStaticBudget,
            _ => _options.HealthCheckStaticBudget,
        };

    /// <summary>
    /// Turns every run of whitespace, including line breaks, into a single space and trims the
    /// ends. Null becomes empty.
    /// </summary>
    private static string Normalize(string? text) =>
        WhitespacePattern.Replace(text ?? string.Empty, " ").Trim();

    /// <summary>
    /// Identity fields and the first-seen time are fixed when the binding is created. Progress
    /// text, timestamps, parsed values and the dropout count are updated in place by Observe and
    /// ObserveDropout.
    /// </summary>
    private sealed class Binding
    {
        public Binding(
            GtsResumeProgressStateKind stateKind,
            string sessionKey,
            string signatureKey,
            string normalizedProgressText,
            DateTimeOffset firstObservedAtUtc,
            DateTimeOffset lastObservedAtUtc,
            DateTimeOffset lastAdvancedAtUtc,
            int? currentSystem,
            int? totalSystems,
            int consecutiveObservationDropouts)
        {
            StateKind = stateKind;
            SessionKey = sessionKey;
            SignatureKey = signatureKey;
            FirstObservedAtUtc = firstObservedAtUtc;
            NormalizedProgressText = normalizedProgressText;
            LastObservedAtUtc = lastObservedAtUtc;
            LastAdvancedAtUtc = lastAdvancedAtUtc;
            CurrentSystem = currentSystem;
            TotalSystems = totalSystems;
            ConsecutiveObservationDropouts = consecutiveObservationDropouts;
        }

        internal GtsResumeProgressStateKind StateKind { get; }
        internal string SessionKey { get; }
        internal string SignatureKey { get; }
        internal DateTimeOffset FirstObservedAtUtc { get; }
        internal string NormalizedProgressText { get; set; }
        internal DateTimeOffset LastObservedAtUtc { get; set; }
        internal DateTimeOffset LastAdvancedAtUtc { get; set; }
        internal int? CurrentSystem { get; set; }
        internal int? TotalSystems { get; set; }
        internal int ConsecutiveObservationDropouts { get; set; }
    }
}
