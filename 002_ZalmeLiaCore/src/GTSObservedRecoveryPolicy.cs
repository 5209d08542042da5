/*
 * Checks redacted dialog observations against fixed contracts of screen code, body text and
 * enabled button labels, and turns a matched contract into a read-only decision record.
 * BuildKnownDialogObservation produces such an observation from an ordered list of element
 * snapshots. It walks the list from the code text through the body text to the buttons, then
 * reports the expected code and body with the observed button names. AssessUserConfiguration
 * compares two user-configuration snapshots and returns every check result plus the first failing
 * reason. All text comparisons are ordinal after whitespace is collapsed.
 */
using static System.StringComparison;

namespace ZalmeLia.Core;

/// <summary>
/// When Matched is false, Action is null and all three permission flags are false. Reason is always
/// set.
/// </summary>
internal sealed record GtsReadOnlyPromptDecision(
    bool Matched,
    GtsScreenAction? Action,
    bool MayDispatch,
    bool IsTerminalPartialOrUnavailable,
    bool MayRetry,
    string Reason);

/// <summary>User 2 contract utilities over a redacted snapshot. No window reading, UI mutation, or logging occurs here.</summary>
internal static class GtsObservedRecoveryPolicy
{
    /// <summary>
    /// These strings are compared after Normalize, so differences in spacing or line breaks in the
    /// live dialog still match, but differences in case or punctuation do not.
    /// </summary>
    internal const string UserInformationUnavailableCode = "S30101-DL-001";
    internal const string UserInformationUnavailableBody = "Unable to read user information. Opening setting screen now.";
    internal const string HealthCheckReuseCode = "S30700-DL-015";
    internal const string HealthCheckReuseBody = "display the last Health Check result?";
    internal const string RobCollectionFailureCode = "S316-DL-007";
    internal const string RobCollectionFailureBody = "The data collection has failed. Confirm IG ON / Engine/Ready OFF.";

    /// <summary>
    /// With these values, AssessUserConfiguration can never return safe. The empty list makes
    /// idsPinned false, the false marker flag makes cleanUnchanged false, and the false dispatch
    /// flag fails the final check.
    /// </summary>
    internal static IReadOnlyList<string> ProductionRequiredDefaultAutomationIds { get; } = [];
    internal static bool ProductionDirtyValidationMarkerIdsPinned => false;
    internal static bool ProductionDecisionDispatchEnabled => false;

    /// <summary>
    /// Button labels are compared case-sensitively and must be exactly one enabled "OK".
    /// </summary>
    internal static bool IsExactUserInformationUnavailablePrompt(GtsRedactedDialogObservation observation)
        => Exact(observation.ScreenCode, UserInformationUnavailableCode)
           && Exact(observation.Body, UserInformationUnavailableBody)
           && HasExactlyTheseButtons(observation.EnabledButtonNames, "OK");

