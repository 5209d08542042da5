using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>
/// Checks a license token offline: a compact JWS (header.payload.signature, base64url) signed with
/// ES256 by one of the license service's P-256 keys, chosen by the header's kid. Expiry is not
/// judged here; LicenseState applies it with clock skew and offline grace.
/// </summary>
public sealed class LicenseTokenValidator
{
    /// <summary>
    /// The license service's public signing keys. The sources hold none, so every token is refused
    /// until the service's key is listed here.
    /// </summary>
    private static readonly LicensePublicKey[] ServiceKeys = [];

    private readonly IReadOnlyList<LicensePublicKey> _keys = ServiceKeys;

    public LicenseTokenValidationResult Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return LicenseTokenValidationResult.Invalid("No license token is saved. Sign in again.");
        }

        var parts = token.Trim().Split('.');
        if (parts.Length != 3)
        {
            return LicenseTokenValidationResult.Invalid("License token is malformed.");
        }

        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeUtf8(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "ES256")
            {
                return LicenseTokenValidationResult.Invalid("License token uses an unsupported signature algorithm.");
            }

            var kid = header.RootElement.GetProperty("kid").GetString();
            var key = _keys.FirstOrDefault(candidate => string.Equals(candidate.Kid, kid, StringComparison.Ordinal));
            if (key is null)
            {
                return LicenseTokenValidationResult.Invalid("License token was signed by an unknown key.");
            }

            using var ecdsa = ECDsa.Create(key.ToParameters());
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.Decode(parts[2]), HashAlgorithmName.SHA256))
            {
                return LicenseTokenValidationResult.Invalid("License token signature is invalid.");
            }

            using var payload = JsonDocument.Parse(Base64Url.DecodeUtf8(parts[1]));
            var claims = payload.RootElement;
            DateTimeOffset? expiresAt = claims.TryGetProperty("exp", out var exp)
                ? DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64())
                : null;
            return new LicenseTokenValidationResult(
                true,
                Claim(claims, "licenseId"),
                Claim(claims, "email"),
                Claim(claims, "plan"),
                Claim(claims, "status"),
                expiresAt,
                null);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or KeyNotFoundException
                                              or InvalidOperationException or CryptographicException or ArgumentException)
        {
            return LicenseTokenValidationResult.Invalid("License token is malformed.");
        }
    }

    private static string? Claim(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
