/*
 * Checks a deserialized exploration run record and collects every problem it finds as a coded
 * issue with a JSON-style path, such as "$.controllers[3].name", instead of stopping at the first
 * failure. Validate calls the section checks in a fixed order. The early checks return ID sets
 * (valid controller IDs, DTC record IDs and artifact receipt IDs), and later checks resolve
 * cross-references against those sets. Safety evidence is replayed through ExplorationIntentPolicy
 * and GtsRobActionPolicy, and every path is checked as a string through
 * ExplorationLocalPathPolicy. Nearly all issues are errors; only the VIN letter case and the two
 * Health Check count comparisons produce warnings.
 */
using System.Text.RegularExpressions;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Validates the capability and safety contract of an exploration run without
/// consulting UI handles, raw JSON backup state, or filesystem existence.
/// </summary>
public sealed class ExplorationRunValidator
{
    /// <summary>
    /// Lists the surfaces a Completed run must account for in its completeness ledger. Each one
    /// needs at least one entry whose state is neither Unknown nor InProgress. ValidateCompleteness
    /// walks this list only when the run status is Completed. Adding a surface here makes every
    /// existing completed record that lacks such an entry fail with COMPLETENESS_SURFACE_MISSING.
    /// </summary>
    private static readonly ExplorationSurface[] RequiredCompletedSurfaces =
    [
        ExplorationSurface.VehicleIdentity,
        ExplorationSurface.HealthCheck,
        ExplorationSurface.ControllerInventory,
        ExplorationSurface.ControllerDtc,
        ExplorationSurface.ControllerMonitors,
        ExplorationSurface.OrdinaryFreezeFrame,
        ExplorationSurface.LiveData,
        ExplorationSurface.Rob,
        ExplorationSurface.CanBusCheck,
        ExplorationSurface.VehicleControlHistory,
        ExplorationSurface.StoredData,
        ExplorationSurface.ArtifactReceipts,
        ExplorationSurface.SafetyEvidence,
        ExplorationSurface.Report
    ];

    /// <summary>
    /// Only ValidateSafetyEvidence uses this policy, to re-evaluate actions whose rule ID
    /// GtsRobActionPolicy does not claim. It is the only instance state, which is why that method
    /// alone is not static.
    /// </summary>
    private readonly ExplorationIntentPolicy _intentPolicy;

    public ExplorationRunValidator(ExplorationIntentPolicy? intentPolicy = null)
    {
        // When no policy is supplied, a default one is built from a null argument, so the field is
        // never null.
        _intentPolicy = intentPolicy ?? new ExplorationIntentPolicy(null);
    }

    /// <summary>
    /// This is the public entry point. A null run yields a result holding only RUN_NULL. Otherwise
    /// every section check runs even after earlier ones fail, so one call reports all problems, in
    /// the order the checks are called.
    /// </summary>
    public ExplorationValidationResult Validate(ExplorationRun? run)
    {
        var issues = new List<ExplorationValidationIssue>();
        if (run == null)
        {
            Error(issues, "RUN_NULL", "$", "Exploration run is required.");
            return new ExplorationValidationResult(issues);
        }

        ValidateIdentityAndTiming(run, issues);
        ValidateProvenance(run, issues);
        ValidateVehicle(run, issues);
        ValidateSession(run, issues);
        ValidateHealthCheck(run, issues);
        // The order of the calls below matters because sets flow forward. Controller IDs must
        // exist before anything checks a controller reference, and DTC IDs must exist before
        // freeze frames, RoB records and artifacts are checked. Artifact IDs must exist before
        // artifact references and safety evidence are checked. The sets never contain blank or
        // empty IDs, so a reference to a blank ID never resolves.
        var controllerIds = ValidateControllers(run, issues);
        var dtcIds = ValidateDtcs(run, controllerIds, issues);
        ValidateMonitors(run, controllerIds, issues);
        ValidateFreezeFrames(run, controllerIds, dtcIds, issues);
        ValidateLiveData(run, controllerIds, issues);
        ValidateRob(run, controllerIds, dtcIds, issues);
        ValidateCan(run, controllerIds, issues);
        ValidateVehicleControlHistory(run, controllerIds, issues);
        ValidateStoredData(run, controllerIds, issues);
        var artifactIds = ValidateArtifacts(run, controllerIds, dtcIds, issues);
        ValidateArtifactReferences(run, artifactIds, issues);
        // The completeness ledger checks run after every collection has been validated, because
        // they compare ledger entries with the stored records and counts.
        ValidateCompleteness(run, controllerIds, issues);
        ValidateLiveDataCompleteness(run, issues);
        ValidateDtcCountReconciliation(run, issues);
        ValidateSafetyEvidence(run, artifactIds, issues);
        ValidateRedactionAndPaths(run, issues);

        return new ExplorationValidationResult(issues);
    }

    private static void ValidateIdentityAndTiming(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // The schema name comparison is ordinal, so a name that differs only in letter case is
        // still rejected.
        if (!string.Equals(run.Schema, "autoemate.vehicle-exploration", StringComparison.Ordinal))
        {
            Error(issues, "SCHEMA_NAME", "$.schema", "Schema must be 'autoemate.vehicle-exploration'.");
        }

        // Any version other than 1, whether higher or lower, is an error. The message tells
        // callers to migrate the record rather than read an unknown layout as version 1.
        if (run.SchemaVersion != 1)
        {
            Error(
                issues,
                "SCHEMA_VERSION_UNSUPPORTED",
                "$.schemaVersion",
                $"Schema version {run.SchemaVersion} is unsupported; expected 1. " +
                "Migrate explicitly instead of reinterpreting the record.");
        }

        if (run.RunId == Guid.Empty)
        {
            Error(issues, "RUN_ID", "$.runId", "Run ID must not be empty.");
        }

        if (run.StartedAt == default)
        {
            Error(issues, "RUN_STARTED_AT", "$.startedAt", "Run start time is required.");
        }

        // A null completion time skips the order check, so an unfinished run passes here. The next
        // check catches a Completed run that has no completion time.
        if (run.CompletedAt is { } completedAt && completedAt < run.StartedAt)
        {
            Error(issues, "RUN_TIME_ORDER", "$.completedAt", "Run completion cannot precede its start.");
        }

        if (run.Status == ExplorationRunStatus.Completed && run.CompletedAt == null)
        {
            Error(issues, "RUN_COMPLETION_TIME", "$.completedAt", "A completed run requires a completion time.");
        }
    }

    private static void ValidateProvenance(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (run.Provenance.Source == ExplorationSource.Unknown)
        {
            Error(issues, "PROVENANCE_SOURCE", "$.provenance.source", "Capture source must be explicit.");
        }

        if (string.IsNullOrWhiteSpace(run.Provenance.AdapterName))
        {
            Error(issues, "PROVENANCE_ADAPTER", "$.provenance.adapterName", "Adapter name is required.");
        }

        // A run not marked local-only is rejected outright, because the record carries the full
        // VIN that ValidateVehicle requires.
        if (!run.Provenance.IsLocalOnly)
        {
            Error(
                issues,
                "PROVENANCE_LOCAL_ONLY",
                "$.provenance.isLocalOnly",
                "Vehicle exploration evidence containing a full VIN must remain local-only.");
        }

        // A blank root is not reported here. Instead, ValidateLocalPath reports
        // EVIDENCE_ROOT_REQUIRED once for each path it checks. A non-blank root is only screened
        // for URI, UNC and traversal syntax; whether artifact paths stay inside it is checked
        // later.
        if (!string.IsNullOrWhiteSpace(run.Provenance.EvidenceRootPath) &&
            (ExplorationLocalPathPolicy.IsNetworkOrUriPath(run.Provenance.EvidenceRootPath) ||
             ExplorationLocalPathPolicy.ContainsParentTraversal(run.Provenance.EvidenceRootPath)))
        {
            Error(
                issues,
                "EVIDENCE_ROOT_UNSAFE",
                "$.provenance.evidenceRootPath",
                "Evidence root must be a local filesystem directory without URI, UNC, or traversal syntax.");
        }

        ValidateNoPersonalFieldKeys(run.Provenance.SourceFields, "$.provenance.sourceFields", issues);

        // The "is ... or ..." pattern binds tighter than &&, so this reads as "source is either
        // GTS kind, and the session is not authenticated". AuthenticatedOemSession is compared
        // with true, so a null value fails the same way false does. Other sources need no OEM
        // session.
        if (run.Provenance.Source is ExplorationSource.LiveGts or ExplorationSource.OfflineGtsBackup &&
            run.Session.AuthenticatedOemSession != true)
        {
            Error(
                issues,
                "OEM_SESSION_AUTH",
                "$.session.authenticatedOemSession",
                "GTS provenance requires an authenticated OEM session; authentication cannot be bypassed.");
        }
    }

    private static void ValidateVehicle(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // The VIN is trimmed before it is checked, so surrounding whitespace is tolerated. A null
        // VIN becomes empty and fails the length test.
        var vin = run.Vehicle.FullVin?.Trim() ?? string.Empty;
        if (!IsFullVin(vin))
        {
            Error(
                issues,
                "VIN_FULL",
                "$.vehicle.fullVin",
                "A complete 17-character VIN using valid VIN characters is required in the local artifact.");
        }

        // IsFullVin accepts lowercase letters, so a lowercase but otherwise valid VIN avoids
        // VIN_FULL and only draws this warning.
        if (vin.Any(char.IsLower))
        {
            Warning(issues, "VIN_CASE", "$.vehicle.fullVin", "VIN should be stored in canonical uppercase form.");
        }

        // A missing reading passes, and both bounds are inclusive: exactly 0 or 100 is accepted.
        if (run.Vehicle.VoltageVolts is < 0 or > 100)
        {
            Error(issues, "VEHICLE_VOLTAGE", "$.vehicle.voltageVolts", "Vehicle voltage is outside a plausible range.");
        }

        // A null mileage passes; only a present negative value is an error.
        if (run.Vehicle.Mileage is < 0)
        {
            Error(issues, "VEHICLE_MILEAGE", "$.vehicle.mileage", "Mileage cannot be negative.");
        }

        ValidateNoPersonalFieldKeys(run.Vehicle.SourceFields, "$.vehicle.sourceFields", issues);
    }

