using ZalmeLia.Core;

namespace ZalmeLia.Tests.Storage;

/// <summary>Module knowledge as MainWindow records it after a Health Check and the sync service drains it.</summary>
public sealed class VehicleModuleKnowledgeStoreTests : IDisposable
{
    private const string LicenseId = "lic-0042";
    private readonly TempDataFolder _folder = new();
    private readonly VehicleModuleKnowledgeStore _store;

    public VehicleModuleKnowledgeStoreTests() => _store = new VehicleModuleKnowledgeStore(_folder.Options);

    public void Dispose() => _folder.Dispose();

    private static readonly VehicleSnapshot Rx = new("2T2BAMCA5PC012345", "12.4 V", "Connected", "2023", "Lexus", "RX 350");

    private static void AssertSameList(VehicleModuleListRecord expected, VehicleModuleListRecord actual)
    {
        Assert.Equal(expected with { Modules = Array.Empty<KnownVehicleModule>() }, actual with { Modules = Array.Empty<KnownVehicleModule>() });
        Assert.Equal(expected.Modules, actual.Modules);
    }

    private static ModuleScan[] Modules(params string[] names) => names.Select(name => new ModuleScan(name, "0x7E0", "OK")).ToArray();

    [Fact]
    public async Task ALicensedCaptureWaitsForItsLicenceUntilTheServiceAcknowledgesIt()
    {
        await _store.InitializeAsync();
        var record = await _store.RecordCaptureAsync(Rx, Modules("Engine", "ABS/VSC/TRAC"), "GTS CDP", default, " " + LicenseId + " ");

        var pending = Assert.Single(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10));
        AssertSameList(record!, pending);
        Assert.Equal("2T2BAMCA5PC0", pending.VinPrefix);
        Assert.Empty(await _store.GetPendingSyncForLicenseAsync("another-licence", 10));

