using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Tests.VehicleExploration;

/// <summary>The rules the preview and the module snapshot rest on: each mutation breaks one rule family.</summary>
public sealed class ExplorationRunValidatorTests
{
    private static readonly Lazy<ExplorationRun> Fixture = new(() =>
        new MockExplorationFixtureLoader().LoadAsync(VehicleExplorationPreviewTests.FixturePath).GetAwaiter().GetResult());

    public static TheoryData<string, Func<ExplorationRun, ExplorationRun>> BrokenRuns => new()
    {
        { "SCHEMA_NAME", run => run with { Schema = "other.vehicle-exploration" } },
        { "VIN_FULL", run => run with { Vehicle = run.Vehicle with { FullVin = "SYNTHFAKEVIN00001" } } },
        { "PROVENANCE_LOCAL_ONLY", run => run with { Provenance = run.Provenance with { IsLocalOnly = false } } },
        { "LIVE_SYNCHRONIZATION_CLAIM", run => run with { LiveDataCaptures = [run.LiveDataCaptures[0] with { IsSynchronizedSnapshot = true }] } },
        { "COMPLETENESS_COUNT_HIDDEN", run => run with { Completeness = [.. run.Completeness.Select(entry =>
            entry.ControllerId == "abs" && entry.Surface == ExplorationSurface.ControllerDtc ? entry with { State = ExplorationCompletenessState.Complete } : entry)] } },
        { "SAFETY_DENIED_DISPATCH", run => run with { SafetyEvidence = [.. run.SafetyEvidence.Select(evidence =>
            evidence.Intent == ExplorationSemanticIntent.ClearDiagnosticTroubleCodes ? evidence with { WasDispatched = true } : evidence)] } },
        { "SAFETY_DISPOSITION_MISMATCH", run => run with { SafetyEvidence = [.. run.SafetyEvidence.Select(evidence =>
            evidence.Intent == ExplorationSemanticIntent.OpenHealthCheck ? evidence with { Disposition = ExplorationActionDisposition.RoutineReadAllowed } : evidence)] } },
        { "LOCAL_PATH_TRAVERSAL", run => run with { Provenance = run.Provenance with { EvidenceRootPath = "/runs/x" },
            ReportPaths = run.ReportPaths with { HtmlReportPath = "/runs/x/../elsewhere/report.html" } } },
        { "COMPLETENESS_SURFACE_MISSING", run => run with { Status = ExplorationRunStatus.Completed,
            Completeness = [.. run.Completeness.Where(entry => entry.Surface != ExplorationSurface.Rob)] } },
    };

    [Fact]
    public void TheShippedFixturePassesAsLoaded() => Assert.True(new ExplorationRunValidator().Validate(Fixture.Value).IsValid);

    [Theory]
    [MemberData(nameof(BrokenRuns))]
    public void ARunBreakingOneRuleIsRefusedWithThatRulesCode(string code, Func<ExplorationRun, ExplorationRun> breakRun)
    {
        var result = new ExplorationRunValidator().Validate(breakRun(Fixture.Value));

        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, issue => issue.Code == code);
    }
}
