/*
 * Builds a read-only audit report over every screen contract in GtsScreenContracts.All, ordered by
 * screen. Each contract becomes one item combining its own fields with a dispatcher role looked up
 * in GtsWorkflowStateTable, a CDP status from the matching CdpWorkflowMigration capability, and
 * the names of its blank definition-of-ready fields. BuildGaps then checks the finished items
 * against every non-Unknown GtsWorkflowScreen value. It turns missing screens, duplicate screens
 * or names, incomplete contracts and missing CDP capabilities into readable gap messages. Nothing
 * is cached; each Create call re-reads the static tables.
 */
using System.Linq;

namespace ZalmeLia.Core;

public static class GtsScreenContractAudit
{
    /// <summary>
    /// Items must exist before gaps, because BuildGaps reads each item's CdpStatus and
    /// missing-field list rather than the raw contracts.
    /// </summary>
    public static GtsScreenContractAuditReport Create()
    {
        var items = GtsScreenContracts.All
            .OrderBy(contract => contract.Screen)
            .Select(CreateItem)
            .ToArray();
        var gaps = BuildGaps(items);

        return new GtsScreenContractAuditReport(items, gaps);
    }

    private static GtsScreenContractAuditItem CreateItem(GtsScreenContract contract)
    {
        var role = ResolveDispatcherRole(contract.Screen);
        // When several capabilities share a screen, only the first is used; when none matches,
        // this is null and ResolveCdpStatus decides what absence means.
        var cdpCapability = CdpWorkflowMigration.Capabilities
            .FirstOrDefault(capability => capability.Screen == contract.Screen);

        return new GtsScreenContractAuditItem(
            contract.Screen,
            contract.ContractName,
            role,
            contract.AllowedActions.ToArray(),
            contract.RequiresDesktopLock,
            contract.IsWriteOperation,
            ResolveCdpStatus(role, cdpCapability),
            cdpCapability?.PreferredSelector ?? string.Empty,
            FindMissingDefinitionOfReadyFields(contract));
    }

    private static GtsScreenContractDispatcherRole ResolveDispatcherRole(GtsWorkflowScreen screen)
    {
        // The interrupt check runs first, so a screen listed both as an interrupt and in
        // ProbeOrder is classed as CrossCuttingInterrupt.
        if (GtsWorkflowStateTable.CrossCuttingInterrupts.Contains(screen))
        {
            return GtsScreenContractDispatcherRole.CrossCuttingInterrupt;
        }

        return GtsWorkflowStateTable.ProbeOrder.Contains(screen)
            ? GtsScreenContractDispatcherRole.TopLevelResume
            : GtsScreenContractDispatcherRole.SpecializedLoopOnly;
    }

    private static GtsScreenContractCdpStatus ResolveCdpStatus(
        GtsScreenContractDispatcherRole role,
        CdpWorkflowScreenCapability? cdpCapability)
    {
        // A missing entry only counts against screens the top-level dispatcher can reach.
        // Specialized-loop-only screens come out NotTracked, which BuildGaps never reports.
        if (cdpCapability is null)
        {
            return role == GtsScreenContractDispatcherRole.SpecializedLoopOnly
                ? GtsScreenContractCdpStatus.NotTracked
                : GtsScreenContractCdpStatus.MissingCapability;
        }

        // A capability that cannot detect its screen is treated like no capability at all,
        // whatever DrivingReady says.
        if (!cdpCapability.DetectionReady)
        {
            return GtsScreenContractCdpStatus.MissingCapability;
        }

        return cdpCapability.DrivingReady
            ? GtsScreenContractCdpStatus.DriveReady
            : GtsScreenContractCdpStatus.DetectOnly;
    }

    private static IReadOnlyList<string> FindMissingDefinitionOfReadyFields(GtsScreenContract contract)
    {
        var missingFields = new List<string>();
        AddIfMissing(missingFields, contract.ContractName, "contract name");
        AddIfEmpty(missingFields, contract.IdentitySignals, "identity signals");
        AddIfEmpty(missingFields, contract.EntryTriggers, "entry triggers");
        AddIfEmpty(missingFields, contract.AllowedActions, "allowed actions");
        AddIfEmpty(missingFields, contract.SuccessSignals, "success signals");
        AddIfEmpty(missingFields, contract.RecoveryRules, "recovery rules");
        AddIfEmpty(missingFields, contract.EvidenceFields, "evidence fields");
        // A zero or negative budget counts as missing, so a default TimeSpan fails this check.
        if (contract.TimeoutBudget <= TimeSpan.Zero)
        {
            missingFields.Add("timeout budget");
        }
        AddIfMissing(missingFields, contract.SafetyNotes, "safety notes");

        return missingFields;
    }

    private static IReadOnlyList<string> BuildGaps(IReadOnlyList<GtsScreenContractAuditItem> items)
    {
        var gaps = new List<string>();
        var auditedScreens = items.Select(item => item.Screen).ToArray();

        // Except is a set difference, so each unaudited screen is reported once.
        foreach (var missingScreen in Enum.GetValues<GtsWorkflowScreen>()
            .Where(screen => screen != GtsWorkflowScreen.Unknown)
            .Except(auditedScreens))
        {
            gaps.Add($"Missing screen contract for {missingScreen}.");
        }

        // Three contracts for one screen still produce a single duplicate message for it.
        foreach (var duplicateScreen in auditedScreens.GroupBy(screen => screen).Where(group => group.Count() > 1))
        {
            gaps.Add($"Duplicate screen contract for {duplicateScreen.Key}.");
        }

        // Names are compared ignoring case, so "Login" and "login" are reported as one duplicate
        // name.
        foreach (var duplicateName in items.GroupBy(item => item.ContractName, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            gaps.Add($"Duplicate screen contract name '{duplicateName.Key}'.");
        }

        foreach (var incompleteContract in items.Where(item => item.MissingDefinitionOfReadyFields.Count > 0))
        {
            // For example, a contract with no entry triggers and a zero timeout yields "X is
            // missing: entry triggers, timeout budget.", listed in the check order above.
            gaps.Add($"{incompleteContract.ContractName} is missing: {string.Join(", ", incompleteContract.MissingDefinitionOfReadyFields)}.");
        }

        foreach (var missingCdp in items.Where(item => item.CdpStatus == GtsScreenContractCdpStatus.MissingCapability))
        {
            gaps.Add($"{missingCdp.ContractName} has no CDP capability entry for its dispatcher role.");
        }

        return gaps;
    }

    private static void AddIfMissing(List<string> missing, string? value, string fieldName)
    {
        // A whitespace-only name or note counts as missing, not just null or empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            missing.Add(fieldName);
        }
    }

    private static void AddIfEmpty<T>(List<string> missing, IReadOnlyList<T> values, string fieldName)
    {
        if (values.Count == 0)
        {
            missing.Add(fieldName);
        }
    }
}
