/*
 * Saves IMAP login details as one JSON file under the base directory's secrets folder and reads
 * them back. The address, password and optional forwarder address are encrypted with Windows DPAPI
 * for the current user, mixed with a fixed entropy value and stored as Base64. Server, port and a
 * local save time stay in plain text. LoadAsync reverses this and returns null when no file
 * exists, and ClearAsync deletes the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed record StoredEmailCredentials(
    string EmailAddress,
    string Password,
    string ImapServer,
    int ImapPort,
    string? TrustedForwarderEmail = null);

public sealed class EmailCredentialStore(LocalStorageOptions options)
{
    /// <summary>
    /// Unprotect must pass the same bytes, so changing this value makes previously saved files
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalmeLia.EmailCredentials.v1");
    private readonly string _path = Path.Combine(options.BaseDirectory, "secrets", "email-credentials.json");

    /// <summary>
    /// Reports only that the file exists, not that the current user can decrypt it.
    /// </summary>
    public bool HasSavedCredentials => File.Exists(_path);

    public async Task SaveAsync(
        string emailAddress,
        string password,
        string imapServer,
        int imapPort,
        string? trustedForwarderEmail = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(emailAddress)) throw new ArgumentException("Email address is required.", nameof(emailAddress));
        if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Email password (or app password) is required.", nameof(password));
        if (string.IsNullOrWhiteSpace(imapServer)) throw new ArgumentException("IMAP server is required.", nameof(imapServer));
        // For example, 0 or 70000 throws, while 993 passes.
        if (imapPort is < 1 or > 65535) throw new ArgumentException("IMAP port must be between 1 and 65535.", nameof(imapPort));

        // Server and forwarder are trimmed before storage, but the address and password are not.
        // UpdatedAt is written but not returned by LoadAsync.
        var payload = new StoredEmailPayload(
            Protect(emailAddress),
            Protect(password),
            imapServer.Trim(),
            imapPort,
            DateTimeOffset.Now,
            string.IsNullOrWhiteSpace(trustedForwarderEmail) ? null : Protect(trustedForwarderEmail.Trim()));
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        // Each save replaces the whole file.
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(payload, JsonDefaults.Options), cancellationToken);
    }

    public async Task<StoredEmailCredentials?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return null;
        await using var stream = File.OpenRead(_path);
        var payload = await JsonSerializer.DeserializeAsync<StoredEmailPayload>(stream, JsonDefaults.Options, cancellationToken);
        // A file holding JSON null yields null, the same as a missing file.
        return payload is null
            ? null
            : new StoredEmailCredentials(
                Unprotect(payload.EmailAddress),
                Unprotect(payload.Password),
                payload.ImapServer,
                payload.ImapPort,
                string.IsNullOrWhiteSpace(payload.TrustedForwarderEmail)
                    ? null
                    : Unprotect(payload.TrustedForwarderEmail));
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_path)) File.Delete(_path);
        return Task.CompletedTask;
    }

    private static string Protect(string value)
    {
        // CurrentUser scope means a different Windows account cannot unprotect the value, and
        // Unprotect throws.
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string Unprotect(string value)
    {
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    private sealed record StoredEmailPayload(
        string EmailAddress,
        string Password,
        string ImapServer,
        int ImapPort,
        DateTimeOffset UpdatedAt,
        string? TrustedForwarderEmail = null);
}
