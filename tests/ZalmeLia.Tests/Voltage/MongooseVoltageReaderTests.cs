using System.Runtime.InteropServices;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Voltage;

/// <summary>
/// The vehicle voltage as MainWindow reads it, through MongooseVoltageReader and the
/// stand-in cable of stubs/j2534, which reads its settings from the native environment.
/// </summary>
public sealed class MongooseVoltageReaderTests : IDisposable
{
    /// <summary>
    /// The stub cable is a shared object, so these tests need a Unix host.
    /// </summary>
    private static readonly string StubLibrary = Path.Combine(AppContext.BaseDirectory, "libzalmelia_j2534_stub.so");

    /// <summary>
    /// The stub reads the native process environment. On Unix, Environment.SetEnvironmentVariable
    /// does not reach it, so libc setenv is called directly.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetNativeEnvironment(string name);

    public void Dispose()
    {
        // Both variables are unset after each test so a value cannot leak into the next one in the
        // same process.
        UnsetNativeEnvironment("J2534_STUB_VBATT_MV");
        UnsetNativeEnvironment("J2534_STUB_OPEN_STATUS");
    }

    private static Task<VehicleVoltageReading> ReadAsync(string? millivolts = null, string? openStatus = null)
    {
        if (millivolts is not null) SetNativeEnvironment("J2534_STUB_VBATT_MV", millivolts, 1);
        if (openStatus is not null) SetNativeEnvironment("J2534_STUB_OPEN_STATUS", openStatus, 1);
        return new MongooseVoltageReader(VehicleInterfaceModule.MongooseMfc, StubLibrary, null).ReadAsync();
    }

    [Fact]
    public async Task ReadsTheCableBatteryVoltageAndClosesTheDevice()
    {
        // The stub reports millivolts, and 12480 mV reads back as 12.48 V.
        var reading = await ReadAsync(millivolts: "12480");

        Assert.True(reading.Succeeded);
        Assert.Equal(12.48, reading.Voltage);
        Assert.Equal("Connected", reading.ConnectionState);
        Assert.False(reading.FromScreenScrape);
        Assert.Contains("PassThruClose: STATUS_NOERROR", reading.RawOutput);
        Assert.True(SmartScanVoltageGate.QualifiesForAutoTrigger(reading));
    }

    /// <summary>
    /// Rows: an open-status error with no voltage means the device is in use. 300 mV counts as an
    /// unplugged DLC. 10.6 V and 7.2 V both succeed, but neither triggers Smart Scan.
    /// </summary>
    [Theory]
    [InlineData(null, "14", false, null, true, false, false)]
    [InlineData("300", null, false, null, false, true, false)]
    [InlineData("10600", null, true, 10.6, false, false, false)]
    [InlineData("7200", null, true, 7.2, false, false, false)]
    public async Task ClassifiesReadingsAsMainWindowDoes(
        string? millivolts, string? openStatus, bool succeeded, double? voltage, bool deviceInUse, bool dlcUnplugged, bool triggers)
    {
        var reading = await ReadAsync(millivolts, openStatus);

        Assert.Equal(succeeded, reading.Succeeded);
        Assert.Equal(voltage, reading.Voltage);
        Assert.Equal(deviceInUse, MongooseVoltageReader.IsDeviceInUse(reading));
        Assert.Equal(dlcUnplugged, MongooseVoltageReader.IsDlcUnplugged(reading));
        Assert.Equal(triggers, SmartScanVoltageGate.QualifiesForAutoTrigger(reading));
        // A failed reading or one below 8.0 V counts as disconnected, so 7.2 V is disconnected and
        // 10.6 V is not.
        Assert.Equal(!succeeded || voltage < 8.0, SmartScanVoltageGate.IndicatesVehicleDisconnected(reading));
    }

    [Fact]
    public async Task AMissingDriverIsAFailedReadingNotAnError()
    {
        // A driver path that does not exist gives a failed reading with a message, not an
        // exception. It is not mistaken for an unplugged DLC.
        var reading = await new MongooseVoltageReader(VehicleInterfaceModule.MongooseMfc3, Path.Combine(AppContext.BaseDirectory, "absent.so"), null).ReadAsync();

        Assert.False(reading.Succeeded);
        Assert.Equal("Mongoose-Plus MFC3 J2534 DLL was not found.", reading.Message);
        Assert.False(MongooseVoltageReader.IsDlcUnplugged(reading));
    }
}
