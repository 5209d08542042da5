namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Column slot meanings for one UIA <c>DataItemControl</c>. The canonical
/// four-cell row is
/// <c>[Monitor parameters] [Value] [Unit] [GTS defined status]</c>.
/// The slot MEANING is resolved from cell position.
///
/// <see cref="ValueSlotVerified"/> says whether the caller has proven the
/// value slot, and it only holds for a row of two to four cells. An empty
/// value does NOT mean "not yet confirmed": the table can render
/// legitimately value-less rows, so emptiness is decided by
/// <see cref="HasVerifiedValue"/> alone.
/// </summary>
internal sealed record DataListColumnSlots(
    string Parameter,
    string Value,
    string Unit,
    string Status,
    bool ValueSlotVerified,
    string RawText)
{
    /// <summary>
    /// Both the parameter and the value must be non-blank on top of the trust flag, so a verified
    /// row that renders no value never counts as having one.
    /// </summary>
    internal bool HasVerifiedValue
        => ValueSlotVerified && !string.IsNullOrWhiteSpace(Parameter) && !string.IsNullOrWhiteSpace(Value);

    internal static DataListColumnSlots FromColumns(IReadOnlyList<string> columns, bool valueSlotVerified)
    {
        // Individual cells may still be null; RawText maps those to empty strings rather than
        // throwing.
        ArgumentNullException.ThrowIfNull(columns);
        // A cell past the end of the row, or one that is blank or whitespace, becomes null; any
        // other cell is trimmed. For example, ["Speed", " 42 ", ""] gives Value "42" and a null
        // Unit.
        static string? Slot(IReadOnlyList<string> columns, int index)
            => index < columns.Count && !string.IsNullOrWhiteSpace(columns[index]) ? columns[index].Trim() : null;
        return new DataListColumnSlots(
            Parameter: Slot(columns, 0),
            Value: Slot(columns, 1),
            Unit: Slot(columns, 2),
            Status: Slot(columns, 3),
            // Trust is only kept for a row of two to four cells.
            ValueSlotVerified: valueSlotVerified && columns.Count is >= 2 and <= 4,
            RawText: string.Join(" | ", columns.Select(column => column ?? string.Empty)));
    }
}

/// <summary>
/// One physically identified data-list row as ONE semantic read: who the row
/// is (<see cref="Identity"/>), what columns it renders (<see cref="Columns"/>),
/// where the viewport placed it, and what the viewport said at the time of
/// the read. Successive-read change classification is deliberately NOT here.
/// </summary>
internal sealed record DataListRowRead(
    DataListRowIdentity Identity,
    DataListColumnSlots Columns,
    DataListRowPosition Position,
    DataListViewport Viewport,
    DateTimeOffset ObservedAtUtc,
    string? ReadError = null);

/// <summary>
/// Result for ONE scroll attempt. <see cref="Attempted"/> says whether a
/// scroll was dispatched; <see cref="Returned"/> says whether the dispatch
/// came back and is NOT proof the list moved — that is what
/// <see cref="Before"/>/<see cref="After"/> establish.
/// </summary>
internal sealed record DataListScrollObservation(
    bool Attempted,
    bool Returned,
    DataListViewport Before,
    DataListViewport After,
    string? Error = null)
{
    /// <summary>
    /// This is derived from the before and after viewports, never from Returned, so a dispatch that
    /// came back without moving the list still compares as no movement.
    /// </summary>
    public DataListScrollDirection Direction => DataListViewport.Compare(Before, After);

    /// <summary>
    /// The AutomationId of the element the scroll was dispatched to, if any.
    /// </summary>
    public string? DispatchedAutomationId { get; init; }
}

/// <summary>
/// One vehicle-data forward capture metric event: the stage, the row it
/// concerns, the read attempt, the start and end time of the stage, the
/// position and viewport seen, an optional scroll result, and optionally the
/// columns read and the time they were observed.
/// </summary>
internal sealed record DataListForwardCaptureEvent(
    string Stage,
    DataListRowIdentity? Identity,
    int ReadAttempt,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset EndedAtUtc,
    DataListRowPosition Position,
    DataListViewport Viewport,
    DataListScrollObservation? Scroll,
    bool HasVerifiedValue,
    string? Error)
{
    /// <summary>
    /// This is set only when a stage actually read the columns, so it is null for scroll-only or
    /// failed stages.
    /// </summary>
    public DataListColumnSlots? Columns { get; init; }

    public DateTimeOffset? ObservedAtUtc { get; init; }

    /// <summary>
    /// This can be negative if the end time is set earlier than the start; nothing here enforces
    /// the order.
    /// </summary>
    public TimeSpan Duration => EndedAtUtc - StartedAtUtc;
}
