using System.Text.Json;
using ZalmeLia.Core;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Recorders;

/// <summary>
/// As MainWindow joins it: the teaching recorder saves a labelled session; the developer recorder
/// captures screens into a recording (the UI Automation tree comes from the automator's snapshot there,
/// from a given element here), and Draft translates the recording and stores the draft beside it.
/// </summary>
public sealed class RecorderTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The teaching recorder saves a labelled session, then the developer recorder captures three
    /// screens; the draft is translated from that recording and saved beside it.
    /// </summary>
    [Fact]
    public async Task RecordingsAreSavedAndAHealthCheckRecordingDraftsAGuardedWorkflow()
    {
        var files = new ReportFileManager(_folder.Options);
        var discovery = new SelrozoEnvironmentDiscovery();
        var detector = new SelrozoStateDetector();
        var teaching = new TeachingRecorder(files, new LocalRunDatabase(_folder.Options));
        await teaching.StartAsync("Diagnostic workflow teaching");
        var label = new BrowserObservation(null, "Manual teaching label", "Health Check menu", "ZalmeLia teaching mode", new Dictionary<string, string>());
        // The same label observation is both recorded and handed to the state detector, so the
        // recorded state comes from that label.
        await teaching.RecordAsync(TeachingIntent.Other, "Other", "Health Check menu", label, detector.Detect(await discovery.DiscoverAsync(), label));
        var taught = await teaching.CompleteAsync();

        var developer = new DeveloperRecorder(discovery, detector, files);
        await developer.StartAsync("Diagnostic workflow development");
        // Every capture reads its UI tree from this delegate instead of the automator, so the test
        // needs no live window.
        var element = new AutomationUiElementSnapshot(0, 0, "Health Check", "hc", "Button", "Button", true, false, "0,0,10,10", 42);
        await developer.CaptureAsync("Main menu", "Before the health check", null, () => [element], DeveloperCapturePhase.BeforeAction);
        // An empty note is allowed; the step kind still comes from the label.
        await developer.CaptureAsync("Clear all DTC", "", null, () => [element], DeveloperCapturePhase.Action);
        await developer.CaptureAsync("Health check after clear", "", null, () => [element], DeveloperCapturePhase.AfterAction);
        var session = await developer.CompleteAsync();
        var draft = DeveloperRecordingWorkflowDraftTranslator.Translate(session);
        var path = await new DeveloperRecordingWorkflowDraftStore().SaveAsync(session, draft);

        Assert.Contains("Health Check menu", await File.ReadAllTextAsync(Path.Combine(taught.SessionDirectory, "teaching_session.json")));
        Assert.NotNull(taught.CompletedAt);
        var recording = JsonSerializer.Deserialize<DeveloperRecordingSession>(await File.ReadAllTextAsync(Path.Combine(session.SessionDirectory, "developer_recording.json")), JsonDefaults.Options)!;
        Assert.Equal(["Main menu", "Clear all DTC", "Health check after clear"], recording.Events.Select(e => e.Label));
        // Every event must write both a state snapshot and a UI snapshot file; Artifacts is
        // expected to be set on all three.
        Assert.All(recording.Events, e => Assert.True(File.Exists(e.StateSnapshotPath) && File.Exists(e.Artifacts!.UiSnapshotPath)));
        // The kinds alternate, so each capture becomes its own step; two captures of the same kind
        // in a row would merge into one step.
        Assert.Equal([WorkflowStepKind.HealthCheck, WorkflowStepKind.DtcClear, WorkflowStepKind.HealthCheck], draft.SuggestedWorkflow!.Steps.Select(step => step.Kind));
        // A DTC clear makes the draft a guarded write that does not run by default.
        Assert.Equal((DeveloperRecordingDraftPromotionStatus.GuardedWrite, false), (draft.PromotionStatus, draft.ExecutableByDefault));
        var saved = JsonSerializer.Deserialize<DeveloperRecordingWorkflowDraft>(await File.ReadAllTextAsync(path), JsonDefaults.Options)!;
        // The stored draft keeps the id of the session it came from and all three steps.
        Assert.Equal((session.Id, 3), (saved.SourceSessionId, saved.Steps.Count));
    }
}

/// <summary>The rules DeveloperRecordingWorkflowDraftTranslator drafts a recording by.</summary>
public sealed class DeveloperRecordingDraftRuleTests
{
    /// <summary>
    /// A fixed start means only the seconds offset decides event order.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    private static DeveloperRecordingEvent Event(int second, string label, DeveloperCapturePhase phase = DeveloperCapturePhase.Action, SelrozoWorkflowState state = SelrozoWorkflowState.Unknown) =>
        new(Guid.NewGuid(), Start.AddSeconds(second), label, "", phase, state, 0.5, "", "", "");

    private static DeveloperRecordingWorkflowDraft Translate(params DeveloperRecordingEvent[] events) =>
        DeveloperRecordingWorkflowDraftTranslator.Translate(new DeveloperRecordingSession(Guid.NewGuid(), Start, Start, "test", "", events));