    /// <summary>
    /// The code text must appear exactly once. It must be followed at once by text pieces that join
    /// into the expected body, and then by a contiguous run of action buttons. Any other shape
    /// returns the empty observation.
    /// </summary>
    internal static GtsKnownDialogAdapterObservation BuildKnownDialogObservation(
        IReadOnlyList<GtsDialogElementSnapshot> elements,
        string expectedCode,
        string expectedBody,
        bool rejectLaterEnabledDialogActions = false)
    {
        // Keeps only non-blank text and dialog action buttons. SourceIndex keeps each element's
        // position in the original list, which differs from its position in items.
        var items = elements.Select((element, sourceIndex) => new
            {
                Element = element,
                SourceIndex = sourceIndex,
                Name = Normalize(element.Name),
                IsDialogActionButton = IsGtsDialogActionButton(element)
            })
            .Where(item => (item.Element.IsText && item.Name.Length > 0) || item.IsDialogActionButton)
            .ToArray();
        var normalizedCode = Normalize(expectedCode);
        var normalizedBody = Normalize(expectedBody);
        // These are positions within the filtered items, not source positions. Zero or duplicate
        // matches of the code both fail.
        var codeIndexes = items
            .Select((item, index) => new { item, index })
            .Where(pair => pair.item.Element.IsText
                           && string.Equals(pair.item.Name, normalizedCode, Ordinal))
            .Select(pair => pair.index)
            .ToArray();
        if (codeIndexes.Length != 1) return EmptyKnownDialogObservation();

        // Text pieces are joined with single spaces and must stay a prefix of the expected body.
        // For example, "display the last" then "Health Check result?" builds the full body in two
        // steps, while "disp" then "lay" builds "disp lay" and fails.
        var cursor = codeIndexes[0] + 1;
        var observedBody = string.Empty;
        while (cursor < items.Length && items[cursor].Element.IsText)
        {
            var candidate = observedBody.Length == 0
                ? items[cursor].Name
                : $"{observedBody} {items[cursor].Name}";
            if (candidate.Length > normalizedBody.Length
                || !normalizedBody.StartsWith(candidate, Ordinal))
            {
                return EmptyKnownDialogObservation();
            }
            observedBody = candidate;
            cursor++;
            // Stops as soon as the body is complete, so any further text is left at the cursor and
            // fails the button check below.
            if (string.Equals(observedBody, normalizedBody, Ordinal)) break;
        }
        // The body must be fully matched, and the next filtered item must be an action button.
        if (!string.Equals(observedBody, normalizedBody, Ordinal)
            || cursor >= items.Length
            || !items[cursor].IsDialogActionButton)
        {
            return EmptyKnownDialogObservation();
        }

        var names = new List<string>();
        var sourceIndexes = new List<int>();
        // Disabled buttons are skipped but do not end the run. Only enabled names and their source
        // positions are kept.
        while (cursor < items.Length && items[cursor].IsDialogActionButton)
        {
            if (items[cursor].Element.IsEnabled)
            {
                names.Add(items[cursor].Name);
                sourceIndexes.Add(items[cursor].SourceIndex);
            }
            cursor++;
        }
        // When requested, an enabled action button anywhere after the run, even past other text,
        // rejects the whole dialog.
        if (rejectLaterEnabledDialogActions
            && items.Skip(cursor).Any(item => item.IsDialogActionButton
                                              && item.Element.IsEnabled))
        {
            return EmptyKnownDialogObservation();
        }

        // Code and body are reported as the expected constants rather than the observed text.
        // Button names are the normalized observed labels.
        var redacted = new GtsRedactedDialogObservation(
            expectedCode,
            expectedBody,
            names);
        // A single action index is given only when exactly one enabled button was found. Otherwise
        // it is null, but the full list is still returned.
        return new GtsKnownDialogAdapterObservation(
            redacted,
            sourceIndexes.Count == 1 ? sourceIndexes[0] : null,
            sourceIndexes);
    }

    /// <summary>
    /// Two label sets are accepted, each case-sensitive. Their order does not matter.
    /// </summary>
    internal static bool IsExactHealthCheckReusePrompt(GtsRedactedDialogObservation observation)
        => Exact(observation.ScreenCode, HealthCheckReuseCode)
           && Exact(observation.Body, HealthCheckReuseBody)
           && (HasExactlyTheseButtons(observation.EnabledButtonNames, "DISPLAY", "AGAIN")
               || HasExactlyTheseButtons(observation.EnabledButtonNames, "Display", "Scan again"));

    internal static bool IsExactRobCollectionFailurePrompt(GtsRedactedDialogObservation observation)
        => Exact(observation.ScreenCode, RobCollectionFailureCode)
           && Exact(observation.Body, RobCollectionFailureBody)
           && HasExactlyTheseButtons(observation.EnabledButtonNames, "OK");
    /// <summary>
    /// The screen code here is a literal sentence rather than a coded identifier, and the enabled
    /// buttons must be exactly "Yes" and "No".
    /// </summary>
    internal static bool IsExactReturnToHomePrompt(GtsRedactedDialogObservation observation)
        => Exact(observation.ScreenCode, "Return to the Home screen.")
           && Exact(observation.Body, "The connection between the GTS+ and the vehicle is disconnected, do you want to return to the home screen?")
           && HasExactlyTheseButtons(observation.EnabledButtonNames, "Yes", "No");

