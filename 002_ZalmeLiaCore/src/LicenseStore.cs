using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>
/// Keeps the signed-in license as license.json in the storage base directory. A file that cannot be
/// read throws, so the caller can tell a broken store from a signed-out user.
/// </summary>
public sealed class LicenseStore(LocalStorageOptions options)
{
    private readonly string _path = Path.Combine(options.BaseDirectory, "license.json");

    public async Task<StoredLicense?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return null;
        await using var stream = LocalJsonFile.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<StoredLicense>(stream, JsonDefaults.Options, cancellationToken);
    }

    public async Task SaveSignedInAsync(
        string email,
        string deviceToken,
        string licenseToken,
        string plan,
        string status,
        DateTimeOffset expiresAt,
        CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var license = new StoredLicense(email.Trim().ToLowerInvariant(), deviceToken, licenseToken, plan, status, expiresAt, now, now);
        await SaveAsync(license, cancellationToken);
    }

    /// <summary>Writes the licence as it stands, a local lock included.</summary>
    public Task SaveAsync(StoredLicense license, CancellationToken cancellationToken = default)
        => LocalJsonFile.PublishAsync(_path, JsonSerializer.Serialize(license, JsonDefaults.Options), cancellationToken);

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }
}
