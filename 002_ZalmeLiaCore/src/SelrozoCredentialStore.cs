/*
 * Stores one saved login as a JSON file under the storage base directory, with the username and
 * password each encrypted by Windows DPAPI for the current user (using a fixed entropy) and then
 * Base64-encoded. SaveAsync writes or overwrites that file, LoadAsync reverses both steps, and
 * ClearAsync deletes it; DisplayName maps a login kind to its UI label.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core;

public static class SelrozoLoginKindInfo
{
    /// <summary>
    /// Any value other than DealerSet and DealerUser1, including Public and undefined enum values,
    /// falls through to "Public User".
    /// </summary>
    public static string DisplayName(this SelrozoLoginKind kind) => kind switch
    {
        SelrozoLoginKind.DealerSet => "Dealer User (SET Login)",
        SelrozoLoginKind.DealerUser1 => "Dealer User 1",
        _ => "Public User",
    };
}

public sealed record SelrozoStoredCredentials(string Username, string Password, SelrozoLoginKind LoginKind = SelrozoLoginKind.Public);

public sealed class SelrozoCredentialStore
{
    private readonly string _path;
    /// <summary>
    /// Protect and Unprotect must pass the same entropy, so changing these bytes leaves existing
    /// files undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalmeLia.SelrozoCredentials.v1");

    public SelrozoCredentialStore(LocalStorageOptions options)
    {
        // The path is fixed per base directory, so only one credential set exists and each save
        // replaces the previous one.
        _path = Path.Combine(options.BaseDirectory, "secrets", "selrozo-credentials.json");
    }

    public bool HasSavedCredentials => File.Exists(_path);

    public async Task SaveAsync(string username, string password, SelrozoLoginKind loginKind = SelrozoLoginKind.Public, CancellationToken cancellationToken = default)
    {
        // Whitespace-only values are rejected before any file is touched.
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Selrozo username is required.", nameof(username));
        if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Selrozo password is required.", nameof(password));

        var payload = new StoredCredentialPayload(
            Protect(username),
            Protect(password),
            DateTimeOffset.Now,
            loginKind);

        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(payload, JsonDefaults.Options), cancellationToken);
    }

    public async Task<SelrozoStoredCredentials?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means "nothing saved" and returns null; a corrupt file instead throws
        // from deserialization or Base64 decoding.
        if (!File.Exists(_path)) return null;

        await using var stream = File.OpenRead(_path);
        var payload = await JsonSerializer.DeserializeAsync<StoredCredentialPayload>(stream, JsonDefaults.Options, cancellationToken);
        if (payload is null) return null;
        return new SelrozoStoredCredentials(Unprotect(payload.Username), Unprotect(payload.Password), payload.LoginKind);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }

    private static string Protect(string value)
    {
        // CurrentUser scope means only the same Windows account can decrypt the stored values.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    private static string Unprotect(string value)
    {
        var encrypted = Convert.FromBase64String(value);
        var bytes = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// UpdatedAt is written but LoadAsync ignores it; the LoginKind default lets a payload without
    /// that property load as Public.
    /// </summary>
    private sealed record StoredCredentialPayload(
        string Username,
        string Password,
        DateTimeOffset UpdatedAt,
        SelrozoLoginKind LoginKind = SelrozoLoginKind.Public
    );
}