    /// <summary>
    /// There are three outcomes: no match, a match that pauses for manual takeover, or a match that
    /// allows dispatching DISPLAY during explicit read-only exploration. MayRetry is false in every
    /// case.
    /// </summary>
    internal static GtsReadOnlyPromptDecision PlanHealthCheckReuse(
        GtsRedactedDialogObservation observation, bool isExplicitReadOnlyExploration)
    {
        if (!IsExactHealthCheckReusePrompt(observation))
            return new(false, null, false, false, false, "The exact S30700-DL-015 contract did not match.");
        if (!isExplicitReadOnlyExploration)
            return new(true, GtsScreenAction.PauseForManualTakeover, false, false, false,
                "The prompt matched, but no explicit read-only exploration context authorizes DISPLAY.");
        return new(true, GtsScreenAction.DisplayLastHealthCheckResult, true, false, false,
            "Read-only exploration may display the prior result; AGAIN is never dispatched by this contract.");
    }

    internal static GtsReadOnlyPromptDecision PlanRobCollectionFailure(
        GtsRedactedDialogObservation observation)
    {
        if (!IsExactRobCollectionFailurePrompt(observation))
            return new(false, null, false, false, false, "The exact S316-DL-007 contract did not match.");
        // On a match, one dismissal may be dispatched, the result is marked terminal partial or
        // unavailable, and retry is refused.
        return new(true, GtsScreenAction.DismissRobCollectionFailure, true, true, false,
            "Dismiss the exact failure once, persist partial/unavailable, and do not retry collection automatically.");
    }

    /// <summary>
    /// Field, default, marker and button checks read only the first snapshot. The second snapshot
    /// is used only for the stability comparison. Safe requires all seven conditions.
    /// </summary>
    internal static GtsUserConfigurationSafetyAssessment AssessUserConfiguration(
        GtsRedactedUserConfigurationSnapshot first,
        GtsRedactedUserConfigurationSnapshot second,
        IReadOnlyList<string> requiredDefaultAutomationIds,
        bool dirtyValidationMarkerIdsPinned,
        bool decisionDispatchEnabled)
    {
        var stable = AreStable(first, second);
        var fields = first.UserIdPresentAndPopulated && first.UserNamePresentAndPopulated
            && first.SelrozoBrandPresentAndSelected && first.LanguagePresentAndPopulated;
        // An empty ID list makes both idsPinned and defaults false, because All on an empty list
        // would otherwise pass vacuously. Each ID must be present in the first snapshot with the
        // value true.
        var idsPinned = requiredDefaultAutomationIds.Count > 0;
        var defaults = idsPinned && requiredDefaultAutomationIds.All(
            id => first.RequiredDefaultsPopulated.TryGetValue(id, out var value) && value);
        var cleanUnchanged = dirtyValidationMarkerIdsPinned
            && first.DirtyValidationStateKnown
            && !first.DirtyOrValidationMarkerPresent;
        var exactDecision = first.ExactDecisionButtonCount == 1;
        var safe = decisionDispatchEnabled && stable && fields && idsPinned && defaults
            && cleanUnchanged && exactDecision;
        // The reason names the first failing check in this order. If every evidence check passes
        // but decisionDispatchEnabled is false, the last branch explains that dispatch is
        // disabled.
        var reason = safe
            ? "Every unchanged-field precondition is proven; Decision may be considered by an explicitly enabled contract."
            : !stable ? "The two redacted User Configuration snapshots were not stable."
            : !fields ? "One or more known profile fields were absent or blank."
            : !idsPinned ? "Required unit/snapshot default automation IDs are not evidence-backed."
            : !defaults ? "One or more required unit/snapshot defaults were absent or blank."
            : !cleanUnchanged ? "Dirty/validation marker absence is not proven by exact evidence-backed IDs."
            : !exactDecision ? "The page did not expose exactly one v_next_btn named Decision."
            : "Real Decision dispatch is intentionally disabled.";
        return new(stable, fields, idsPinned, defaults, cleanUnchanged, exactDecision, safe, reason);
    }

