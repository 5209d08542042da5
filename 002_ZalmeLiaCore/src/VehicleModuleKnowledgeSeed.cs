/*
 * Holds a static, internal in-memory set of module-list records, currently one vehicle, tagged by
 * value with Source "seed" and SyncState "seeded".
 */
namespace ZalmeLia.Core;

internal static class VehicleModuleKnowledgeSeed
{
    public static IReadOnlyList<VehicleModuleListRecord> Records { get; } =
    [
        new(
            Id: Guid.Parse("5f1c2f60-c0de-4a11-8e00-202607040001"),
            Year: "2021",
            Make: "Lexus",
            Model: "LC500c",
            VinPrefix: "JTHKPAAYXMA1",
            SourceVin: null,
            Source: "seed",
            CapturedAt: new DateTimeOffset(2026, 7, 4, 0, 0, 0, TimeSpan.Zero),
            UpdatedAt: new DateTimeOffset(2026, 7, 4, 0, 0, 0, TimeSpan.Zero),
            Modules:
            [
                new KnownVehicleModule("Engine", SupportsRobData: true),
                new KnownVehicleModule("Transmission", SupportsRobData: true),
                new KnownVehicleModule("Radar Cruise1"),
                new KnownVehicleModule("Radar Cruise2"),
                new KnownVehicleModule("Adaptive Variable Suspension System"),
                new KnownVehicleModule("ABS/VSC/TRAC")
            ],
            SyncState: "seeded")
    ];
}
