namespace ZalmeLia.Core;

/// <summary>
/// A snapshot of the Selrozo GTS Plus installation and system state,
/// captured at a specific moment.
/// </summary>
public sealed record SelrozoEnvironmentSnapshot(
    DateTimeOffset CapturedAt,
    string MachineName,
    string UserName,
    IReadOnlyList<string> KnownSelrozoPaths,
    IReadOnlyList<InstalledApplication> InstalledApplications,
    IReadOnlyList<ProcessSnapshot> RunningProcesses,
    IReadOnlyList<ServiceSnapshot> Services,
    IReadOnlyList<J2534Device> J2534Devices,
    IReadOnlyList<DiscoveryFinding> Findings)
{
    /// <summary>
    /// True if a GTSPlus installation path or installed application is known.
    /// </summary>
    public bool HasGtsPlusInstall =>
        KnownSelrozoPaths.Any(path =>
            path.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))
            || InstalledApplications.Any(
                app => app.DisplayName.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True if a GTSPlus process appears to be running.
    /// </summary>
    public bool IsGtsPlusRunning =>
        RunningProcesses.Any(
            process => process.Name.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase)
            || process.Name.StartsWith("GtsPlus", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first known installation path of GTSPlus, or null.
    /// </summary>
    public string? GtsPlusInstallPath =>
        KnownSelrozoPaths.FirstOrDefault(path => path.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))
        ?? InstalledApplications.FirstOrDefault(
            app => app.DisplayName.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))?.InstallLocation;

    /// <summary>
    /// True if any J2534 DLL was found.
    /// </summary>
    public bool HasJ2534Device => J2534Devices.Count > 0;

    /// <summary>
    /// True if any captured service appears to be running.
    /// </summary>
    public bool HasRunningGtsServices =>
        Services.Any(
            service => service.Status.Equals("RUNNING", StringComparison.OrdinalIgnoreCase)
            || service.Status.Equals("Running", StringComparison.OrdinalIgnoreCase));
}
