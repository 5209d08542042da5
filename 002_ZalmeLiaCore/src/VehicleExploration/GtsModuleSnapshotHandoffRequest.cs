/*
 * Declares immutable records for a module snapshot handoff: a request carrying a plan, scope,
 * initial login result and authorization, plus optional extra inputs.
 */
namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotHistoricalInventory(
    Guid RunId,
    Guid InitialHealthCheckStepId,
    GtsModuleSnapshotPilotWindowBinding Binding,
    DateTimeOffset CapturedAtUtc,
    GtsHealthCheckResultCapture Capture);

/// <summary>
/// The last three parameters default to null, so callers may leave them out.
/// </summary>
public sealed record GtsModuleSnapshotHandoffRequest(
    CustomWorkflowExecutionPlan Plan,
    GtsWorkflowStepExecutionScope Scope,
    GtsServerLoginResult InitialResult,
    GtsModuleSnapshotPilotAuthorization Authorization,
    GtsModuleSnapshotPilotWindowBinding? ExpectedWindowBinding = null,
    GtsServerLoginResult? DtcClearStageResult = null,
    GtsModuleSnapshotHistoricalInventory? HistoricalInventory = null);
