using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine("ZalmeLia J2534 Mongoose Probe");
        Console.WriteLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");
        if (!MongooseVimProfile.TryParse(args, out MongooseVimProfile vim, out string? vimError))
        {
            Console.WriteLine("ERROR: " + vimError);
            Console.WriteLine("Usage: ZalmeLia.J2534Probe [--vim mfc|mfc3] [--vin]");
            return 1;
        }

        Console.WriteLine("VIM: " + vim.DisplayName);
        Console.WriteLine("DLL: " + vim.FunctionLibraryPath);
        if (!File.Exists(vim.FunctionLibraryPath))
        {
            Console.WriteLine("ERROR: " + vim.DisplayName + " J2534 DLL was not found.");
            return 2;
        }

        // This must run before the first PassThru call, because the resolver binds the DLL import
        // name on that first call.
        Native.Configure(vim.FunctionLibraryPath);
        // From here on, the working directory is the driver's folder for the rest of the run.
        Environment.CurrentDirectory = Path.GetDirectoryName(vim.FunctionLibraryPath)!;

        uint deviceId = 0;
        int status = Native.PassThruOpen(IntPtr.Zero, ref deviceId);
        if (status != 0)
        {
            Console.WriteLine("PassThruOpen failed: " + StatusName(status));
            Console.WriteLine(LastError());
            return 3;
        }

        try
        {
            Console.WriteLine($"PassThruOpen OK. DeviceID={deviceId}");

            StringBuilder firmware = new StringBuilder(80);
            StringBuilder dll = new StringBuilder(80);
            StringBuilder api = new StringBuilder(80);
            int versionStatus = Native.PassThruReadVersion(deviceId, firmware, dll, api);
            if (versionStatus == 0)
            {
                Console.WriteLine($"Firmware: {firmware}");
                Console.WriteLine($"DLL: {dll}");
                Console.WriteLine($"API: {api}");
            }
            else
            {
                Console.WriteLine("PassThruReadVersion failed: " + StatusName(versionStatus));
                Console.WriteLine(LastError());
            }

            uint batteryRaw = 0;
            // Ioctl 3 is the battery voltage read named in the error text. A failure here ends the
            // run with exit code 4, but the finally block still closes the device.
            int ioctlStatus = Native.PassThruIoctl(deviceId, 3, IntPtr.Zero, ref batteryRaw);
            if (ioctlStatus != 0)
            {
                Console.WriteLine("READ_VBATT failed: " + StatusName(ioctlStatus));
                Console.WriteLine(LastError());
                return 4;
            }

            Console.WriteLine($"READ_VBATT raw: {batteryRaw}");
            Console.WriteLine("Vehicle battery voltage: " + FormatPassThruVoltage(batteryRaw));

            // The ISO 15765 attempt runs first, and the raw CAN path runs only when it returns
            // null.
            if (args.Contains("--vin", StringComparer.OrdinalIgnoreCase))
            {
                string? vin = ReadOnboardVin(deviceId) ?? ReadStandardCanVin(deviceId);
                Console.WriteLine(string.IsNullOrWhiteSpace(vin)
                    ? "VIN: not detected from standard OBD Mode 09 PID 02."
                    : "VIN: " + vin);
            }

            return 0;
        }
        finally
        {
            // This runs on every exit after a successful open, including the early return 4, so
            // the device is always closed once it has been opened.
            int closeStatus = Native.PassThruClose(deviceId);
            Console.WriteLine("PassThruClose: " + StatusName(closeStatus));
        }
    }

    static string FormatPassThruVoltage(uint raw)
    {
        // The raw value is read as millivolts. For example, 12600 gives "12.6 V", and the
        // invariant culture keeps the decimal point.
        double volts = raw / 1000.0;
        return volts.ToString("0.0", CultureInfo.InvariantCulture) + " V";
    }

    static string? ReadOnboardVin(uint deviceId)
    {
        Console.WriteLine("Trying VIN via J2534 ISO15765...");
        uint channelId = 0;
        // Protocol 6 is the ISO 15765 channel named in the log line, at 500 kbit/s. The driver
        // handles ISO-TP segmentation here, so each received message holds the whole reassembled
        // response after its 4-byte CAN ID.
        int status = Native.PassThruConnect(deviceId, 6, 0, 500_000, ref channelId);
        if (status != 0)
        {
            Console.WriteLine("PassThruConnect ISO15765/500k failed: " + StatusName(status));
            Console.WriteLine(LastError());
            return null;
        }

        try
        {
            // The return codes of both ioctls are ignored, so a failure here never stops the VIN
            // request.
            Native.PassThruIoctlRaw(channelId, 7, IntPtr.Zero, IntPtr.Zero);
            Native.PassThruIoctlRaw(channelId, 8, IntPtr.Zero, IntPtr.Zero);

            // One flow control filter per OBD response ID 0x7E8 to 0x7EF, each paired with its
            // physical request ID 8 below, so the driver passes the replies through.
            for (uint id = 0x7E8; id <= 0x7EF; id++)
            {
                PassThruMsg[] mask = { PassThruMsg.Create(6, 0x40, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }) };
                PassThruMsg[] pattern = { PassThruMsg.Create(6, 0x40, new byte[] { 0x00, 0x00, (byte)(id >> 8), (byte)id }) };
                PassThruMsg[] flowControl = { PassThruMsg.Create(6, 0x40, new byte[] { 0x00, 0x00, (byte)((id - 8) >> 8), (byte)(id - 8) }) };
                uint filterId = 0;
                int filterStatus = Native.PassThruStartMsgFilter(channelId, 3, mask, pattern, flowControl, ref filterId);
                if (filterStatus != 0) Console.WriteLine($"Flow control filter 0x{id:X} failed: " + StatusName(filterStatus));
            }

            // Standard Mode 09 PID 02: request VIN from any ECU on ISO15765 broadcast ID 0x7DF.
            // Payload starts right after Data[0..3].
            var request = PassThruMsg.Create(6, 0x40, new byte[]
            {
                0x00, 0x00, 0x07, 0xDF, // CAN ID 0x7DF
                0x09, 0x02,             // Mode 09 PID 02 VIN
            });
            PassThruMsg[] toWrite = { request };
            uint written = 1;
            int writeStatus = Native.PassThruWriteMsgs(channelId, toWrite, ref written, 1000);
            if (writeStatus != 0)
            {
                Console.WriteLine("VIN request write failed: " + StatusName(writeStatus));
                Console.WriteLine(LastError());
                return null;
            }

            List<byte> accumulated = new List<byte>();
            // Responses are gathered for up to 5 seconds. Each read waits at most 500 ms, so the
            // loop makes about ten read attempts.
            DateTimeOffset deadline = DateTimeOffset.Now.AddSeconds(5);
            while (DateTimeOffset.Now < deadline)
            {
                // Each read asks for up to 20 messages. Because received is passed by reference,
                // it goes in as the capacity and comes back as the count.
                PassThruMsg[] response = Enumerable.Range(0, 20).Select(_ => PassThruMsg.CreateEmpty()).ToArray();
                uint received = (uint)response.Length;
                int readStatus = Native.PassThruReadMsgs(channelId, response, ref received, 500);
                // Status 16 is ERR_BUFFER_EMPTY, which just means nothing arrived yet, so the loop
                // keeps polling instead of failing.
                if (readStatus == 16 || received == 0) continue;

                // Status 9 is ERR_TIMEOUT: fewer messages than asked for arrived in time, and those
                // that did are still counted in received.
                if (readStatus != 0 && readStatus != 9)
                {
                    Console.WriteLine("VIN response read failed: " + StatusName(readStatus));
                    Console.WriteLine(LastError());
                    return null;
                }

                for (int i = 0; i < received; i++)
                {
                    // Only the first DataSize bytes are valid. The rest of the 4128-byte array is
                    // zero padding.
                    byte[] data = response[i].Data.Take((int)response[i].DataSize).ToArray();
                    Console.WriteLine($"RX {i}: {Convert.ToHexString(data)}");
                    // Bytes from every ECU and every read are appended to one list, so a VIN can
                    // be found even when it is split across messages.
                    accumulated.AddRange(ExtractVinPayload(data));
                }

                string? vin = FindVinCandidate(accumulated);
                if (!string.IsNullOrWhiteSpace(vin)) return vin;
            }
        }
        finally
        {
            int disconnectStatus = Native.PassThruDisconnect(channelId);
            Console.WriteLine("PassThruDisconnect: " + StatusName(disconnectStatus));
        }

        return null;
    }

    static string? ReadStandardCanVin(uint deviceId)
    {
        Console.WriteLine("Trying VIN via raw CAN ISO-TP fallback...");
        uint channelId = 0;
        // Protocol 5 is raw CAN. The driver does no ISO-TP handling here, so frames are
        // reassembled by hand below and flow control is sent manually.
        int status = Native.PassThruConnect(deviceId, 5, 0, 500_000, ref channelId);
        if (status != 0)
        {
            Console.WriteLine("PassThruConnect CAN/500k failed: " + StatusName(status));
            Console.WriteLine(LastError());
            return null;
        }

        try
        {
            Native.PassThruIoctlRaw(channelId, 7, IntPtr.Zero, IntPtr.Zero);
            Native.PassThruIoctlRaw(channelId, 8, IntPtr.Zero, IntPtr.Zero);

            // Pass filter for the OBD response IDs 0x7E8 to 0x7EF.
            PassThruMsg[] passMask = { PassThruMsg.Create(5, 0, new byte[] { 0xFF, 0xFF, 0xFF, 0xF8 }) };
            PassThruMsg[] passPattern = { PassThruMsg.Create(5, 0, new byte[] { 0x00, 0x00, 0x07, 0xE8 }) };
            uint passFilterId = 0;
            int passFilterStatus = Native.PassThruStartMsgFilter(channelId, 1, passMask, passPattern, null, ref passFilterId);
            if (passFilterStatus != 0) Console.WriteLine("Raw CAN pass filter failed: " + StatusName(passFilterStatus));

            // Mode 09 PID 02 on standard OBD broadcast. ISO-TP single frame: 02 09 02 + filler.
            var request = PassThruMsg.Create(5, 0, new byte[]
            {
                0x00, 0x00, 0x07, 0xDF,
                0x02, 0x09, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00,
            });
            PassThruMsg[] toWrite = { request };
            uint written = 1;
            int writeStatus = Native.PassThruWriteMsgs(channelId, toWrite, ref written, 1000);
            if (writeStatus != 0)
            {
                Console.WriteLine("Raw CAN VIN request write failed: " + StatusName(writeStatus));
                Console.WriteLine(LastError());
                return null;
            }

            Dictionary<uint, List<byte>> buffers = new Dictionary<uint, List<byte>>();
            HashSet<uint> completed = new HashSet<uint>();
            DateTimeOffset deadline = DateTimeOffset.Now.AddSeconds(6);
            while (DateTimeOffset.Now < deadline)
            {
                PassThruMsg[] response = Enumerable.Range(0, 20).Select(_ => PassThruMsg.CreateEmpty()).ToArray();
                uint received = (uint)response.Length;
                int readStatus = Native.PassThruReadMsgs(channelId, response, ref received, 500);
                if (readStatus == 16 || received == 0) continue;

                if (readStatus != 0 && readStatus != 9)
                {
                    Console.WriteLine("Raw CAN VIN response read failed: " + StatusName(readStatus));
                    Console.WriteLine(LastError());
                    return null;
                }

                for (int i = 0; i < received; i++)
                {
                    byte[] data = response[i].Data.Take((int)response[i].DataSize).ToArray();
                    Console.WriteLine($"RAW RX {i}: {Convert.ToHexString(data)}");
                    // A usable frame needs 4 ID bytes plus 8 data bytes. Shorter frames would make
                    // the payload indexing below go out of range.
                    if (data.Length < 12) continue;

                    uint canId = ReadUInt32(data);
                    // Only the standard OBD response IDs 0x7E8 to 0x7EF are accepted. Other bus
                    // traffic is skipped.
                    if (canId < 0x7E8 || canId > 0x7EF) continue;

                    byte[] payload = data.Skip(4).Take(8).ToArray();
                    byte pci = payload[0];
                    // The high nibble of the PCI byte gives the ISO-TP frame type: 0x00 is a
                    // single frame, 0x10 a first frame and 0x20 a consecutive frame.
                    int frameType = pci & 0xF0;

                    if (frameType == 0x00)
                    {
                        int singleLength = pci & 0x0F;
                        string? vin = TryExtractVin(payload.Skip(1).Take(singleLength));
                        if (!string.IsNullOrWhiteSpace(vin)) return vin;
                        continue;
                    }

                    if (frameType == 0x10)
                    {
                        // The length is 12 bits, taken from the PCI low nibble and the next byte.
                        // For example, 10 14 gives 0x014, which is 20 bytes.
                        int totalLength = ((pci & 0x0F) << 8) | payload[1];
                        // A new first frame from the same ECU replaces any partial buffer it had,
                        // so a restarted transfer does not mix with stale bytes.
                        buffers[canId] = payload.Skip(2).ToList();
                        completed.Remove(canId);
                        // The ECU sends its consecutive frames only after it receives this flow
                        // control frame, so it must go out before any 0x20 frames can arrive.
                        SendIsoTpFlowControl(channelId, canId);
                        Console.WriteLine($"ISO-TP first frame from 0x{canId:X}: totalLength={totalLength}");
                        continue;
                    }

                    // Consecutive frames are kept only for an ECU whose first frame has been seen.
                    // The sequence number in the low nibble is not checked.
                    if (frameType == 0x20 && buffers.TryGetValue(canId, out List<byte>? buffer))
                    {
                        // After each frame the whole buffer is rescanned, so the VIN is returned
                        // as soon as 17 valid characters exist, even before totalLength bytes have
                        // arrived.
                        buffer.AddRange(payload.Skip(1));
                        string? vin = TryExtractVin(buffer);
                        if (!string.IsNullOrWhiteSpace(vin))
                        {
                            completed.Add(canId);
                            return vin;
                        }
                    }
                }
            }
        }
        finally
        {
            int disconnectStatus = Native.PassThruDisconnect(channelId);
            Console.WriteLine("Raw CAN PassThruDisconnect: " + StatusName(disconnectStatus));
        }

        return null;
    }

    static void SendIsoTpFlowControl(uint channelId, uint responderCanId)
    {
        // OBD response IDs sit 8 above their request IDs. For example, a reply from 0x7E8 gets
        // flow control on 0x7E0.
        uint requestCanId = responderCanId - 0x08;
        // 0x30 means "continue to send". Block size 0 and separation time 0 ask for all remaining
        // frames with no pause.
        var txData = new byte[] { (byte)(requestCanId >> 24), (byte)(requestCanId >> 16), (byte)(requestCanId >> 8), (byte)requestCanId, 0x30, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        var msg = PassThruMsg.Create(5, 0, txData);
        PassThruMsg[] toWrite = { msg };
        uint written = 1;
        int status = Native.PassThruWriteMsgs(channelId, toWrite, ref written, 1000);
        Console.WriteLine($"Flow control to 0x{requestCanId:X}: {StatusName(status)}");
    }

    static uint ReadUInt32(byte[] data) => ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];

    static string? TryExtractVin(IEnumerable<byte> payload)
    {
        byte[] bytes = payload.ToArray();

        int startIndex = Array.FindIndex(bytes, b => b == 0x49);
        // 0x49 is the positive reply to service 09, and it must be followed by PID 02. The three
        // skipped bytes are 49, 02 and the data-item count that comes before the VIN text.
        if (startIndex < 0 || startIndex + 2 >= bytes.Length || bytes[startIndex + 1] != 0x02) return null;

        // If 0x49 first appears inside other data, that position is used and the search never
        // moves on to a later 0x49.
        string? vin = FindVinCandidate(bytes.Skip(startIndex + 3));
        return vin;
    }

    static IEnumerable<byte> ExtractVinPayload(byte[] data)
    {
        // Messages of 4 bytes or fewer hold only the CAN ID and carry no payload.
        if (data.Length <= 4) return [];
        byte[] payload = data.Skip(4).ToArray();
        int startIndex = Array.FindIndex(payload, b => b == 0x49);
        if (startIndex < 0 || startIndex + 2 >= payload.Length || payload[startIndex + 1] != 0x02)
        {
            return [];
        }

        // Non-alphanumeric bytes are dropped here, so padding between chunks does not split the
        // VIN.
        return payload.Skip(startIndex + 3).Where(IsVinCharacter).ToArray();
    }

    static string? FindVinCandidate(IEnumerable<byte> bytes)
    {
        // All non-alphanumeric bytes are removed before windowing, so the 17 characters need not
        // be contiguous in the raw data.
        char[] chars = bytes.Where(IsVinCharacter).Select(b => (char)b).ToArray();
        if (chars.Length < 17) return null;

        string text = new string(chars);
        // The first 17-character window without I, O or Q wins. VINs exclude those letters, which
        // can skip leading bytes that are not part of the VIN.
        for (int i = 0; i <= text.Length - 17; i++)
        {
            string candidate = text.Substring(i, 17);
            if (candidate.All(ch => (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) &&
                !candidate.Contains('I') && !candidate.Contains('O') && !candidate.Contains('Q'))
            {
                return candidate;
            }
        }

        return null;
    }

    static bool IsVinCharacter(byte value) =>
        (value >= 'A' && value <= 'Z') || (value >= '0' && value <= '9');

    static string LastError()
    {
        var sb = new StringBuilder(256);
        try
        {
            // The call is wrapped so that an unresolvable export or a load failure still yields a
            // printable line instead of ending the run.
            int status = Native.PassThruGetLastError(sb);
            return $"LastError status={StatusName(status)} text=\"{sb}\"";
        }
        catch (Exception ex)
        {
            return "LastError unavailable: " + ex.Message;
        }
    }

    static string StatusName(int status) => status switch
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
        14 => "ERR_DEVICE_IN_USE",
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

static class Native
{
    private const string MongooseImportName = "ZalmeLia.Mongoose.J2534";
    private static string? _functionLibraryPath;
    private static nint _functionLibraryHandle = IntPtr.Zero;

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruOpen(IntPtr pName, ref uint pDeviceId);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruClose(uint deviceId);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruIoctl(uint channelId, uint ioctlId, IntPtr input, ref uint output);

    [DllImport(MongooseImportName, EntryPoint = "PassThruIoctl", CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruIoctlRaw(uint channelId, uint ioctlId, IntPtr input, IntPtr output);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruConnect(uint deviceId, uint protocolId, uint flags, uint baudRate, ref uint channelId);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruDisconnect(uint channelId);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruStartMsgFilter(uint channelId, uint filterType, [In] PassThruMsg[] maskMsg, [In] PassThruMsg[] patternMsg, [In] PassThruMsg[]? flowControlMsg, ref uint filterId);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruWriteMsgs(uint channelId, [In, Out] PassThruMsg[] messages, ref uint numMessages, uint timeout);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall)]
    public static extern int PassThruReadMsgs(uint channelId, [In, Out] PassThruMsg[] messages, ref uint numMessages, uint timeout);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int PassThruReadVersion(uint deviceId, StringBuilder firmwareVersion, StringBuilder dllVersion, StringBuilder apiVersion);

    [DllImport(MongooseImportName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int PassThruGetLastError(StringBuilder errorDescription);

    public static void Configure(string functionLibraryPath)
    {
        // The import resolver can be set only once per assembly, so a second call is refused
        // before that happens.
        if (_functionLibraryPath is not null)
            throw new InvalidOperationException("The J2534 function library is already configured.");

        _functionLibraryPath = functionLibraryPath;
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, ResolveImport);
    }

    static nint ResolveImport(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, MongooseImportName, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(_functionLibraryPath))
        {
            // Returning zero passes any other library name back to the default loader.
            return IntPtr.Zero;
        }

        if (_functionLibraryHandle == IntPtr.Zero)
        {
            // The library is loaded once and its handle is cached, so every import shares the same
            // module instance.
            _functionLibraryHandle = NativeLibrary.Load(_functionLibraryPath);
        }

        return _functionLibraryHandle;
    }
}

internal sealed record MongooseVimProfile(
    string Argument,
    string DisplayName,
    string FunctionLibraryPath)
{
    // Points the selected profile at another J2534 library file, such as the stand-in device of stubs/j2534.
    private const string LibraryOverrideVariable = "ZALMELIA_J2534_LIBRARY";

    private static readonly MongooseVimProfile Mfc = new(
        Argument: "mfc",
        DisplayName: "MFC Mongoose Cable",
        FunctionLibraryPath: Environment.GetEnvironmentVariable(LibraryOverrideVariable) ?? @"C:\Program Files (x86)\Drew Technologies, Inc\J2534\MongoosePro MFC\monpm432.dll");

    private static readonly MongooseVimProfile Mfc3 = new(
        Argument: "mfc3",
        DisplayName: "MFC3 Mongoose Cable",
        FunctionLibraryPath: Environment.GetEnvironmentVariable(LibraryOverrideVariable) ?? @"C:\Program Files (x86)\Drew Technologies, Inc\J2534\Mongoose-Plus MFC3\mongooseplus_mfc3_0404_32.dll");

    public static bool TryParse(IReadOnlyList<string> arguments, out MongooseVimProfile profile, out string? error)
    {
        // The profile defaults to mfc when --vim is absent. Other arguments, such as --vin, are
        // ignored here.
        profile = Mfc;
        error = null;

        string? selected = null;
        for (int i = 0; i < arguments.Count; i++)
        {
            if (!string.Equals(arguments[i], "--vim", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (selected is not null)
            {
                error = "--vim may be specified only once.";
                return false;
            }

            // The index is advanced past the value, so the value itself is never read as a flag.
            if (++i >= arguments.Count || string.IsNullOrWhiteSpace(arguments[i]))
            {
                error = "--vim requires mfc or mfc3.";
                return false;
            }

            selected = arguments[i];
        }

        if (selected is null || string.Equals(selected, Mfc.Argument, StringComparison.OrdinalIgnoreCase))
        {
            profile = Mfc;
            return true;
        }

        if (string.Equals(selected, Mfc3.Argument, StringComparison.OrdinalIgnoreCase))
        {
            profile = Mfc3;
            return true;
        }

        error = "Unsupported VIM '" + selected + "'. Expected mfc or mfc3.";
        return false;
    }
}

/// <summary>
/// This layout follows the J2534 PASSTHRU_MSG struct: six 32-bit fields followed by a fixed
/// 4128-byte data area.
/// </summary>
public struct PassThruMsg
{
    public uint ProtocolID;
    public uint RxStatus;
    public uint TxFlags;
    public uint Timestamp;
    public uint DataSize;
    public uint ExtraDataIndex;
    /// <summary>
    /// ByValArray marshalling needs Data to be exactly 4128 bytes, so instances should come from
    /// CreateEmpty or Create.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
    public byte[] Data;

    public static PassThruMsg Create(uint protocolId, uint txFlags, byte[] data)
    {
        var msg = CreateEmpty();
        msg.ProtocolID = protocolId;
        msg.TxFlags = txFlags;
        // Data longer than 4128 bytes makes Array.Copy throw.
        msg.DataSize = (uint)data.Length;
        Array.Copy(data, msg.Data, data.Length);
        return msg;
    }

    public static PassThruMsg CreateEmpty()
    {
        var msg = new PassThruMsg();
        msg.Data = new byte[4128];
        return msg;
    }
}
