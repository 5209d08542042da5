/*
 * Decides whether automation may claim a browser window it launched, and checks Windows command
 * lines of Chromium-family browsers for the evidence such a claim needs. A caller first records
 * the windows already present with BeginLaunch and gets a generation number. Evaluate then grants
 * at most one ownership lease per generation, to a candidate that is new, exactly matched and
 * known to have one tab. Revalidate and Invalidate act on the single active lease under one lock.
 * The validator splits command lines with the shell's CommandLineToArgvW and accepts only one
 * exact user-data-dir switch or one exact http(s) URL.
 */
using System.Runtime.InteropServices;

namespace ZalmeLia.Core;

/// <summary>
/// Inputs to QualifiesForOwnership; HasExactDedicatedProfileEvidence also picks ProcessOwned over
/// TabOwned in Evaluate and must persist for a ProcessOwned lease to revalidate.
/// </summary>
internal sealed record GtsBrowserSessionCandidate(
    GtsBrowserWindowIdentity Identity,
    GtsBrowserCandidateMatch Match,
    GtsBrowserTabCountEvidence TabCountEvidence,
    bool HasExactDedicatedProfileEvidence);

/// <summary>
/// For a granted lease ExpiresAtUtc is the generation's expiry; for an ObservedOnly lease it is the
/// observation time itself, so it is already expired.
/// </summary>
internal sealed record GtsBrowserOwnershipLease(
    long Generation,
    long LeaseId,
    GtsBrowserWindowIdentity Identity,
    GtsBrowserOwnershipScope Scope,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Granted lease IDs start at 1 because _lastLeaseId is pre-incremented from 0, so LeaseId 0
    /// marks only leases built by ObservedOnly.
    /// </summary>
    internal bool GrantsOwnership => LeaseId != 0 && Scope != GtsBrowserOwnershipScope.ObservedOnly;
}

internal sealed class GtsBrowserSessionOwnershipTracker
{
    /// <summary>
    /// Guards every read and write of the fields below, so a launch, an evaluation and a
    /// revalidation never interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Both counters only grow; the checked increments throw OverflowException instead of wrapping
    /// back onto IDs already handed out.
    /// </summary>
    private long _lastGeneration;
    private long _lastLeaseId;
    /// <summary>
    /// Only the latest launch is tracked; a new BeginLaunch replaces it, so leases from older
    /// generations fail the generation check in Revalidate.
    /// </summary>
    private LaunchGeneration? _currentGeneration;
    /// <summary>
    /// At most one granted lease is live; BeginLaunch and InvalidateActiveLease clear it.
    /// </summary>
    private GtsBrowserOwnershipLease? _activeLease;

