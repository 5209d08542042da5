using System.Text.RegularExpressions;

namespace ZalmeLia.Core.Application;

/// <summary>
/// Removes what must not leave the machine from text bound for support bundles and evidence:
/// values of credential-like keys, bearer and JSON web tokens, e-mail addresses and VINs.
/// </summary>
public static partial class SensitiveTextRedactor
{
    public static string Redact(string text)
    {
        text = JsonSecretRegex().Replace(text, "$1\"[redacted]\"");
        text = BearerRegex().Replace(text, "Bearer [redacted]");
        text = WebTokenRegex().Replace(text, "[token]");
        text = PlainSecretRegex().Replace(text, "$1$2[redacted]");
        text = EmailRegex().Replace(text, "[email]");
        return VinRegex().Replace(text, "[vin]");
    }

    [GeneratedRegex("(?i)(\"[^\"]*(?:password|passwd|secret|token|authorization|cookie|mfacode|onetimecode|otp|apikey)[^\"]*\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"")]
    private static partial Regex JsonSecretRegex();

    [GeneratedRegex(@"(?i)\b(password|passwd|pwd|secret|token|authorization|cookie|otp)(\s*[=:]\s*)(?!\[redacted\])[^\s,;&""]+")]
    private static partial Regex PlainSecretRegex();

    [GeneratedRegex(@"(?i)\bbearer\s+[A-Za-z0-9\-._~+/]+=*")]
    private static partial Regex BearerRegex();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*")]
    private static partial Regex WebTokenRegex();

    [GeneratedRegex(@"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b[A-HJ-NPR-Z0-9]{17}\b")]
    private static partial Regex VinRegex();
}
