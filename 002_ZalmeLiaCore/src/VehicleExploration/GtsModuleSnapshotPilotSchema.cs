using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Sealed file contract for Health Check → Module Snapshot. It is intentionally
/// independent of the live GTS adapter and contains no workflow execution engine.
/// </summary>
public static class GtsModuleSnapshotPilotSchema
{
    public const string Name = "autoemate.gts-module-snapshot-pilot-checkpoint";
    public const int CurrentVersion = 3;
    public const string DefaultFileName = "gts-module-snapshot-pilot.json";
    public static string DefaultRelativePath => Path.Combine("checkpoints", DefaultFileName);
}

/// <summary>Exact vehicle-state acknowledgement required before any real GTS pilot interaction.</summary>
public sealed record GtsModuleSnapshotPilotAuthorization
{
    /// <summary>
    /// Every acknowledgement is matched exactly, so any change to these strings makes existing
    /// confirmations fail.
    /// </summary>
    public const string RequiredAcknowledgement = "SUPERVISED READ ONLY: IG ON, ENGINE/READY OFF";

    /// <summary>
    /// Owner-authorized passive diagnostics during normal vehicle use. This service
    /// observes/captures read-only GTS responses and never starts active control procedures.
    /// </summary>
    public const string ScheduledPassiveAcknowledgement =
        "OWNER SCHEDULED PASSIVE READS: VEHICLE ON AND CONNECTED";

    /// <summary>One explicit user-requested, time-boxed passive run.</summary>
    public const string WorkflowPassiveAcknowledgement =
        "USER REQUESTED PASSIVE WORKFLOW: USE THE CONNECTED HEALTH CHECK SESSION";

    /// <summary>
    /// Separate owner authorization for the fixed "clear all DTCs including RoB" action.
    /// Reading Health Check never implies this acknowledgement.
    /// </summary>
    public const string RequiredRobClearAcknowledgement =
        "OWNER AUTHORIZED VEHICLE-WIDE ROB CLEAR (2026-07-20)";

    /// <summary>UTC instant of the owner's reviewed physical/vehicle-state confirmation.</summary>
    public DateTimeOffset ConfirmedAt { get; init; }
    public bool DesktopIsExclusive { get; init; }
    public bool OperatorIsSupervising { get; init; }
    public bool AuthenticatedOemSessionAuthorized { get; init; }
    public bool VehicleConnected { get; init; }
    public bool IgnitionOn { get; init; }
    public bool EngineOrReadyOff { get; init; }
    public string Acknowledgement { get; init; } = string.Empty;

    /// <summary>Owner requested the one fixed vehicle-wide ROB DTC clear for this run only.</summary>
    public bool RobClearAuthorized { get; init; }
    public string RobClearAcknowledgement { get; init; } = string.Empty;

    /// <summary>Owner scheduled exactly one passive log start and one bounded stop.</summary>
    public bool OwnerScheduledPassiveSession { get; init; }
    public DateTimeOffset? ScheduledSessionEndsAt { get; init; }

    /// <summary>
    /// User activated Automate's read-only Health-Check snapshot runner for the currently
    /// connected and proven vehicle session. This does not authorize module enumeration.
    /// </summary>
    public bool UserRequestedPassiveWorkflow { get; init; }

