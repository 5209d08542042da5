using MailKit.Security;
using ZalmeLia.Core;

namespace ZalmeLia.Tests.Mfa;

/// <summary>
/// MFA code by mail: the settings' mailbox test and the mailbox lookup of ImapMfaCodeProvider
/// against a real IMAP server (dovecot on loopback). The saved credentials are DPAPI-protected
/// (Windows only), so the lookup is given them as the store would.
/// </summary>
public sealed class MailMfaTests(DovecotServer dovecot) : IClassFixture<DovecotServer>
{
    private static readonly DateTimeOffset Now = DateTimeOffset.Now;

    [Fact]
    public async Task MailboxTestSucceedsAndTheProviderReturnsTheMailedCode()
    {
        var user = dovecot.NextUser();
        dovecot.Deliver(user, Mail("no-reply@selrozo.example", "Your one-time passcode", "Your Selrozo verification code is 482913.", Now));

        var test = await ImapMfaCodeProvider.TestConnectionAsync(dovecot.Credentials(user));
        var code = await ImapMfaCodeProvider.TryGetLatestCodeAsync(dovecot.Credentials(user), new MfaCodeRequest(Now), CancellationToken.None);

        Assert.Equal(1, test.InboxMessageCount);
        Assert.Equal("482913", code?.Code);
        Assert.Equal("saved mailbox message from no-reply@selrozo.example", code!.SourceDescription);
    }

    [Fact]
    public async Task MailboxTestWithAWrongPasswordFails()
    {
        var user = dovecot.NextUser();

        await Assert.ThrowsAsync<AuthenticationException>(() => ImapMfaCodeProvider.TestConnectionAsync(dovecot.Credentials(user, "wrong-password")));
    }

    /// <summary>
    /// The mailbox holds, oldest first: a code mail 20 minutes old (111111), one 3 minutes old
    /// (222222), a brand mail without a code word (333333) and a forward with no brand word (444444).
    /// </summary>
    [Theory]
    [InlineData(5, null, null, "222222")] // newest mail of the brand with a code word, inside the window
    [InlineData(5, null, "me@home.example", "444444")] // the trusted forwarder needs no brand or code word
    [InlineData(1, null, null, null)] // mail from before the request (less a minute of slack) is old
    [InlineData(30, 25, null, "222222")] // newest first, though the older code also qualifies
    [InlineData(30, 2, null, null)] // past the maximum message age
    public async Task LookupTakesTheNewestQualifyingMail(int requestedMinutesAgo, int? maxAgeMinutes, string? trustedForwarder, string? expected)
    {
        var user = dovecot.NextUser();
        dovecot.Deliver(user, Mail("no-reply@selrozo.example", "Selrozo one-time passcode", "Your code is 111111.", Now.AddMinutes(-20)));
        dovecot.Deliver(user, Mail("no-reply@selrozo.example", "Selrozo one-time passcode", "Your code is 222222.", Now.AddMinutes(-3)));
        dovecot.Deliver(user, Mail("news@selrozo.example", "Your order has shipped", "Order 333333 is on its way.", Now.AddMinutes(-1)));
        dovecot.Deliver(user, Mail("me@home.example", "Fwd: message", "444444", Now));
        var request = new MfaCodeRequest(Now.AddMinutes(-requestedMinutesAgo), MaxMessageAge: maxAgeMinutes is { } age ? TimeSpan.FromMinutes(age) : null);

        var code = await ImapMfaCodeProvider.TryGetLatestCodeAsync(
            dovecot.Credentials(user) with { TrustedForwarderEmail = trustedForwarder },
            request,
            CancellationToken.None);

        Assert.Equal(expected, code?.Code);
    }

    private static string Mail(string from, string subject, string body, DateTimeOffset date) =>
        $"""
        From: <{from}>
        To: <mailbox@example.test>
        Subject: {subject}
        Date: {date:r}
        Message-ID: <{Guid.NewGuid():N}@example.test>

        {body}

        """;
}
