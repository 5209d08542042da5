namespace ZalmeLia.Core.Mobile;

/// <summary>A live, operator-initiated request for a fresh phone-delivered OTP.</summary>
public sealed record RelayOtpRequest(
    string RequestId,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt,
    MfaCodeChannel Channel,
    string? AccountHint);
