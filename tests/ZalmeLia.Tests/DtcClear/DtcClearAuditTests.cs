using ZalmeLia.Core;

namespace ZalmeLia.Tests.DtcClear;

/// <summary>The DTC Clear receipt MainWindow's run disposition demands, the audit policy, and the prompt journal.</summary>
public sealed class DtcClearAuditTests : IDisposable
{
    private const string Vin = "JTHKPAAYXMA100001";
    /// <summary>
    /// Static, so every receipt, context and journal in this class shares one run id; only the rows
    /// that swap in a new Guid test a mismatch.
    /// </summary>
    private static readonly Guid RunId = Guid.NewGuid();
    private static readonly DateTimeOffset Confirmed = DateTimeOffset.UtcNow.AddMinutes(-5);
    /// <summary>
    /// xUnit builds a new instance per test, so each test writes its journals to a directory of its
    /// own, and Dispose deletes it.
    /// </summary>
    private readonly string _runDirectory = Path.Combine(Path.GetTempPath(), "zalmelia-dtc-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_runDirectory)) Directory.Delete(_runDirectory, recursive: true);
    }

    /// <summary>
    /// The steps are one minute apart: confirmation at Confirmed, refresh answer +1, scan
    /// transition +2, destination verified +3. Moving any of them out of that order makes the
    /// receipt incomplete.
    /// </summary>
    private static DtcClearPhaseReceipt Refreshed() =>
        new(RunId, true, true, DtcClearRefreshChoice.Refresh, true, DtcClearDestination.RefreshedHealthCheckResult,
            new DtcClearSessionBinding(4242, Confirmed.AddHours(-1).UtcTicks, 0x1F04), Vin, Confirmed.AddMinutes(3))
        {
            ClearConfirmationDispatchedAtUtc = Confirmed,
            RefreshResponseDispatchedAtUtc = Confirmed.AddMinutes(1),
            ScanTransitionObservedAtUtc = Confirmed.AddMinutes(2),
            GtsRelease = GtsVersionPolicy.CurrentRelease
        };

    /// <summary>
    /// DtcClearClicked is true exactly when a receipt is attached.
    /// </summary>
    private static GtsServerLoginResult Stage(bool printed, DtcClearPhaseReceipt? receipt) =>
        new(true, true, false, "Done.", "gts", new Dictionary<string, string>(), HealthCheckCompletionAccepted: true,
            HealthCheckPrintClicked: printed, DtcClearClicked: receipt is not null) { DtcClearReceipt = receipt };

    [Theory]
    [InlineData(true, true, GtsAutomationRunDisposition.Completed)]
    [InlineData(false, true, GtsAutomationRunDisposition.Failed)]
    [InlineData(true, false, GtsAutomationRunDisposition.Failed)]
    public void AHealthCheckDtcClearRunCompletesOnlyWithItsOwnVerifiedReceipt(bool sameRun, bool postClearPrinted, GtsAutomationRunDisposition disposition)
    {
        // The first stage has no receipt. Completion rests on the post-clear stage in the context,
        // whose receipt must carry the run id given last.
        var assessment = GtsAutomationRunDispositionPolicy.Classify(Stage(true, null),
            new GtsAutomationRunDispositionContext(true, true, true, Stage(postClearPrinted, Refreshed()), true, sameRun ? RunId : Guid.NewGuid()));

        Assert.Equal(disposition, assessment.Disposition);
        // Any non-completed run is classed as an unexpected dialog and asks for diagnostic
        // evidence.
        Assert.Equal(disposition == GtsAutomationRunDisposition.Completed ? SelrozoWorkflowState.DtcsCleared : SelrozoWorkflowState.UnexpectedDialog, assessment.WorkflowState);
        Assert.Equal(disposition != GtsAutomationRunDisposition.Completed, assessment.RequiresDiagnosticEvidence);
    }

