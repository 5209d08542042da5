using System.Net;
using ZalmeLia.Core;
using ZalmeLia.Stubs.Backend;

namespace ZalmeLia.Tests.Licence;

/// <summary>
/// Account and licence, joined as MainWindow joins it (LicenseClient, LicenseStore,
/// LicenseTokenValidator, LicenseState), against the backend stand-in of stubs/backend.
/// </summary>
public sealed class AccountAndLicenceTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temp folder, so a licence saved by one test is never loaded
    /// by another. DisposeAsync deletes it.
    /// </summary>
    private readonly LocalStorageOptions _storage = new(Path.Combine(Path.GetTempPath(), "zalmelia-licence-" + Guid.NewGuid().ToString("N")));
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
        // A test that only loads may never create the folder, so teardown checks before deleting.
        if (Directory.Exists(_storage.BaseDirectory)) Directory.Delete(_storage.BaseDirectory, recursive: true);
    }

    [Fact]
    public async Task CodeRequestSucceedsButVerificationIsRefusedAndTheGateStaysClosed()
    {
        var store = new LicenseStore(_storage);

        await _client.RequestCodeAsync("tech@example.com");
        var refusal = await Assert.ThrowsAsync<LicenseClientException>(() =>
            _client.VerifyCodeAsync("tech@example.com", "123456", "machine-hash", "bench PC", "1.0.0"));

        Assert.Equal(HttpStatusCode.Forbidden, refusal.StatusCode);
        Assert.Equal("no_license", refusal.Reason);
        Assert.Equal("No license was found for this email.", refusal.Message);
        Assert.True(refusal.Diagnostics!.FromLicensingService);
        // With nothing saved and no validation result, Evaluate must give SignedOut and keep real
        // automation off.
        var snapshot = LicenseState.Evaluate(await store.LoadAsync(), null, DateTimeOffset.Now);
        Assert.Equal(LicenseAccess.SignedOut, snapshot.Access);
        Assert.False(snapshot.CanRunRealAutomation);
    }

    [Fact]
    public async Task RefreshOfASavedLicenseIsRefusedLocksItAcrossARestartAndLogoutClearsIt()
    {
        var store = new LicenseStore(_storage);
        _backend.State.RegisterDeviceToken("device-token-1");
        await store.SaveSignedInAsync(" Tech@Example.com ", "device-token-1", "not.a-signed.token", "tech-monthly", "active", DateTimeOffset.Now.AddDays(30));
        var stored = await store.LoadAsync();

        var refusal = await Assert.ThrowsAsync<LicenseClientException>(() => _client.RefreshAsync(stored!.DeviceToken, "1.0.0"));

        Assert.Equal(HttpStatusCode.Forbidden, refusal.StatusCode);
        Assert.Equal("no_license", refusal.Reason);
        Assert.Equal("tech@example.com", stored!.Email);
        // A saved licence whose token fails validation is Invalid, not SignedOut.
        var snapshot = LicenseState.Evaluate(stored, new LicenseTokenValidator().Validate(stored.LicenseToken), DateTimeOffset.Now);
        Assert.Equal(LicenseAccess.Invalid, snapshot.Access);
        Assert.False(snapshot.CanRunRealAutomation);

        // The refusal locks the licence (MainWindow.License), saved so that a restart still finds it locked.
        await store.SaveAsync(stored with { LockedAt = DateTimeOffset.Now, LockedReason = refusal.Reason });
        // A fresh store over the same folder plays the restart. Once LockedAt is set, Locked takes
        // precedence over Invalid.
        var restarted = await new LicenseStore(_storage).LoadAsync();
        Assert.Equal(LicenseAccess.Locked, LicenseState.Evaluate(restarted, new LicenseTokenValidator().Validate(restarted!.LicenseToken), DateTimeOffset.Now).Access);

        // Clearing through the first store must also empty what a second store would load.
        await store.ClearAsync();

        Assert.Null(await store.LoadAsync());
    }
}
