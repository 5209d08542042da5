using System.Text.Json;
using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.HealthCheck;

/// <summary>The Health Check Result envelope the reader keeps and the saved-report loader reads back.</summary>
public sealed class GtsHealthCheckResultReaderTests
{
    /// <summary>
    /// rowClasses runs parallel to rows, one class per row. The headers name the cells in order.
    /// </summary>
    private static string Envelope(string hint, params (string Class, string[] Cells)[] rows) => JsonSerializer.Serialize(new
    {
        title = "GTS",
        hint,
        headers = new[] { "System", "DTC", "RoB", "Calibration ID", "Monitor Status" },
        rows = rows.Select(row => row.Cells),
        rowClasses = rows.Select(row => row.Class),
        vin = "JTHKPAAYXMA100001",
        year = "2020",
        make = "Synthetic",
        model = "Preview Sedan"
    });

    [Fact]
    public void RowsBecomeModulesWithTheirStatusCountsAndCodes()
    {
        // A DTC cell holding several codes counts each code, so two here. A "0" cell gives no
        // codes. An empty RoB or calibration cell becomes null rather than zero. The row class
        // alone decides Responding versus Not responding.
        var envelope = Envelope("100% complete - 2/2 systems",
            ("v_health_table_row_bgcolor_ecu_connect", ["Engine", "P0420 P0171", "3", "8966153B1000", "Complete"]),
            ("v_health_table_row_bgcolor_ecu_disconnect", ["Radar Cruise1", "0", "", "", ""]));

        var (capture, _) = GtsHealthCheckResultReader.TryBuildCapture(envelope, "GTS CDP");

        Assert.NotNull(capture);
        Assert.True(capture.IsCaptured);
        Assert.Equal("JTHKPAAYXMA100001", capture.Vehicle.Vin);
        // RawJson keeps the envelope text unchanged, byte for byte.
        Assert.Equal(envelope, capture.RawJson);
        Assert.Equal(
            [("Engine", "Responding", 2, 3, "8966153B1000"), ("Radar Cruise1", "Not responding", 0, (int?)null, null)],
            capture.Modules.Select(module => (module.Name, module.Status, module.DtcCount, module.RobCount, module.CalibrationId)));
        Assert.Equal(["P0420", "P0171"], capture.Dtcs.Select(dtc => dtc.Code));
        Assert.All(capture.Dtcs, dtc => Assert.Equal("Engine", dtc.Module));
    }

    /// <summary>
    /// A hint below 100% or below all systems refuses the capture with a "still running" message. A
    /// finished hint captures without it.
    /// </summary>
    [Theory]
    [InlineData("95% complete - 3/4 systems", true)]
    [InlineData("100% complete - 4/4 systems", false)]
    public void ARunningHealthCheckIsNotCaptured(string hint, bool refused)
    {
        var (capture, message) = GtsHealthCheckResultReader.TryBuildCapture(
            Envelope(hint, ("v_health_table_row_bgcolor_ecu_connect", ["Engine", "0", "0", "", ""])), "GTS CDP");

        Assert.Equal(refused, capture is null);
        Assert.Equal(refused, message.Contains("still running"));
    }

    [Fact]
    public async Task ACaptureIsRecordedAsTheModuleListOfTheVehicleBesideItsVin()
    {
        using var folder = new TempDataFolder();
        var store = new VehicleModuleKnowledgeStore(folder.Options);
        await store.InitializeAsync();
        var (capture, _) = GtsHealthCheckResultReader.TryBuildCapture(Envelope("100% complete - 2/2 systems",
            ("v_health_table_row_bgcolor_ecu_connect", ["Engine", "0", "3", "", ""]),
            ("v_health_table_row_bgcolor_ecu_connect", ["Airbag", "0", "", "", ""])), "GTS CDP");

        // As MainWindow's capture step records it, here without a signed licence.
        await store.RecordCaptureAsync(capture!.Vehicle, capture.Modules, capture.Source, default, null);

        // Modules are looked up by year, make and model from the envelope, not by VIN, and come
        // back in capture order.
        var lookup = await store.GetModulesAsync("2020", "Synthetic", "Preview Sedan");
        Assert.Equal(["Engine", "Airbag"], lookup.Modules.Select(module => module.Name));
    }
}
