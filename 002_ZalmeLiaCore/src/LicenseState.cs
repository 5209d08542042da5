/*
 * Decides what a saved license allows at a given moment. Evaluate merges a StoredLicense with an
 * optional token validation result and runs its checks in a fixed order: signed out, local lock,
 * bad token, locked status, unrecognized status, missing expiry, then the time windows. The first
 * check that matches returns the snapshot, so reordering the checks changes which access a user
 * sees. The status helpers compare without regard to case.
 */
using System;

namespace ZalmeLia.Core;

public sealed record StoredLicense(
    string Email,
    string DeviceToken,
    string LicenseToken,
    string Plan,
    string Status,
    DateTimeOffset ExpiresAt,
    DateTimeOffset SignedInAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? LockedAt = null,
    string? LockedReason = null);

public static class LicenseState
{
    /// <summary>
    /// Skew only widens the Active window. A token expiring at 12:00 still counts as active until
    /// 12:05.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Grace is measured from expiresAt itself, not from expiresAt plus skew.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    public static LicenseSnapshot Evaluate(
        StoredLicense? stored,
        LicenseTokenValidationResult? token,
        DateTimeOffset now)
    {
        if (stored == null)
        {
            return LicenseSnapshot.SignedOut;
        }

        // Token values take precedence field by field. With a null token all four come from the
        // stored license, and a null field in a present token falls back to its stored counterpart
        // on its own.
        var email = token?.Email ?? stored.Email;
        var plan = token?.Plan ?? stored.Plan;
        var status = token?.Status ?? stored.Status;
        DateTimeOffset? expiresAt = token?.ExpiresAt ?? stored.ExpiresAt;

        // A local lock is checked before token validity, so a locked device reports Locked even
        // when its token is missing or invalid. The reason falls back to status when LockedReason
        // is null.
        if (stored.LockedAt != null)
        {
            return new LicenseSnapshot(
                LicenseAccess.Locked,
                email,
                plan,
                stored.LockedReason ?? status,
                expiresAt,
                null,
                BuildLockedMessage(stored.LockedReason ?? status));
        }

        // A missing token is treated the same as one that failed validation. Every later branch
        // can rely on the token being present and valid.
        if (token == null || !token.IsValid)
        {
            return new LicenseSnapshot(
                LicenseAccess.Invalid,
                email,
                plan,
                status,
                expiresAt,
                null,
                token?.Error ?? "Saved license token is invalid. Sign in again.");
        }

        // This runs before the runnable check because locked statuses are not runnable. Without it
        // they would get the generic unrecognized-status message.
        if (IsLocked(status))
        {
            return new LicenseSnapshot(
                LicenseAccess.Locked,
                email,
                plan,
                status,
                expiresAt,
                null,
                BuildLockedMessage(status));
        }

        // Only trialing, active and past_due pass this check. Any other value, including null,
        // yields Invalid.
        if (!IsRunnableStatus(status))
        {
            return new LicenseSnapshot(
                LicenseAccess.Invalid,
                email,
                plan,
                status,
                expiresAt,
                null,
                "License status is not recognized. Sign in again or contact support.");
        }

        if (expiresAt == null)
        {
            return new LicenseSnapshot(
                LicenseAccess.Invalid,
                email,
                plan,
                status,
                null,
                null,
                "License token has no expiration. Sign in again.");
        }

        // GraceEndsAt is reported as expiry plus seven days even while the license is still
        // active.
        if (expiresAt.Value >= now.Subtract(ClockSkew))
        {
            return new LicenseSnapshot(
                IsPastDue(status) ? LicenseAccess.PastDue : LicenseAccess.Active,
                email,
                plan,
                status,
                expiresAt,
                expiresAt.Value.Add(OfflineGrace),
                IsPastDue(status)
                    ? "Payment needs attention, but automations remain available."
                    : "License active.");
        }

        // For example, a token that expires on day 1 at 12:00 checked on day 5 gives OfflineGrace
        // until day 8 at 12:00. After that moment the result is Expired.
        var graceEndsAt = expiresAt.Value.Add(OfflineGrace);
        if (graceEndsAt >= now)
        {
            return new LicenseSnapshot(
                LicenseAccess.OfflineGrace,
                email,
                plan,
                status,
                expiresAt,
                graceEndsAt,
                "Offline grace active. Connect to the internet to refresh your license.");
        }

        return new LicenseSnapshot(
            LicenseAccess.Expired,
            email,
            plan,
            status,
            expiresAt,
            graceEndsAt,
            "License refresh is required before starting real vehicle automation.");
    }

    public static bool IsRunnableStatus(string? status)
    {
        // string.Equals with a null status returns false, so null is never runnable.
        return string.Equals(status, "trialing", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, "active", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, "past_due", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsPastDue(string? status)
    {
        return string.Equals(status, "past_due", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLocked(string? status)
    {
        return string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, "refunded", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, "device_revoked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching here is exact and case-sensitive. A status such as "Canceled", which IsLocked
    /// accepts, therefore gets the default locked message.
    /// </summary>
    private static string BuildLockedMessage(string? reason)
    {
        return reason switch
        {
            "canceled" => "This license is canceled. Renew before starting real vehicle automation.",
            "refunded" => "This license was refunded. Purchase again before starting real vehicle automation.",
            "revoked" => "This license was revoked. Contact support before starting real vehicle automation.",
            "device_revoked" => "This device is no longer authorized for this license.",
            _ => "This license is locked. Contact support before starting real vehicle automation.",
        };
    }
}
