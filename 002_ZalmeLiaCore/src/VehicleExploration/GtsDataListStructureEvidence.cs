/*
 * Describes a captured data-list UI tree as nested nodes carrying control type, automation id,
 * name, state flags and optional bounds, wrapped in an evidence record with its binding, time
 * window, item identities and scope. Every instance reports the same fixed schema, two false flags
 * and the same limitations note.
 */
using ZalmeLia.Core.VehicleExploration;
using System.Text.Json.Serialization;
using System.Windows;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Coordinates are nullable so a node without known bounds still fits; Children recurses to build
/// the tree.
/// </summary>
public sealed record GtsDataListStructureNode(
     string ControlType,
     string AutomationId,
     string Name,
     bool IsEnabled,
     bool IsOffscreen,
     double? X,
     double? Y,
     double? Width,
     double? Height,
     IReadOnlyList<GtsDataListStructureNode> Children);

public sealed record GtsDataListStructureEvidence(
    GtsModuleSnapshotPilotWindowBinding Binding,
    string ControllerName,
    string FullVin,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,
    IReadOnlyList<string> ItemIdentities,
    string EvidenceScope,
    IReadOnlyList<GtsDataListStructureNode> Structure)
{
    public string Schema => "autoemate.data-list-structure.v1";

    public bool InputDispatched => false;

    public bool ValuePopulationVerified => false;

    public string Limitations => "Cached native structure for manual contract review only; column roles and values are not verified, and this receipt authorizes no action or resume.";

    /// <summary>
    /// Excluded from JSON serialization; stays empty unless set through init.
    /// </summary>
    [JsonIgnore]
    public string EvidencePath { get; init; } = string.Empty;
}

internal sealed record DataListLayoutRow(DataListRowIdentity Identity, Rect Bounds);
