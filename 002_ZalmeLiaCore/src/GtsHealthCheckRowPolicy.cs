/*
 * Classifies health-check table rows from scraped markup. CommunicationStatus turns a row's CSS
 * class list into a responding label, and IsIncompleteProgress reads a progress caption through a
 * source-generated regex.
 */
using System.Text.RegularExpressions;

namespace ZalmeLia.Core;

public static partial class GtsHealthCheckRowPolicy
{
    public const string ConnectedClass = "v_health_table_row_bgcolor_ecu_connect";
    public const string DisconnectedClass = "v_health_table_row_bgcolor_ecu_disconnect";
    public const string ModuleLinkClass = "v_health_pseudolink";

    /// <summary>
    /// Splitting with a null separator breaks on any whitespace. A row with both marker classes or
    /// with neither yields null, so only a single unambiguous marker produces a label.
    /// </summary>
    public static string? CommunicationStatus(string className)
    {
        var classes = (className ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var connected = classes.Contains(ConnectedClass, StringComparer.Ordinal);
        var disconnected = classes.Contains(DisconnectedClass, StringComparer.Ordinal);
        return connected == disconnected
            ? null
            : disconnected ? "Not responding" : "Responding";
    }

    /// <summary>
    /// Text that does not match returns false. A matched caption counts as incomplete unless it
    /// reads 100% with done equal to a nonzero total. So "100% complete - 2/3 systems" and "0/0"
    /// both give true, and so does a digit run too large for int.
    /// </summary>
    public static bool IsIncompleteProgress(string text)
    {
        var match = ProgressRegex().Match(text);
        if (!match.Success)
        {
            return false;
        }

        return !int.TryParse(
                match.Groups["percent"].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var percent)
            || !int.TryParse(
                match.Groups["done"].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var done)
            || !int.TryParse(
                match.Groups["total"].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var total)
            || percent != 100
            || done != total
            || total == 0;
    }

    /// <summary>
    /// The pattern is anchored and case-insensitive, and it tolerates whitespace around every
    /// token.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<percent>\d+)\s*%\s*complete\s*-\s*(?<done>\d+)\s*/\s*(?<total>\d+)\s*systems\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ProgressRegex();
}
