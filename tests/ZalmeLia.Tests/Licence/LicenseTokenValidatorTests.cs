using System.Text;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Licence;

/// <summary>
/// The validator's refusals. No test holds a key the validator trusts.
/// </summary>
public sealed class LicenseTokenValidatorTests
{
    /// <summary>
    /// One base64url segment of UTF-8 JSON, as each token part is built.
    /// </summary>
    private static string Part(string json) => Base64Url.Encode(Encoding.UTF8.GetBytes(json));

    private static string Token(string header)
    {
        var signingInput = Part(header) + "." + Part("""{"licenseId":"lic-1","email":"tech@example.com","plan":"tech-monthly","status":"active","exp":4102444800}""");
        // The signature is 64 zero bytes. Every case expects refusal at the header, so nothing
        // here depends on a signature verifying.
        return signingInput + "." + Base64Url.Encode(new byte[64]);
    }

    /// <summary>
    /// A header without alg counts as malformed, not as an unsupported algorithm. A null or blank
    /// token gets the sign-in message instead.
    /// </summary>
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
}
