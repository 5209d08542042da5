/*
 * Turns an ExplorationRun into a VehicleExplorationReportDocument through the single public entry
 * point, FromRun, which builds each report section with the private mappers below. It first
 * indexes artifact receipts by id, maps the completeness entries and builds the controller list,
 * which includes placeholder controllers for evidence that names an id the run does not list. Most
 * section states come from run.Completeness through ResolveSurfaceState, which maps each entry and
 * keeps the most severe one as ranked by StateSeverity. Controller ids are matched
 * case-insensitively through IdEquals, with null treated as empty. When a report directory is
 * given, rooted paths are made relative to it.
 */
using System.Globalization;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>
/// Converts the lossless aggregate-boundary exploration model into the
/// presentation-oriented vehicle-exploration report contract. This adapter is
/// deliberately deterministic and side-effect free: callers own rendering,
/// storage and redaction decisions for the supplied receipts.
/// </summary>
public static class VehicleExplorationReportAdapter
{
    /// <summary>
    /// Throws ArgumentNullException for a null run. With a null reportDirectory, paths keep their
    /// form apart from backslashes becoming slashes. With a null generatedAt, the time falls back
    /// to the latest Report receipt, then CompletedAt, then StartedAt.
    /// </summary>
    public static VehicleExplorationReportDocument FromRun(
        ExplorationRun run,
        string? reportDirectory = null,
        DateTimeOffset? generatedAt = null)
    {
        ArgumentNullException.ThrowIfNull(run);

        // Receipts with an empty Guid are dropped, and receipts that share an id keep only the
        // first in sequence order, so ToDictionary never meets a duplicate key.
        var artifactLookup = run.ArtifactReceipts
            .Where(receipt => receipt.ArtifactReceiptId != Guid.Empty)
            .GroupBy(receipt => receipt.ArtifactReceiptId)
            .ToDictionary(group => group.Key, group => group.First());
        // Completeness rows resolve names against run.Controllers only, not against the
        // placeholder controllers built next, so an entry for an unlisted id shows the raw id.
        var completeness = run.Completeness
            .Select(entry => MapCompleteness(entry, run.Controllers, reportDirectory))
            .ToArray();

        // Built once so that the session detail's controller count and the per-controller
        // reconciliations use the same list, placeholders included.
        var controllers = BuildControllers(run);

        // GeneratedAt casts each time to DateTimeOffset? so that LastOrDefault yields null when
        // there is no Report receipt, which lets the ?? chain fall through. StoredData keeps only
        // items flagged for both the current vehicle and the current session.
        return new VehicleExplorationReportDocument
        {
            SchemaVersion = run.SchemaVersion,
            RunId = run.RunId,
            Vehicle = new VehicleExplorationReportVehicle
            {
                Vin = run.Vehicle.FullVin,
                Year = run.Vehicle.Year,
                Make = run.Vehicle.Make,
                Model = JoinNonEmpty(run.Vehicle.Model, run.Vehicle.Engine),
                Odometer = FormatMileage(run.Vehicle.Mileage, run.Vehicle.MileageUnit),
                Voltage = run.Vehicle.VoltageDisplayText ?? FormatVoltage(run.Vehicle.VoltageVolts)
            },
            Session = new VehicleExplorationReportSession
            {
                StartedAt = run.StartedAt,
                CompletedAt = run.CompletedAt,
                StatusDetail = BuildSessionDetail(run, controllers.Count)
            },
            Provenance = new VehicleExplorationReportProvenance
            {
                CaptureSource = SourceLabel(run.Provenance.Source),
                Transport = JoinNonEmpty(run.Provenance.AdapterName, run.Provenance.AdapterVersion),
                GtsVersion = run.Provenance.GtsVersion,
                AppVersion = run.Provenance.AutoemateVersion,
                GeneratedAt = generatedAt ?? run.ArtifactReceipts
                    .Where(receipt => receipt.Kind == ExplorationArtifactKind.Report)
                    .Select(receipt => (DateTimeOffset?)receipt.CreatedAt)
                    .OrderBy(value => value)
                    .LastOrDefault() ?? run.CompletedAt ?? run.StartedAt,
                RedactionNote = BuildRedactionNote(run.Redaction),
                Notes = BuildProvenanceNotes(run)
            },
            HealthCheck = MapHealthCheck(run),
            OverallState = MapRunStatus(run.Status),
            Controllers = controllers,
            CanBuses = run.CanBuses.Select(bus => MapCanBus(run, bus)).ToArray(),
            VehicleControlHistory = run.VehicleControlHistory.Select(item => MapVehicleControlHistory(run, item)).ToArray(),
            StoredData = run.StoredData
                .Where(item => item.IsCurrentVehicle && item.IsCurrentSession)
                .Select(item => MapStoredData(run, item, artifactLookup, reportDirectory))
                .ToArray(),
            Reconciliations = BuildReconciliations(run, controllers),
            Completeness = completeness,
            Artifacts = BuildArtifacts(run, reportDirectory)
        };
    }

