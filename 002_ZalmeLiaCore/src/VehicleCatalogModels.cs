/*
 * Declares a year/make/model record and a fixed, hard-coded catalog of six vehicles exposed as a
 * static read-only list.
 */
namespace ZalmeLia.Core;

public sealed record KnownVehicle(
    string Year,
    string Make,
    string Model);

public static class PlaceholderVehicleCatalog
{
    public static IReadOnlyList<KnownVehicle> Vehicles { get; } =
    [
        new("2021", "Lexus", "LC500c"),
        new("2023", "Lexus", "RX 350"),
        new("2022", "Lexus", "ES 350"),
        new("2022", "Selrozo", "Camry"),
        new("2023", "Selrozo", "RAV4"),
        new("2024", "Selrozo", "Tundra")
    ];
}
