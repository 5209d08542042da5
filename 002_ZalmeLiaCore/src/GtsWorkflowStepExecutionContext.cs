/*
 * Bundles one workflow run's id, name, plan kind, simulation flag, run directory and optional PDF
 * destination.
 */
namespace ZalmeLia.Core;

public sealed record GtsWorkflowStepExecutionContext(
    Guid RunId,
    string WorkflowName,
    CustomWorkflowExecutionPlanKind PlanKind,
    bool SimulationMode,
    string RunDirectory)
{
    public string? PdfDestinationDirectory { get; init; }
}
