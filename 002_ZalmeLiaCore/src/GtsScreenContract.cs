/*
 * Describes one workflow screen's contract and derives safety flags from its allowed actions and
 * the wording of its free-text safety notes.
 */
namespace ZalmeLia.Core;

public sealed record GtsScreenContract(
    GtsWorkflowScreen Screen,
    string ContractName,
    IReadOnlyList<string> IdentitySignals,
    IReadOnlyList<string> EntryTriggers,
    IReadOnlyList<GtsScreenAction> AllowedActions,
    IReadOnlyList<string> SuccessSignals,
    IReadOnlyList<string> RecoveryRules,
    TimeSpan TimeoutBudget,
    IReadOnlyList<string> EvidenceFields,
    string SafetyNotes)
{
    public bool Allows(GtsScreenAction action) => AllowedActions.Contains(action);

    /// <summary>
    /// Case-insensitive substring match, so any note containing "Desktop Lock" sets this; a null
    /// SafetyNotes throws here.
    /// </summary>
    public bool RequiresDesktopLock => SafetyNotes.Contains("desktop lock", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when either DTC-clearing action is allowed, even without the "write operation" wording
    /// in the notes.
    /// </summary>
    public bool IsWriteOperation => Allows(GtsScreenAction.ClickClearAllDtcs)
        || Allows(GtsScreenAction.AcceptDtcClearPrompt)
        || SafetyNotes.Contains("write operation", StringComparison.OrdinalIgnoreCase);
}
