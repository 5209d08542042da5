using System;

namespace ZalmeLia.Core;

/// <summary>
/// A pairing token plus its expiry.
/// </summary>
public sealed record MobilePairingCode(
    string PairingToken,
    DateTimeOffset ExpiresAt);
