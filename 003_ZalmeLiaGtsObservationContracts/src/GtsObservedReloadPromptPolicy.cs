/*
 * Recognises the browser's "Confirm Form Resubmission" and "Reload site?" dialogs from visible
 * text and button evidence. The checks run from loose to strict. ContainsPotentialEvidence flags
 * any one known phrase or button label. TryResolve requires exactly one full phrase set across the
 * joined text. HasExactStructuredText requires one title element and one body element.
 * TryResolveActionableContainer chains the last two and then demands exactly two usable buttons:
 * the kind's affirmative one and "Cancel". Text matching ignores case, except for the exact title
 * and button-name comparisons.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeLia.GtsObservation.Contracts;

public static class GtsObservedReloadPromptPolicy
{
    private const string ConfirmFormTitle = "Confirm Form Resubmission";
    private const string ConfirmFormBodyLead = "To display this page";
    private const string ConfirmFormBodyResend = "resend the information";
    private const string ReloadSiteTitle = "Reload site?";
    private const string ReloadSiteBody = "Changes you made may not be saved";

    /// <summary>
    /// Any single phrase here counts as potential evidence; no full title and body pair is needed.
    /// </summary>
    private static readonly string[] PotentialPhrases =
    [
        ConfirmFormTitle,
        ConfirmFormBodyLead,
        ConfirmFormBodyResend,
        ReloadSiteTitle,
        ReloadSiteBody,
    ];

    private static readonly string[] PotentialButtonLabels = ["Continue", "Reload", "Resend"];

    /// <summary>
    /// All three values must match exactly and ordinally, so a "Reload" button with any other
    /// automation id or control type is not treated as the navigation control.
    /// </summary>
    public static bool IsBrowserNavigationReloadControl(string name, string automationId, string controlType)
        => string.Equals(name, "Reload", StringComparison.Ordinal)
            && string.Equals(automationId, "view_1003", StringComparison.Ordinal)
            && string.Equals(controlType, "ControlType.Button", StringComparison.Ordinal);

    /// <summary>
    /// Blank entries are dropped, and the rest are trimmed and joined with spaces, so a phrase
    /// split across elements still matches. For example, "Reload site?" and " Changes you made may
    /// not be saved. " combine into text holding both reload-site phrases and none of the
    /// resubmission ones, which gives ReloadSite and true.
    /// </summary>
    public static bool TryResolve(
        IEnumerable<string> visibleOutsideDocumentTexts,
        out GtsObservedReloadPromptKind kind)
    {
        ArgumentNullException.ThrowIfNull(visibleOutsideDocumentTexts);
        var combined = string.Join(
            ' ',
            visibleOutsideDocumentTexts.Where(static value => !string.IsNullOrWhiteSpace(value))
                .Select(static value => value.Trim()));
        var confirmFormPresent = Contains(combined, ConfirmFormTitle)
            && Contains(combined, ConfirmFormBodyLead)
            && Contains(combined, ConfirmFormBodyResend);
        var reloadSitePresent = Contains(combined, ReloadSiteTitle) && Contains(combined, ReloadSiteBody);
        // If both phrase sets are present, or neither is, the kind is ambiguous or absent. Either
        // way the result is None and false.
        if (confirmFormPresent == reloadSitePresent)
        {
            kind = GtsObservedReloadPromptKind.None;
            return false;
        }

        kind = confirmFormPresent
            ? GtsObservedReloadPromptKind.ConfirmFormResubmission
            : GtsObservedReloadPromptKind.ReloadSite;
        return true;
    }

    public static bool ContainsPotentialEvidence(IEnumerable<string> visibleTexts)
    {
        ArgumentNullException.ThrowIfNull(visibleTexts);
        var texts = visibleTexts
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .ToArray();
        var combined = string.Join(' ', texts);
        // Phrases may occur anywhere in the joined text, ignoring case. A button label must equal
        // a whole trimmed entry, ignoring case, so "reload" counts and "Reload now" does not.
        return PotentialPhrases.Any(phrase => Contains(combined, phrase))
            || texts.Any(value => PotentialButtonLabels.Any(
                label => string.Equals(value, label, StringComparison.OrdinalIgnoreCase)));
    }

    public static bool HasExactStructuredText(
        GtsObservedReloadPromptKind kind,
        IEnumerable<string> visibleTexts)
    {
        ArgumentNullException.ThrowIfNull(visibleTexts);
        var texts = visibleTexts
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .ToArray();
        // Each kind needs exactly one entry equal to its title, case-sensitively, and exactly one
        // entry carrying its body text. A duplicated title or body gives false, as does the title
        // split across entries. None and Indeterminate always give false.
        return kind switch
        {
            GtsObservedReloadPromptKind.ConfirmFormResubmission
                => texts.Count(value => string.Equals(value, ConfirmFormTitle, StringComparison.Ordinal)) == 1
                    && texts.Count(value =>
                        Contains(value, ConfirmFormBodyLead) && Contains(value, ConfirmFormBodyResend)) == 1,
            GtsObservedReloadPromptKind.ReloadSite
                => texts.Count(value => string.Equals(value, ReloadSiteTitle, StringComparison.Ordinal)) == 1
                    && texts.Count(value => Contains(value, ReloadSiteBody)) == 1,
            _ => false,
        };
    }

    public static bool TryResolveActionableContainer(
        IEnumerable<string> texts,
        IEnumerable<GtsObservedReloadPromptButtonEvidence> buttons,
        out GtsObservedReloadPromptKind kind)
    {
        ArgumentNullException.ThrowIfNull(texts);
        ArgumentNullException.ThrowIfNull(buttons);
        // Both inputs are read into arrays once, because each is scanned several times below.
        var materializedTexts = texts.ToArray();
        var materializedButtons = buttons.ToArray();
        // Because of short-circuiting, the affirmative-button count is reached only after
        // TryResolve has succeeded. resolvedKind is then ConfirmFormResubmission or ReloadSite, so
        // AffirmativeButtonLabel cannot throw here. Any button that is hidden, disabled or lacks
        // SupportsReviewedAction rejects the whole container.
        if (!TryResolve(materializedTexts, out var resolvedKind)
            || !HasExactStructuredText(resolvedKind, materializedTexts)
            || materializedButtons.Length != 2
            || materializedButtons.Any(button =>
                !button.Visible || !button.Enabled || !button.SupportsReviewedAction)
            || materializedButtons.Count(button => IsExactAffirmativeButton(resolvedKind, button.Name)) != 1
            || materializedButtons.Count(button =>
                string.Equals(button.Name, "Cancel", StringComparison.Ordinal)) != 1)
        {
            kind = GtsObservedReloadPromptKind.None;
            return false;
        }

        kind = resolvedKind;
        return true;
    }

    /// <summary>
    /// Only the two resolved kinds have an affirmative label. Passing None or Indeterminate throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string AffirmativeButtonLabel(GtsObservedReloadPromptKind kind)
        => kind switch
        {
            GtsObservedReloadPromptKind.ConfirmFormResubmission => "Continue",
            GtsObservedReloadPromptKind.ReloadSite => "Reload",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// This is a case-sensitive, exact comparison, so "continue" or "Continue " does not match. It
    /// throws for kinds that have no affirmative label.
    /// </summary>
    public static bool IsExactAffirmativeButton(
        GtsObservedReloadPromptKind kind,
        string buttonLabel)
        => string.Equals(AffirmativeButtonLabel(kind), buttonLabel, StringComparison.Ordinal);

    /// <summary>
    /// This case-insensitive substring test is used for all phrase checks. The exact-equality
    /// checks on titles and button names do not use it.
    /// </summary>
    private static bool Contains(string text, string expected)
        => text.Contains(expected, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One observed button as consumed by TryResolveActionableContainer, which needs all three flags
/// true on both buttons.
/// </summary>
public sealed record GtsObservedReloadPromptButtonEvidence(
    string Name,
    bool Visible,
    bool Enabled,
    bool SupportsReviewedAction);
