/*
 * Identifies a browser window by process id, process start time and native handle, and checks that
 * all three are set.
 */
namespace ZalmeLia.Core;

internal sealed record GtsBrowserWindowIdentity(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle)
{
    internal bool IsUsable =>
        ProcessId > 0 &&
        ProcessStartedAtUtcTicks > 0 &&
        NativeWindowHandle != 0;
}
