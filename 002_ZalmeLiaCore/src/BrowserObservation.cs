namespace ZalmeLia.Core;

/// <summary>
/// Captured DOM/browser observation data for the current page.
/// </summary>
public sealed record BrowserObservation(
    string? Url,
    string? Title,
    string? VisibleText,
    string? WindowTitle,
    IReadOnlyDictionary<string, string> Attributes)
{
    /// <summary>
    /// An empty observation with no data.
    /// </summary>
    public static BrowserObservation Empty { get; } = new(null, null, null, null, new Dictionary<string, string>());
}
