/*
 * Rebuilds the saved report for one workflow run from the files left in its run directory.
 * LoadAsync first turns each Health Check scan JSON under "reports" into a page, merging in its
 * matching raw table when it lines up. It then loads vehicle exploration runs found anywhere below
 * the run directory, and after that module snapshot checkpoints from directories not already
 * covered. Every artifact must belong to the run and to the same VIN; if the run has no VIN, the
 * first accepted artifact's VIN is adopted for the checks that follow. A file that fails with an
 * artifact-class exception becomes a warning rather than aborting the load, and when no scan page
 * exists a "Captured Health Check" page is synthesized from a baseline or exploration report.
 */
using System.Text.Json;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.Core;

public static class SavedAutomationReportLoader
{
    /// <summary>
    /// Cancellation surfaces as an exception, because IsArtifactError does not include cancellation
    /// exceptions; other per-file failures only add warnings to the returned report.
    /// </summary>
    public static async Task<SavedAutomationReport> LoadAsync(
        WorkflowRun run,
        CancellationToken cancellationToken = default)
    {
        var pages = new List<SavedHealthCheckPage>();
        var healthCheckReports = new List<VehicleExplorationReportDocument>();
        // Directories whose exploration data is already in healthCheckReports, compared
        // case-insensitively, so a checkpoint in the same directory is not loaded a second time.
        var includedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        string runDirectory = Path.GetFullPath(run.RunDirectory);
        // A missing run directory yields an empty report carrying a single warning, rather than an
        // exception.
        if (!Directory.Exists(runDirectory))
        {
            return new SavedAutomationReport(
                run,
                pages,
                healthCheckReports,
                new[] { "This run's saved files are no longer available on this PC." });
        }

        // Recursive search that skips reparse points, so symbolic links and junctions below the
        // run directory are not followed.
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        string reportDirectory = Path.Combine(runDirectory, "reports");
        // Starts as the run's VIN; the ??= assignments below fill it from the first accepted
        // artifact only while it is null.
        string expectedVin = run.Vehicle.Vin;
        if (Directory.Exists(reportDirectory))
        {
            // This search is not recursive and only covers the top level of "reports". It matches
            // scan-data.json and tiered files such as scan-data-initial.json, but not the raw
            // tables named scan-data-raw-*.json.
            string[] scanFiles = Directory.EnumerateFiles(reportDirectory, "scan-data*.json")
                .Where(path => !Path.GetFileName(path)
                    .StartsWith("scan-data-raw-", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // When tiered captures exist, the untiered file is dropped. For example,
            // {scan-data.json, scan-data-initial.json, scan-data-post-clear.json} leaves only the
            // initial and post-clear files. The name comparison is case-sensitive.
            if (scanFiles.Any(path => Path.GetFileName(path) != "scan-data.json"))
            {
                scanFiles = scanFiles
                    .Where(path => Path.GetFileName(path) != "scan-data.json")
                    .ToArray();
            }

            // Any path containing "post-clear" sorts after the others, so the initial page
            // precedes the post-clear page; ties are broken by path.
            foreach (string scanPath in scanFiles.OrderBy(
                path => path.Contains("post-clear", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(path => path))
            {
                try
                {
                    string scanJson = await File.ReadAllTextAsync(scanPath, cancellationToken);
                    // The options are copied so the shared defaults stay unchanged. Respecting
                    // nullable annotations makes a null in a non-nullable property fail as a
                    // JsonException, and a JSON literal null is turned into an
                    // InvalidDataException.
                    ScanData? scan = JsonSerializer.Deserialize<ScanData>(
                        scanJson,
                        new JsonSerializerOptions(JsonDefaults.Options)
                        {
                            RespectNullableAnnotations = true,
                            PropertyNameCaseInsensitive = true,
                        }) ?? throw new InvalidDataException("Empty Health Check capture.");
                    // Null collections or null entries would break FromScan and the module merge
                    // below, so they reject the whole file.
                    if (scan.Vehicle is null || scan.Modules is null || scan.Dtcs is null ||
                        scan.Modules.Any(module => module is null) ||
                        scan.Dtcs.Any(dtc => dtc is null))
                        throw new InvalidDataException(
                            "The saved Health Check contains an empty module or DTC entry.");
                    // The scan's run id must equal the run's exactly. The VIN only has to match
                    // when a VIN is already expected.
                    if (scan.RunId != run.Id || !SameVehicle(expectedVin, scan.Vehicle.Vin))
                        throw new InvalidDataException(
                            "The saved Health Check belongs to a different run or vehicle.");
                    expectedVin ??= scan.Vehicle.Vin;

                    // Derives the tier from the file name, e.g. "scan-data-post-clear" becomes
                    // "-post-clear" and then "post-clear", while "scan-data" becomes an empty
                    // tier.
                    string tier = Path.GetFileNameWithoutExtension(scanPath)
                        .Replace("scan-data", "", StringComparison.Ordinal)
                        .TrimStart('-');
                    string label = tier switch
                    {
                        "post-clear" => "Post-clear Health Check",
                        "initial" or "pre-clear" => "Initial Health Check",
                        _ => "Health Check",
                    };
                    // An empty tier maps to "latest", so scan-data.json pairs with
                    // scan-data-raw-latest.json and scan-data-initial.json pairs with
                    // scan-data-raw-initial.json.
                    string tableSuffix = tier.Length == 0 ? "latest" : tier;
                    string tablePath = Path.Combine(
                        reportDirectory,
                        $"scan-data-raw-{tableSuffix}.json");
                    SavedHealthCheckTable? table = null;
                    if (File.Exists(tablePath))
                    {
                        try
                        {
                            string tableJson = await File.ReadAllTextAsync(
                                tablePath,
                                cancellationToken);
                            // The same table JSON is read twice: once as a display table and once
                            // through TryBuildCapture as structured modules that may replace the
                            // saved ones.
                            table = ReadTable(tableJson);
                            (GtsHealthCheckResultCapture? repaired, _) =
                                GtsHealthCheckResultReader.TryBuildCapture(
                                    tableJson,
                                    "GTS CDP");
                            // A VIN mismatch is thrown into the inner catch, which discards the
                            // table but keeps the page built from the scan.
                            if (repaired is not null && !SameVehicle(scan.Vehicle.Vin, repaired.Vehicle.Vin))
                                throw new InvalidDataException(
                                    "The original table belongs to a different vehicle.");
                            // Merging requires a one-to-one match by name and DTC count. For
                            // example, saved {A:2, B:0} with repaired {A:2, B:0} merges, but
                            // repaired {A:2, B:1} leaves the scan untouched.
                            if (repaired is not null &&
                                repaired.Modules.Count == scan.Modules.Count &&
                                SameVehicle(scan.Vehicle.Vin, repaired.Vehicle.Vin) &&
                                repaired.Modules.All(module => scan.Modules.Count(
                                    saved => saved.Name == module.Name &&
                                    saved.DtcCount == module.DtcCount) == 1))
                            {
                                // Each saved module is replaced by the repaired module of the same
                                // name, keeping the saved Address. Saved HealthCheckFields win
                                // unless they are empty.
                                scan = scan with
                                {
                                    Modules = scan.Modules.Select(saved =>
                                        repaired.Modules.Single(module => module.Name == saved.Name) with
                                        {
                                            Address = saved.Address,
                                        }).ToArray(),
                                    HealthCheckFields = scan.HealthCheckFields.Count > 0
                                        ? scan.HealthCheckFields
                                        : repaired.HealthCheckFields,
                                };
                            }
                        }
                        catch (Exception exception) when (IsArtifactError(exception))
                        {
                            // Clearing the table means the page still appears, showing the scan's
                            // structured modules without the raw table.
                            table = null;
                            warnings.Add(
                                $"{label}: the original table file is unreadable or does not match " +
                                "this vehicle; structured results are shown.");
                        }
                    }

                    // FromScan supplies the report document, while the module list, the optional
                    // table and the fields come from the possibly merged scan.
                    pages.Add(new SavedHealthCheckPage(
                        label,
                        FromScan(scan, run),
                        scan.Modules,
                        table)
                    {
                        Fields = scan.HealthCheckFields,
                    });
                }
                catch (Exception exception) when (IsArtifactError(exception))
                {
                    // The warning is prefixed with the file name. Remaining scan files are still
                    // processed.
                    warnings.Add($"{Path.GetFileName(scanPath)}: {exception.Message}");
                }
            }
        }

        // The store is also reused below to read the baseline marker file.
        var vehicleExplorationStore = new ExplorationRunJsonStore();
        // The search is recursive, and sorting the paths makes the load order and the warning
        // order repeatable.
        foreach (string runPath in Directory.EnumerateFiles(
            runDirectory,
            "vehicle-exploration.json",
            enumeration).Order())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ExplorationRun loadedRun = await vehicleExplorationStore.LoadAsync(
                    runPath,
                    cancellationToken);
                // Because && binds tighter than ||, a capture is rejected when it neither has this
                // run's id nor lists it among its source run ids, or when its VIN mismatches.
                if (loadedRun.RunId != run.Id &&
                    !loadedRun.Provenance.SourceRunIds.Any(
                        id => Guid.TryParse(id, out Guid sourceRunId) &&
                        sourceRunId == run.Id) ||
                    !SameVehicle(expectedVin, loadedRun.Vehicle.FullVin))
                    throw new InvalidDataException(
                        "The module capture belongs to a different run or vehicle.");
                expectedVin ??= loadedRun.Vehicle.FullVin;
                healthCheckReports.Add(VehicleExplorationReportAdapter.FromRun(
                    loadedRun,
                    runDirectory));
                // Records the directory holding vehicle-exploration.json; the checkpoint loop
                // compares it against the grandparent of each checkpoint file.
                includedDirectories.Add(Path.GetDirectoryName(runPath)!);
            }
            catch (Exception exception) when (IsArtifactError(exception))
            {
                warnings.Add($"{Path.GetRelativePath(runDirectory, runPath)}: {exception.Message}");
            }
        }

        // The pilot checkpoint name is tried first. Once it is accepted, its directory is marked,
        // so a module-snapshot.json for the same directory is skipped.
        foreach (string rootCheckpointName in new[]
        {
            "gts-module-snapshot-pilot.json",
            "module-snapshot.json",
        })
        {
            foreach (string checkpointPath in Directory.EnumerateFiles(
                runDirectory,
                rootCheckpointName,
                enumeration).Order())
            {
                // Takes the grandparent directory. For example,
                // run/x/module-snapshot/module-snapshot.json maps to run/x, the same key recorded
                // for run/x/vehicle-exploration.json.
                string checkpointDirectory =
                    Directory.GetParent(Path.GetDirectoryName(checkpointPath)!)!.FullName;
                if (includedDirectories.Contains(checkpointDirectory))
                    continue;
                try
                {
                    // The pilot file goes through SavedReportCheckpointReader with the run id; any
                    // other checkpoint is loaded with ModuleSnapshotCheckpointStore and its Run is
                    // taken.
                    ExplorationRun loadedRun = rootCheckpointName ==
                        "gts-module-snapshot-pilot.json"
                        ? await SavedReportCheckpointReader.ReadNativeAsync(
                            checkpointPath,
                            run.Id,
                            cancellationToken)
                        : (await new ModuleSnapshotCheckpointStore().LoadAsync(
                            checkpointPath,
                            cancellationToken)).Run;
                    if (loadedRun.RunId != run.Id &&
                        !loadedRun.Provenance.SourceRunIds.Any(
                            id => Guid.TryParse(id, out Guid sourceRunId) &&
                            sourceRunId == run.Id) ||
                        !SameVehicle(expectedVin, loadedRun.Vehicle.FullVin))
                        throw new InvalidDataException(
                            "The retained module capture belongs to a different run or vehicle.");
                    expectedVin ??= loadedRun.Vehicle.FullVin;
                    healthCheckReports.Add(VehicleExplorationReportAdapter.FromRun(
                        loadedRun,
                        runDirectory));
                    includedDirectories.Add(checkpointDirectory);
                    // One such warning is added for each accepted checkpoint, so several partial
                    // captures produce repeated messages.
                    warnings.Add(
                        "This run ended before its final report was saved. Showing the captured values available before it stopped.");
                }
                catch (Exception exception) when (IsArtifactError(exception))
                {
                    warnings.Add(
                        $"{Path.GetRelativePath(runDirectory, checkpointPath)}: {exception.Message}");
                }
            }
        }

        // The fallback page is built only when no scan file produced a page.
        if (pages.Count == 0)
        {
            // This marker is read as an exploration run. Unlike the captures above, it must carry
            // this run's id exactly, and a listed source run id is not enough.
            string baselineMarkerPath = Path.Combine(
                runDirectory,
                "module-snapshot",
                "source-health-check.json");
            VehicleExplorationReportDocument? baselineDocument = null;
            if (File.Exists(baselineMarkerPath))
            {
                try
                {
                    ExplorationRun baselineRun = await vehicleExplorationStore.LoadAsync(
                        baselineMarkerPath,
                        cancellationToken);
                    if (baselineRun.RunId != run.Id ||
                        !SameVehicle(expectedVin, baselineRun.Vehicle.FullVin))
                        throw new InvalidDataException(
                            "The Health Check baseline belongs to a different run or vehicle.");
                    baselineDocument = VehicleExplorationReportAdapter.FromRun(
                        baselineRun,
                        runDirectory);
                }
                catch (Exception exception) when (IsArtifactError(exception))
                {
                    // Unlike the other warnings, this one carries no file path prefix.
                    warnings.Add(exception.Message);
                }
            }

            // Without a usable marker, the first loaded report is used; vehicle-exploration.json
            // reports come before checkpoint reports.
            baselineDocument ??= healthCheckReports.FirstOrDefault();
            if (baselineDocument is not null)
            {
                // Controllers are mapped back into ModuleScan rows, with "Unnamed module" for a
                // null name. The page has no raw table.
                pages.Add(new SavedHealthCheckPage(
                    "Captured Health Check",
                    baselineDocument,
                    baselineDocument.Controllers.Select(controller => new ModuleScan(
                        controller.Name ?? "Unnamed module",
                        controller.Address,
                        controller.CommunicationStatus,
                        controller.MonitorStatus,
                        controller.CalibrationId,
                        controller.UpdateStatus,
                        controller.DisplayedRobCount,
                        controller.DisplayedDtcCount)
                    {
                        Calibrations = controller.Calibrations,
                        Configure = controller.Configure,
                        RobDisplay = controller.RobDisplay,
                    }).ToArray(),
                    null)
                {
                    // Display fields are stored as a JSON array string under the "displayFields"
                    // summary key. A missing key or a JSON null yields an empty array.
                    Fields = baselineDocument.HealthCheck?.SummaryFields.TryGetValue(
                        "displayFields",
                        out string? displayFieldsJson) == true
                        ? JsonSerializer.Deserialize<HealthCheckDisplayField[]>(
                            displayFieldsJson,
                            JsonDefaults.Options) ?? []
                        : [],
                });
            }
        }

        // Pages, reports and warnings are returned even when partly empty, so callers can show
        // whatever was recovered.
        return new SavedAutomationReport(run, pages, healthCheckReports, warnings);
    }

    /// <summary>
    /// A blank expected VIN accepts anything; otherwise the match ignores case. For example, null
    /// vs "X" is true, "1abc" vs "1ABC" is true, and "X" vs null is false.
    /// </summary>
    private static bool SameVehicle(string? expected, string? observed) =>
        string.IsNullOrWhiteSpace(expected) ||
        string.Equals(expected, observed, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These exception types mark a single bad artifact and are converted into warnings by the
    /// callers; anything else propagates out of LoadAsync.
    /// </summary>
    private static bool IsArtifactError(Exception exception) =>
        exception is IOException or
            InvalidDataException or
            ExplorationValidationException or
            UnauthorizedAccessException or
            JsonException or
            InvalidOperationException or
            ArgumentException;


    /// <summary>
    /// A parse failure throws JsonException, which the caller treats as an artifact error.
    /// Everything after parsing tolerates missing or mistyped properties.
    /// </summary>
    internal static SavedHealthCheckTable ReadTable(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // Missing or non-array headers give an empty array. Each item uses its ToString text, so
        // strings are unquoted and numbers keep their raw JSON text.
        string[] headers = root.TryGetProperty("headers", out JsonElement headerArray) &&
            headerArray.ValueKind == JsonValueKind.Array
            ? headerArray.EnumerateArray().Select(item => item.ToString()).ToArray()
            : [];
        // Rows that are not arrays are dropped silently instead of failing the table.
        IReadOnlyList<string>[] rows = root.TryGetProperty("rows", out JsonElement rowArray) &&
            rowArray.ValueKind == JsonValueKind.Array
            ? rowArray.EnumerateArray()
                .Where(row => row.ValueKind == JsonValueKind.Array)
                .Select(row => (IReadOnlyList<string>)row.EnumerateArray()
                    .Select(item => item.ToString())
                    .ToArray())
                .ToArray()
            : [];
        // Title and hint are taken only when they are JSON strings; any other kind gives null.
        string? Text(string key) =>
            root.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        return new SavedHealthCheckTable(Text("title"), Text("hint"), headers, rows);
    }

    /// <summary>
    /// Builds a report document from a scan, with session times and summary taken from the run. The
    /// Health Check state is Partial and every controller is NotObserved. DTCs are attached to
    /// controllers by a case-insensitive module name match, so a DTC whose module matches no name
    /// is counted in CapturedDtcCount but listed under no controller.
    /// </summary>
    private static VehicleExplorationReportDocument FromScan(ScanData scan, WorkflowRun run) =>
        new()
        {
            RunId = scan.RunId,
            Vehicle = new VehicleExplorationReportVehicle
            {
                Vin = scan.Vehicle.Vin,
                Year = scan.Vehicle.Year,
                Make = scan.Vehicle.Make,
                Model = scan.Vehicle.Model,
                Voltage = scan.Vehicle.Voltage,
            },
            Session = new VehicleExplorationReportSession
            {
                StartedAt = run.StartedAt,
                CompletedAt = run.CompletedAt,
                StatusDetail = run.Summary,
            },
            HealthCheck = new VehicleExplorationReportHealthCheck
            {
                State = VehicleExplorationReportState.Partial,
                CapturedControllerCount = scan.Modules.Count,
                CapturedDtcCount = scan.Dtcs.Count,
                SummaryFields = new Dictionary<string, string>
                {
                    ["Capture coverage"] =
                        "Saved rows are available; full table coverage was not recorded for this capture.",
                },
            },
            Controllers = scan.Modules.Select(module => new VehicleExplorationReportController
            {
                Name = module.Name,
                Address = module.Address,
                CommunicationStatus = module.Status,
                CalibrationId = module.CalibrationId,
                UpdateStatus = module.UpdateAvailable,
                DisplayedDtcCount = module.DtcCount,
                MonitorStatus = module.MonitorStatus,
                DisplayedRobCount = module.RobCount,
                Calibrations = module.Calibrations,
                Configure = module.Configure,
                RobDisplay = module.RobDisplay,
                State = VehicleExplorationReportState.NotObserved,
                Dtcs = scan.Dtcs.Where(dtc => string.Equals(
                    dtc.Module,
                    module.Name,
                    StringComparison.OrdinalIgnoreCase)).Select(dtc => new VehicleExplorationReportDtc
                {
                    Code = dtc.Code,
                    Description = dtc.Description,
                    Status = dtc.Status,
                    Source = "Health Check",
                }).ToArray(),
            }).ToArray(),
        };
}
