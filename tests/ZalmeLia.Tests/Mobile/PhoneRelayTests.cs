using System.Net.WebSockets;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using ZalmeLia.Stubs.Backend;

namespace ZalmeLia.Tests.Mobile;

/// <summary>
/// Jobs 7 and 14: MFA code from a paired phone, phone pairing, the paired-phone list, revoke and remote
/// control, joined as MainWindow joins them (LicenseClient for pairing, MobileRelayClient feeding
/// RelayMfaCodeProvider inside the CompositeMfaCodeProvider the login automator gets), against the
/// backend stand-in's relay with a phone peer played by the test.
/// </summary>
public sealed class PhoneRelayTests : IAsyncLifetime
{
    private const string DeviceToken = "relay-desktop-token";

    /// <summary>
    /// The IMAP provider needs a credential store. Its folder is unique per test instance.
    /// </summary>
    private readonly LocalStorageOptions _storage = new(Path.Combine(Path.GetTempPath(), "zalmelia-relay-" + Guid.NewGuid().ToString("N")));
    private readonly RelayMfaCodeProvider _relayProvider = new();
    private readonly List<RelayInboundMessage> _commands = [];
    private BackendStub _backend = null!;
    private LicenseClient _licenseClient = null!;
    private MobileRelayClient _relay = null!;
    private CompositeMfaCodeProvider _mfaCodeProvider = null!;
    private RelayPresence? _presence;

    public async Task InitializeAsync()
    {
        _backend = await BackendStub.StartAsync();
        // The desktop token is registered before the relay client connects with it.
        _backend.State.RegisterDeviceToken(DeviceToken);
        _licenseClient = new LicenseClient(new HttpClient { BaseAddress = _backend.BaseAddress }, "1.0.0");
        _mfaCodeProvider = new CompositeMfaCodeProvider(_relayProvider, new ImapMfaCodeProvider(new EmailCredentialStore(_storage)));
        _relay = new MobileRelayClient(_backend.BaseAddress.ToString(), DeviceToken);
        _relay.PresenceChanged += presence => _presence = presence;
        _relay.CommandReceived += OnCommand;
        // Each prompt is sent without being awaited, so raising CodeRequested never waits on the
        // socket.
        _relayProvider.CodeRequested += request => _ = _relay.SendOtpRequestAsync(request);
        // Started only after every handler is attached, so no presence update or command is
        // missed.
        _relay.Start();
    }

    public async Task DisposeAsync()
    {
        await _relay.DisposeAsync();
        await _backend.DisposeAsync();
    }

    [Fact]
    public async Task PairedPhoneAnswersTheOtpRequestAndTheCompositeProviderReturnsItsCode()
    {
        await using var phone = await PairPhoneAsync("Shop phone");
        var request = MfaCodeRequest.CreateSms(DateTimeOffset.Now);

        // Left running, not awaited: it completes only when the phone's otp.ready comes back
        // through OnCommand to MarkPhoneReady.
        var ready = _mfaCodeProvider.PrepareForCodeAsync(request, TimeSpan.FromSeconds(10));
        var otpRequest = await phone.ReceiveAsync("otp.request");
        await phone.SendAsync(new { v = 2, type = "otp.ready", requestId = request.RequestId });
        Assert.True(await ready);
        await phone.SendAsync(new { v = 2, type = "otp.code", requestId = request.RequestId, code = "731904" });
        // The code arrives through the relay on another thread, so the test polls for it.
        var code = await UntilAsync(() => _mfaCodeProvider.TryGetLatestCodeAsync(request));

        Assert.Equal("sms", otpRequest!["channel"]!.GetValue<string>());
        Assert.Equal("731904", code.Code);
        Assert.Equal("paired phone (Shop phone)", code.SourceDescription);
        Assert.True(_presence!.DesktopSelfOnline);
    }