    internal long BeginLaunch(
        IEnumerable<GtsBrowserWindowIdentity> baseline,
        DateTimeOffset observedAtUtc,
        TimeSpan validity)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        if (validity <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(validity),
                validity,
                "Launch ownership validity must be positive.");
        }

        // The baseline is enumerated once, outside the lock, and the sets are owned by the new
        // generation from here on.
        var baselineIdentities = baseline.ToHashSet();
        // Handles are kept separately so a preexisting window is still refused when other fields
        // of its identity have changed; zero handles are left out so they never block a candidate
        // by handle.
        var baselineWindowHandles = baselineIdentities
            .Where(identity => identity.NativeWindowHandle != 0)
            .Select(identity => identity.NativeWindowHandle)
            .ToHashSet();
        // DateTimeOffset.Add throws ArgumentOutOfRangeException if the sum leaves the
        // representable range, before any state changes.
        var expiresAtUtc = observedAtUtc.Add(validity);
        lock (_gate)
        {
            var generation = checked(++_lastGeneration);
            _currentGeneration = new LaunchGeneration(
                generation,
                expiresAtUtc,
                baselineIdentities,
                baselineWindowHandles);
            // Dropping the old lease here means nothing from an earlier launch keeps ownership
            // once a new launch begins.
            _activeLease = null;
            return generation;
        }
    }

    /// <summary>
    /// Any stale generation, reused generation, expiry or disqualified candidate yields an
    /// ObservedOnly lease rather than an exception. Expiry is exclusive: with ExpiresAtUtc
    /// 10:00:30, an observation at exactly 10:00:30 is refused.
    /// </summary>
    internal GtsBrowserOwnershipLease Evaluate(
        long generation,
        GtsBrowserSessionCandidate candidate,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        lock (_gate)
        {
            var current = _currentGeneration;
            if (current is null
                || current.Generation != generation
                || current.IsUsed
                || observedAtUtc >= current.ExpiresAtUtc
                || !QualifiesForOwnership(current, candidate))
            {
                return ObservedOnly(generation, candidate.Identity, observedAtUtc);
            }

            // The generation is spent before the lease is built, so a second candidate in the same
            // generation gets ObservedOnly even if this lease is later invalidated.
            current.IsUsed = true;
            var scope = candidate.HasExactDedicatedProfileEvidence
                ? GtsBrowserOwnershipScope.ProcessOwned
                : GtsBrowserOwnershipScope.TabOwned;
            var lease = new GtsBrowserOwnershipLease(
                generation,
                checked(++_lastLeaseId),
                candidate.Identity,
                scope,
                current.ExpiresAtUtc);
            _activeLease = lease;
            return lease;
        }
    }

    /// <summary>
    /// Every condition from Evaluate is checked again, plus that this exact lease is still active
    /// and the candidate is the same window. The record comparison lease != _activeLease compares
    /// all fields by value, not reference. Any failure clears the lease, so later calls also fail.
    /// </summary>
    internal GtsBrowserOwnershipScope Revalidate(
        GtsBrowserOwnershipLease lease,
        GtsBrowserSessionCandidate candidate,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(candidate);
        lock (_gate)
        {
            var current = _currentGeneration;
            if (current is null
                || _activeLease is null
                || !lease.GrantsOwnership
                || lease.Generation != current.Generation
                || lease.LeaseId != _activeLease.LeaseId
                || lease != _activeLease
                || observedAtUtc >= lease.ExpiresAtUtc
                || candidate.Identity != lease.Identity
                || !QualifiesForOwnership(current, candidate)
                || (lease.Scope == GtsBrowserOwnershipScope.ProcessOwned
                    && !candidate.HasExactDedicatedProfileEvidence))
            {
                // A ProcessOwned lease that loses profile evidence is not downgraded to TabOwned;
                // it is dropped entirely.
                InvalidateActiveLease(lease);
                return GtsBrowserOwnershipScope.ObservedOnly;
            }

            return lease.Scope;
        }
    }

    /// <summary>
    /// Does nothing when the lease is not the active one; ObservedOnly leases have LeaseId 0 and so
    /// never match a granted lease.
    /// </summary>
    internal void Invalidate(GtsBrowserOwnershipLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_gate)
        {
            InvalidateActiveLease(lease);
        }
    }

    /// <summary>
    /// All five tests must hold: a usable identity, an exact match, exactly one tab, and neither
    /// the identity nor its handle seen in the launch baseline.
    /// </summary>
    private static bool QualifiesForOwnership(
        LaunchGeneration generation,
        GtsBrowserSessionCandidate candidate)
        => candidate.Identity.IsUsable
            && candidate.Match == GtsBrowserCandidateMatch.Exact
            && candidate.TabCountEvidence == GtsBrowserTabCountEvidence.ExactlyOne
            && !generation.BaselineIdentities.Contains(candidate.Identity)
            && !generation.BaselineWindowHandles.Contains(candidate.Identity.NativeWindowHandle);

    private void InvalidateActiveLease(GtsBrowserOwnershipLease lease)
    {
        if (_activeLease is not null
            && _activeLease.Generation == lease.Generation
            && _activeLease.LeaseId == lease.LeaseId)
        {
            _activeLease = null;
        }
    }

    private static GtsBrowserOwnershipLease ObservedOnly(
        long generation,
        GtsBrowserWindowIdentity identity,
        DateTimeOffset observedAtUtc)
        => new(
            generation,
            LeaseId: 0,
            identity,
            GtsBrowserOwnershipScope.ObservedOnly,
            observedAtUtc);

    /// <summary>
    /// IsUsed is the only mutable member and is touched only while _gate is held.
    /// </summary>
    private sealed class LaunchGeneration
    {
        public LaunchGeneration(
            long generation,
            DateTimeOffset expiresAtUtc,
            HashSet<GtsBrowserWindowIdentity> baselineIdentities,
            HashSet<long> baselineWindowHandles)
        {
            Generation = generation;
            ExpiresAtUtc = expiresAtUtc;
            BaselineIdentities = baselineIdentities;
            BaselineWindowHandles = baselineWindowHandles;
        }

        internal long Generation { get; }

        internal DateTimeOffset ExpiresAtUtc { get; }

        internal HashSet<GtsBrowserWindowIdentity> BaselineIdentities { get; }

        internal HashSet<long> BaselineWindowHandles { get; }

        internal bool IsUsed { get; set; }
    }
}

