/*
 * Compares an inspection scan with a completion scan. DTCs are sorted into resolved, remaining and
 * introduced, and modules into no longer reported and newly reported. Compare builds
 * case-insensitive key sets for each side, tests every item of one scan against the other side's
 * set, and sorts the results. It then adds warnings for a VIN mismatch and for remaining or new
 * codes.
 */
namespace ZalmeLia.Core;

public static class ScanDataComparer
{
    public static ScanComparison Compare(ScanData inspection, ScanData completion)
    {
        var inspectionDtcKeys = inspection.Dtcs
            .Select(KeyForDtc)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var completionDtcKeys = completion.Dtcs
            .Select(KeyForDtc)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: inspection has ECM|P0171 and ABS|C1234, and completion has ecm|p0171 and
        // TCM|P0700. The result is ABS|C1234 resolved, ecm|p0171 remaining (the completion record)
        // and TCM|P0700 introduced. Only the lookup side is a set, so duplicate entries in a list
        // appear more than once in the output.
        var resolved = inspection.Dtcs
            .Where(dtc => !completionDtcKeys.Contains(KeyForDtc(dtc)))
            .OrderBy(dtc => dtc.Module)
            .ThenBy(dtc => dtc.Code)
            .ToArray();
        var remaining = completion.Dtcs
            .Where(dtc => inspectionDtcKeys.Contains(KeyForDtc(dtc)))
            .OrderBy(dtc => dtc.Module)
            .ThenBy(dtc => dtc.Code)
            .ToArray();
        var introduced = completion.Dtcs
            .Where(dtc => !inspectionDtcKeys.Contains(KeyForDtc(dtc)))
            .OrderBy(dtc => dtc.Module)
            .ThenBy(dtc => dtc.Code)
            .ToArray();

        var inspectionModuleKeys = inspection.Modules
            .Select(KeyForModule)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var completionModuleKeys = completion.Modules
            .Select(KeyForModule)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unavailable = inspection.Modules
            .Where(module => !completionModuleKeys.Contains(KeyForModule(module)))
            .OrderBy(module => module.Name)
            .ToArray();
        var added = completion.Modules
            .Where(module => !inspectionModuleKeys.Contains(KeyForModule(module)))
            .OrderBy(module => module.Name)
            .ToArray();

        var warnings = new List<string>();
        // A VIN mismatch only adds a warning; the comparison is still returned in full.
        if (!string.Equals(inspection.Vehicle.Vin, completion.Vehicle.Vin, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("VIN differs between inspection and completion scan data.");
        }

        if (remaining.Length > 0)
        {
            warnings.Add($"{remaining.Length} DTC(s) remain after completion scan.");
        }

        if (introduced.Length > 0)
        {
            warnings.Add($"{introduced.Length} new DTC(s) appeared during completion scan.");
        }

        return new ScanComparison(resolved, remaining, introduced, unavailable, added, warnings);
    }

    /// <summary>
    /// A null module becomes an empty prefix, giving "|P0171", so a module-less code never matches
    /// the same code reported under a module.
    /// </summary>
    private static string KeyForDtc(DtcCode dtc) => (dtc.Module ?? string.Empty) + "|" + dtc.Code;

    /// <summary>
    /// Modules match by address when one is present and otherwise by name, so a module with an
    /// address in one scan and only a name in the other counts as both unavailable and added.
    /// </summary>
    private static string KeyForModule(ModuleScan module) => string.IsNullOrWhiteSpace(module.Address) ? module.Name : module.Address!;
}
