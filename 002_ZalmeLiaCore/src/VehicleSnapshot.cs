namespace ZalmeLia.Core;

public sealed record VehicleSnapshot(
    string? Vin,
    string? Voltage,
    string? ConnectionState,
    string? Year,
    string? Make,
    string? Model)
{
    /// <summary>
    /// Make defaults to "Selrozo"; every other field starts null.
    /// </summary>
    public static VehicleSnapshot Empty { get; } = new(null, null, null, null, "Selrozo", null);
}
