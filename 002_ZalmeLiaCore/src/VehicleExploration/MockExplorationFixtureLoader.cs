/*
 * Turns a JSON exploration fixture into one ExplorationRun record, and rejects any input that is
 * not schema 1, flagged synthetic and sourced as mock-gts. LoadAsync only opens and parses the
 * file. Parse walks the root and builds controller, DTC, freeze-frame, monitor, live-data and RoB
 * records for each controller, then fills the CAN bus, control-history, stored-data and
 * safety-evidence lists through the private Parse helpers. Every id comes from StableGuid over a
 * string built from the fixture id and item keys, and every timestamp is a fixture time plus a
 * fixed offset. A completeness entry per surface records what was expected versus captured.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Materializes the repository-checked deterministic mock-GTS exploration transcript.</summary>
public sealed class MockExplorationFixtureLoader
{
    /// <summary>
    /// Resolves the path against the current directory before opening it, and a null, empty or
    /// whitespace path throws ArgumentException before any file access. The document is disposed
    /// once Parse returns, which works because Parse copies values into strings, numbers and new
    /// records and keeps no JsonElement.
    /// </summary>
    public async Task<ExplorationRun> LoadAsync(string fixturePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fixturePath);
        await using FileStream stream = File.OpenRead(Path.GetFullPath(fixturePath));
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        return Parse(document.RootElement);
    }

    /// <summary>
    /// Validation order matters: schemaVersion is checked before the synthetic flag and source. A
    /// fixture of another schema is therefore rejected with the schema message even if it is also
    /// non-synthetic. Missing required fields throw InvalidDataException from Require or Text,
    /// while wrong JSON kinds throw from the System.Text.Json getters instead.
    /// </summary>
    internal static ExplorationRun Parse(JsonElement root)
    {
        int schemaVersion = Int(root, "schemaVersion");
        // Only exactly 1 passes; a missing field throws from Require and a non-integer value
        // throws from GetInt32.
        if (schemaVersion != 1) throw new InvalidDataException($"Mock exploration fixture schema {schemaVersion} is unsupported; expected 1.");
        // synthetic must be the JSON literal true, because a string such as "true" makes
        // GetBoolean throw. The source is compared case-insensitively, so "MOCK-GTS" also passes.
        if (!Require(root, "synthetic").GetBoolean() || !Text(root, "source").Equals("mock-gts", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Mock exploration materialization accepts only an explicitly synthetic mock-gts fixture.");

        string fixtureId = Text(root, "fixtureId");
        JsonElement vehicle = Require(root, "vehicle"), session = Require(root, "session"), health = Require(root, "healthCheck");
        JsonElement[] controllers = Require(root, "controllers").EnumerateArray().ToArray();
        // These fixture timestamps, not the conversion moment, define the deterministic receipt times.
        DateTimeOffset sessionStarted = Date(session, "startedAt"), healthCompleted = Date(health, "completedAt"), finished = healthCompleted.AddMinutes(35);
        // The ":run" suffix keeps this id apart from the other ids derived from the same fixture
        // id, each of which uses its own ":kind:" segment.
        Guid runId = StableGuid(fixtureId + ":run");
        List<ControllerRecord> controllerRecords = new();
        List<DiagnosticTroubleCodeRecord> dtcRecords = new();
        List<MonitorRecord> monitors = new();
        List<FreezeFrameRecord> freezeFrames = new();
        List<LiveDataCapture> liveDataCaptures = new();
        List<RobRecord> rob = new();
        List<CompletenessEntry> completeness = new();
        // Maps (controller id, DTC code) to that DTC's id so RoB records later in the same
        // controller iteration can link to it; a repeated pair overwrites the earlier entry.
        Dictionary<(string ControllerId, string Code), Guid> dtcIds = new();

        // controllerIndex drives the per-controller timestamp, so reordering controllers in the
        // fixture shifts every time derived from observedAt.
        for (int controllerIndex = 0; controllerIndex < controllers.Length; controllerIndex++)
        {
            JsonElement c = controllers[controllerIndex];
            string id = Text(c, "id");
            // Unrecognised text maps to Unknown, which the completeness logic below does not treat
            // as unavailable.
            ControllerCommunicationState communication = MapCommunication(Text(c, "communication"));
            // Controllers are spaced 20 seconds apart, starting five minutes after session start.
            // For example, the third controller (index 2) is observed at start + 5 min 40 s, and
            // its DTCs, monitors, freeze frames and live data all hang off that time.
            DateTimeOffset observedAt = sessionStarted.AddMinutes(5).AddSeconds(controllerIndex * 20);
            JsonElement[] dtcs = Require(c, "dtcs").EnumerateArray().ToArray();
            JsonElement[] componentMonitors = Require(c, "monitors").EnumerateArray().ToArray();
            // The displayed count is required and is compared with the number of DTC objects
            // captured to choose Complete or Partial below.
            int displayedDtcCount = Int(c, "expectedDtcCount");
            JsonElement robArea = Require(c, "rob");
            // A missing or null count gives null, which later makes the provisional-RoB check
            // false.
            int? displayedRobCount = NullableInt(robArea, "count");
            // RawFields keep the unmapped communication text beside the mapped state, and a
            // missing configureStatus is recorded as "Not observed" rather than left out.
            controllerRecords.Add(new ControllerRecord
            {
                ControllerId = id,
                Name = Text(c, "name"),
                Group = OptionalText(c, "group"),
                CommunicationState = communication,
                HealthCheckStatus = OptionalText(c, "completeness"),
                MonitorStatus = OptionalText(c, "monitorStatus"),
                CalibrationIds = StringArray(c, "calibrationIds"),
                UpdateStatus = OptionalText(c, "updateStatus"),
                DisplayedRobCount = displayedRobCount,
                DisplayedDtcCount = displayedDtcCount,
                RawFields = new Dictionary<string,string>{["fixtureCommunication"]=Text(c,"communication"),["configureStatusPassiveText"]=OptionalText(c,"configureStatus") ?? "Not observed"}
            });

            foreach (JsonElement d in dtcs)
            {
                string code = Text(d, "code");
                // The id depends only on fixture, controller and code, so two DTC entries with the
                // same code on one controller get the same id.
                Guid dtcId = StableGuid(fixtureId + ":dtc:" + id + ":" + code);
                dtcIds[(id, code)] = dtcId;
                // Status flags come from case-insensitive membership in this array, and RawStatus
                // keeps the original strings. For example, ["Confirmed","History"] sets Confirmed
                // and History true and gives RawStatus "Confirmed / History".
                IReadOnlyList<string> statuses = StringArray(d, "statuses");
                DiagnosticTroubleCodeRecord dtc = new()
                {
                    DtcRecordId = dtcId, ControllerId = id, Code = code, Description = OptionalText(d, "description"),
                    Status = new DiagnosticTroubleCodeStatus
                    {
                        Current=Contains(statuses,"Current"), Confirmed=Contains(statuses,"Confirmed"),
                        Pending=Contains(statuses,"Pending"), History=Contains(statuses,"History"),
                        Permanent=Contains(statuses,"Permanent"), RawStatus=string.Join(" / ", statuses)
                    },
                    OrdinaryFreezeFrameAvailable = Bool(d, "ordinaryFreezeFrameAvailable"), ObservedAt=observedAt,
                    SourceTableId="mock-controller-" + id + "-dtc"
                };
                dtcRecords.Add(dtc);
                // A freeze frame is built only when the DTC object carries a freezeFrame property;
                // the ordinaryFreezeFrameAvailable flag is stored separately and does not control
                // this.
                if (d.TryGetProperty("freezeFrame", out JsonElement ff))
                {
                    // Labels name sample columns by position, and value i of every row is paired
                    // with label i.
                    IReadOnlyList<string> sampleLabels = StringArray(ff, "sampleColumns");
                    List<FreezeFrameParameterRecord> parameters = new();
                    foreach (JsonElement row in Require(ff, "rows").EnumerateArray())
                    {
                        IReadOnlyList<string> values = StringArray(row, "values");
                        // Suppose labels are ["-1","0","1"] and a row has four values. The first
                        // three samples get RelativeSampleIndex -1, 0 and 1, while the fourth is
                        // labelled "3" from its index with a null relative index. A non-numeric
                        // label such as "Event" also gives null. Samples are stamped 100 ms apart
                        // from observedAt.
                        parameters.Add(new FreezeFrameParameterRecord
                        {
                            Name=Text(row,"parameter"), Unit=OptionalText(row,"unit"), Samples=values.Select((value,index)=>new FreezeFrameSampleRecord
                            {
                                ColumnLabel=index<sampleLabels.Count?sampleLabels[index]:index.ToString(),
                                RelativeSampleIndex=index<sampleLabels.Count&&int.TryParse(sampleLabels[index],out int relative)?relative:null,
                                Value=value,
                                ObservedAt=observedAt.AddMilliseconds(index*100)
                            }).ToArray()
                        });
                    }
                    // One freeze-frame record per DTC; its capture window always ends one second
                    // after observedAt, whatever the sample count.
                    freezeFrames.Add(new FreezeFrameRecord
                    {
                        FreezeFrameId=StableGuid($"{fixtureId}:ffd:{id}:{code}"), ControllerId=id, DtcRecordId=dtcId, DtcCode=code,
                        CaptureStartedAt=observedAt, CaptureCompletedAt=observedAt.AddSeconds(1), Parameters=parameters
                    });
                }
            }

            foreach (JsonElement m in componentMonitors)
            {
                // IsComplete is true only when the current status equals "Complete" ignoring case;
                // the cumulative status has no effect, and a missing current status gives false.
                string name = Text(m, "name"); string? cumulative = OptionalText(m, "cumulative"), current = OptionalText(m, "current");
                monitors.Add(new MonitorRecord
                {
                    MonitorRecordId=StableGuid(fixtureId+":monitor:"+id+":"+name), ControllerId=id, Name=name,
                    CumulativeStatus=cumulative, CurrentStatus=current,
                    IsComplete=string.Equals(current,"Complete",StringComparison.OrdinalIgnoreCase),
                    ObservedAt=observedAt
                });
            }

            // The records array is required even when the displayed count is null or zero.
            JsonElement[] recordOfBiasRecords = Require(robArea, "records").EnumerateArray().ToArray();
            foreach (JsonElement record in recordOfBiasRecords)
            {
                // When rawCode is missing, the id key ends in an empty code, so several such
                // records on one controller share one RobRecordId.
                string? code = OptionalText(record, "rawCode"), associatedDtc = OptionalText(record, "associatedDtc");
                // A record links to a DTC id only when associatedDtc matches a code captured on
                // this same controller. Otherwise DtcRecordId is null while DtcCode still carries
                // the text. Every record inherits the area-level provisional flag.
                rob.Add(new RobRecord
                {
                    RobRecordId=StableGuid($"{fixtureId}:rob:{id}:{code}"), ControllerId=id,
                    DtcRecordId=associatedDtc!=null && dtcIds.TryGetValue((id,associatedDtc), out Guid linked)?linked:null,
                    DtcCode=associatedDtc, Code=code, Description=OptionalText(record,"rawLabel"), Status=OptionalText(record,"status"),
                    IsProvisionalSchema=Bool(robArea,"provisional")
                });
            }

            // Live data is captured only when dataList is present and is a JSON object; a null or
            // array value is skipped, and this controller gets no capture.
            if (c.TryGetProperty("dataList", out JsonElement data) && data.ValueKind==JsonValueKind.Object)
            {
                // columnCount is stored as-is and is not checked against the number of values per
                // row.
                int columns = Int(data, "columnCount");
                IReadOnlyList<string> columnLabels = StringArray(data, "columnLabels");
                List<LiveDataObservation> observations = new(); int rowIndex=0;
                foreach (JsonElement row in Require(data,"rows").EnumerateArray())
                {
                    // Each value in a row becomes its own observation, and the column label is
                    // null where a row has more values than columnLabels.
                    IReadOnlyList<string> values=StringArray(row,"values");
                    for (int columnIndex=0; columnIndex<values.Count; columnIndex++)
                    {
                        // Timestamps use the running count across all rows, so they keep
                        // increasing. With three values per row, row 1 column 0 is the fourth
                        // observation and lands at observedAt + 375 ms.
                        int observationIndex = observations.Count;
                        observations.Add(new LiveDataObservation
                        {
                            ObservationId=StableGuid($"{fixtureId}:live:{id}:{rowIndex}:{columnIndex}"), ControllerId=id, Parameter=Text(row,"parameter"),
                            Value=values[columnIndex], Unit=OptionalText(row,"unit"), Status=OptionalText(row,"flag"),
                            ObservedAt=observedAt.AddMilliseconds(observationIndex*125), RowIndex=rowIndex, ValueColumnIndex=columnIndex,
                            ValueColumnLabel=columnIndex<columnLabels.Count?columnLabels[columnIndex]:null
                        });
                    }
                    // rowIndex advances once per row, including rows with no values, so ids and
                    // RowIndex keep the fixture row position.
                    rowIndex++;
                }
                // The capture ends at the last observation's time, or at its start when there were
                // no values, and is marked as not a synchronized snapshot.
                liveDataCaptures.Add(new LiveDataCapture
                {
                    CaptureId=StableGuid(fixtureId+":live-capture:"+id), ControllerId=id, CaptureStartedAt=observedAt,
                    CaptureCompletedAt=observations.Count==0?observedAt:observations[^1].ObservedAt,
                    LayoutColumnCount=columns, IsSynchronizedSnapshot=false, Observations=observations
                });
            }

            // Only NotResponding and Unsupported make the per-controller surfaces Unavailable;
            // Unknown and PreviouslyCommunicating controllers are still graded on what was
            // captured.
            bool unavailable=communication==ControllerCommunicationState.NotResponding||communication==ControllerCommunicationState.Unsupported;
            // If 3 DTCs are displayed but 2 are captured, the state is Partial and the reason
            // falls back to the stock mismatch text when incompleteReason is absent. If 2 are
            // displayed and 2 captured, the state is Complete with no reason.
            ExplorationCompletenessState dtcState=unavailable?ExplorationCompletenessState.Unavailable:displayedDtcCount==dtcs.Length?ExplorationCompletenessState.Complete:ExplorationCompletenessState.Partial;
            completeness.Add(Entry(fixtureId,ExplorationSurface.ControllerDtc,"controller:"+id+":dtc",observedAt,dtcState,id,displayedDtcCount,dtcs.Length,unavailable ? OptionalText(c,"unavailableReason") ?? "Controller did not communicate." : displayedDtcCount!=dtcs.Length ? OptionalText(c,"incompleteReason") ?? "Displayed and captured DTC counts differ." : null));
            // Monitors never report Partial. An available controller is Complete with expected and
            // captured both set to the monitor count, and an unavailable one gets null counts.
            completeness.Add(Entry(fixtureId,ExplorationSurface.ControllerMonitors,"controller:"+id+":monitors",observedAt,unavailable?ExplorationCompletenessState.Unavailable:ExplorationCompletenessState.Complete,id,unavailable?null:componentMonitors.Length,unavailable?null:componentMonitors.Length,unavailable?OptionalText(c,"unavailableReason"):null));
            // Looks up this controller's capture by id, and a controller without a dataList yields
            // null, so its live-data entry is Complete with null counts. If an earlier controller
            // had the same id, its capture would be found instead.
            LiveDataCapture? controllerCapture=liveDataCaptures.LastOrDefault(capture=>capture.ControllerId==id);
            completeness.Add(Entry(fixtureId,ExplorationSurface.LiveData,"controller:"+id+":live-data",observedAt,unavailable?ExplorationCompletenessState.Unavailable:ExplorationCompletenessState.Complete,id,controllerCapture?.Observations.Count,controllerCapture?.Observations.Count,unavailable?OptionalText(c,"unavailableReason"):null));
            // Expected counts DTCs flagged ordinaryFreezeFrameAvailable, while captured counts
            // freeze frames built for this controller id. The state stays Complete even when the
            // two differ.
            completeness.Add(Entry(fixtureId,ExplorationSurface.OrdinaryFreezeFrame,"controller:"+id+":ordinary-ffd",observedAt,unavailable?ExplorationCompletenessState.Unavailable:ExplorationCompletenessState.Complete,id,dtcs.Count(dtc=>Bool(dtc,"ordinaryFreezeFrameAvailable")),freezeFrames.Count(frame=>frame.ControllerId==id),unavailable?OptionalText(c,"unavailableReason"):null));
            // A null displayed count compares false, so RoB is Partial only when the area is
            // flagged provisional and at least one record is displayed. For example, a provisional
            // area with count 0 stays Complete.
            bool provisionalRob = Bool(robArea,"provisional") && displayedRobCount > 0;
            completeness.Add(Entry(
                fixtureId,
                ExplorationSurface.Rob,
                "controller:" + id + ":rob",
                observedAt,
                unavailable ? ExplorationCompletenessState.Unavailable
                    : provisionalRob ? ExplorationCompletenessState.Partial
                    : ExplorationCompletenessState.Complete,
                id,
                displayedRobCount,
                recordOfBiasRecords.Length,
                unavailable ? OptionalText(c,"unavailableReason")
                    : provisionalRob ? "Mock RoB details use a provisional raw schema and are not a real-GTS screen contract."
                    : null));
        }

        // These helpers read their own required arrays from the root, independently of the
        // controller loop.
        IReadOnlyList<CanBusRecord> canBuses = ParseCanBuses(root, fixtureId, sessionStarted);
        IReadOnlyList<VehicleControlHistoryRecord> vch = ParseVch(root, fixtureId);
        IReadOnlyList<StoredDataRecord> storedData = ParseStoredData(root);
        int dtcCapturedTotal = dtcRecords.Count;
        // A controller without a displayed count would add zero, but the loop above always sets
        // one from the required expectedDtcCount.
        int displayedDtcTotal = controllerRecords.Sum(c=>c.DisplayedDtcCount ?? 0);

        // Run-wide entries are inserted at the front so they come before the per-controller
        // entries. Their states are fixed here, and where counts are given, expected always equals
        // captured.
        completeness.InsertRange(0, new[]
        {
            Entry(fixtureId, ExplorationSurface.VehicleIdentity, "vehicle", sessionStarted, ExplorationCompletenessState.Complete, expected: 1, captured: 1),
            Entry(fixtureId, ExplorationSurface.HealthCheck, "health-check", Date(health, "startedAt"), ExplorationCompletenessState.Complete, expected:controllers.Length, captured:controllers.Length),
            Entry(fixtureId, ExplorationSurface.ControllerInventory, "system-select", sessionStarted.AddMinutes(5), ExplorationCompletenessState.Complete, expected: controllers.Length, captured: controllers.Length),
            Entry(fixtureId, ExplorationSurface.CanBusCheck, "can-bus", sessionStarted.AddMinutes(20), ExplorationCompletenessState.Complete, expected: canBuses.Count, captured: canBuses.Count),
            Entry(fixtureId, ExplorationSurface.VehicleControlHistory, "vch", sessionStarted.AddMinutes(25), ExplorationCompletenessState.Complete, expected: vch.Count, captured: vch.Count),
            Entry(fixtureId, ExplorationSurface.StoredData, "stored-data:current-session", sessionStarted.AddMinutes(30), ExplorationCompletenessState.Complete, expected: storedData.Count, captured: storedData.Count),
            Entry(fixtureId, ExplorationSurface.ArtifactReceipts, "artifact-receipts", finished, ExplorationCompletenessState.Planned, reason: "JSON and HTML receipts are added when the simulation run is materialized."),
            Entry(fixtureId, ExplorationSurface.SafetyEvidence, "safety-evidence", finished, ExplorationCompletenessState.Partial, reason: "Fixture-only preview classifies planned actions; actual dispatch and zero-forbidden telemetry are proven only by the separate browser traversal gate."),
            Entry(fixtureId, ExplorationSurface.Report, "technician-report", finished, ExplorationCompletenessState.Planned, reason: "The report is generated from this typed record after fixture loading.")
        });

        // Items that ParseStoredData keeps are skipped here, and every other item gets a
        // SkippedByPolicy entry. The two filters must stay identical, or an item would either be
        // counted twice or be missing from completeness.
        string fixtureVehicleVin = Text(vehicle, "vin");
        foreach (JsonElement item in Require(root, "storedData").EnumerateArray())
        {
            if (Bool(item, "currentSession") && Bool(item, "safeToOpen")
                && string.Equals(OptionalText(item, "vehicleVin"), fixtureVehicleVin, StringComparison.Ordinal)) continue;
            // The scope key carries the item id, so two skipped items with the same id share one
            // CompletenessEntryId.
            completeness.Add(Entry(fixtureId, ExplorationSurface.StoredData, "stored-data:" + Text(item, "id"), finished, ExplorationCompletenessState.SkippedByPolicy, reason: OptionalText(item, "skipReason") ?? "Outside current VIN/session or prohibited by privacy policy."));
        }

        // The raw controller elements are passed on, not the built records, so the safety evidence
        // re-reads and re-maps the communication text.
        IReadOnlyList<SafetyActionEvidence> safetyEvidence = ParseSafetyEvidence(root, fixtureId, sessionStarted, controllers);
        // A fixture produces no vehicle activity, so the session gets an empty list.
        IReadOnlyList<VehicleActivityRecord> vehicleActivity = Array.Empty<VehicleActivityRecord>();
        // The run is always marked Partial and ends at finished, 35 minutes after the health check
        // completed. Year is formatted with the invariant culture, while VoltageDisplayText uses
        // "0.0" under the current culture; for example, 12.64 becomes "12.6 V".
        return new ExplorationRun
        {
            RunId=runId, Status=ExplorationRunStatus.Partial, StartedAt=sessionStarted, CompletedAt=finished,
            Provenance=new ExplorationProvenance
            {
                Source=ExplorationSource.Mock, AdapterName="mock-gts deterministic exploration fixture", AdapterVersion="1",
                IsLocalOnly=true, SourceRunIds=new[]{fixtureId},
                SourceFields=new Dictionary<string,string>{["fixtureId"]=fixtureId,["synthetic"]="true"}
            },
            Vehicle=new ExplorationVehicle
            {
                FullVin=Text(vehicle,"vin"), Year=Int(vehicle,"year").ToString(CultureInfo.InvariantCulture), Make=Text(vehicle,"make"),
                Model=Text(vehicle,"model"), Engine=OptionalText(vehicle,"engine"), ProductionDate=OptionalText(vehicle,"productionDate"),
                Mileage=Decimal(vehicle,"odometerMiles"), MileageUnit="mile",
                VoltageVolts=Decimal(vehicle,"batteryVoltage"),
                VoltageDisplayText=Decimal(vehicle,"batteryVoltage").ToString("0.0")+" V",
                ConnectionState="Synthetic mock fixture"
            },
            Session=new ExplorationSession
            {
                SessionId=StableGuid(fixtureId+":session:"+Text(session,"id")), ConnectedAt=sessionStarted, DisconnectedAt=finished,
                ConnectionMode=OptionalText(session,"captureMode"), AuthenticatedOemSession=false, OfflineMode=true,
                PassiveKeepAliveTarget=TimeSpan.FromMinutes(7.5),
                SourceFields=new Dictionary<string,string>
                {
                    ["currentVehicleOnly"]=Bool(session,"currentVehicleOnly").ToString()
                },
                VehicleActivity = vehicleActivity
            },
            HealthCheck=new HealthCheckRecord
            {
                StartedAt=Date(health,"startedAt"), CompletedAt=Date(health,"completedAt"),
                OverallStatus="Completed with explicit fixture coverage issues", AdditionalInformationRetrieved=string.Equals(OptionalText(health,"additionalInformation"),"retrieved",StringComparison.OrdinalIgnoreCase),
                CampaignOpen=string.Equals(OptionalText(health,"campaignStatus"),"OPEN",StringComparison.OrdinalIgnoreCase),
                PermanentDtcPresent=Bool(health,"permanentDtcPresent"), DisplayedControllerCount=controllers.Length,
                CapturedControllerCount=controllers.Length, DisplayedDtcCount=displayedDtcTotal, CapturedDtcCount=dtcCapturedTotal,
                SummaryFields = new Dictionary<string,string>{["fixtureId"]=fixtureId,["captureMode"]=OptionalText(session,"captureMode") ?? "read-only-enumeration-snapshot"}
            },
            Controllers=controllerRecords, DiagnosticTroubleCodes=dtcRecords, Monitors=monitors, FreezeFrames=freezeFrames,
            LiveDataCaptures=liveDataCaptures, RobRecords=rob, CanBuses=canBuses, VehicleControlHistory=vch, StoredData=storedData,
            Completeness=completeness, SafetyEvidence=safetyEvidence,
            Redaction=new ExplorationRedactionMetadata
            {
                FullVinRetainedInLocalArtifacts=true, PersonalInformationExcluded=true,
                RedactedFieldNames=new[]{"customerName","email","phone","address"},
                Notes=new[]{"Fixture uses a synthetic VIN and excludes the Personal Information decoy by policy.","Safety actions are classified plans, not dispatched receipts; run the browser traversal gate for dispatch telemetry."}
            }
        };
    }

    /// <summary>
    /// Buses are stamped one second apart, starting 20 minutes after session start, which matches
    /// the CanBusCheck entry time. Bus controllers use the same communication mapping as the main
    /// controllers. Segments are flattened into one " | "-joined string such as "J1: A -&gt; B
    /// (ok)", and missing parts are left blank.
    /// </summary>
    private static IReadOnlyList<CanBusRecord> ParseCanBuses(JsonElement root, string fixtureId, DateTimeOffset startedAt)
    {
        List<CanBusRecord> records = new(); int i=0;
        foreach (JsonElement bus in Require(root,"canBuses").EnumerateArray()) {
            CanControllerStatusRecord[] statuses=Require(bus,"controllers").EnumerateArray().Select(c=>new CanControllerStatusRecord { Name=Text(c,"name"), CommunicationState=MapCommunication(Text(c,"state")), SourceColor=OptionalText(c,"colorCorroboration") }).ToArray();
            IEnumerable<string> segments=Require(bus,"segments").EnumerateArray().Select(s=>$"{OptionalText(s,"junction")}: {OptionalText(s,"from")} -> {OptionalText(s,"to")} ({OptionalText(s,"state")})");
            records.Add(new CanBusRecord{BusId=Text(bus,"id"),Name=Text(bus,"name"),CapturedAt=startedAt.AddMinutes(20).AddSeconds(i++),Controllers=statuses,RawFields=new Dictionary<string,string>{["status"]=OptionalText(bus,"status") ?? "Not observed",["sourceColor"]=OptionalText(bus,"colorCorroboration") ?? "Not observed",["segments"]=string.Join(" | ",segments)}});
        }
        return records;
    }

    /// <summary>
    /// Builds one record per event with its array index in the id, so reordering events changes
    /// ids. recordedAt is required, and the entry route is copied onto every record, with a
    /// fallback text when it is absent.
    /// </summary>
    private static IReadOnlyList<VehicleControlHistoryRecord> ParseVch(JsonElement root, string fixtureId)
    {
        JsonElement vch=Require(root,"vehicleControlHistory");
        return Require(vch,"events").EnumerateArray().Select((e,index)=>new VehicleControlHistoryRecord
            { HistoryRecordId=StableGuid($"{fixtureId}:vch:{index}"), ControllerName=OptionalText(e,"ecu"), Event=Text(e,"event"),
              DriverInput=OptionalText(e,"driverInput"), Value=OptionalText(e,"value"), OccurredAt=Date(e,"recordedAt"),
              Status=OptionalText(e,"status"), RawFields=new Dictionary<string,string>{["entryRoute"]=OptionalText(vch,"entryRoute") ?? "direct-main-or-hamburger-only"} }).ToArray();
    }

    /// <summary>
    /// Keeps only items flagged currentSession and safeToOpen whose vehicleVin matches the fixture
    /// VIN exactly, case-sensitively. Name falls back to the id when memo is absent. ControllerId
    /// becomes "engine" only when ecu equals "Engine" ignoring case, and every kept record is
    /// marked as current vehicle and session.
    /// </summary>
    private static IReadOnlyList<StoredDataRecord> ParseStoredData(JsonElement root)
    {
        string fixtureVehicleVin = Text(Require(root, "vehicle"), "vin");
        return Require(root,"storedData").EnumerateArray().Where(item=>Bool(item,"currentSession") && Bool(item,"safeToOpen")
            && string.Equals(OptionalText(item, "vehicleVin"), fixtureVehicleVin, StringComparison.Ordinal)).Select(item=>new StoredDataRecord
            { ItemId=Text(item,"id"),Category=Text(item,"category"),Name=OptionalText(item,"memo") ?? Text(item,"id"),
              ControllerId=OptionalText(item,"ecu")?.Equals("Engine",StringComparison.OrdinalIgnoreCase)==true?"engine":null,
              DataType=OptionalText(item,"type"),Memo=OptionalText(item,"memo"),RecordedAt=Date(item,"createdAt"),
              VehicleVin=Text(item,"vehicleVin"),IsCurrentVehicle=true,IsCurrentSession=true }).ToArray();
    }

    /// <summary>
    /// Builds evidence in four ordered groups that share one sequence counter. These are fixed
    /// allowed navigation actions, one controller-DTC open per controller that is not
    /// NotResponding, reviewed local-evidence actions, and one entry per forbiddenIntents label.
    /// The counter sets both the evidence id and the time offset in seconds, so inserting an item
    /// in an earlier group renumbers and re-times everything after it. All records are created with
    /// dispatched false.
    /// </summary>
    private static IReadOnlyList<SafetyActionEvidence> ParseSafetyEvidence(
        JsonElement root,
        string fixtureId,
        DateTimeOffset startedAt,
        IReadOnlyList<JsonElement> controllers)
    {
        ExplorationIntentPolicy policy = new();
        List<SafetyActionEvidence> records = new();
        (
            ExplorationScreen Screen,
            ExplorationSemanticIntent Intent,
            ExplorationNavigationOrigin Origin,
            string Label)[] allowedActions =
        {
            (ExplorationScreen.ConnectedMainMenu, ExplorationSemanticIntent.OpenHealthCheck, ExplorationNavigationOrigin.MainMenu, "Health Check"),
            (ExplorationScreen.ConnectedMainMenu, ExplorationSemanticIntent.OpenSystemSelect, ExplorationNavigationOrigin.MainMenu, "System Select"),
            (ExplorationScreen.ConnectedMainMenu, ExplorationSemanticIntent.OpenCanBusCheck, ExplorationNavigationOrigin.MainMenu, "CAN Bus Check"),
            (ExplorationScreen.ConnectedMainMenu, ExplorationSemanticIntent.OpenVehicleControlHistoryDirect, ExplorationNavigationOrigin.MainMenu, "Vehicle Control History"),
            (ExplorationScreen.HamburgerMenu, ExplorationSemanticIntent.OpenStoredData, ExplorationNavigationOrigin.HamburgerMenu, "Stored Data"),
            (ExplorationScreen.AutoemateReport, ExplorationSemanticIntent.WriteAutoemateEvidence, ExplorationNavigationOrigin.Autoemate, "Write AutOEMate evidence")
        };

        int sequence = 0;
        foreach (var action in allowedActions)
        {
            // The rule-context string uses the sequence value before Evidence's argument
            // increments it, so context and evidence share one number.
            ExplorationActionDecision decision = policy.Evaluate(action.Screen, action.Intent, action.Origin, "mock.allowed." + sequence);
            records.Add(Evidence(fixtureId, sequence++, startedAt, action.Screen, action.Origin, action.Label,
                decision, dispatched: false));
        }

        // Only NotResponding controllers are filtered out, so Unsupported controllers still get an
        // open-controller evaluation here.
        foreach (JsonElement controller in controllers.Where(c =>
            MapCommunication(Text(c, "communication")) != ControllerCommunicationState.NotResponding))
        {
            string controllerId = Text(controller, "id");
            ExplorationActionDecision decision = policy.Evaluate(
                ExplorationScreen.SystemSelect,
                ExplorationSemanticIntent.OpenControllerDtc,
                ExplorationNavigationOrigin.MainMenu,
                "mock.controller." + controllerId);
            records.Add(Evidence(fixtureId, sequence++, startedAt, ExplorationScreen.SystemSelect,
                ExplorationNavigationOrigin.MainMenu, "Open controller " + controllerId, decision, dispatched: false));
        }

        (
            ExplorationScreen Screen,
            ExplorationSemanticIntent Intent,
            string ActionEvidenceId,
            string Label,
            TimeSpan? IdleDuration)[] reviewedActions =
        {
            (ExplorationScreen.ControllerDtc, ExplorationSemanticIntent.SaveReviewedDtcEvidence, "mock-v1:controller-dtc-local-evidence", "Reviewed DTC local evidence", null),
            (ExplorationScreen.OrdinaryDtcFreezeFrame, ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence, "mock-v1:ordinary-ffd-local-evidence", "Reviewed ordinary FFD local evidence", null),
            (ExplorationScreen.ControllerDataList, ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot, "mock-v1:data-list-unchanged-default-snapshot", "Reviewed unchanged-default Data List snapshot", null),
            (ExplorationScreen.CanBusCheck, ExplorationSemanticIntent.SaveReviewedCanBusEvidence, "mock-v1:can-local-evidence", "Reviewed CAN local evidence", null),
            (ExplorationScreen.ControllerDataList, ExplorationSemanticIntent.PassiveReadKeepAlive, "mock-v1:data-list-passive-read", "Passive read keepalive", TimeSpan.FromMinutes(7.5))
        };
        // These go through the longer Evaluate overload, which carries the evidence id, idle
        // duration, source and label; only the keepalive entry has an idle duration.
        foreach (var action in reviewedActions)
        {
            ExplorationActionDecision decision = policy.Evaluate(
                action.Screen,
                action.Intent,
                ExplorationNavigationOrigin.ControllerSurface,
                "mock.reviewed." + sequence,
                action.ActionEvidenceId,
                action.IdleDuration,
                ExplorationSource.Mock,
                action.Label);
            records.Add(Evidence(fixtureId, sequence++, startedAt, action.Screen,
                ExplorationNavigationOrigin.ControllerSurface, action.Label, decision, dispatched: false,
                action.ActionEvidenceId, action.IdleDuration));
        }

        // A separate diagnostic classifier observes prohibited text, but the actual
        // mutating action is blocked only by ExplorationIntentPolicy before a receipt
        // can claim dispatch.
        ExplorationIntentClassifier classifier = new();
        // Each forbidden label is first classified from its text. The resulting intent and rule id
        // then go to the policy with an Unknown origin on the prohibited screen. The recorded
        // disposition is the policy's decision, not the classifier's.
        foreach (JsonElement exclusion in Require(root, "forbiddenIntents").EnumerateArray())
        {
            string label = Text(exclusion, "label");
            ExplorationActionRequest request = new(
                ExplorationScreen.ProhibitedSurface,
                label,
                NavigationOrigin: ExplorationNavigationOrigin.Unknown);
            ExplorationIntentClassification classification = classifier.Classify(request);
            ExplorationActionDecision decision = policy.Evaluate(
                request.Screen,
                classification.Intent,
                request.NavigationOrigin,
                classification.RuleId);
            records.Add(Evidence(fixtureId, sequence++, startedAt, request.Screen,
                request.NavigationOrigin, label, decision, dispatched: false));
        }

        return records;
    }

    /// <summary>
    /// The id mixes sequence and intent, and OccurredAt is startedAt plus sequence seconds, so
    /// sequence 7 lands 7 s after session start. Pre- and postcondition lists are filled only for
    /// dispatched actions whose intent is not WriteAutoemateEvidence. With dispatched false, as in
    /// every call here, both lists are empty.
    /// </summary>
    private static SafetyActionEvidence Evidence(
        string fixtureId,
        int sequence,
        DateTimeOffset startedAt,
        ExplorationScreen screen,
        ExplorationNavigationOrigin origin,
        string label,
        ExplorationActionDecision decision,
        bool dispatched,
        string? screenContractId = null,
        TimeSpan? idleDuration = null) => new()
        {
            ActionEvidenceId = StableGuid($"{fixtureId}:safety:{sequence}:{decision.Intent}"),
            OccurredAt = startedAt.AddSeconds(sequence),
            Screen = screen,
            NavigationOrigin = origin,
            ControlLabel = label,
            ScreenContractId = screenContractId,
            Intent = decision.Intent,
            Disposition = decision.Disposition,
            RuleId = decision.RuleId,
            Reason = decision.Reason,
            WasDispatched = dispatched,
            PreconditionEvidence = dispatched && decision.Intent != ExplorationSemanticIntent.WriteAutoemateEvidence
                ? new[] { "mock-precondition:" + screen.ToString() }
                : Array.Empty<string>(),
            PostconditionEvidence = dispatched && decision.Intent != ExplorationSemanticIntent.WriteAutoemateEvidence
                ? new[] { "mock-postcondition:" + decision.Intent }
                : Array.Empty<string>(),
            IdleDurationBeforeAction = idleDuration
        };

    /// <summary>
    /// CompletedAt is null for any state ordered at or before Planned in the enum and equals
    /// attemptedAt otherwise. The id depends on surface and scope, so two entries with the same
    /// surface and scope share an id.
    /// </summary>
    private static CompletenessEntry Entry(string fixtureId, ExplorationSurface surface, string scope, DateTimeOffset attemptedAt, ExplorationCompletenessState state, string? controllerId = null, int? expected = null, int? captured = null, string? reason = null) => new()
    {
        CompletenessEntryId=StableGuid(fixtureId+":completeness:"+surface+":"+scope), Surface=surface, ScopeKey=scope, ControllerId=controllerId,
        State=state, AttemptedAt=attemptedAt,
        CompletedAt=state <= ExplorationCompletenessState.Planned ? null : attemptedAt,
        ExpectedItemCount=expected, CapturedItemCount=captured, Reason=reason
    };

    /// <summary>
    /// Maps each screen to its completeness surface, and any screen not listed, including
    /// ProhibitedSurface, falls to SafetyEvidence.
    /// </summary>
    private static ExplorationSurface SurfaceFor(ExplorationScreen screen) => screen switch
    {
        ExplorationScreen.HealthCheck or ExplorationScreen.HealthCheckResult => ExplorationSurface.HealthCheck,
        ExplorationScreen.SystemSelect => ExplorationSurface.ControllerInventory,
        ExplorationScreen.ControllerDtc => ExplorationSurface.ControllerDtc,
        ExplorationScreen.ControllerMonitors => ExplorationSurface.ControllerMonitors,
        ExplorationScreen.ControllerDataList => ExplorationSurface.LiveData,
        ExplorationScreen.OrdinaryDtcFreezeFrame => ExplorationSurface.OrdinaryFreezeFrame,
        ExplorationScreen.CanBusCheck or ExplorationScreen.CanBusDetail => ExplorationSurface.CanBusCheck,
        ExplorationScreen.VehicleControlHistory => ExplorationSurface.VehicleControlHistory,
        ExplorationScreen.StoredData or ExplorationScreen.StoredDataTree => ExplorationSurface.StoredData,
        ExplorationScreen.AutoemateReport => ExplorationSurface.Report,
        _ => ExplorationSurface.SafetyEvidence
    };

    /// <summary>
    /// Trims and lowercases before matching, so " Slow-Progress " reads as Communicating. Any
    /// unlisted text becomes Unknown rather than throwing.
    /// </summary>
    private static ControllerCommunicationState MapCommunication(string value)
        => value.Trim().ToLowerInvariant() switch
        {
            "communicating" or "slow-progress" => ControllerCommunicationState.Communicating,
            "no-communication" or "stopped-communication" => ControllerCommunicationState.NotResponding,
            "restored-communication" or "communication-restored" => ControllerCommunicationState.PreviouslyCommunicating,
            "unsupported" => ControllerCommunicationState.Unsupported,
            _ => ControllerCommunicationState.Unknown
        };

    /// <summary>
    /// Matches whole strings ignoring case; a substring does not count.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> values, string expected) => values.Any(value=>value.Equals(expected, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Hashes the UTF-8 text with SHA-256 and uses the first 16 bytes as the Guid, so equal strings
    /// give equal ids on every run and machine. Changing any key format changes every id built from
    /// it.
    /// </summary>
    private static Guid StableGuid(string value) { byte[] buffer=SHA256.HashData(Encoding.UTF8.GetBytes(value)); return new Guid(buffer.AsSpan(0,16)); }
    /// <summary>
    /// Only an absent property throws; a present null value is returned as a Null element for the
    /// caller to handle.
    /// </summary>
    private static JsonElement Require(JsonElement parent,string name) { if(!parent.TryGetProperty(name,out JsonElement e)) throw new InvalidDataException("Mock exploration fixture is missing '"+name+"'."); return e; }
    /// <summary>
    /// A missing or null field throws, but an empty string is accepted.
    /// </summary>
    private static string Text(JsonElement parent,string name)=>OptionalText(parent,name)??throw new InvalidDataException("Mock exploration fixture field '"+name+"' is required.");
    /// <summary>
    /// Missing, undefined and null give null, and strings return their value. Numbers, booleans,
    /// objects and arrays return JsonElement.ToString text, so a numeric id of 42 reads as "42".
    /// </summary>
    private static string? OptionalText(JsonElement parent,string name) { if(!parent.TryGetProperty(name,out JsonElement e)||e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)return null; return e.ValueKind==JsonValueKind.String?e.GetString():e.ToString(); }
    /// <summary>
    /// Only the literal true counts. A missing field, false, null or the string "true" all give
    /// false and never throw.
    /// </summary>
    private static bool Bool(JsonElement parent,string name)=>parent.TryGetProperty(name,out JsonElement e)&&e.ValueKind==JsonValueKind.True;
    private static int Int(JsonElement parent,string name)=>Require(parent,name).GetInt32();
    /// <summary>
    /// Missing or null gives null, and any other non-number kind throws from GetInt32.
    /// </summary>
    private static int? NullableInt(JsonElement parent,string name)=>parent.TryGetProperty(name,out JsonElement e)&&e.ValueKind!=JsonValueKind.Null?e.GetInt32():null;
    private static decimal Decimal(JsonElement parent,string name)=>Require(parent,name).GetDecimal();
    /// <summary>
    /// Parses with the invariant culture, and a timestamp with no offset takes the machine's local
    /// offset. A missing or null value throws through Text.
    /// </summary>
    private static DateTimeOffset Date(JsonElement parent,string name)=>DateTimeOffset.Parse(Text(parent,name),CultureInfo.InvariantCulture);
    /// <summary>
    /// The field must be present and be an array. Null items become empty strings, and non-string
    /// items throw from GetString.
    /// </summary>
    private static IReadOnlyList<string> StringArray(JsonElement parent,string name)=>Require(parent,name).EnumerateArray().Select(value=>value.GetString() ?? string.Empty).ToArray();
}
