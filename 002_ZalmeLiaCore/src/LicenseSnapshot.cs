/*
 * Carries the result of a license evaluation: an access level, optional account details and dates,
 * and a message for the user. CanRunRealAutomation is true for Active, PastDue and OfflineGrace.
 */
using System;

namespace ZalmeLia.Core;

public sealed record LicenseSnapshot(
    LicenseAccess Access,
    string? Email,
    string? Plan,
    string? Status,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceEndsAt,
    string Message)
{
    public bool CanRunRealAutomation =>
        Access is LicenseAccess.Active or LicenseAccess.PastDue or LicenseAccess.OfflineGrace;

    public static LicenseSnapshot SignedOut { get; } = new(
        LicenseAccess.SignedOut,
        null,
        null,
        null,
        null,
        null,
        "Sign in to run real vehicle automations.");
}