    /// <summary>
    /// Maps every listed controller, then appends one placeholder for each controller id that is
    /// referenced by DTC, monitor, freeze-frame, live-data or ROB records but absent from
    /// run.Controllers, so that evidence still appears under some controller.
    /// </summary>
    private static IReadOnlyList<VehicleExplorationReportController> BuildControllers(ExplorationRun run)
    {
        var controllers = run.Controllers.Select(controller => MapController(run, controller)).ToList();
        // Case-insensitive to agree with IdEquals, so "ECM" and "ecm" count as the same known
        // controller.
        var knownIds = run.Controllers.Select(controller => controller.ControllerId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var referencedIds = run.DiagnosticTroubleCodes.Select(item => item.ControllerId)
            .Concat(run.Monitors.Select(item => item.ControllerId))
            .Concat(run.FreezeFrames.Select(item => item.ControllerId))
            .Concat(run.LiveDataCaptures.Select(item => item.ControllerId))
            .Concat(run.RobRecords.Select(item => item.ControllerId))
            .Where(controllerId => !knownIds.Contains(controllerId));

        // Distinct is case-insensitive and keeps the first spelling seen, so "ecm" then "ECM" give
        // one placeholder named "Unattributed controller ecm". A blank id gets the generic name,
        // and the Unknown state makes ResolveControllerState report NotObserved.
        foreach (var controllerId in referencedIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            controllers.Add(MapController(run, new ControllerRecord
            {
                ControllerId = controllerId,
                Name = string.IsNullOrWhiteSpace(controllerId) ? "Unattributed controller evidence" : $"Unattributed controller {controllerId}",
                CommunicationState = ControllerCommunicationState.Unknown
            }));
        }

        return controllers;
    }

    /// <summary>
    /// Every evidence list is filtered with IdEquals against this controller's id, so a controller
    /// whose id is null or empty gathers all records whose id is null or empty.
    /// </summary>
    private static VehicleExplorationReportController MapController(ExplorationRun run, ControllerRecord controller)
    {
        var records = run.DiagnosticTroubleCodes.Where(item => IdEquals(item.ControllerId, controller.ControllerId)).ToArray();
        // Source falls back to the run-level capture source label when a record carries no
        // SourceTableId.
        var dtcs = records.Select(item => new VehicleExplorationReportDtc
        {
            Code = item.Code,
            Description = item.Description,
            Status = DtcStatusLabel(item.Status),
            Source = item.SourceTableId ?? SourceLabel(run.Provenance.Source),
            IsPermanentOnly = DiagnosticTroubleCodePolicy.IsPermanentOnly(item.Status)
        }).ToArray();
        // Detail follows the nullable IsComplete: true gives "Complete", false gives "Not
        // complete", and null gives no detail.
        var monitors = run.Monitors
            .Where(item => IdEquals(item.ControllerId, controller.ControllerId))
            .Select(item => new VehicleExplorationReportMonitor
            {
                Name = item.Name,
                Status = JoinNonEmpty(item.CumulativeStatus, item.CurrentStatus),
                Detail = item.IsComplete == true ? "Complete" : item.IsComplete == false ? "Not complete" : null
            })
            .ToArray();
        // Resolved once per controller and shared by every freeze-frame row; the ROB and live-data
        // states below work the same way for their own surfaces.
        var freezeFrameState = ResolveSurfaceState(run, ExplorationSurface.OrdinaryFreezeFrame, controller.ControllerId);
        var freezeFrames = run.FreezeFrames
            .Where(item => IdEquals(item.ControllerId, controller.ControllerId))
            .Select(item => new VehicleExplorationReportFreezeFrame
            {
                DtcCode = item.DtcCode,
                State = freezeFrameState,
                CapturedAt = item.CaptureCompletedAt,
                Detail = $"Capture interval {FormatTimestamp(item.CaptureStartedAt)} to {FormatTimestamp(item.CaptureCompletedAt)}.",
                Parameters = MapFreezeFrameParameters(item.Parameters)
            })
            .ToArray();
        // Every ROB row repeats the controller's DisplayedRobCount rather than a count of its own.
        var robState = ResolveSurfaceState(run, ExplorationSurface.Rob, controller.ControllerId);
        var robRecords = run.RobRecords
            .Where(item => IdEquals(item.ControllerId, controller.ControllerId))
            .Select(item => new VehicleExplorationReportRob
            {
                Label = JoinNonEmpty(item.SourceLabel, item.Code, item.DtcCode),
                State = robState,
                DisplayedCount = controller.DisplayedRobCount,
                Detail = JoinNonEmpty(item.Description, item.Status, item.IsProvisionalSchema ? "Provisional raw schema." : null),
                RawFields = item.RawFields
            })
            .ToArray();
        // In each capture, Sequence is the 1-based position in that capture's observation list and
        // restarts at 1 for the next capture.
        var liveState = ResolveSurfaceState(run, ExplorationSurface.LiveData, controller.ControllerId);
        var liveDataCaptures = run.LiveDataCaptures
            .Where(item => IdEquals(item.ControllerId, controller.ControllerId))
            .Select(item => new VehicleExplorationReportLiveDataCapture
            {
                State = liveState,
                StartedAt = item.CaptureStartedAt,
                CompletedAt = item.CaptureCompletedAt,
                Detail = JoinNonEmpty(
                    $"{item.LayoutColumnCount.ToString(CultureInfo.InvariantCulture)}-column layout.",
                    item.SynchronizationCaveat),
                Observations = item.Observations
                    .Select((observation, index) => new VehicleExplorationReportLiveDataObservation
                    {
                        Sequence = index + 1,
                        Parameter = observation.Parameter,
                        Value = observation.Value,
                        Unit = observation.Unit,
                        StatusOrFlag = JoinNonEmpty(observation.Status, observation.ValueColumnLabel),
                        ObservedAt = observation.ObservedAt
                    })
                    .ToArray()
            })
            .ToArray();
        // The first ControllerDtc completeness entry for this controller, or null when there is
        // none.
        var ddtc = run.Completeness
            .FirstOrDefault(entry => entry.Surface == ExplorationSurface.ControllerDtc && IdEquals(entry.ControllerId, controller.ControllerId));
        // For a module snapshot the displayed count is hidden (null) unless the DTC surface is
        // Unavailable or SkippedByPolicy; a missing entry also hides it, because a null State
        // matches the is-not pattern. Other runs always keep the controller's count. A null count
        // later keeps the controller out of the per-controller reconciliations.
        int? displayedDtcCount = IsModuleSnapshot(run)
            && ddtc?.State is not (ExplorationCompletenessState.Unavailable or ExplorationCompletenessState.SkippedByPolicy)
                ? null
                : controller.DisplayedDtcCount;
        // Passes the number of captured DTC rows so a complete DTC surface with zero rows can be
        // reported as NoDtc.
        var controllerState = ResolveControllerState(run, controller, dtcs.Length);
        // OutcomeDetail prefers the Reason of the most severe completeness entry and falls back to
        // HealthCheckStatus when there is no entry or its Reason is null.
        var worstCompleteness = WorstCompletenessEntry(run, controller.ControllerId);
        // Calibrations deserializes the "calibrationUpdates" raw field as JSON; a JSON null gives
        // an empty array, and invalid JSON raises JsonException out of FromRun. CalibrationId is
        // null when there are no ids, otherwise the ids joined with ", ".
        return new VehicleExplorationReportController
        {
            Key = controller.ControllerId,
            Name = controller.Name,
            Address = controller.Address,
            CommunicationStatus = Humanize(controller.CommunicationState.ToString()),
            CalibrationId = controller.CalibrationIds.Count == 0 ? null : string.Join(", ", controller.CalibrationIds),
            UpdateStatus = controller.UpdateStatus,
            Calibrations = controller.RawFields.TryGetValue("calibrationUpdates", out var calibrationJson)
                ? JsonSerializer.Deserialize<CalibrationUpdate[]>(calibrationJson, JsonDefaults.Options) ?? Array.Empty<CalibrationUpdate>()
                : Array.Empty<CalibrationUpdate>(),
            MonitorStatus = controller.MonitorStatus,
            Configure = controller.RawFields.GetValueOrDefault("configure"),
            DisplayedRobCount = controller.DisplayedRobCount,
            RobDisplay = controller.RawFields.GetValueOrDefault("robDisplay"),
            State = controllerState,
            DisplayedDtcCount = displayedDtcCount,
            DtcCountReconciled = IsDtcCountReconciled(run, controller, records),
            Dtcs = dtcs,
            Monitors = monitors,
            FreezeFrames = freezeFrames,
            RobRecords = robRecords,
            LiveDataCaptures = liveDataCaptures,
            OutcomeDetail = worstCompleteness?.Reason ?? controller.HealthCheckStatus
        };
    }

    /// <summary>
    /// Emits one row per sample, so a parameter with two samples gives two rows with the same name
    /// and unit. A parameter with no samples gives a single row with its Status in the Sample
    /// column and a null Value.
    /// </summary>
    private static IReadOnlyList<VehicleExplorationReportFreezeFrameParameter> MapFreezeFrameParameters(IReadOnlyList<FreezeFrameParameterRecord> parameters)
    {
        var rows = new List<VehicleExplorationReportFreezeFrameParameter>();
        foreach (var parameter in parameters)
        {
            if (parameter.Samples.Count == 0)
            {
                rows.Add(new VehicleExplorationReportFreezeFrameParameter
                {
                    Name = parameter.Name,
                    Unit = parameter.Unit,
                    Sample = parameter.Status,
                    Value = null
                });
                continue;
            }

            rows.AddRange(parameter.Samples.Select(sample => new VehicleExplorationReportFreezeFrameParameter
            {
                Name = parameter.Name,
                Unit = parameter.Unit,
                Sample = sample.ColumnLabel,
                Value = sample.Value
            }));
        }

        return rows;
    }

    /// <summary>
    /// Returns null when the run has no health check.
    /// </summary>
    private static VehicleExplorationReportHealthCheck? MapHealthCheck(ExplorationRun run)
    {
        if (run.HealthCheck is null)
        {
            return null;
        }

        var healthCheck = run.HealthCheck;
        // With a null controller id, every HealthCheck entry counts whatever its controller. The
        // mismatch test below applies only when both counts of a pair are present.
        var state = ResolveSurfaceState(run, ExplorationSurface.HealthCheck, null);
        if ((healthCheck.DisplayedControllerCount is not null
                && healthCheck.CapturedControllerCount is not null
                && healthCheck.DisplayedControllerCount != healthCheck.CapturedControllerCount)
            || (healthCheck.DisplayedDtcCount is not null
                && healthCheck.CapturedDtcCount is not null
                && healthCheck.DisplayedDtcCount != healthCheck.CapturedDtcCount))
        {
            // When displayed and captured controller or DTC counts differ, a module snapshot keeps
            // its surface state and any other run is reported as Failed.
            state = IsModuleSnapshot(run)
                ? state
                : VehicleExplorationReportState.Failed;
        }

        return new VehicleExplorationReportHealthCheck
        {
            State = state,
            StartedAt = healthCheck.StartedAt,
            CompletedAt = healthCheck.CompletedAt,
            OverallStatus = healthCheck.OverallStatus,
            AdditionalInformationRetrieved = healthCheck.AdditionalInformationRetrieved,
            CampaignOpen = healthCheck.CampaignOpen,
            PermanentDtcPresent = healthCheck.PermanentDtcPresent,
            DisplayedControllerCount = healthCheck.DisplayedControllerCount,
            CapturedControllerCount = healthCheck.CapturedControllerCount,
            DisplayedDtcCount = healthCheck.DisplayedDtcCount,
            CapturedDtcCount = healthCheck.CapturedDtcCount,
            SummaryFields = healthCheck.SummaryFields
        };
    }

    /// <summary>
    /// Base state is the worst CanBusCheck entry across the run, so every bus starts from the same
    /// value. Any NotResponding or Unsupported node makes the bus Unavailable, which takes priority
    /// over a PreviouslyCommunicating node making it Partial. Healthy requires a Complete base and
    /// every node Communicating, so an empty bus with a Complete base also becomes Healthy.
    /// </summary>
    private static VehicleExplorationReportCanBus MapCanBus(ExplorationRun run, CanBusRecord bus)
    {
        var state = ResolveSurfaceState(run, ExplorationSurface.CanBusCheck, null);
        if (bus.Controllers.Any(controller => controller.CommunicationState is ControllerCommunicationState.NotResponding or ControllerCommunicationState.Unsupported))
        {
            state = VehicleExplorationReportState.Unavailable;
        }
        else if (bus.Controllers.Any(controller => controller.CommunicationState == ControllerCommunicationState.PreviouslyCommunicating))
        {
            state = VehicleExplorationReportState.Partial;
        }
        else if (state == VehicleExplorationReportState.Complete && bus.Controllers.All(controller => controller.CommunicationState == ControllerCommunicationState.Communicating))
        {
            state = VehicleExplorationReportState.Healthy;
        }

        // Only Communicating nodes are counted: three nodes with one PreviouslyCommunicating give
        // "2 of 3 nodes communicating" and the state Partial.
        var communicating = bus.Controllers.Count(controller => controller.CommunicationState == ControllerCommunicationState.Communicating);
        return new VehicleExplorationReportCanBus
        {
            Name = bus.Name,
            State = state,
            Status = communicating.ToString(CultureInfo.InvariantCulture) + " of " + bus.Controllers.Count.ToString(CultureInfo.InvariantCulture) + " nodes communicating",
            Detail = JoinNonEmpty(bus.JunctionOrSegment, FormatTimestamp(bus.CapturedAt)),
            Nodes = bus.Controllers.Select(controller => new VehicleExplorationReportCanNode
            {
                Name = controller.Name,
                Address = controller.ControllerId,
                Status = Humanize(controller.CommunicationState.ToString())
            }).ToArray()
        };
    }

    /// <summary>
    /// Value and Unit are joined first so they form one segment of the detail; every event shares
    /// the run-wide VehicleControlHistory state.
    /// </summary>
    private static VehicleExplorationReportVchEvent MapVehicleControlHistory(ExplorationRun run, VehicleControlHistoryRecord item) =>
        new()
        {
            Timestamp = item.OccurredAt,
            Controller = item.ControllerName ?? item.ControllerId,
            Event = item.Event,
            Detail = JoinNonEmpty(item.Section, item.DriverInput, JoinNonEmpty(item.Value, item.Unit), item.Status, item.Warning),
            State = ResolveSurfaceState(run, ExplorationSurface.VehicleControlHistory, null)
        };

    /// <summary>
    /// The receipt is found through the lookup built in FromRun. A missing id or an unknown receipt
    /// leaves Size and RelativePath null.
    /// </summary>
    private static VehicleExplorationReportStoredData MapStoredData(
        ExplorationRun run,
        StoredDataRecord item,
        IReadOnlyDictionary<Guid, ArtifactReceipt> artifactLookup,
        string? reportDirectory)
    {
        ArtifactReceipt? artifact = null;
        // The property pattern unwraps the nullable Guid, so only a present id is looked up.
        if (item.ArtifactReceiptId is { } receiptId)
        {
            artifactLookup.TryGetValue(receiptId, out artifact);
        }

        return new VehicleExplorationReportStoredData
        {
            Name = item.Name,
            Kind = JoinNonEmpty(item.Category, item.DataType),
            Timestamp = item.RecordedAt,
            Size = FormatBytes(artifact?.SizeBytes),
            State = ResolveSurfaceState(run, ExplorationSurface.StoredData, null),
            Detail = JoinNonEmpty(item.ControllerId, $"{item.Values.Count.ToString(CultureInfo.InvariantCulture)} captured fields"),
            RelativePath = artifact is null ? null : ToRelativePath(artifact.LocalPath, reportDirectory)
        };
    }

    /// <summary>
    /// Always emits two source rows, for controller inventory and for DTCs, then one row for each
    /// controller whose displayed DTC count differs from its number of DTC rows. Counts come from
    /// provenance SourceFields under several alias keys.
    /// </summary>
    private static IReadOnlyList<VehicleExplorationReportReconciliation> BuildReconciliations(
        ExplorationRun run,
        IReadOnlyList<VehicleExplorationReportController> controllers)
    {
        var reconciliations = new List<VehicleExplorationReportReconciliation>();
        var uiaControllerCount = ReadSourceCount(run.Provenance.SourceFields, "uiaControllerCount", "uiaControllers", "uiaModuleCount");
        var uiaDtcCount = ReadSourceCount(run.Provenance.SourceFields, "uiaDtcCount", "uiaDtcs");
        if (run.Provenance.Source == ExplorationSource.GtsUia)
        {
            // ??= fills a UIA count only when no alias parsed. For a GtsUia source with no fields,
            // no health check and 5 controllers, the controller count becomes 5. GTSE counts have
            // no fallback, so that row would be NotObserved.
            uiaControllerCount ??= run.HealthCheck?.CapturedControllerCount ?? run.Controllers.Count;
            uiaDtcCount ??= run.HealthCheck?.CapturedDtcCount ?? run.DiagnosticTroubleCodes.Count;
        }

        var gtseControllerCount = ReadSourceCount(run.Provenance.SourceFields, "gtseControllerCount", "gtseControllers", "gtseModuleCount");
        var gtseDtcCount = ReadSourceCount(run.Provenance.SourceFields, "gtseDtcCount", "gtseDtcs");

        reconciliations.Add(CreateSourceReconciliation("Controller inventory", uiaControllerCount, gtseControllerCount));
        reconciliations.Add(CreateSourceReconciliation("Diagnostic trouble codes", uiaDtcCount, gtseDtcCount));

        // Controllers with a null displayed count, including module snapshots hidden at
        // assignment, and controllers whose counts already match produce no row.
        foreach (var controller in controllers.Where(candidate =>
            candidate.DisplayedDtcCount is { } displayedCount && displayedCount != candidate.Dtcs.Count))
        {
            var permanentOnlyCount = controller.Dtcs.Count(dtc => dtc.IsPermanentOnly);
            reconciliations.Add(new VehicleExplorationReportReconciliation
            {
                Surface = controller.Name + " DTC detail",
                PrimarySource = "Health Check displayed count",
                PrimaryCount = controller.DisplayedDtcCount,
                ComparisonSource = "Controller detail capture",
                ComparisonCount = controller.Dtcs.Count,
                State = controller.DtcCountReconciled ? VehicleExplorationReportState.Complete : VehicleExplorationReportState.Failed,
                Detail = controller.DtcCountReconciled
                    ? $"Counts reconcile: controller detail contains {permanentOnlyCount} additional permanent-only DTC(s). Every row and both counts are retained."
                    : "Displayed and captured detail counts differ; the mismatch is retained."
            });
        }

        return reconciliations;
    }

    /// <summary>
    /// True when the displayed count equals the number of records. Otherwise it is true only when
    /// the policy classifies the gap as PermanentOnlySupplement and exactly one ControllerDtc entry
    /// for the controller records those same expected and captured counts, is Complete and has a
    /// non-blank Reason. With displayed 2 and 3 records, the entry must read expected 2 and
    /// captured 3. A null displayed count gives false.
    /// </summary>
    private static bool IsDtcCountReconciled(
        ExplorationRun run,
        ControllerRecord controller,
        IReadOnlyList<DiagnosticTroubleCodeRecord> records)
    {
        if (controller.DisplayedDtcCount is not { } displayedCount)
        {
            return false;
        }

        if (displayedCount == records.Count)
        {
            return true;
        }

        if (DiagnosticTroubleCodePolicy.ReconcileDirectControllerDisplayedCount(displayedCount, records)
            != DiagnosticTroubleCodeCountReconciliation.PermanentOnlySupplement)
        {
            return false;
        }

        var completeness = run.Completeness
            .Where(entry => entry.Surface == ExplorationSurface.ControllerDtc
                && IdEquals(entry.ControllerId, controller.ControllerId)
                && entry.ExpectedItemCount == displayedCount
                && entry.CapturedItemCount == records.Count)
            .ToArray();
        // Requiring exactly one match means that both no matching entry and several matching
        // entries fail.
        return completeness.Length == 1
            && completeness[0].State == ExplorationCompletenessState.Complete
            && !string.IsNullOrWhiteSpace(completeness[0].Reason);
    }

    /// <summary>
    /// Both counts equal gives Complete, both present but different gives Failed (12 against 11,
    /// for example), and either one missing gives NotObserved.
    /// </summary>
    private static VehicleExplorationReportReconciliation CreateSourceReconciliation(string surface, int? uiaCount, int? gtseCount)
    {
        var state = uiaCount.HasValue && gtseCount.HasValue
            ? uiaCount.Value == gtseCount.Value ? VehicleExplorationReportState.Complete : VehicleExplorationReportState.Failed
            : VehicleExplorationReportState.NotObserved;
        var detail = state switch
        {
            VehicleExplorationReportState.Complete => "UIA and GTSE counts match.",
            VehicleExplorationReportState.Failed => "UIA and GTSE counts differ; neither count was hidden.",
            _ => "Both UIA and parsed GTSE counts are required for reconciliation; one or both were not observed."
        };
        return new VehicleExplorationReportReconciliation
        {
            Surface = surface,
            PrimarySource = "GTS UIA",
            PrimaryCount = uiaCount,
            ComparisonSource = "GTSE",
            ComparisonCount = gtseCount,
            State = state,
            Detail = detail
        };
    }

    /// <summary>
    /// Receipts are listed first, then report paths. AddReportPathArtifact skips any path whose
    /// relative form is already listed, so a receipt wins over the same report path and repeated
    /// preview paths collapse to one. Receipts themselves are not deduplicated.
    /// </summary>
    private static IReadOnlyList<VehicleExplorationReportArtifact> BuildArtifacts(ExplorationRun run, string? reportDirectory)
    {
        var artifacts = run.ArtifactReceipts.Select(receipt => new VehicleExplorationReportArtifact
        {
            Label = JoinNonEmpty(Humanize(receipt.Kind.ToString()), Path.GetFileName(receipt.LocalPath)),
            Kind = Humanize(receipt.Kind.ToString()),
            RelativePath = ToRelativePath(receipt.LocalPath, reportDirectory),
            Sha256 = receipt.Sha256,
            CreatedAt = receipt.CreatedAt
        }).ToList();

        AddReportPathArtifact(artifacts, "Exploration JSON", "JSON", run.ReportPaths.ExplorationJsonPath, reportDirectory);
        AddReportPathArtifact(artifacts, "Technician HTML report", "HTML", run.ReportPaths.HtmlReportPath, reportDirectory);
        AddReportPathArtifact(artifacts, "Technician PDF report", "PDF", run.ReportPaths.PdfReportPath, reportDirectory);
        foreach (var preview in run.ReportPaths.PreviewImagePaths)
        {
            AddReportPathArtifact(artifacts, "Report preview", "Image", preview, reportDirectory);
        }

        foreach (var local in run.ReportPaths.OtherLocalPaths)
        {
            AddReportPathArtifact(artifacts, "Local evidence", "Other", local, reportDirectory);
        }

        return artifacts;
    }

    private static void AddReportPathArtifact(
        ICollection<VehicleExplorationReportArtifact> artifacts,
        string label,
        string kind,
        string? path,
        string? reportDirectory)
    {
        // The duplicate test compares relative paths ignoring case and skips blank paths. Entries
        // added here carry no Sha256 or CreatedAt.
        if (string.IsNullOrWhiteSpace(path) || artifacts.Any(artifact =>
            string.Equals(artifact.RelativePath, ToRelativePath(path, reportDirectory), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        artifacts.Add(new VehicleExplorationReportArtifact
        {
            Label = label,
            Kind = kind,
            RelativePath = ToRelativePath(path, reportDirectory)
        });
    }

    /// <summary>
    /// The name comes from the first controller with a matching id, otherwise the raw id. The
    /// counts sentence is left out only when both counts are null, so expected 4 with no captured
    /// count reads "Expected 4; captured not observed.". Evidence paths are made relative and
    /// joined with "; ".
    /// </summary>
    private static VehicleExplorationReportCompleteness MapCompleteness(
        CompletenessEntry entry,
        IReadOnlyList<ControllerRecord> controllers,
        string? reportDirectory)
    {
        var controller = controllers.FirstOrDefault(item => IdEquals(item.ControllerId, entry.ControllerId))?.Name;
        var expected = entry.ExpectedItemCount is null && entry.CapturedItemCount is null
            ? null
            : $"Expected {entry.ExpectedItemCount?.ToString(CultureInfo.InvariantCulture) ?? "not observed"}; captured {entry.CapturedItemCount?.ToString(CultureInfo.InvariantCulture) ?? "not observed"}.";
        return new VehicleExplorationReportCompleteness
        {
            Surface = Humanize(entry.Surface.ToString()),
            Controller = controller ?? entry.ControllerId,
            State = MapCompletenessState(entry.State),
            Detail = JoinNonEmpty(entry.Reason, expected),
            Evidence = entry.EvidencePaths.Count == 0
                ? null
                : string.Join("; ", entry.EvidencePaths.Select(path => ToRelativePath(path, reportDirectory)))
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins. Communication failure gives Unavailable,
    /// Unknown gives NotObserved, and no entries gives NotObserved. The worst entry is returned if
    /// it is a failure state. Next come the DTC-surface rules. Then any NotObserved or
    /// NotApplicable entry gives NotObserved, and finally Complete is returned when all entries are
    /// Complete or skipped.
    /// </summary>
    private static VehicleExplorationReportState ResolveControllerState(ExplorationRun run, ControllerRecord controller, int capturedDtcCount)
    {
        if (controller.CommunicationState is ControllerCommunicationState.NotResponding or ControllerCommunicationState.Unsupported
            or ControllerCommunicationState.UnexpectedResults)
        {
            return VehicleExplorationReportState.Unavailable;
        }

        if (controller.CommunicationState == ControllerCommunicationState.Unknown)
        {
            return VehicleExplorationReportState.NotObserved;
        }

        var entries = run.Completeness.Where(entry => IdEquals(entry.ControllerId, controller.ControllerId)).ToArray();
        if (entries.Length == 0)
        {
            return VehicleExplorationReportState.NotObserved;
        }

        // OrderByDescending is stable, so when severities tie the earliest entry's state is the
        // one kept.
        var worst = entries.Select(entry => MapCompletenessState(entry.State)).OrderByDescending(StateSeverity).First();
        if (IsFailure(worst))
        {
            return worst;
        }

        var dtcEntry = entries.FirstOrDefault(entry => entry.Surface == ExplorationSurface.ControllerDtc);
        // A missing DTC entry, or one that is NotObserved or NotApplicable, outranks every
        // non-failure outcome for the controller.
        if (dtcEntry is null or { State: ExplorationCompletenessState.NotObserved or ExplorationCompletenessState.NotApplicable })
        {
            return VehicleExplorationReportState.NotObserved;
        }

        // NoDtc is produced only here: a Complete DTC surface with zero captured rows. A Complete
        // surface with rows goes on to the remaining checks.
        if (dtcEntry.State == ExplorationCompletenessState.Complete && capturedDtcCount == 0)
        {
            return VehicleExplorationReportState.NoDtc;
        }

        if (dtcEntry.State == ExplorationCompletenessState.SkippedByPolicy)
        {
            return VehicleExplorationReportState.PolicySkipped;
        }

        if (entries.Any(entry => entry.State is ExplorationCompletenessState.NotObserved or ExplorationCompletenessState.NotApplicable))
        {
            return VehicleExplorationReportState.NotObserved;
        }

        // An entry whose raw state is not one of the named values maps to NotObserved, which is
        // not a failure, so it reaches this line and yields NotObserved.
        return entries.All(entry => entry.State is ExplorationCompletenessState.Complete or ExplorationCompletenessState.SkippedByPolicy)
            ? VehicleExplorationReportState.Complete
            : VehicleExplorationReportState.NotObserved;
    }

    /// <summary>
    /// A null controller id matches every entry for the surface; no matching entries gives
    /// NotObserved.
    /// </summary>
    private static VehicleExplorationReportState ResolveSurfaceState(ExplorationRun run, ExplorationSurface surface, string? controllerId)
    {
        var entries = run.Completeness
            .Where(entry => entry.Surface == surface && (controllerId is null || IdEquals(entry.ControllerId, controllerId)))
            .ToArray();
        return entries.Length == 0
            ? VehicleExplorationReportState.NotObserved
            : entries.Select(entry => MapCompletenessState(entry.State)).OrderByDescending(StateSeverity).First();
    }

    /// <summary>
    /// Returns the entry itself so its Reason can be used; severity ties keep the earliest entry,
    /// and the result is null when the controller has no entries.
    /// </summary>
    private static CompletenessEntry? WorstCompletenessEntry(ExplorationRun run, string controllerId) =>
        run.Completeness
            .Where(entry => IdEquals(entry.ControllerId, controllerId))
            .OrderByDescending(entry => StateSeverity(MapCompletenessState(entry.State)))
            .FirstOrDefault();

    /// <summary>
    /// Cancelled runs are reported as Failed; any status not listed becomes NotObserved.
    /// </summary>
    private static VehicleExplorationReportState MapRunStatus(ExplorationRunStatus status) => status switch
    {
        ExplorationRunStatus.Completed => VehicleExplorationReportState.Complete,
        ExplorationRunStatus.Partial => VehicleExplorationReportState.Partial,
        ExplorationRunStatus.Failed or ExplorationRunStatus.Cancelled => VehicleExplorationReportState.Failed,
        _ => VehicleExplorationReportState.NotObserved
    };

    /// <summary>
    /// NotObserved, NotApplicable and any raw state not listed all map to NotObserved.
    /// </summary>
    private static VehicleExplorationReportState MapCompletenessState(ExplorationCompletenessState state) => state switch
    {
        ExplorationCompletenessState.Complete => VehicleExplorationReportState.Complete,
        ExplorationCompletenessState.Unavailable => VehicleExplorationReportState.Unavailable,
        ExplorationCompletenessState.SkippedByPolicy => VehicleExplorationReportState.PolicySkipped,
        ExplorationCompletenessState.TimedOut => VehicleExplorationReportState.TimedOut,
        ExplorationCompletenessState.Partial => VehicleExplorationReportState.Partial,
        ExplorationCompletenessState.Failed => VehicleExplorationReportState.Failed,
        _ => VehicleExplorationReportState.NotObserved
    };

    /// <summary>
    /// Higher means worse. NotObserved (3) outranks Complete (1), so a surface with one Complete
    /// entry and one NotObserved entry reports NotObserved. Healthy, NoDtc and any other state
    /// score 0, below Complete.
    /// </summary>
    private static int StateSeverity(VehicleExplorationReportState state) => state switch
    {
        VehicleExplorationReportState.Failed => 8,
        VehicleExplorationReportState.TimedOut => 7,
        VehicleExplorationReportState.Unavailable => 6,
        VehicleExplorationReportState.Partial => 5,
        VehicleExplorationReportState.PolicySkipped => 4,
        VehicleExplorationReportState.NotObserved => 3,
        VehicleExplorationReportState.Complete => 1,
        _ => 0
    };

    /// <summary>
    /// Uses the dictionary's own key comparer through TryGetValue, unlike ReadSourceCount, which
    /// scans keys ignoring case. The value must equal "true" ignoring case.
    /// </summary>
    private static bool IsModuleSnapshot(ExplorationRun run) =>
        run.Provenance.SourceFields.TryGetValue("moduleSnapshot", out var value)
        && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PolicySkipped and NotObserved are not treated as failures, so ResolveControllerState goes on
    /// to its DTC-surface checks for them.
    /// </summary>
    private static bool IsFailure(VehicleExplorationReportState state) =>
        state is VehicleExplorationReportState.Partial or VehicleExplorationReportState.Unavailable
            or VehicleExplorationReportState.TimedOut or VehicleExplorationReportState.Failed;

    /// <summary>
    /// Tries the alias keys in order. The first key that is present with an integer value wins, and
    /// a key whose value does not parse moves on to the next alias. For fields {"UIADTCS":"7"} and
    /// keys ("uiaDtcCount", "uiaDtcs"), the result is 7.
    /// </summary>
    private static int? ReadSourceCount(IReadOnlyDictionary<string, string> fields, params string[] keys)
    {
        foreach (var key in keys)
        {
            var field = fields.FirstOrDefault(field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary returns a default pair with a null Key when nothing
            // matches, which is why the Key is tested.
            if (field.Key is not null && int.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// A permanent-only classification overrides the flags. Otherwise the set flags are joined with
    /// " / " in a fixed order, so Current and Confirmed give "Current / Confirmed". With no flags
    /// set, the label is RawStatus or "Not observed".
    /// </summary>
    private static string DtcStatusLabel(DiagnosticTroubleCodeStatus status)
    {
        if (DiagnosticTroubleCodePolicy.IsPermanentOnly(status))
        {
            return "Permanent only*";
        }

        var labels = new List<string>();
        if (status.Current) labels.Add("Current");
        if (status.Confirmed) labels.Add("Confirmed");
        if (status.Pending) labels.Add("Pending");
        if (status.History) labels.Add("History");
        if (status.Permanent) labels.Add("Permanent");
        return labels.Count == 0 ? status.RawStatus ?? "Not observed" : string.Join(" / ", labels);
    }

    /// <summary>
    /// The controller count includes placeholder controllers; the connection mode and interface are
    /// omitted when blank.
    /// </summary>
    private static string BuildSessionDetail(ExplorationRun run, int controllerCount) =>
        JoinNonEmpty("Run status: " + Humanize(run.Status.ToString()) + ".",
            controllerCount.ToString(CultureInfo.InvariantCulture) + " controllers represented.",
            run.Session.ConnectionMode,
            run.Session.VehicleInterface);

    /// <summary>
    /// The first note is always present and is chosen by IsLocalOnly. It is followed by one note
    /// per source run id and then the redaction notes in their given order.
    /// </summary>
    private static IReadOnlyList<string> BuildProvenanceNotes(ExplorationRun run)
    {
        var notes = new List<string> { run.Provenance.IsLocalOnly ? "Capture is marked local-only." : "Capture source is not marked local-only; review retention policy." };
        notes.AddRange(run.Provenance.SourceRunIds.Select(sourceRunId => "Source run: " + sourceRunId));
        notes.AddRange(run.Redaction.Notes);
        return notes;
    }

    /// <summary>
    /// The two flag sentences always appear; the field list is added only when at least one field
    /// name was redacted.
    /// </summary>
    private static string BuildRedactionNote(ExplorationRedactionMetadata redaction)
    {
        var redactedFields = redaction.RedactedFieldNames.Count == 0
            ? null
            : "Redacted fields: " + string.Join(", ", redaction.RedactedFieldNames) + ".";
        return JoinNonEmpty(
            redaction.FullVinRetainedInLocalArtifacts ? "Full VIN retained in local artifacts." : "Full VIN not retained.",
            redaction.PersonalInformationExcluded ? "Personal information excluded." : "Personal-information exclusion is not confirmed.",
            redactedFields);
    }

    /// <summary>
    /// The two listed sources get fixed labels, and any other source gets its humanized enum name.
    /// </summary>
    private static string SourceLabel(ExplorationSource source) => source switch
    {
        ExplorationSource.GtsCdp => "GTS CDP",
        ExplorationSource.GtsUia => "GTS UIA",
        _ => Humanize(source.ToString())
    };

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros, so 100.50 with "mi" becomes
    /// "100.5 · mi".
    /// </summary>
    private static string? FormatMileage(decimal? mileage, string? unit) =>
        mileage is null ? null : JoinNonEmpty(mileage.Value.ToString("0.##", CultureInfo.InvariantCulture), unit);

    /// <summary>
    /// "0.0#" always shows one decimal and at most two: 12 becomes "12.0 V" and 12.456 becomes
    /// "12.46 V".
    /// </summary>
    private static string? FormatVoltage(decimal? voltage) =>
        voltage is null ? null : voltage.Value.ToString("0.0#", CultureInfo.InvariantCulture) + " V";

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB, so 1023 gives "1023
    /// B", 1536 gives "1.5 KB", and very large sizes stay in GB. Bytes are printed without
    /// decimals.
    /// </summary>
    private static string? FormatBytes(long? bytes)
    {
        if (bytes is null)
        {
            return null;
        }

        string[] units = ["B", "KB", "MB", "GB"];
        var value = (double)bytes.Value;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return value.ToString(unitIndex == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[unitIndex];
    }

    /// <summary>
    /// The default DateTimeOffset is treated as a missing timestamp.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset timestamp) =>
        timestamp == default ? "Not observed" : timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null or blank path, a missing report directory or an unrooted path is returned with
    /// backslashes turned to slashes, and null stays null. With the directory /out/report, the path
    /// /out/report/img/a.png becomes "img/a.png" and /out/raw/x.json becomes "../raw/x.json".
    /// </summary>
    private static string? ToRelativePath(string? path, string? reportDirectory)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(reportDirectory) || !Path.IsPathRooted(path))
        {
            return path?.Replace('\\', '/');
        }

        try
        {
            return Path.GetRelativePath(Path.GetFullPath(reportDirectory), Path.GetFullPath(path)).Replace('\\', '/');
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // On a listed path exception the original path is returned unchanged, without slash
            // conversion.
            return path;
        }
    }

    /// <summary>
    /// Null and empty ids compare equal; other ids compare ordinally ignoring case.
    /// </summary>
    private static bool IdEquals(string? left, string? right) =>
        string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inserts a space before each uppercase letter that follows a character that is not uppercase,
    /// so "NotResponding" becomes "Not Responding", while "PDFReport" stays unchanged because
    /// capitals in a run are never split. A blank input gives an empty string.
    /// </summary>
    private static string Humanize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The extra capacity leaves room for inserted spaces. The first character is copied
        // without a check, so a leading capital gets no space.
        var characters = new List<char>(value.Length + 8) { value[0] };
        for (int index = 1; index < value.Length; index++)
        {
            var character = value[index];
            var previous = value[index - 1];
            if (char.IsUpper(character) && !char.IsUpper(previous))
            {
                characters.Add(' ');
            }

            characters.Add(character);
        }

        return new string(characters.ToArray());
    }

    /// <summary>
    /// Drops null or whitespace values, trims the rest and joins them with " · ". When every value
    /// is blank, the result is an empty string, not null.
    /// </summary>
    private static string? JoinNonEmpty(params string?[] values) =>
        string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()));
}
