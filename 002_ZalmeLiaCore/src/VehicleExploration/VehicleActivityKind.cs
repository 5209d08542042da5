/*
 * Defines an enum naming three kinds of vehicle activity, with no other logic.
 */
namespace ZalmeLia.Core.VehicleExploration;

public enum VehicleActivityKind
{
    Navigation,
    DataCapture,
    PassiveKeepAlive
}
