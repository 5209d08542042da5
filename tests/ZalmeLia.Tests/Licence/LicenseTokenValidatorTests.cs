using System.Security.Cryptography;
using System.Text;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Licence;

/// <summary>
/// The validator's refusals. No test holds a key the validator trusts and signs with it: the bad
/// signature comes from a second, untrusted key.
/// </summary>
public sealed class LicenseTokenValidatorTests
{
    private static string Part(string json) => Base64Url.Encode(Encoding.UTF8.GetBytes(json));

    private static string Token(string header, ECDsa? signer = null)
    {
        var signingInput = Part(header) + "." + Part("""{"licenseId":"lic-1","email":"tech@example.com","plan":"tech-monthly","status":"active","exp":4102444800}""");
        var signature = signer?.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256) ?? new byte[64];
        return signingInput + "." + Base64Url.Encode(signature);
    }

    public static TheoryData<string?, string> RefusedByTheProductValidator => new()
    {
        { null, "No license token is saved. Sign in again." },
        { "   ", "No license token is saved. Sign in again." },
        { "only-one-part", "License token is malformed." },
        { "a.b.c.d", "License token is malformed." },
        { "%%%.e30.AAAA", "License token is malformed." },
        { Part("not json") + ".e30.AAAA", "License token is malformed." },
        { Part("""{"kid":"k1"}""") + ".e30.AAAA", "License token is malformed." },
        { Token("""{"alg":"none","kid":"k1"}"""), "License token uses an unsupported signature algorithm." },
        { Token("""{"alg":"ES256","kid":"k1"}"""), "License token was signed by an unknown key." },
    };

    [Theory]
    [MemberData(nameof(RefusedByTheProductValidator))]
    public void RefusesTokensItCannotTrust(string? token, string error)
    {
        var result = new LicenseTokenValidator().Validate(token);

        Assert.False(result.IsValid);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public void RefusesATokenSignedByAnotherKeyUnderATrustedKid()
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var point = trusted.ExportParameters(includePrivateParameters: false).Q;
        var validator = new LicenseTokenValidator([new LicensePublicKey("k1", Base64Url.Encode(point.X!), Base64Url.Encode(point.Y!))]);

        var result = validator.Validate(Token("""{"alg":"ES256","kid":"k1"}""", other));

        Assert.False(result.IsValid);
        Assert.Equal("License token signature is invalid.", result.Error);
        Assert.Null(result.Email);
        Assert.Null(result.ExpiresAt);
    }
}