        Assert.True(await _store.MarkSyncedForLicenseAsync(pending.Id, pending.SyncEventId!.Value, LicenseId));
        Assert.Empty(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10));
        var lookup = await _store.GetModulesAsync("2023", "lexus", "RX 350.");
        Assert.Equal(["Engine", "ABS/VSC/TRAC"], lookup.Modules.Select(module => module.Name));
        Assert.True(lookup.VinAccurate);
        Assert.Equal(
            [new KnownVehicle("2021", "Lexus", "LC500c"), new KnownVehicle("2023", "Lexus", "RX 350")],
            await _store.GetKnownVehiclesAsync());
    }

    [Fact]
    public async Task CapturesOfOneVehicleMergeAndAnUnlicensedCaptureLeavesNothingToUpload()
    {
        await _store.InitializeAsync();
        await _store.RecordCaptureAsync(Rx, Modules("Engine", "Transmission"), "GTS CDP", default, LicenseId);
        var second = await _store.RecordCaptureAsync(
            Rx with { Model = "  RX  350 " },
            [new ModuleScan("transmission", "0x7E1", "OK", RobCount: 2), .. Modules("Airbag")],
            "GTS CDP");

        Assert.NotNull(second);
        Assert.Equal("local", second.SyncState);
        Assert.Null(second.SyncEventId);
        Assert.Equal(2, second.SyncRevision);
        Assert.Equal(
            [new KnownVehicleModule("Engine"), new KnownVehicleModule("Transmission", SupportsRobData: true), new KnownVehicleModule("Airbag")],
            second.Modules);
        Assert.Empty(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10));
    }

    [Fact]
    public async Task AnAcknowledgementForASupersededEventChangesNothing()
    {
        await _store.InitializeAsync();
        var uploaded = (await _store.RecordCaptureAsync(Rx, Modules("Engine"), "GTS CDP", default, LicenseId))!;
        var newer = (await _store.RecordCaptureAsync(Rx, Modules("Engine", "Airbag"), "GTS CDP", default, LicenseId))!;

        Assert.False(await _store.MarkSyncedForLicenseAsync(uploaded.Id, uploaded.SyncEventId!.Value, LicenseId));
        Assert.False(await _store.MarkSyncedForLicenseAsync(newer.Id, newer.SyncEventId!.Value, "another-licence"));
        AssertSameList(newer, Assert.Single(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10)));

        Assert.True(await _store.MarkRejectedForLicenseAsync(newer.Id, newer.SyncEventId!.Value, LicenseId, "vin-mismatch"));
        Assert.Empty(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10));
        Assert.False(await _store.MarkSyncedForLicenseAsync(newer.Id, newer.SyncEventId!.Value, LicenseId));
    }

    [Fact]
    public async Task CommunityPagesAddKnowledgeKeepTheirCursorAndNeverUpload()
    {
        await _store.InitializeAsync();
        var updatedAt = new DateTimeOffset(2026, 7, 10, 0, 0, 0, TimeSpan.Zero);
        await _store.RecordCaptureAsync(Rx, Modules("Engine"), "GTS CDP", default, LicenseId);
        await _store.ImportCommunityPageAsync(new CommunityModuleKnowledgePage(
            [new CommunityModuleKnowledgeRow("2023", "Lexus", "RX 350", null, [new KnownVehicleModule("Engine", SupportsFreezeFrame: true), new KnownVehicleModule("Parking Assist")], updatedAt)],
            true, "cursor-2"));
        await _store.ImportCommunityPageAsync(new CommunityModuleKnowledgePage(
            [new CommunityModuleKnowledgeRow("2023", "Lexus", "RX 350", null, [new KnownVehicleModule("Stale")], updatedAt.AddDays(-1))],
            false, null));

        Assert.Equal("cursor-2", await _store.GetCommunityCursorAsync());
        var lookup = await _store.GetModulesAsync("2023", "Lexus", "RX 350");
        Assert.Equal(
            [new KnownVehicleModule("Engine", SupportsFreezeFrame: true), new KnownVehicleModule("Parking Assist")],
            lookup.Modules);
        Assert.Equal(["2T2BAMCA5PC0"], lookup.VinPrefixes);
        Assert.Single(await _store.GetPendingSyncForLicenseAsync(LicenseId, 10));
    }

    [Fact]
    public async Task TheVehicleFileHoldsWhatIsKnownForTheVin()
    {
        await _store.InitializeAsync();
        await _store.RecordCaptureAsync(Rx, Modules("Engine"), "GTS CDP");
        var directory = Path.Combine(_folder.Options.BaseDirectory, "vehicles");

        var path = await _store.ExportVehicleFileAsync(directory, Rx.Vin!.ToLowerInvariant());

        Assert.Equal(Path.Combine(directory, Rx.Vin + ".json"), path);
        var json = await File.ReadAllTextAsync(path!);
        Assert.Contains("\"vinPrefix\": \"2T2BAMCA5PC0\"", json);
        Assert.Contains("\"name\": \"Engine\"", json);
        Assert.Null(await _store.ExportVehicleFileAsync(directory, "5TDZA23C06S000000"));
        Assert.Null(await _store.ExportVehicleFileAsync(directory, "not a vin"));
    }

    [Theory]
    [InlineData("", "Lexus", "RX 350", true)]
    [InlineData("2023", "Lexus", " . ", true)]
    [InlineData("2023", "Lexus", "RX 350", false)]
    public async Task ACaptureWithoutAVehicleOrModulesIsNotRecorded(string year, string make, string model, bool hasModules)
    {
        await _store.InitializeAsync();
        Assert.Null(await _store.RecordCaptureAsync(Rx with { Year = year, Make = make, Model = model }, hasModules ? Modules("Engine") : [], "GTS CDP"));
    }

    [Theory]
    [InlineData(" jthkpaayxma123456 ", "JTHKPAAYXMA1")]
    [InlineData("JTHKPAAYXMA12345", null)]
    [InlineData("JTHKPAAYXMO123456", null)]
    [InlineData(null, null)]
    public void VinPrefixIsTheFirstTwelveCharactersOfAVin(string? vin, string? prefix)
        => Assert.Equal(prefix, VehicleModuleKnowledgeStore.ExtractVinPrefix(vin));

    [Theory]
    [InlineData("  RX   350. ", "RX 350")]
    [InlineData("(LC500c)", "LC500c")]
    [InlineData(null, "")]
    public void ModelsCompareWithoutSurroundingPunctuationOrExtraSpaces(string? model, string normalized)
        => Assert.Equal(normalized, VehicleModuleKnowledgeStore.NormalizeModel(model));
}