    internal static bool IsUserConfigurationHomePostcondition(string visibleText)
    {
        // A null value is treated as empty and returns false. Both phrases must appear somewhere,
        // ignoring case.
        var text = visibleText ?? string.Empty;
        return text.Contains("Home", OrdinalIgnoreCase)
               && text.Contains("Connect to Vehicle", OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equal counts, plus every key of first being found in second with the same value, means the
    /// two default maps have the same keys and values.
    /// </summary>
    private static bool AreStable(GtsRedactedUserConfigurationSnapshot first,
        GtsRedactedUserConfigurationSnapshot second)
        => first.UserIdPresentAndPopulated == second.UserIdPresentAndPopulated
           && first.UserNamePresentAndPopulated == second.UserNamePresentAndPopulated
           && first.SelrozoBrandPresentAndSelected == second.SelrozoBrandPresentAndSelected
           && first.LanguagePresentAndPopulated == second.LanguagePresentAndPopulated
           && first.DirtyValidationStateKnown == second.DirtyValidationStateKnown
           && first.DirtyOrValidationMarkerPresent == second.DirtyOrValidationMarkerPresent
           && first.ExactDecisionButtonCount == second.ExactDecisionButtonCount
           && string.Equals(first.NonLoggingStabilityFingerprint, second.NonLoggingStabilityFingerprint, Ordinal)
           && first.RequiredDefaultsPopulated.Count == second.RequiredDefaultsPopulated.Count
           && first.RequiredDefaultsPopulated.All(pair => second.RequiredDefaultsPopulated
               .TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>
    /// Compares the two lists as multisets by sorting both ordinally. Duplicates therefore count,
    /// so {"OK","OK"} does not equal {"OK"}. Labels are not normalized here.
    /// </summary>
    private static bool HasExactlyTheseButtons(IReadOnlyList<string> actual, params string[] expected)
        => actual.Count == expected.Length
           && actual.OrderBy(value => value, StringComparer.Ordinal)
               .SequenceEqual(expected.OrderBy(value => value, StringComparer.Ordinal),
                   StringComparer.Ordinal);

    private static bool Exact(string actual, string expected)
        => string.Equals(Normalize(actual), Normalize(expected), Ordinal);

    /// <summary>
    /// A null separator array splits on any whitespace. For example, "  Unable  to\nread " becomes
    /// "Unable to read", and whitespace-only input becomes an empty string.
    /// </summary>
    private static string Normalize(string value)
        => string.Join(' ', value.Split(
            default(char[]),
            StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A button counts as a dialog action if its class list contains the exact token "d_btn", or if
    /// its non-blank AutomationId equals its Name after normalization.
    /// </summary>
    internal static bool IsGtsDialogActionButton(GtsDialogElementSnapshot element)
    {
        if (!element.IsButton) return false;
        var hasGtsButtonClass = element.ClassName.Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries)
            .Contains("d_btn", StringComparer.Ordinal);
        var hasLiveAutomationIdentity = !string.IsNullOrWhiteSpace(element.AutomationId)
                                        && string.Equals(
                                            Normalize(element.AutomationId),
                                            Normalize(element.Name),
                                            Ordinal);
        return hasGtsButtonClass || hasLiveAutomationIdentity;
    }

    /// <summary>
    /// Its empty code and body never satisfy any of the Exact checks above, because every expected
    /// code is non-empty.
    /// </summary>
    private static GtsKnownDialogAdapterObservation EmptyKnownDialogObservation()
        => new(
            new GtsRedactedDialogObservation(
                string.Empty,
                string.Empty,
                []),
            null,
            []);
}

internal sealed record HealthCheckPdfFileStatus(bool Exists, long LengthBytes, DateTimeOffset? LastWriteTimeUtc, bool HasPdfHeader)
{
    /// <summary>
    /// Represents an absent file, with zero length, no write time and no PDF header.
    /// </summary>
    public static HealthCheckPdfFileStatus Missing { get; } = new(false, 0, null, false);
}
