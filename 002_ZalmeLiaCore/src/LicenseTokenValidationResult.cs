namespace ZalmeLia.Core;

/// <summary>
/// The outcome of checking one license token. Claims are only filled in for a valid token; an
/// invalid one carries Error and leaves LicenseState to fall back on the stored values.
/// </summary>
public sealed record LicenseTokenValidationResult(
    bool IsValid,
    string? LicenseId,
    string? Email,
    string? Plan,
    string? Status,
    DateTimeOffset? ExpiresAt,
    string? Error)
{
    internal static LicenseTokenValidationResult Invalid(string error) => new(false, null, null, null, null, null, error);
}
