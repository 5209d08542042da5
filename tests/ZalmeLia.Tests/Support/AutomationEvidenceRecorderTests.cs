using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Support;

/// <summary>Step evidence as MainWindow records it into a run folder during GTS automation.</summary>
public sealed class AutomationEvidenceRecorderTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task StepsAreRecordedRedactedAndListedInTheSessionManifest()
    {
        var recorder = new AutomationEvidenceRecorder(_folder.Options.BaseDirectory);
        var element = new AutomationUiElementSnapshot(0, 0, "Sign in", "password", "Edit", "Edit", true, false, "0,0,10,10", 42);

        var first = await recorder.CaptureAsync(
            "login", "before-action", "Entering tech@dealer.example",
            new Dictionary<string, string> { ["mfaCode"] = "123456", ["user"] = "tech@dealer.example" },
            () => [element], captureScreenshot: false);
        var result = await recorder.RecordStepAsync("login", "after-action", "Signed in", null, false, 300, false);

        Assert.Equal(1, first.Sequence);
        Assert.Equal("Entering [email]", first.Message);
        Assert.Equal("[email]", first.Data["user"]);
        Assert.Contains("\"name\": \"Sign in\"", await File.ReadAllTextAsync(first.Artifacts.UiSnapshotPath));
        Assert.Equal(string.Empty, first.Artifacts.ScreenshotPath);
        Assert.True(result.Success);
        Assert.Equal([1, 2], result.Steps.Select(step => step.Sequence));
        Assert.Equal("Evidence #2 login (after-action): no artifacts", result.Steps[^1].Detail);
        var manifest = await File.ReadAllTextAsync(result.SessionManifestPath!);
        Assert.Contains("\"phase\": \"after-action\"", manifest);
        Assert.DoesNotContain("tech@dealer.example", manifest);
    }
}
