using ZalmeLia.Core;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.GtsRules;

/// <summary>
/// The browser reload prompt an in-page loader retry can raise: which prompt the text names, when its
/// container may be acted on (the automator's action boundary), and the one-dispatch-per-retry gate.
/// </summary>
public sealed class ReloadPromptRuleTests
{
    private const string ConfirmTitle = "Confirm Form Resubmission";
    private const string ConfirmBody = "To display this page, the browser needs to resend the information you entered earlier.";

    /// <summary>
    /// The first case shows the body may arrive split over two text elements and still resolve. The
    /// second shows prompt text matches in any case. A prompt resolves only with its title and full
    /// body. When both prompts' full text is present, nothing resolves.
    /// </summary>
    [Theory]
    [InlineData("ConfirmFormResubmission", ConfirmTitle, "To display this page, the browser needs to", "resend the information you entered earlier.")]
    [InlineData("ReloadSite", "reload site?", "CHANGES YOU MADE MAY NOT BE SAVED.", "Reload", "Cancel")]
    [InlineData("none", ConfirmTitle, ConfirmBody, "Reload site?", "Changes you made may not be saved.")]
    [InlineData("none", ConfirmTitle, "Continue", "Cancel")]
    public void OnlyExactlyOneFullyWordedPromptResolves(string expected, params string[] texts)
    {
        var resolved = GtsBrowserReloadPromptPolicy.TryResolve(texts, out var contract);

        // Each resolved prompt has its own affirmative label: "Reload" for ReloadSite and
        // "Continue" for ConfirmFormResubmission.
        Assert.Equal(expected, resolved ? contract.ToString() : "none");
        if (resolved)
            Assert.Equal(expected == "ReloadSite" ? "Reload" : "Continue", GtsBrowserReloadPromptPolicy.AffirmativeButtonLabel(contract));
    }

    [Theory]
    [InlineData("exact", true)]
    [InlineData("Cancel disabled", false)]
    [InlineData("affirmative off screen", false)]
    [InlineData("affirmative without the reviewed action", false)]
    [InlineData("a third button", false)]
    [InlineData("affirmative in lower case", false)]
    [InlineData("the other prompt's affirmative", false)]
    [InlineData("title shown twice", false)]
    [InlineData("body split over two elements", false)]
    public void AContainerIsActionableOnlyWithItsExactTextAndExactlyItsTwoLiveButtons(string variant, bool actionable)
    {
        // This check is stricter than TryResolve above. A repeated title or a body split over two
        // elements refuses the container, although the split body resolves there.
        string[] texts = variant switch
        {
            "title shown twice" => [ConfirmTitle, ConfirmBody, ConfirmTitle],
            "body split over two elements" => [ConfirmTitle, "To display this page, the browser needs to", "resend the information you entered earlier."],
            _ => [ConfirmTitle, ConfirmBody],
        };
        // Both buttons start live on every flag, so each variant below changes exactly one
        // property or adds one button.
        var affirmative = new GtsObservedReloadPromptButtonEvidence("Continue", true, true, true);
        var cancel = new GtsObservedReloadPromptButtonEvidence("Cancel", true, true, true);
        GtsObservedReloadPromptButtonEvidence[] buttons = variant switch
        {
            "Cancel disabled" => [affirmative, cancel with { Enabled = false }],
            "affirmative off screen" => [affirmative with { Visible = false }, cancel],
            "affirmative without the reviewed action" => [affirmative with { SupportsReviewedAction = false }, cancel],
            "a third button" => [affirmative, cancel, new("Reload", true, true, true)],
            "affirmative in lower case" => [affirmative with { Name = "continue" }, cancel],
            "the other prompt's affirmative" => [affirmative with { Name = "Reload" }, cancel],
            _ => [affirmative, cancel],
        };

        var result = GtsObservedReloadPromptPolicy.TryResolveActionableContainer(texts, buttons, out var kind);

        Assert.Equal(actionable, result);
        // A refused container always reports None, never the kind it nearly matched.
        Assert.Equal(actionable ? GtsObservedReloadPromptKind.ConfirmFormResubmission : GtsObservedReloadPromptKind.None, kind);
    }

    [Fact]
    public void OneRetryReceiptAdmitsOnePromptDispatchUntilTheGateIsReset()
    {
        // The first claim holds the gate. Any later claim, for the same receipt or another, is
        // refused until Reset. Only the claiming receipt may dispatch, and null never may. After
        // Reset the old receipt loses dispatch and a new one can claim.
        var gate = new GtsObservedReloadPromptDispatchGate();

        Assert.True(gate.TryClaim("retry-1"));
        Assert.False(gate.TryClaim("retry-1"));
        Assert.False(gate.TryClaim("retry-2"));
        Assert.True(gate.CanDispatch("retry-1"));
        Assert.False(gate.CanDispatch("retry-2"));
        Assert.False(gate.CanDispatch(null));

        gate.Reset();
        Assert.False(gate.CanDispatch("retry-1"));
        Assert.True(gate.TryClaim("retry-2"));
    }
}
