using System.Text.Json;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;
using ZalmeLia.Tests.Storage;
using ZalmeLia.Tests.VehicleExploration;

namespace ZalmeLia.Tests.Reports;

/// <summary>
/// The saved report: a Health Check run folder, written as the run writes it (ReportFileManager's run
/// folder, each phase's capture of the Health Check Result saved as MainWindow's capture step saves it),
/// loads back through SavedAutomationReportLoader, as Reports' "Open report" hands the listed run to it,
/// into the report ScanReportWindow shows; what belongs to another run or vehicle is refused with a warning.
/// </summary>
public sealed class SavedReportTests : IDisposable
{
    /// <summary>
    /// The run, its folder and both envelopes all carry this VIN; putting another VIN into an
    /// envelope makes it belong to another vehicle.
    /// </summary>
    private const string Vin = "JTHKPAAYXMA100001";

    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Shaped the way GtsHealthCheckResultReader reads a result table: headers, rows, one row class
    /// per row, and the VIN.
    /// </summary>
    private static string Envelope(string? vin, params string[][] rows) => JsonSerializer.Serialize(new
    {
        title = "GTS",
        hint = "100% complete - 2/2 systems",
        headers = new[] { "System", "Address", "DTC", "RoB" },
        rows,
        rowClasses = rows.Select(_ => "v_health_table_row_bgcolor_ecu_connect"),
        vin
    });

    /// <summary>
    /// "P0420 P0171" yields an Engine DTC count of 2 and both codes; "0" means the module has none.
    /// </summary>
    private static readonly string Initial = Envelope(Vin, ["Engine", "7E0", "P0420 P0171", "1"], ["ABS/VSC", "7B0", "0", "0"]);

    /// <summary>
    /// After the clear, Engine reads "0" DTCs while its RoB column stays at 1.
    /// </summary>
    private static readonly string PostClear = Envelope(Vin, ["Engine", "7E0", "0", "1"], ["ABS/VSC", "7B0", "0", "0"]);

    private WorkflowRun StartRun(string? vin)
    {
        var runId = Guid.NewGuid();
        var directory = new ReportFileManager(_folder.Options).CreateAutomationRunDirectory(runId, "Health Check", vin ?? "");
        return new WorkflowRun(runId, ScanWorkflowKind.HealthCheckDtcClear, DateTimeOffset.Now, DateTimeOffset.Now, WorkflowRunStatus.Completed,
            VehicleSnapshot.Empty with { Vin = vin }, SelrozoWorkflowState.CompletedSuccessfully, directory, "Health Check and DTC Clear completed.");
    }

    /// <summary>As MainWindow's CaptureHealthCheckScanDataAsync saves one phase's capture.</summary>
    private async Task SaveCaptureAsync(WorkflowRun run, string phase, string envelope, Guid? runId = null)
    {
        var (capture, _) = GtsHealthCheckResultReader.TryBuildCapture(envelope, "GTS CDP");
        // runId lets a capture claim a run other than the one whose folder holds it.
        var scanData = new ScanData(runId ?? run.Id, capture!.Vehicle, capture.Modules, capture.Dtcs, [], []) { HealthCheckFields = capture.HealthCheckFields };
        var reports = Path.Combine(run.RunDirectory, "reports");
        var files = new ReportFileManager(_folder.Options);
        await files.WriteJsonAsync(Path.Combine(reports, $"scan-data-{phase}.json"), scanData);
        // Each phase overwrites scan-data.json, so that file ends up holding the last phase
        // written.
        await files.WriteJsonAsync(Path.Combine(reports, "scan-data.json"), scanData);
        // The raw envelope is kept so the report can rebuild the original table from it.
        await File.WriteAllTextAsync(Path.Combine(reports, $"scan-data-raw-{phase}.json"), capture.RawJson);
    }

