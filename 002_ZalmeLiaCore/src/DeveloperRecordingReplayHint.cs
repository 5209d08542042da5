/*
 * Immutable per-event replay hint: the screen, contract name, candidate action and flags that
 * decide whether replay may proceed.
 */
namespace ZalmeLia.Core;

public sealed record DeveloperRecordingReplayHint(
    GtsWorkflowScreen? Screen,
    string? ContractName,
    GtsScreenAction? CandidateAction,
    IReadOnlyList<GtsScreenAction> AllowedActions,
    bool RequiresDesktopLock,
    bool IsVehicleWriteOperation,
    bool ProductionExecutorAvailable,
    string PromotionGuidance);
