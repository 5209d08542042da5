using ZalmeLia.Core;

namespace ZalmeLia.Tests.Discovery;

/// <summary>
/// The GTS release the home page shows and the run gate checks (GtsVersionDetector,
/// GtsVersionPolicy), the vehicle interface choice, and the service list of the environment
/// discovery; only their pure parts (the registry, process and WMI reads are Windows-only).
/// </summary>
public sealed class GtsDiscoveryTests
{
    /// <summary>
    /// The file stub below matches exact Path.Combine strings, so the detector must build the same
    /// paths.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "Selrozo Diagnostics", "GTSPlus");
    private static readonly string Exe = Path.Combine(Root, "bin", "GTSPlus.exe");
    private const string Manifest = """[{"SoftwareName":"GTS+","SoftwareVersion":"2026.03.002.02"},{"SoftwareName":"DataSync","SoftwareVersion":"1.0.0.1"}]""";

    /// <summary>
    /// The registry path ends in a separator, yet the detection reports Root without it.
    /// </summary>
    private static InstalledApplication Installed(string version, string? root = null) => new("GTSPlus", version, "Selrozo", (root ?? Root) + "/");

    /// <summary>
    /// Only the manifest and the GUI version file exist. Every other path reads as missing.
    /// </summary>
    private static Func<string, string?> Files(string? manifest) => path =>
        path == Path.Combine(Root, "Ver", "Manifest.json") ? manifest
        : path == Path.Combine(Root, "Ver", "GTS+ GUI.json") ? """{"Version":"5.1.0.7"}"""
        : null;

    [Fact]
    public void TheRunningInstallationsManifestGivesTheReleaseAndItsWorkflowProfile()
    {
        var detection = GtsVersionDetector.Resolve([Installed("26.03.002.02"), Installed("2025.01.001.01", "/elsewhere")],
            [new ProcessSnapshot("gtsplus", 4242, Exe)], Files(Manifest));

        // No GUI server version file exists, so that field stays null.
        Assert.Equal(("2026.03.002.02", "5.1.0.7", null, Root, "GTS manifest"),
            (detection.Release, detection.GuiVersion, detection.GuiServerVersion, detection.InstallPath, detection.Source));
        Assert.Equal(GtsWorkflowProfile.Release20260300202, detection.Profile);
        Assert.True(GtsVersionPolicy.CanExecute(detection.Profile));
    }

    [Theory]
    [InlineData("two running", "Multiple running GTS installations")]
    [InlineData("running without path", "path is unreadable")]
    [InlineData("two installs, none running", "A unique GTS installation was not found")]
    [InlineData("registry conflict", "registry versions conflict")]
    [InlineData("manifest disagrees", "an update may be incomplete")]
    [InlineData("manifest with two entries", "invalid or ambiguous")]
    [InlineData("damaged manifest", "could not be read")]
    [InlineData("no version anywhere", "release metadata was not found")]
    [InlineData("registry only", null)]
    public void AnyDoubtAboutTheInstallationLeavesTheReleaseUnknown(string situation, string? message)
    {
        // Unless a case says otherwise, one registry entry agrees with the manifest.
        IReadOnlyList<InstalledApplication> apps = situation switch
        {
            "two installs, none running" => [Installed("2026.03.002.02"), Installed("2026.03.002.02", "/elsewhere")],
            "registry conflict" => [Installed("2026.03.002.02"), Installed("2026.03.001.02")],
            "manifest disagrees" => [Installed("2026.03.001.02")],
            "no version anywhere" => [Installed("unknown")],
            _ => [Installed("2026.03.002.02")]
        };
        IReadOnlyList<ProcessSnapshot> running = situation switch
        {
            "two running" => [new("GTSPlus", 1, Exe), new("GTSPlus", 2, "/other/GTSPlus/bin/GTSPlus.exe")],
            "running without path" => [new("GTSPlus", 1, null!)],
            _ => []
        };
        var manifest = situation switch
        {
            "manifest with two entries" => """[{"SoftwareName":"GTS+","SoftwareVersion":"2026.03.002.02"},{"SoftwareName":"GTS+","SoftwareVersion":"2026.03.002.02"}]""",
            "damaged manifest" => "{",
            "no version anywhere" or "registry only" => null,
            _ => Manifest
        };

        var detection = GtsVersionDetector.Resolve(apps, running, Files(manifest));

        // With no manifest, the registry entry alone gives the release, and the message still says
        // it is the installed release.
        if (message is null) Assert.Equal(("2026.03.002.02", "Installed application registry"), (detection.Release, detection.Source));
        else Assert.Equal((null, GtsWorkflowProfile.Unknown), (detection.Release, detection.Profile));
        Assert.Contains(message ?? "installed GTS release", detection.Message);
    }

    [Theory]
    [InlineData("26.3.1.2", GtsWorkflowProfile.LegacyThrough20260300102, true)]
    [InlineData("2025.12.999.99", GtsWorkflowProfile.LegacyThrough20260300102, true)]
    [InlineData(" 2026.03.002.02 ", GtsWorkflowProfile.Release20260300202, true)]
    [InlineData("2026.03.002.03", GtsWorkflowProfile.Unsupported, false)]
    [InlineData("2026.03.002", GtsWorkflowProfile.Unknown, false)]
    [InlineData("2026.13.001.01", GtsWorkflowProfile.Unknown, false)]
    [InlineData("2026.03.+1.01", GtsWorkflowProfile.Unknown, false)]
    [InlineData(null, GtsWorkflowProfile.Unknown, false)]
    public void OnlyTheLegacyAndCurrentReleasesMayRun(string? release, GtsWorkflowProfile profile, bool canRun)
    {
        Assert.Equal(profile, GtsVersionPolicy.Select(release));
        Assert.Equal(canRun, GtsVersionPolicy.CanExecute(profile));
    }

