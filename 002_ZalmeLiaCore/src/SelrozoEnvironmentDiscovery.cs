/*
 * Takes a one-off inventory of diagnostic tooling on this Windows machine: it checks fixed install
 * folders, reads uninstall registry entries, lists running processes, parses sc.exe service
 * output, and reads registered J2534 pass-through devices, then condenses all of it into summary
 * findings. Most probes keep only names that contain one of MatchTerms; J2534 entries are taken
 * unfiltered, and the process probe also keeps two extra name fragments. Each probe swallows its
 * own errors, so a failure produces a shorter or empty list rather than an exception.
 * DiscoverAsync does all of this synchronously and returns an already-completed task.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ZalmeLia.Core;

public sealed class SelrozoEnvironmentDiscovery : ISelrozoEnvironmentDiscovery
{
    /// <summary>
    /// The terms are matched as case-insensitive substrings, so short ones hit broadly: "Statistics
    /// Viewer" matches "TIS", and any name containing "MVCI" also matches "VCI".
    /// </summary>
    private static readonly string[] MatchTerms =
    [
        "Selrozo",
        "Techstream",
        "GTS",
        "GTSPlus",
        "TIS",
        "Denso",
        "Drew",
        "Mongoose",
        "J2534",
        "MVCI",
        "VCI",
    ];

    /// <summary>
    /// Only folders that exist when DiscoverAsync runs are reported; the drive letter is fixed to
    /// C.
    /// </summary>
    private static readonly string[] KnownDirectories =
    [
        @"C:\Selrozo Diagnostics\GTSPlus",
        @"C:\Selrozo Diagnostics\GTSPlus DataSync",
        @"C:\Program Files\Drew Technologies, Inc",
        @"C:\Program Files (x86)\Drew Technologies, Inc",
        @"C:\Program Files (x86)\DENSO CORPORATION",
        @"C:\Program Files (x86)\DENSO CORPORATION\Agent Lite",
    ];

    public Task<SelrozoEnvironmentSnapshot> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        // The case-insensitive Distinct keeps the same folder from being reported twice if it is
        // added again with different casing.
        var installDirectories = KnownDirectories
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var apps = DiscoverInstalledApplications();
        var processes = DiscoverProcesses();
        // The cancellation token is checked only inside the service probe, after sc.exe has
        // produced its output.
        var services = DiscoverServices(cancellationToken);
        var j2534 = DiscoverJ2534Devices();
        var findings = BuildFindings(installDirectories, apps, processes, services, j2534);

        return Task.FromResult(new SelrozoEnvironmentSnapshot(
            DateTimeOffset.Now,
            Environment.MachineName,
            Environment.UserName,
            installDirectories,
            apps,
            processes,
            services,
            j2534,
            findings));
    }

    internal static IReadOnlyList<InstalledApplication> DiscoverInstalledApplications()
    {
        var apps = new List<InstalledApplication>();
        // The per-user key is read along with both HKLM registry views, so 32-bit and 64-bit
        // installs are both found whatever the bitness of the current process.
        var roots = new[]
        {
            (Hive: RegistryHive.CurrentUser, View: RegistryView.Default, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry64, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry32, Path: @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        foreach (var root in roots)
        {
            // If a root cannot be opened or read, for example because access is denied, the rest
            // of that root is skipped, but apps already added are kept.
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(root.Hive, root.View);
                using var uninstallKey = baseKey.OpenSubKey(root.Path);
                if (uninstallKey is null) continue;

                foreach (var subName in uninstallKey.GetSubKeyNames())
                {
                    using var appKey = uninstallKey.OpenSubKey(subName);
                    var name = appKey?.GetValue("DisplayName") as string;
                    // Subkeys without a string DisplayName, such as updates or components, are
                    // skipped before the name is matched against the terms.
                    if (string.IsNullOrWhiteSpace(name) || !MatchesSelrozoEnvironment(name)) continue;

                    apps.Add(new InstalledApplication(
                        name,
                        appKey?.GetValue("DisplayVersion") as string,
                        appKey?.GetValue("Publisher") as string,
                        appKey?.GetValue("InstallLocation") as string));
                }
            }
            catch
            {
            }
        }

        // The same app often appears in both HKLM views. It is deduplicated case-insensitively on
        // name, version and location, keeping the first occurrence in root order (per-user, then
        // 64-bit, then 32-bit); a null version or location becomes an empty segment of the key.
        return apps
            .GroupBy(app => $"{app.DisplayName}|{app.DisplayVersion}|{app.InstallLocation}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(app => app.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static IReadOnlyList<ProcessSnapshot> DiscoverProcesses()
    {
        var results = new List<ProcessSnapshot>();
        // Every Process object is disposed in the finally block, including those skipped by
        // continue or those that throw.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Reading ProcessName can throw if the process has already exited; the catch
                // simply drops that process.
                if (!MatchesSelrozoEnvironment(process.ProcessName) && !process.ProcessName.Contains("msedge", StringComparison.OrdinalIgnoreCase) && !process.ProcessName.Contains("chrome", StringComparison.OrdinalIgnoreCase))
                    continue;

                results.Add(new ProcessSnapshot(process.ProcessName, process.Id, TryGetProcessPath(process)));
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return results
            .OrderBy(process => process.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(process => process.Id)
            .ToArray();
    }

    private static string? TryGetProcessPath(Process process)
    {
        try
        {
            // MainModule throws for protected processes or processes of the other bitness;
            // returning null keeps the process in the list with no path.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    private static IReadOnlyList<ServiceSnapshot> DiscoverServices(CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "query state= all",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            process.Start();
            // ReadToEnd blocks until sc.exe closes its output, so the 3-second wait afterwards
            // only bounds the exit itself, and its result is ignored.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(3000);
            // The catch below also catches this cancellation, so a cancelled call returns an empty
            // list rather than throwing.
            cancellationToken.ThrowIfCancellationRequested();
            return ParseScQueryOutput(output);
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Parses sc.exe's block format line by line, with each SERVICE_NAME line closing the previous
    /// record. For example, "SERVICE_NAME: VciHost", "DISPLAY_NAME: Vci Host", "STATE : 4  RUNNING"
    /// becomes ("VciHost", "Vci Host", "RUNNING"). Lines such as TYPE or WIN32_EXIT_CODE are
    /// ignored.
    /// </summary>
    public static IReadOnlyList<ServiceSnapshot> ParseScQueryOutput(string output)
    {
        var services = new List<ServiceSnapshot>();
        string? name = null;
        string? displayName = null;
        string? state = null;

        foreach (var rawLine in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
            {
                AddIfMatching();
                name = line["SERVICE_NAME:".Length..].Trim();
                // The display name defaults to the service name until a DISPLAY_NAME line
                // overrides it.
                displayName = name;
                state = null;
            }
            else if (line.StartsWith("DISPLAY_NAME:", StringComparison.OrdinalIgnoreCase))
            {
                displayName = line["DISPLAY_NAME:".Length..].Trim();
            }
            else if (line.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
            {
                var parts = line.Split(':', 2);
                var value = parts.Length == 2 ? parts[1].Trim() : line;
                // State takes the last space-separated token after the first colon: "4  RUNNING"
                // gives "RUNNING". A STATE line without a colon uses the whole line.
                state = value.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? value;
            }
        }

        // The final record has no following SERVICE_NAME line to close it, so it is flushed here.
        AddIfMatching();

        return services
            .OrderBy(service => service.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        void AddIfMatching()
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // The name and display name are matched together, so a hit on either one keeps the
            // service.
            if (!MatchesSelrozoEnvironment($"{name} {displayName}")) return;
            // A service with no STATE line is reported as "Unknown".
            services.Add(new ServiceSnapshot(name, displayName ?? name, state ?? "Unknown"));
        }
    }

    internal static IReadOnlyList<J2534Device> DiscoverJ2534Devices()
    {
        var devices = new List<J2534Device>();
        var roots = new[]
        {
            (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry64, Path: @"SOFTWARE\PassThruSupport.04.04"),
            (Hive: RegistryHive.LocalMachine, View: RegistryView.Registry32, Path: @"SOFTWARE\PassThruSupport.04.04"),
        };

        foreach (var root in roots)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(root.Hive, root.View);
                using var passThruKey = baseKey.OpenSubKey(root.Path);
                if (passThruKey is null) continue;

                foreach (var subName in passThruKey.GetSubKeyNames())
                {
                    using var deviceKey = passThruKey.OpenSubKey(subName);
                    if (deviceKey is null) continue;

                    devices.Add(new J2534Device(
                        subName,
                        $@"HKLM\{root.Path}\{subName}",
                        deviceKey.GetValue("FunctionLibrary") as string,
                        deviceKey.GetValue("ConfigApplication") as string));
                }
            }
            catch
            {
            }
        }

        // Devices are deduplicated by name only; the 64-bit view is read first, so its entry wins.
        return devices
            .GroupBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Always returns the same eight findings in a fixed order, each holding a category, a label, a
    /// value text and a found flag. An install row shows the first matching existing folder, or
    /// "Not found": if only the GTSPlus DataSync folder exists, the GTS+ row shows that path. The
    /// GTS+ process row's value is the bool text "True" or "False". The browser row counts any kept
    /// process whose name contains "edge" or "chrome", including processes kept because of
    /// MatchTerms.
    /// </summary>
    private static IReadOnlyList<DiscoveryFinding> BuildFindings(
        IReadOnlyList<string> paths,
        IReadOnlyList<InstalledApplication> apps,
        IReadOnlyList<ProcessSnapshot> processes,
        IReadOnlyList<ServiceSnapshot> services,
        IReadOnlyList<J2534Device> devices)
    {
        return
        [
            new DiscoveryFinding("Install", "GTS+ install", paths.FirstOrDefault(path => path.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))
                ?? "Not found", paths.Any(path => path.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))),
            new DiscoveryFinding("Install", "DENSO Agent Lite", paths.FirstOrDefault(path => path.Contains("DENSO", StringComparison.OrdinalIgnoreCase))
                ?? "Not found", paths.Any(path => path.Contains("DENSO", StringComparison.OrdinalIgnoreCase))),
            new DiscoveryFinding("Install", "Drew/J2534 tooling", paths.FirstOrDefault(path => path.Contains("Drew", StringComparison.OrdinalIgnoreCase))
                ?? "Not found", paths.Any(path => path.Contains("Drew", StringComparison.OrdinalIgnoreCase))),
            new DiscoveryFinding("Apps", "Selrozo-related installed apps", apps.Count.ToString(), apps.Count > 0),
            new DiscoveryFinding("Processes", "GTS+ running", processes.Any(process => process.Name.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase)).ToString(), processes.Any(process => process.Name.Contains("GTSPlus", StringComparison.OrdinalIgnoreCase))),
            new DiscoveryFinding("Processes", "Browser/WebView processes", processes.Count(process => process.Name.Contains("edge", StringComparison.OrdinalIgnoreCase) || process.Name.Contains("chrome", StringComparison.OrdinalIgnoreCase)).ToString(), processes.Any(process => process.Name.Contains("edge", StringComparison.OrdinalIgnoreCase) || process.Name.Contains("chrome", StringComparison.OrdinalIgnoreCase))),
            new DiscoveryFinding("Services", "GTS services", services.Count.ToString(), services.Count > 0),
            new DiscoveryFinding("J2534", "Registered J2534 devices", devices.Count.ToString(), devices.Count > 0),
        ];
    }

    /// <summary>
    /// A single case-insensitive substring hit on any term is enough for a match.
    /// </summary>
    private static bool MatchesSelrozoEnvironment(string text) =>
        MatchTerms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
}
