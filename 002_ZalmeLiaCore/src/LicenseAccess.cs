namespace ZalmeLia.Core;

/// <summary>
/// What a stored license allows, as LicenseState.Evaluate maps it; only Active, PastDue and
/// OfflineGrace permit real automation.
/// </summary>
public enum LicenseAccess
{
    SignedOut,
    Active,
    PastDue,
    OfflineGrace,
    Expired,
    Locked,
    Invalid,
    LoadFailed,
}
