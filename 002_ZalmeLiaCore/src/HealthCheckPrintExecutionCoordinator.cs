/*
 * Models the progress of a health-check print run and a time-bounded budget for a replacement
 * step. HealthCheckPrintSessionState is immutable. Each Mark method returns a copy with one flag
 * set and records the milliseconds since StartedAt once per stage name, so callers must keep the
 * returned instance. The request and result records pass a deadline, phase, choice and report name
 * in, and success, message, report path and the final session state out.
 * GtsUnresponsiveRecoveryBudget allows at most one committed replacement before a UTC deadline.
 * Committing returns a new budget instead of changing the current one.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core;

internal sealed record HealthCheckPrintSessionState
{
    public HealthCheckPrintSessionState(
        string? ReportFileName,
        DateTimeOffset StartedAt,
        bool ResultPrintClicked,
        bool PrintPreviewObserved,
        bool NativePrintSubmitted,
        bool SaveDialogDriven,
        bool IgnoredNativeDialogBeforePrint)
    {
        this.ReportFileName = ReportFileName;
        this.StartedAt = StartedAt;
        this.ResultPrintClicked = ResultPrintClicked;
        this.PrintPreviewObserved = PrintPreviewObserved;
        this.NativePrintSubmitted = NativePrintSubmitted;
        this.SaveDialogDriven = SaveDialogDriven;
        this.IgnoredNativeDialogBeforePrint = IgnoredNativeDialogBeforePrint;
        // Each session starts with an empty stage map. ObserveStage builds a new dictionary rather
        // than changing this one, so earlier instances keep their timings.
        this.StageElapsedMilliseconds = new Dictionary<string, double>();
    }
    public string? ReportFileName { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public bool ResultPrintClicked { get; init; }
    public bool PrintPreviewObserved { get; init; }
    public bool NativePrintSubmitted { get; init; }
    public bool SaveDialogDriven { get; init; }
    public bool IgnoredNativeDialogBeforePrint { get; init; }
    public IReadOnlyDictionary<string, double> StageElapsedMilliseconds { get; init; }
    public HealthCheckPrintSessionState ObserveStage(
        string stage,
        DateTimeOffset? observedAt = null)
    {
        // The first observation of a stage wins. A repeated Mark call still sets its flag, but the
        // stored time is left unchanged.
        if (this.StageElapsedMilliseconds.ContainsKey(stage))
            return this;
        var stages = new Dictionary<string, double>(this.StageElapsedMilliseconds);
        // Clamped at zero, so a clock earlier than StartedAt stores 0. For example, StartedAt
        // 10:00:00 and observedAt 10:00:02.5 store 2500.
        stages[stage] = Math.Max(
            0,
            (observedAt ?? DateTimeOffset.Now).Subtract(this.StartedAt).TotalMilliseconds);
        return this with { StageElapsedMilliseconds = stages };
    }
    /// <summary>
    /// Becomes true once any print, preview, submit or save step is marked. The ignored-dialog flag
    /// alone does not count.
    /// </summary>
    public bool CanDriveNativeDialogs =>
        this.ResultPrintClicked ||
        this.PrintPreviewObserved ||
        this.NativePrintSubmitted ||
        this.SaveDialogDriven;
    public static HealthCheckPrintSessionState Start(
        string? reportFileName,
        DateTimeOffset startedAt) => new(
            reportFileName,
            startedAt,
            false,
            false,
            false,
            false,
            false);
    public HealthCheckPrintSessionState MarkResultPrintClicked()
        => (this with { ResultPrintClicked = true }).ObserveStage("resultPrintClicked");
    public HealthCheckPrintSessionState MarkPrintPreviewObserved()
        => (this with { PrintPreviewObserved = true }).ObserveStage("previewReady");
    public HealthCheckPrintSessionState MarkNativePrintSubmitted()
        => (this with { NativePrintSubmitted = true }).ObserveStage("nativePrintSubmitted");
    public HealthCheckPrintSessionState MarkSaveDialogDriven()
        => (this with { SaveDialogDriven = true }).ObserveStage("saveSubmitted");
    /// <summary>
    /// Unlike the other Mark methods, this records no stage time.
    /// </summary>
    public HealthCheckPrintSessionState MarkIgnoredNativeDialog()
        => this with { IgnoredNativeDialogBeforePrint = true };
    /// <summary>
    /// Covers the seven constructor values only; StageElapsedMilliseconds is not deconstructed.
    /// </summary>
    public void Deconstruct(
        out string? ReportFileName,
        out DateTimeOffset StartedAt,
        out bool ResultPrintClicked,
        out bool PrintPreviewObserved,
        out bool NativePrintSubmitted,
        out bool SaveDialogDriven,
        out bool IgnoredNativeDialogBeforePrint)
    {
        ReportFileName = this.ReportFileName;
        StartedAt = this.StartedAt;
        ResultPrintClicked = this.ResultPrintClicked;
        PrintPreviewObserved = this.PrintPreviewObserved;
        NativePrintSubmitted = this.NativePrintSubmitted;
        SaveDialogDriven = this.SaveDialogDriven;
        IgnoredNativeDialogBeforePrint = this.IgnoredNativeDialogBeforePrint;
    }
}

internal sealed record HealthCheckPrintExecutionRequest(
    DateTimeOffset Deadline,
    string WorkflowPhase,
    HealthCheckAdditionalInformationChoice AdditionalInformationChoice,
    string? ReportFileName)
{
    /// <summary>
    /// Outside the positional parameters, so it stays null unless set in an initializer.
    /// </summary>
    public string? DestinationDirectory { get; init; }
}

internal sealed record HealthCheckPrintExecutionResult(
    bool Succeeded,
    string Message,
    string? ReportFileName,
    string? ReportPath,
    HealthCheckPrintSessionState PrintSession);

internal sealed record GtsUnresponsiveRecoveryBudget
{
    internal const int MaximumReplacementAttempts = 1;

    internal GtsUnresponsiveRecoveryBudget(
        DateTimeOffset deadlineUtc,
        int committedReplacementAttempts = 0)
    {
        // Only a zero offset is accepted here, and Remaining and CanBeginRecovery demand the same
        // of the clock.
        if (deadlineUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The unresponsive-recovery deadline must be UTC.",
                nameof(deadlineUtc));
        }
        // The count must be 0 or 1.
        if (committedReplacementAttempts < 0 ||
            committedReplacementAttempts > MaximumReplacementAttempts)
        {
            throw new ArgumentOutOfRangeException(
                nameof(committedReplacementAttempts),
                committedReplacementAttempts,
                "The committed replacement count is outside the reviewed one-shot budget.");
        }

        DeadlineUtc = deadlineUtc;
        CommittedReplacementAttempts = committedReplacementAttempts;
    }

    internal DateTimeOffset DeadlineUtc { get; }

    internal int CommittedReplacementAttempts { get; }

    /// <summary>
    /// Returns false rather than throwing for a non-UTC clock. It is also false at or after the
    /// deadline, or once a replacement is committed.
    /// </summary>
    internal bool CanBeginRecovery(DateTimeOffset nowUtc) =>
        IsUtc(nowUtc)
        && nowUtc < DeadlineUtc
        && CommittedReplacementAttempts < MaximumReplacementAttempts;

    internal bool TryCommitReplacement(
        DateTimeOffset nowUtc,
        out GtsUnresponsiveRecoveryBudget? committed) =>
        TryCommitReplacement(nowUtc, TimeSpan.Zero, out committed);

    internal bool TryCommitReplacement(
        DateTimeOffset nowUtc,
        TimeSpan requiredRemaining,
        out GtsUnresponsiveRecoveryBudget? committed)
    {
        if (requiredRemaining < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requiredRemaining),
                requiredRemaining,
                "The required replacement reserve cannot be negative.");
        }
        // CanBeginRecovery runs first, so a non-UTC clock returns false before Remaining could
        // throw. For example, deadline 12:00:30, now 12:00:00 and a 45 s reserve leave 30 s, so
        // nothing is committed.
        if (!CanBeginRecovery(nowUtc) || Remaining(nowUtc) < requiredRemaining)
        {
            committed = null;
            return false;
        }

        // The returned budget has a count of 1, which blocks any further recovery, so callers must
        // continue with it.
        committed = new GtsUnresponsiveRecoveryBudget(
            DeadlineUtc,
            checked(CommittedReplacementAttempts + 1));
        return true;
    }

    internal TimeSpan Remaining(DateTimeOffset nowUtc)
    {
        if (!IsUtc(nowUtc))
            throw new ArgumentException("The recovery clock must be UTC.", nameof(nowUtc));

        // Clamped to zero once the deadline has passed.
        var remaining = DeadlineUtc - nowUtc;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private static bool IsUtc(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero;
}