internal static partial class GtsBrowserCommandLineValidator
{
    /// <summary>
    /// The full form is compared ordinally, so only the lowercase spelling with an attached "="
    /// value passes.
    /// </summary>
    private const string UserDataDirectorySwitch = "--user-data-dir";
    private const string UserDataDirectorySwitchKey = "user-data-dir";
    private const string ProcessTypeSwitchKey = "type";
    private const string SwitchTerminator = "--";
    private const string SingleArgumentSwitchKey = "single-argument";
    /// <summary>
    /// Upper bound on tokens CommandLineToArgvW may return before the line is refused.
    /// </summary>
    private const int MaximumArgumentCount = 4096;

    /// <summary>
    /// Returns a single allocation holding the argument pointer array, which must be released with
    /// LocalFree.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(
        [MarshalAs(UnmanagedType.LPWStr)] string commandLine,
        out int argumentCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Compared against the file name of the first token only, ignoring case.
    /// </summary>
    private static readonly HashSet<string> SupportedChromiumProgramNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe",
        "msedge.exe",
        "brave.exe",
        "opera.exe",
    };

    /// <summary>
    /// Example: a line with program "C:\Apps\chrome.exe" and the token
    /// --user-data-dir="C:\Profiles\Auto\" yields the value C:\Profiles\Auto\, which canonicalizes
    /// to C:\Profiles\Auto and matches an expected C:\profiles\auto, since the comparison ignores
    /// case.
    /// </summary>
    internal static bool HasExactDedicatedUserDataDirectory(
        string commandLine,
        string expectedUserDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(commandLine)
            || !TryCanonicalizeAbsoluteDirectory(
                expectedUserDataDirectory,
                out var canonicalExpectedDirectory)
            || !TryTokenizeWindowsCommandLine(commandLine, out var arguments)
            || !HasCredibleChromiumProgram(arguments))
        {
            return false;
        }

        string? requestedDirectory = null;
        var requestedOccurrences = 0;
        // Index 0 is the program, already checked by HasCredibleChromiumProgram.
        for (var index = 1; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            // A bare "--" turns what follows into positional arguments, so the line is refused
            // rather than parsed further.
            if (argument.Equals(SwitchTerminator, StringComparison.Ordinal))
            {
                return false;
            }

            if (!TryParseChromiumSwitch(
                    argument,
                    out var prefix,
                    out var key,
                    out var value))
            {
                continue;
            }

            // A process-type or single-argument switch refuses the whole line.
            if (key.Equals(ProcessTypeSwitchKey, StringComparison.OrdinalIgnoreCase)
                || key.Equals(SingleArgumentSwitchKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!key.Equals(UserDataDirectorySwitchKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Counted before the form checks, so variants such as -user-data-dir, /user-data-dir,
            // --USER-DATA-DIR=x or a value in a separate token all fail the line.
            requestedOccurrences++;
            if (!prefix.Equals(SwitchTerminator, StringComparison.Ordinal)
                || !argument.StartsWith(UserDataDirectorySwitch + "=", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            requestedDirectory = value;
        }

        // requestedDirectory is null when the switch never appeared, which fails canonicalization
        // as well.
        return requestedOccurrences == 1
            && TryCanonicalizeAbsoluteDirectory(requestedDirectory, out var canonicalRequestedDirectory)
            && string.Equals(
                canonicalExpectedDirectory,
                canonicalRequestedDirectory,
                StringComparison.OrdinalIgnoreCase);
    }

    internal static bool HasExactPositionalUrl(string commandLine, string expectedUrl)
    {
        if (!TryCanonicalizeHttpUrl(expectedUrl, out var canonicalExpectedUrl)
            || string.IsNullOrWhiteSpace(commandLine)
            || !TryTokenizeWindowsCommandLine(commandLine, out var arguments)
            || !HasCredibleChromiumProgram(arguments))
        {
            return false;
        }

        var positionalOccurrences = 0;
        var matchingPositionalOccurrences = 0;
        for (var index = 1; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (argument.Equals(SwitchTerminator, StringComparison.Ordinal))
            {
                return false;
            }

            if (TryParseChromiumSwitch(argument, out _, out var key, out _))
            {
                if (key.Equals(ProcessTypeSwitchKey, StringComparison.OrdinalIgnoreCase)
                    || key.Equals(SingleArgumentSwitchKey, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                continue;
            }

            // Tokens that are not absolute http or https URLs, such as about:blank or file paths,
            // are ignored and not counted.
            if (!TryCanonicalizeHttpUrl(argument, out var actualUrl))
            {
                continue;
            }

            // Two URL tokens fail the line even when both equal the expected URL.
            positionalOccurrences++;
            if (string.Equals(canonicalExpectedUrl, actualUrl, StringComparison.Ordinal))
            {
                matchingPositionalOccurrences++;
            }
        }

        return positionalOccurrences == 1
            && matchingPositionalOccurrences == 1;
    }

    /// <summary>
    /// Splits a command line as Windows does for a new process. Unbalanced quotes, or more than
    /// MaximumArgumentCount arguments, refuse the whole line.
    /// </summary>
    internal static bool TryTokenizeWindowsCommandLine(
        string commandLine,
        out IReadOnlyList<string> arguments)
    {
        arguments = Array.Empty<string>();
        // CommandLineToArgvW does not report unbalanced quotes, so they are rejected here first.
        if (string.IsNullOrWhiteSpace(commandLine) || !HasBalancedWindowsQuotes(commandLine))
        {
            return false;
        }

        // A zero pointer means the shell call failed.
        var argv = CommandLineToArgvW(commandLine, out var argumentCount);
        if (argv == 0)
        {
            return false;
        }

        try
        {
            if (argumentCount <= 0 || argumentCount > MaximumArgumentCount)
            {
                return false;
            }

            var parsed = new string[argumentCount];
            for (var index = 0; index < argumentCount; index++)
            {
                // Each entry is a pointer read at offset index times the pointer size, then copied
                // into a managed string.
                parsed[index] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, index * IntPtr.Size)) ?? string.Empty;
            }

            arguments = parsed;
            return true;
        }
        finally
        {
            // Runs on every path after a successful call, including the count rejection above.
            LocalFree(argv);
        }
    }

    /// <summary>
    /// Path errors from a malformed first token count as not credible rather than propagating.
    /// </summary>
    private static bool HasCredibleChromiumProgram(IReadOnlyList<string> arguments)
    {
        if (arguments.Count == 0)
        {
            return false;
        }

        try
        {
            return SupportedChromiumProgramNames.Contains(Path.GetFileName(arguments[0]));
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Example: --user-data-dir=C:\x gives prefix "--", key user-data-dir and value C:\x; /type
    /// gives prefix "/", key type and null value; a lone "-" or "--=x" is not a switch.
    /// </summary>
    private static bool TryParseChromiumSwitch(
        string argument,
        out string prefix,
        out string key,
        out string? value)
    {
        // "--" is tested before "-", so double-dash tokens keep the two-character prefix that
        // HasExactDedicatedUserDataDirectory requires.
        prefix = argument.StartsWith(SwitchTerminator, StringComparison.Ordinal)
            ? SwitchTerminator
            : argument.StartsWith("-", StringComparison.Ordinal)
                ? "-"
                : argument.StartsWith("/", StringComparison.Ordinal)
                    ? "/"
                    : string.Empty;
        if (prefix.Length == 0 || argument.Length == prefix.Length)
        {
            key = string.Empty;
            value = null;
            return false;
        }

        var payload = argument[prefix.Length..];
        // Splits at the first '=', so later '=' characters stay inside the value.
        var equalsIndex = payload.IndexOf('=');
        key = equalsIndex < 0 ? payload : payload[..equalsIndex];
        value = equalsIndex < 0 ? null : payload[(equalsIndex + 1)..];
        return key.Length > 0;
    }

    /// <summary>
    /// Path.IsPathFullyQualified rejects relative and drive-relative paths such as C:x; GetFullPath
    /// then resolves "." and ".." segments before the trailing separator is trimmed.
    /// </summary>
    private static bool TryCanonicalizeAbsoluteDirectory(
        string? directory,
        out string canonicalDirectory)
    {
        canonicalDirectory = string.Empty;
        if (string.IsNullOrWhiteSpace(directory)
            || directory.Contains('\0')
            || directory.Contains('"')
            || !Path.IsPathFullyQualified(directory))
        {
            return false;
        }

        try
        {
            canonicalDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            return canonicalDirectory.Length > 0;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only absolute http and https URIs pass; AbsoluteUri gives the normalized form that both
    /// sides are compared by.
    /// </summary>
    private static bool TryCanonicalizeHttpUrl(string? value, out string canonicalUrl)
    {
        canonicalUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(value)
            || value.Contains('\0')
            || value.Contains('"')
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        canonicalUrl = uri.AbsoluteUri;
        return canonicalUrl.Length > 0;
    }

    /// <summary>
    /// A quote toggles quoting only after an even run of backslashes. Example: a\"b has one
    /// backslash, so the quote is escaped; "a\\" has two, so its final quote closes the opening one
    /// and the line is balanced.
    /// </summary>
    private static bool HasBalancedWindowsQuotes(string commandLine)
    {
        var insideQuotes = false;
        var backslashCount = 0;
        foreach (var character in commandLine)
        {
            if (character == '\\')
            {
                backslashCount++;
                continue;
            }

            if (character == '"' && backslashCount % 2 == 0)
            {
                insideQuotes = !insideQuotes;
            }

            backslashCount = 0;
        }

        return !insideQuotes;
    }
}

/// <summary>
/// How far automation owns an observed browser: not at all, its single tab (the window), or the
/// whole process started with the dedicated automation profile.
/// </summary>
internal enum GtsBrowserOwnershipScope
{
    ObservedOnly,
    TabOwned,
    /// <summary>
    /// Granted by Evaluate only with exact dedicated-profile evidence, and kept by Revalidate only
    /// while that evidence persists.
    /// </summary>
    ProcessOwned,
}

/// <summary>
/// Only Exact can qualify a candidate for ownership.
/// </summary>
internal enum GtsBrowserCandidateMatch
{
    None,
    Exact,
}

/// <summary>
/// Only ExactlyOne qualifies; Unknown, Multiple and NotExactlyOne all leave the window
/// ObservedOnly.
/// </summary>
internal enum GtsBrowserTabCountEvidence
{
    Unknown,
    ExactlyOne,
    Multiple,
    NotExactlyOne,
}