    [Fact]
    public async Task AListedHealthCheckRunOpensWithItsInitialAndPostClearPages()
    {
        var run = StartRun(Vin);
        await SaveCaptureAsync(run, "initial", Initial);
        await SaveCaptureAsync(run, "post-clear", PostClear);
        var database = new LocalRunDatabase(_folder.Options);
        await database.InitializeAsync();
        await database.UpsertRunAsync(run);
        // The loader gets the run as the database lists it, not the object built in memory.
        var listed = Assert.Single(await database.GetRecentRunsAsync(100));

        var report = await SavedAutomationReportLoader.LoadAsync(listed);

        Assert.Empty(report.Warnings);
        Assert.Equal(["Initial Health Check", "Post-clear Health Check"], report.HealthChecks.Select(page => page.Label));
        var initial = report.HealthChecks[0];
        Assert.Equal(Vin, initial.Document.Vehicle.Vin);
        // A missing DtcCount becomes -1, so it fails the assertion instead of passing as zero.
        Assert.Equal([("Engine", "7E0", 2), ("ABS/VSC", "7B0", 0)], initial.Modules.Select(module => (module.Name, module.Address, module.DtcCount ?? -1)));
        Assert.Equal(["P0420", "P0171"], initial.Document.Controllers[0].Dtcs.Select(dtc => dtc.Code));
        Assert.Equal(["System", "Address", "DTC", "RoB"], initial.OriginalTable!.Headers);
        Assert.Empty(report.HealthChecks[1].Document.Controllers.SelectMany(controller => controller.Dtcs));
    }

    /// <summary>The run's folder holds an initial capture, changed one way, and a correct post-clear capture.</summary>
    [Theory]
    [InlineData("other-run", "scan-data-initial.json: The saved Health Check belongs to a different run or vehicle.", "Post-clear Health Check")]
    [InlineData("other-vehicle", "scan-data-initial.json: The saved Health Check belongs to a different run or vehicle.", "Post-clear Health Check")]
    [InlineData("empty-module", "scan-data-initial.json: The saved Health Check contains an empty module or DTC entry.", "Post-clear Health Check")]
    [InlineData("table-of-other-vehicle", "Initial Health Check: the original table file is unreadable or does not match this vehicle; structured results are shown.", "Initial Health Check,Post-clear Health Check")]
    [InlineData("table-unreadable", "Initial Health Check: the original table file is unreadable or does not match this vehicle; structured results are shown.", "Initial Health Check,Post-clear Health Check")]
    [InlineData("pinned-vin", "scan-data-post-clear.json: The saved Health Check belongs to a different run or vehicle.", "Initial Health Check")] // a run without a VIN takes the first capture's
    [InlineData("no-folder", "This run's saved files are no longer available on this PC.", "")]
    public async Task WhatDoesNotBelongToTheRunIsLeftOutWithAWarning(string change, string warning, string pages)
    {
        var run = StartRun(change == "pinned-vin" ? null : Vin);
        // The post-clear capture is written first in every case; with pinned-vin the initial
        // capture still pins the VIN, so phase order, not write order, decides which capture comes
        // first.
        await SaveCaptureAsync(run, "post-clear", PostClear);
        var reports = Path.Combine(run.RunDirectory, "reports");
        switch (change)
        {
            case "other-run":
                await SaveCaptureAsync(run, "initial", Initial, Guid.NewGuid());
                break;
            case "other-vehicle":
                await SaveCaptureAsync(run, "initial", Initial.Replace(Vin, "5YJ3E1EA7KF000002"));
                break;
            case "empty-module":
                await SaveCaptureAsync(run, "initial", Initial);
                var path = Path.Combine(reports, "scan-data-initial.json");
                // This splices a null module into the saved JSON; the match depends on the writer
                // putting a space after the colon, and with different formatting the Replace
                // changes nothing.
                await File.WriteAllTextAsync(path, (await File.ReadAllTextAsync(path)).Replace("\"modules\": [", "\"modules\": [null,"));
                break;
            case "table-of-other-vehicle":
                await SaveCaptureAsync(run, "initial", Initial);
                // Only the raw table changes, and the structured data still matches, so the page
                // stays but loses its table.
                await File.WriteAllTextAsync(Path.Combine(reports, "scan-data-raw-initial.json"), Initial.Replace(Vin, "5YJ3E1EA7KF000002"));
                break;
            case "table-unreadable":
                await SaveCaptureAsync(run, "initial", Initial);
                await File.WriteAllTextAsync(Path.Combine(reports, "scan-data-raw-initial.json"), "{\"headers\": [");
                break;
            case "pinned-vin":
                await SaveCaptureAsync(run, "initial", Initial.Replace(Vin, "5YJ3E1EA7KF000002"));
                break;
            case "no-folder":
                // With the whole folder gone, the only result is one warning and no pages.
                Directory.Delete(run.RunDirectory, recursive: true);
                break;
        }

        var report = await SavedAutomationReportLoader.LoadAsync(run);

        Assert.Equal([warning], report.Warnings);
        Assert.Equal(pages, string.Join(",", report.HealthChecks.Select(page => page.Label)));
        // Every listed page has its table except an initial page that is followed by another page;
        // in the table cases that initial page shows without its table.
        Assert.Equal(pages.Replace("Initial Health Check,", ""), string.Join(",", report.HealthChecks.Where(page => page.OriginalTable is not null).Select(page => page.Label)));
    }