    /// <summary>
    /// Modes are checked in priority order: user-requested workflow, then owner-scheduled session,
    /// then the supervised default; the first flag that is set decides which rules apply.
    /// </summary>
    public void ThrowIfInvalid(DateTimeOffset now)
    {
        if (UserRequestedPassiveWorkflow)
        {
            // Both passive flags together are rejected. This mode does not require supervision or
            // ignition state, but the confirmation may be at most one minute in the future and at
            // most two hours old.
            if (OwnerScheduledPassiveSession || !DesktopIsExclusive ||
                !AuthenticatedOemSessionAuthorized || !VehicleConnected ||
                Acknowledgement != WorkflowPassiveAcknowledgement ||
                ConfirmedAt == default || ConfirmedAt > now + TimeSpan.FromMinutes(1) ||
                now - ConfirmedAt > TimeSpan.FromHours(2))
            {
                throw new InvalidOperationException(
                    "Passive workflow capture requires a current user-requested run, exclusive desktop and connected authenticated Health Check session.");
            }
            return;
        }
        if (OwnerScheduledPassiveSession)
        {
            // The window must end after both now and ConfirmedAt and span at most 24 hours from
            // confirmation, e.g. confirmed 08:00 allows an end of 08:00 the next day at the
            // latest.
            if (!DesktopIsExclusive || !AuthenticatedOemSessionAuthorized || !VehicleConnected ||
                Acknowledgement != ScheduledPassiveAcknowledgement ||
                ConfirmedAt == default || ConfirmedAt > now + TimeSpan.FromMinutes(1) ||
                ScheduledSessionEndsAt is not { } endsAt || endsAt <= now || endsAt <= ConfirmedAt ||
                endsAt - ConfirmedAt > TimeSpan.FromHours(24))
            {
                throw new InvalidOperationException(
                    "Scheduled passive diagnostics require an owner-authorized session window, exclusive desktop, authorized OEM session, and connected vehicle.");
            }
            return;
        }
        // Supervised mode needs every physical-state flag plus the exact read-only
        // acknowledgement; freshness is checked separately below.
        if (!DesktopIsExclusive || !OperatorIsSupervising || !AuthenticatedOemSessionAuthorized || !VehicleConnected ||
            !IgnitionOn || !EngineOrReadyOff ||
            !string.Equals(Acknowledgement, RequiredAcknowledgement, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The real-GTS pilot requires exclusive desktop ownership, active operator supervision, an authorized OEM session, a connected vehicle, and owner-confirmed IG ON / Engine-READY OFF.");
        }
        // A default timestamp counts as unconfirmed; one minute of future skew is tolerated, and
        // anything older than 15 minutes is stale.
        if (ConfirmedAt == default || ConfirmedAt > now + TimeSpan.FromMinutes(1) ||
            now - ConfirmedAt > TimeSpan.FromMinutes(15))
        {
            throw new InvalidOperationException("The supervised vehicle-state confirmation must be current (within 15 minutes).");
        }
    }

    /// <summary>Separately enforces clear write authorization; read-only use is ignored here.</summary>
    public void ThrowIfRobClearInvalid()
    {
        // Passive flags are checked first so a passive run cannot carry clear authorization even
        // when the clear flag and acknowledgement are both set.
        if (OwnerScheduledPassiveSession || UserRequestedPassiveWorkflow)
            throw new InvalidOperationException("A passive session cannot authorize RoB clear.");
        if (!RobClearAuthorized || !string.Equals(
            RobClearAcknowledgement, RequiredRobClearAcknowledgement, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "RoB clear requires the separate explicit owner write authorization; the read-only acknowledgement never implies it.");
        }
    }
}

/// <summary>
/// One declarative read-only module-report definition. It wraps the existing provider-neutral
/// module selection/resume protocol rather than introducing a competing GTS workflow model.
/// </summary>
public sealed record GtsModuleSnapshotPilotDefinition
{
    public ModuleSnapshotWorkflowDefinition ModuleSnapshot { get; init; } = new();

    /// <summary>
    /// Owner request for the future fixed "clear all DTCs including RoB" action. This field
    /// cannot execute, authorize, or imply that action; it only records the precise scope.
    /// </summary>
    public bool RobClearRequested { get; init; }

    /// <summary>
    /// Returns false with a reason rather than throwing for an unsupported workflow; only a null
    /// workflow throws.
    /// </summary>
    public static bool TryCreate(CustomWorkflow workflow, out GtsModuleSnapshotPilotDefinition? definition, out string reason,
        bool robClearRequested = false)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // Normalizes the caller's workflow in place before the step checks, so the caller sees the
        // change.
        workflow.Normalize();
        definition = null;
        reason = string.Empty;
        // Step order matters: Health Check must come first and the module step second, with
        // nothing else.
        if (workflow.Steps.Count != 2 ||
            workflow.Steps[0].Kind != WorkflowStepKind.HealthCheck ||
            workflow.Steps[1].Kind != WorkflowStepKind.ModuleLiveData)
        {
            reason = "The supervised pilot requires exactly Health Check -> Module Snapshot.";
            return false;
        }
        // Delegates selection and resume rules to the shared module snapshot definition; its
        // failure reason is passed through unchanged.
        if (!ModuleSnapshotWorkflowDefinition.TryCreate(workflow, out var snapshot, out reason) || snapshot is null) return false;
        if (snapshot.Selections.Count != 1)
        {
            reason = "The supervised pilot permits exactly one selected controller.";
            return false;
        }
        // The single selection must have ordinary freeze-frame capture turned off.
        if (snapshot.Selections[0].CaptureOrdinaryFreezeFrame)
        {
            reason = "Ordinary FFD has no supervised pilot contract yet and must remain off.";
            return false;
        }
        // RobClearRequested is recorded as given and is not checked here; clear authorization
        // comes only from ThrowIfRobClearInvalid.
        definition = new GtsModuleSnapshotPilotDefinition
        {
            ModuleSnapshot = snapshot,
            RobClearRequested = robClearRequested
        };
        return true;
    }
}

/// <summary>
/// Record value equality is what the navigation uses to detect a lost binding, so every field must
/// match: process id, start time, window handle and process name.
/// </summary>
public sealed record GtsModuleSnapshotPilotWindowBinding
{
    public int ProcessId { get; init; }
    public DateTime ProcessStartedAtUtc { get; init; }
    public long NativeWindowHandle { get; init; }
    public string ProcessName { get; init; } = string.Empty;
}
