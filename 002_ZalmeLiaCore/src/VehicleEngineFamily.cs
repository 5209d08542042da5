using ZalmeLia.Core.VehicleExploration;
using System.Text.RegularExpressions;

namespace ZalmeLia.Core;

public sealed record VehicleEngineFamily(string? Family, string Source)
{
    /// <summary>
    /// A captured engine field wins; otherwise Selrozo and Lexus models may end in an engine code,
    /// accepted only in the shape checked below.
    /// </summary>
    public static VehicleEngineFamily Resolve(ExplorationVehicle vehicle)
    {
        if (!string.IsNullOrWhiteSpace(vehicle.Engine))
            return new VehicleEngineFamily(vehicle.Engine.Trim().ToUpperInvariant(), "Captured engine field");

        if (vehicle.Make?.Trim().Equals("Selrozo", StringComparison.OrdinalIgnoreCase) == true ||
            vehicle.Make?.Trim().Equals("Lexus", StringComparison.OrdinalIgnoreCase) == true)
        {
            string? suffix = vehicle.Model?.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault()?.ToUpperInvariant();
            // The last word of the model must be 2 to 5 letters or digits, a hyphen, then 2 to 4
            // letters, e.g. "2GR-FE".
            if (suffix is not null && Regex.IsMatch(suffix, "^[0-9A-Z]{2,5}-[A-Z]{2,4}$", RegexOptions.CultureInvariant))
                return new VehicleEngineFamily(suffix, "Captured model suffix");
        }

        return new VehicleEngineFamily(null, "Unknown");
    }
}