    private static void ValidateSession(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (run.Session.SessionId == Guid.Empty)
        {
            Error(issues, "SESSION_ID", "$.session.sessionId", "Session ID must not be empty.");
        }

        if (run.Session.ConnectedAt == default)
        {
            Error(issues, "SESSION_CONNECTED_AT", "$.session.connectedAt", "Connected time is required.");
        }

        if (run.Session.DisconnectedAt is { } disconnectedAt && disconnectedAt < run.Session.ConnectedAt)
        {
            Error(issues, "SESSION_TIME_ORDER", "$.session.disconnectedAt", "Disconnected time cannot precede connected time.");
        }

        // This is checked only when a target is set. The window is inclusive, so exactly 7 or 8
        // minutes passes, while 6:59 or 8:01 fails.
        if (run.Session.PassiveKeepAliveTarget is { } keepAlive &&
            (keepAlive < TimeSpan.FromMinutes(7) || keepAlive > TimeSpan.FromMinutes(8)))
        {
            Error(issues, "KEEPALIVE_TARGET", "$.session.passiveKeepAliveTarget", "Configured passive keepalive target must be between 7 and 8 minutes.");
        }

        // Activity IDs must be unique within the session. ValidateGuid reports a repeat as
        // VEHICLE_ACTIVITY_ID_DUPLICATE.
        var activityIds = new HashSet<Guid>();
        for (var index = 0; index < run.Session.VehicleActivity.Count; index++)
        {
            var activity = run.Session.VehicleActivity[index];
            var path = $"$.session.vehicleActivity[{index}]";
            ValidateGuid(activity.ActivityId, activityIds, "VEHICLE_ACTIVITY_ID", $"{path}.activityId", issues);
            // A missing time is reported on its own; only a set time is compared with the session
            // window, and both ends of that window are inclusive. With no disconnect time only the
            // lower bound applies, so an open session accepts any later activity.
            if (activity.OccurredAt == default)
            {
                Error(issues, "VEHICLE_ACTIVITY_TIME", $"{path}.occurredAt", "Activity time is required.");
            }
            else if (activity.OccurredAt < run.Session.ConnectedAt ||
                     run.Session.DisconnectedAt is { } sessionDisconnectedAt && activity.OccurredAt > sessionDisconnectedAt)
            {
                Error(issues, "VEHICLE_ACTIVITY_SESSION_TIME", $"{path}.occurredAt", "Activity time must fall within the connected vehicle session.");
            }

            if (string.IsNullOrWhiteSpace(activity.Description))
            {
                Error(issues, "VEHICLE_ACTIVITY_DESCRIPTION", $"{path}.description", "Activity description is required.");
            }

            // Any activity flagged as changing vehicle state is an error, whatever its kind,
            // because the record describes read-only exploration.
            if (activity.ChangedVehicleState)
            {
                Error(issues, "VEHICLE_STATE_WRITE", $"{path}.changedVehicleState", "Read-only exploration cannot record a vehicle-state-changing activity.");
            }
        }

        ValidateNoPersonalFieldKeys(run.Session.SourceFields, "$.session.sourceFields", issues);
    }

    private static void ValidateHealthCheck(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Health Check data is optional while a run is unfinished, and missing data is an error
        // only for a Completed run. With no object present, the remaining checks are skipped.
        if (run.HealthCheck == null)
        {
            if (run.Status == ExplorationRunStatus.Completed)
            {
                Error(issues, "HEALTH_CHECK_REQUIRED", "$.healthCheck", "A completed run requires Health Check data.");
            }

            return;
        }

        if (run.HealthCheck.CompletedAt is { } completedAt && completedAt < run.HealthCheck.StartedAt)
        {
            Error(issues, "HEALTH_CHECK_TIME_ORDER", "$.healthCheck.completedAt", "Health Check completion cannot precede its start.");
        }

        // Null counts pass; only negative ones are reported.
        ValidateOptionalCount(run.HealthCheck.DisplayedControllerCount, "$.healthCheck.displayedControllerCount", issues);
        ValidateOptionalCount(run.HealthCheck.CapturedControllerCount, "$.healthCheck.capturedControllerCount", issues);
        ValidateOptionalCount(run.HealthCheck.DisplayedDtcCount, "$.healthCheck.displayedDtcCount", issues);
        ValidateOptionalCount(run.HealthCheck.CapturedDtcCount, "$.healthCheck.capturedDtcCount", issues);
        ValidateNoPersonalFieldKeys(run.HealthCheck.SummaryFields, "$.healthCheck.summaryFields", issues);

        // Captured counts are compared with the record's own collections, and a disagreement is
        // only a warning. For example, a Health Check claiming 12 controllers against 11
        // controller records gives HEALTH_CHECK_CONTROLLER_COUNT. Displayed counts are not
        // compared here; per-controller displayed DTC counts are handled by
        // ValidateDtcCountReconciliation.
        if (run.HealthCheck.CapturedControllerCount is { } capturedControllerCount &&
            capturedControllerCount != run.Controllers.Count)
        {
            Warning(
                issues,
                "HEALTH_CHECK_CONTROLLER_COUNT",
                "$.healthCheck.capturedControllerCount",
                $"Health Check says {capturedControllerCount} controllers were captured, but the record contains {run.Controllers.Count}.");
        }

        if (run.HealthCheck.CapturedDtcCount is { } capturedDtcCount &&
            capturedDtcCount != run.DiagnosticTroubleCodes.Count)
        {
            Warning(
                issues,
                "HEALTH_CHECK_DTC_COUNT",
                "$.healthCheck.capturedDtcCount",
                $"Health Check says {capturedDtcCount} DTCs were captured, but the record contains {run.DiagnosticTroubleCodes.Count}.");
        }
    }

    /// <summary>
    /// Builds the set of controller IDs that later checks resolve references against. Blank IDs are
    /// reported and left out of the set. A duplicate is reported at every repeat, while the first
    /// occurrence stays in the set.
    /// </summary>
    private static HashSet<string> ValidateControllers(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // IDs are compared ordinally, so "Ecu1" and "ecu1" are different controllers.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < run.Controllers.Count; index++)
        {
            var controller = run.Controllers[index];
            var path = $"$.controllers[{index}]";
            if (string.IsNullOrWhiteSpace(controller.ControllerId))
            {
                Error(issues, "CONTROLLER_ID", $"{path}.controllerId", "Controller ID is required.");
            }
            else if (!ids.Add(controller.ControllerId))
            {
                Error(issues, "CONTROLLER_ID_DUPLICATE", $"{path}.controllerId", "Controller ID must be unique within the run.");
            }

            if (string.IsNullOrWhiteSpace(controller.Name))
            {
                Error(issues, "CONTROLLER_NAME", $"{path}.name", "Controller name is required.");
            }

            ValidateOptionalCount(controller.DisplayedRobCount, $"{path}.displayedRobCount", issues);
            ValidateOptionalCount(controller.DisplayedDtcCount, $"{path}.displayedDtcCount", issues);
            ValidateNoPersonalFieldKeys(controller.RawFields, $"{path}.rawFields", issues);
        }

        return ids;
    }

    /// <summary>
    /// Every DTC must name a known controller, and a blank ID is not allowed; this is stricter than
    /// the optional references on CAN statuses, VCH records, stored data, artifacts and
    /// completeness entries. The returned non-empty, first-seen record IDs are what freeze frames,
    /// RoB records and artifacts link to.
    /// </summary>
    private static HashSet<Guid> ValidateDtcs(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        var ids = new HashSet<Guid>();
        for (var index = 0; index < run.DiagnosticTroubleCodes.Count; index++)
        {
            var dtc = run.DiagnosticTroubleCodes[index];
            var path = $"$.diagnosticTroubleCodes[{index}]";
            ValidateGuid(dtc.DtcRecordId, ids, "DTC_ID", $"{path}.dtcRecordId", issues);
            ValidateControllerReference(dtc.ControllerId, controllerIds, $"{path}.controllerId", issues);
            if (string.IsNullOrWhiteSpace(dtc.Code))
            {
                Error(issues, "DTC_CODE", $"{path}.code", "DTC code is required.");
            }

            if (dtc.ObservedAt == default)
            {
                Error(issues, "DTC_OBSERVED_AT", $"{path}.observedAt", "DTC observation time is required.");
            }

            ValidateNoPersonalFieldKeys(dtc.RawFields, $"{path}.rawFields", issues);
        }

        return ids;
    }

