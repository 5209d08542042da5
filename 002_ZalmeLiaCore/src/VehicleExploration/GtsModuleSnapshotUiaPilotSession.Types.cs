using System.Windows;
using System.Windows.Automation;

namespace ZalmeLia.Core.VehicleExploration;

public sealed partial class GtsModuleSnapshotUiaPilotSession : IGtsModuleSnapshotPilotSession
{
    internal sealed partial record LiveDataInventory;

    private sealed record LiveElementSnapshot(
        AutomationElement Element,
        GtsModuleSnapshotPilotControl Control,
        Rect Bounds,
        object? Evidence);

    private sealed record GtsDocumentSnapshot(
        AutomationElement Root,
        IReadOnlyList<LiveElementSnapshot> Elements);

    /// <summary>
    /// Conservative record that an action might have reached the vehicle, shared across threads of
    /// a session.
    /// </summary>
    private sealed class DispatchState
    {
        /// <summary>
        /// Held as an int rather than a bool so Interlocked and Volatile can operate on it; any
        /// nonzero value reads as dispatched.
        /// </summary>
        private int _mayHaveDispatched;
        public bool MayHaveDispatched => Volatile.Read(ref _mayHaveDispatched) != 0;
        /// <summary>
        /// One-way latch: once set, nothing here clears it, and repeated marks from any thread
        /// leave it at 1.
        /// </summary>
        public void MarkMayHaveDispatched() => Interlocked.Exchange(ref _mayHaveDispatched, 1);
    }
}
public sealed record GtsPilotTableEvidence(
    string AutomationId,
    bool Readable,
    GtsPilotTableNode? Root)
{
    /// <summary>Whether this table was explicitly marked Out-Of-Screen.</summary>
    public bool IsOffscreen { get; init; }

    /// <summary>Whether this table was enabled.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>Whether the bounded crawl was terminated by node budgets.</summary>
    public bool WasTruncated { get; init; }

    /// <summary>Count of table/tree/header read or timeout failures.</summary>
    public int ReadErrorCount { get; init; }

    /// <summary>Stable hash of the complete brand-neutral table wire shape.</summary>
    public string StableHash { get; init; } = string.Empty;
}
/// <summary>
/// Node coordinates are screen positions read at capture time; Children may be empty for leaf
/// nodes.
/// </summary>
public sealed record GtsPilotTableNode(
    string ControlType,
    string AutomationId,
    string Name,
    bool IsOffscreen,
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<GtsPilotTableNode> Children);
