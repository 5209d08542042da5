/*
 * Immutable record of a detected interface: instance ID, name, hardware IDs and driver health.
 */
namespace ZalmeLia.Core;

public sealed record PresentVehicleInterface(
    string InstanceId,
    string Name,
    string[] HardwareIds,
    bool DriverHealthy);
