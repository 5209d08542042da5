/*
 * Turns voltage and connection-state updates into text and coloured indicators in both the compact
 * and full layouts. The latest voltage and state are cached in fields, so a call that carries only
 * one of them keeps the last known value of the other. The voltage colour comes from fixed
 * thresholds. The DLC indicator comes from keywords in the connection text first, and falls back
 * to whether any voltage is known. TryParseVoltageText pulls a number out of text through the
 * "voltage" group of a regex.
 */
namespace ZalmeLia.App;

public partial class MainWindow
{
    private void UpdateVehicleStatusIndicators(double? voltage, string? connectionState)
    {
        // A null voltage does not clear the cache, so the last reading and its timestamp stay in
        // place.
        if (voltage.HasValue)
        {
            _latestVehicleVoltage = voltage;
            _lastVoltageUpdateAt = DateTimeOffset.UtcNow;
        }

        // A blank state keeps the previous one; any other state is stored trimmed.
        if (!string.IsNullOrWhiteSpace(connectionState))
        {
            _latestConnectionState = connectionState.Trim();
        }

        var voltageText = _latestVehicleVoltage.HasValue
            ? $"{_latestVehicleVoltage.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} V"
            : "Unknown";
        var connectionStateText = string.IsNullOrWhiteSpace(_latestConnectionState) ? "Unknown" : _latestConnectionState;

        VoltageText.Text = voltageText;
        ConnectionText.Text = connectionStateText;

        var voltageSummary = _latestVehicleVoltage.HasValue ? $"Voltage {voltageText}" : "Voltage Unknown";
        var voltageBrush = BrushForVoltage(_latestVehicleVoltage);
        CompactVoltageText.Text = voltageSummary;
        CompactVoltageDot.Fill = voltageBrush;
        FullVoltageText.Text = voltageSummary;
        FullVoltageDot.Fill = voltageBrush;

        // This receives the displayed text, so the "Unknown" placeholder matches no keyword and
        // the result depends on the voltage alone.
        var dlcConnected = ResolveDlcConnected(connectionStateText, _latestVehicleVoltage);
        var dlcBrush = dlcConnected switch
        {
            true => BrushFromHex("#22C55E"),
            false => BrushFromHex("#EF4444"),
            null => BrushFromHex("#64748B")
        };
        var dlcText = dlcConnected switch
        {
            true => "DLC Connected",
            false => "DLC Check",
            null => "DLC Unknown"
        };
        CompactDlcIcon.Fill = dlcBrush;
        CompactDlcText.Text = dlcText;
        FullDlcIcon.Fill = dlcBrush;
        FullDlcText.Text = dlcText;
    }

    /// <summary>
    /// Null gives grey, 12 V or more gives green, 11 V up to 12 V gives amber, and anything lower
    /// gives red; for example, 11.5 is amber and 10.9 is red.
    /// </summary>
    private static Brush BrushForVoltage(double? voltage)
    {
        if (!voltage.HasValue)
        {
            return BrushFromHex("#64748B");
        }

        if (voltage >= 12.0)
        {
            return BrushFromHex("#22C55E");
        }

        return voltage >= 11.0 ? BrushFromHex("#F59E0B") : BrushFromHex("#EF4444");
    }

    private static bool? ResolveDlcConnected(string? connectionState, double? voltage)
    {
        if (!string.IsNullOrWhiteSpace(connectionState))
        {
            // The negative phrases are checked first because "disconnected" and "not connected"
            // both contain "connected"; reversing the order would report them as connected.
            if (connectionState.Contains("disconnect", StringComparison.OrdinalIgnoreCase) ||
                connectionState.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
                connectionState.Contains("no device", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // "low voltage" is also treated as connected.
            if (connectionState.Contains("connected", StringComparison.OrdinalIgnoreCase) ||
                connectionState.Contains("low voltage", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // With no recognised phrase, any known voltage means connected, and no voltage means
        // unknown.
        return voltage.HasValue ? true : null;
    }

    private static Brush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Each call builds a new brush, and freezing makes it read-only and usable from other
        // threads.
        brush.Freeze();
        return brush;
    }

    private static double? TryParseVoltageText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The match must contain a group named "voltage". It is parsed with invariant culture so
        // the decimal point works on any locale; no match or an unparsable number returns null.
        var match = VoltageValueRegex().Match(value);
        return match.Success &&
               double.TryParse(match.Groups["voltage"].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var voltage)
            ? voltage
            : null;
    }
}
