using ZalmeLia.Core;

namespace ZalmeLia.Tests.Licence;

/// <summary>LicenseState's refusals: each case leaves real automation blocked, with its own state and message.</summary>
public sealed class LicenseStateTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static StoredLicense Stored(string status = "active", DateTimeOffset? lockedAt = null, string? lockedReason = null) =>
        new("tech@example.com", "device-token", "saved-token", "tech-monthly", status, Now.AddDays(30), Now.AddDays(-2), Now.AddDays(-2), lockedAt, lockedReason);

    private static LicenseTokenValidationResult Checked(string status, DateTimeOffset expiresAt) =>
        new(true, "lic-1", "tech@example.com", "tech-monthly", status, expiresAt, null);

    private static readonly LicenseTokenValidationResult BadSignature =
        new(false, null, null, null, null, null, "License token signature is invalid.");

    public static TheoryData<StoredLicense?, LicenseTokenValidationResult?, LicenseAccess, string> Refusals => new()
    {
        // Nothing saved.
        { null, null, LicenseAccess.SignedOut, "Sign in to run real vehicle automations." },
        // A token that fails validation, and a saved license with no validation at all.
        { Stored(), BadSignature, LicenseAccess.Invalid, "License token signature is invalid." },
        { Stored(), null, LicenseAccess.Invalid, "Saved license token is invalid. Sign in again." },
        // A local lock wins even over a bad token.
        { Stored(lockedAt: Now.AddHours(-1), lockedReason: "device_revoked"), BadSignature, LicenseAccess.Locked, "This device is no longer authorized for this license." },
        // The token's status wins over the saved one; lock statuses get their own message, matched case-sensitively.
        { Stored("active"), Checked("refunded", Now.AddDays(30)), LicenseAccess.Locked, "This license was refunded. Purchase again before starting real vehicle automation." },
        { Stored(), Checked("Canceled", Now.AddDays(30)), LicenseAccess.Locked, "This license is locked. Contact support before starting real vehicle automation." },
        // An unknown status is not runnable.
        { Stored(), Checked("incomplete", Now.AddDays(30)), LicenseAccess.Invalid, "License status is not recognized. Sign in again or contact support." },
        // Expired one second past the seven-day grace.
        { Stored(), Checked("active", Now.AddDays(-7).AddSeconds(-1)), LicenseAccess.Expired, "License refresh is required before starting real vehicle automation." },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void BlocksRealAutomation(StoredLicense? stored, LicenseTokenValidationResult? token, LicenseAccess access, string message)
    {
        var snapshot = LicenseState.Evaluate(stored, token, Now);

        Assert.Equal(access, snapshot.Access);
        Assert.Equal(message, snapshot.Message);
        Assert.False(snapshot.CanRunRealAutomation);
    }
}
