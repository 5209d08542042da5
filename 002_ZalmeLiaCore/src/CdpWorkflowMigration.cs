/*
 * Keeps a fixed table that says, for each GTS workflow screen it lists, whether CDP can detect the
 * screen, whether CDP can drive it, and which selector hint and note go with it. Callers read one
 * row with For, or ask CanDrive, which reads only that row's DrivingReady flag. Every row is
 * detection-ready. Nine of the eighteen rows are driving-ready; the notes on the others name the
 * UIA or operator path that still does the action. Both lookups scan the table in order, so a
 * screen that has no row makes either method throw.
 */
namespace ZalmeLia.Core;

/// <summary>
/// Side-effect-light mapping of GTS workflow screens to CDP capability.
///
/// UIA remains the execution path for native window-management tasks:
/// launcher windows, BitLocker popup, save/screenshot/report file flow.
/// CDP owns web/app-DOM tasks once those screens are mapped and tested.
/// </summary>

public sealed record CdpWorkflowScreenCapability(
    GtsWorkflowScreen Screen,
    bool DetectionReady,
    bool DrivingReady,
    string PreferredSelector,
    string Notes);

/// <summary>
/// Holds no state besides the read-only table, and both methods only read it, so they can be called
/// in any order and from anywhere without setup.
/// </summary>
public static class CdpWorkflowMigration
{
    /// <summary>
    /// Each screen appears in exactly one row, so row order never changes what a lookup returns; a
    /// second row for the same screen would be shadowed by the first. PreferredSelector is free
    /// text with no single grammar: some rows hold comma-separated selectors, some hold
    /// alternatives split by " / ", and some hold prose such as "exact title + exact body + exact
    /// Yes/No". This class only stores and returns these strings. Setting DetectionReady to true
    /// does not imply DrivingReady is true, as MfaCodePrompt and UserConfiguration show.
    /// </summary>
    public static readonly IReadOnlyList<CdpWorkflowScreenCapability> Capabilities =
    [
        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.ServerLogin,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "button:has-text(\"Server Login\"), a:has-text(\"Server Login\")",
            Notes: "CDP login preferred."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.UsernameEntry,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#idToken1 / #idToken2 / #loginButton_0",
            Notes: "ForgeRock popup."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.PasswordEntry,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#idToken2 / #loginButton_0",
            Notes: "ForgeRock popup."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.MfaEmailDelivery,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#loginButton_0",
            Notes: "Requests emailed OTP before saved-mailbox or manual code entry."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.MfaCodePrompt,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "#idToken1 / #loginButton_0",
            Notes: "Saved-mailbox OTP when configured; otherwise manual fallback. Mock auto-submits 123456."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.LicenseCaution,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#cautionOk / button:has-text(\"OK\")",
            Notes: "CDP post-login driver accepts the browser caution."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.UserInformationUnavailablePrompt,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "text=S30101-DL-001 + exact body + sole OK",
            Notes: "Detection parity only; UIA requires the exact structured dialog before the one bounded OK."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.UserConfiguration,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "#v_tx_uid / #v_tx_name / #i_ra_brand_SELROZO / #v_tx_language / #v_next_btn",
            Notes: "Detect-only. Real Decision dispatch is disabled until every required default and validation-marker ID is pinned."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.ExistingSessionExitMenu,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "#h_menu_btn_exit_to_home / text=Exit to Home",
            Notes: "Detect-only in the CDP table. The workflow-scoped reset currently uses an exact UIA action receipt."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.ReturnToHomeConfirmation,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "exact title + exact body + exact Yes/No",
            Notes: "Detect-only in the CDP table. Generic affirmative dispatch is forbidden; the UIA route requires the exact structured prompt."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.ConnectToVehicle,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#connect_vehicle / #v_vehicle_connect / text=Connect to Vehicle",
            Notes: "CDP post-login driver clicks Connect."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.BatteryVoltageLowWizard,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "text=less than 8V / text=Chassis Component",
            Notes: "Detected over CDP/UIA; keep operator cancel/retry panel path."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.VehicleVinWizard,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "text=Input the VIN",
            Notes: "Detected over CDP; keep UIA panel path for VIN entry/retry."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.VehicleConnection,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#v_next_btn",
            Notes: "CDP post-login driver clicks Vehicle Connection Next."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.MainMenu,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "a:has-text(\"Health Check\")",
            Notes: "CDP post-login driver starts Health Check from Main Menu."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.HealthCheckCompletionPrompt,
            DetectionReady: true,
            DrivingReady: true,
            PreferredSelector: "#YES / #NO",
            Notes: "CDP post-login driver accepts the configured additional-information prompt choice."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.HealthCheckPreparation,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "#d_health_select_data_radio_all_data / #d_health_select_data_btn_ok",
            Notes: "Pre-scan selection uses the UIA workflow handler; CDP classification recognizes the dialog."),

        new CdpWorkflowScreenCapability(
            Screen: GtsWorkflowScreen.HealthCheckResult,
            DetectionReady: true,
            DrivingReady: false,
            PreferredSelector: "#v_c_health_btn_vdr_print",
            Notes: "Structured read is CDP-ready; native print/save remains UIA.")
    ];

    /// <summary>
    /// Uses Enumerable.First, which walks Capabilities from the start and returns the first row
    /// whose Screen is equal to the argument. When no row matches, First throws
    /// InvalidOperationException instead of returning null. Any enum value added to
    /// GtsWorkflowScreen without a matching row therefore fails here and also in CanDrive. For
    /// example, For(GtsWorkflowScreen.PasswordEntry) returns the third row, with selector
    /// "#idToken2 / #loginButton_0".
    /// </summary>
    public static CdpWorkflowScreenCapability For(GtsWorkflowScreen screen) =>
        Capabilities.First(capability => capability.Screen == screen);

    /// <summary>
    /// Delegates to For, so it throws on an unlisted screen the same way For does. Example:
    /// CanDrive(GtsWorkflowScreen.MainMenu) finds the Health Check row and returns true.
    /// CanDrive(GtsWorkflowScreen.MfaCodePrompt) finds the row marked detect-and-manual-fallback
    /// and returns false.
    /// </summary>
    public static bool CanDrive(GtsWorkflowScreen screen) =>
        For(screen).DrivingReady;
}
