/*
 * Recognizes two reviewed DTC-clear dialogs from page text. Each dialog is identified by its
 * screen code and two exact sentences, and all three must appear. Runs of whitespace, including
 * newlines, collapse to single spaces before a case-insensitive ordinal substring test, so wrapped
 * text still matches.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalmeLia.GtsObservation.Contracts;

public static class GtsDtcClearPromptText
{
    public static bool IsInitialClear(string text)
        => ContainsAll(
            text,
            "S30700-DL-008",
            "DTCs, Freeze Frame Data, and Monitor Status information will be cleared from ALL systems.",
            "Would you like to clear all DTCs?");

    public static bool IsPostClearRefresh(string text)
        => ContainsAll(
            text,
            "S30700-DL-003",
            "DTCs, Freeze Frame Data, and Monitor Status have been cleared.",
            "Do you want to refresh the Health Check data so updated information is displayed?");

    public static bool IsReviewedPrompt(string text)
        => IsInitialClear(text) || IsPostClearRefresh(text);

    private static bool ContainsAll(string text, params string[] required)
    {
        // Callers must pass non-null text, because Regex.Replace throws ArgumentNullException on
        // null.
        string normalized = Regex.Replace(text, @"\s+", " ").Trim();

        return required.All(
            part => normalized.Contains(part, System.StringComparison.OrdinalIgnoreCase));
    }
}