    [Theory]
    [InlineData("as recorded", true, false)]
    [InlineData("local-time destination", false, false)]
    [InlineData("refresh answered before the confirmation", false, false)]
    [InlineData("scan seen after the destination", false, false)]
    [InlineData("vin with an O", false, false)]
    [InlineData("lower-case vin", false, false)]
    [InlineData("no session", false, false)]
    [InlineData("refresh declined", false, true)]
    [InlineData("declined but a scan ran", false, false)]
    [InlineData("legacy automatic refresh", true, false)]
    [InlineData("automatic refresh on the current release", false, false)]
    public void AReceiptIsCompleteOnlyWithEveryStepInOrder(string variant, bool refreshedScan, bool declinedVerified)
    {
        var receipt = Refreshed();
        // The legacy path has no refresh dispatch and relies on LegacyScanTransitionVerified. Only
        // LastLegacyRelease accepts it; the current release rejects it.
        var legacy = receipt with
        {
            RefreshChoice = DtcClearRefreshChoice.LegacyAutomaticRefresh, RefreshResponseDispatched = false,
            RefreshResponseDispatchedAtUtc = null, LegacyScanTransitionVerified = true, GtsRelease = GtsVersionPolicy.LastLegacyRelease
        };
        // A declined refresh must have no scan transition; recording one voids the decline too.
        var declined = receipt with { RefreshChoice = DtcClearRefreshChoice.Decline, Destination = DtcClearDestination.DeclinedHealthCheckResult, ScanTransitionObservedAtUtc = null };
        receipt = variant switch
        {
            "local-time destination" => receipt with { DestinationVerifiedAtUtc = Confirmed.AddMinutes(3).ToOffset(TimeSpan.FromHours(2)) },
            "refresh answered before the confirmation" => receipt with { RefreshResponseDispatchedAtUtc = Confirmed.AddSeconds(-1) },
            "scan seen after the destination" => receipt with { ScanTransitionObservedAtUtc = Confirmed.AddMinutes(4) },
            "vin with an O" => receipt with { VehicleVin = "JTHKPAAYXMO100001" },
            "lower-case vin" => receipt with { VehicleVin = Vin.ToLowerInvariant() },
            "no session" => receipt with { Session = new DtcClearSessionBinding(0, 1, 1) },
            "refresh declined" => declined,
            "declined but a scan ran" => declined with { ScanTransitionObservedAtUtc = Confirmed.AddMinutes(2) },
            "legacy automatic refresh" => legacy,
            "automatic refresh on the current release" => legacy with { GtsRelease = GtsVersionPolicy.CurrentRelease },
            _ => receipt
        };

        // Refreshed and declined are exclusive; every broken variant clears both flags.
        Assert.Equal((refreshedScan, declinedVerified), (receipt.PostClearScanCompleted, receipt.RefreshDeclinedVerified));
    }

    /// <summary>
    /// Missing requirements come back in a fixed order, joined here by '|'. A blank operator id or
    /// an empty repair order counts as missing. The mock gate waives confirmation, operator and
    /// repair order, but never the scans.
    /// </summary>
    [Theory]
    [InlineData(false, false, null, "RO-1", true, "operator confirmation|operator identity")]
    [InlineData(false, true, " ", "RO-1", true, "operator identity")]
    [InlineData(false, true, "tech-7", "", true, "repair order")]
    [InlineData(false, true, "tech-7", "RO-1", false, "before-clear Health Check scan data|post-clear Health Check scan data")]
    [InlineData(false, true, "tech-7", "RO-1", true, "")]
    [InlineData(true, false, null, null, false, "before-clear Health Check scan data|post-clear Health Check scan data")]
    [InlineData(true, false, null, null, true, "")]
    public void TheAuditNamesEveryMissingRequirementAndTheMockGateWaivesOnlyTheOperator(
        bool mock, bool confirmed, string? operatorId, string? repairOrder, bool scans, string missing)
    {
        var policy = mock ? DtcClearAuditPolicy.MockGate : DtcClearAuditPolicy.ProductionDefault;

        var decision = policy.Evaluate(new DtcClearAuditContext(true, true, confirmed, operatorId, repairOrder, scans, scans, mock));

        Assert.Equal(missing.Length == 0, decision.IsAllowed);
        // "" must map to an empty array, since "".Split('|') yields one empty element.
        Assert.Equal(missing.Length == 0 ? [] : missing.Split('|'), decision.MissingRequirements);
    }

