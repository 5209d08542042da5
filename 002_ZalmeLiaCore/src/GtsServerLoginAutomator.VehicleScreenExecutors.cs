/*
 * Four private executors handle the vehicle-connection screens, each supplying detect, execute and
 * verify steps for one workflow screen. Each executor accepts a context either when its resume
 * dispatch entry checks out against its own handler through CanHandleResumeEntry, or when the
 * context carries neither an executable step nor a resume entry. In detection the low-voltage
 * wizard takes precedence: the other three executors return NoMatch while it is visible. Execution
 * either clicks through using helpers on the enclosing automator or hands control to the user, and
 * verification returns the action outcome unchanged.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Claims the Connect to Vehicle screen and clicks its button; its success outcome names no
    /// next screen.
    /// </summary>
    private sealed class ConnectToVehicleScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.ConnectToVehicle;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        /// <summary>
        /// True when the resume entry is checked against the ConnectToVehicle handler and passes,
        /// or as a fallback when nothing is queued at all. The same rule appears in all four
        /// executors.
        /// </summary>
        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.ConnectToVehicle) ||
                (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            // Checked before the screen's own test, so the low-voltage wizard can never be matched
            // here and is left to BatteryVoltageLowWizardScreenExecutor.
            if (IsBatteryVoltageLowWizardVisible())
            {
                return Task.FromResult(GtsScreenDetectionResult.NoMatch(Contract, "The low-voltage Vehicle Connection Wizard is visible; Connect to Vehicle must not own this screen."));
            }

            // The VIN wizard is excluded too, so while it shows, this executor yields to
            // VehicleVinWizardScreenExecutor rather than trying to click Connect to Vehicle.
            if (IsVehicleVinWizardVisible())
            {
                return Task.FromResult(GtsScreenDetectionResult.NoMatch(Contract, "The VIN Vehicle Connection Wizard is visible; Connect to Vehicle must not own this screen."));
            }

            return Task.FromResult(IsConnectToVehicleScreenVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the Connect to Vehicle screen.")
                : GtsScreenDetectionResult.NoMatch(Contract, "The Connect to Vehicle screen is not currently detected."));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // A single click attempt with no retry here; any retrying is up to the caller.
            if (TryClickConnectToVehicle(context.Progress))
            {
                return Task.FromResult(
                    GtsScreenExecutionOutcome.Success(
                        Contract,
                        "Clicked Connect to Vehicle.",
                        data: new Dictionary<string, string>
                        {
                            ["connectToVehicleClicked"] = true.ToString(),
                        }));
            }

            // The failure code gives callers a stable key, apart from the readable message.
            return Task.FromResult(
                GtsScreenExecutionOutcome.Failure(
                    Contract,
                    "Detected the Connect to Vehicle screen, but could not click Connect to Vehicle.",
                    "connect-to-vehicle-click-failed"));
        }

        /// <summary>
        /// Passes the click outcome through without re-detecting the screen, so a reported success
        /// only means the click helper returned true.
        /// </summary>
        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }

    /// <summary>
    /// Confirms the vehicle connection by clicking Next, or asks for a manual choice when the
    /// helper cannot pick an option.
    /// </summary>
    private sealed class VehicleConnectionScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.VehicleConnection;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.VehicleConnection) ||
                (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            if (IsBatteryVoltageLowWizardVisible())
            {
                return Task.FromResult(GtsScreenDetectionResult.NoMatch(Contract, "The low-voltage Vehicle Connection Wizard is visible; Vehicle Connection Next must not own this screen."));
            }

            // While the progress overlay is up the screen is not ready, so it reports NoMatch and
            // Next is not tried until the overlay clears.
            if (IsVehicleConnectionProgressOverlayVisible())
            {
                return Task.FromResult(GtsScreenDetectionResult.NoMatch(Contract, "Vehicle Connection is still showing a progress overlay."));
            }

            return Task.FromResult(IsVehicleConnectionScreenVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the Vehicle Connection confirmation screen.")
                : GtsScreenDetectionResult.NoMatch(Contract, "The Vehicle Connection confirmation screen is not currently detected."));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            string? manualChoiceMessage;
            // Three results are possible: the click succeeds, the click fails and the helper sets
            // a message, or the click fails with the message left null.
            if (TryClickVehicleConnectionNext(context.Progress, out manualChoiceMessage))
            {
                // Unlike Connect to Vehicle, this success passes MainMenu along as the screen
                // expected next.
                return Task.FromResult(
                    GtsScreenExecutionOutcome.Success(
                        Contract,
                        "Clicked Next on the Vehicle Connection screen.",
                        GtsWorkflowScreen.MainMenu,
                        new Dictionary<string, string>
                        {
                            ["vehicleConnectionNextClicked"] = true.ToString(),
                        }));
            }

            // A failed click that leaves a message becomes a manual takeover carrying that
            // message, not a failure.
            if (manualChoiceMessage is not null)
            {
                return Task.FromResult(
                    GtsScreenExecutionOutcome.ManualTakeover(
                        Contract,
                        manualChoiceMessage,
                        new Dictionary<string, string>
                        {
                            ["vehicleConnectionOptionManualChoice"] = true.ToString(),
                        }));
            }

            // Reached only when the click failed and no message was set.
            return Task.FromResult(
                GtsScreenExecutionOutcome.Failure(
                    Contract,
                    "Detected the Vehicle Connection screen, but could not click Next.",
                    "vehicle-connection-next-click-failed"));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }

    /// <summary>
    /// Detects the VIN entry step of the connection wizard but does not fill it in; every execution
    /// hands over to the user.
    /// </summary>
    private sealed class VehicleVinWizardScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.VehicleVinWizard;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.VehicleVinWizard) ||
                (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            // The low-voltage wizard has priority over the VIN wizard, the same ordering used by
            // the other executors.
            if (IsBatteryVoltageLowWizardVisible())
            {
                return Task.FromResult(GtsScreenDetectionResult.NoMatch(Contract, "The low-voltage Vehicle Connection Wizard is visible; VIN submission must not own this screen."));
            }

            return Task.FromResult(IsVehicleVinWizardVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the Vehicle Connection Wizard VIN input screen.")
                : GtsScreenDetectionResult.NoMatch(Contract, "The Vehicle Connection Wizard VIN input screen is not currently detected."));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // With Progress null no report is made, but the takeover outcome below still carries
            // the same text.
            context.Progress?.Report("Vehicle Connection Wizard VIN input screen detected.");
            return Task.FromResult(
                GtsScreenExecutionOutcome.ManualTakeover(
                    Contract,
                    "Vehicle Connection Wizard VIN input screen detected.",
                    new Dictionary<string, string>
                    {
                        ["vehicleVinWizardDetected"] = true.ToString(),
                    }));
        }

        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }

    /// <summary>
    /// Detects the low-voltage wizard. Its detection has no exclusions, so it matches whenever that
    /// wizard is visible, and other executors defer to it.
    /// </summary>
    private sealed class BatteryVoltageLowWizardScreenExecutor : IGtsScreenExecutor
    {
        public GtsWorkflowScreen Screen => GtsWorkflowScreen.BatteryVoltageLowWizard;

        public GtsScreenContract Contract => GtsScreenContracts.For(Screen);

        public bool CanHandle(GtsScreenExecutionContext context)
        {
            return CanHandleResumeEntry(context.ResumeDispatchEntry, GtsResumeDispatchHandler.BatteryVoltageLowWizard) ||
                (context.ExecutableStep is null && context.ResumeDispatchEntry is null);
        }

        public Task<GtsScreenDetectionResult> DetectAsync(GtsScreenExecutionContext context)
        {
            return Task.FromResult(IsBatteryVoltageLowWizardVisible()
                ? GtsScreenDetectionResult.Match(Contract, "Detected the low-voltage Vehicle Connection Wizard.")
                : GtsScreenDetectionResult.NoMatch(Contract, "The low-voltage Vehicle Connection Wizard is not currently detected."));
        }

        public Task<GtsScreenExecutionOutcome> ExecuteAsync(GtsScreenExecutionContext context)
        {
            // The 8 V figure is fixed message text; this code reads no voltage.
            context.Progress?.Report("GTS battery voltage warning detected (battery voltage below 8 V).");
            // Always a manual takeover; nothing on this screen is clicked.
            return Task.FromResult(
                GtsScreenExecutionOutcome.ManualTakeover(
                    Contract,
                    "GTS battery voltage warning detected (battery voltage below 8 V).",
                    new Dictionary<string, string>
                    {
                        ["batteryVoltageLowWizardDetected"] = true.ToString(),
                        ["cancelOnly"] = true.ToString(),
                    }));
        }

        /// <summary>
        /// Passes the takeover outcome through, since there is no action to check.
        /// </summary>
        public Task<GtsScreenExecutionOutcome> VerifyAsync(GtsScreenExecutionContext context, GtsScreenExecutionOutcome actionOutcome)
        {
            return Task.FromResult(actionOutcome);
        }
    }
}