    /// <summary>
    /// Matching ignores case and the trailing interface suffix, so this id still counts as an MFC3.
    /// </summary>
    private const string Mfc = @"USB\VID_18E1&PID_0100";
    private const string Mfc3 = @"usb\vid_18e1&pid_018a&mi_02";

    /// <summary>
    /// In manual mode, the chosen module is used only if it is present. A cable whose ids name two
    /// models is not supported. An incomplete inventory picks nothing.
    /// </summary>
    [Theory]
    [InlineData(false, true, "", VehicleInterfaceModule.Unknown, null, "Interface detection unavailable")]
    [InlineData(true, true, "", VehicleInterfaceModule.Unknown, null, "No interface connected")]
    [InlineData(true, true, Mfc3, VehicleInterfaceModule.Unknown, VehicleInterfaceModule.MongooseMfc3, "Mongoose-Plus MFC3 (automatic)")]
    [InlineData(true, false, Mfc, VehicleInterfaceModule.MongooseMfc, VehicleInterfaceModule.MongooseMfc, "MongoosePro MFC (manual)")]
    [InlineData(true, true, Mfc + "!", VehicleInterfaceModule.Unknown, null, "MongoosePro MFC — driver needs attention")]
    [InlineData(true, true, @"USB\VID_0000&PID_0001", VehicleInterfaceModule.Unknown, null, "Cable 1 — not supported")]
    [InlineData(true, true, Mfc + "|" + Mfc3, VehicleInterfaceModule.Unknown, null, "not supported")]
    [InlineData(true, false, Mfc3, VehicleInterfaceModule.MongooseMfc, null, "MongoosePro MFC is not connected")]
    [InlineData(true, false, Mfc, VehicleInterfaceModule.AutelMaxiSys, null, "Unknown interface is not connected")]
    [InlineData(true, true, Mfc + "," + Mfc, VehicleInterfaceModule.Unknown, null, "Multiple interfaces of the same model — unplug extras")]
    [InlineData(true, true, Mfc + "," + Mfc3, VehicleInterfaceModule.Unknown, null, "Multiple interfaces connected — select one in Settings")]
    public void TheInterfaceIsPickedOnlyWhenExactlyOneSupportedHealthyCableMatches(
        bool complete, bool automatic, string devices, VehicleInterfaceModule manual, VehicleInterfaceModule? module, string display)
    {
        // Devices: ',' between cables, '|' between one cable's hardware ids, a trailing '!' for a driver fault.
        var present = devices.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((device, index) =>
            new PresentVehicleInterface($"USB\\{index}", $"Cable {index + 1}", device.TrimEnd('!').Split('|'), !device.EndsWith('!'))).ToArray();

        var selection = new VehicleInterfaceDetection(complete, present, "inventory").Select(automatic, manual);

        Assert.Equal(module, selection.Module);
        Assert.Contains(display, selection.Display);
    }

    [Fact]
    public void TheServiceListKeepsOnlyDiagnosticServicesWithTheirState()
    {
        // Spooler is not a diagnostic service and is dropped. DrewTechSvc has no display name, so
        // its service name is used. No blank line separates the last two blocks, and the expected
        // order differs from the input order.
        const string output = """
            SERVICE_NAME: Spooler
            DISPLAY_NAME: Print Spooler
                    STATE              : 4  RUNNING

            SERVICE_NAME: GtsDataSync
            DISPLAY_NAME: Data Sync Agent
                    STATE              : 1  STOPPED
            SERVICE_NAME: DrewTechSvc
                    STATE              : 4  RUNNING
            """;

        Assert.Equal([new("DrewTechSvc", "DrewTechSvc", "RUNNING"), new ServiceSnapshot("GtsDataSync", "Data Sync Agent", "STOPPED")],
            SelrozoEnvironmentDiscovery.ParseScQueryOutput(output));
    }

    /// <summary>
    /// Each text also holds readings or notices that must not change the detected state.
    /// </summary>
    [Theory]
    [InlineData("VCI not connected. VIN JTDKB20U093512345, battery 12.6 V", SelrozoWorkflowState.VciDisconnected, "Disconnected")]
    [InlineData("Clear DTCs? Confirm to continue. A software update is available.", SelrozoWorkflowState.DtcClearConfirmation, null)]
    [InlineData("Health Check results complete. Controller statistics", SelrozoWorkflowState.HealthCheckResults, null)]
    public void TheScreenStateKeepsItsGatesAgainstLaterReadingsAndWordsInsideOtherWords(string text, SelrozoWorkflowState state, string? connection)
    {
        // All lists are empty, so the state comes from the page text alone.
        var environment = new SelrozoEnvironmentSnapshot(DateTimeOffset.Now, "bench", "tech", [], [], [], [], [], []);

        var observation = new SelrozoStateDetector().Detect(environment, new BrowserObservation(null, null, text, null, new Dictionary<string, string>()));

        Assert.Equal((state, connection), (observation.State, observation.Vehicle.ConnectionState));
    }
}
