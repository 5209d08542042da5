using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalmeLia.Core;

/// <summary>
/// One battery-voltage reading. ProbePath names what produced it (the J2534 library, or the screen
/// source for a screen-scraped reading) and RawOutput holds that source's transcript.
/// </summary>
public sealed record VehicleVoltageReading(
    bool Succeeded,
    double? Voltage,
    string ConnectionState,
    string Message,
    string? ProbePath = null,
    string? RawOutput = null,
    bool FromScreenScrape = false);

/// <summary>
/// Reads the vehicle battery voltage through the selected Mongoose cable's J2534 library, as the
/// J2534 probe does: PassThruOpen, PassThruIoctl READ_VBATT (millivolts), PassThruClose.
/// </summary>
public sealed class MongooseVoltageReader
{
    /// <summary>Below this the cable reads no vehicle battery: it is not on the DLC.</summary>
    public const double DlcUnpluggedBelowVolts = 1.0;
    /// <summary>
    /// Readings from 1.0 V up to 8.0 V still succeed but report "Low voltage".
    /// </summary>
    private const double ConnectedVoltageThreshold = 8.0;
    private const string DlcUnpluggedState = "Disconnected";
    /// <summary>
    /// IsDeviceInUse looks for this text in RawOutput, so it must stay the name StatusName gives
    /// status 14.
    /// </summary>
    private const string DeviceInUseStatus = "ERR_DEVICE_IN_USE";
    // Points the reader at another J2534 library file, as it does the probe.
    private const string LibraryOverrideVariable = "ZALMELIA_J2534_LIBRARY";
    /// <summary>
    /// READ_VBATT is sent with the device id in the channel slot and no input; the driver writes
    /// millivolts to the output.
    /// </summary>
    private const uint ReadVbatt = 3;

    private readonly VehicleInterfaceModule _module;
    private readonly string? _functionLibraryPath;
    private readonly string? _deviceName;

    /// <summary>
    /// A null library path means the module's installed driver; a null device name lets
    /// PassThruOpen pick the default device.
    /// </summary>
    public MongooseVoltageReader(VehicleInterfaceModule module, string? functionLibraryPath, string? deviceName)
    {
        _module = module;
        _functionLibraryPath = functionLibraryPath;
        _deviceName = deviceName;
    }

    /// <summary>
    /// The device name is marshalled as an ANSI string, and a null name passes a null pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int PassThruOpen(string? name, ref uint deviceId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PassThruClose(uint deviceId);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PassThruIoctl(uint channelId, uint ioctlId, IntPtr input, ref uint output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int PassThruGetLastError(StringBuilder errorDescription);

    /// <summary>
    /// The driver call runs on the thread pool; cancelling stops the wait, not a call that hangs in
    /// the driver.
    /// </summary>
    public Task<VehicleVoltageReading> ReadAsync(CancellationToken cancellationToken = default)
        => Task.Run(Read, cancellationToken).WaitAsync(cancellationToken);

    /// <summary>The cable answered that another application holds it open.</summary>
    public static bool IsDeviceInUse(VehicleVoltageReading reading)
        => !reading.Succeeded && reading.RawOutput?.Contains(DeviceInUseStatus, StringComparison.Ordinal) == true;

    /// <summary>The cable answered, with no vehicle battery on its connector.</summary>
    public static bool IsDlcUnplugged(VehicleVoltageReading reading)
        => !reading.Succeeded && reading.Voltage is null && reading.ConnectionState == DlcUnpluggedState;

    private VehicleVoltageReading Read()
    {
        var displayName = VehicleInterfaceDetection.DisplayName(_module);
        // An explicit path wins, then the environment override, then the module's default. Other
        // modules have no default and report the DLL as not found.
        var path = _functionLibraryPath ?? Environment.GetEnvironmentVariable(LibraryOverrideVariable) ?? _module switch
        {
            VehicleInterfaceModule.MongooseMfc => @"C:\Program Files (x86)\Drew Technologies, Inc\J2534\MongoosePro MFC\monpm432.dll",
            VehicleInterfaceModule.MongooseMfc3 => @"C:\Program Files (x86)\Drew Technologies, Inc\J2534\Mongoose-Plus MFC3\mongooseplus_mfc3_0404_32.dll",
            _ => null
        };
        // The probed path is returned as ProbePath even when the file is missing.
        if (path is null || !File.Exists(path))
        {
            return new(false, null, "Unknown", displayName + " J2534 DLL was not found.", path);
        }

        var output = new StringBuilder();
        (bool Succeeded, double? Voltage, string State, string Message) result;
        IntPtr library;
        try
        {
            // Load failures of any other kind propagate to the caller.
            library = NativeLibrary.Load(path);
        }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException)
        {
            return new(false, null, "Unknown", displayName + " J2534 DLL could not be loaded: " + exception.Message, path);
        }