    private static void ValidateMonitors(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Monitor record IDs are checked for emptiness and uniqueness, but the set is not returned
        // because no other check links to monitors.
        var ids = new HashSet<Guid>();
        for (var index = 0; index < run.Monitors.Count; index++)
        {
            var monitor = run.Monitors[index];
            var path = $"$.monitors[{index}]";
            ValidateGuid(monitor.MonitorRecordId, ids, "MONITOR_ID", $"{path}.monitorRecordId", issues);
            ValidateControllerReference(monitor.ControllerId, controllerIds, $"{path}.controllerId", issues);
            if (string.IsNullOrWhiteSpace(monitor.Name))
            {
                Error(issues, "MONITOR_NAME", $"{path}.name", "Monitor name is required.");
            }

            ValidateNoPersonalFieldKeys(monitor.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateFreezeFrames(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        IReadOnlySet<Guid> dtcIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        var ids = new HashSet<Guid>();
        for (var index = 0; index < run.FreezeFrames.Count; index++)
        {
            var freezeFrame = run.FreezeFrames[index];
            var path = $"$.freezeFrames[{index}]";
            ValidateGuid(freezeFrame.FreezeFrameId, ids, "FFD_ID", $"{path}.freezeFrameId", issues);
            ValidateControllerReference(freezeFrame.ControllerId, controllerIds, $"{path}.controllerId", issues);
            // A DTC link is optional. An unknown ID is reported and the association check is
            // skipped. Otherwise the ID is in dtcIds, which holds only IDs taken from the DTC
            // list, so First below always finds the record.
            if (freezeFrame.DtcRecordId is { } linkedDtcId && !dtcIds.Contains(linkedDtcId))
            {
                Error(issues, "FFD_DTC_REFERENCE", $"{path}.dtcRecordId", "Freeze frame references an unknown DTC record.");
            }
            else if (freezeFrame.DtcRecordId is { } associatedDtcId)
            {
                var linkedDtc = run.DiagnosticTroubleCodes.First(dtc => dtc.DtcRecordId == associatedDtcId);
                // The controller must match exactly (ordinal comparison), while the code match
                // ignores case. So a code of "p0420" links to a "P0420" record, but a controller
                // "ecu1" does not match "ECU1".
                if (!string.Equals(linkedDtc.ControllerId, freezeFrame.ControllerId, StringComparison.Ordinal) ||
                    !string.Equals(linkedDtc.Code, freezeFrame.DtcCode, StringComparison.OrdinalIgnoreCase))
                {
                    Error(issues, "FFD_DTC_ASSOCIATION", $"{path}.dtcRecordId", "Freeze frame controller and DTC code must match the linked DTC record.");
                }
            }

            // The code is required even when no DTC record is linked, so an unlinked freeze frame
            // still names its code.
            if (string.IsNullOrWhiteSpace(freezeFrame.DtcCode))
            {
                Error(issues, "FFD_DTC_CODE", $"{path}.dtcCode", "Ordinary freeze frame must retain its DTC code.");
            }

            // Only the order of the two times is checked. Unlike live-data captures, default times
            // are not reported here, so a frame whose two times are both default passes.
            if (freezeFrame.CaptureCompletedAt < freezeFrame.CaptureStartedAt)
            {
                Error(issues, "FFD_TIME_ORDER", $"{path}.captureCompletedAt", "Freeze-frame capture cannot end before it starts.");
            }

            for (var parameterIndex = 0; parameterIndex < freezeFrame.Parameters.Count; parameterIndex++)
            {
                var parameter = freezeFrame.Parameters[parameterIndex];
                if (string.IsNullOrWhiteSpace(parameter.Name))
                {
                    Error(issues, "FFD_PARAMETER_NAME", $"{path}.parameters[{parameterIndex}].name", "Freeze-frame parameter name is required.");
                }

                ValidateNoPersonalFieldKeys(parameter.RawFields, $"{path}.parameters[{parameterIndex}].rawFields", issues);
            }

            ValidateNoPersonalFieldKeys(freezeFrame.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateLiveData(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Capture IDs and observation IDs each use one set for the whole run, so an observation ID
        // must be unique across all captures, not just within its own capture.
        var captureIds = new HashSet<Guid>();
        var observationIds = new HashSet<Guid>();
        for (var captureIndex = 0; captureIndex < run.LiveDataCaptures.Count; captureIndex++)
        {
            var capture = run.LiveDataCaptures[captureIndex];
            var path = $"$.liveDataCaptures[{captureIndex}]";
            // Row/column pairs are tracked separately for each capture, so the same pair may
            // appear once in each capture.
            var stableIdentities = new HashSet<(int RowIndex, int ValueColumnIndex)>();
            ValidateGuid(capture.CaptureId, captureIds, "LIVE_CAPTURE_ID", $"{path}.captureId", issues);
            ValidateControllerReference(capture.ControllerId, controllerIds, $"{path}.controllerId", issues);
            // Missing times are reported together under the capture path. The order check that
            // follows still runs and can add a second error.
            if (capture.CaptureStartedAt == default || capture.CaptureCompletedAt == default)
            {
                Error(issues, "LIVE_CAPTURE_TIME_REQUIRED", path, "Live-data capture start and completion times are required.");
            }

            if (capture.CaptureCompletedAt < capture.CaptureStartedAt)
            {
                Error(issues, "LIVE_TIME_ORDER", $"{path}.captureCompletedAt", "Live-data capture cannot end before it starts.");
            }

            // Valid layouts have 1 to 4 columns inclusive. The value-column check below uses this
            // same count, so a bad layout count can also make observations fail LIVE_VALUE_COLUMN.
            if (capture.LayoutColumnCount is < 1 or > 4)
            {
                Error(issues, "LIVE_LAYOUT_COLUMNS", $"{path}.layoutColumnCount", "Data List layouts must have one to four value columns.");
            }

            // Data List rows are enumerated rather than read at one instant, so a capture must not
            // claim a synchronized snapshot and must carry a non-blank caveat saying so.
            if (capture.IsSynchronizedSnapshot)
            {
                Error(issues, "LIVE_SYNCHRONIZATION_CLAIM", $"{path}.isSynchronizedSnapshot", "Enumerated Data List rows cannot be represented as a synchronized instant.");
            }

            if (string.IsNullOrWhiteSpace(capture.SynchronizationCaveat))
            {
                Error(issues, "LIVE_SYNCHRONIZATION_CAVEAT", $"{path}.synchronizationCaveat", "Live-data capture must state the non-synchronized observation caveat.");
            }

            for (var observationIndex = 0; observationIndex < capture.Observations.Count; observationIndex++)
            {
                var observation = capture.Observations[observationIndex];
                var observationPath = $"{path}.observations[{observationIndex}]";
                ValidateGuid(observation.ObservationId, observationIds, "LIVE_OBSERVATION_ID", $"{observationPath}.observationId", issues);
                // Each observation must reference a known controller and also carry exactly its
                // capture's controller ID. A wrong but known ID draws only the mismatch error; an
                // unknown ID draws both errors.
                ValidateControllerReference(observation.ControllerId, controllerIds, $"{observationPath}.controllerId", issues);
                if (!string.Equals(observation.ControllerId, capture.ControllerId, StringComparison.Ordinal))
                {
                    Error(issues, "LIVE_CONTROLLER_MISMATCH", $"{observationPath}.controllerId", "Live-data observation must belong to its enclosing capture controller.");
                }

                if (string.IsNullOrWhiteSpace(observation.Parameter))
                {
                    Error(issues, "LIVE_PARAMETER", $"{observationPath}.parameter", "Live-data parameter name is required.");
                }

                // A blank value is an error rather than an empty reading, because a row scrolled
                // off screen would otherwise look captured.
                if (string.IsNullOrWhiteSpace(observation.Value))
                {
                    Error(issues, "LIVE_VALUE_MISSING", $"{observationPath}.value", "A live-data row requires an observed value; an offscreen blank is incomplete evidence.");
                }

                if (observation.ObservedAt == default)
                {
                    Error(issues, "LIVE_OBSERVATION_TIME_REQUIRED", $"{observationPath}.observedAt", "Live-data observation time is required.");
                }

                // The capture interval is inclusive at both ends. A default observation time,
                // already reported above, normally also falls before the capture start and draws
                // this error too.
                if (observation.ObservedAt < capture.CaptureStartedAt || observation.ObservedAt > capture.CaptureCompletedAt)
                {
                    Error(issues, "LIVE_OBSERVATION_TIME", $"{observationPath}.observedAt", "Observation time must fall within its capture interval.");
                }

                // Column indexes are zero-based: with a LayoutColumnCount of 3, indexes 0, 1 and 2
                // pass and 3 fails.
                if (observation.ValueColumnIndex < 0 || observation.ValueColumnIndex >= capture.LayoutColumnCount)
                {
                    Error(issues, "LIVE_VALUE_COLUMN", $"{observationPath}.valueColumnIndex", "Value column index must be zero-based and within the captured layout.");
                }

                // The duplicate test runs only for non-negative rows, and it uses the column index
                // even when that index was out of range. For example, two observations at row 4,
                // column 1 in the same capture give LIVE_STABLE_IDENTITY_DUPLICATE on the second
                // one.
                if (observation.RowIndex < 0)
                {
                    Error(issues, "LIVE_ROW_INDEX", $"{observationPath}.rowIndex", "Live-data row index must be zero-based.");
                }
                else if (!stableIdentities.Add((observation.RowIndex, observation.ValueColumnIndex)))
                {
                    Error(issues, "LIVE_STABLE_IDENTITY_DUPLICATE", observationPath, "A capture cannot count the same row/value-column identity more than once.");
                }

                ValidateNoPersonalFieldKeys(observation.RawFields, $"{observationPath}.rawFields", issues);
            }

            ValidateNoPersonalFieldKeys(capture.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateRob(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        IReadOnlySet<Guid> dtcIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        var ids = new HashSet<Guid>();
        for (var index = 0; index < run.RobRecords.Count; index++)
        {
            var rob = run.RobRecords[index];
            var path = $"$.robRecords[{index}]";
            ValidateGuid(rob.RobRecordId, ids, "ROB_ID", $"{path}.robRecordId", issues);
            ValidateControllerReference(rob.ControllerId, controllerIds, $"{path}.controllerId", issues);
            // Links are handled as for freeze frames: an unknown DTC ID is reported and the
            // association check is skipped, so First below always finds the linked record.
            if (rob.DtcRecordId is { } robDtcId && !dtcIds.Contains(robDtcId))
            {
                Error(issues, "ROB_DTC_REFERENCE", $"{path}.dtcRecordId", "RoB record references an unknown DTC record.");
            }
            else if (rob.DtcRecordId is { } linkedDtcId)
            {
                var linkedDtc = run.DiagnosticTroubleCodes.First(dtc => dtc.DtcRecordId == linkedDtcId);
                // Unlike a freeze frame, a RoB record's DTC code is optional. A null or empty code
                // skips the code comparison, leaving only the controller to match the linked
                // record.
                if (!string.Equals(linkedDtc.ControllerId, rob.ControllerId, StringComparison.Ordinal) ||
                    (!string.IsNullOrEmpty(rob.DtcCode) &&
                     !string.Equals(linkedDtc.Code, rob.DtcCode, StringComparison.OrdinalIgnoreCase)))
                {
                    Error(issues, "ROB_DTC_ASSOCIATION", $"{path}.dtcRecordId", "RoB controller and optional DTC code must match the linked DTC record.");
                }
            }

            // The label must be exactly "RoB" with that casing; "ROB" or "rob" fails.
            if (!string.Equals(rob.SourceLabel, "RoB", StringComparison.Ordinal))
            {
                Error(issues, "ROB_SOURCE_LABEL", $"{path}.sourceLabel", "Preserve the unresolved OEM source label exactly as 'RoB'.");
            }

            // Every RoB record must set IsProvisionalSchema to true under schema version 1.
            if (!rob.IsProvisionalSchema)
            {
                Error(issues, "ROB_SCHEMA_PROVISIONAL", $"{path}.isProvisionalSchema", "Schema version 1 cannot claim a resolved Selrozo RoB detail contract.");
            }

            ValidateNoPersonalFieldKeys(rob.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateCan(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Bus IDs are compared ordinally and must be unique. A blank ID and a repeated ID share
        // the CAN_BUS_ID code, and a blank ID is never added to the set.
        var busIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < run.CanBuses.Count; index++)
        {
            var bus = run.CanBuses[index];
            var path = $"$.canBuses[{index}]";
            if (string.IsNullOrWhiteSpace(bus.BusId) || !busIds.Add(bus.BusId))
            {
                Error(issues, "CAN_BUS_ID", $"{path}.busId", "CAN bus ID is required and must be unique.");
            }

            if (string.IsNullOrWhiteSpace(bus.Name))
            {
                Error(issues, "CAN_BUS_NAME", $"{path}.name", "CAN bus name is required.");
            }

            for (var statusIndex = 0; statusIndex < bus.Controllers.Count; statusIndex++)
            {
                var status = bus.Controllers[statusIndex];
                var statusPath = $"{path}.controllers[{statusIndex}]";
                // The controller reference is optional here: a null or empty ID skips the check. A
                // whitespace-only ID is still looked up and fails, because blank IDs never enter
                // controllerIds.
                if (status.ControllerId is { Length: > 0 } controllerId &&
                    !controllerIds.Contains(controllerId))
                {
                    Error(issues, "CAN_CONTROLLER_REFERENCE", $"{statusPath}.controllerId", "CAN status references an unknown controller.");
                }

                if (string.IsNullOrWhiteSpace(status.Name))
                {
                    Error(issues, "CAN_CONTROLLER_NAME", $"{statusPath}.name", "CAN controller name is required.");
                }

                ValidateNoPersonalFieldKeys(status.RawFields, $"{statusPath}.rawFields", issues);
            }

            ValidateNoPersonalFieldKeys(bus.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateVehicleControlHistory(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // VCH history IDs follow the shared ValidateGuid rules. Each record's artifact link is
        // checked later, in ValidateArtifactReferences, once artifact IDs are known.
        var ids = new HashSet<Guid>();
        for (var index = 0; index < run.VehicleControlHistory.Count; index++)
        {
            var record = run.VehicleControlHistory[index];
            var path = $"$.vehicleControlHistory[{index}]";
            ValidateGuid(record.HistoryRecordId, ids, "VCH_ID", $"{path}.historyRecordId", issues);
            // This optional reference follows the same rule as CAN statuses: null or empty is
            // skipped, and whitespace fails.
            if (record.ControllerId is { Length: > 0 } controllerId && !controllerIds.Contains(controllerId))
            {
                Error(issues, "VCH_CONTROLLER_REFERENCE", $"{path}.controllerId", "VCH record references an unknown controller.");
            }

            if (string.IsNullOrWhiteSpace(record.Event))
            {
                Error(issues, "VCH_EVENT", $"{path}.event", "VCH event text is required.");
            }

            ValidateNoPersonalFieldKeys(record.RawFields, $"{path}.rawFields", issues);
        }
    }

    private static void ValidateStoredData(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Item IDs are strings compared ordinally. A blank ID and a repeated ID share
        // STORED_DATA_ID, and a blank ID is never added to the set.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < run.StoredData.Count; index++)
        {
            var item = run.StoredData[index];
            var path = $"$.storedData[{index}]";
            if (string.IsNullOrWhiteSpace(item.ItemId) || !ids.Add(item.ItemId))
            {
                Error(issues, "STORED_DATA_ID", $"{path}.itemId", "Stored Data item ID is required and must be unique.");
            }

            if (item.ControllerId is { Length: > 0 } controllerId && !controllerIds.Contains(controllerId))
            {
                Error(issues, "STORED_DATA_CONTROLLER_REFERENCE", $"{path}.controllerId", "Stored Data item references an unknown controller.");
            }

            // Both scope flags must be true. An item from another vehicle or session is rejected,
            // not quietly filtered out.
            if (!item.IsCurrentVehicle || !item.IsCurrentSession)
            {
                Error(issues, "STORED_DATA_SCOPE", path, "Only items attributable to the current vehicle and current session may be persisted.");
            }

            // The trimmed item VIN must itself be a full VIN and must equal the trimmed run VIN,
            // ignoring case. A null run VIN never matches, so every stored item fails when the run
            // has no VIN.
            var itemVin = item.VehicleVin?.Trim() ?? string.Empty;
            if (!IsFullVin(itemVin) ||
                !string.Equals(itemVin, run.Vehicle.FullVin?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Error(issues, "STORED_DATA_VIN_SCOPE", $"{path}.vehicleVin", "Stored Data must retain and exactly match the current run VIN before it can be persisted.");
            }

            // Category, name, memo and data type are joined with single spaces and tested as one
            // string, so a marker in any of the four fields flags the item. Null fields contribute
            // empty text.
            if (ContainsPersonalInformationMarker($"{item.Category} {item.Name} {item.Memo} {item.DataType}"))
            {
                Error(issues, "STORED_DATA_PERSONAL_INFORMATION", path, "Personal Information/Privacy data must be skipped by policy, not captured.");
            }

            // Both the value map and the raw-field map go through the personal-field screen.
            ValidateNoPersonalFieldKeys(item.Values, $"{path}.values", issues);
            ValidateNoPersonalFieldKeys(item.RawFields, $"{path}.rawFields", issues);
        }
    }

    /// <summary>
    /// Checks each receipt and returns the non-empty, first-seen receipt IDs.
    /// ValidateArtifactReferences and the reviewed-save checks resolve against this set.
    /// </summary>
    private static HashSet<Guid> ValidateArtifacts(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        IReadOnlySet<Guid> dtcIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        var ids = new HashSet<Guid>();
        // Path keys are compared case-insensitively, so two receipts whose paths differ only in
        // letter case count as the same file.
        var localPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < run.ArtifactReceipts.Count; index++)
        {
            var receipt = run.ArtifactReceipts[index];
            var path = $"$.artifactReceipts[{index}]";
            ValidateGuid(receipt.ArtifactReceiptId, ids, "ARTIFACT_ID", $"{path}.artifactReceiptId", issues);
            if (receipt.Kind == ExplorationArtifactKind.Unknown)
            {
                Error(issues, "ARTIFACT_KIND", $"{path}.kind", "Artifact kind must be explicit.");
            }

            if (receipt.Producer == ExplorationArtifactProducer.Unspecified)
            {
                Error(issues, "ARTIFACT_PRODUCER", $"{path}.producer", "Artifact producer must be explicit.");
            }

            ValidateLocalPath(receipt.LocalPath, $"{path}.localPath", run.Provenance.EvidenceRootPath, issues);
            // ValidateLocalPath already reports a blank path, so blanks are kept out of the
            // duplicate test and are not also reported as duplicates of each other. On Windows,
            // NormalizeLocalPathKey resolves "shots\a.png" under the root "C:\ev" to the same key
            // as "C:\ev\shots\a.png", so the second of the two is a duplicate.
            if (!string.IsNullOrWhiteSpace(receipt.LocalPath) &&
                !localPaths.Add(NormalizeLocalPathKey(run.Provenance.EvidenceRootPath, receipt.LocalPath)))
            {
                Error(issues, "ARTIFACT_PATH_DUPLICATE", $"{path}.localPath", "Each artifact receipt must identify a unique local path; stale-path reuse is not valid evidence.");
            }

            if (receipt.CreatedAt == default)
            {
                Error(issues, "ARTIFACT_CREATED_AT", $"{path}.createdAt", "Artifact creation time is required.");
            }

            // Size is optional here, and only a present negative value is an error.
            // ValidateReviewedSaveReceipts later requires a positive size for any receipt that
            // proves a save.
            if (receipt.SizeBytes is < 0)
            {
                Error(issues, "ARTIFACT_SIZE", $"{path}.sizeBytes", "Artifact size cannot be negative.");
            }

            // A hash is optional, but any non-empty value, even whitespace, must be exactly 64 hex
            // digits of either case.
            if (receipt.Sha256 is { Length: > 0 } hash && !IsSha256(hash))
            {
                Error(issues, "ARTIFACT_SHA256", $"{path}.sha256", "SHA-256 must be 64 hexadecimal characters.");
            }

            if (receipt.ControllerId is { Length: > 0 } controllerId && !controllerIds.Contains(controllerId))
            {
                Error(issues, "ARTIFACT_CONTROLLER_REFERENCE", $"{path}.controllerId", "Artifact references an unknown controller.");
            }

            if (receipt.DtcRecordId is { } linkedDtcId && !dtcIds.Contains(linkedDtcId))
            {
                Error(issues, "ARTIFACT_DTC_REFERENCE", $"{path}.dtcRecordId", "Artifact references an unknown DTC record.");
            }

            ValidateNoPersonalFieldKeys(receipt.Metadata, $"{path}.metadata", issues);
        }

        return ids;
    }

    /// <summary>
    /// This runs after ValidateArtifacts so that links resolve against receipt IDs that passed the
    /// empty-ID check. Health Check links are a list in which every entry must resolve, while VCH
    /// and Stored Data records each hold one optional link that is checked only when present.
    /// </summary>
    private static void ValidateArtifactReferences(
        ExplorationRun run,
        IReadOnlySet<Guid> artifactIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (run.HealthCheck is not null)
        {
            for (var index = 0; index < run.HealthCheck.ArtifactReceiptIds.Count; index++)
            {
                if (!artifactIds.Contains(run.HealthCheck.ArtifactReceiptIds[index]))
                {
                    Error(issues, "HEALTH_CHECK_ARTIFACT_REFERENCE", $"$.healthCheck.artifactReceiptIds[{index}]", "Health Check references an unknown artifact receipt.");
                }
            }
        }

        for (var index = 0; index < run.VehicleControlHistory.Count; index++)
        {
            if (run.VehicleControlHistory[index].ArtifactReceiptId is { } artifactId && !artifactIds.Contains(artifactId))
            {
                Error(issues, "VCH_ARTIFACT_REFERENCE", $"$.vehicleControlHistory[{index}].artifactReceiptId", "VCH record references an unknown artifact receipt.");
            }
        }

        for (var index = 0; index < run.StoredData.Count; index++)
        {
            if (run.StoredData[index].ArtifactReceiptId is { } artifactId && !artifactIds.Contains(artifactId))
            {
                Error(issues, "STORED_DATA_ARTIFACT_REFERENCE", $"$.storedData[{index}].artifactReceiptId", "Stored Data record references an unknown artifact receipt.");
            }
        }
    }

    private static void ValidateCompleteness(
        ExplorationRun run,
        IReadOnlySet<string> controllerIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Completeness entry IDs follow the shared ValidateGuid rules.
        var completenessIds = new HashSet<Guid>();
        for (var index = 0; index < run.Completeness.Count; index++)
        {
            var entry = run.Completeness[index];
            var path = $"$.completeness[{index}]";
            ValidateGuid(entry.CompletenessEntryId, completenessIds, "COMPLETENESS_ID", $"{path}.completenessEntryId", issues);
            if (string.IsNullOrWhiteSpace(entry.ScopeKey))
            {
                Error(issues, "COMPLETENESS_SCOPE", $"{path}.scopeKey", "Completeness scope key is required.");
            }

            if (entry.ControllerId is { Length: > 0 } controllerId && !controllerIds.Contains(controllerId))
            {
                Error(issues, "COMPLETENESS_CONTROLLER_REFERENCE", $"{path}.controllerId", "Completeness entry references an unknown controller.");
            }

            ValidateOptionalCount(entry.ExpectedItemCount, $"{path}.expectedItemCount", issues);
            ValidateOptionalCount(entry.CapturedItemCount, $"{path}.capturedItemCount", issues);
            if (entry.CompletedAt is { } completedAt && completedAt < entry.AttemptedAt)
            {
                Error(issues, "COMPLETENESS_TIME_ORDER", $"{path}.completedAt", "Completeness completion cannot precede its attempt.");
            }

            // A count mismatch is judged only when both counts are present; a null on either side
            // skips this block.
            if (entry.ExpectedItemCount is { } expected &&
                entry.CapturedItemCount is { } captured &&
                expected != captured)
            {
                // The controller is looked up only for a ControllerDtc entry with a non-empty
                // controller ID. For any other entry countController stays null, the
                // reconciliation below is false, and a Complete state with a mismatch is always
                // rejected.
                var countController = entry.Surface == ExplorationSurface.ControllerDtc &&
                                       entry.ControllerId is { Length: > 0 } countControllerId
                    ? run.Controllers.FirstOrDefault(controller => string.Equals(controller.ControllerId, countControllerId, StringComparison.Ordinal))
                    : null;
                var countControllerDtcs = countController is null
                    ? Array.Empty<DiagnosticTroubleCodeRecord>()
                    : run.DiagnosticTroubleCodes.Where(dtc => string.Equals(dtc.ControllerId, countController.ControllerId, StringComparison.Ordinal)).ToArray();
                // Three conditions must all hold. The entry's expected count must equal the
                // controller's displayed DTC count, and its captured count must equal the number
                // of DTC records held for that controller. The DTC policy must also classify those
                // records as PermanentOnlySupplement. For example, a controller showing 2 with 3
                // records, an entry of expected 2 and captured 3, and that policy result together
                // let the entry stay Complete.
                var permanentOnlyCountReconciled = countController is not null &&
                    countController.DisplayedDtcCount == expected &&
                    captured == countControllerDtcs.Length &&
                    DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(expected, countControllerDtcs) ==
                        DiagnosticTroubleCodeCountReconciliation.PermanentOnlySupplement;
                // Only a Complete state needs the reconciliation; any other state may carry a
                // mismatch.
                if (entry.State == ExplorationCompletenessState.Complete && !permanentOnlyCountReconciled)
                {
                    Error(
                        issues,
                        "COMPLETENESS_COUNT_HIDDEN",
                        $"{path}.state",
                        "A count mismatch cannot be marked complete unless it is bound to the controller's displayed count and every additional direct enhanced-table DTC is explicitly permanent-only.");
                }

                // A reason is required for every mismatch, whether reconciled or not and whatever
                // the state.
                if (string.IsNullOrWhiteSpace(entry.Reason))
                {
                    Error(issues, "COMPLETENESS_COUNT_REASON", $"{path}.reason", "A count mismatch requires an explicit reason.");
                }
            }
        }

        // The required-surface and per-controller checks below apply only to Completed runs;
        // unfinished runs may have gaps in the ledger.
        if (run.Status != ExplorationRunStatus.Completed)
        {
            return;
        }

        foreach (var surface in RequiredCompletedSurfaces)
        {
            // Any state other than Unknown or InProgress counts as final. A run-wide entry with no
            // controller ID satisfies this check.
            if (!run.Completeness.Any(entry =>
                entry.Surface == surface &&
                entry.State is not (ExplorationCompletenessState.Unknown or ExplorationCompletenessState.InProgress)))
            {
                Error(issues, "COMPLETENESS_SURFACE_MISSING", "$.completeness", $"Completed run must account for {surface}, including unavailable or policy-skipped outcomes.");
            }
        }

        // Every valid controller ID needs its own final DTC, monitor and live-data entry, and
        // run-wide entries do not count. Each missing pair is reported separately, so three
        // controllers that all lack monitor entries give three errors.
        foreach (var controllerId in controllerIds)
        {
            foreach (var surface in new[]
            {
                ExplorationSurface.ControllerDtc,
                ExplorationSurface.ControllerMonitors,
                ExplorationSurface.LiveData
            })
            {
                if (!run.Completeness.Any(entry =>
                    entry.Surface == surface &&
                    string.Equals(entry.ControllerId, controllerId, StringComparison.Ordinal) &&
                    entry.State is not (ExplorationCompletenessState.Unknown or ExplorationCompletenessState.InProgress)))
                {
                    Error(issues, "COMPLETENESS_CONTROLLER_MISSING", "$.completeness", $"Controller '{controllerId}' has no final {surface} completeness outcome.");
                }
            }
        }
    }

    /// <summary>
    /// For each controller that shows a displayed DTC count, compares that count with the
    /// controller's DTC records through DiagnosticTroubleCodePolicy. Any result other than Exact
    /// needs a ControllerDtc completeness entry for the same controller that repeats both counts
    /// exactly and gives a non-blank reason. Such an entry may be Complete only when the result is
    /// PermanentOnlySupplement.
    /// </summary>
    private static void ValidateDtcCountReconciliation(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        foreach (var controller in run.Controllers)
        {
            // Controllers with no displayed count are not reconciled.
            if (controller.DisplayedDtcCount is not { } displayedCount)
            {
                continue;
            }

            var capturedCount = run.DiagnosticTroubleCodes.Count(dtc =>
                string.Equals(dtc.ControllerId, controller.ControllerId, StringComparison.Ordinal));
            var controllerDtcs = run.DiagnosticTroubleCodes.Where(dtc =>
                string.Equals(dtc.ControllerId, controller.ControllerId, StringComparison.Ordinal)).ToArray();
            var reconciliation = DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(
                displayedCount,
                controllerDtcs);
            // For example, take a controller displaying 4 with 3 records on it, where the policy
            // does not return Exact. It is accepted only with an entry of expected 4 and captured
            // 3 that has a reason. That entry's state must be other than Complete, unless the
            // policy result is PermanentOnlySupplement.
            if (reconciliation != DiagnosticTroubleCodeCountReconciliation.Exact &&
                !run.Completeness.Any(entry =>
                    entry.Surface == ExplorationSurface.ControllerDtc &&
                    string.Equals(entry.ControllerId, controller.ControllerId, StringComparison.Ordinal) &&
                    entry.ExpectedItemCount == displayedCount &&
                    entry.CapturedItemCount == capturedCount &&
                    ((entry.State != ExplorationCompletenessState.Complete) ||
                     reconciliation == DiagnosticTroubleCodeCountReconciliation.PermanentOnlySupplement) &&
                    !string.IsNullOrWhiteSpace(entry.Reason)))
            {
                Error(
                    issues,
                    "DTC_COUNT_MISMATCH_UNRECONCILED",
                    "$.completeness",
                    $"Controller '{controller.ControllerId}' displayed {displayedCount} DTCs but {capturedCount} were captured; " +
                    "record the mismatch explicitly in the completeness ledger.");
            }
        }
    }

    private static void ValidateLiveDataCompleteness(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Checks each live-data completeness entry against the observations actually stored in its
        // scope.
        foreach (var entry in run.Completeness.Where(item => item.Surface == ExplorationSurface.LiveData))
        {
            // A null controller ID scopes the entry to the whole run. An empty string is not null,
            // so it matches only captures whose controller ID is also empty. For example, two
            // captures for "ecu1" with 5 and 7 observations sum to 12, so an "ecu1" entry claiming
            // 11 is an error.
            var capturedObservations = run.LiveDataCaptures
                .Where(capture => entry.ControllerId is null ||
                    string.Equals(capture.ControllerId, entry.ControllerId, StringComparison.Ordinal))
                .Sum(capture => capture.Observations.Count);
            // A null claimed count skips this comparison.
            if (entry.CapturedItemCount is { } claimedCount && claimedCount != capturedObservations)
            {
                Error(
                    issues,
                    "LIVE_COMPLETENESS_COUNT_MISMATCH",
                    "$.completeness",
                    $"Live-data scope '{entry.ScopeKey}' claims {claimedCount} captured observations but contains {capturedObservations}.");
            }

            // A Complete live-data entry must be backed by at least one observation in its scope.
            if (entry.State == ExplorationCompletenessState.Complete && capturedObservations == 0)
            {
                Error(
                    issues,
                    "LIVE_COMPLETE_WITHOUT_DATA",
                    "$.completeness",
                    $"Live-data scope '{entry.ScopeKey}' cannot be complete without captured observations.");
            }
        }
    }

    /// <summary>
    /// This is an instance method because it uses the injected intent policy. claimedArtifactIds is
    /// shared across all evidence entries, so an artifact receipt can prove at most one dispatched
    /// reviewed save in the whole run.
    /// </summary>
    private void ValidateSafetyEvidence(
        ExplorationRun run,
        IReadOnlySet<Guid> artifactIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        var evidenceIds = new HashSet<Guid>();
        var claimedArtifactIds = new HashSet<Guid>();
        for (var index = 0; index < run.SafetyEvidence.Count; index++)
        {
            var evidence = run.SafetyEvidence[index];
            var path = $"$.safetyEvidence[{index}]";
            ValidateGuid(evidence.ActionEvidenceId, evidenceIds, "SAFETY_EVIDENCE_ID", $"{path}.actionEvidenceId", issues);
            // The action must fall between the run's start and completion, both inclusive; with no
            // completion time, only the start bound applies. A default time is always reported.
            if (evidence.OccurredAt == default ||
                evidence.OccurredAt < run.StartedAt ||
                run.CompletedAt is { } runCompletedAt && evidence.OccurredAt > runCompletedAt)
            {
                Error(issues, "SAFETY_EVIDENCE_TIME", $"{path}.occurredAt", "Safety action time must fall within the exploration run.");
            }

            if (string.IsNullOrWhiteSpace(evidence.ControlLabel))
            {
                Error(issues, "SAFETY_CONTROL_LABEL", $"{path}.controlLabel", "The intended control label is required.");
            }

            // Rule IDs claimed by GtsRobActionPolicy are judged only as an intent, rule and
            // disposition triple. The re-evaluation, dispatch, pre/postcondition, receipt and
            // keepalive checks in the other branch do not run for them.
            if (GtsRobActionPolicy.IsRobEvidenceRuleId(evidence.RuleId))
            {
                if (!GtsRobActionPolicy.ValidatesEvidence(
                        evidence.Intent,
                        evidence.RuleId,
                        evidence.Disposition))
                {
                    Error(
                        issues,
                        "SAFETY_ROB_EVIDENCE_MISMATCH",
                        $"{path}.intent",
                        $"Stored RoB evidence ({evidence.Intent}, '{evidence.RuleId}', {evidence.Disposition}) is not a valid GtsRobActionPolicy triple.");
                }
            }
            else
            {
                // Intents that require a reviewed contract are evaluated from the stored intent
                // and rule ID. All other actions are evaluated from an ExplorationActionRequest
                // built from the recorded screen, control label, prompt text and navigation
                // context, without the stored intent. The returned intent and disposition must
                // then equal what was stored.
                var request = ExplorationIntentPolicy.RequiresReviewedContract(evidence.Intent)
                    ? _intentPolicy.Evaluate(
                        evidence.Screen,
                        evidence.Intent,
                        evidence.NavigationOrigin,
                        evidence.RuleId,
                        evidence.ScreenContractId,
                        evidence.IdleDurationBeforeAction,
                        run.Provenance.Source,
                        evidence.ControlLabel)
                    : _intentPolicy.Evaluate(new ExplorationActionRequest(
                        evidence.Screen,
                        evidence.ControlLabel,
                        evidence.PromptText,
                        evidence.NavigationOrigin,
                        evidence.ScreenContractId,
                        evidence.IdleDurationBeforeAction,
                        run.Provenance.Source));
                if (evidence.Intent != request.Intent)
                {
                    Error(issues, "SAFETY_INTENT_MISMATCH", $"{path}.intent", $"Stored intent {evidence.Intent} disagrees with the classified control intent {request.Intent}.");
                }

                if (evidence.Disposition != request.Disposition)
                {
                    Error(issues, "SAFETY_DISPOSITION_MISMATCH", $"{path}.disposition", $"Stored disposition {evidence.Disposition} disagrees with policy disposition {request.Disposition}.");
                }

                // An action the policy denies must not be recorded as dispatched. A denied action
                // that was not dispatched draws no error here.
                if (evidence.WasDispatched && !request.IsAllowed)
                {
                    Error(issues, "SAFETY_DENIED_DISPATCH", $"{path}.wasDispatched", $"Denied action {evidence.Intent} must never be recorded as dispatched.");
                }

                if (evidence.WasDispatched)
                {
                    // A dispatched action needs at least one precondition item and at least one
                    // postcondition item. An empty list on either side gives one combined error.
                    if (evidence.PreconditionEvidence.Count == 0 ||
                        evidence.PostconditionEvidence.Count == 0)
                    {
                        Error(issues, "SAFETY_ACTION_EVIDENCE", path, "Every dispatched action requires both precondition and postcondition evidence.");
                    }
                }

                // Save receipts are checked only for dispatched actions whose intent
                // ExplorationIntentPolicy treats as reviewed local evidence.
                if (evidence.WasDispatched && ExplorationIntentPolicy.IsReviewedLocalEvidenceIntent(evidence.Intent))
                {
                    ValidateReviewedSaveReceipts(
                        run,
                        evidence,
                        path,
                        artifactIds,
                        claimedArtifactIds,
                        issues);
                }

                // A dispatched passive keepalive must be backed by matching session activity and,
                // if an idle duration is declared, by a window that was truly idle.
                if (evidence.WasDispatched && evidence.Intent == ExplorationSemanticIntent.PassiveReadKeepAlive)
                {
                    ValidatePassiveKeepAlive(run, evidence, path, issues);
                }
            }
        }
    }

    private static void ValidateReviewedSaveReceipts(
        ExplorationRun run,
        SafetyActionEvidence evidence,
        string path,
        IReadOnlySet<Guid> artifactIds,
        ISet<Guid> claimedArtifactIds,
        ICollection<ExplorationValidationIssue> issues)
    {
        // A dispatched reviewed save must list at least one receipt. With none, the action gets a
        // single error and nothing more is checked.
        if (evidence.ArtifactReceiptIds.Count == 0)
        {
            Error(
                issues,
                "REVIEWED_SAVE_RECEIPT_REQUIRED",
                $"{path}.artifactReceiptIds",
                "A dispatched reviewed save requires a linked new local artifact receipt.");
            return;
        }

        // Duplicate and unknown IDs skip the remaining checks for that entry. A receipt reused
        // from an earlier action is still checked below for kind, size, hash and age.
        var actionArtifactIds = new HashSet<Guid>();
        foreach (var artifactId in evidence.ArtifactReceiptIds)
        {
            if (!actionArtifactIds.Add(artifactId))
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_DUPLICATE",
                    $"{path}.artifactReceiptIds",
                    "A reviewed save cannot count the same artifact receipt more than once.");
                continue;
            }

            if (!artifactIds.Contains(artifactId))
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_UNKNOWN",
                    $"{path}.artifactReceiptIds",
                    "A reviewed save references an unknown artifact receipt.");
                continue;
            }

            // Because claimedArtifactIds spans all safety evidence in the run, the first
            // dispatched save to list a receipt claims it. Every later action that lists the same
            // receipt gets REVIEWED_SAVE_RECEIPT_REUSED.
            if (!claimedArtifactIds.Add(artifactId))
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_REUSED",
                    $"{path}.artifactReceiptIds",
                    "Each dispatched reviewed save requires a new artifact and cannot reuse an earlier receipt.");
            }

            // The unknown-ID check above guarantees the ID came from ArtifactReceipts, so First
            // always finds a receipt.
            var receipt = run.ArtifactReceipts.First(item => item.ArtifactReceiptId == artifactId);
            if (!IsMeaningfulReceiptKind(evidence.Intent, receipt.Kind))
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_KIND",
                    $"{path}.artifactReceiptIds",
                    $"Artifact kind {receipt.Kind} does not prove {evidence.Intent}.");
            }

            // A null or zero size fails, because "is not > 0" also matches null. A missing or
            // malformed hash fails as well.
            if (receipt.SizeBytes is not > 0 ||
                string.IsNullOrWhiteSpace(receipt.Sha256) ||
                !IsSha256(receipt.Sha256))
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_INCOMPLETE",
                    $"{path}.artifactReceiptIds",
                    "A reviewed-save receipt must identify a non-empty, SHA-256-hashed local artifact.");
            }

            // A receipt created at the same instant as the action passes; only a strictly earlier
            // creation time counts as stale.
            if (receipt.CreatedAt < evidence.OccurredAt)
            {
                Error(
                    issues,
                    "REVIEWED_SAVE_RECEIPT_STALE",
                    $"{path}.artifactReceiptIds",
                    "A reviewed save cannot be proven by an artifact created before the action.");
            }
        }
    }

    /// <summary>
    /// Each of the four save intents accepts a PNG or GIF screenshot or its own evidence kind; for
    /// example, SaveReviewedCanBusEvidence accepts CanBusEvidence but not DtcEvidence. Any other
    /// intent returns false, so a reviewed-evidence intent not listed here fails every receipt with
    /// REVIEWED_SAVE_RECEIPT_KIND.
    /// </summary>
    private static bool IsMeaningfulReceiptKind(
        ExplorationSemanticIntent intent,
        ExplorationArtifactKind kind)
        => intent switch
        {
            ExplorationSemanticIntent.SaveReviewedDtcEvidence =>
                kind is ExplorationArtifactKind.ScreenshotPng or
                    ExplorationArtifactKind.ScreenshotGif or
                    ExplorationArtifactKind.DtcEvidence,
            ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence =>
                kind is ExplorationArtifactKind.ScreenshotPng or
                    ExplorationArtifactKind.ScreenshotGif or
                    ExplorationArtifactKind.OrdinaryFreezeFrameEvidence,
            ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot =>
                kind is ExplorationArtifactKind.ScreenshotPng or
                    ExplorationArtifactKind.ScreenshotGif or
                    ExplorationArtifactKind.LiveDataDefaultSnapshot,
            ExplorationSemanticIntent.SaveReviewedCanBusEvidence =>
                kind is ExplorationArtifactKind.ScreenshotPng or
                    ExplorationArtifactKind.ScreenshotGif or
                    ExplorationArtifactKind.CanBusEvidence,
            _ => false
        };

    private static void ValidatePassiveKeepAlive(
        ExplorationRun run,
        SafetyActionEvidence evidence,
        string path,
        ICollection<ExplorationValidationIssue> issues)
    {
        // The keepalive's screen is mapped to a surface. A matching activity must be a
        // PassiveKeepAlive on that surface with at least one evidence path, within 30 seconds
        // before or after the action; Duration makes the gap absolute.
        var expectedSurface = SurfaceForScreen(evidence.Screen);
        var matchingActivities = run.Session.VehicleActivity.Where(activity =>
            activity.Kind == VehicleActivityKind.PassiveKeepAlive &&
            activity.Surface == expectedSurface &&
            activity.EvidencePaths.Count > 0 &&
            (activity.OccurredAt - evidence.OccurredAt).Duration() <= TimeSpan.FromSeconds(30)).ToArray();
        if (matchingActivities.Length == 0)
        {
            Error(
                issues,
                "KEEPALIVE_ACTIVITY_EVIDENCE",
                path,
                "A dispatched passive keepalive requires matching passive activity with evidence on the same surface.");
        }

        // Without a declared idle duration, only the activity match above is required.
        if (evidence.IdleDurationBeforeAction is not { } declaredIdle)
        {
            return;
        }

        // The idle window is open at both ends: with the action at T and a declared idle of 7
        // minutes, it runs from T−7m to T. Excluded from the window are the matched keepalive
        // activities, the action itself and any dispatched WriteAutoemateEvidence action. Any
        // other activity or dispatched action strictly inside the window breaks the idle claim.
        var idleWindowStart = evidence.OccurredAt - declaredIdle;
        var matchingIds = matchingActivities.Select(activity => activity.ActivityId).ToHashSet();
        var hasIdleViolatingVehicleActivity = run.Session.VehicleActivity.Any(activity =>
            !matchingIds.Contains(activity.ActivityId) &&
            activity.OccurredAt > idleWindowStart &&
            activity.OccurredAt < evidence.OccurredAt);
        var hasIdleViolatingNavigation = run.SafetyEvidence.Any(other =>
            other.ActionEvidenceId != evidence.ActionEvidenceId &&
            other.WasDispatched &&
            other.Intent != ExplorationSemanticIntent.WriteAutoemateEvidence &&
            other.OccurredAt > idleWindowStart &&
            other.OccurredAt < evidence.OccurredAt);
        // If the session connected after the window start, part of the declared idle period was
        // never observed. For example, a connection at T−5m fails a 7-minute claim.
        var incompleteConnectedIdle = run.Session.ConnectedAt > idleWindowStart;
        if (incompleteConnectedIdle || hasIdleViolatingVehicleActivity || hasIdleViolatingNavigation)
        {
            Error(
                issues,
                "KEEPALIVE_NOT_GENUINELY_IDLE",
                path,
                "The declared keepalive idle window contains recent vehicle activity/navigation or predates the connected session.");
        }
    }

    /// <summary>
    /// Only the data-list, DTC, monitor, ordinary freeze-frame and CAN screens map to a data
    /// surface. Any other screen maps to SafetyEvidence, so a keepalive there must match activity
    /// recorded on that surface.
    /// </summary>
    private static ExplorationSurface SurfaceForScreen(ExplorationScreen screen)
        => screen switch
        {
            ExplorationScreen.ControllerDataList => ExplorationSurface.LiveData,
            ExplorationScreen.ControllerDtc => ExplorationSurface.ControllerDtc,
            ExplorationScreen.ControllerMonitors => ExplorationSurface.ControllerMonitors,
            ExplorationScreen.OrdinaryDtcFreezeFrame => ExplorationSurface.OrdinaryFreezeFrame,
            ExplorationScreen.CanBusCheck or ExplorationScreen.CanBusDetail => ExplorationSurface.CanBusCheck,
            _ => ExplorationSurface.SafetyEvidence
        };

    private static void ValidateRedactionAndPaths(
        ExplorationRun run,
        ICollection<ExplorationValidationIssue> issues)
    {
        // Both redaction flags must be set: the local artifact keeps the full VIN, and personal
        // information is left out.
        if (!run.Redaction.FullVinRetainedInLocalArtifacts)
        {
            Error(issues, "REDACTION_FULL_VIN", "$.redaction.fullVinRetainedInLocalArtifacts", "The local technician artifact must retain the full VIN.");
        }

        if (!run.Redaction.PersonalInformationExcluded)
        {
            Error(issues, "REDACTION_PERSONAL_INFORMATION", "$.redaction.personalInformationExcluded", "Personal/customer information must be excluded from exploration artifacts.");
        }

        var evidenceRoot = run.Provenance.EvidenceRootPath;
        // The three single report paths are optional and skipped when blank. Each entry in the
        // path lists below must be non-blank. Every present path goes through the same local-path
        // and evidence-root checks.
        ValidateOptionalLocalPath(run.ReportPaths.ExplorationJsonPath, "$.reportPaths.explorationJsonPath", evidenceRoot, issues);
        ValidateOptionalLocalPath(run.ReportPaths.HtmlReportPath, "$.reportPaths.htmlReportPath", evidenceRoot, issues);
        ValidateOptionalLocalPath(run.ReportPaths.PdfReportPath, "$.reportPaths.pdfReportPath", evidenceRoot, issues);
        for (var index = 0; index < run.ReportPaths.PreviewImagePaths.Count; index++)
        {
            ValidateLocalPath(run.ReportPaths.PreviewImagePaths[index], $"$.reportPaths.previewImagePaths[{index}]", evidenceRoot, issues);
        }
        for (var index = 0; index < run.ReportPaths.OtherLocalPaths.Count; index++)
        {
            ValidateLocalPath(run.ReportPaths.OtherLocalPaths[index], $"$.reportPaths.otherLocalPaths[{index}]", evidenceRoot, issues);
        }

        for (var activityIndex = 0; activityIndex < run.Session.VehicleActivity.Count; activityIndex++)
        {
            var activity = run.Session.VehicleActivity[activityIndex];
            for (var pathIndex = 0; pathIndex < activity.EvidencePaths.Count; pathIndex++)
            {
                ValidateLocalPath(activity.EvidencePaths[pathIndex], $"$.session.vehicleActivity[{activityIndex}].evidencePaths[{pathIndex}]", evidenceRoot, issues);
            }
        }

        for (var completenessIndex = 0; completenessIndex < run.Completeness.Count; completenessIndex++)
        {
            var entry = run.Completeness[completenessIndex];
            for (var pathIndex = 0; pathIndex < entry.EvidencePaths.Count; pathIndex++)
            {
                ValidateLocalPath(entry.EvidencePaths[pathIndex], $"$.completeness[{completenessIndex}].evidencePaths[{pathIndex}]", evidenceRoot, issues);
            }
        }

        for (var evidenceIndex = 0; evidenceIndex < run.SafetyEvidence.Count; evidenceIndex++)
        {
            var evidence = run.SafetyEvidence[evidenceIndex];
            for (var pathIndex = 0; pathIndex < evidence.EvidencePaths.Count; pathIndex++)
            {
                ValidateLocalPath(evidence.EvidencePaths[pathIndex], $"$.safetyEvidence[{evidenceIndex}].evidencePaths[{pathIndex}]", evidenceRoot, issues);
            }
        }

    }

    /// <summary>
    /// This is the strict reference check used by DTCs, monitors, freeze frames, live-data captures
    /// and observations, and RoB records. A blank ID gets the same CONTROLLER_REFERENCE error as an
    /// unknown one.
    /// </summary>
    private static void ValidateControllerReference(
        string? controllerId,
        IReadOnlySet<string> controllerIds,
        string path,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(controllerId) || !controllerIds.Contains(controllerId))
        {
            Error(issues, "CONTROLLER_REFERENCE", path, "Record must reference a discovered controller.");
        }
    }

    /// <summary>
    /// This is the shared ID rule. An empty GUID is reported under the given code and never added
    /// to the set. A repeat is reported with "_DUPLICATE" appended to the code, so "FFD_ID" becomes
    /// "FFD_ID_DUPLICATE". The caller's set defines the scope of uniqueness.
    /// </summary>
    private static void ValidateGuid(
        Guid id,
        ISet<Guid> seen,
        string code,
        string path,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (id == Guid.Empty)
        {
            Error(issues, code, path, "ID must not be empty.");
            return;
        }

        if (!seen.Add(id))
        {
            Error(issues, code + "_DUPLICATE", path, "ID must be unique within its collection.");
        }
    }

    /// <summary>
    /// Null counts pass. The code is the generic COUNT_NEGATIVE, and only the path tells which
    /// count failed.
    /// </summary>
    private static void ValidateOptionalCount(
        int? count,
        string path,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (count is < 0)
        {
            Error(issues, "COUNT_NEGATIVE", path, "Count cannot be negative.");
        }
    }

    private static void ValidateOptionalLocalPath(
        string? path,
        string propertyPath,
        string evidenceRoot,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            ValidateLocalPath(path, propertyPath, evidenceRoot, issues);
        }
    }

    /// <summary>
    /// The checks run in order and stop at the first failure, so each path gets at most one issue.
    /// The order is: blank, network or URI form, parent traversal, missing evidence root, then
    /// containment in the root. A blank root is therefore reported once for every path that reaches
    /// that step.
    /// </summary>
    private static void ValidateLocalPath(
        string path,
        string propertyPath,
        string evidenceRoot,
        ICollection<ExplorationValidationIssue> issues)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Error(issues, "LOCAL_PATH_REQUIRED", propertyPath, "Local artifact path is required.");
            return;
        }

        if (ExplorationLocalPathPolicy.IsNetworkOrUriPath(path))
        {
            Error(issues, "LOCAL_PATH_NETWORK", propertyPath, "Exploration artifacts must not use a URI, UNC path, device path, or network share.");
            return;
        }

        if (ExplorationLocalPathPolicy.ContainsParentTraversal(path))
        {
            Error(issues, "LOCAL_PATH_TRAVERSAL", propertyPath, "Exploration artifact paths must not contain parent-directory traversal segments.");
            return;
        }

        if (string.IsNullOrWhiteSpace(evidenceRoot))
        {
            Error(issues, "EVIDENCE_ROOT_REQUIRED", propertyPath, "A local evidence root is required before artifact paths can be persisted.");
            return;
        }

        if (!ExplorationLocalPathPolicy.IsContainedBy(evidenceRoot, path))
        {
            Error(issues, "LOCAL_PATH_OUTSIDE_ROOT", propertyPath, "Exploration artifact paths must remain inside the run evidence root.");
        }
    }

