/*
 * Immutable result of a Health Check capture, holding the vehicle snapshot, scanned modules, DTCs,
 * source, message and raw JSON; Unavailable builds the failed form.
 */
using System;
using System.Collections.Generic;
using ZalmeLia.Core;

namespace ZalmeLia.Core;

public sealed record GtsHealthCheckResultCapture(
    bool IsCaptured,
    VehicleSnapshot Vehicle,
    IReadOnlyList<ModuleScan> Modules,
    IReadOnlyList<DtcCode> Dtcs,
    string Source,
    string Message,
    string? RawJson)
{
    public IReadOnlyList<HealthCheckDisplayField> HealthCheckFields { get; init; } = Array.Empty<HealthCheckDisplayField>();

    /// <summary>
    /// Builds an uncaptured result with an empty vehicle, empty module and DTC lists and null
    /// RawJson; HealthCheckFields stays at its empty default.
    /// </summary>
    public static GtsHealthCheckResultCapture Unavailable(string message, string source = "unavailable")
        => new(
            false,
            VehicleSnapshot.Empty,
            Array.Empty<ModuleScan>(),
            Array.Empty<DtcCode>(),
            source,
            message,
            null);
}
