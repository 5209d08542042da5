using System.Buffers.Binary;
using System.Text;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.ObservationProbe;

/// <summary>The contract's framing and request rules that the probe's exit codes rest on.</summary>
public sealed class GtsObservationProtocolTests
{
    /// <summary>
    /// Frames JSON by hand (a big-endian 32-bit payload length, then UTF-8 bytes), so tests can
    /// build frames the encoder would never write.
    /// </summary>
    private static byte[] Frame(string json)
    {
        byte[] payload = Encoding.UTF8.GetBytes(json);
        byte[] frame = new byte[GtsObservationProtocol.FramePrefixBytes + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, GtsObservationProtocol.FramePrefixBytes);
        return frame;
    }

    private static string RequestJson()
    {
        // Cuts off the length prefix to leave the encoder's own JSON text.
        byte[] frame = GtsObservationProtocol.EncodeRequest(ObservationProbeProgramTests.ValidRequest());
        return Encoding.UTF8.GetString(frame, GtsObservationProtocol.FramePrefixBytes, frame.Length - GtsObservationProtocol.FramePrefixBytes);
    }

    [Fact]
    public void AnEncodedRequestDecodesToTheSameValidRequest()
    {
        GtsObservationRequest request = ObservationProbeProgramTests.ValidRequest();

        Assert.True(GtsObservationProtocol.TryDecodeRequest(GtsObservationProtocol.EncodeRequest(request), out var decoded, out _));
        Assert.Equal(request, decoded);
        Assert.True(GtsObservationProtocol.IsValidRequest(decoded, out _));
    }

    [Theory]
    [InlineData("truncated", "The observation frame was truncated.")]
    [InlineData("duplicate property", "The observation frame contained a duplicate JSON property.")]
    [InlineData("unknown member", "The observation frame contained malformed or unmapped JSON.")]
    [InlineData("numeric enum", "The observation frame contained malformed or unmapped JSON.")]
    [InlineData("array root", "The observation frame root was not a JSON object.")]
    public void TheDecoderRefusesFramesThatAreNotExactlyOneMappedObject(string fault, string reason)
    {
        string json = RequestJson();
        // Each fault edits a valid request. Text inserted after an opening brace adds a property;
        // adding nonce there repeats one the request already has.
        byte[] frame = fault switch
        {
            "truncated" => Frame(json)[..^1],
            "duplicate property" => Frame(json.Replace("{", "{\"nonce\":\"x\",")),
            "unknown member" => Frame(json.Replace("{", "{\"extra\":1,")),
            "numeric enum" => Frame(json.Replace("\"realLocalGts\"", "0")),
            _ => Frame("[" + json + "]"),
        };

        Assert.False(GtsObservationProtocol.TryDecodeRequest(frame, out _, out string observed));
        Assert.Equal(reason, observed);
    }

    /// <summary>
    /// RealLocalGts passes on 50005 and fails on 35005, and LocalMock the other way round. A
    /// deadline at the request time fails, 60 s after passes, and 61 s fails.
    /// </summary>
    [Theory]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 50005, 9, true)]
    [InlineData(GtsObservationTargetEnvironment.RealLocalGts, 35005, 9, false)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, 9, true)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 50005, 9, false)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, 0, false)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, 60, true)]
    [InlineData(GtsObservationTargetEnvironment.LocalMock, 35005, 61, false)]
    public void ARequestPinsThePortToItsEnvironmentAndBoundsItsDeadline(
        GtsObservationTargetEnvironment environment, int port, int seconds, bool valid)
    {
        GtsObservationRequest request = ObservationProbeProgramTests.ValidRequest(environment, port);
        // Only the deadline varies; it replaces ValidRequest's own deadline and is measured from
        // RequestedAtUtc.
        request = request with { DeadlineUtc = request.RequestedAtUtc.AddSeconds(seconds) };

        Assert.Equal(valid, GtsObservationProtocol.IsValidRequest(request, out _));
    }
}
