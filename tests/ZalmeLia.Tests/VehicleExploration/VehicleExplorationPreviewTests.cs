using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Tests.VehicleExploration;

/// <summary>The simulation-mode preview as MainWindow runs it, from the shipped fixture to the HTML report.</summary>
public sealed class VehicleExplorationPreviewTests : IDisposable
{
    /// <summary>
    /// The fixture is read from the test output folder. It is internal so the snapshot tests load
    /// the same file.
    /// </summary>
    internal static readonly string FixturePath = Path.Combine(AppContext.BaseDirectory, "Fixtures", "vehicle-exploration.json");
    private readonly string _root = Directory.CreateTempSubdirectory("zalmelia-exploration-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task TheShippedFixtureBecomesAValidatedExplorationJsonAndATechnicianReport()
    {
        var loaded = await new MockExplorationFixtureLoader().LoadAsync(FixturePath);
        var runId = Guid.NewGuid();
        var runDirectory = Path.Combine(_root, $"{loaded.Vehicle.FullVin}_vehicle-exploration-preview_{runId:N}");

        var artifacts = await new MockExplorationArtifactMaterializer().MaterializeAsync(FixturePath, runDirectory, runId, "test");

        Assert.Equal(runId, artifacts.Run.RunId);
        Assert.True(new ExplorationRunValidator().Validate(artifacts.Run).IsValid);
        var saved = await new ExplorationRunJsonStore().LoadAsync(artifacts.JsonPath);
        // These counts come from the fixture: 4 controllers and 3 DTCs.
        Assert.Equal(4, saved.Controllers.Count);
        Assert.Equal(3, saved.DiagnosticTroubleCodes.Count);
        Assert.Contains(saved.Completeness, entry => entry.ControllerId == "abs" && entry.State == ExplorationCompletenessState.Partial);
        Assert.Contains(saved.Completeness, entry => entry.ControllerId == "airbag" && entry.State == ExplorationCompletenessState.Unavailable);

        var html = await File.ReadAllTextAsync(artifacts.HtmlReportPath);
        Assert.Contains("SYNTHFAKEVN000001", html);
        foreach (var text in new[] { "Engine", "ABS/VSC", "Airbag", "Main Body", "P0171", "P0420", "C0035", "Partial", "Unavailable" })
        {
            // The report HTML-encodes its text, so each expected string is compared in its encoded
            // form.
            Assert.Contains(System.Net.WebUtility.HtmlEncode(text), html);
        }
    }

    /// <summary>
    /// Rows: simulation mode started by hand runs, live mode never does, and simulation started
    /// from Smart Scan does not.
    /// </summary>
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    public void ThePreviewRunsOnlyWhenStartedByHandInSimulationMode(bool simulationMode, bool fromSmartScan, bool canExecute) =>
        Assert.Equal(canExecute, VehicleExplorationPreviewPolicy.Evaluate(simulationMode, fromSmartScan).CanExecute);
}
