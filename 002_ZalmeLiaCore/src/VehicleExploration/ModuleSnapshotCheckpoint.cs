/*
 * Builds a checked Module Snapshot definition from a custom workflow or from a single step, and
 * declares the checkpoint schema constants and the per-controller work item record. Both public
 * TryCreate overloads normalize their input and pass it to TryCreateCore, as does
 * TryCreateForStep. TryCreateCore trims names, lowercases universal keys, rejects unknown keys and
 * duplicate selections, and finally stamps a fingerprint computed from the finished definition.
 * Each failure returns false with a readable reason instead of throwing.
 */
namespace ZalmeLia.Core.VehicleExploration;

public static class ModuleSnapshotCheckpointSchema
{
    public const string Name = "autoemate.module-snapshot-checkpoint";
    public const int CurrentVersion = 1;
    public const string DefaultFileName = "module-snapshot.json";
    /// <summary>
    /// Path.Combine uses the platform separator, so this is "checkpoints/module-snapshot.json" on
    /// Unix and uses a backslash on Windows.
    /// </summary>
    public static string DefaultRelativePath => Path.Combine("checkpoints", DefaultFileName);
}

public sealed record ModuleSnapshotSelectionDefinition
{
    public string ModuleName { get; init; } = string.Empty;
    public string? UniversalKey { get; init; }
    public bool CaptureLiveData { get; init; }
    public bool CaptureOrdinaryFreezeFrame { get; init; }
    public bool RequestRobData { get; init; }
}

public sealed record ModuleSnapshotWorkflowDefinition
{
    public Guid WorkflowId { get; init; }
    public string WorkflowName { get; init; } = string.Empty;
    public Guid StepId { get; init; }
    public bool IncludeFreezeFrameIfDtcPresent { get; init; }
    public IReadOnlyList<ModuleSnapshotSelectionDefinition> Selections { get; init; } = Array.Empty<ModuleSnapshotSelectionDefinition>();
    /// <summary>
    /// Stays empty until TryCreateCore sets it with a `with` copy once every other property is
    /// filled in.
    /// </summary>
    public string SelectionFingerprint { get; init; } = string.Empty;

    /// <summary>What the user confirms before a simulation Module Snapshot runs.</summary>
    public static IReadOnlyList<string> RequiredConfirmationKeys { get; } =
        ["module-snapshot.synthetic-fixture-only", "module-snapshot.no-vehicle-dispatch"];

    public static bool TryCreate(
        CustomWorkflow workflow,
        out ModuleSnapshotWorkflowDefinition? definition,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The shape check below runs against the workflow as it stands after Normalize.
        workflow.Normalize();
        definition = null;
        reason = string.Empty;

        // Only [ModuleLiveData] or [HealthCheck, ModuleLiveData] pass. For example,
        // [ModuleLiveData, HealthCheck] fails on the last-kind test, and three steps fail on the
        // count. A count of zero stops at the first test, so Steps[^1] is never read on an empty
        // list.
        if (workflow.Steps.Count is not (1 or 2)
            || (workflow.Steps.Count == 2 && workflow.Steps[0].Kind != WorkflowStepKind.HealthCheck)
            || workflow.Steps[^1].Kind != WorkflowStepKind.ModuleLiveData)
        {
            reason = "A Simulation Module Snapshot must contain exactly one Module Snapshot step, optionally preceded by one Health Check. Other, repeated, or trailing actions are not silently ignored.";
            return false;
        }

        // Only the final step feeds the definition. A leading Health Check is allowed but
        // contributes nothing, and the id and name come from the workflow.
        return TryCreateCore(
            workflow.Id, workflow.Name, workflow.Steps[^1],
            workflow.IncludeFreezeFrameIfDtcPresent,
            out definition, out reason);
    }

    public static bool TryCreate(
        WorkflowStepDefinition step,
        bool includeFreezeFrameIfDtcPresent,
        out ModuleSnapshotWorkflowDefinition? definition,
        out string reason)
    {
        ArgumentNullException.ThrowIfNull(step);
        step.Normalize();
        // With no workflow, the step's own Id is used as both WorkflowId and StepId. A null
        // DisplayName falls back to "Module Snapshot".
        return TryCreateCore(step.Id, step.DisplayName ?? "Module Snapshot", step, includeFreezeFrameIfDtcPresent, out definition, out reason);
    }