    /// <summary>Labels in capture order; steps as their kinds ("-": none inferred).</summary>
    [Theory]
    [InlineData("Click Health Check|Print report", "HealthCheck", DeveloperRecordingDraftPromotionStatus.RuntimeCandidate)] // one kind in a row is one step
    [InlineData("Open utility|Open utility", "-,-", DeveloperRecordingDraftPromotionStatus.ReviewOnly)] // no kind: a step each, no workflow
    [InlineData("Clear DTC report|Health check", "DtcClear,HealthCheck", DeveloperRecordingDraftPromotionStatus.GuardedWrite)] // DTC clear before health check
    [InlineData("Clear ROB|Read ROB|Robot arm", "-,RobData,-", DeveloperRecordingDraftPromotionStatus.DesignerCandidate)] // ROB clear excluded; "rob" as a whole word
    [InlineData("Live data list", "ModuleLiveData", DeveloperRecordingDraftPromotionStatus.DesignerCandidate)]
    public void EventsGroupIntoStepsOfTheirInferredKind(string labels, string kinds, DeveloperRecordingDraftPromotionStatus status)
    {
        // Captured in reverse: the draft orders them by time.
        var events = labels.Split('|').Select((label, index) => Event(index, label)).Reverse().ToArray();

        var draft = Translate(events);

        // A "-" marks a step with no inferred kind.
        Assert.Equal(kinds, string.Join(",", draft.Steps.Select(step => step.ProposedKind?.ToString() ?? "-")));
        Assert.Equal(status, draft.PromotionStatus);
        // The suggested workflow holds only the steps that have a kind, in order; with no kinds
        // there is no workflow, which compares as an empty list.
        Assert.Equal(draft.Steps.Where(step => step.ProposedKind is not null).Select(step => step.ProposedKind!.Value), draft.SuggestedWorkflow?.Steps.Select(step => step.Kind) ?? []);
    }

    [Fact]
    public void OnlyAHealthCheckAfterADtcClearGetsThePostClearConfiguration()
    {
        // The first health check comes before any clear and the second comes after it.
        var draft = Translate(Event(0, "Health check"), Event(1, "Clear all DTC"), Event(2, "Health check"));

        // Configurations are compared as JSON, so the test does not rely on equality defined on
        // the config type.
        var postClear = JsonSerializer.Serialize(HealthCheckStepConfig.CreatePostDtcClearDefault());
        // Only the health check that follows the clear gets the post-clear defaults.
        Assert.Equal([false, false, true], draft.SuggestedWorkflow!.Steps.Select(step => JsonSerializer.Serialize(step.HealthCheck) == postClear));
    }

    [Theory]
    [InlineData("Click Health Check", DeveloperCapturePhase.Action, SelrozoWorkflowState.Unknown, GtsWorkflowScreen.MainMenu, GtsScreenAction.ClickMainMenuHealthCheck, DeveloperRecordingDraftSubstepKind.CandidateAction, "Matches an existing production executor")]
    [InlineData("Clear all DTC", DeveloperCapturePhase.Action, SelrozoWorkflowState.Unknown, GtsWorkflowScreen.HealthCheckResult, GtsScreenAction.ClickClearAllDtcs, DeveloperRecordingDraftSubstepKind.CandidateAction, "Guarded write capture")]
    [InlineData("Results shown", DeveloperCapturePhase.AfterAction, SelrozoWorkflowState.HealthCheckResults, GtsWorkflowScreen.HealthCheckResult, GtsScreenAction.ReadStructuredHealthCheckData, DeveloperRecordingDraftSubstepKind.Verification, "Guarded write capture")] // the result screen carries Clear All DTCs
    [InlineData("Home", DeveloperCapturePhase.Manual, SelrozoWorkflowState.AuthenticatedHome, GtsWorkflowScreen.ConnectToVehicle, GtsScreenAction.ClickConnectToVehicle, DeveloperRecordingDraftSubstepKind.Observation, "Review-only capture. Add a dedicated executor")]
    [InlineData("Click Health Check", DeveloperCapturePhase.Action, SelrozoWorkflowState.ManualTakeoverRequired, GtsWorkflowScreen.MainMenu, GtsScreenAction.ClickMainMenuHealthCheck, DeveloperRecordingDraftSubstepKind.RecoveryNote, "Matches an existing production executor")]
    [InlineData("Stuck", DeveloperCapturePhase.Failure, SelrozoWorkflowState.Unknown, null, GtsScreenAction.PauseForManualTakeover, DeveloperRecordingDraftSubstepKind.RecoveryNote, "Review-only capture. Add a screen contract")]
    public void EachCaptureGetsAReplayHintFromItsPhaseStateAndWords(string label, DeveloperCapturePhase phase, SelrozoWorkflowState state, GtsWorkflowScreen? screen, GtsScreenAction action, DeveloperRecordingDraftSubstepKind kind, string guidance)
    {
        // A single event always gives one step with one substep.
        var substep = Assert.Single(Translate(Event(0, label, phase, state)).Steps).Substeps.Single();

        // A manual-takeover state turns an action into a recovery note and keeps its screen and
        // action; a failure capture gets no screen and pauses for takeover.
        Assert.Equal((screen, action, kind), (substep.ReplayHint.Screen, substep.ReplayHint.CandidateAction, substep.Kind));
        // Only the opening words of the guidance are checked.
        Assert.StartsWith(guidance, substep.ReplayHint.PromotionGuidance);
    }
}
