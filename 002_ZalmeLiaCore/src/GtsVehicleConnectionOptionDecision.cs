/*
 * Pairs a decision kind with the option label to select and a reason string.
 */
namespace ZalmeLia.Core;

public sealed record GtsVehicleConnectionOptionDecision(
    GtsVehicleConnectionOptionDecisionKind Kind,
    string LabelToSelect,
    string Reason);

public enum GtsVehicleConnectionOptionDecisionKind
{
    AlreadySet,
    SelectWithVariant,
    Unrecognized,
}
