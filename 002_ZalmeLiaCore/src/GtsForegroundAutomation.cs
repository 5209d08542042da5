using System.Windows.Automation;
using WinAutomationElement = System.Windows.Automation.AutomationElement;

namespace ZalmeLia.Core;

/// <summary>
/// Later step flags default to false, so a result built after an early stop reports those steps as
/// not reached.
/// </summary>
public sealed record GtsServerLoginResult(
    bool Launched,
    bool ServerLoginClicked,
    bool LoginPromptDetected,
    string Message,
    string LaunchTarget,
    IReadOnlyDictionary<string, string> Evidence,
    bool CredentialsSubmitted = false,
    bool MfaRequired = false,
    bool MfaSubmitted = false,
    bool MfaCompleted = false,
    bool ManualMfaCompleted = false,
    bool LicenseCautionAccepted = false,
    bool ConnectToVehicleClicked = false,
    bool VehicleVinWizardDetected = false,
    bool BatteryVoltageLowWizardDetected = false,
    bool HealthCheckClicked = false,
    bool HealthCheckCompletionAccepted = false,
    bool HealthCheckPrintClicked = false,
    bool DtcClearClicked = false,
    bool ExistingSessionDetectedAtLaunchGate = false)
{
    /// <summary>
    /// Init-only and outside the positional list, so it stays null unless set explicitly.
    /// </summary>
    public DtcClearPhaseReceipt? DtcClearReceipt { get; init; }
}

/// <summary>
/// One-shot budget for the final launch-gate hand-off. The first caller of
/// <see cref="TryCommit"/> takes the single pass; every later caller yields.
/// </summary>
internal sealed class GtsFinalLaunchGateHandoffBudget
{
    /// <summary>
    /// Zero means the pass is unspent and one means it is taken. The value only ever moves from
    /// zero to one and is never reset, so each instance grants at most one pass.
    /// </summary>
    private int _consumed;

    // Lock-free: the single winner of a compare-exchange takes the lone pass,
    // the rest yield.
    internal bool TryCommit() =>
        Interlocked.CompareExchange(ref _consumed, 1, 0) == 0;

    /// <summary>
    /// Volatile read so a commit made on another thread is seen. Checking this never spends the
    /// pass.
    /// </summary>
    internal bool IsConsumed => Volatile.Read(ref _consumed) != 0;
}

public sealed record SelrozoLoginInput(string Username, string Password, SelrozoLoginKind LoginKind = SelrozoLoginKind.Public);

internal sealed record GtsRedactedDialogObservation(
    string ScreenCode,
    string Body,
    IReadOnlyList<string> EnabledButtonNames);
