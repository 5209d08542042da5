using System.Collections.Generic;

namespace ZalmeLia.Core;

/// <summary>
/// Ordered, machine-readable form of the post-clean-slate GTS boundary table.
/// The recognizer remains the authority for matching visible wording; this
/// table defines coverage, ordering precedence, and cross-cutting interrupts.
/// </summary>
public static class GtsWorkflowStateTable
{
    /// <summary>
    /// Probe order intentionally favors mutually-referencing wizard wrappers over their
    /// inner prompts and avoids numbered-header dependencies. License Caution can be
    /// present beneath another visible window and is therefore a cross-cutting interrupt
    /// in addition to being a terminal row.
    /// </summary>
    public static readonly IReadOnlyList<GtsWorkflowScreen> ProbeOrder = new[]
    {
        GtsWorkflowScreen.UserInformationUnavailablePrompt,
        GtsWorkflowScreen.UserConfiguration,
        GtsWorkflowScreen.ReturnToHomeConfirmation,
        GtsWorkflowScreen.ExistingSessionExitMenu,
        GtsWorkflowScreen.HealthCheckPreparation,
        GtsWorkflowScreen.HealthCheckCompletionPrompt,
        GtsWorkflowScreen.HealthCheckResult,
        GtsWorkflowScreen.BatteryVoltageLowWizard,
        GtsWorkflowScreen.VehicleVinWizard,
        GtsWorkflowScreen.LicenseCaution,
        GtsWorkflowScreen.MainMenu,
        GtsWorkflowScreen.VehicleConnection,
        GtsWorkflowScreen.ConnectToVehicle,
        GtsWorkflowScreen.PasswordEntry,
        GtsWorkflowScreen.UsernameEntry,
        GtsWorkflowScreen.MfaEmailDelivery,
        GtsWorkflowScreen.MfaCodePrompt,
        GtsWorkflowScreen.ServerLogin
    };

    /// <summary>May occur beneath or independently of the row-specific screen.</summary>
    public static readonly IReadOnlyList<GtsWorkflowScreen> CrossCuttingInterrupts = new[]
    {
        GtsWorkflowScreen.LicenseCaution
    };
}
