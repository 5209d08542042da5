/*
 * Picks the single control document whose visible text identifies the expected workflow screen,
 * and returns Ready with its runtime id or Indeterminate with no id. Resolve validates the whole
 * evidence set first. It then joins each document's visible names with newlines and evaluates that
 * text through GtsScreenTextProbe. An ambiguous result, a second match or an oversized text yields
 * Indeterminate.
 */
namespace ZalmeLia.Core;

internal sealed record GtsObservedControlDocumentEvidence(
    string DocumentRuntimeId,
    System.Collections.Generic.IReadOnlyList<string> VisibleNames,
    int ActionableTargetCount);

internal sealed record GtsObservedControlDocumentResolution(
    GtsObservedControlDocumentResolutionKind Kind,
    string? DocumentRuntimeId);

internal static class GtsObservedControlDocumentPolicy
{
    // The joined visible text of one document is capped at 256 KiB.
    private const int MaximumVisibleTextLength = 262_144;

    internal static GtsObservedControlDocumentResolution Resolve(
        System.Collections.Generic.IEnumerable<GtsObservedControlDocumentEvidence> documents,
        GtsWorkflowScreen expectedScreen)
    {
        System.ArgumentNullException.ThrowIfNull(documents);
        if (expectedScreen == GtsWorkflowScreen.Unknown)
        {
            return Indeterminate();
        }

        var suppliedDocuments = documents.ToArray();
        // The set must be non-empty with no null entries, blank ids, null name lists or negative
        // counts, and its ids must be unique under ordinal comparison. Target counts must total
        // exactly one, summed as long so large values cannot overflow; for example, counts 1 and 0
        // pass, while 1 and 1 fail.
        if (suppliedDocuments.Length == 0
            || suppliedDocuments.Any(document => document is null
                || string.IsNullOrWhiteSpace(document.DocumentRuntimeId)
                || document.VisibleNames is null
                || document.ActionableTargetCount < 0)
            || suppliedDocuments
                .Select(document => document.DocumentRuntimeId)
                .Distinct(System.StringComparer.Ordinal)
                .Count() != suppliedDocuments.Length
            || suppliedDocuments.Sum(document => (long)document.ActionableTargetCount) != 1)
        {
            return Indeterminate();
        }

        // Scanning stops as soon as a second exact match is known.
        var selected = new System.Collections.Generic.List<GtsObservedControlDocumentEvidence>(2);
        foreach (var document in suppliedDocuments)
        {
            long textLength = 0;
            foreach (var visibleName in document.VisibleNames)
            {
                // A null element fails the entire snapshot rather than being ignored.
                if (visibleName is null)
                {
                    return Indeterminate();
                }

                // The extra 1 covers the newline separator; names "ab" and "c" add 3 + 2 = 5, one
                // more than the joined length of 4.
                textLength += visibleName.Length + 1;
                if (textLength > MaximumVisibleTextLength)
                {
                    return Indeterminate();
                }
            }

            // A document matches only when the evaluation is not ambiguous and its best screen
            // equals the expected screen.
            var evaluation = GtsScreenTextProbe.Evaluate(null, string.Join('\n', document.VisibleNames));
            if (!evaluation.IsAmbiguous
                && evaluation.BestScreenOrUnknown == expectedScreen)
            {
                selected.Add(document);
                if (selected.Count > 1)
                {
                    return Indeterminate();
                }
            }
        }

        // The single match must also be the document holding the one actionable target; a matching
        // document with a count of zero yields Indeterminate.
        return selected.Count == 1 && selected[0].ActionableTargetCount == 1
            ? new GtsObservedControlDocumentResolution(
                GtsObservedControlDocumentResolutionKind.Ready,
                selected[0].DocumentRuntimeId)
            : Indeterminate();
    }

    private static GtsObservedControlDocumentResolution Indeterminate() =>
        new(GtsObservedControlDocumentResolutionKind.Indeterminate, null);
}

internal enum GtsObservedControlDocumentResolutionKind
{
    Indeterminate,
    Ready,
}
