using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>The names of the outputs Automation returns about a vehicle data run.</summary>
public static class VehicleCapabilityOutputKeys
{
    public const string ExplorationRunId = "exploration_run_id";
    public const string DataCompleteness = "data_completeness";
    public const string DataAnalysisStatus = "data_analysis_status";
    public const string MileageSourceLabel = "mileage_source_label";
}

/// <summary>Recomputes how completely a vehicle export holds the live data its exploration run captured.</summary>
public static class VehicleDataCompletenessDeterminer
{
    /// <summary>
    /// NotObserved when the export holds no snapshot; Complete when every live-data capture the run
    /// recorded is among the export's snapshots; otherwise Partial.
    /// </summary>
    public static ExplorationCompletenessState Determine(IReadOnlyList<VehicleLogExportSystem> systems, ExplorationRun run)
    {
        var captured = systems.SelectMany(system => system.Snapshots).Select(snapshot => snapshot.CaptureId).ToHashSet();
        if (captured.Count == 0)
            return ExplorationCompletenessState.NotObserved;
        return run.LiveDataCaptures.All(capture => captured.Contains(capture.CaptureId))
            ? ExplorationCompletenessState.Complete
            : ExplorationCompletenessState.Partial;
    }
}

public enum DataAnalysisStatus
{
    Analyzable,
    Limited,
    NotAnalyzable
}

public static class DataAnalysisStatusRule
{
    /// <summary>Accepts a defined status name only.</summary>
    public static bool TryParse(string? value, out DataAnalysisStatus status)
        => Enum.TryParse(value, out status) && Enum.IsDefined(status);

    /// <summary>
    /// Complete data with a named vehicle context can be analyzed; complete data without one, or
    /// partial data, only in a limited way; anything less not at all.
    /// </summary>
    public static DataAnalysisStatus Determine(ExplorationCompletenessState completeness, string? vehicleContext) => completeness switch
    {
        ExplorationCompletenessState.Complete when !string.IsNullOrWhiteSpace(vehicleContext) => DataAnalysisStatus.Analyzable,
        ExplorationCompletenessState.Complete or ExplorationCompletenessState.Partial => DataAnalysisStatus.Limited,
        _ => DataAnalysisStatus.NotAnalyzable
    };
}
