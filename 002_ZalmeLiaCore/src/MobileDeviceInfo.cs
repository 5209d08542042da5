namespace ZalmeLia.Core;

/// <summary>One mobile device row. App-visible: returned by the approved roster.</summary>
public sealed record MobileDeviceInfo(
    string Id,
    string Label,
    string Platform,
    string AppVersion,
    string? DesktopDeviceId,
    bool PairedToThisDesktop,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? LastSeen);
