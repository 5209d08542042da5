namespace ZalmeLia.App;

/// <summary>
/// Which scans a paired phone may start: only the read-only Health Check. A phone names it by the
/// Home card id ("health-check") or the scan name ("Health Check").
/// </summary>
internal static class MobileWorkflowPolicy
{
    public static bool IsRemoteStartAllowed(string? workflow) =>
        workflow?.Trim().Replace(' ', '-') is { } key && string.Equals(key, "health-check", StringComparison.OrdinalIgnoreCase);
}
