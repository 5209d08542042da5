using System.Text.Json;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>
/// A vehicle log export artifact as read from disk. A file that is not JSON loads with an empty
/// document, which is not a canonical export.
/// </summary>
public sealed record VehicleLogExportDocument(VehicleLogExport Document)
{
    public const string CanonicalSchema = "autoemate.vehicle-log-export";

    public static VehicleLogExportDocument Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            return new(JsonSerializer.Deserialize<VehicleLogExport>(bytes, JsonDefaults.Options) ?? new());
        }
        catch (JsonException)
        {
            return new(new VehicleLogExport());
        }
    }

    public static bool IsCanonicalExport(VehicleLogExportDocument export) => export.Document.Schema == CanonicalSchema;
}

public sealed record VehicleLogExport
{
    public string? Schema { get; init; }
    public IReadOnlyList<VehicleLogExportSystem> Systems { get; init; } = [];
    public VehicleCapabilityProfile CapabilityProfile { get; init; } = new();
    /// <summary>The vehicle as the operator recorded it; Mileage stays null when none was supplied.</summary>
    public ExplorationVehicle VehicleReferenceData { get; init; } = new();
}

/// <summary>One vehicle system of the export, with the live-data snapshots read from it.</summary>
public sealed record VehicleLogExportSystem
{
    public IReadOnlyList<ModuleLiveDataCaptureUpload> Snapshots { get; init; } = [];
}

/// <summary>VehicleContext names the vehicle the capabilities were read for (e.g. its engine family); null when unknown.</summary>
public sealed record VehicleCapabilityProfile(string? VehicleContext = null);
