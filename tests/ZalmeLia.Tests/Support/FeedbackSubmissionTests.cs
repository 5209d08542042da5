using ZalmeLia.Core;
using ZalmeLia.Stubs.Backend;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Support;

/// <summary>FeedbackDialog's send, with the support bundle it made for the run selected in History.</summary>
public sealed class FeedbackSubmissionTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task ASubmissionCarryingItsBundleReferenceReachesTheBackend()
    {
        await using var backend = await BackendStub.StartAsync();
        var directory = Path.Combine(_folder.Options.RunsDirectory, "run-1");
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "events.jsonl"), "{\"step\":\"Login\"}");
        var run = new WorkflowRun(Guid.NewGuid(), ScanWorkflowKind.HealthCheck, DateTimeOffset.Now.AddMinutes(-3), DateTimeOffset.Now,
            WorkflowRunStatus.Failed, VehicleSnapshot.Empty, SelrozoWorkflowState.WorkflowError, directory, "GTS Health Check failed");

        // As CreateSupportBundle_Click and then Send_Click build them.
        var bundle = await new SafeSupportBundleService(_folder.Options).CreateAsync(SafeSupportBundleRequest.FromRun(run, "1.4.0"));
        var submission = new FeedbackSubmission("bug", "The login step failed.", "tech@example.com", "tech@example.com", "1.4.0", "desktop-app",
            DateTimeOffset.Now, bundle.CorrelationId, run.Id.ToString("D"), run.Status.ToString(), run.CurrentState.ToString(), true);
        var result = await new LicenseClient(new HttpClient { BaseAddress = backend.BaseAddress }, "1.4.0").SubmitFeedbackAsync(submission);

        Assert.True(result.Accepted);
        var received = Assert.Single(backend.State.Feedback);
        Assert.Equal(
            ("bug", "The login step failed.", bundle.CorrelationId, run.Id.ToString("D"), "Failed", "WorkflowError", true),
            (received.Type, received.Message, received.SupportCorrelationId, received.RunId, received.RunStatus, received.RunState, received.SupportBundleCreated));
    }
}
