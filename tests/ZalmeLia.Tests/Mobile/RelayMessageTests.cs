using ZalmeLia.Core.Mobile;

namespace ZalmeLia.Tests.Mobile;

/// <summary>The relay message rules every phone command goes through (RelayMessages.Parse).</summary>
public sealed class RelayMessageTests
{
    /// <summary>
    /// The id mixes upper and lower case; the first case expects it back in lower case, so a parsed
    /// request id is normalised.
    /// </summary>
    private const string Id = "0123456789abcdef0123456789ABCDEF";

    /// <summary>
    /// Each case gives the expected kind, VIN, code and request id. A rejected command comes back
    /// as Unknown with all three null, so one bad field drops the whole message.
    /// </summary>
    [Theory]
    [InlineData($$$"""{"type":"otp.code","code":" 482913 ","requestId":"{{{Id}}}","from":{"role":"phone","id":"p1","label":"Shop"}}""", RelayInboundKind.OtpCode, null, "482913", "0123456789abcdef0123456789abcdef")]
    [InlineData($$"""{"type":"otp.code","code":"482","requestId":"{{Id}}"}""", RelayInboundKind.Unknown, null, null, null)] // fewer than 4 digits
    [InlineData("""{"type":"otp.code","code":"482913","requestId":"not-a-request"}""", RelayInboundKind.Unknown, null, null, null)]
    [InlineData($$"""{"type":"otp.ready","requestId":"{{Id}}"}""", RelayInboundKind.OtpPhoneReady, null, null, "0123456789abcdef0123456789abcdef")]
    [InlineData("""{"type":"vin.set","vin":" jtdkb20u093512345 "}""", RelayInboundKind.SetVin, "JTDKB20U093512345", null, null)]
    [InlineData("""{"type":"vin.set","vin":"JTDKB20U0935I2345"}""", RelayInboundKind.Unknown, null, null, null)] // I is no VIN letter
    [InlineData("""{"type":"cmd.startScan","vin":"SHORTVIN"}""", RelayInboundKind.Unknown, null, null, null)] // a VIN given must be valid
    [InlineData("""{"type":"cmd.startScan"}""", RelayInboundKind.StartScan, null, null, null)]
    [InlineData("""{"type":"cmd.cancel"}""", RelayInboundKind.CancelRun, null, null, null)]
    [InlineData("""{"type":"cmd.cancel","from":{"role":7}}""", RelayInboundKind.CancelRun, null, null, null)] // a sender without a string role is no sender
    [InlineData("""{"type":"otp.request"}""", RelayInboundKind.Unknown, null, null, null)]
    [InlineData("not json", RelayInboundKind.Unknown, null, null, null)]
    public void ParseKeepsOnlyWellFormedCommands(string raw, RelayInboundKind kind, string? vin, string? code, string? requestId)
    {
        var message = RelayMessages.Parse(raw);

        Assert.Equal((kind, vin, code, requestId), (message.Kind, message.Vin, message.OtpCode, message.RequestId));
    }

    [Fact]
    public void ParseDropsAnOversizedMessageAndReadsPresencePhonesAsPhones()
    {
        // The pad alone is MaxMessageChars long, so the text is over the limit even though it is
        // otherwise a valid cancel.
        var oversized = RelayMessages.Parse("{\"type\":\"cmd.cancel\",\"pad\":\"" + new string('x', RelayMessages.MaxMessageChars) + "\"}");
        // This phone claims the desktop role and is still read as a phone. The bare string entry
        // is not a peer and is dropped.
        var presence = RelayMessages.Parse("""{"type":"presence","desktopOnline":true,"phones":[{"id":"p1","label":"Shop","role":"desktop"},"junk"]}""");

        Assert.Equal(RelayInboundKind.Unknown, oversized.Kind);
        Assert.Equal((RelayInboundKind.Presence, true), (presence.Kind, presence.DesktopOnline));
        Assert.Equal(new RelayPeer("phone", "p1", "Shop"), Assert.Single(presence.Phones!));
    }
}
