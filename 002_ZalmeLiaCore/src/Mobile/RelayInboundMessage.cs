namespace ZalmeLia.Core.Mobile;

public enum RelayInboundKind
{
    Unknown,
    Presence,
    Error,
    StartScan,
    CancelRun,
    SetVin,
    OtpCode,
    OtpPhoneReady
}

/// <summary>A relay peer as the relay names it: role "desktop" or "phone", with the phone's device id and label.</summary>
public sealed record RelayPeer(string Role, string? Id, string? Label);

/// <summary>Who is on the relay now: this desktop, and the paired phones that are online.</summary>
public sealed record RelayPresence(bool DesktopSelfOnline, IReadOnlyList<RelayPeer> Phones);

/// <summary>One parsed relay message; only the fields of its kind are set.</summary>
public sealed record RelayInboundMessage(
    RelayInboundKind Kind,
    RelayPeer? From,
    string? Vin = null,
    string? Workflow = null,
    string? OtpCode = null,
    string? RequestId = null,
    bool DesktopOnline = false,
    IReadOnlyList<RelayPeer>? Phones = null,
    string? Reason = null);
