/*
 * Guesses which step of the Selrozo/GTS+ workflow is on screen and returns it with a confidence
 * and a suggested next action. Detect first picks a base state from whether GTS+ is installed and
 * running. It then joins the observation's text fields into one string, extracts VIN, voltage and
 * connection wording from it, and lets ApplyTextRules override the state. The rules run in a fixed
 * order, so the last matching rule generally wins. Each rule that fires adds an evidence line. The
 * class keeps no per-call state.
 */
using System.Text.RegularExpressions;

namespace ZalmeLia.Core;

public sealed class SelrozoStateDetector
{
    /// <summary>
    /// Seventeen characters excluding I, O and Q, bounded by word edges, so a 17-character run
    /// inside a longer alphanumeric run does not match.
    /// </summary>
    private static readonly Regex VinRegex = new(@"\b[A-HJ-NPR-Z0-9]{17}\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Accepts 8 to 19 with up to two decimals, then an optional space and V. "12.6v" yields 12.6,
    /// while "24 V", "7.9V" and "12.654V" do not match.
    /// </summary>
    private static readonly Regex VoltageRegex = new(@"\b(?<voltage>(?:1[0-9]|[8-9])(?:\.\d{1,2})?)\s?V\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public StateObservation Detect(
        SelrozoEnvironmentSnapshot environment,
        BrowserObservation? browserObservation = null,
        string? screenshotPath = null,
        string? domSnapshotPath = null)
    {
        // A null observation is replaced so that BuildSearchText always has an object to read.
        browserObservation ??= BrowserObservation.Empty;
        var evidence = new List<string>();
        var searchable = BuildSearchText(browserObservation);
        var vehicle = ExtractVehicle(searchable);
        var state = SelrozoWorkflowState.Unknown;
        var confidence = 0.2;
        var nextAction = "Observe the Selrozo workflow and ask the user for manual takeover if the screen is ambiguous.";

        // Not installed and not running gives 0.85, and installed but not running gives 0.8, both
        // as AppNotRunning. A running process gives EnvironmentReady at 0.65 whatever the install
        // flag says.
        if (!environment.IsGtsPlusRunning && !environment.HasGtsPlusInstall)
        {
            state = SelrozoWorkflowState.SelrozoAppNotRunning;
            confidence = 0.85;
            nextAction = "Install or locate Selrozo GTS+/Techstream before starting automation.";
            evidence.Add("No GTS+ installation or process was discovered.");
        }
        else if (!environment.IsGtsPlusRunning)
        {
            state = SelrozoWorkflowState.SelrozoAppNotRunning;
            confidence = 0.8;
            nextAction = "Launch GTS+ or attach after the technician opens it.";
            evidence.Add("GTS+ appears installed but no GTS+ process is running.");
        }
        else
        {
            state = SelrozoWorkflowState.SelrozoEnvironmentReady;
            confidence = 0.65;
            nextAction = "Attach to the active Selrozo workflow and observe the current screen.";
            evidence.Add("GTS+ process is running.");
        }

        // Text rules can override even the not-running states; login text with no GTS+ process
        // still ends as LoginRequired at 0.82.
        ApplyTextRules(searchable, vehicle, ref state, ref confidence, ref nextAction, evidence);

        // Registered J2534 devices add evidence only; they change neither state nor confidence.
        if (environment.HasJ2534Device)
        {
            evidence.Add("J2534 interface registered: " + string.Join(", ", environment.J2534Devices.Select(device => device.Name)));
        }

        return new StateObservation(
            Guid.NewGuid(),
            DateTimeOffset.Now,
            state,
            confidence,
            vehicle,
            evidence,
            nextAction,
            screenshotPath,
            domSnapshotPath);
    }

    /// <summary>
    /// URL, titles, visible text, window title and "key value" attribute pairs are joined with
    /// spaces, skipping blank fields, so every rule sees text from all of them at once.
    /// </summary>
    private static string BuildSearchText(BrowserObservation observation)
    {
        var fields = new[]
        {
            observation.Url,
            observation.Title,
            observation.VisibleText,
            observation.WindowTitle,
            string.Join(" ", observation.Attributes.Select(pair => pair.Key + " " + pair.Value))
        };

        return string.Join(" ", fields.Where(field => !string.IsNullOrWhiteSpace(field)));
    }

    private static VehicleSnapshot ExtractVehicle(string text)
    {
        var vin = VinRegex.Match(text);
        var voltage = VoltageRegex.Match(text);
        // The disconnect phrases are checked first because "disconnected" and "not connected" both
        // contain "connected"; "VCI disconnected" therefore yields Disconnected, not Connected.
        var connectionState = ContainsAny(text, "disconnect", "not connected")
            ? "Disconnected"
            : text.Contains("connected", StringComparison.OrdinalIgnoreCase)
                ? "Connected"
                : null;

        // The VIN is upper-cased, and the voltage is rebuilt as the number plus " V", so "12.6v"
        // becomes "12.6 V".
        return new VehicleSnapshot(
            vin.Success ? vin.Value.ToUpperInvariant() : null,
            voltage.Success ? voltage.Groups["voltage"].Value + " V" : null,
            connectionState,
            Year: null,
            Make: "Selrozo",
            Model: null);
    }

    private static void ApplyTextRules(
        string text,
        VehicleSnapshot vehicle,
        ref SelrozoWorkflowState state,
        ref double confidence,
        ref string nextAction,
        List<string> evidence)
    {
        // Blank text leaves the environment-derived state, confidence and action unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Each matching rule overwrites state and action. Confidence is set outright by some rules
        // and only raised with Math.Max by others, so it can drop; for example, AuthExpired at 0.9
        // followed by Health Check ready ends at 0.84.
        if (ContainsAny(text, "sign in", "login", "log in", "password") || Regex.IsMatch(text, @"\bsso\b", RegexOptions.IgnoreCase))
        {
            state = SelrozoWorkflowState.LoginRequired;
            confidence = 0.82;
            nextAction = "Pause automation and let the technician complete Selrozo authentication.";
            evidence.Add("Login/authentication text detected.");
        }

        if (ContainsAny(text, "session expired", "auth expired", "unauthorized"))
        {
            state = SelrozoWorkflowState.AuthExpired;
            confidence = 0.9;
            nextAction = "Ask the technician to re-authenticate, then resume.";
            evidence.Add("Authentication expiration text detected.");
        }

        // "Not connected" also matches here, and a VIN or voltage found in the same text does not
        // replace this state.
        if (ContainsAny(text, "vci disconnected", "vehicle interface disconnected", "cable disconnected", "not connected"))
        {
            state = SelrozoWorkflowState.VciDisconnected;
            confidence = 0.9;
            nextAction = "Ask the technician to reconnect the VCI and confirm stable vehicle voltage.";
            evidence.Add("VCI disconnected text detected.");
        }

        // Trace: with GTS+ running (0.65) and text holding both a VIN and "12.6 V", the VIN rule
        // sets 0.78. The voltage rule then keeps max(0.78, 0.76) = 0.78, and the state ends as
        // VoltageDetected.
        if (!string.IsNullOrWhiteSpace(vehicle.Vin) && state != SelrozoWorkflowState.VciDisconnected)
        {
            state = SelrozoWorkflowState.VinDetected;
            confidence = Math.Max(confidence, 0.78);
            nextAction = "Validate vehicle identity and continue to Health Check.";
            evidence.Add("VIN detected: " + vehicle.Vin);
        }

        if (!string.IsNullOrWhiteSpace(vehicle.Voltage) && state != SelrozoWorkflowState.VciDisconnected)
        {
            state = SelrozoWorkflowState.VoltageDetected;
            confidence = Math.Max(confidence, 0.76);
            nextAction = "Validate voltage/connection state and continue.";
            evidence.Add("Vehicle voltage detected: " + vehicle.Voltage);
        }

        // The three Health Check rules run ready, then running, then results, so text containing
        // "health check", "start" and "complete" ends as HealthCheckResults.
        if (ContainsAny(text, "health check") && ContainsAny(text, "start", "begin", "ready"))
        {
            state = SelrozoWorkflowState.HealthCheckReady;
            confidence = 0.84;
            nextAction = "Start the Health Check.";
            evidence.Add("Health Check ready text detected.");
        }

        if (ContainsAny(text, "health check") && ContainsAny(text, "running", "scanning", "in progress", "please wait"))
        {
            state = SelrozoWorkflowState.HealthCheckRunning;
            confidence = 0.88;
            nextAction = "Wait for Health Check completion.";
            evidence.Add("Health Check running text detected.");
        }

        if (ContainsAny(text, "health check") && ContainsAny(text, "results", "complete", "completed"))
        {
            state = SelrozoWorkflowState.HealthCheckResults;
            confidence = 0.88;
            nextAction = "Capture module, DTC, calibration, and report data.";
            evidence.Add("Health Check results text detected.");
        }

        if (ContainsAny(text, "report") && ContainsAny(text, "download", "save", "pdf", "xml", "csv"))
        {
            state = SelrozoWorkflowState.ReportReady;
            confidence = Math.Max(confidence, 0.82);
            nextAction = "Save and index the available report files.";
            evidence.Add("Report/download text detected.");
        }

        // Confirmation wording decides between the two DTC-clear states; both get 0.86 and the
        // same action.
        if (ContainsAny(text, "clear dtc", "clear dtcs", "clear codes", "erase codes"))
        {
            state = ContainsAny(text, "confirm", "are you sure", "continue")
                ? SelrozoWorkflowState.DtcClearConfirmation
                : SelrozoWorkflowState.DtcClearBlocked;
            confidence = 0.86;
            nextAction = "Require visible technician confirmation before clearing DTCs.";
            evidence.Add("DTC clearing text detected.");
        }

        // Broad terms such as "update" are checked late, so any page containing them ends up as
        // calibration lookup unless DTC clearing was detected or the information-system rule matches after.
        if (ContainsAny(text, "calibration", "update", "reprogramming", "campaign")
            && state is not (SelrozoWorkflowState.DtcClearBlocked or SelrozoWorkflowState.DtcClearConfirmation))
        {
            state = SelrozoWorkflowState.CalibrationLookupResults;
            confidence = Math.Max(confidence, 0.72);
            nextAction = "Capture calibration/update findings and ask technician to verify decision rules.";
            evidence.Add("Calibration/update lookup text detected.");
        }

        // "tis" is matched only as a whole word, so text merely containing those letters, such as
        // "statistics", does not count as the information system.
        if (Regex.IsMatch(text, @"\btis\b", RegexOptions.IgnoreCase) || ContainsAny(text, "techinfo", "selrozo information", "service information"))
        {
            // This rule is last and unguarded, so it overrides every earlier state, including the
            // DTC-clear states.
            state = SelrozoWorkflowState.SelrozoDatabaseOpen;
            confidence = Math.Max(confidence, 0.7);
            nextAction = "Run the technician-defined Selrozo database workflow.";
            evidence.Add("Selrozo information-system text detected.");
        }
    }

    /// <summary>
    /// Plain case-insensitive substring matching with no word edges: "start" matches "restart" and
    /// "ready" matches "already".
    /// </summary>
    private static bool ContainsAny(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
}
