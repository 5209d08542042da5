/*
 * Sorts a resume screen into one long-running state, or None, using its URL and visible text. The
 * checks run in a fixed order and the first match wins: launch loading, then health check, then
 * the vehicle-connection busy overlay reported by GtsVehicleConnectionBranchClassifier. A null URL
 * or null text is treated as empty. Every text test is a case-insensitive substring match done by
 * Contains.
 */
namespace ZalmeLia.Core;

public static class GtsResumeLongRunningStatePolicy
{
    public static GtsResumeLongRunningState Classify(string? url, string? visibleText)
    {
        var text = visibleText ?? string.Empty;
        // Launch loading is checked first. IsLaunchLoadingText already rejects text that mentions
        // Health Check, so the two earlier checks cannot both match the same text.
        if (IsLaunchLoadingText(text))
        {
            return GtsResumeLongRunningState.LaunchLoading;
        }

        if (IsHealthCheckInProgress(url, text))
        {
            return GtsResumeLongRunningState.HealthCheckInProgress;
        }

        return GtsVehicleConnectionBranchClassifier.FromVisibleText(text) ==
            GtsVehicleConnectionBranch.BusyOverlay
                ? GtsResumeLongRunningState.VehicleConnectionInProgress
                : GtsResumeLongRunningState.None;
    }

    public static bool IsHealthCheckInProgress(string? url, string? visibleText)
    {
        var text = visibleText ?? string.Empty;
        // The completion wording overrides every in-progress marker below it. A finished health
        // check therefore returns false even when its URL or progress lines are still present.
        if (Contains(
                text,
                "HealthCheck has completed",
                "retrieve additional information"))
        {
            return false;
        }

        var urlText = url ?? string.Empty;
        // A route marker is the health-check URL, a known heading or code in the text, or the
        // loose "Checking … System … of" combination.
        var routeMarkerPresent =
            urlText.Contains("health-check", StringComparison.OrdinalIgnoreCase) ||
            Contains(text, "Health Check", "HealthCheck", "S30700-DL-017", "Checking - System") ||
            (Contains(text, "Checking") && Contains(text, "System") && Contains(text, " of "));
        var blockingTextPresent = IsHealthCheckBlockingProgressText(text);

        // Returns true in two cases. The first is a route marker together with blocking progress
        // text. The second is the progress page URL plus "Health Check" plus one of its scan-phase
        // phrases.
        return (routeMarkerPresent && blockingTextPresent) ||
            (urlText.Contains("health-check-progress.html", StringComparison.OrdinalIgnoreCase) &&
            Contains(text, "Health Check") &&
            Contains(
                text,
                "Scanning all ECUs",
                "Running post-clear Health Check",
                "Health Check complete"));
    }

    public static bool IsHealthCheckBlockingProgressText(string? visibleText)
    {
        var text = visibleText ?? string.Empty;
        return Contains(
                text,
                "S30700-DL-017",
                "Please Wait",
                "Checking - System") ||
            (Contains(text, "Checking") && Contains(text, "System") && Contains(text, " of ")) ||
            Contains(text, "Scanning all ECUs", "Running post-clear Health Check");
    }

    public static bool IsLaunchLoadingText(string? visibleText)
    {
        var text = visibleText ?? string.Empty;
        return Contains(
                text,
                "Loading GTS+ Interface Files",
                "Loading diagnostic interface") &&
            !Contains(text, "Server Login", "Connect to Vehicle", "Main Menu", "Health Check");
    }

    /// <summary>
    /// Returns true if any single term occurs in the text. With no terms it returns false.
    /// </summary>
    private static bool Contains(
        string text,
        params string[] terms)
        => terms.Any(
            term => text.Contains(
                term,
                StringComparison.OrdinalIgnoreCase));
}

public enum GtsResumeLongRunningState
{
    None,
    LaunchLoading,
    HealthCheckInProgress,
    VehicleConnectionInProgress,
}