    [Fact]
    public async Task PairingListsThePhoneAndRevokeCutsItOffSoItsCodeIsNotTaken()
    {
        await using var phone = await PairPhoneAsync("Bay 2 phone");
        var paired = Assert.Single(await _licenseClient.ListMobileDevicesAsync(DeviceToken));
        var request = MfaCodeRequest.CreateSms(DateTimeOffset.Now);
        // Polling with no code yet is what sends otp.request to the phone.
        Assert.Null(await _mfaCodeProvider.TryGetLatestCodeAsync(request));
        Assert.NotNull(await phone.ReceiveAsync("otp.request"));

        await _licenseClient.RevokeMobileDeviceAsync(DeviceToken, paired.Id);
        // This code is sent after the revoke and must not be taken.
        await phone.SendAsync(new { v = 2, type = "otp.code", requestId = request.RequestId, code = "731904" });

        Assert.Equal((phone.DeviceId, "Bay 2 phone", true), (paired.Id, paired.Label, paired.PairedToThisDesktop));
        Assert.Empty(await _licenseClient.ListMobileDevicesAsync(DeviceToken));
        // The relay closes the revoked phone's socket with PolicyViolation, so ReceiveAsync
        // returns null instead of a presence message.
        Assert.Null(await phone.ReceiveAsync("presence"));
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, phone.CloseStatus);
        // The test waits until presence drops the phone before checking that its late code was not
        // taken.
        await UntilAsync(() => Task.FromResult(_presence?.Phones.Count == 0 ? _presence : null));
        Assert.Null(await _mfaCodeProvider.TryGetLatestCodeAsync(request));
        await Assert.ThrowsAsync<WebSocketException>(() => PhonePeer.ConnectAsync(_backend.BaseAddress, phone.Token));
    }

    [Fact]
    public async Task RemoteControlCommandsReachTheDesktopAndRunStatusReachesThePhone()
    {
        await using var phone = await PairPhoneAsync("Shop phone");

        await phone.SendAsync(new { v = 1, type = "cmd.startScan", vin = "jtdkb20u093512345", workflow = "health-check" });
        await _relay.SendRunStatusAsync("running", "Health Check", "Desktop automation is in progress.");
        var status = await phone.ReceiveAsync("run.status");
        // Commands arrive on the relay's thread, so the list is read and written under its lock.
        var command = await UntilAsync(() => { lock (_commands) return Task.FromResult(_commands.LastOrDefault()); });

        // The VIN was sent in lower case and reaches the desktop in upper case.
        Assert.Equal((RelayInboundKind.StartScan, "JTDKB20U093512345", "health-check", "Shop phone"), (command.Kind, command.Vin, command.Workflow, command.From!.Label));
        Assert.Equal(("running", "Health Check", "desktop"), (status!["state"]!.GetValue<string>(), status["step"]!.GetValue<string>(), status["from"]!["role"]!.GetValue<string>()));
    }

    /// <summary>MainWindow's relay command handling for the kinds that reach Core.</summary>
    private void OnCommand(RelayInboundMessage message)
    {
        // OTP ready and code messages go to the relay provider. Every other kind is recorded for
        // the test to inspect.
        switch (message.Kind)
        {
            case RelayInboundKind.OtpPhoneReady:
                _relayProvider.MarkPhoneReady(message.RequestId!, message.From!.Id!);
                break;
            case RelayInboundKind.OtpCode:
                // The code is stamped with the time it was received here.
                _relayProvider.SubmitCode(message.RequestId!, message.OtpCode!, DateTimeOffset.Now, message.From!.Id!, message.From.Label);
                break;
            default:
                lock (_commands) _commands.Add(message);
                break;
        }
    }

    private async Task<PhonePeer> PairPhoneAsync(string label)
    {
        var pairing = await _licenseClient.StartMobilePairingAsync(DeviceToken);
        var phone = await PhonePeer.PairAsync(_backend.BaseAddress, pairing.PairingToken, label);
        // Waits until presence lists exactly one phone, so each test starts with the phone known
        // to the desktop.
        await UntilAsync(() => Task.FromResult(_presence?.Phones.Count == 1 ? _presence : null));
        return phone;
    }

    private static async Task<T> UntilAsync<T>(Func<Task<T?>> probe)
    {
        // 100 tries at 100 ms each give about 10 s, the same as PhonePeer's receive limit.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (await probe() is { } value)
            {
                return value;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The relay did not deliver in time.");
    }
}
