/*
 * Builds a module snapshot plan by matching each selection in a definition against the controllers
 * of an existing exploration run. A selection that resolves to exactly one controller is merged
 * into that controller's entry. A selection that resolves to none or to several becomes a
 * resolution issue and is not dispatched. The queue then lists every inventory controller in
 * inventory order and derives its starting state from whether it was selected and whether it can
 * communicate. The plan also carries an inventory fingerprint and the first definition position of
 * each selection key.
 */
using System.Text.Json.Serialization;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Queue holds one work item per inventory controller, selected or not; ResolutionIssues lists
/// selections that were not dispatched.
/// </summary>
public sealed record ModuleSnapshotPlan(
    IReadOnlyList<ModuleSnapshotControllerWorkItem> Queue,
    IReadOnlyList<ModuleSnapshotResolutionIssue> ResolutionIssues,
    string InventoryFingerprint)
{
    /// <summary>Position of each selection key in the definition; the queue runs in this order.</summary>
    public IReadOnlyDictionary<string, int> EvaluationOrder { get; init; } = new Dictionary<string, int>();
}

public sealed record ModuleSnapshotControllerAttempt
{
    public int AttemptNumber { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public ModuleSnapshotAttemptStatus Status { get; init; }
    public string? Reason { get; init; }
}

/// <summary>Pure deterministic resolution of a module definition against an existing current inventory.</summary>
public static class ModuleSnapshotPlanCompiler
{
    public static ModuleSnapshotPlan Compile(
        ModuleSnapshotWorkflowDefinition definition,
        ExplorationRun sourceRun,
        DateTimeOffset? createdAt = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(sourceRun);

        // Keyed by ControllerId with ordinal comparison, so several selections resolving to the
        // same controller merge into one entry.
        var selected = new Dictionary<string, MutableSelection>(StringComparer.Ordinal);
        var issues = new List<ModuleSnapshotResolutionIssue>();

        foreach (var selection in definition.Selections)
        {
            var matches = Resolve(selection, sourceRun.Controllers);
            // The label appears only in issues, so the user can see which selection failed to
            // resolve.
            var label = selection.UniversalKey is null
                ? selection.ModuleName
                : $"{selection.ModuleName} ({selection.UniversalKey})";
            if (matches.Count == 0)
            {
                issues.Add(new ModuleSnapshotResolutionIssue(
                    "MODULE_NOT_IN_CURRENT_INVENTORY",
                    label,
                    "No exact, current-run controller matched this selection; it was not dispatched."));
            }
            else if (matches.Count > 1)
            {
                // With several matches no controller is picked, so an ambiguous name never
                // triggers a capture.
                issues.Add(new ModuleSnapshotResolutionIssue(
                    "MODULE_SELECTION_AMBIGUOUS",
                    label,
                    $"The selection matched {matches.Count} current controllers; no controller was guessed or dispatched."));
            }
            else
            {
                var controller = matches[0];
                if (!selected.TryGetValue(controller.ControllerId, out var mutable))
                {
                    mutable = new MutableSelection();
                    selected.Add(controller.ControllerId, mutable);
                }
                // Keys accumulate in definition order and duplicates are kept; the flags are
                // OR-merged, so if one selection asks for live data and another for a freeze
                // frame, the controller gets both.
                mutable.Keys.Add(selection.UniversalKey ?? selection.ModuleName);
                mutable.CaptureLiveData |= selection.CaptureLiveData;
                mutable.CaptureOrdinaryFreezeFrame |= selection.CaptureOrdinaryFreezeFrame;
                mutable.RequestRobData |= selection.RequestRobData;
            }
        }

        // Built from the whole inventory rather than from the selected set, with Sequence numbered
        // from 1 by inventory position, so the third controller gets 3.
        var queue = sourceRun.Controllers.Select((controller, index) =>
        {
            selected.TryGetValue(controller.ControllerId, out var mutable);
            var isSelected = mutable is not null;
            // Selection is checked first, so an unselected controller that is also not responding
            // is still SkippedByPolicy rather than Unavailable.
            var unavailable = controller.CommunicationState is
                ControllerCommunicationState.NotResponding or ControllerCommunicationState.Unsupported;
            return new ModuleSnapshotControllerWorkItem
            {
                Sequence = index + 1,
                ControllerId = controller.ControllerId,
                ControllerName = controller.Name,
                Address = controller.Address,
                Group = controller.Group,
                IsSelected = isSelected,
                SelectionKeys = mutable?.Keys.ToArray() ?? Array.Empty<string>(),
                CaptureLiveData = mutable?.CaptureLiveData ?? false,
                CaptureOrdinaryFreezeFrame = mutable?.CaptureOrdinaryFreezeFrame ?? false,
                RequestRobData = mutable?.RequestRobData ?? false,
                State = !isSelected
                    ? ExplorationCompletenessState.SkippedByPolicy
                    : unavailable
                        ? ExplorationCompletenessState.Unavailable
                        : ExplorationCompletenessState.NotStarted,
                Reason = !isSelected
                    ? "Controller was present in the current inventory but was not selected for this Module Snapshot."
                    : unavailable
                        ? "The current inventory marks this controller unavailable; no capture was attempted."
                        : null,
                Attempts = Array.Empty<ModuleSnapshotControllerAttempt>()
            };
        }).ToArray();

        // TryAdd keeps the first index: a key at positions 0 and 4 maps to 0. Selections that
        // failed to resolve are included too.
        var evaluationOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < definition.Selections.Count; index++)
        {
            evaluationOrder.TryAdd(definition.Selections[index].UniversalKey ?? definition.Selections[index].ModuleName, index);
        }

        return new ModuleSnapshotPlan(
            queue,
            issues,
            ModuleSnapshotFingerprint.ComputeInventory(sourceRun.Controllers)) { EvaluationOrder = evaluationOrder };
    }

    /// <summary>
    /// Without a UniversalKey, names are compared trimmed and case-insensitively, which can return
    /// several controllers. With a key, the catalog decides which names match, and an unknown key
    /// yields no controllers.
    /// </summary>
    private static IReadOnlyList<ControllerRecord> Resolve(
        ModuleSnapshotSelectionDefinition selection,
        IReadOnlyList<ControllerRecord> controllers)
    {
        if (selection.UniversalKey is null)
        {
            return controllers
                .Where(controller => string.Equals(
                    controller.Name.Trim(), selection.ModuleName.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        var module = UniversalModuleCatalog.FindByKey(selection.UniversalKey);
        if (module is null)
        {
            return Array.Empty<ControllerRecord>();
        }
        // Catalog results are compared against trimmed controller names, ignoring case. DistinctBy
        // keeps one record per ControllerId, so duplicate records of the same controller do not
        // make a selection look ambiguous.
        var matchingNames = UniversalModuleCatalog
            .ResolveMatches(module, controllers.Select(controller => controller.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return controllers
            .Where(controller => matchingNames.Contains(controller.Name.Trim()))
            .DistinctBy(controller => controller.ControllerId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Per-controller accumulator used only while Compile merges the selections for one controller.
    /// </summary>
    private sealed class MutableSelection
    {
        public List<string> Keys { get; } = new();
        public bool CaptureLiveData { get; set; }
        public bool CaptureOrdinaryFreezeFrame { get; set; }
        public bool RequestRobData { get; set; }
    }
}