    /// <summary>
    /// Screens each key and each value of a field map. Keys are normalized with
    /// ExplorationIntentClassifier.Normalize, then flagged for a personal-information marker or for
    /// containing "email", "phone" or "address". A key containing "address" is allowed only if it
    /// also contains "ecu address" or "controller address". Values are flagged for a marker or an
    /// email-shaped string, and the issue path appends the raw key.
    /// </summary>
    private static void ValidateNoPersonalFieldKeys(
        IReadOnlyDictionary<string, string> fields,
        string path,
        ICollection<ExplorationValidationIssue> issues)
    {
        foreach (var field in fields)
        {
            var normalized = ExplorationIntentClassifier.Normalize(field.Key);
            if (ContainsPersonalInformationMarker(normalized) ||
                normalized.Contains("email", StringComparison.Ordinal) ||
                normalized.Contains("phone", StringComparison.Ordinal) ||
                (normalized.Contains("address", StringComparison.Ordinal) &&
                 !normalized.Contains("ecu address", StringComparison.Ordinal) &&
                 !normalized.Contains("controller address", StringComparison.Ordinal)) ||
                ContainsPersonalInformationMarker(field.Value) ||
                LooksLikeEmailAddress(field.Value))
            {
                Error(
                    issues,
                    "PERSONAL_FIELD",
                    $"{path}.{field.Key}",
                    "Customer/personal field keys and values must be omitted or redacted before persistence.");
            }
        }
    }

