/*
 * Turns a synthetic fixture run into files on disk. It loads the fixture and rewrites the run so
 * its artifact and report surfaces read as complete and its paths point into the output directory.
 * It then validates the run and writes an HTML report under reports/ followed by the run as JSON.
 * The returned set carries the rewritten run and both paths. Collaborators can be injected, and
 * missing ones are built with defaults.
 */
using ZalmeLia.Core.VehicleExploration.Reporting;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record MockExplorationArtifactSet(
    ExplorationRun Run,
    string JsonPath,
    string HtmlReportPath);

public sealed class MockExplorationArtifactMaterializer
{
    private readonly MockExplorationFixtureLoader _fixtureLoader;
    private readonly ExplorationRunValidator _validator;
    private readonly ExplorationRunJsonStore _jsonStore;
    private readonly VehicleExplorationHtmlReportGenerator _reportGenerator;

    public MockExplorationArtifactMaterializer(
        MockExplorationFixtureLoader? fixtureLoader = null,
        ExplorationRunValidator? validator = null,
        ExplorationRunJsonStore? jsonStore = null,
        VehicleExplorationHtmlReportGenerator? reportGenerator = null)
    {
        _fixtureLoader = fixtureLoader ?? new MockExplorationFixtureLoader();
        _validator = validator ?? new ExplorationRunValidator();
        // The default store shares the materializer's validator instance.
        _jsonStore = jsonStore ?? new ExplorationRunJsonStore(_validator);
        _reportGenerator = reportGenerator ?? new VehicleExplorationHtmlReportGenerator();
    }

    public async Task<MockExplorationArtifactSet> MaterializeAsync(
        string fixturePath,
        string outputDirectory,
        Guid? runId = null,
        string? autoemateVersion = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fixturePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        // The path policy runs before the path is resolved or any directory is created.
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(outputDirectory, nameof(outputDirectory));
        var outputRoot = Path.GetFullPath(outputDirectory);
        // Both directories are created before the fixture loads, so they exist even if loading or
        // validation later throws.
        Directory.CreateDirectory(outputRoot);
        var reportDirectory = Path.Combine(outputRoot, "reports");
        Directory.CreateDirectory(reportDirectory);
        var jsonPath = Path.Combine(outputRoot, "vehicle-exploration.json");
        var htmlPath = Path.Combine(reportDirectory, "vehicle-exploration.html");
        // One timestamp, with the local offset, stamps both completeness entries and the receipt
        // so they agree.
        var completedAt = DateTimeOffset.Now;
        var fixtureRun = await _fixtureLoader.LoadAsync(fixturePath, cancellationToken).ConfigureAwait(false);
        // Only the ArtifactReceipts and Report entries are forced to Complete, with 1 of 1 items
        // and no reason; other surfaces keep the fixture's state, and a fixture without these
        // entries gains none.
        var completeness = fixtureRun.Completeness.Select(entry => entry.Surface switch
        {
            ExplorationSurface.ArtifactReceipts => entry with
            {
                State = ExplorationCompletenessState.Complete,
                CompletedAt = completedAt,
                ExpectedItemCount = 1,
                CapturedItemCount = 1,
                Reason = null
            },
            ExplorationSurface.Report => entry with
            {
                State = ExplorationCompletenessState.Complete,
                CompletedAt = completedAt,
                ExpectedItemCount = 1,
                CapturedItemCount = 1,
                Reason = null
            },
            _ => entry
        }).ToArray();
        // A null runId or version keeps the fixture's value; EvidenceRootPath becomes the resolved
        // output root, and the fixture's receipts are replaced by this single JSON receipt.
        var runForArtifact = fixtureRun with
        {
            RunId = runId ?? fixtureRun.RunId,
            Provenance = fixtureRun.Provenance with
            {
                AutoemateVersion = autoemateVersion ?? fixtureRun.Provenance.AutoemateVersion,
                EvidenceRootPath = outputRoot
            },
            ArtifactReceipts =
            [
                new ArtifactReceipt
                {
                    // A fresh id on each call, so two materializations of the same fixture differ
                    // in receipt id.
                    ArtifactReceiptId = Guid.NewGuid(),
                    Kind = ExplorationArtifactKind.ExplorationJson,
                    Producer = ExplorationArtifactProducer.Autoemate,
                    LocalPath = jsonPath,
                    CreatedAt = completedAt,
                    Metadata = new Dictionary<string, string>
                    {
                        ["source"] = "mock-gts synthetic fixture",
                        ["localOnly"] = "true"
                    }
                }
            ],
            Completeness = completeness,
            ReportPaths = new ExplorationReportPaths
            {
                ExplorationJsonPath = jsonPath,
                HtmlReportPath = htmlPath
            }
        };
        // Validation throws before either file is written.
        _validator.Validate(runForArtifact).ThrowIfInvalid();
        // The HTML report is written before the JSON; if the JSON save fails, the report is
        // already on disk.
        await _reportGenerator.WriteAsync(runForArtifact, htmlPath, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        await _jsonStore.SaveToPathAsync(jsonPath, runForArtifact, cancellationToken).ConfigureAwait(false);
        // The returned run is the same instance that was validated and written.
        return new MockExplorationArtifactSet(runForArtifact, jsonPath, htmlPath);
    }
}
