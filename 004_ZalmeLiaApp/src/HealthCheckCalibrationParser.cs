using ZalmeLia.Core;

namespace ZalmeLia.App;

/// <summary>
/// Reads the raw calibration columns of a Health Check row, where several calibrations stand one
/// per line in the CalibrationId cell and their update answers line up in the UpdateAvailable cell.
/// </summary>
internal static class HealthCheckCalibrationParser
{
    /// <summary>
    /// For example "89663-0R010\n89663-0R020" with "No\nYes" gives two entries. A single update
    /// answer applies to every calibration; a missing one stays null.
    /// </summary>
    public static IReadOnlyList<CalibrationUpdate> Parse(string? calibrationIds, string? updates)
    {
        var ids = SplitLines(calibrationIds);
        var answers = SplitLines(updates);
        return ids
            .Select((id, index) => new CalibrationUpdate(id, answers.Length == 1 ? answers[0] : answers.ElementAtOrDefault(index)!))
            .ToList();
    }

    /// <summary>
    /// "Yes" when any calibration needs an update, "No" when every one was answered, otherwise the
    /// row's own UpdateAvailable text.
    /// </summary>
    public static string? Aggregate(IReadOnlyList<CalibrationUpdate> entries, string? updateAvailable)
    {
        if (entries.Any(entry => string.Equals(entry.Update?.Trim(), "Yes", StringComparison.OrdinalIgnoreCase)))
        {
            return "Yes";
        }

        return entries.Count > 0 && entries.All(entry => !string.IsNullOrWhiteSpace(entry.Update))
            ? "No"
            : updateAvailable?.Trim();
    }

    private static string[] SplitLines(string? text) =>
        (text ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
