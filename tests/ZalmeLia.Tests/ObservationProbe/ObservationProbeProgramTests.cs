using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.ObservationProbe;

/// <summary>
/// Runs the probe as a process with --stdio. Its own runtimeconfig names the Windows Desktop
/// runtime, which this machine lacks, so it starts under the tests' runtimeconfig (the plain .NET
/// runtime): arguments and requests are judged as on Windows, and the desktop observer, which needs
/// UI Automation, cannot load.
/// </summary>
public sealed class ObservationProbeProgramTests
{
    /// <summary>
    /// Returns the exit code, the standard error text and the raw standard output bytes.
    /// </summary>
    private static (int ExitCode, string StandardError, byte[] StandardOutput) RunProbe(byte[] input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add("exec");
        start.ArgumentList.Add("--runtimeconfig");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalmeLia.Tests.runtimeconfig.json"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalmeLia.GtsObservationProbe.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        var output = new MemoryStream();
        // Both output pipes are drained before stdin is written, so a child writing a lot cannot
        // stall on a full pipe while the test waits.
        Task copyOutput = process.StandardOutput.BaseStream.CopyToAsync(output);
        Task<string> error = process.StandardError.ReadToEndAsync();
        try
        {
            process.StandardInput.BaseStream.Write(input);
            // Closing stdin gives the probe end of input, which trailing-byte and empty-input
            // cases depend on.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // A probe that rejects its arguments exits without reading stdin.
        }

        process.WaitForExit();
        // The async copy may still hold the last bytes after the exit, so it is awaited before the
        // output is read.
        copyOutput.Wait();
        return (process.ExitCode, error.Result, output.ToArray());
    }

    internal static GtsObservationRequest ValidRequest(
        GtsObservationTargetEnvironment environment = GtsObservationTargetEnvironment.RealLocalGts,
        int port = 50005)
    {
        // RequestedAtUtc is one second back and the deadline 9 s ahead: a 10 s window, within the
        // 60 s bound.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new GtsObservationRequest(
            GtsObservationProtocol.SchemaVersion,
            GtsObservationProtocol.ResumeSnapshotOperation,
            "request-1",
            "nonce_1",
            now.AddSeconds(-1),
            now.AddSeconds(9),
            environment,
            port);
    }

    /// <summary>
    /// No argument, a repeated --stdio, and an unknown flag are each refused before any request is
    /// read.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--stdio", "--stdio")]
    [InlineData("--json")]
    public void AWrongArgumentListExits2WithUsageInvalid(params string[] args)
    {
        var (exitCode, error, output) = RunProbe(GtsObservationProtocol.EncodeRequest(ValidRequest()), args);

        Assert.Equal(2, exitCode);
        Assert.Equal("probe-usage-invalid", error.Trim());
        Assert.Empty(output);
    }

    [Theory]
    [InlineData("empty stdin")]
    [InlineData("frame over the size limit")]
    [InlineData("frame with trailing bytes")]
    [InlineData("mock target on the real GTS port")]
    [InlineData("deadline more than a minute after the request")]
    public void AnInvalidRequestExits2WithRequestInvalid(string input)
    {
        GtsObservationRequest valid = ValidRequest();
        // The mock case keeps ValidRequest's default port 50005, which a LocalMock request may not
        // use.
        byte[] frame = input switch
        {
            "empty stdin" => [],
            "frame over the size limit" => OversizedFrame(),
            "frame with trailing bytes" => [.. GtsObservationProtocol.EncodeRequest(valid), (byte)' '],
            "mock target on the real GTS port" => GtsObservationProtocol.EncodeRequest(
                valid with { TargetEnvironment = GtsObservationTargetEnvironment.LocalMock }),
            _ => GtsObservationProtocol.EncodeRequest(valid with { DeadlineUtc = valid.RequestedAtUtc.AddSeconds(61) }),
        };

        var (exitCode, error, output) = RunProbe(frame, "--stdio");

        Assert.Equal(2, exitCode);
        Assert.Equal("probe-request-invalid", error.Trim());
        Assert.Empty(output);
    }

    [Fact]
    public void AValidRequestReachesTheDesktopObserverWhichNeedsTheWindowsDesktopRuntime()
    {
        var (exitCode, error, output) = RunProbe(GtsObservationProtocol.EncodeRequest(ValidRequest()), "--stdio");

        // Exit 3 shows that the request passed validation and failed only where the desktop
        // observer had to load.
        Assert.Equal(3, exitCode);
        Assert.Equal("probe-host-failed", error.Trim());
        Assert.Empty(output);
    }

    /// <summary>A well-formed request padded with spaces until the whole input is one byte over 4 + 16 KiB.</summary>
    private static byte[] OversizedFrame()
    {
        // The spaces after the JSON keep the payload well-formed, so only its size can cause the
        // refusal.
        byte[] json = GtsObservationProtocol.EncodeRequest(ValidRequest())[GtsObservationProtocol.FramePrefixBytes..];
        int payloadLength = GtsObservationProtocol.MaximumRequestPayloadBytes + 1;
        byte[] frame = new byte[GtsObservationProtocol.FramePrefixBytes + payloadLength];
        // The prefix states the oversized length truthfully; the frame is not truncated.
        BinaryPrimitives.WriteInt32BigEndian(frame, payloadLength);
        json.CopyTo(frame, GtsObservationProtocol.FramePrefixBytes);
        Encoding.ASCII.GetBytes(new string(' ', payloadLength - json.Length)).CopyTo(frame, GtsObservationProtocol.FramePrefixBytes + json.Length);
        return frame;
    }
}
