namespace ZalmeLia.Core;

/// <summary>
/// Teammate standard for automatically intervening in vendor diagnostic
/// software. Voltage from a vehicle/VCI read is trustworthy enough to build
/// on; a voltage guessed out of a screenshot's warning-text colors is not.
/// </summary>
public static class SmartScanVoltageGate
{
    /// <summary>Minimum trustworthy vehicle voltage before trigger/force-start.</summary>
    public const double MinimumTriggerVoltage = 11.0;

    /// <summary>Requires a direct (non-OCR) reading at or above
    /// MinimumTriggerVoltage. OCR-sourced voltage cannot satisfy this.</summary>
    public static bool QualifiesForAutoTrigger(VehicleVoltageReading reading)
    {
        // A screen-scraped reading never qualifies, even at 13 V. A missing voltage fails the
        // comparison.
        return reading.Succeeded && !reading.FromScreenScrape && reading.Voltage >= MinimumTriggerVoltage;
    }

    /// <summary>True when a reading failed, has no voltage, or shows a voltage
    /// low enough that the vehicle/VCI connection appears gone.</summary>
    public static bool IndicatesVehicleDisconnected(VehicleVoltageReading reading)
    {
        // Readings from 8.0 up to 11.0 V are neither disconnected nor good enough to trigger, so
        // automation waits without treating the link as lost.
        return !reading.Succeeded || !reading.Voltage.HasValue || reading.Voltage < 8.0;
    }
}
