/*
 * Immutable record of details from a server response, which ToLogLine flattens into one
 * space-separated key=value line.
 */
namespace ZalmeLia.Core;

public sealed record LicenseServerDiagnostics(
    int StatusCode,
    bool FromLicensingService,
    string? ContentType,
    string? BodySnippet,
    string? CfRay,
    string? Host,
    string? AppVersion)
{
    /// <summary>
    /// Null fields print as fixed placeholders, so every key always appears; for example, a null
    /// CfRay gives "cfRay=(none)". The body comes last.
    /// </summary>
    public string ToLogLine() =>
        $"status={StatusCode} fromLicensingService={(FromLicensingService ? "yes" : "no")} " +
        $"contentType={ContentType ?? "(none)"} cfRay={CfRay ?? "(none)"} host={Host ?? "(unknown)"} " +
        $"appVersion={AppVersion ?? "(unknown)"} body={BodySnippet ?? "(empty)"}";
}
