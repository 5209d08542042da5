/*
 * Turns visible loader-screen text into a compact, order-independent status string, and picks the
 * single document, if any, that shows that loader. Resolve groups visible in-document observations
 * by document runtime ID, then passes each group's raw text to TryBuild. TryBuild needs at least
 * one loader-context phrase and maps status lines to sorted, de-duplicated stage tokens joined by
 * " | ". IsCanonical checks a string against the shape TryBuild produces, and
 * ContainsPotentialEvidence is the filter Resolve applies before grouping.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalmeLia.GtsObservation.Contracts;

public static class GtsObservedLoaderStatusPolicy
{
    /// <summary>
    /// Returned when loader context is present but no status can be expressed: none was recognized,
    /// or more than eight distinct ones were. IsCanonical accepts it verbatim.
    /// </summary>
    public const string StatusUnavailable = "loader-status-unavailable";

    public const int MaximumStatusLength = 512;
    private const int MaximumDistinctStatuses = 8;

    public static string? TryBuild(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Normalize collapses whitespace first so phrase matching is not broken by line breaks or
        // doubled spaces, and blank entries are dropped.
        var normalized = names.Select(Normalize).Where(value => value.Length > 0).ToArray();
        // With no loader-context phrase, the text does not count as a loader at all: null here is
        // distinct from StatusUnavailable.
        if (!normalized.Any(IsExactLoaderContext)) return null;
        var observedStatuses = normalized
            .Select(CanonicalizeStatus)
            .Where(static value => value is not null)
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .OrderBy(static value => value, StringComparer.Ordinal)
            .Take(MaximumDistinctStatuses + 1)
            .ToArray();
        if (observedStatuses.Length > MaximumDistinctStatuses) return StatusUnavailable;

        // The ordinal sort makes output independent of input order, e.g. login-controller and
        // gts-platform tokens always join as "stage:gts-platform | stage:login-controller".
        return observedStatuses.Length > 0
            ? string.Join(" | ", observedStatuses)
            : StatusUnavailable;
    }

    public static bool IsCanonical(string? value)
    {
        // The sentinel is checked first because it does not have the token shape tested below.
        if (string.Equals(value, StatusUnavailable, StringComparison.Ordinal)) return true;
        if (string.IsNullOrEmpty(value) || value.Length > MaximumStatusLength) return false;

        var tokens = value.Split(" | ", StringSplitOptions.None);
        // These checks mirror TryBuild's output: one to eight tokens, no duplicates, ordinal
        // order. A permuted or repeated list is rejected even when every token is valid.
        if (tokens.Length is 0 or > MaximumDistinctStatuses ||
            tokens.Distinct(StringComparer.Ordinal).Count() != tokens.Length ||
            !tokens.SequenceEqual(tokens.OrderBy(token => token, StringComparer.Ordinal), StringComparer.Ordinal))
            return false;

        return tokens.All(IsCanonicalToken);
    }

    public static bool ContainsPotentialEvidence(string? value)
    {
        // This uses the same two tests as TryBuild, so anything that could change TryBuild's
        // result passes this filter.
        var normalized = Normalize(value);
        return normalized.Length > 0 &&
            (IsExactLoaderContext(normalized) || CanonicalizeStatus(normalized) is not null);
    }

    private static bool IsExactLoaderContext(string value) =>
        value.Contains("Loading GTS", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("Loading diagnostic", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("diagnostic interface", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("Interface Files", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("If launching time", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("If launch takes", StringComparison.OrdinalIgnoreCase);

    private static string? CanonicalizeStatus(string value)
    {
        var statusText = value;
        // Strips a leading "Please Wait" plus any following spaces, colons or dashes before
        // classifying the rest.
        if (statusText.StartsWith("Please Wait", StringComparison.OrdinalIgnoreCase))
            statusText = statusText["Please Wait".Length..].TrimStart(' ', ':', '-', '–', '—');
        // Each hint phrase and everything after it is cut off. For example, "Please Wait -
        // Determining System Language If launching time exceeds..." reduces to "Determining System
        // Language", which gives "stage:system-language".
        foreach (var separator in new[] { "If launching time", "If launch takes", "please click here", "click here to retry" })
        {
            var separatorIndex = statusText.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
            if (separatorIndex >= 0) statusText = statusText[..separatorIndex].Trim();
        }

        // Named stages win over the generic phase keywords, so "Checking Network Environment"
        // becomes stage:network-environment, not a hashed checking token.
        if (statusText.Contains("Determining System Language", StringComparison.OrdinalIgnoreCase))
            return "stage:system-language";
        if (statusText.Contains("Establishing connection to GTS+ Platform", StringComparison.OrdinalIgnoreCase))
            return "stage:gts-platform";
        if (statusText.Contains("Network Environment", StringComparison.OrdinalIgnoreCase))
            return "stage:network-environment";
        if (statusText.Contains("Market Configuration", StringComparison.OrdinalIgnoreCase))
            return "stage:market-configuration";
        if (statusText.Contains("Login Controller", StringComparison.OrdinalIgnoreCase))
            return "stage:login-controller";

        // When several keywords appear, Initializing wins over Checking, and Checking wins over
        // Connecting.
        var phase = statusText.Contains("Initializing", StringComparison.OrdinalIgnoreCase) ||
            statusText.Contains("Initialising", StringComparison.OrdinalIgnoreCase) ? "initializing" :
            statusText.Contains("Checking", StringComparison.OrdinalIgnoreCase) ? "checking" :
            statusText.Contains("Connecting", StringComparison.OrdinalIgnoreCase) ? "connecting" : null;
        if (phase is null || statusText.Length == 0) return null;

        // The hash is taken over upper-cased text so casing differences yield one token. It keeps
        // 16 lowercase hex characters (the first 8 bytes of SHA-256), which is the form
        // IsCanonicalToken requires.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(statusText.ToUpperInvariant())))
            .ToLowerInvariant()[..16];
        return $"stage:{phase}:{hash}";
    }

    private static bool IsCanonicalToken(string token)
    {
        if (token is "stage:system-language" or "stage:gts-platform" or
            "stage:network-environment" or "stage:market-configuration" or "stage:login-controller") return true;

        // A hashed token must split into exactly "stage", a known phase and a 16-character
        // lowercase hex string.
        var parts = token.Split(':', StringSplitOptions.None);
        return parts.Length == 3 && parts[0] == "stage" &&
            parts[1] is "initializing" or "checking" or "connecting" && parts[2].Length == 16 &&
            parts[2].All(static character => character is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// Splits on any whitespace and rejoins with single spaces, e.g. "  Loading\tGTS  " becomes
    /// "Loading GTS".
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : string.Join(" ", value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}

/// <summary>
/// One piece of on-screen text, with its visibility, its scope relative to a document and the
/// runtime ID of that document.
/// </summary>
public sealed record GtsObservedLoaderTextObservation(
    string Text,
    bool IsVisible,
    GtsObservedLoaderTextScope Scope,
    IReadOnlyList<int> DocumentRuntimeId);

public sealed record GtsObservedLoaderDocumentResolution(
    GtsObservedLoaderDocumentResolutionKind Kind,
    IReadOnlyList<int> DocumentRuntimeId,
    string? LoaderStatus);

public static class GtsObservedLoaderDocumentPolicy
{
    private const int MaximumRuntimeIdLength = 32;

    public static GtsObservedLoaderDocumentResolution Resolve(IEnumerable<GtsObservedLoaderTextObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var documents = new Dictionary<string, DocumentEvidence>(StringComparer.Ordinal);
        foreach (var observation in observations)
        {
            if (observation is null || !observation.IsVisible ||
                !GtsObservedLoaderStatusPolicy.ContainsPotentialEvidence(observation.Text) ||
                observation.Scope == GtsObservedLoaderTextScope.OutsideDocument) continue;
            // Evidence with any scope other than InsideDocument, or with an unusable ID, makes the
            // whole resolution Indeterminate at once, discarding documents already collected.
            if (observation.Scope != GtsObservedLoaderTextScope.InsideDocument ||
                !IsValidRuntimeId(observation.DocumentRuntimeId)) return Indeterminate();

            // The ID is copied, and its string key groups equal IDs, e.g. [42, 7] becomes "42,7".
            var runtimeId = observation.DocumentRuntimeId.ToArray();
            var key = string.Join(",", runtimeId);
            if (!documents.TryGetValue(key, out var evidence))
            {
                evidence = new DocumentEvidence(Array.AsReadOnly(runtimeId), new List<string>());
                documents.Add(key, evidence);
            }

            // Raw text is stored; TryBuild normalizes it later.
            evidence.Text.Add(observation.Text);
        }

        // Two candidates are enough to tell "exactly one" from "several". Documents without a
        // loader-context phrase yield null and do not count.
        var statuses = documents.Values
            .Select(evidence => new { Evidence = evidence, Status = GtsObservedLoaderStatusPolicy.TryBuild(evidence.Text) })
            .Where(candidate => candidate.Status is not null)
            .Take(2)
            .ToArray();
        return statuses is [] ? None()
            : statuses.Length == 1 ? new(GtsObservedLoaderDocumentResolutionKind.Resolved, statuses[0].Evidence.RuntimeId, statuses[0].Status)
            : Indeterminate();
    }

    /// <summary>
    /// Requires 1 to 32 elements with at least one non-zero, so [0, 0] or an empty list is
    /// rejected.
    /// </summary>
    private static bool IsValidRuntimeId(IReadOnlyList<int>? runtimeId) =>
        runtimeId is { Count: > 0 and <= MaximumRuntimeIdLength } && runtimeId.Any(static value => value != 0);

    private static GtsObservedLoaderDocumentResolution None() => new(
        GtsObservedLoaderDocumentResolutionKind.None,
        Array.Empty<int>(),
        null);

    private static GtsObservedLoaderDocumentResolution Indeterminate() => new(
        GtsObservedLoaderDocumentResolutionKind.Indeterminate,
        Array.Empty<int>(),
        null);

    /// <summary>
    /// Per-document accumulator holding the copied runtime ID and every evidence text seen for it.
    /// </summary>
    private sealed record DocumentEvidence(
        IReadOnlyList<int> RuntimeId,
        List<string> Text);
}
