using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Support;

/// <summary>The support bundle FeedbackDialog creates for the run selected in History.</summary>
public sealed class SafeSupportBundleServiceTests : IDisposable
{
    private const string Vin = "JTHKPAAYXMA100001";
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    private WorkflowRun RunWithFiles(params (string Path, string Content)[] files)
    {
        var directory = Path.Combine(_folder.Options.RunsDirectory, "run-" + Vin);
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, path))!);
            File.WriteAllText(Path.Combine(directory, path), content);
        }

        return new WorkflowRun(Guid.NewGuid(), ScanWorkflowKind.HealthCheck, DateTimeOffset.Now.AddMinutes(-3), DateTimeOffset.Now,
            WorkflowRunStatus.Failed, VehicleSnapshot.Empty with { Vin = Vin }, SelrozoWorkflowState.WorkflowError, directory,
            "GTS Health Check failed for " + Vin);
    }

    private static Dictionary<string, string> Entries(string bundlePath)
    {
        using var archive = ZipFile.OpenRead(bundlePath);
        return archive.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public async Task TheBundleHoldsTheRunsDiagnosticTextRedactedAndNothingElse()
    {
        var run = RunWithFiles(
            ("events.jsonl", $"{{\"step\":\"Login\",\"password\":\"hunter2\",\"user\":\"tech@dealer.example\",\"vin\":\"{Vin}\"}}"),
            ("logs/gts.log", "Authorization: Bearer abc.def-123\nretry 2"),
            ("screenshots/step.png", "not text"),
            ("reports/health-check.pdf", "pdf"),
            ("evidence/0001-login-before-dom-snapshot.json", "{\"visibleText\":\"page\"}"));

        var result = await new SafeSupportBundleService(_folder.Options).CreateAsync(SafeSupportBundleRequest.FromRun(run, "1.4.0"));

        Assert.Equal(Path.Combine(_folder.Options.BaseDirectory, "support-bundles", result.CorrelationId + ".zip"), result.BundlePath);
        Assert.Equal(2, result.DiagnosticFileCount);
        var entries = Entries(result.BundlePath);
        Assert.Equal(["diagnostics/events.jsonl", "diagnostics/logs/gts.log", "manifest.json"], entries.Keys.Order());
        var everything = string.Concat(entries.Values) + result.CaseSummary;
        foreach (var secret in new[] { "hunter2", "tech@dealer.example", Vin, "abc.def-123" })
        {
            Assert.DoesNotContain(secret, everything);
        }

        using var manifest = JsonDocument.Parse(entries["manifest.json"]);
        Assert.Equal(result.CorrelationId, manifest.RootElement.GetProperty("correlationId").GetString());
        Assert.Equal(
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Vin))),
            manifest.RootElement.GetProperty("run").GetProperty("vehicleIdentifierHash").GetString());
        Assert.False(manifest.RootElement.GetProperty("privacy").GetProperty("screenshotsIncluded").GetBoolean());
        Assert.Equal(2, manifest.RootElement.GetProperty("bounds").GetProperty("diagnosticFilesIncluded").GetInt32());
    }

    [Fact]
    public async Task AFileOverThePerFileLimitIsLeftOutWithAWarning()
    {
        var run = RunWithFiles(("events.jsonl", "{}"), ("huge.log", new string('x', 2 * 1024 * 1024 + 1)));

        var result = await new SafeSupportBundleService(_folder.Options).CreateAsync(SafeSupportBundleRequest.FromRun(run));

        Assert.Equal(1, result.DiagnosticFileCount);
        Assert.Contains(result.Warnings, warning => warning.StartsWith("huge.log was left out", StringComparison.Ordinal));
        Assert.DoesNotContain("diagnostics/huge.log", Entries(result.BundlePath).Keys);
    }

    [Fact]
    public async Task ARemovedRunFolderIsReportedNotBundled()
    {
        var request = SafeSupportBundleRequest.ForDirectory(Path.Combine(_folder.Options.RunsDirectory, "gone"));

        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new SafeSupportBundleService(_folder.Options).CreateAsync(request));
        Assert.False(Directory.Exists(Path.Combine(_folder.Options.BaseDirectory, "support-bundles")));
    }

    [Theory]
    [InlineData("{\"licenseToken\": \"a\\\"b\", \"step\": \"x\"}", "{\"licenseToken\": \"[redacted]\", \"step\": \"x\"}")]
    [InlineData("password=hunter2; next", "password=[redacted]; next")]
    [InlineData("Authorization: Bearer eyJhbGciOi.eyJzdWIiOi.c2ln", "Authorization: [redacted] [redacted]")]
    [InlineData("token eyJhbGciOi.eyJzdWIiOi.c2ln end", "token [token] end")]
    [InlineData("mail Tech.One@Dealer.example now", "mail [email] now")]
    [InlineData("VIN JTHKPAAYXMA100001 read", "VIN [vin] read")]
    [InlineData("run 5f1c2f60-c0de-4a11-8e00-202607040001 kept", "run 5f1c2f60-c0de-4a11-8e00-202607040001 kept")]
    public void SensitiveTextIsRedactedWherePlainTextIsKept(string text, string redacted)
        => Assert.Equal(redacted, AutomationEvidenceRecorder.RedactText(text));
}
