// Stands in for the product's backend storage of paired phones: a phone redeems a pairing code once,
// before it expires, and becomes a device of that code's desktop with its own relay token; the token
// serves only while the device stays paired (RevokeDevice ends it).
using System.Security.Cryptography;

namespace ZalmeLia.Stubs.Backend;

public sealed partial class BackendStubState
{
    // Relay token -> mobile device id.
    private readonly Dictionary<string, string> _phoneTokens = new(StringComparer.Ordinal);

    public (MobileDevice Device, string PhoneToken)? RedeemPairing(string? pairingToken, string? label, string? platform, string? appVersion)
    {
        lock (_gate)
        {
            if (pairingToken is null || !_pairings.Remove(pairingToken, out var pairing) || pairing.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                return null;
            }

            var device = new MobileDevice(
                Guid.NewGuid().ToString("N"),
                string.IsNullOrWhiteSpace(label) ? "Phone" : label.Trim(),
                platform ?? "unknown",
                appVersion ?? "",
                pairing.DesktopId,
                DateTimeOffset.UtcNow,
                null);
            var phoneToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _devices.Add(device);
            _phoneTokens.Add(phoneToken, device.Id);
            return (device, phoneToken);
        }
    }

    /// <summary>The phone a relay token belongs to, while that phone is still paired.</summary>
    public MobileDevice? FindPhone(string? phoneToken)
    {
        lock (_gate)
        {
            return phoneToken is not null && _phoneTokens.TryGetValue(phoneToken, out var id)
                ? _devices.FirstOrDefault(device => device.Id == id)
                : null;
        }
    }
}