    /// <summary>
    /// Unlike the public overloads, this does no null check, no Normalize and no step-shape check.
    /// It builds the definition from whichever step is passed.
    /// </summary>
    internal static bool TryCreateForStep(
        CustomWorkflow workflow,
        WorkflowStepDefinition step,
        out ModuleSnapshotWorkflowDefinition? definition,
        out string reason)
        => TryCreateCore(
            workflow.Id, workflow.Name, step,
            workflow.IncludeFreezeFrameIfDtcPresent, out definition, out reason);

    private static bool TryCreateCore(
        Guid workflowId,
        string workflowName,
        WorkflowStepDefinition step,
        bool includeFreezeFrameIfDtcPresent,
        out ModuleSnapshotWorkflowDefinition? definition,
        out string reason)
    {
        definition = null;
        reason = string.Empty;
        if (step.Kind != WorkflowStepKind.ModuleLiveData)
        {
            reason = "The selected workflow step is not Module Snapshot.";
            return false;
        }

        if (step.Modules.Count == 0)
        {
            reason = "Module Snapshot requires at least one selected controller.";
            return false;
        }

        var selections = new List<ModuleSnapshotSelectionDefinition>();
        // The case-insensitive comparer makes "ECM" and "ecm" the same selection.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in step.Modules)
        {
            var moduleName = (module.ModuleName ?? string.Empty).Trim();
            // A whitespace-only key becomes null, so the selection is identified by name instead
            // of being looked up in the catalog.
            var universalKey = string.IsNullOrWhiteSpace(module.UniversalKey) ? null : module.UniversalKey!.Trim().ToLowerInvariant();
            if (moduleName.Length == 0)
            {
                reason = "Every Module Snapshot selection requires a controller name.";
                return false;
            }

            if (universalKey is not null && UniversalModuleCatalog.FindByKey(universalKey) is null)
            {
                reason = $"Universal controller key '{universalKey}' is not recognized.";
                return false;
            }

            // Prefixes keep the two kinds apart. A name-only selection "abs" and a universal key
            // "abs" do not collide, but two name-only entries "ABS" and " abs " do.
            var identity = universalKey is null ? "name:" + moduleName : "universal:" + universalKey;
            if (!seen.Add(identity))
            {
                reason = $"Module selection '{moduleName}' appears more than once.";
                return false;
            }

            selections.Add(new ModuleSnapshotSelectionDefinition
            {
                ModuleName = moduleName,
                UniversalKey = universalKey,
                CaptureLiveData = module.CaptureLiveData,
                CaptureOrdinaryFreezeFrame = module.RequestFreezeFrame || includeFreezeFrameIfDtcPresent,
                RequestRobData = module.RequestRobData
            });
        }

        var value = new ModuleSnapshotWorkflowDefinition
        {
            WorkflowId = workflowId,
            WorkflowName = string.IsNullOrWhiteSpace(workflowName) ? "Module Snapshot" : workflowName.Trim(),
            StepId = step.Id,
            IncludeFreezeFrameIfDtcPresent = includeFreezeFrameIfDtcPresent,
            Selections = selections
        };
        // The fingerprint is computed while SelectionFingerprint is still empty, so it never
        // covers itself. The out parameter is assigned only here, on success.
        definition = value with { SelectionFingerprint = ModuleSnapshotFingerprint.ComputeSelection(value) };
        return true;
    }
}

public sealed record ModuleSnapshotResolutionIssue(string Code, string Selection, string Reason);

public sealed record ModuleSnapshotControllerWorkItem
{
    public int Sequence { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    public string ControllerName { get; init; } = string.Empty;
    public string? Address { get; init; }
    public string? Group { get; init; }
    public bool IsSelected { get; init; }
    public IReadOnlyList<string> SelectionKeys { get; init; } = Array.Empty<string>();
    public bool CaptureLiveData { get; init; }
    public bool CaptureOrdinaryFreezeFrame { get; init; }
    public bool RequestRobData { get; init; }
    public ExplorationCompletenessState State { get; init; }
    public string? Reason { get; init; }
    public IReadOnlyList<ModuleSnapshotControllerAttempt> Attempts { get; init; } = Array.Empty<ModuleSnapshotControllerAttempt>();
    /// <summary>
    /// Any state other than these six, for example one still pending or running, counts as not yet
    /// finished.
    /// </summary>
    public bool IsTerminal => State is
        ExplorationCompletenessState.Complete or
        ExplorationCompletenessState.Partial or
        ExplorationCompletenessState.SkippedByPolicy or
        ExplorationCompletenessState.Unavailable or
        ExplorationCompletenessState.Failed or
        ExplorationCompletenessState.Stopped;
}
