/*
 * Holds immutable records for UI automation work: an operation identified by run and operation
 * ids, and a worker snapshot with optional timestamps and task status.
 */
namespace ZalmeLia.Core.VehicleExploration;

internal sealed record GtsUiaOperationDescriptor(
    Guid RunId,
    Guid OperationId,
    string Name,
    GtsUiaOperationKind Kind);

internal sealed record GtsUiaWorkerSnapshot(
    GtsUiaWorkerState State,
    GtsUiaOperationDescriptor? Operation,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? AbandonedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    TaskStatus? WorkerStatus,
    bool ResultDiscarded,
    string? Reason);
