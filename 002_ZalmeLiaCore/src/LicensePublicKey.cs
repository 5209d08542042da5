/*
 * Turns a key's X and Y coordinate strings into ECParameters for a public point on the NIST P-256
 * curve, decoding each with Base64Url.
 */
using System.Security.Cryptography;

namespace ZalmeLia.Core;

public sealed record LicensePublicKey(string Kid, string X, string Y)
{
    public ECParameters ToParameters()
    {
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Base64Url.Decode(X),
                Y = Base64Url.Decode(Y),
            },
        };
    }
}
