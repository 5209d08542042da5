namespace ZalmeLia.Core.VehicleExploration;

/// <summary>A confirmed simulation Module Snapshot over a synthetic source run.</summary>
public sealed record MockModuleSnapshotWorkflowRequest(
    ExplorationRun SourceRun,
    ModuleSnapshotWorkflowDefinition Definition,
    string RunDirectory,
    ModuleSnapshotConfirmations ConfirmationItems,
    MockModuleSnapshotAdapter MockAdapter,
    MockModuleSnapshotFaultInjection? FaultInjection = null);

public sealed record MockModuleSnapshotWorkflowResult(
    ModuleSnapshotCheckpoint Checkpoint,
    string CheckpointPath,
    string JsonPath,
    string HtmlReportPath);

/// <summary>Stops the run at one controller's pre-controller boundary, as a process stop would.</summary>
public sealed record MockModuleSnapshotFaultInjection(
    string ControllerId,
    ExplorationCompletenessState State,
    string? Reason = null);

/// <summary>The confirmation items the user ticked before the run.</summary>
public sealed record ModuleSnapshotConfirmations(IReadOnlyCollection<string> ConfirmedKeys)
{
    public void EnsureRequiredConfirmations(IEnumerable<string> requiredKeys)
    {
        var missing = requiredKeys.Where(key => !ConfirmedKeys.Contains(key, StringComparer.Ordinal)).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException("Module Snapshot was not confirmed: " + string.Join(", ", missing) + ".");
        }
    }
}

/// <summary>
/// The typed synthetic mock-gts tool surface. The module capture tool answers for one controller
/// from a mock fixture run; nothing is dispatched anywhere.
/// </summary>
public sealed class MockModuleSnapshotAdapter(ExplorationRun fixtureRun)
{
    public const string ModuleCaptureToolId = "automate.04";

    public ExplorationRun Execute(string toolId, IReadOnlyDictionary<string, string?> parameters)
    {
        if (toolId != ModuleCaptureToolId) throw new NotSupportedException($"The synthetic mock has no tool '{toolId}'.");
        if (fixtureRun.Provenance.Source != ExplorationSource.Mock || parameters.GetValueOrDefault("confirmed") != "true")
        {
            throw new InvalidOperationException("The synthetic module capture needs a confirmed request over a mock fixture run.");
        }

        var controllerId = parameters.GetValueOrDefault("controllerId");
        var controller = fixtureRun.Controllers.SingleOrDefault(item => item.ControllerId == controllerId)
            ?? throw new KeyNotFoundException($"The mock fixture has no controller '{controllerId}'.");
        var liveData = parameters.GetValueOrDefault("captureLiveData") == "true";
        var freezeFrame = parameters.GetValueOrDefault("captureOrdinaryFreezeFrame") == "true";
        return fixtureRun with
        {
            Controllers = [controller],
            DiagnosticTroubleCodes = [.. fixtureRun.DiagnosticTroubleCodes.Where(item => item.ControllerId == controllerId)],
            Monitors = [.. fixtureRun.Monitors.Where(item => item.ControllerId == controllerId)],
            FreezeFrames = freezeFrame ? [.. fixtureRun.FreezeFrames.Where(item => item.ControllerId == controllerId)] : [],
            LiveDataCaptures = liveData ? [.. fixtureRun.LiveDataCaptures.Where(item => item.ControllerId == controllerId)] : [],
            RobRecords = [],
            CanBuses = [],
            VehicleControlHistory = [],
            StoredData = [],
            ArtifactReceipts = [],
            SafetyEvidence = [],
            Completeness = [.. fixtureRun.Completeness.Where(entry => entry.ControllerId == controllerId
                && (liveData || entry.Surface != ExplorationSurface.LiveData)
                && (freezeFrame || entry.Surface != ExplorationSurface.OrdinaryFreezeFrame))]
        };
    }
}
