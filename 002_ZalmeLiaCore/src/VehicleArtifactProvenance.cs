using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>Binds a workflow's artifact to the exploration run that produced it.</summary>
public static class VehicleArtifactProvenance
{
    /// <summary>
    /// Loads the exploration run kept in the artifact's directory. It must be the run Automation
    /// named and must list the workflow run among its source runs, else InvalidOperationException.
    /// </summary>
    public static async Task<ExplorationRun> LoadBoundAsync(
        ExplorationRunJsonStore store,
        string runDirectory,
        WorkflowRun workflow,
        Guid explorationRunId,
        CancellationToken cancellationToken = default)
    {
        var run = await store.LoadFromRunDirectoryAsync(runDirectory, cancellationToken);
        if (run.RunId != explorationRunId
            || !run.Provenance.SourceRunIds.Any(id => Guid.TryParse(id, out var sourceRunId) && sourceRunId == workflow.Id))
            throw new InvalidOperationException("The exploration run beside the artifact is not the one this workflow run produced.");
        return run;
    }
}
