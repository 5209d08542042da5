using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using ZalmeLia.Stubs.SignIn;
using ZalmeLia.Tests.Mfa;

namespace ZalmeLia.Tests.Cdp;

/// <summary>
/// GTS server login: CdpLoginDriver, as the login automator runs it (a started driver client attached
/// over CDP to the GetResource/gts tab, the MainWindow's composite MFA provider, a deadline and a stop check),
/// signs in on the stand-in sign-in service in headless Chromium; the stand-in mails its one-time code to a
/// dovecot mailbox, where the provider finds it.
/// </summary>
public sealed class CdpLoginDriverTests(DovecotServer dovecot) : IClassFixture<DovecotServer>
{
    private const string Username = "tech@dealer.example";
    private const string Password = "gts-secret";

    [Fact]
    public async Task SignsInWithTheMailedCodeAndReachesTheDiagnosticHome()
    {
        var (result, stub) = await LoginAsync(Password, code => code, blankBrowser: false, TimeSpan.FromSeconds(30));

        Assert.Equal((false, true, GtsWorkflowScreen.ConnectToVehicle), (result.RequiresUser, result.ReachedMfaCodeEntry, result.FinalScreen));
        Assert.True(stub.SignedIn);
        Assert.Equal("United States / Public User", stub.Selection);
    }

    /// <summary>Each ends at the deadline with the step it stopped at, handing over to the user.</summary>
    [Theory]
    [InlineData("wrong-secret", 0, false, true, false, 1, 0)] // the stand-in refuses the password
    [InlineData(Password, 1, false, true, true, 0, 1)] // the mailed code is not the one the page sent
    [InlineData(Password, null, false, true, true, 0, 0)] // no code arrives in the mailbox
    [InlineData(Password, 0, true, false, false, 0, 0)] // no page the driver knows is open
    public async Task AFailedSignInNeedsTheUser(string password, int? mailedCodeOffset, bool blankBrowser, bool credentialsSubmitted, bool mfaMethodContinued, int refusedPasswords, int refusedCodes)
    {
        var (result, stub) = await LoginAsync(
            password,
            code => mailedCodeOffset is { } offset ? ((int.Parse(code) + offset) % 1_000_000).ToString("D6") : null,
            blankBrowser,
            TimeSpan.FromSeconds(10));

        Assert.True(result.RequiresUser);
        Assert.Equal((!blankBrowser, credentialsSubmitted, mfaMethodContinued), (result.ServerLoginClicked, result.CredentialsSubmitted, result.MfaMethodContinued));
        Assert.Equal((refusedPasswords, refusedCodes, false), (stub.RefusedPasswords, stub.RefusedCodes, stub.SignedIn));
    }

    private async Task<(CdpLoginResult Result, SignInStub Stub)> LoginAsync(string password, Func<string, string?> mailedCode, bool blankBrowser, TimeSpan timeout)
    {
        var mailbox = dovecot.NextUser();
        using var stub = new SignInStub(Username, Password, code =>
        {
            if (mailedCode(code) is { } mailed)
            {
                dovecot.Deliver(mailbox, $"From: <no-reply@selrozo.example>\nSubject: Your one-time passcode\nDate: {DateTimeOffset.Now:r}\n\nYour Selrozo verification code is {mailed}.\n");
            }
        });
        using var browser = new HeadlessChromium(blankBrowser ? "about:blank" : stub.StartUrl);
        var mfaCodeProvider = new CompositeMfaCodeProvider(new RelayMfaCodeProvider(), new SavedMailbox(dovecot.Credentials(mailbox)));
        await using var client = PlaywrightDriverClient.CreateDefault("node");
        client.Start();
        await client.ConnectOverCdpAsync(browser.Endpoint, "GetResource/gts");

        var result = await new CdpLoginDriver(mfaCodeProvider).DriveLoginAsync(
            client, new SelrozoLoginInput(Username, password), null, timeout, CancellationToken.None, () => false);
        return (result, stub);
    }

    /// <summary>
    /// ImapMfaCodeProvider's lookup of the saved mailbox; EmailCredentialStore, which hands it the
    /// credentials, keeps them DPAPI-protected (Windows only), so they are given here as it would.
    /// </summary>
    private sealed class SavedMailbox(StoredEmailCredentials credentials) : IMfaCodeProvider
    {
        public Task<MfaCodeResult?> TryGetLatestCodeAsync(MfaCodeRequest request, CancellationToken cancellationToken = default) =>
            ImapMfaCodeProvider.TryGetLatestCodeAsync(credentials, request, cancellationToken);
    }
}
