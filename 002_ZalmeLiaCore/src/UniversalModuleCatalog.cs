/*
 * Matches a vehicle's free-text module names against a fixed catalog of seven module kinds, each
 * with ordered alias fragments. ResolveMatches cleans the names by dropping blanks, trimming and
 * de-duplicating case-insensitively, and also drops starter names when resolving the engine. It
 * then tries the fragments in order and returns every name holding the first fragment that matches
 * as a whole word. Resolve accepts only a single match, and ResolveAll pairs each catalog entry
 * with that result.
 */
namespace ZalmeLia.Core;

public sealed record UniversalModuleDefinition(
    string Key,
    string DisplayName,
    IReadOnlyList<string> AliasFragments,
    bool SupportsRobData,
    bool SupportsFreezeFrame);

public sealed record UniversalModuleResolution(UniversalModuleDefinition Definition, string? ResolvedModuleName)
{
    /// <summary>
    /// When built by ResolveAll, a null name means zero or several candidates, so an ambiguous
    /// module counts as not equipped.
    /// </summary>
    public bool IsEquipped => ResolvedModuleName is not null;
}

public static class UniversalModuleCatalog
{
    public static IReadOnlyList<UniversalModuleDefinition> All { get; } =
    [
        new("engine", "Engine", ["engine", "ecm", "powertrain"], true, true),
        new("transmission", "Transmission", ["transmission", "tcm", "ect"], true, true),
        new("abs", "ABS", ["abs", "vsc", "trac", "skid control"], true, true),
        new("airbag", "SRS Airbag", ["airbag", "srs", "restraint"], true, false),
        new("body", "Body Module", ["main body", "body"], true, false),
        new("tpms", "TPMS", ["tire pressure", "tpms", "tpws"], false, false),
        new("eps", "Power Steering", ["power steering", "eps", "emps", "steering"], true, false)
    ];

    /// <summary>
    /// Null or blank keys give null; otherwise " ABS " is trimmed and matches "abs"
    /// case-insensitively.
    /// </summary>
    public static UniversalModuleDefinition? FindByKey(string? key) =>
        string.IsNullOrWhiteSpace(key)
            ? null
            : All.FirstOrDefault(definition => definition.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string? Resolve(UniversalModuleDefinition definition, IEnumerable<string> vehicleModuleNames)
    {
        IReadOnlyList<string> matches = ResolveMatches(definition, vehicleModuleNames);
        // Two names both matching "abs" return null here rather than picking one.
        return matches.Count == 1 ? matches[0] : null;
    }

    public static IReadOnlyList<string> ResolveMatches(
        UniversalModuleDefinition definition,
        IEnumerable<string> vehicleModuleNames)
    {
        // "Engine Starter" is removed only for the engine definition, so that name can still match
        // other entries.
        List<string> identities = vehicleModuleNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // OEM module lists can mention a powertrain starter while omitting
            // the logical module identity exposed by its service interface.
            .Where(name => definition.Key != "engine" || !ContainsAlias(name, "starter"))
            .ToList();

        // Fragment order is priority: for ABS, names "ABS" and "VSC Unit" return only ["ABS"],
        // because "abs" is tried before "vsc".
        foreach (string fragment in definition.AliasFragments)
        {
            string[] matches = identities.Where(name => ContainsAlias(name, fragment)).ToArray();
            if (matches.Length > 0) return matches;
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// A match counts only when no letter or digit touches either end: "abs" matches "ABS/VSC" but
    /// not "Absorber".
    /// </summary>
    private static bool ContainsAlias(string name, string alias)
    {
        int searchStart = 0;
        while (searchStart < name.Length)
        {
            int matchIndex = name.IndexOf(alias, searchStart, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0) return false;

            int afterMatch = matchIndex + alias.Length;
            bool leftBoundary = matchIndex == 0 || !char.IsLetterOrDigit(name[matchIndex - 1]);
            bool rightBoundary = afterMatch == name.Length || !char.IsLetterOrDigit(name[afterMatch]);
            if (leftBoundary && rightBoundary) return true;

            // Step one character past a rejected occurrence so a later occurrence in the same name
            // is still checked.
            searchStart = matchIndex + 1;
        }

        return false;
    }

    public static IReadOnlyList<UniversalModuleResolution> ResolveAll(IEnumerable<string> vehicleModuleNames)
    {
        // Materialized once because Resolve enumerates the names again for every catalog entry.
        List<string> names = vehicleModuleNames.ToList();
        return All.Select(definition => new UniversalModuleResolution(definition, Resolve(definition, names)))
            .ToList();
    }
}
