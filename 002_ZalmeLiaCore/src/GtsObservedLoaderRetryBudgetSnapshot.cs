/*
 * Captures a window's loader retry budget state; dispatch is allowed only when both disposition
 * and phase are Ready, so identity conflicts, exhaustion or pending commits block it.
 */
namespace ZalmeLia.Core;

internal sealed record GtsObservedLoaderRetryBudgetSnapshot(
    GtsBrowserWindowIdentity Identity,
    int CommittedAttempts,
    int ConfirmedAbsenceInventories,
    GtsObservedLoaderRetryBudgetDisposition Disposition,
    GtsObservedLoaderRetryPhase Phase)
{
    internal bool MayDispatch =>
        Disposition == GtsObservedLoaderRetryBudgetDisposition.Ready
        && Phase == GtsObservedLoaderRetryPhase.Ready;
}

internal enum GtsObservedLoaderRetryBudgetDisposition
{
    Ready,
    IdentityConflict,
    DegradeExhausted,
}

internal enum GtsObservedLoaderRetryPhase
{
    Ready,
    HereCommittedPending,
    PromptCommittedPending,
}
