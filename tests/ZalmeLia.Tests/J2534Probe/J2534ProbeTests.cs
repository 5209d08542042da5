using System.Diagnostics;

namespace ZalmeLia.Tests.J2534Probe;

/// <summary>Runs the probe as a user does, against the stand-in cable of stubs/j2534.</summary>
public sealed class J2534ProbeTests
{
    /// <summary>
    /// The native library is loaded from the test output directory, and its path reaches the probe
    /// through ZALMELIA_J2534_LIBRARY.
    /// </summary>
    private static readonly string StubLibrary = Path.Combine(AppContext.BaseDirectory, "libzalmelia_j2534_stub.so");

    private static (int ExitCode, string Output) RunProbe(IDictionary<string, string> environment, params string[] args)
    {
        // The probe runs as its own process, so the exit code and console output are exactly what
        // a user sees.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalmeLia.J2534Probe.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["ZALMELIA_J2534_LIBRARY"] = StubLibrary;
        // Per-test variables are applied after the default, so a test can replace the library
        // path.
        foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
        using Process process = Process.Start(start)!;
        // Output is drained before waiting, since waiting first can hang once the pipe buffer
        // fills.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void PrintsDeviceVersionsAndBatteryVoltage()
    {
        // The stub reports 12600 mV, which prints as 12.6 V. Without --vin no VIN read is
        // attempted.
        var (exitCode, output) = RunProbe(new Dictionary<string, string> { ["J2534_STUB_VBATT_MV"] = "12600" });

        Assert.Equal(0, exitCode);
        Assert.Contains("Firmware: STUB 1.0", output);
        Assert.Contains("READ_VBATT raw: 12600", output);
        Assert.Contains("Vehicle battery voltage: 12.6 V", output);
        Assert.Contains("PassThruClose: STATUS_NOERROR", output);
        Assert.DoesNotContain("Trying VIN", output);
    }

    [Fact]
    public void ReadsVinOverIso15765()
    {
        var (exitCode, output) = RunProbe(new Dictionary<string, string> { ["J2534_STUB_VIN"] = "JTDKB20U093512345" }, "--vin");

        Assert.Equal(0, exitCode);
        Assert.Contains("VIN: JTDKB20U093512345", output);
        Assert.DoesNotContain("raw CAN ISO-TP fallback", output);
    }

    [Fact]
    public void FallsBackToRawCanIsoTpWhenIso15765ConnectFails()
    {
        // A failing ISO15765 connect forces the raw CAN ISO-TP path, which still reads the VIN
        // after setting flow control to 0x7E0.
        var (exitCode, output) = RunProbe(
            new Dictionary<string, string> { ["J2534_STUB_VIN"] = "JTDKB20U093512345", ["J2534_STUB_ISO15765_FAIL"] = "1" },
            "--vim", "mfc3", "--vin");

        Assert.Equal(0, exitCode);
        Assert.Contains("VIM: MFC3 Mongoose Cable", output);
        Assert.Contains("PassThruConnect ISO15765/500k failed: ERR_FAILED", output);
        Assert.Contains("Flow control to 0x7E0: STATUS_NOERROR", output);
        Assert.Contains("VIN: JTDKB20U093512345", output);
    }

    [Theory]
    [InlineData("--vim", "mongoose", "Unsupported VIM 'mongoose'. Expected mfc or mfc3.")]
    [InlineData("--vim", "", "--vim requires mfc or mfc3.")]
    public void RejectsBadVimArguments(string flag, string value, string error)
    {
        // Argument errors exit 1 with usage. An empty value gets its own message, distinct from an
        // unknown VIM.
        var (exitCode, output) = RunProbe(new Dictionary<string, string>(), flag, value);

        Assert.Equal(1, exitCode);
        Assert.Contains("ERROR: " + error, output);
        Assert.Contains("Usage: ZalmeLia.J2534Probe", output);
    }

    [Fact]
    public void RejectsRepeatedVim()
    {
        var (exitCode, output) = RunProbe(new Dictionary<string, string>(), "--vim", "mfc", "--vim", "mfc3");

        Assert.Equal(1, exitCode);
        Assert.Contains("ERROR: --vim may be specified only once.", output);
    }

    [Fact]
    public void ReportsMissingLibraryAndFailedOpen()
    {
        // A missing library exits 2. An error status from PassThruOpen exits 3 and is printed by
        // name.
        var missing = RunProbe(new Dictionary<string, string> { ["ZALMELIA_J2534_LIBRARY"] = "/nonexistent/j2534.so" });
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("J2534 DLL was not found.", missing.Output);

        var inUse = RunProbe(new Dictionary<string, string> { ["J2534_STUB_OPEN_STATUS"] = "14" });
        Assert.Equal(3, inUse.ExitCode);
        Assert.Contains("PassThruOpen failed: ERR_DEVICE_IN_USE", inUse.Output);
    }
}