        try
        {
            // A missing export throws here; the outer finally still frees the library.
            T Export<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
            var getLastError = Export<PassThruGetLastError>("PassThruGetLastError");
            string LastError()
            {
                var text = new StringBuilder(256);
                return $"LastError status={StatusName(getLastError(text))} text=\"{text}\"";
            }

            uint deviceId = 0;
            var status = Export<PassThruOpen>("PassThruOpen")(_deviceName, ref deviceId);
            if (status != 0)
            {
                output.AppendLine("PassThruOpen failed: " + StatusName(status)).AppendLine(LastError());
                // Open failed, so there is no device to close; the finally still frees the
                // library.
                return new(false, null, "Unknown", $"{displayName} could not be opened: {StatusName(status)}.", path, output.ToString().TrimEnd());
            }

            output.AppendLine($"PassThruOpen OK. DeviceID={deviceId}");
            // Close runs whether or not READ_VBATT succeeded. Its status is logged, not acted on.
            try
            {
                uint millivolts = 0;
                status = Export<PassThruIoctl>("PassThruIoctl")(deviceId, ReadVbatt, IntPtr.Zero, ref millivolts);
                if (status != 0)
                {
                    output.AppendLine("READ_VBATT failed: " + StatusName(status)).AppendLine(LastError());
                    result = (false, null, "Unknown", $"{displayName} did not report battery voltage: {StatusName(status)}.");
                }
                else
                {
                    // 12600 mV gives "12.6 V", Connected, and 7900 gives "7.9 V", Low voltage. 400
                    // gives "0.4 V", which fails as Disconnected with no Voltage.
                    var volts = millivolts / 1000.0;
                    var text = volts.ToString("0.0", CultureInfo.InvariantCulture) + " V";
                    output.AppendLine($"READ_VBATT raw: {millivolts}").AppendLine("Vehicle battery voltage: " + text);
                    result = volts < DlcUnpluggedBelowVolts
                        ? (false, null, DlcUnpluggedState, $"DLC unplugged: {displayName} reads {text} at the vehicle connector.")
                        : (true, volts, volts >= ConnectedVoltageThreshold ? "Connected" : "Low voltage", $"J2534 voltage detected: {text}.");
                }
            }
            finally
            {
                output.AppendLine("PassThruClose: " + StatusName(Export<PassThruClose>("PassThruClose")(deviceId)));
            }
        }
        finally
        {
            // The library is freed only after PassThruClose; no delegate from Export may be called
            // after this.
            NativeLibrary.Free(library);
        }

        return new(result.Succeeded, result.Voltage, result.State, result.Message, path, output.ToString().TrimEnd());
    }

    /// <summary>
    /// Unmapped codes print as eight hex digits: 40 becomes 0x00000028, and -1 becomes 0xFFFFFFFF.
    /// </summary>
    private static string StatusName(int status) => status switch
    {
        0 => "STATUS_NOERROR",
        1 => "ERR_NOT_SUPPORTED",
        2 => "ERR_INVALID_CHANNEL_ID",
        3 => "ERR_INVALID_PROTOCOL_ID",
        4 => "ERR_NULL_PARAMETER",
        5 => "ERR_INVALID_IOCTL_VALUE",
        6 => "ERR_INVALID_FLAGS",
        7 => "ERR_FAILED",
        8 => "ERR_DEVICE_NOT_CONNECTED",
        9 => "ERR_TIMEOUT",
        10 => "ERR_INVALID_MSG",
        11 => "ERR_INVALID_TIME_INTERVAL",
        12 => "ERR_EXCEEDED_LIMIT",
        13 => "ERR_INVALID_MSG_ID",
        14 => DeviceInUseStatus,
        15 => "ERR_INVALID_IOCTL_ID",
        16 => "ERR_BUFFER_EMPTY",
        17 => "ERR_BUFFER_FULL",
        18 => "ERR_BUFFER_OVERFLOW",
        19 => "ERR_PIN_INVALID",
        20 => "ERR_CHANNEL_IN_USE",
        21 => "ERR_MSG_PROTOCOL_ID",
        22 => "ERR_INVALID_FILTER_ID",
        23 => "ERR_NO_FLOW_CONTROL",
        24 => "ERR_NOT_UNIQUE",
        25 => "ERR_INVALID_BAUDRATE",
        26 => "ERR_INVALID_DEVICE_ID",
        _ => $"0x{status:X8}"
    };
}
