/*
 * Cleans up three VIN sources and picks the one to persist: the initial diagnostic VIN first, then
 * the post-clear diagnostic VIN, then the remote candidate. Resolve passes every input through
 * Normalize, so a blank or invalid value becomes null and drops out of both the precedence chain
 * and the conflict checks. Pairwise comparisons of the surviving values build one combined
 * mismatch reason, and the returned record derives its flags from it.
 */
using ZalmeLia.Core.Mobile;

namespace ZalmeLia.Core;

/// <summary>
/// Resolves the persisted vehicle identity for an Outcome run while preserving diagnostic precedence.
/// A dashboard/relay VIN candidate may contribute only when no diagnostic VIN was captured.
/// </summary>
public static class RunVehicleVinPolicy
{
    public static string? Normalize(string? vin)
    {
        // Trimming and upper-casing happen before validation, so the same VIN with padding or
        // lower case still passes and is stored in one canonical form.
        var normalized = vin?.Trim().ToUpperInvariant();
        return RelayMessages.IsValidVin(normalized) ? normalized : null;
    }

    public static RunVehicleVinResolution Resolve(
        string? remoteCandidateVin,
        string? initialCapturedVin,
        string? postClearCapturedVin)
    {
        var remote = Normalize(remoteCandidateVin);
        var initial = Normalize(initialCapturedVin);
        var postClear = Normalize(postClearCapturedVin);

        // The initial diagnostic VIN takes precedence, then the post-clear diagnostic VIN,
        // then the dashboard candidate fallback.
        var effective = initial ?? postClear ?? remote;

        // A check runs only when both of its sides survived Normalize. For example, initial "A",
        // post-clear "B" and remote null give one message, and the effective VIN stays "A".
        var mismatches = new List<string>();
        if (initial is not null && postClear is not null && !initial.Equals(postClear, StringComparison.OrdinalIgnoreCase))
            mismatches.Add($"initial diagnostic VIN {initial} conflicts with post-clear diagnostic VIN {postClear}");
        if (remote is not null && initial is not null && !remote.Equals(initial, StringComparison.OrdinalIgnoreCase))
            mismatches.Add($"remote VIN candidate {remote} does not match initial diagnostic VIN {initial}");
        if (remote is not null && postClear is not null && !remote.Equals(postClear, StringComparison.OrdinalIgnoreCase))
            mismatches.Add($"remote VIN candidate {remote} does not match post-clear diagnostic VIN {postClear}");

        // MismatchReason stays null when no pair conflicts, and that null is exactly what
        // HasMismatch tests.
        return new RunVehicleVinResolution(
            remote,
            initial,
            postClear,
            effective,
            mismatches.Count == 0
                ? null
                : $"Vehicle VIN mismatch: {string.Join("; ", mismatches)}. The first valid diagnostic VIN was retained and the run requires manual review.");
    }
}

public sealed record RunVehicleVinResolution(
    string? RemoteCandidateVin,
    string? InitialCapturedVin,
    string? PostClearCapturedVin,
    string? EffectiveVin,
    string? MismatchReason)
{
    public bool HasMismatch => MismatchReason is not null;
    /// <summary>
    /// This is true only when neither diagnostic VIN survived, so the remote candidate became the
    /// effective VIN.
    /// </summary>
    public bool UsedRemoteCandidateAsFallback => RemoteCandidateVin is not null
        && InitialCapturedVin is null && PostClearCapturedVin is null
        && string.Equals(EffectiveVin, RemoteCandidateVin, StringComparison.OrdinalIgnoreCase);
}
