namespace ZalmeLia.Core;

/// <summary>
/// Maps installed release channels to their update feeds. A diagnostics
/// override is explicit and may point at a non-default feed.
/// </summary>
public static class AppUpdateFeedPolicy
{
    public const string ProductionFeedUrl = "https://updates.example/";

    public const string BetaFeedUrl = "https://updates.example/beta/";

    public static string Resolve(string? overrideUrl, string installedChannel)
    {
        // Any non-blank override wins over the channel and is used as given apart from trimming.
        if (!string.IsNullOrWhiteSpace(overrideUrl)) return overrideUrl.Trim();
        // Only "beta", in any case, selects the beta feed; any other channel gets production.
        return string.Equals(installedChannel, "beta", StringComparison.OrdinalIgnoreCase)
            ? BetaFeedUrl
            : ProductionFeedUrl;
    }
}
