namespace ZalmeLia.App;

/// <summary>
/// How this PC names itself to the licence server (shown in the account's device list).
/// </summary>
internal static class MachineIdentity
{
    public static string CreateDeviceLabel() => Environment.MachineName;
}
