/*
 * Maps the visible window text of the vehicle-connection flow to one branch by running its tests
 * in a fixed order, so the first test that matches wins. Null, empty or whitespace text, and text
 * that matches no test, yield None.
 */
using System;
using System.Linq;

namespace ZalmeLia.Core;

public static class GtsVehicleConnectionBranchClassifier
{
    public static GtsVehicleConnectionBranch FromVisibleText(string? visibleText)
    {
        var text = visibleText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return GtsVehicleConnectionBranch.None;

        // The voltage warning is tested first, so it wins even when wizard or connection wording
        // is also visible.
        if (GtsServerLoginAutomator.ContainsChassisComponentVoltageWarningSignal(text))
            return GtsVehicleConnectionBranch.BatteryVoltageLowWarning;

        if (Contains(text, "Vehicle Connection Wizard")
            && GtsServerLoginAutomator.ContainsVinInputSignal(text))
            return GtsVehicleConnectionBranch.VinInputWizard;
        if (GtsServerLoginAutomator.IsVehicleConnectionProgressOverlayText(text))
            return GtsVehicleConnectionBranch.BusyOverlay;

        // Excluding the wizard title keeps wizard text that lacks a VIN signal from being read as
        // confirmation. Text with Division:, Model: and Engine: but no Model Year: still counts 3
        // and matches.
        if (Contains(text, "Vehicle Connection")
            && !Contains(text, "Vehicle Connection Wizard")
            && (Contains(text, "Confirm the Information", "press Next")
                || CountSignals(text, "Division:", "Model:", "Model Year:", "Engine:") >= 3))
            return GtsVehicleConnectionBranch.VehicleConnectionConfirmation;

        if (Contains(text, "Main Menu") && Contains(text, "Health Check"))
            return GtsVehicleConnectionBranch.MainMenu;
        if (Contains(text, "Connect to Vehicle"))
            return GtsVehicleConnectionBranch.ConnectToVehicleHome;

        return GtsVehicleConnectionBranch.None;
    }

    private static bool Contains(string text, params string[] terms)
        => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts how many distinct terms are present, not how often each occurs, so each term adds at
    /// most one.
    /// </summary>
    private static int CountSignals(string text, params string[] terms)
        => terms.Count(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
}

public enum GtsVehicleConnectionBranch
{
    None,
    BatteryVoltageLowWarning,
    VinInputWizard,
    BusyOverlay,
    VehicleConnectionConfirmation,
    MainMenu,
    ConnectToVehicleHome,
}
