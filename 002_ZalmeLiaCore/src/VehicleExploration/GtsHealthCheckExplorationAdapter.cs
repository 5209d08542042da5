/*
 * Turns an already captured Health Check result into a validated ExplorationRun and touches no
 * vehicle or UI itself. CreateBaseline checks the capture and its inputs. It builds controller
 * records with unique slug identifiers and attaches each DTC to a controller whose trimmed name
 * occurs exactly once. It then records completeness entries that compare displayed counts with
 * captured counts. CreateHistoricalInventoryBaseline builds that same baseline, then keeps only
 * controller identity and order and marks every count as unknown. Derived record IDs come from
 * hashing the run ID plus scope text, so identical inputs always give identical IDs, and both
 * entry points validate the run before returning it.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Maps an already captured GTS Health Check result into the shared run model used by the bounded module-snapshot pilot.
/// This adapter does not choose UI controls, refresh GTS, export, navigate tabs, clear DTCs, read or dismiss messages,
/// erase, reset, reprogram, or otherwise command the vehicle. The caller must supply the current Health Check capture.
/// </summary>
public static partial class GtsHealthCheckExplorationAdapter
{
    public static ExplorationRun CreateHistoricalInventoryBaseline(
        GtsHealthCheckResultCapture capture,
        Guid sourceRunId,
        string evidenceRootPath,
        DateTimeOffset capturedAt)
    {
        // Running the full baseline first means the historical variant enforces every
        // CreateBaseline precondition (UIA source, full VIN, non-empty inventory, safe path)
        // before anything is stripped away.
        var baseline = CreateBaseline(capture, sourceRunId, evidenceRootPath, capturedAt);
        // The record `with` copy keeps RunId, Session, timestamps and controller IDs from the
        // baseline. Only the fields that would claim current vehicle state are cleared, because
        // DTC counts after the clear are unknown.
        var run = baseline with
        {
            Provenance = baseline.Provenance with
            {
                AdapterName = "GTS historical controller inventory adapter",
                SourceFields = new Dictionary<string, string>(baseline.Provenance.SourceFields)
                {
                    ["inventoryFreshness"] = "historical-pre-clear",
                    ["currentDtcCountsKnown"] = "false"
                }
            },
            Vehicle = baseline.Vehicle with
            {
                VoltageVolts = null,
                VoltageDisplayText = null,
                ConnectionState = "Current identity verified separately at the no-refresh handoff"
            },
            HealthCheck = baseline.HealthCheck with
            {
                OverallStatus = "Historical pre-clear controller inventory; no post-clear Health Check performed",
                DisplayedDtcCount = null,
                CapturedDtcCount = null,
                SummaryFields = new Dictionary<string, string>
                {
                    ["source"] = capture.Source,
                    ["freshness"] = "Refresh was declined after DTC Clear. Pre-clear inventory identifies controllers only; current DTC counts and availability are unknown."
                }
            },
            Controllers = baseline.Controllers.Select(controller => controller with
            {
                CommunicationState = ControllerCommunicationState.Unknown,
                HealthCheckStatus = null,
                MonitorStatus = null,
                CalibrationIds = Array.Empty<string>(),
                UpdateStatus = null,
                DisplayedDtcCount = null,
                DisplayedRobCount = null,
                RawFields = new Dictionary<string, string>
                {
                    ["source"] = "historical pre-clear controller identity only",
                    ["inventorySequence"] = controller.RawFields["inventorySequence"]
                }
            }).ToArray(),
            DiagnosticTroubleCodes = Array.Empty<DiagnosticTroubleCodeRecord>(),
            Completeness = baseline.Completeness
                .Where(entry => entry.ControllerId is null)
                .Select(entry => entry.Surface is ExplorationSurface.HealthCheck or ExplorationSurface.ControllerInventory or ExplorationSurface.ControllerDtc
                    ? entry with
                    {
                        State = ExplorationCompletenessState.Partial,
                        ScopeKey = "historical-pre-clear:" + entry.ScopeKey,
                        ExpectedItemCount = null,
                        CapturedItemCount = null,
                        Reason = "Refresh was declined after DTC Clear. Pre-clear inventory identifies controllers only; current DTC counts and availability are unknown."
                    }
                    : entry)
                .ToArray(),
            Redaction = baseline.Redaction with
            {
                Notes =
                [
                    "Refresh was declined after DTC Clear. Pre-clear inventory identifies controllers only; current DTC counts and availability are unknown.",
                    "The immutable pre-clear capture remains a separate local receipt."
                ]
            }
        };

        // The rewritten run is validated again on its own, so any rule that the stripped fields
        // break surfaces here as an exception and not later.
        new ExplorationRunValidator().Validate(run).ThrowIfInvalid();
        return run;
    }

    /// <summary>
    /// Every precondition is checked before any record is built, and each failure throws. A null
    /// capture throws ArgumentNullException, a blank or unsafe evidence path throws
    /// ArgumentException, a source other than the exact ordinal "GTS UIA" throws
    /// InvalidOperationException, and an empty run ID throws ArgumentException.
    /// </summary>
    public static ExplorationRun CreateBaseline(
        GtsHealthCheckResultCapture capture,
        Guid sourceRunId,
        string evidenceRootPath,
        DateTimeOffset? capturedAt = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentException.ThrowIfNullOrWhiteSpace(evidenceRootPath);
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(evidenceRootPath, nameof(evidenceRootPath));
        if (!capture.IsCaptured)
            throw new InvalidOperationException("A captured GTS Health Check result is required for the real Module Snapshot pilot.");
        if (!string.Equals(capture.Source, "GTS UIA", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"The supervised pilot requires the real shortcut's GTS UIA Health Check baseline; source '{capture.Source}' is not eligible.");
        if (sourceRunId == Guid.Empty)
            throw new ArgumentException("The Health Check baseline run ID must not be empty.", nameof(sourceRunId));

        // The VIN is trimmed and upper-cased before the check, so " 1abc..." with 17 valid
        // characters still passes. A null VIN becomes empty and fails the length test.
        var fullVin = (capture.Vehicle.Vin ?? string.Empty).Trim().ToUpperInvariant();
        if (!IsFullVin(fullVin))
            throw new InvalidDataException("The supervised pilot requires the full 17-character VIN from the current Health Check result.");
        // An empty module list is rejected here. Every later count and completeness entry assumes
        // at least one controller.
        if (capture.Modules.Count == 0)
            throw new InvalidDataException("The current Health Check result did not expose a controller inventory.");

        // When no time is given, the local clock is used. The start is set one minute earlier, so
        // the HealthCheck and Session windows both span that fixed minute ending at the capture
        // time.
        var at = capturedAt ?? DateTimeOffset.Now;
        var startedAt = at - TimeSpan.FromMinutes(1);
        var evidenceRoot = Path.GetFullPath(evidenceRootPath);
        var controllers = BuildControllers(capture.Modules);
        // Names are grouped after trimming and with case ignored, and only names that occur
        // exactly once are kept. If two rows are both named "ECM", neither enters the map, and
        // DTCs naming "ECM" are left out as unattributed.
        var controllerByName = controllers
            .GroupBy(controller => controller.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        // DTCs whose module is blank or is not a unique controller name are dropped here. Their
        // number is reported later as unattributedDtcCount, so nothing is lost silently.
        var dtcs = capture.Dtcs
            .Where(dtc => !string.IsNullOrWhiteSpace(dtc.Module) && controllerByName.ContainsKey(dtc.Module.Trim()))
            .Select((dtc, index) =>
            {
                // The Select index counts only the DTCs that passed the filter. Including it in
                // the hash gives two identical codes on the same controller distinct record IDs.
                var controller = controllerByName[dtc.Module.Trim()];
                return new DiagnosticTroubleCodeRecord
                {
                    DtcRecordId = StableGuid($"{sourceRunId}:health-check-dtc:{index}:{controller.ControllerId}:{dtc.Code}"),
                    ControllerId = controller.ControllerId,
                    Code = dtc.Code.Trim().ToUpperInvariant(),
                    Description = NullIfWhiteSpace(dtc.Description),
                    Status = ParseStatus(dtc.Status),
                    ObservedAt = at,
                    SourceTableId = "health-check-result",
                    RawFields = new Dictionary<string, string> { ["source"] = "current Health Check Result" }
                };
            })
            .ToArray();
        // Only modules that report a DTC count contribute, and a module with a null count adds
        // zero. For example, counts of 2, null and 3 give a displayed total of 5.
        var displayedDtcCount = capture.Modules.Where(module => module.DtcCount.HasValue).Sum(module => module.DtcCount!.Value);

        // The run starts with Partial status because only the Health Check surfaces are filled.
        // BuildBaselineCompleteness marks every other surface NotStarted.
        var run = new ExplorationRun
        {
            RunId = sourceRunId,
            Status = ExplorationRunStatus.Partial,
            StartedAt = startedAt,
            CompletedAt = at,
            Provenance = new ExplorationProvenance
            {
                Source = ExplorationSource.GtsUia,
                AdapterName = "GTS Health Check UIA baseline adapter",
                AdapterVersion = "pilot-v1",
                EvidenceRootPath = evidenceRoot,
                IsLocalOnly = true,
                SourceFields = new Dictionary<string, string>
                {
                    ["captureSource"] = capture.Source,
                    ["moduleSnapshotPilotBaseline"] = "true",
                    ["rawEnvelopePresent"] = (!string.IsNullOrWhiteSpace(capture.RawJson)).ToString(CultureInfo.InvariantCulture)
                }
            },
            Vehicle = new ExplorationVehicle
            {
                FullVin = fullVin,
                Year = NullIfWhiteSpace(capture.Vehicle.Year),
                Make = NullIfWhiteSpace(capture.Vehicle.Make) ?? "Selrozo/Lexus",
                Model = NullIfWhiteSpace(capture.Vehicle.Model),
                VoltageVolts = ParseVoltage(capture.Vehicle.Voltage),
                VoltageDisplayText = NullIfWhiteSpace(capture.Vehicle.Voltage),
                ConnectionState = NullIfWhiteSpace(capture.Vehicle.ConnectionState) ?? "Connected GTS Health Check session"
            },
            Session = new ExplorationSession
            {
                SessionId = StableGuid($"{sourceRunId}:session"),
                ConnectedAt = startedAt,
                DisconnectedAt = at,
                ConnectionMode = "Authenticated GTS UIA",
                AuthenticatedOemSession = true,
                OfflineMode = false,
                VehicleActivity = Array.Empty<VehicleActivityRecord>()
            },
            HealthCheck = new HealthCheckRecord
            {
                StartedAt = startedAt,
                CompletedAt = at,
                OverallStatus = "Current GTS Health Check baseline captured",
                DisplayedControllerCount = capture.Modules.Count,
                CapturedControllerCount = controllers.Count,
                DisplayedDtcCount = displayedDtcCount,
                CapturedDtcCount = dtcs.Length,
                SummaryFields = new Dictionary<string, string>
                {
                    ["source"] = capture.Source,
                    ["message"] = capture.Message,
                    ["unattributedDtcCount"] = (capture.Dtcs.Count - dtcs.Length).ToString(CultureInfo.InvariantCulture),
                    ["displayFields"] = JsonSerializer.Serialize(capture.HealthCheckFields, JsonDefaults.Options)
                }
            },
            Controllers = controllers,
            DiagnosticTroubleCodes = dtcs,
            Completeness = BuildBaselineCompleteness(sourceRunId, controllers, dtcs, displayedDtcCount, startedAt, at),
            Redaction = new ExplorationRedactionMetadata
            {
                FullVinRetainedInLocalArtifacts = true,
                PersonalInformationExcluded = true,
                Notes =
                [
                    "This is the current-session Health Check baseline for a supervised, production-disabled one-controller pilot.",
                    "Health Check Monitor Status is retained on each controller record; it is not reported as a controller View Monitors capture."
                ]
            }
        };

        // The validator throws on any rule violation, so callers either get a valid run or an
        // exception and never a half-checked run.
        new ExplorationRunValidator().Validate(run).ThrowIfInvalid();
        return run;
    }

    /// <summary>
    /// Controller order follows the capture, and each controller's 1-based position is stored as
    /// inventorySequence. A module with a blank name throws InvalidDataException, and the message
    /// gives its 1-based row.
    /// </summary>
    private static IReadOnlyList<ControllerRecord> BuildControllers(IReadOnlyList<ModuleScan> modules)
    {
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var controllers = new List<ControllerRecord>(modules.Count);
        for (var index = 0; index < modules.Count; index++)
        {
            var module = modules[index];
            var name = (module.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidDataException($"Health Check controller row {index + 1} has no name.");
            // Collisions are resolved in order by appending -2, -3 and so on until the identifier
            // is unused. For example, names "Engine", "engine" and "ENGINE!" become "engine",
            // "engine-2" and "engine-3". Names are stored as given, but the identifiers are unique
            // within the run.
            var baseIdentifier = Slug(name);
            var identifier = baseIdentifier;
            var suffix = 2;
            while (!identifiers.Add(identifier)) identifier = $"{baseIdentifier}-{suffix++}";

                // Unavailable wording is checked first, and any status containing it gives
                // NotResponding. Only the exact, case-sensitive status "Responding" gives
                // Communicating, and every other value, including null, gives Unknown.
                controllers.Add(new ControllerRecord
            {
                ControllerId = identifier,
                Name = name,
                Address = NullIfWhiteSpace(module.Address),
                CommunicationState = LooksUnavailable(module.Status)
                    ? ControllerCommunicationState.NotResponding
                    : string.Equals(module.Status, "Responding", StringComparison.Ordinal)
                        ? ControllerCommunicationState.Communicating
                        : ControllerCommunicationState.Unknown,
                HealthCheckStatus = NullIfWhiteSpace(module.Status),
                MonitorStatus = NullIfWhiteSpace(module.MonitorStatus),
                CalibrationIds = SplitCalibrationIds(module.CalibrationId),
                UpdateStatus = NullIfWhiteSpace(module.UpdateAvailable),
                DisplayedRobCount = module.RobCount,
                DisplayedDtcCount = module.DtcCount,
                RawFields = new Dictionary<string, string>
                {
                    ["inventorySequence"] = (index + 1).ToString(CultureInfo.InvariantCulture),
                    ["source"] = "current Health Check Result",
                    ["calibrationUpdates"] = JsonSerializer.Serialize(module.Calibrations, JsonDefaults.Options),
                    ["configure"] = module.Configure ?? "Not captured",
                    ["robDisplay"] = module.RobDisplay ?? module.RobCount?.ToString(CultureInfo.InvariantCulture) ?? "Not captured"
                }
            });
        }

        // The returned list keeps the same count and order as the input modules, which
        // CapturedControllerCount relies on.
        return controllers;
    }

    /// <summary>
    /// Entries cover run-level surfaces first, then one extra ControllerDtc entry for each
    /// controller whose displayed count differs from its attributed DTCs. Controllers with no
    /// displayed count are never compared.
    /// </summary>
    private static IReadOnlyList<CompletenessEntry> BuildBaselineCompleteness(
        Guid runId,
        IReadOnlyList<ControllerRecord> controllers,
        IReadOnlyList<DiagnosticTroubleCodeRecord> dtcs,
        int displayedDtcCount,
        DateTimeOffset startedAt,
        DateTimeOffset completedAt)
    {
        // Each entry ID is hashed from the run ID, surface and scope text. Scopes must therefore
        // be unique per surface, which is why the per-controller scope embeds the controller
        // identifier.
        CompletenessEntry Entry(ExplorationSurface surface, string scope, ExplorationCompletenessState state, int? expected = null, int? captured = null,
            string? reason = null, string? controllerId = null) =>
            new()
            {
                CompletenessEntryId = StableGuid($"{runId}:baseline:{surface}:{scope}"),
                Surface = surface,
                ScopeKey = scope,
                ControllerId = controllerId,
                State = state,
                AttemptedAt = startedAt,
                CompletedAt = completedAt,
                ExpectedItemCount = expected,
                CapturedItemCount = captured,
                Reason = reason
            };

        var capturedDtcTotal = dtcs.Count;
        // The totals can match while attribution still differs. For example, a displayed total of
        // 3 against 3 captured looks fine, but if controller A shows 2 with 1 attributed and B
        // shows 1 with 2 attributed, this flag forces Partial.
        var perControllerMismatch = controllers.Any(controller => controller.DisplayedDtcCount is { } expected
            && dtcs.Count(dtc => string.Equals(dtc.ControllerId, controller.ControllerId, StringComparison.Ordinal)) != expected);
        // Reconciliation needs both an equal total and no per-controller mismatch. Only then is
        // the DTC summary Complete with no reason text.
        var dtcStateReconciles = displayedDtcCount == capturedDtcTotal && !perControllerMismatch;
        var entries = new List<CompletenessEntry>
        {
            Entry(ExplorationSurface.VehicleIdentity, "vehicle", ExplorationCompletenessState.Complete, 1, 1),
            Entry(ExplorationSurface.HealthCheck, "current-health-check", ExplorationCompletenessState.Complete, controllers.Count, controllers.Count),
            Entry(ExplorationSurface.ControllerInventory, "current-health-check-inventory", ExplorationCompletenessState.Complete, controllers.Count, controllers.Count),
            Entry(ExplorationSurface.ControllerDtc, "health-check-dtc-summary",
                dtcStateReconciles ? ExplorationCompletenessState.Complete : ExplorationCompletenessState.Partial, displayedDtcCount, capturedDtcTotal,
                dtcStateReconciles ? null : "Health Check DTC counts did not reconcile by total and/or controller attribution; both totals and each controller discrepancy are retained without treating either as authoritative."),
            Entry(ExplorationSurface.ControllerMonitors, "controller-monitors", ExplorationCompletenessState.NotStarted,
                reason: "No real View Monitors traversal is claimed by the Health Check baseline."),
            Entry(ExplorationSurface.OrdinaryFreezeFrame, "ordinary-ffd", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.LiveData, "live-data", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.Rob, "rob", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.CanBusCheck, "can-bus", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.VehicleControlHistory, "vch", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.StoredData, "stored-data", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.ArtifactReceipts, "artifacts", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.SafetyEvidence, "safety", ExplorationCompletenessState.NotStarted),
            Entry(ExplorationSurface.Report, "report", ExplorationCompletenessState.NotStarted)
        };

        // This repeats the mismatch test done for the flag above, but here it records each failing
        // controller with its expected and actual counts. The worked example above would add two
        // Partial entries, one for A (2 against 1) and one for B (1 against 2).
        foreach (var controller in controllers)
        {
            if (controller.DisplayedDtcCount is not { } expected) continue;
            var actual = dtcs.Count(dtc => string.Equals(dtc.ControllerId, controller.ControllerId, StringComparison.Ordinal));
            if (actual == expected) continue;
            entries.Add(Entry(ExplorationSurface.ControllerDtc, $"health-check-controller:{controller.ControllerId}:dtc-count",
                ExplorationCompletenessState.Partial, expected, actual,
                $"Health Check displayed {expected} DTC(s) for {controller.Name}, while structured detail capture attributed {actual}; both counts are retained for verification.",
                controller.ControllerId));
        }

        return entries;
    }

    /// <summary>
    /// Each flag is set by a case-insensitive substring search, so several can be true at once. For
    /// example, "Current Confirmed" sets Current and Confirmed. A null or blank status leaves every
    /// flag false and RawStatus null.
    /// </summary>
    private static DiagnosticTroubleCodeStatus ParseStatus(string? raw)
    {
        var value = raw ?? string.Empty;
        return new DiagnosticTroubleCodeStatus
        {
            Current = value.Contains("current", StringComparison.OrdinalIgnoreCase),
            Confirmed = value.Contains("confirmed", StringComparison.OrdinalIgnoreCase),
            Pending = value.Contains("pending", StringComparison.OrdinalIgnoreCase),
            History = value.Contains("history", StringComparison.OrdinalIgnoreCase),
            Permanent = value.Contains("permanent", StringComparison.OrdinalIgnoreCase),
            RawStatus = NullIfWhiteSpace(raw)
        };
    }

    /// <summary>
    /// Tokens are runs of 8 to 16 uppercase letters or digits between word boundaries. Lowercase
    /// letters are not matched because the regex has no IgnoreCase. Repeats are removed ignoring
    /// case, and the first occurrence is kept.
    /// </summary>
    private static IReadOnlyList<string> SplitCalibrationIds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return [];
        return CalibrationTokenRegex().Matches(value).Select(match => match.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The first number followed by optional whitespace and a V or v is taken. For example,
    /// "Battery 12.6V" gives 12.6, while text with no such number, or null, gives null.
    /// </summary>
    private static decimal? ParseVoltage(string? value)
    {
        var match = VoltageRegex().Match(value ?? string.Empty);
        return match.Success && decimal.TryParse(match.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var voltage)
            ? voltage : null;
    }

    /// <summary>
    /// The input is lower-cased, and ASCII letters and digits are kept. Each run of other
    /// characters becomes a single hyphen. A hyphen is never added before the first kept character,
    /// and a trailing one is trimmed.
    /// </summary>
    private static string Slug(string value)
    {
        var builder = new StringBuilder(value.Length);
        var previousSeparator = false;
        foreach (var character in value.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
                previousSeparator = false;
            }
            else if (!previousSeparator && builder.Length > 0)
            {
                builder.Append('-');
                previousSeparator = true;
            }
        }

        var result = builder.ToString().Trim('-');
        // Input with no ASCII letters or digits, such as "###", falls back to "controller".
        // BuildControllers then makes repeats unique with its numeric suffixes.
        return result.Length == 0 ? "controller" : result;
    }

    /// <summary>
    /// Matches by substring with case ignored, so a status such as "Module Not Responding" counts
    /// as unavailable. A null or blank status never does.
    /// </summary>
    private static bool LooksUnavailable(string? value) => !string.IsNullOrWhiteSpace(value)
        && (value.Contains("not responding", StringComparison.OrdinalIgnoreCase)
            || value.Contains("unavailable", StringComparison.OrdinalIgnoreCase)
            || value.Contains("unsupported", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A VIN must be exactly 17 characters, each a digit or an ASCII letter other than I, O or Q. A
    /// 17-character value containing "O" is rejected.
    /// </summary>
    private static bool IsFullVin(string vin) => vin.Length == 17 && vin.All(character =>
        char.IsDigit(character)
        || (char.IsAsciiLetter(character)
            && char.ToUpperInvariant(character) is not ('I' or 'O' or 'Q')));

    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The text is hashed with SHA-256 over its UTF-8 bytes, and the first 16 bytes form the Guid.
    /// The same text therefore always gives the same ID across runs and machines.
    /// </summary>
    private static Guid StableGuid(string value)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>
    /// The pattern is case-sensitive: only uppercase letters and digits form calibration tokens.
    /// </summary>
    [GeneratedRegex(@"\b[0-9A-Z]{8,16}\b", RegexOptions.CultureInvariant)]
    private static partial Regex CalibrationTokenRegex();

    /// <summary>
    /// Group 1 captures the integer or decimal number, with a dot as the separator, placed before
    /// the volt unit.
    /// </summary>
    [GeneratedRegex(@"([0-9]+(?:\.[0-9]+)?)\s*V\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex VoltageRegex();
}
