using ZalmeLia.Core;
using ZalmeLia.Stubs.Backend;
using ZalmeLia.Tests.Storage;

namespace ZalmeLia.Tests.Startup;

/// <summary>The legal notices MainWindow asks for at start-up, stores, and mirrors to the licence service.</summary>
public sealed class LegalAcceptanceTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// The brand notice text is built from the display name, so renaming the brand changes both the
    /// text and its hash.
    /// </summary>
    private static string BrandText => LegalNotices.BuildBrandNoticeText(LegalNotices.DefaultBrandDisplayName);

    // As MainWindow.CreateLegalAcceptanceRecord builds them.
    private static LegalAcceptanceRecord Terms(string version = LegalNotices.TermsVersion, string? text = null, string appVersion = "1.0.0", string acceptedAt = "2026-07-01T09:00:00.0000000+00:00") =>
        new("terms", version, LegalNotices.ComputeSha256(text ?? LegalNotices.TermsText), appVersion, acceptedAt, LegalNotices.ComputeLocalMachineHash());

    private static LegalAcceptanceRecord Brand(string version = LegalNotices.BrandNoticeVersion, string? text = null, string acceptedAt = "2026-07-01T09:00:00.0000000+00:00") =>
        new("brand-notice", version, LegalNotices.ComputeSha256(text ?? BrandText), "1.0.0", acceptedAt, LegalNotices.ComputeLocalMachineHash(), LegalNotices.DefaultBrandId);

    [Fact]
    public async Task NoticesAcceptedAtFirstStartAreStoredAskedNoMoreAndMirrored()
    {
        var state = await new LegalAcceptanceStore(_folder.Options).LoadAsync();
        Assert.False(state.HasAcceptedCurrentTerms("1.0.0") || state.HasAcceptedCurrentBrandNotice(LegalNotices.DefaultBrandId, BrandText));

        state.Terms = Terms();
        state.BrandNotices[LegalNotices.DefaultBrandId] = Brand();
        await new LegalAcceptanceStore(_folder.Options).SaveAsync(state);
        var next = await new LegalAcceptanceStore(_folder.Options).LoadAsync();

        // Terms accepted on app 1.0.0 still count on 1.0.1; only the terms version and text decide
        // whether to ask again.
        Assert.True(next.HasAcceptedCurrentTerms("1.0.1"));
        Assert.True(next.HasAcceptedCurrentBrandNotice(LegalNotices.DefaultBrandId, BrandText));

        await using var backend = await BackendStub.StartAsync();
        var client = new LicenseClient(new HttpClient { BaseAddress = backend.BaseAddress }, "1.0.0");
        var records = new[] { next.Terms! }.Concat(next.BrandNotices.Values).ToList();
        var result = await client.SubmitLegalAcceptanceAsync(new LegalAcceptanceSubmission(LegalNotices.ComputeLocalMachineHash(), "bench", "1.0.0",
            records.Select(r => new LegalAcceptanceUpload(r.NoticeKind, r.NoticeVersion, r.TextHash, r.BrandId!, r.AcceptedAtUtc)).ToList()));

        Assert.Equal(new LegalAcceptanceSubmissionResult(2, 2), result);
        // Sorted, because the order in which records are stored is not asserted.
        Assert.Equal(["brand-notice", "terms"], backend.State.LegalAcceptances.Select(stored => stored.Acceptance.NoticeKind!).Order());
    }

    [Theory]
    [InlineData("version", false)]
    [InlineData("text", false)]
    [InlineData("unstamped", false)]
    [InlineData("no app version", false)]
    [InlineData("running version unknown", false)]
    [InlineData("current", true)]
    public void TermsCountOnlyForTheCurrentVersionAndText(string change, bool accepted)
    {
        // Each case changes one field of an otherwise current terms record.
        var state = new LegalAcceptanceState
        {
            Terms = change switch
            {
                "version" => Terms(version: "2025.01.01"),
                "text" => Terms(text: LegalNotices.TermsText + " "),
                "unstamped" => Terms(acceptedAt: " "),
                "no app version" => Terms(appVersion: ""),
                _ => Terms()
            }
        };

        // A blank running app version means the current terms are never counted as accepted.
        Assert.Equal(accepted, state.HasAcceptedCurrentTerms(change == "running version unknown" ? " " : "1.0.0"));
    }

    [Theory]
    [InlineData("other brand", false)]
    [InlineData("renamed brand", false)]
    [InlineData("version", false)]
    [InlineData("unstamped", false)]
    [InlineData("current", true)]
    public void ABrandNoticeCountsOnlyForThatBrandAndTheTextShown(string change, bool accepted)
    {
        var state = new LegalAcceptanceState();
        state.BrandNotices[LegalNotices.DefaultBrandId] = change switch
        {
            "version" => Brand(version: "2026.01.01"),
            "unstamped" => Brand(acceptedAt: ""),
            _ => Brand()
        };

        // A brand notice must match both the brand id and the hash of the text shown now.
        Assert.Equal(accepted, state.HasAcceptedCurrentBrandNotice(
            change == "other brand" ? "other-brand" : LegalNotices.DefaultBrandId,
            change == "renamed brand" ? LegalNotices.BuildBrandNoticeText("Lexus GTS+") : BrandText));
    }

    [Theory]
    [InlineData("{ damaged")]
    [InlineData("{\"terms\":null,\"brandNotices\":null}")]
    public async Task AnUnreadableOrEmptiedFileAsksForTheNoticesAgain(string contents)
    {
        await File.WriteAllTextAsync(Path.Combine(_folder.Options.BaseDirectory, "legal-acceptance.json"), contents);

        var state = await new LegalAcceptanceStore(_folder.Options).LoadAsync();

        Assert.False(state.HasAcceptedCurrentTerms("1.0.0"));
        state.BrandNotices[LegalNotices.DefaultBrandId] = Brand();
        // Brand ids match regardless of case, and a file whose maps were nulled still loads with a
        // usable brand dictionary.
        Assert.True(state.HasAcceptedCurrentBrandNotice(LegalNotices.DefaultBrandId.ToUpperInvariant(), BrandText));
    }
}
