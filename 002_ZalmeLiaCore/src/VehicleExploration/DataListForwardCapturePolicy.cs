/*
 * Drives a forward-only capture of Data List rows. Rows are visited in TraversalOrder, and each is
 * read up to maximumFreshReads times with a settle delay between attempts. A verified read goes to
 * the optional persistVerifiedRow callback before it is kept. Reads and scrolls come from
 * caller-supplied delegates, and each read and scroll call is logged as an event. An identity
 * change or an unsafe scroll outcome stops the whole capture, and rows never verified are reported
 * as missing.
 */
using System.Linq;
namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// The outcome of one capture; the counters are recomputed from Events on each access, so they
/// reflect exactly what was logged.
/// </summary>
internal sealed record DataListForwardCaptureResult(
    IReadOnlyList<DataListRowRead> CapturedRows,
    IReadOnlyList<DataListRowIdentity> MissingRows,
    IReadOnlyList<DataListForwardCaptureEvent> Events,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,
    string StopReason)
{
    public int ReadErrorCount => Events.Count(item => item.Stage == "read" && item.Error is not null);
    /// <summary>
    /// Read events are logged with a null Scroll, so this counts only scroll calls that reported an
    /// actual attempt.
    /// </summary>
    public int ScrollAttemptCount => Events.Count(item => item.Scroll?.Attempted == true);
    /// <summary>
    /// Counts re-reads: with maximumFreshReads 3, a row verified on its third attempt adds 2 here.
    /// </summary>
    public int RetryReadCount => Events.Count(item => item.Stage == "read" && item.ReadAttempt > 1);
    public TimeSpan TotalInterval => EndedAtUtc - StartedAtUtc;
}

