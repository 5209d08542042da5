using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Automation;
using Microsoft.Win32;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    private static readonly string[] BrowserProcessNames = ["msedge", "chrome", "brave", "opera"];

    /// <summary>Process names as Process.ProcessName reports them, without ".exe".</summary>
    private static bool IsBrowserProcess(string processName)
        => BrowserProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This tool, its Node driver and the command windows that launch automation; their windows
    /// are never taken for a diagnostic session.
    /// </summary>
    private static bool IsAutomationHostProcess(string processName)
        => processName.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase)
           || new[] { "node", "cmd", "powershell", "pwsh", "conhost", "WindowsTerminal" }
               .Contains(processName, StringComparer.OrdinalIgnoreCase);

    private static bool IsPortListening(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The registered App Path first, then the standard install folders.</summary>
    private static bool TryResolveEdgeExecutablePath(out string edgePath)
    {
        var candidates = new[]
        {
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", null, null) as string,
            Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe", null, null) as string,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe")
        };
        edgePath = candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)) ?? string.Empty;
        return edgePath.Length > 0;
    }

    private static bool TryGetProcessCommandLine(int processId, out string commandLine)
    {
        commandLine = string.Empty;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
            using var results = searcher.Get();
            foreach (ManagementBaseObject process in results)
            {
                using (process)
                {
                    commandLine = process["CommandLine"] as string ?? string.Empty;
                }
            }
        }
        catch
        {
            commandLine = string.Empty;
        }

        return commandLine.Length > 0;
    }

    /// <summary>
    /// A browser root (no --type switch) started with exactly the real-GTS automation profile and
    /// exactly the expected URL.
    /// </summary>
    private static bool IsAutomationOwnedRealGtsBrowserRoot(string commandLine, string expectedUrl)
        => GtsBrowserCommandLineValidator.HasExactDedicatedUserDataDirectory(
               commandLine,
               Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                   "ZalmeLia",
                   RealGtsBrowserProfileName))
           && GtsBrowserCommandLineValidator.HasExactPositionalUrl(commandLine, expectedUrl);

    /// <summary>
    /// Complete is false when any browser process could not be read, so an empty Roots list is a
    /// proof of absence only together with Complete.
    /// </summary>
    private static GtsOwnedBrowserRootScan FindAutomationOwnedRealGtsBrowserRootProcesses(string launchTarget)
    {
        if (!TryResolveBrowserLaunchUrl(launchTarget, out var expectedUrl))
        {
            return new GtsOwnedBrowserRootScan(true, []);
        }

        var roots = new List<GtsOwnedBrowserProcessIdentity>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe' OR Name = 'chrome.exe' OR Name = 'brave.exe' OR Name = 'opera.exe'");
            using var results = searcher.Get();
            foreach (ManagementBaseObject row in results)
            {
                using (row)
                {
                    var processId = Convert.ToInt32(row["ProcessId"]);
                    if (row["CommandLine"] is not string commandLine || string.IsNullOrWhiteSpace(commandLine))
                    {
                        return new GtsOwnedBrowserRootScan(false, []);
                    }

                    if (!IsAutomationOwnedRealGtsBrowserRoot(commandLine, expectedUrl))
                    {
                        continue;
                    }

                    try
                    {
                        using var process = Process.GetProcessById(processId);
                        roots.Add(new GtsOwnedBrowserProcessIdentity(
                            processId,
                            process.StartTime.ToUniversalTime().Ticks,
                            expectedUrl));
                    }
                    catch (ArgumentException)
                    {
                        // The root exited after the snapshot.
                    }
                }
            }
        }
        catch
        {
            return new GtsOwnedBrowserRootScan(false, []);
        }

        return new GtsOwnedBrowserRootScan(true, roots);
    }

    /// <summary>
    /// Visible windows of browser processes proven, by command line, to run the automation
    /// profile. An ownership lookup that cannot complete yields none.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindTrackedAutomationOwnedBrowserWindows()
    {
        var browserWindows = new List<(AutomationElement Window, int ProcessId)>();
        foreach (var window in FindCandidateTopLevelWindows())
        {
            try
            {
                using var process = Process.GetProcessById(window.Current.ProcessId);
                if (IsBrowserProcess(process.ProcessName))
                {
                    browserWindows.Add((window, process.Id));
                }
            }
            catch
            {
                // A window whose process is gone is not tracked.
            }
        }

        return TryFindAutomationOwnedBrowserProcessIds(
                browserWindows.Select(pair => pair.ProcessId).ToHashSet(),
                out var ownedProcessIds)
            ? browserWindows.Where(pair => ownedProcessIds.Contains(pair.ProcessId)).Select(pair => pair.Window).ToArray()
            : [];
    }

    /// <summary>
    /// Kills each owned root's process tree after proving, on the open handle, that it is still
    /// the same process with the same owned command line. A root that already exited counts as
    /// closed; one that survives ten seconds leaves the result NotCompleted.
    /// </summary>
    private static async Task<GtsSessionCleanupResult> KillBrowserProcessTreesAsync(
        IReadOnlyList<GtsOwnedBrowserProcessIdentity> roots,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsSensitiveUiaActionSessionQuarantined())
            {
                return GtsSessionCleanupResult.UiaSessionQuarantined;
            }

            Process process;
            try
            {
                process = Process.GetProcessById(root.ProcessId);
            }
            catch (ArgumentException)
            {
                continue;
            }

            using (process)
            {
                if (!IsExactProcessHandle(process, root.ProcessId, root.ProcessStartedAtUtcTicks))
                {
                    // Exited or the id was reused: the recorded root is gone and nothing else is signaled.
                    continue;
                }

                if (!TryGetProcessCommandLine(root.ProcessId, out var commandLine)
                    || !IsAutomationOwnedRealGtsBrowserRoot(commandLine, root.ExpectedUrl)
                    || !IsExactProcessHandle(process, root.ProcessId, root.ProcessStartedAtUtcTicks))
                {
                    return GtsSessionCleanupResult.NotCompleted;
                }

                if (!TryRunMutationWhenSensitiveUiaAvailable(() =>
                    {
                        process.Kill(entireProcessTree: true);
                        return true;
                    }))
                {
                    return IsSensitiveUiaActionSessionQuarantined()
                        ? GtsSessionCleanupResult.UiaSessionQuarantined
                        : GtsSessionCleanupResult.NotCompleted;
                }

                progress?.Report($"Closed diagnostic browser process tree {root.ProcessId}.");
                using var exitTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                exitTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                try
                {
                    await process.WaitForExitAsync(exitTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return GtsSessionCleanupResult.NotCompleted;
                }
            }
        }

        return GtsSessionCleanupResult.Completed;
    }
}
