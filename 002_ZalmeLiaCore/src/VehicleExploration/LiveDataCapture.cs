using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Bounded non-Fast-Info capture. The TIS tree is a rotating live-update viewport, not a
/// temporally synchronized ECM snapshot; every observation remains row-attributed and rows are
/// allowed to describe different instants within CaptureStartedAt..CaptureCompletedAt.
/// </summary>
public sealed record LiveDataCapture
{
    public Guid CaptureId { get; init; }
    public string ControllerId { get; init; } = string.Empty;
    public DateTimeOffset CaptureStartedAt { get; init; }
    public DateTimeOffset CaptureCompletedAt { get; init; }
    /// <summary>
    /// Defaults to one column; a capture with no reported layout is treated as single-column.
    /// </summary>
    public int LayoutColumnCount { get; init; } = 1;

    /// <summary>
    /// Invariant for normal rotating live data: false. A caller-created snapshot may set this true,
    /// but must still retain row/value provenance and may describe different rows as different
    /// instants rather than an ECM multiplex group.
    /// </summary>
    public bool IsSynchronizedSnapshot { get; init; }

    /// <summary>
    /// Kept with the record so consumers see the timing limit even when IsSynchronizedSnapshot
    /// stays false.
    /// </summary>
    public string SynchronizationCaveat { get; init; } =
        "Rows were observed over an interval and are not a synchronized instant.";

    /// <summary>
    /// Empty array, never null, so an aborted or empty capture can be enumerated without checks.
    /// </summary>
    public IReadOnlyList<LiveDataObservation> Observations { get; init; } = Array.Empty<LiveDataObservation>();
    public IReadOnlyDictionary<string, string> RawFields { get; init; } =
        new Dictionary<string, string>();
}
