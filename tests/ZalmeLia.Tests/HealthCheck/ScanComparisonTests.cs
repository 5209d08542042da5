using System.Text.Json;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.HealthCheck;

/// <summary>The scan data MainWindow saves per Health Check phase, and the before/after comparison of two of them.</summary>
public sealed class ScanComparisonTests
{
    private const string Connected = GtsHealthCheckRowPolicy.ConnectedClass;
    private const string Disconnected = GtsHealthCheckRowPolicy.DisconnectedClass;

    // As MainWindow's structured capture step turns a read Health Check Result into ScanData.
    private static ScanData Captured(string vin, params (string Class, string System, string Dtc)[] rows)
    {
        // The hint is always a finished 100% line, so these captures are never refused as still
        // running.
        var envelope = JsonSerializer.Serialize(new
        {
            hint = "100% complete - 3/3 systems",
            headers = new[] { "System", "DTC", "RoB" },
            rows = rows.Select(row => new[] { row.System, row.Dtc, "0" }),
            rowClasses = rows.Select(row => row.Class),
            vin
        });
        var capture = GtsHealthCheckResultReader.TryBuildCapture(envelope, "GTS CDP").Capture!;
        return new ScanData(Guid.NewGuid(), capture.Vehicle, capture.Modules, capture.Dtcs, [], []) { HealthCheckFields = capture.HealthCheckFields };
    }

    private static ScanData Scan(string? vin, (string Code, string Module)[] dtcs, params (string Name, string Address)[] modules) =>
        new(Guid.NewGuid(), VehicleSnapshot.Empty with { Vin = vin }, modules.Select(module => new ModuleScan(module.Name, module.Address, "Responding")).ToList(),
            dtcs.Select(dtc => new DtcCode(dtc.Code, dtc.Module, "", "")).ToList(), [], []);

    [Fact]
    public void TheScansBeforeAndAfterAClearShowWhatClearedStayedAndAppeared()
    {
        var before = Captured("JTHKPAAYXMA100001",
            (Connected, "Engine", "P0420 P0171"), (Connected, "ABS/VSC/TRAC", "C1241"), (Connected, "Radar Cruise1", "0"));
        var after = Captured("JTHKPAAYXMA100001",
            (Connected, "Engine", "P0420"), (Connected, "ABS/VSC/TRAC", "C1201"), (Disconnected, "Body", "0"));

        var comparison = ScanDataComparer.Compare(before, after);

        // Cleared codes come out ordered by module ("ABS/VSC/TRAC" before "Engine"), not in scan
        // order.
        Assert.Equal([("ABS/VSC/TRAC", "C1241"), ("Engine", "P0171")], comparison.ClearedDtcs.Select(dtc => (dtc.Module, dtc.Code)));
        Assert.Equal(["P0420"], comparison.RemainingDtcs.Select(dtc => dtc.Code));
        Assert.Equal(["C1201"], comparison.NewDtcs.Select(dtc => dtc.Code));
        // A module absent after is missing. A module present only after is new even though it is
        // not responding.
        Assert.Equal(["Radar Cruise1"], comparison.MissingModules.Select(module => module.Name));
        Assert.Equal(["Body"], comparison.NewModules.Select(module => module.Name));
        // Notes count only remaining and new codes. Cleared codes add no note.
        Assert.Equal(["1 DTC(s) remain after completion scan.", "1 new DTC(s) appeared during completion scan."], comparison.Notes);
    }

    [Fact]
    public void DtcsMatchByModuleAndCodeInAnyCaseAndModulesByAddressBeforeName()
    {
        // "p0420" matches "P0420" regardless of case. B1000 moving from Body to Gateway is both
        // cleared and new, because the module is part of a code's identity. "7E0" and "7e0" pair
        // Engine with ECM by address. Blank addresses ("" and " ") fall back to the name, so
        // Gateway pairs. VINs differing only in case add no note, but a missing VIN does.
        var comparison = ScanDataComparer.Compare(
            Scan("JTHKPAAYXMA100001", [("p0420", "Engine"), ("B1000", "Body")], ("Engine", "7E0"), ("Gateway", "")),
            Scan("jthkpaayxma100001", [("P0420", "Engine"), ("B1000", "Gateway")], ("ECM", "7e0"), ("Gateway", " "), ("Body", "750")));

        Assert.Equal(["B1000"], comparison.ClearedDtcs.Select(dtc => dtc.Code));
        Assert.Equal([("P0420", "Engine")], comparison.RemainingDtcs.Select(dtc => (dtc.Code, dtc.Module)));
        Assert.Equal([("B1000", "Gateway")], comparison.NewDtcs.Select(dtc => (dtc.Code, dtc.Module)));
        Assert.Empty(comparison.MissingModules);
        Assert.Equal(["Body"], comparison.NewModules.Select(module => module.Name));
        Assert.DoesNotContain(comparison.Notes, note => note.StartsWith("VIN"));
        Assert.Contains("VIN differs between inspection and completion scan data.",
            ScanDataComparer.Compare(Scan("JTHKPAAYXMA100001", []), Scan(null, [])).Notes);
    }

    /// <summary>
    /// Class tokens split on whitespace, and exactly one status token must be present. Both tokens,
    /// a near match, or none gives no status.
    /// </summary>
    [Theory]
    [InlineData(Connected, "Responding")]
    [InlineData("row " + Disconnected + " odd", "Not responding")]
    [InlineData(Connected + "\t" + Disconnected, null)]
    [InlineData("v_health_table_row_bgcolor_ecu_connected", null)]
    [InlineData("", null)]
    public void ARowIsRespondingOnlyWithExactlyOneStatusClass(string rowClass, string? status) =>
        Assert.Equal(status, GtsHealthCheckRowPolicy.CommunicationStatus(rowClass));

    /// <summary>
    /// Spacing and case in a full line are accepted. 3/4 and 0/0 stay incomplete. Counts too large
    /// to parse are treated as incomplete, and text that is not a progress line is not incomplete.
    /// </summary>
    [Theory]
    [InlineData("100 % Complete - 12 / 12 systems", false)]
    [InlineData("100% complete - 3/4 systems", true)]
    [InlineData("100% complete - 0/0 systems", true)]
    [InlineData("100% complete - 99999999999/99999999999 systems", true)]
    [InlineData("Health Check Result", false)]
    public void OnlyAFullProgressLineCountsAsFinished(string hint, bool incomplete) =>
        Assert.Equal(incomplete, GtsHealthCheckRowPolicy.IsIncompleteProgress(hint));
}
