/*
 * Parameters of one code lookup, including its time window and channel.
 */
namespace ZalmeLia.Core;

public sealed record MfaCodeRequest(
    DateTimeOffset RequestedAt,
    string? AccountHint = null,
    TimeSpan? MaxMessageAge = null,
    string? RequestId = null,
    MfaCodeChannel Channel = MfaCodeChannel.Unknown,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>
    /// Builds an SMS request with a fresh 32-hex-digit id. The lifetime also becomes MaxMessageAge,
    /// and expiry defaults to five minutes when no lifetime is given.
    /// </summary>
    public static MfaCodeRequest CreateSms(DateTimeOffset requestedAt, string? accountHint = null, TimeSpan? lifetime = null)
    {
        return new MfaCodeRequest(
            requestedAt,
            accountHint,
            lifetime,
            Guid.NewGuid().ToString("N"),
            MfaCodeChannel.Sms,
            requestedAt.Add(lifetime ?? TimeSpan.FromMinutes(5)));
    }
}
