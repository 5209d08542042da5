/*
 * Decides how to fill a vehicle-connection option. A current value that is not a placeholder is
 * left as it is. Otherwise the non-placeholder labels must form exactly two choices. A named
 * system paired with 'Others' picks the named system, and a 'w/' and 'w/o' pair naming the same
 * feature picks the 'w/' label. Any other shape returns Unrecognized with no label, and the
 * trimmed candidates are joined into the message.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core;

public static class GtsVehicleConnectionOptionPolicy
{
    /// <summary>
    /// Null, whitespace, 'Select' and angle-bracketed blanks count as placeholders. For example, '
    /// &lt;Select&gt; ' trims to 'Select', and '&lt;&gt;' trims to empty; both count.
    /// </summary>
    public static bool IsPlaceholderValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = value.Trim().Trim('<', '>').Trim();
        return normalized.Length == 0 || normalized.Equals("Select", StringComparison.OrdinalIgnoreCase);
    }

    public static GtsVehicleConnectionOptionDecision Decide(
        string? currentValue,
        IReadOnlyList<string> optionLabels)
    {
        if (!IsPlaceholderValue(currentValue))
        {
            return new GtsVehicleConnectionOptionDecision(
                GtsVehicleConnectionOptionDecisionKind.AlreadySet,
                null,
                $"'{currentValue?.Trim()}' is already selected.");
        }

        var candidates = new List<string>();
        foreach (var label in optionLabels)
        {
            // Null and placeholder labels are dropped before counting, so '<Select>', 'w/ ABS',
            // 'w/o ABS' still yields two choices.
            if (label is not null && !IsPlaceholderValue(label)) candidates.Add(label.Trim());
        }

        if (candidates.Count != 2)
        {
            return Unrecognized(candidates, $"expected a reviewed two-choice Option set, found {candidates.Count} choice(s)");
        }

        var firstIsOthers = IsOthersLabel(candidates[0]);
        var secondIsOthers = IsOthersLabel(candidates[1]);
        if (firstIsOthers || secondIsOthers)
        {
            if (firstIsOthers && secondIsOthers)
            {
                return Unrecognized(candidates, "both choices are 'Others'");
            }

            // Exactly one side is 'Others' at this point, so the other candidate is the named
            // system.
            var namedSystem = firstIsOthers ? candidates[1] : candidates[0];
            return new GtsVehicleConnectionOptionDecision(
                GtsVehicleConnectionOptionDecisionKind.SelectWithVariant,
                namedSystem,
                $"Choosing '{namedSystem}' by the always-prefer-the-named-system-over-'Others' rule.");
        }

        string? withValue = null;
        string? withFeature = null;
        string? withoutFeature = null;
        foreach (var candidate in candidates)
        {
            // 'w/o' is tested before 'w/' because every 'w/o' label also starts with 'w/'. In the
            // reverse order, 'w/o ABS' would be read as the feature 'o ABS'.
            if (candidate.StartsWith("w/o", StringComparison.OrdinalIgnoreCase))
            {
                if (withoutFeature is not null)
                {
                    return Unrecognized(candidates, "both choices are 'w/o' variants");
                }

                withoutFeature = NormalizeFeature(candidate.Substring(3));
                continue;
            }

            if (candidate.StartsWith("w/", StringComparison.OrdinalIgnoreCase))
            {
                if (withFeature is not null)
                {
                    return Unrecognized(candidates, "both choices are 'w/' variants");
                }

                withValue = candidate;
                withFeature = NormalizeFeature(candidate.Substring(2));
                continue;
            }

            return Unrecognized(candidates, $"'{candidate}' is not a 'w/'-style choice");
        }

        if (withValue is null || withFeature is null
            || withoutFeature is null)
        {
            return Unrecognized(candidates, "the choices are not one 'w/' and one 'w/o' variant");
        }

        // Features compare case-insensitively after whitespace is collapsed, so 'w/ Sun  Roof' and
        // 'w/o sun roof' match.
        if (!withFeature.Equals(withoutFeature, StringComparison.OrdinalIgnoreCase))
        {
            return Unrecognized(
                candidates,
                $"the 'w/' and 'w/o' choices describe different features ('{withFeature}' vs '{withoutFeature}')");
        }

        // Bare 'w/' and 'w/o' labels give equal empty features, which pass the equality test and
        // are caught here instead.
        if (withFeature.Length == 0)
        {
            return Unrecognized(candidates, "the 'w/' choices name no feature");
        }

        return new GtsVehicleConnectionOptionDecision(
            GtsVehicleConnectionOptionDecisionKind.SelectWithVariant,
            withValue,
            $"Choosing '{withValue}' by the always-default-to-'w/' rule.");
    }

    private static GtsVehicleConnectionOptionDecision Unrecognized(
        IReadOnlyList<string> candidates,
        string detail)
        => new(
            GtsVehicleConnectionOptionDecisionKind.Unrecognized,
            null,
            $"No reviewed rule covers these Option choices ({detail}): {string.Join(" | ", candidates)}");

    private static bool IsOthersLabel(string value)
    {
        var normalized = value.Trim();
        return normalized.Equals("Others", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Other", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null separator array splits on any whitespace, and dropping empty entries collapses runs,
    /// so ' Sun   Roof ' becomes 'Sun Roof'.
    /// </summary>
    private static string NormalizeFeature(string value)
        => string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
}
