using ZalmeLia.Core;
using ZalmeLia.Stubs.Backend;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.LiveData;

/// <summary>MainWindow's module knowledge sync (catalog download, then the outbox drain) against the backend stand-in.</summary>
public sealed class ModuleKnowledgeSyncTests : IAsyncLifetime
{
    private const string LicenseId = "lic-0042";
    private const string Token = "device-token-1";
    private readonly TempDataFolder _folder = new();
    private BackendStub _backend = null!;
    private LicenseClient _client = null!;

    public async Task InitializeAsync()
    {
        _backend = await BackendStub.StartAsync();
        _client = new LicenseClient(new HttpClient { BaseAddress = _backend.BaseAddress }, "1.0.0");
    }

    public async Task DisposeAsync()
    {
        await _backend.DisposeAsync();
        _folder.Dispose();
    }

    /// <summary>The two calls of TrySyncModuleKnowledgeAsync, in its order; a failed download (-1) defers only itself.</summary>
    private async Task<(int Downloaded, ModuleKnowledgeSyncResult Upload)> SyncAsync(VehicleModuleKnowledgeStore store, VehicleLiveDataCaptureOutboxStore outbox)
    {
        int downloaded;
        // A failed download is scored -1 and the upload still runs. Cancellation is not caught, so
        // it still ends the sync.
        try { downloaded = await new CommunityModuleSyncService(store, _client).DownloadAsync(Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { downloaded = -1; }
        // The upload is not guarded, so its LicenseClientException escapes SyncAsync. The theory's
        // unknown-device case relies on that.
        return (downloaded, await new ModuleKnowledgeSyncService(store, _client, outbox).SyncAllPendingAsync(Token, LicenseId, batchSize: 10));
    }

    private async Task<(VehicleModuleKnowledgeStore, VehicleLiveDataCaptureOutboxStore)> DesktopAsync(string name)
    {
        var options = new LocalStorageOptions(Path.Combine(_folder.Options.BaseDirectory, name));
        // Each desktop gets its own subfolder, so two desktops share nothing but the backend.
        var (store, outbox) = (new VehicleModuleKnowledgeStore(options), new VehicleLiveDataCaptureOutboxStore(options));
        await store.InitializeAsync();
        await outbox.InitializeAsync();
        return (store, outbox);
    }

    [Fact]
    public async Task ACaptureUploadedByOneDesktopLandsInAnothersKnowledgeStore()
    {
        _backend.State.RegisterDeviceToken(Token);
        var (store, outbox) = await DesktopAsync("a");
        var rx = new VehicleSnapshot("2T2BAMCA5PC012345", "12.4 V", "Connected", "2023", "Lexus", "RX 350");
        await store.RecordCaptureAsync(rx, [new ModuleScan("Engine", "0x7E0", "OK"), new ModuleScan("ABS/VSC/TRAC", "0x7B0", "OK")], "GTS CDP", default, LicenseId);

        var first = await SyncAsync(store, outbox);

        // The download runs before the upload, so the first desktop downloads 0 rows against an
        // empty backend, then uploads its one capture.
        Assert.Equal((0, 1, 1), (first.Downloaded, first.Upload.Attempted, first.Upload.MarkedSynced));
        Assert.Empty(await store.GetPendingSyncForLicenseAsync(LicenseId, 10));

        var (other, otherOutbox) = await DesktopAsync("b");
        var second = await SyncAsync(other, otherOutbox);

        // The second desktop receives the one row the first uploaded and has nothing of its own
        // pending.
        Assert.Equal((1, 0), (second.Downloaded, second.Upload.PendingFound));
        var lookup = await other.GetModulesAsync("2023", "Lexus", "RX 350");
        Assert.Equal(["Engine", "ABS/VSC/TRAC"], lookup.Modules.Select(module => module.Name));
        // The prefix is the VIN's first 12 characters: 2T2BAMCA5PC012345 gives 2T2BAMCA5PC0.
        Assert.Equal(["2T2BAMCA5PC0"], lookup.VinPrefixes);
        // The cursor is stored so a later download continues after the rows already fetched.
        Assert.NotNull(await other.GetCommunityCursorAsync());
    }

    /// <summary>
    /// What the first drain leaves of a live-data capture (stored already after a lost answer, refused as
    /// incomplete, or not sent by a desktop the backend does not know), and that only a pending one goes out again.
    /// </summary>
    [Theory]
    [InlineData("already stored", "synced")]
    [InlineData("incomplete vehicle", "rejected")]
    [InlineData("unknown device", "pending")]
    public async Task OnlyACaptureTheBackendHasNotAccountedForIsSentAgain(string firstDrain, string stateAfterIt)
    {
        var (store, outbox) = await DesktopAsync("a");
        var now = DateTimeOffset.Now;
        var capture = await outbox.EnqueueAsync(new VehicleLiveDataCaptureOutboxRecord(
            Guid.NewGuid(), Guid.NewGuid(), LicenseId, Guid.NewGuid().ToString(), "2T2BAMCA5PC012345", "2T2BAMCA5PC0", "2023", "Lexus",
            firstDrain == "incomplete vehicle" ? " " : "RX 350", "GTS UIA", now, [new KnownVehicleModule("Engine")],
            [new ModuleLiveDataCaptureUpload(Guid.NewGuid(), "engine", "Engine", now, now, 2, true, "none", "complete", 1, 1,
                [new ModuleLiveDataObservationUpload(Guid.NewGuid(), "engine", "Engine Speed", "712", "rpm", "observed", now, 0, 1, "Value")])],
            "new", now, null));
        if (firstDrain != "unknown device") _backend.State.RegisterDeviceToken(Token);
        // Uploading the capture directly first plays an upload whose answer was lost: the backend
        // already holds it when the drain sends it.
        if (firstDrain == "already stored") await _client.UploadModuleKnowledgeCapturesAsync(Token, [ModuleKnowledgeCaptureUpload.FromOutbox(capture)]);

        var failure = await Record.ExceptionAsync(() => SyncAsync(store, outbox));

        // Only the unknown-device case makes the drain throw. An already-stored or refused capture
        // finishes without error.
        Assert.Equal(stateAfterIt == "pending", failure is LicenseClientException);
        // Enqueuing the same capture again is used to read its row. The asserted states show it
        // does not reset to pending.
        Assert.Equal(stateAfterIt, (await outbox.EnqueueAsync(capture)).SyncState);
        _backend.State.RegisterDeviceToken(Token);
        var retry = await SyncAsync(store, outbox);
        // After the token is registered, only a capture left pending is sent again. Synced and
        // rejected ones are not attempted.
        Assert.Equal(stateAfterIt == "pending" ? 1 : 0, retry.Upload.Attempted);
        Assert.Equal(stateAfterIt == "pending" ? "synced" : stateAfterIt, (await outbox.EnqueueAsync(capture)).SyncState);
    }
}
