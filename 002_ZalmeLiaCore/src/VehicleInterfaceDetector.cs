/*
 * Finds vehicle interface devices present on Windows through a WMI query of Plug and Play
 * entities, then picks one to use. DetectAsync shares one background query among concurrent
 * callers and gives up four seconds after that query started, returning Unknown. Select turns a
 * completed detection into a chosen module, a status message and the chosen device's instance id.
 */
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace ZalmeLia.Core;

public sealed record VehicleInterfaceDetection(
    bool Complete,
    IReadOnlyList<PresentVehicleInterface> Devices,
    string Message)
{
    /// <summary>
    /// Incomplete result with no devices, used for timeouts, query failures and malformed entries;
    /// Select turns it into the unavailable message.
    /// </summary>
    public static VehicleInterfaceDetection Unknown { get; } = new(
        false, Array.Empty<PresentVehicleInterface>(), "Interface detection unavailable");

    /// <summary>
    /// Automatic mode treats every device as a candidate; manual mode keeps only devices identified
    /// as the requested module. A module comes back only for exactly one recognized candidate with
    /// a healthy driver.
    /// </summary>
    public VehicleInterfaceSelection Select(bool automatic, VehicleInterfaceModule manual)
    {
        if (!Complete)
            return new(null, "Interface detection unavailable", null);
        if (Devices.Count == 0)
            return new(null, "No interface connected", null);
        var supported = automatic
            ? Devices.ToArray()
            : Devices.Where(d => Identify(d.HardwareIds) == manual).ToArray();
        if (supported.Length == 0)
            return new(null, $"{DisplayName(manual)} is not connected", null);
        if (supported.Length > 1)
        {
            // Decides which hint to show for several candidates; unrecognized devices all count as
            // one null value, so two of them get the same-model hint.
            var distinctModules = supported.Select(d => Identify(d.HardwareIds)).Distinct().Count();
            return new(null, distinctModules == 1
                ? "Multiple interfaces of the same model — unplug extras"
                : "Multiple interfaces connected — select one in Settings", null);
        }
        var device = supported[0];
        var module = Identify(device.HardwareIds);
        // Reachable only in automatic mode, because manual filtering keeps just devices that
        // identify as the requested module.
        if (module is null)
            return new(null, $"{device.Name} — not supported", device.InstanceId);
        if (!device.DriverHealthy)
            return new(null, $"{DisplayName(module.Value)} — driver needs attention", device.InstanceId);
        return new(module, $"{DisplayName(module.Value)} ({(automatic ? "automatic" : "manual")})", device.InstanceId);
    }

    public static string DisplayName(VehicleInterfaceModule module) => module switch
    {
        VehicleInterfaceModule.MongooseMfc => "MongoosePro MFC",
        VehicleInterfaceModule.MongooseMfc3 => "Mongoose-Plus MFC3",
        _ => "Unknown interface"
    };

    /// <summary>
    /// Uppercases the ids and matches each module's id exactly. Ids matching both modules or
    /// neither give null, so only the second id present yields MongooseMfc3.
    /// </summary>
    internal static VehicleInterfaceModule? Identify(IEnumerable<string> ids)
    {
        var normalized = ids.Select(id => id.ToUpperInvariant()).ToArray();
        var mfc = normalized.Contains(@"USB\VID_18E1&PID_0100");
        var mfc3 = normalized.Contains(@"USB\VID_18E1&PID_018A&MI_02");
        return mfc == mfc3 ? null : mfc ? VehicleInterfaceModule.MongooseMfc : VehicleInterfaceModule.MongooseMfc3;
    }
}

public sealed record VehicleInterfaceSelection(VehicleInterfaceModule? Module, string Display, string? InstanceId);

public sealed class VehicleInterfaceDetector
{
    /// <summary>
    /// Guards _pending and _pendingStartedAt so concurrent callers join one running query.
    /// </summary>
    private readonly object _gate = new();
    private Task<VehicleInterfaceDetection>? _pending;
    private long _pendingStartedAt;

    public async Task<VehicleInterfaceDetection> DetectAsync(CancellationToken cancellationToken = default)
    {
        Task<VehicleInterfaceDetection> task;
        TimeSpan remaining;
        lock (_gate)
        {
            // Starts a query only when none exists or the last one finished, so finished results
            // are never reused.
            if (_pending is null || _pending.IsCompleted)
            {
                _pendingStartedAt = Stopwatch.GetTimestamp();
                _pending = Task.Run(Detect);
            }
            task = _pending;
            // Measured from the shared query's start, not this call: a caller joining 3 seconds in
            // waits at most 1 second.
            remaining = TimeSpan.FromSeconds(4) - Stopwatch.GetElapsedTime(_pendingStartedAt);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Late joiners get Unknown at once while the shared query keeps running.
        if (remaining <= TimeSpan.Zero)
            return VehicleInterfaceDetection.Unknown;
        // WaitAsync stops only the waiting, not the query; a timeout becomes Unknown, while
        // cancellation propagates as an exception.
        try { return await task.WaitAsync(remaining, cancellationToken).ConfigureAwait(false); }
        catch (TimeoutException) { return VehicleInterfaceDetection.Unknown; }
    }

    /// <summary>
    /// Runs on a worker thread; any exception from the query, including its own 3-second timeout,
    /// becomes Unknown.
    /// </summary>
    private static VehicleInterfaceDetection Detect()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"root\CIMV2",
                "SELECT DeviceID, Name, HardwareID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Present = TRUE AND (PNPClass = 'VehiclePassThru' OR Name LIKE '%Mongoose%' OR Name LIKE '%J2534%' OR DeviceID LIKE 'USB\\\\VID_18E1&PID_0100%' OR DeviceID LIKE 'USB\\\\VID_18E1&PID_018A%')",
                new System.Management.EnumerationOptions { ReturnImmediately = false, Timeout = TimeSpan.FromSeconds(3) });
            using var results = searcher.Get();
            var devices = new List<PresentVehicleInterface>();
            foreach (ManagementObject device in results)
            {
                using (device)
                {
                    // A 65th kept entry, or a missing or blank DeviceID, makes the whole inventory
                    // Unknown rather than partial.
                    if (devices.Count >= 64)
                        return VehicleInterfaceDetection.Unknown;
                    if (device["DeviceID"] is not string instanceId)
                        return VehicleInterfaceDetection.Unknown;
                    var hardwareIds = device["HardwareID"] as string[] ?? Array.Empty<string>();
                    if (string.IsNullOrWhiteSpace(instanceId))
                        return VehicleInterfaceDetection.Unknown;
                    // Entries with an id under the second module's prefix that Identify does not
                    // recognize, such as a different MI_ suffix, are dropped silently.
                    if (hardwareIds.Any(h => h.StartsWith(@"USB\VID_18E1&PID_018A", StringComparison.OrdinalIgnoreCase))
                        && VehicleInterfaceDetection.Identify(hardwareIds) is null)
                        continue;
                    devices.Add(new(
                        instanceId,
                        (device["Name"] as string) ?? "Unknown interface",
                        hardwareIds,
                        device["ConfigManagerErrorCode"] is uint status && status == 0));
                }
            }
            // Collapses duplicate instance ids case-insensitively, keeping the first seen.
            return new(true, devices.DistinctBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToArray(),
                "Windows connected-device inventory");
        }
        catch
        {
            return VehicleInterfaceDetection.Unknown;
        }
    }
}