    [Fact]
    public void APromptIsDispatchedOnceEvenAfterARestartAndItsCompletionIsJournaledOnce()
    {
        var confirmation = new DtcClearPromptIdentity(4242, 638000000000000000, 0x1F04, "42.1", "dlg", "Would you like to clear all DTCs?", "Yes", "42.2");
        var refresh = confirmation with { Body = "S30700-DL-003 DTCs, Freeze Frame Data, and Monitor Status have been cleared. Do you want to refresh the Health Check data so updated information is displayed?" };

        var (action, mayDispatch) = new DtcClearPromptJournal(RunId, _runDirectory).Begin(confirmation);
        var restarted = new DtcClearPromptJournal(RunId, _runDirectory);
        // Only the button runtime id differs, and the prompt still counts as already dispatched.
        // The answer comes from the file on disk, not from the first instance.
        var again = restarted.Begin(confirmation with { ButtonRuntimeId = "43.9" });
        // A different body is a different prompt, so it may dispatch.
        var other = restarted.Begin(refresh);
        restarted.Complete(action, confirmation.Fingerprint, confirmation, "Dispatched.", dispatchReturned: true);
        restarted.ObserveClearCompletion(refresh);
        // The second observation of the same completion writes nothing.
        restarted.ObserveClearCompletion(refresh);

        Assert.True(mayDispatch);
        Assert.Equal((action, false), again);
        Assert.True(other.MayDispatch);
        Assert.Equal(["before-dispatch", "observed-pending", "before-dispatch", "after-dispatch", "observed-clear-completion"], restarted.Read().Select(entry => entry.Stage));
        // The directory stays bound to its first run; a journal for another run on it refuses to
        // read it.
        Assert.Throws<InvalidDataException>(() => new DtcClearPromptJournal(Guid.NewGuid(), _runDirectory).Begin(confirmation));
        // The prompt journal rejects an empty run id at construction. The phase journal below
        // accepts one and refuses only on Append.
        Assert.Throws<ArgumentException>(() => new DtcClearPromptJournal(Guid.Empty, _runDirectory));
    }

    [Theory]
    [InlineData("same run", true)]
    [InlineData("entry of another run", false)]
    [InlineData("receipt of another run", false)]
    [InlineData("other schema", false)]
    [InlineData("unbound journal", false)]
    public void ThePhaseJournalKeepsOnlyEvidenceOfItsOwnRun(string variant, bool kept)
    {
        var journal = new DtcClearPhaseDiagnosticJournal(variant == "unbound journal" ? Guid.Empty : RunId, _runDirectory);
        // Schema, entry run id and receipt run id must all match the journal's run.
        var entry = new DtcClearPhaseDiagnosticEntry(variant == "other schema" ? "v0" : DtcClearPhaseDiagnosticJournal.Schema,
            variant == "entry of another run" ? Guid.NewGuid() : RunId, DateTimeOffset.UtcNow, TimeSpan.FromSeconds(4), "destination",
            variant == "receipt of another run" ? Refreshed() with { RunId = Guid.NewGuid() } : Refreshed(), null, null, null!, null!, null!);

        if (kept) journal.Append(entry);
        else Assert.Throws<InvalidDataException>(() => journal.Append(entry));

        // A refused append writes nothing; each kept entry is one line.
        Assert.Equal(kept ? 1 : 0, File.Exists(journal.Path) ? File.ReadAllLines(journal.Path).Length : 0);
    }
}
