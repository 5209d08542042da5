using ZalmeLia.Core;

namespace ZalmeLia.Tests.Storage;

/// <summary>The live-data outbox the module knowledge sync drains per licence.</summary>
public sealed class VehicleLiveDataCaptureOutboxStoreTests : IDisposable
{
    private const string LicenseId = "lic-0042";
    private readonly TempDataFolder _folder = new();
    private readonly VehicleLiveDataCaptureOutboxStore _outbox;

    public VehicleLiveDataCaptureOutboxStoreTests() => _outbox = new VehicleLiveDataCaptureOutboxStore(_folder.Options);

    public void Dispose() => _folder.Dispose();

    private static VehicleLiveDataCaptureOutboxRecord Capture(string licenseId, DateTimeOffset createdAt)
    {
        var captureId = Guid.NewGuid();
        var observation = new ModuleLiveDataObservationUpload(Guid.NewGuid(), "engine", "Engine Speed", "712", "rpm", "observed", createdAt, 0, 1, "Value");
        return new VehicleLiveDataCaptureOutboxRecord(
            Guid.NewGuid(), Guid.NewGuid(), licenseId, Guid.NewGuid().ToString(), "2T2BAMCA5PC012345", "2T2BAMCA5PC0",
            "2023", "Lexus", "RX 350", "GTS UIA", createdAt, [new KnownVehicleModule("Engine")],
            [new ModuleLiveDataCaptureUpload(captureId, "engine", "Engine", createdAt, createdAt, 2, true, "none", "complete", 1, 1, [observation])],
            "new", createdAt, null);
    }

    [Fact]
    public async Task AQueuedCaptureWaitsForItsLicenceUntilAcknowledged()
    {
        await _outbox.InitializeAsync();
        var queued = await _outbox.EnqueueAsync(Capture(LicenseId, DateTimeOffset.Now));

        var pending = Assert.Single(await _outbox.GetPendingAsync(LicenseId, 5));
        Assert.Equal("pending", pending.SyncState);
        Assert.Equal(queued.SyncEventId, pending.SyncEventId);
        Assert.Equal("712", pending.LiveDataCaptures[0].Observations[0].Value);
        Assert.Equal(2, ModuleKnowledgeCaptureUpload.FromOutbox(pending).SchemaVersion);
        Assert.Empty(await _outbox.GetPendingAsync("another-licence", 5));

        Assert.True(await _outbox.MarkSyncedAsync(pending.SyncEventId, LicenseId));
        Assert.Empty(await _outbox.GetPendingAsync(LicenseId, 5));
    }

    [Fact]
    public async Task CapturesLeaveTheQueueOnceAndOldestFirst()
    {
        await _outbox.InitializeAsync();
        var now = DateTimeOffset.Now;
        var older = await _outbox.EnqueueAsync(Capture(LicenseId, now.AddMinutes(-5)));
        var newer = await _outbox.EnqueueAsync(Capture(LicenseId, now));

        Assert.Equal([older.SyncEventId], (await _outbox.GetPendingAsync(LicenseId, 1)).Select(record => record.SyncEventId));
        Assert.False(await _outbox.MarkRejectedAsync(older.SyncEventId, "another-licence", "not yours"));
        Assert.True(await _outbox.MarkRejectedAsync(older.SyncEventId, LicenseId, "schema-unsupported"));
        Assert.False(await _outbox.MarkSyncedAsync(older.SyncEventId, LicenseId));
        Assert.Equal("rejected", (await _outbox.EnqueueAsync(older)).SyncState);
        Assert.Equal([newer.SyncEventId], (await _outbox.GetPendingAsync(LicenseId, 5)).Select(record => record.SyncEventId));
    }
}