internal static class DataListForwardCapturePolicy
{
    internal static async Task<DataListForwardCaptureResult> CaptureAsync(
        IReadOnlyList<DataListRowIdentity> inventory,
        Func<DataListRowIdentity, CancellationToken, Task<DataListRowRead>> read,
        Func<DataListRowIdentity, CancellationToken, Task<DataListScrollObservation>> scroll,
        CancellationToken cancellationToken = default,
        int maximumFreshReads = 3,
        TimeSpan? settleInterval = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DataListRowRead, Task>? persistVerifiedRow = null)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(scroll);
        // Allowed bounds are 1 to 10 reads per row and a settle of 0 to 5 seconds, with 300 ms
        // when none is given.
        if (maximumFreshReads is < 1 or > 10) throw new ArgumentOutOfRangeException(nameof(maximumFreshReads));
        var settle = settleInterval ?? TimeSpan.FromMilliseconds(300);
        if (settle < TimeSpan.Zero || settle > TimeSpan.FromSeconds(5)) throw new ArgumentOutOfRangeException(nameof(settleInterval));
        // The inventory must be unambiguous: no null rows, non-negative ordinals and traversal
        // orders, non-blank ids, and ids, ordinals and traversal orders each unique.
        // TraversalIndex must be set on all rows or on none.
        if (inventory.Any(row => row is null || row.Ordinal < 0 || string.IsNullOrWhiteSpace(row.AutomationId)) ||
            inventory.Select(row => row.AutomationId).Distinct(StringComparer.Ordinal).Count() != inventory.Count ||
            inventory.Select(row => row.Ordinal).Distinct().Count() != inventory.Count ||
            inventory.Any(row => row.TraversalOrder < 0) ||
            inventory.Select(row => row.TraversalOrder).Distinct().Count() != inventory.Count ||
            (inventory.Any(row => row.TraversalIndex.HasValue) && inventory.Any(row => !row.TraversalIndex.HasValue))) throw new InvalidDataException("The Data List inventory has invalid or duplicate row identities/ordinals.");
        utcNow ??= () => DateTimeOffset.UtcNow;
        delay ??= (interval, token) => Task.Delay(interval, token);
        var started = utcNow();
        // Traversal order, not Ordinal, sets the visit sequence; rows with orders 2, 0, 1 are
        // visited as 0, 1, 2.
        var ordered = inventory.OrderBy(row => row.TraversalOrder).ToArray();
        var captured = new List<DataListRowRead>();
        var events = new List<DataListForwardCaptureEvent>();
        string? stopReason = null;
        foreach (var row in ordered)
        {
            // Limits scrolling to one call per row, however many reads the row gets.
            bool scrollConsidered = false;
            for (int attempt = 1; attempt <= maximumFreshReads; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var readStarted = utcNow();
                var observed = await read(row, cancellationToken);
                // Checked again after the await, so a result that arrives after cancellation is
                // neither logged nor acted on.
                cancellationToken.ThrowIfCancellationRequested();
                // A row returned under a different identity counts as an error even if the
                // delegate reported none.
                string? readError = observed.Identity != row ? "The fresh row identity changed." : observed.ReadError;
                events.Add(new(
                    "read",
                    row,
                    attempt,
                    readStarted,
                    utcNow(),
                    observed.Position,
                    observed.Viewport,
                    Scroll: null,
                    readError is null && observed.Columns.HasVerifiedValue,
                    readError)
                {
                    Columns = observed.Columns,
                    ObservedAtUtc = observed.ObservedAtUtc
                });
                // An identity change ends the whole capture, not just this row, and the error text
                // becomes the stop reason.
                if (observed.Identity != row) { stopReason = readError; break; }
                if (readError is null && observed.Columns.HasVerifiedValue)
                {
                    // Persistence runs before the row is added, so if the callback throws, the
                    // exception propagates and the row is never counted as captured.
                    if (persistVerifiedRow is not null) await persistVerifiedRow(observed);
                    captured.Add(observed);
                    break;
                }
                // Scrolls only when the row was read cleanly but sits below the viewport, past its
                // last visible ordinal, and a later attempt remains to re-read it. With 3 reads, a
                // scroll can follow attempt 1 or 2 but never attempt 3.
                if (!scrollConsidered && readError is null && observed.Viewport?.LastVisibleOrdinal is { } viewport &&
                    observed.Position == DataListRowPosition.BelowViewport && row.Ordinal > viewport && attempt < maximumFreshReads)
                {
                    scrollConsidered = true;
                    cancellationToken.ThrowIfCancellationRequested();
                    var scrollStarted = utcNow();
                    var movement = await scroll(row, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    events.Add(new("scroll", row, attempt, scrollStarted, utcNow(), observed.Position, observed.Viewport, movement, false, movement.Error));
                    // Three outcomes stop everything: backward movement, an attempted scroll that
                    // never returned, or an attempted scroll with unknown direction. A scroll
                    // error alone does not stop the capture, and the row is simply re-read.
                    if (movement.Direction == DataListScrollDirection.Backward) { stopReason = "Observed backward viewport movement; no later row was dispatched."; break; }
                    if (movement.Attempted && !movement.Returned) { stopReason = "The scroll outcome is unresolved; no further read or scroll was attempted."; break; }
                    if (movement.Attempted && movement.Direction == DataListScrollDirection.Unknown) { stopReason = "The actual viewport movement is unverified; no further row was dispatched."; break; }
                }
                // There is no delay after the last attempt, and a row that exhausts its reads is
                // skipped rather than stopping the loop.
                if (attempt < maximumFreshReads) await delay(settle, cancellationToken);
            }
            if (stopReason is not null) break;
        }
        // Missing rows keep traversal order. For rows A, B, C with B never verified, B is missing;
        // a stop at B leaves both B and C missing.
        var capturedIds = captured.Select(row => row.Identity.AutomationId).ToHashSet(StringComparer.Ordinal);
        return new(captured.ToArray(), ordered.Where(row => !capturedIds.Contains(row.AutomationId)).ToArray(), events.ToArray(), started, utcNow(), stopReason);
    }
}
