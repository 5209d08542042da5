/*
 * Holds the audit results for screen contracts and renders them as a Markdown report. The report
 * is ready only when it has no gaps and every item is ready. ToMarkdown writes summary counts
 * first, then one table row per item using the private formatters, then a gaps list.
 */
namespace ZalmeLia.Core;

public sealed record GtsScreenContractAuditItem(
    GtsWorkflowScreen Screen,
    string ContractName,
    GtsScreenContractDispatcherRole DispatcherRole,
    IReadOnlyList<GtsScreenAction> AllowedActions,
    bool RequiresDesktopLock,
    bool IsVehicleWriteOperation,
    GtsScreenContractCdpStatus CdpStatus,
    string? PreferredCdpSelector,
    IReadOnlyList<string> MissingDefinitionOfReadyFields)
{
    /// <summary>
    /// An item is ready exactly when no definition-of-ready field is missing.
    /// </summary>
    public bool IsReady =>
        MissingDefinitionOfReadyFields.Count == 0;
}

public sealed record GtsScreenContractAuditReport(
    IReadOnlyList<GtsScreenContractAuditItem> Items,
    IReadOnlyList<string> Gaps)
{
    /// <summary>
    /// All returns true for an empty list, so a report with no items and no gaps counts as ready.
    /// </summary>
    public bool IsReady =>
        Gaps.Count == 0 && Items.All(item => item.IsReady);

    public string ToMarkdown()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("# GTS Screen Contract Audit");
        builder.AppendLine();
        builder.AppendLine($"- Ready: {IsReady}");
        builder.AppendLine($"- Contracts: {Items.Count}");
        builder.AppendLine($"- Gaps: {Gaps.Count}");
        builder.AppendLine();
        builder.AppendLine("| Contract | Screen | Role | Actions | CDP | Desktop lock | Write op | Missing fields |");
        builder.AppendLine("|---|---|---|---|---|---|---|---|");
        foreach (var item in Items)
        {
            // Each item becomes one row, in Items order, with cells in the same order as the
            // header columns above.
            builder.AppendLine(
                $"| `{item.ContractName}` | `{item.Screen}` | {FormatRole(item.DispatcherRole)} | " +
                $"{FormatActions(item.AllowedActions)} | {FormatCdp(item)} | " +
                $"{FormatBool(item.RequiresDesktopLock)} | {FormatBool(item.IsVehicleWriteOperation)} | " +
                $"{FormatMissingFields(item.MissingDefinitionOfReadyFields)} |");
        }

        builder.AppendLine();
        builder.AppendLine("## Gaps");
        builder.AppendLine();
        // An empty gap list still prints one bullet, so the section is never blank.
        if (Gaps.Count == 0)
        {
            builder.AppendLine("- None.");
        }
        else
        {
            foreach (var gap in Gaps)
            {
                builder.AppendLine($"- {gap}");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Any role other than the two named ones falls through to "specialized loop".
    /// </summary>
    private static string FormatRole(GtsScreenContractDispatcherRole role) =>
        role switch
        {
            GtsScreenContractDispatcherRole.TopLevelResume => "top-level resume",
            GtsScreenContractDispatcherRole.CrossCuttingInterrupt => "cross-cutting interrupt",
            _ => "specialized loop",
        };

    /// <summary>
    /// Each action is wrapped in backticks and joined with commas, so an empty list leaves the cell
    /// blank.
    /// </summary>
    private static string FormatActions(IReadOnlyList<GtsScreenAction> actions) =>
        string.Join(", ", actions.Select(action => $"`{action}`"));

    /// <summary>
    /// Only the drive-ready and detect-only statuses show the selector, and a null selector prints
    /// as empty backticks.
    /// </summary>
    private static string FormatCdp(GtsScreenContractAuditItem item) =>
        item.CdpStatus switch
        {
            GtsScreenContractCdpStatus.DriveReady => $"drive-ready `{item.PreferredCdpSelector}`",
            GtsScreenContractCdpStatus.DetectOnly => $"detect-only `{item.PreferredCdpSelector}`",
            GtsScreenContractCdpStatus.MissingCapability => "missing",
            _ => "not tracked",
        };

    private static string FormatBool(bool value) =>
        value ? "yes" : "no";

    /// <summary>
    /// For example, ["A", "B"] renders as "A, B", while an empty list renders as "none".
    /// </summary>
    private static string FormatMissingFields(IReadOnlyList<string> fields) =>
        fields.Count == 0 ? "none" : string.Join(", ", fields);
}
