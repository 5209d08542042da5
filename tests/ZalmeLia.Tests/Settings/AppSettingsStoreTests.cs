using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Settings;

/// <summary>What the settings page saves (SaveShellSettings) and the next start loads (LoadShellStateAsync).</summary>
public sealed class AppSettingsStoreTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private string SettingsPath => Path.Combine(_folder.Options.BaseDirectory, "settings.json");

    [Fact]
    public async Task WhatTheSettingsPageSavesIsWhatTheNextStartLoads()
    {
        var settings = await new AppSettingsStore(_folder.Options).LoadAsync();
        settings.PdfDestinationDirectory = "/reports/pdf";
        settings.SmartScanEnabled = false;
        settings.DeveloperToolsEnabled = true;
        settings.UiZoom = 1.25;
        settings.ContributeLiveData = true;
        settings.Vim = VehicleInterfaceModule.AutelMaxiSys;
        settings.AutoDetectVim = false;
        settings.LoginKind = SelrozoLoginKind.DealerSet;
        settings.ArmedScanId = "health-check";
        // UpdatedAt is set a day back, so the save has to restamp it and the load has to return
        // that new stamp.
        var before = settings.UpdatedAt = DateTimeOffset.Now.AddDays(-1);

        await new AppSettingsStore(_folder.Options).SaveAsync(settings);
        var loaded = await new AppSettingsStore(_folder.Options).LoadAsync();

        Assert.True(settings.UpdatedAt > before);
        Assert.Equal(
            ("/reports/pdf", false, true, 1.25, true, VehicleInterfaceModule.AutelMaxiSys, false, SelrozoLoginKind.DealerSet, "health-check", settings.UpdatedAt),
            (loaded.PdfDestinationDirectory, loaded.SmartScanEnabled, loaded.DeveloperToolsEnabled, loaded.UiZoom, loaded.ContributeLiveData,
                loaded.Vim, loaded.AutoDetectVim, loaded.LoginKind, loaded.ArmedScanId, loaded.UpdatedAt));
    }

    [Theory]
    [InlineData(null, 1.0, true)]
    [InlineData("{\"uiZoom\":1.5,\"pdfDestinationDirectory\":\"/x\"}", 1.5, true)]
    [InlineData("{\"autoDetectVim\":false,\"cdpLoginEnabled\":false}", 1.0, false)]
    [InlineData("{ damaged", 1.0, true)]
    [InlineData("null", 1.0, true)]
    public async Task AbsentOrUnreadableSettingsLoadAsTheDefaults(string? contents, double zoom, bool autoDetect)
    {
        if (contents is not null) await File.WriteAllTextAsync(SettingsPath, contents);

        var loaded = await new AppSettingsStore(_folder.Options).LoadAsync();

        Assert.Equal((zoom, autoDetect, autoDetect, true), (loaded.UiZoom, loaded.AutoDetectVim, loaded.CdpLoginEnabled, loaded.NotifyOnScanComplete));
    }

    [Theory]
    [InlineData("{ damaged", "damaged")]
    [InlineData("null", "null instead of an object")]
    public async Task ADamagedFileIsPreservedNotOverwritten(string contents, string message)
    {
        await File.WriteAllTextAsync(SettingsPath, contents);
        var settings = new AppSettings { UiZoom = 2 };
        var stamp = settings.UpdatedAt;

        // Saving over a damaged file throws instead of replacing it; the file and the UpdatedAt
        // stamp both stay untouched.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new AppSettingsStore(_folder.Options).SaveAsync(settings));

        Assert.Contains(message, error.Message);
        Assert.Equal((contents, stamp), (await File.ReadAllTextAsync(SettingsPath), settings.UpdatedAt));
    }

    [Fact]
    public async Task AReplaceThatFailsHalfwayLeavesRecoveryFilesThatStopLaterReadsAndSaves()
    {
        await new AppSettingsStore(_folder.Options).SaveAsync(new AppSettings { UiZoom = 1.5 });
        var settings = new AppSettings { UiZoom = 2 };
        var stamp = settings.UpdatedAt;
        // The replace step fails after moving the settings file to the backup name, which leaves a
        // backup and no settings file.
        var failing = new AppSettingsStore(_folder.Options, (replacement, destination, backup) =>
        {
            File.Move(destination, backup);
            throw new IOException("disk removed");
        });

        await Assert.ThrowsAsync<IOException>(() => failing.SaveAsync(settings));

        // The stamp changes only when a save succeeds.
        Assert.Equal(stamp, settings.UpdatedAt);
        var store = new AppSettingsStore(_folder.Options);
        // Once that happens, both load and save refuse instead of falling back to defaults.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(new AppSettings()));
    }

    [Theory]
    [InlineData(" ", "secret", "imap.example.test", 993)]
    [InlineData("tech@example.test", "", "imap.example.test", 993)]
    [InlineData("tech@example.test", "secret", " ", 993)]
    [InlineData("tech@example.test", "secret", "imap.example.test", 0)]
    [InlineData("tech@example.test", "secret", "imap.example.test", 65536)]
    public async Task CredentialsMissingAPartAreRefusedBeforeAnythingIsWritten(string user, string password, string server, int port)
    {
        var mail = new EmailCredentialStore(_folder.Options);
        var selrozo = new SelrozoCredentialStore(_folder.Options);

        await Assert.ThrowsAsync<ArgumentException>(() => mail.SaveAsync(user, password, server, port));
        // The Selrozo store takes no server or port, so only a blank user or password applies to
        // it.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            await Assert.ThrowsAsync<ArgumentException>(() => selrozo.SaveAsync(user, password, SelrozoLoginKind.DealerUser1));

        Assert.False(mail.HasSavedCredentials || selrozo.HasSavedCredentials);
        Assert.Null(await mail.LoadAsync());
        Assert.Null(await selrozo.LoadAsync());
    }
}
