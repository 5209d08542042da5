using ZalmeLia.Core;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// The Vehicle Connection screen: which Option the automation picks by itself (and when it hands the
/// choice back), and which branch of the connection flow the visible text names.
/// </summary>
public sealed class VehicleConnectionOptionRuleTests
{
    [Theory]
    [InlineData("Navigation", "<Select>|w/ Nav|w/o Nav", GtsVehicleConnectionOptionDecisionKind.AlreadySet, null)]
    [InlineData("< >", "<Select>|w/o Nav|w/ Nav", GtsVehicleConnectionOptionDecisionKind.SelectWithVariant, "w/ Nav")]
    [InlineData(null, "W/O  abs|w/ ABS", GtsVehicleConnectionOptionDecisionKind.SelectWithVariant, "w/ ABS")]
    [InlineData(null, "Others|JBL Audio", GtsVehicleConnectionOptionDecisionKind.SelectWithVariant, "JBL Audio")]
    [InlineData(null, "Others|Other", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "w/ Nav", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "w/ Nav|w/o Nav|w/ JBL", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "w/ Nav|w/o Camera", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "w/ Nav|w/ Camera", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "w/|w/o", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    [InlineData(null, "Gasoline|Hybrid", GtsVehicleConnectionOptionDecisionKind.Unrecognized, null)]
    public void AnUnsetOptionDefaultsToTheWithVariantOrTheNamedSystemAndAnythingElseIsHandedBack(
        string? current, string options, GtsVehicleConnectionOptionDecisionKind kind, string? label)
    {
        var decision = GtsVehicleConnectionOptionPolicy.Decide(current, options.Split('|'));

        Assert.Equal((kind, label), (decision.Kind, decision.LabelToSelect));
    }

    /// <summary>
    /// Text that passes the voltage check with the wizard title reaches the automator's VIN check, whose
    /// type loads UI Automation: those rows need Windows and are left out here.
    /// </summary>
    [Theory]
    [InlineData("Vehicle Connection Wizard Enter VIN Chassis Component DTC Learning Values may be lost: low battery voltage", GtsVehicleConnectionBranch.BatteryVoltageLowWarning)]
    [InlineData("Chassis Component DTC low battery voltage Connect to Vehicle", GtsVehicleConnectionBranch.ConnectToVehicleHome)]
    [InlineData("S301-DL-019", GtsVehicleConnectionBranch.BusyOverlay)]
    [InlineData("Vehicle Connection Division: Lexus Model: RX Engine: 2GR", GtsVehicleConnectionBranch.VehicleConnectionConfirmation)]
    [InlineData("Vehicle Connection Division: Lexus Model: RX", GtsVehicleConnectionBranch.None)]
    [InlineData("Main Menu Health Check Connect to Vehicle", GtsVehicleConnectionBranch.MainMenu)]
    [InlineData("Connect to Vehicle", GtsVehicleConnectionBranch.ConnectToVehicleHome)]
    public void TheConnectionBranchIsTheFirstMatchWithTheVoltageWarningFirst(string text, GtsVehicleConnectionBranch branch)
        => Assert.Equal(branch, GtsVehicleConnectionBranchClassifier.FromVisibleText(text));
}
