using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;

namespace ZalmeLia.Tests.Mfa;

/// <summary>The rules under both MFA code sources: mail code extraction, and which phone code the relay provider takes.</summary>
public sealed class MfaCodeRuleTests
{
    /// <summary>
    /// A fixed clock keeps the request's time windows exact.
    /// </summary>
    private static readonly DateTimeOffset RequestedAt = new(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("no-reply@selrozo.example", "Sign-in", "Your one-time passcode is 482913.", null, "482913")]
    [InlineData("no-reply@selrozo.example", "Sign-in", "Your one-time passcode is 123-456789.", null, null)] // hyphen joined
    [InlineData("no-reply@selrozo.example", "Sign-in", "Your one-time passcode is 48291.", null, null)] // five digits
    [InlineData("no-reply@selrozo.example", "Passcode 11223344", "Enter the code from the subject.", null, "11223344")] // subject fallback
    [InlineData("no-reply@selrozo.example", "Code 111111", "Your passcode is 222222.", null, "222222")] // body first
    [InlineData("alerts@bank.example", "Sign-in", "Your one-time passcode is 482913.", null, null)] // no brand word
    [InlineData("no-reply@selrozo.example", "Welcome", "Member number 482913.", null, null)] // no code word
    [InlineData("me@home.example, other@home.example", "Fwd:", "482913", "ME@home.example", "482913")] // trusted forwarder
    public void MailCodeNeedsBrandAndCodeWordsUnlessForwarded(string sender, string subject, string body, string? forwarder, string? expected)
    {
        Assert.Equal(expected, ImapMfaCodeProvider.TryExtractSelrozoMfaCode(sender, subject, body, forwarder));
    }

    [Theory]
    [InlineData("phone-1", 0, 0, true)]
    [InlineData("phone-2", 0, 0, false)] // the request belongs to the first phone that answered
    [InlineData("phone-1", -61, 0, false)] // stamped more than a minute before the request
    [InlineData("phone-1", 0, 301, false)] // the five-minute request has expired
    public void RelayProviderTakesOnlyTheOwningPhonesCodeWhileTheRequestLives(string phone, int stampedSeconds, int elapsedSeconds, bool taken)
    {
        var now = RequestedAt;
        var provider = new RelayMfaCodeProvider(() => now);
        var request = MfaCodeRequest.CreateSms(RequestedAt);
        // The first poll comes before any phone is ready, so it must find nothing.
        Assert.Null(provider.TryGetLatestCodeAsync(request).Result);
        // The first phone to report ready owns the request. A code from any other phone is
        // refused.
        Assert.True(provider.MarkPhoneReady(request.RequestId!, "phone-1"));
        // The clock moves only after the phone is ready, so expiry is measured at submission.
        now = now.AddSeconds(elapsedSeconds);

        var submitted = provider.SubmitCode(request.RequestId!, "482913", RequestedAt.AddSeconds(stampedSeconds), phone);

        Assert.Equal(taken, submitted);
        Assert.Equal(taken ? "482913" : null, provider.TryGetLatestCodeAsync(request).Result?.Code);
    }

    [Fact]
    public async Task PhoneIsPromptedOncePerThirtySecondsAndACompletedRequestStaysClosed()
    {
        var now = RequestedAt;
        var relay = new RelayMfaCodeProvider(() => now);
        var composite = new CompositeMfaCodeProvider(relay);
        var prompts = 0;
        relay.CodeRequested += _ => prompts++;
        var request = MfaCodeRequest.CreateSms(RequestedAt);

        await composite.TryGetLatestCodeAsync(request);
        now = now.AddSeconds(29);
        // At 29 s no new prompt is sent. The second poll at 30 s sends the second prompt.
        await composite.TryGetLatestCodeAsync(request);
        Assert.Equal(1, prompts);
        now = now.AddSeconds(1);
        await composite.TryGetLatestCodeAsync(request);
        Assert.Equal(2, prompts);

        // Once completed, the request takes no code, cannot be prepared again, and sends no
        // further prompt.
        composite.CompleteCodeRequest(request.RequestId!);

        Assert.False(relay.SubmitCode(request.RequestId!, "482913", now, "phone-1"));
        Assert.False(await composite.PrepareForCodeAsync(request, TimeSpan.FromSeconds(1)));
        Assert.Equal(2, prompts);
    }
}