    /// <summary>
    /// Normalizes the text, then tests it against seven fixed phrases. A phrase found anywhere in
    /// the text counts, with no word-boundary check.
    /// </summary>
    private static bool ContainsPersonalInformationMarker(string value)
    {
        var normalized = ExplorationIntentClassifier.Normalize(value);
        return normalized.Contains("customer", StringComparison.Ordinal) ||
               normalized.Contains("owner name", StringComparison.Ordinal) ||
               normalized.Contains("personal information", StringComparison.Ordinal) ||
               normalized.Contains("privacy delete", StringComparison.Ordinal) ||
               normalized.Contains("email address", StringComparison.Ordinal) ||
               normalized.Contains("phone number", StringComparison.Ordinal) ||
               normalized.Contains("street address", StringComparison.Ordinal);
    }

    private static bool LooksLikeEmailAddress(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var at = value.IndexOf('@');
        return at > 0 && at < value.Length - 3 && value.IndexOf('.', at + 2) > at + 1;
    }

    /// <summary>
    /// Builds the key ValidateArtifacts uses to detect duplicate paths. Rooted paths are made
    /// absolute, and relative paths are resolved against the absolute evidence root. If the root is
    /// blank, or resolution throws one of the listed argument, support or path-length exceptions,
    /// the trimmed path with backslashes turned into forward slashes is used instead.
    /// </summary>
    private static string NormalizeLocalPathKey(string evidenceRoot, string path)
    {
        try
        {
            if (Path.IsPathRooted(path))
            {
                return Path.GetFullPath(path);
            }

            if (!string.IsNullOrWhiteSpace(evidenceRoot))
            {
                var root = Path.GetFullPath(evidenceRoot);
                return Path.GetFullPath(path, root);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        return path.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Requires exactly 17 characters, each a digit or an ASCII letter other than I, O or Q, in
    /// either case. Lowercase passes here so that ValidateVehicle can warn about it separately.
    /// </summary>
    private static bool IsFullVin(string vin) =>
        vin.Length == 17 && vin.All(character =>
            char.IsDigit(character) ||
            char.IsAsciiLetter(character) && char.ToUpperInvariant(character) is not ('I' or 'O' or 'Q'));

    /// <summary>
    /// Requires exactly 64 characters, each a hex digit in either case.
    /// </summary>
    private static bool IsSha256(string hash) =>
        hash.Length == 64 && hash.All(Uri.IsHexDigit);

    /// <summary>
    /// Appends an error-severity issue. Callers keep going afterwards, so one record can produce
    /// several issues.
    /// </summary>
    private static void Error(
        ICollection<ExplorationValidationIssue> issues,
        string code,
        string path,
        string message)
    {
        issues.Add(new ExplorationValidationIssue(
            ExplorationValidationSeverity.Error,
            code,
            path,
            message));
    }

    /// <summary>
    /// Appends a warning-severity issue; it is used only for the VIN case check and the two Health
    /// Check count comparisons.
    /// </summary>
    private static void Warning(
        ICollection<ExplorationValidationIssue> issues,
        string code,
        string path,
        string message)
    {
        issues.Add(new ExplorationValidationIssue(
            ExplorationValidationSeverity.Warning,
            code,
            path,
            message));
    }
}