    /// <summary>
    /// A module capture that stopped before its report: its checkpoint shows, beside the Health Check it
    /// started from, only while it matches that Health Check (SavedReportCheckpointReader).
    /// </summary>
    [Theory]
    [InlineData("matching", 1, "This run ended before its final report was saved. Showing the captured values available before it stopped.")]
    [InlineData("other-run", 0, "module-snapshot/checkpoints/gts-module-snapshot-pilot.json: The retained module capture does not match this run's Health Check.")]
    [InlineData("stale-fingerprint", 0, "module-snapshot/checkpoints/gts-module-snapshot-pilot.json: The retained module capture does not match this run's Health Check.")]
    [InlineData("unknown-controller", 0, "module-snapshot/checkpoints/gts-module-snapshot-pilot.json: The retained module capture does not match this run's Health Check.")]
    public async Task ARetainedModuleCaptureShowsOnlyWhileItMatchesItsHealthCheck(string change, int captures, string warning)
    {
        var fixture = await new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath);
        var run = StartRun(fixture.Vehicle.FullVin);
        // The source Health Check is rewritten with this run's id, so a checkpoint whose
        // SourceRunId is run.Id matches it.
        var source = fixture with { RunId = run.Id };
        var moduleDirectory = Path.Combine(run.RunDirectory, "module-snapshot");
        await new ExplorationRunJsonStore().SaveToPathAsync(Path.Combine(moduleDirectory, "source-health-check.json"), source);
        var store = new GtsModuleSnapshotPilotCheckpointStore();
        await store.SaveAsync(store.GetDefaultPath(moduleDirectory), new GtsModuleSnapshotPilotCheckpoint
        {
            RunId = Guid.NewGuid(),
            SourceRunId = change == "other-run" ? Guid.NewGuid() : run.Id,
            FullVin = source.Vehicle.FullVin,
            SourceFingerprint = change == "stale-fingerprint" ? "stale" : ModuleSnapshotFingerprint.ComputeSource(source),
            ControllerId = change == "unknown-controller" ? "radio" : "engine",
            ControllerName = change == "unknown-controller" ? "Radio" : "Engine",
            CreatedAt = DateTimeOffset.Now,
            UpdatedAt = DateTimeOffset.Now,
            DtcCapture = new GtsModuleSnapshotPilotDtcCapture { ControllerId = "engine", ControllerName = "Engine", State = ExplorationCompletenessState.Complete, Reason = "Read.", ExpectedDtcCount = 0 }
        }, 0);

        var report = await SavedAutomationReportLoader.LoadAsync(run);

        Assert.Equal(captures, report.Captures.Count);
        Assert.Equal([warning], report.Warnings);
        // In every case the single page is the Captured Health Check taken from the source file,
        // because no phase captures exist.
        Assert.Equal("Captured Health Check", Assert.Single(report.HealthChecks).Label);
    }
}
