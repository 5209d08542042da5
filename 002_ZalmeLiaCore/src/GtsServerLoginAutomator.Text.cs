namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Case-insensitive substring test; null or empty text matches no term.
    /// </summary>
    private static bool ContainsAny(string? text, params string[] terms)
        => !string.IsNullOrEmpty(text)
           && terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps progress lines short: text longer than maxLength is cut there and marked with "...".
    /// </summary>
    private static string TruncateForProgress(string? text, int maxLength)
    {
        var value = text ?? string.Empty;
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    private static DateTimeOffset Min(DateTimeOffset first, DateTimeOffset second)
        => first <= second ? first : second;

    private static DateTimeOffset Max(DateTimeOffset first, DateTimeOffset second)
        => first >= second ? first : second;

    /// <summary>
    /// Copies the evidence with ordinal keys and lays the additional entries over it, so a key
    /// present in both takes the additional (later) value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MergeAutomationEvidence(
        IReadOnlyDictionary<string, string> evidence,
        IReadOnlyDictionary<string, string> additional)
    {
        var merged = new Dictionary<string, string>(evidence, StringComparer.Ordinal);
        foreach (var pair in additional)
        {
            merged[pair.Key] = pair.Value;
        }

        return merged;
    }
}
