/*
 * Describes a scrolling data list as plain records: an element's on-screen geometry anchor, a
 * row's identity, and a viewport snapshot. Viewport.Compare infers the scroll direction between
 * two snapshots. It gathers scroll-percent and anchor-position deltas plus visible row-range
 * deltas. A negative delta in either list means Backward, and a positive scroll delta means
 * Forward.
 */
namespace ZalmeLia.Core.VehicleExploration
{
    internal sealed record DataListGeometryAnchor(
        string AutomationId,
        double Left,
        double Top,
        double Width,
        double Height,
        double DocumentWidth,
        double DocumentHeight)
    {
        /// <summary>
        /// Left and Top only need to be finite and may be zero or negative, but all four sizes must
        /// be positive and finite. NaN fails both kinds of check.
        /// </summary>
        internal bool IsValid =>
            !string.IsNullOrWhiteSpace(AutomationId)
            && double.IsFinite(Left)
            && double.IsFinite(Top)
            && Width > 0
            && double.IsFinite(Width)
            && Height > 0
            && double.IsFinite(Height)
            && DocumentWidth > 0
            && double.IsFinite(DocumentWidth)
            && DocumentHeight > 0
            && double.IsFinite(DocumentHeight);
    }

    internal sealed record DataListRowIdentity(
        string AutomationId,
        int Ordinal)
    {
        public int? TraversalIndex { get; init; }

        /// <summary>
        /// When no traversal index was set, the row's ordinal gives its order.
        /// </summary>
        internal int TraversalOrder => TraversalIndex ?? Ordinal;
    }

    internal sealed record DataListViewport(
        int? FirstVisibleOrdinal = null,
        int? LastVisibleOrdinal = null,
        double? VerticalPercent = null,
        double? HorizontalPercent = null)
    {
        public DataListGeometryAnchor? GeometryAnchor { get; init; }

        /// <summary>
        /// Returns Unknown on null input, or when the two anchors are invalid or not comparable.
        /// Otherwise the order of checks decides: any backward evidence wins, then forward scroll
        /// movement, and None only when scroll evidence exists and shows no movement.
        /// </summary>
        internal static DataListScrollDirection Compare(
            DataListViewport before,
            DataListViewport after)
        {
            // Movement of 1 or less counts as no movement. The sign is previous minus current, so
            // an anchor whose Top goes from 300 to 200 gives +100, which counts as forward.
            static double Delta(double previous, double current) =>
                Math.Abs(previous - current) <= 1 ? 0 : previous - current;

            if (before is null || after is null)
            {
                return DataListScrollDirection.Unknown;
            }

            var scrollDeltas = new List<double>();
            // A percent is used only when both snapshots have a value within 0 to 100. Null or
            // out-of-range values add no delta.
            if (before.VerticalPercent is >= 0 and <= 100
                && after.VerticalPercent is >= 0 and <= 100)
            {
                scrollDeltas.Add(after.VerticalPercent.Value - before.VerticalPercent.Value);
            }

            if (before.HorizontalPercent is >= 0 and <= 100
                && after.HorizontalPercent is >= 0 and <= 100)
            {
                scrollDeltas.Add(after.HorizontalPercent.Value - before.HorizontalPercent.Value);
            }

            var before0 = before.GeometryAnchor;
            var after0 = after.GeometryAnchor;
            if (before0 is not null && after0 is not null)
            {
                // A different element, or a size or document change of more than 1, makes the
                // positions incomparable. The method then returns Unknown even if the percents
                // moved.
                if (!before0.IsValid
                    || !after0.IsValid
                    || before0.AutomationId != after0.AutomationId
                    || Math.Abs(before0.Width - after0.Width) > 1
                    || Math.Abs(before0.Height - after0.Height) > 1
                    || Math.Abs(before0.DocumentWidth - after0.DocumentWidth) > 1
                    || Math.Abs(before0.DocumentHeight - after0.DocumentHeight) > 1)
                {
                    return DataListScrollDirection.Unknown;
                }

                scrollDeltas.Add(Delta(before0.Left, after0.Left));
                scrollDeltas.Add(Delta(before0.Top, after0.Top));
            }

            var rowRangeDeltas = new List<long>();
            if (before.FirstVisibleOrdinal is { } beforeFirst
                && after.FirstVisibleOrdinal is { } afterFirst)
            {
                // Widening to long keeps the subtraction from overflowing for extreme ordinals.
                rowRangeDeltas.Add((long)afterFirst - beforeFirst);
            }

            if (before.LastVisibleOrdinal is { } beforeLast
                && after.LastVisibleOrdinal is { } afterLast)
            {
                rowRangeDeltas.Add((long)afterLast - beforeLast);
            }

            var hasScrollEvidence = scrollDeltas.Any(delta => delta < 0)
                || rowRangeDeltas.Any(delta => delta < 0);
            if (hasScrollEvidence)
            {
                return DataListScrollDirection.Backward;
            }

            if (scrollDeltas.Any(delta => delta > 0))
            {
                return DataListScrollDirection.Forward;
            }

            // Reaching this point means no delta is negative and no scroll delta is positive. The
            // result is Unknown when there is no scroll evidence or the row range advanced.
            if (scrollDeltas.Count == 0 || rowRangeDeltas.Any(delta => delta > 0))
            {
                return DataListScrollDirection.Unknown;
            }

            // This is reached only when all scroll deltas are zero and no row-range delta is
            // positive.
            return DataListScrollDirection.None;
        }
    }
}
