/*
 * Adapts the shared observed reload-prompt policy to a browser-facing contract enum. TryResolve
 * maps the detected prompt kind to a contract. The button-label helpers convert the contract back
 * through ToObserved before delegating to the same shared policy. Both mappings are one-to-one
 * over the two answerable prompts.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

internal static class GtsBrowserReloadPromptPolicy
{
    internal static bool TryResolve(
        IEnumerable<string> visibleTexts,
        out GtsBrowserReloadPromptContract contract)
    {
        if (!GtsObservedReloadPromptPolicy.TryResolve(visibleTexts, out var promptKind))
        {
            // The out value must be assigned here, but it carries no meaning when false is
            // returned.
            contract = GtsBrowserReloadPromptContract.ConfirmFormResubmission;
            return false;
        }

        contract = promptKind switch
        {
            GtsObservedReloadPromptKind.ConfirmFormResubmission =>
                GtsBrowserReloadPromptContract.ConfirmFormResubmission,
            GtsObservedReloadPromptKind.ReloadSite =>
                GtsBrowserReloadPromptContract.ReloadSite,
            _ => throw new InvalidOperationException(
                "The shared prompt policy returned a non-actionable contract.")
        };
        return true;
    }

    internal static bool ContainsPotentialPromptEvidence(IEnumerable<string> visibleTexts) =>
        GtsObservedReloadPromptPolicy.ContainsPotentialEvidence(visibleTexts);

    internal static string AffirmativeButtonLabel(
        GtsBrowserReloadPromptContract contract) =>
        GtsObservedReloadPromptPolicy.AffirmativeButtonLabel(ToObserved(contract));

    internal static bool IsExactAffirmativeButton(
        GtsBrowserReloadPromptContract contract,
        string buttonLabel) =>
        GtsObservedReloadPromptPolicy.IsExactAffirmativeButton(
            ToObserved(contract),
            buttonLabel);

    private static GtsObservedReloadPromptKind ToObserved(
        GtsBrowserReloadPromptContract contract) =>
        contract switch
        {
            GtsBrowserReloadPromptContract.ConfirmFormResubmission =>
                GtsObservedReloadPromptKind.ConfirmFormResubmission,
            GtsBrowserReloadPromptContract.ReloadSite =>
                GtsObservedReloadPromptKind.ReloadSite,
            _ => throw new ArgumentOutOfRangeException(nameof(contract))
        };
}

/// <summary>The browser reload prompts automation may answer.</summary>
internal enum GtsBrowserReloadPromptContract
{
    ConfirmFormResubmission,
    ReloadSite,
}
