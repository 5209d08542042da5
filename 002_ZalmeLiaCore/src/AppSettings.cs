/*
 * Holds the application's mutable settings, which AppSettingsStore reads from and writes to
 * settings.json through JSON serialization. Property initializers supply the defaults for a fresh
 * object and for any property missing from the stored JSON.
 */
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

public sealed class AppSettings
{
    public VehicleInterfaceModule? Vim { get; set; }
    public bool AutoDetectVim { get; set; } = true;
    public bool SmartScanEnabled { get; set; }
    public bool SimulationMode { get; set; }
    public bool DeveloperToolsEnabled { get; set; }
    public bool RemoteControlEnabled { get; set; }
    public bool CdpLoginEnabled { get; set; } = true;
    public bool NotifyOnScanComplete { get; set; } = true;
    public bool NotifyOnScanFailure { get; set; } = true;
    public bool NotifyOnLowVoltage { get; set; }
    public bool ContributeLiveData { get; set; }
    public double UiZoom { get; set; } = 1.0;
    public string? PdfDestinationDirectory { get; set; }
    public string? ArmedScanId { get; set; }
    public SelrozoLoginKind? LoginKind { get; set; }
    /// <summary>
    /// Replaced by the save time once a save succeeds.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
