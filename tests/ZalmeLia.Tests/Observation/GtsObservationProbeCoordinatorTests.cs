using System.ComponentModel;
using System.Diagnostics;
using ZalmeLia.Core;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Tests.Observation;

/// <summary>
/// Each test gives the coordinator a process factory in place of a real child, so every disposition
/// can be produced on demand.
/// </summary>
public sealed class GtsObservationProbeCoordinatorTests
{
    /// <summary>
    /// The real probe, started as the program starts it (request on stdin, --stdio) but under the
    /// tests' runtimeconfig (see ObservationProbeProgramTests): a request it refuses ends in exit 2.
    /// </summary>
    [Fact]
    public async Task TheRealProbeRefusingItsRequestIsReportedAsExitedWithoutResponse()
    {
        // The factory receives the encoded request frame. This one hands it to the real probe.
        var coordinator = new GtsObservationProbeCoordinator((_, frame) =>
        {
            var start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add("--runtimeconfig");
            // The tests' runtimeconfig lets the probe start without the Windows Desktop runtime.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalmeLia.Tests.runtimeconfig.json"));
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalmeLia.GtsObservationProbe.dll"));
            start.ArgumentList.Add("--stdio");
            return GtsObservationProbeProcess.Start(start, frame);
        });

        // The local mock may not use the real GTS port, so the probe refuses the request.
        var result = await coordinator.RunAsync(
            GtsObservationProbeProcess.DefaultExecutablePath,
            GtsObservationTargetEnvironment.LocalMock,
            50005,
            TimeSpan.FromSeconds(20),
            CancellationToken.None);

        Assert.Equal(GtsObservationProbeRunDisposition.ExitedWithoutResponse, result.Disposition);
        // Exit 2 with probe-request-invalid is how the probe refuses a request, as
        // ObservationProbeProgramTests checks directly.
        Assert.Equal(2, result.ExitCode);
        Assert.True(result.ChildExitConfirmed);
        Assert.Equal("probe-request-invalid", result.StandardError.Trim());
        Assert.Null(result.Response);
    }

    [Theory]
    [InlineData("response matching the request", nameof(GtsObservationProbeRunDisposition.Completed))]
    [InlineData("indeterminate response", nameof(GtsObservationProbeRunDisposition.Indeterminate))]
    [InlineData("another request id", nameof(GtsObservationProbeRunDisposition.MalformedResponse))]
    [InlineData("another nonce", nameof(GtsObservationProbeRunDisposition.MalformedResponse))]
    [InlineData("observed before the request window", nameof(GtsObservationProbeRunDisposition.MalformedResponse))]
    [InlineData("truncated frame", nameof(GtsObservationProbeRunDisposition.MalformedResponse))]
    [InlineData("response then exit code 1", nameof(GtsObservationProbeRunDisposition.MalformedResponse))]
    [InlineData("exit without output", nameof(GtsObservationProbeRunDisposition.ExitedWithoutResponse))]
    public async Task TheResponseCountsOnlyWhenItsFrameDecodesAndMatchesTheRequest(
        string answer,
        string expected)
    {
        // The frame is decoded here so the scripted answer can echo the request's own id and
        // nonce.
        var coordinator = new GtsObservationProbeCoordinator((_, frame) =>
        {
            Assert.True(GtsObservationProtocol.TryDecodeRequest(frame, out var request, out _));
            var response = Answer(request!);
            // Each variant changes one field of a matching response. A field that no longer
            // matches the request must make the run MalformedResponse.
            var output = GtsObservationProtocol.EncodeResponse(answer switch
            {
                "indeterminate response" => response with { Outcome = GtsObservationOutcome.Indeterminate, TraversalComplete = false },
                "another request id" => response with { RequestId = "another" },
                "another nonce" => response with { Nonce = "another" },
                "observed before the request window" => response with { ObservedAtUtc = request!.RequestedAtUtc.AddSeconds(-5) },
                _ => response,
            });
            // Framing faults are made on the encoded bytes. Without its last byte, the length
            // prefix promises more payload than arrives.
            return new ScriptedProbe(
                answer switch
                {
                    "truncated frame" => output[..^1],
                    "exit without output" => [],
                    _ => output,
                },
                answer == "response then exit code 1" ? 1 : 0);
        });

        // A scripted probe answers at once, so the 5 s timeout keeps every case here from ending
        // as TimedOut.
        var result = await coordinator.RunAsync("probe.exe", GtsObservationTargetEnvironment.RealLocalGts, 50005, TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.Equal(expected, result.Disposition.ToString());
        Assert.True(result.ChildExitConfirmed);
        // Only Completed and Indeterminate carry the decoded response; every other disposition
        // reports none.
        Assert.Equal(expected is nameof(GtsObservationProbeRunDisposition.Completed) or nameof(GtsObservationProbeRunDisposition.Indeterminate), result.Response is not null);
    }

    [Fact]
    public async Task AProbeThatDoesNotAnswerInTimeIsStoppedAndReportedAsTimedOut()
    {
        // With null output the read never completes, so only the timeout can end this run.
        var probe = new ScriptedProbe(null, 0);
        var coordinator = new GtsObservationProbeCoordinator((_, _) => probe);

        var result = await coordinator.RunAsync("probe.exe", GtsObservationTargetEnvironment.RealLocalGts, 50005, TimeSpan.FromMilliseconds(200), CancellationToken.None);

        Assert.Equal(GtsObservationProbeRunDisposition.TimedOut, result.Disposition);
        // Killed shows that the coordinator stopped the child rather than leaving it running.
        Assert.True(probe.Killed);
        Assert.True(result.ChildExitConfirmed);
        Assert.Null(result.Response);
    }

    [Fact]
    public async Task AProbeThatCannotStartIsReportedAsStartFailed()
    {
        // Win32 error 2 is file-not-found, as when the executable does not exist.
        var coordinator = new GtsObservationProbeCoordinator((_, _) => throw new Win32Exception(2, "The system cannot find the file specified."));

        var result = await coordinator.RunAsync("missing.exe", GtsObservationTargetEnvironment.RealLocalGts, 50005, TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.Equal(GtsObservationProbeRunDisposition.StartFailed, result.Disposition);
        // No child ever ran, so there is no exit to confirm.
        Assert.False(result.ChildExitConfirmed);
    }

    /// <summary>
    /// A complete response that echoes the request's operation, id and nonce; the theory cases vary
    /// it from here.
    /// </summary>
    private static GtsObservationResponse Answer(GtsObservationRequest request) => new(
        GtsObservationProtocol.SchemaVersion,
        request.Operation,
        request.RequestId,
        request.Nonce,
        GtsObservationOutcome.Complete,
        "Read 0 browser window(s); 0 GTS window(s) observed.",
        DateTimeOffset.UtcNow,
        true,
        true,
        false,
        null!,
        [],
        [],
        []);

    /// <summary>A probe whose output is fixed; with no output given it never answers until killed.</summary>
    private sealed class ScriptedProbe(byte[]? output, int exitCode) : IGtsObservationProbeProcess
    {
        /// <summary>
        /// Continuations run asynchronously, so completing this source in Kill or a read does not
        /// run the coordinator's awaiting code inline.
        /// </summary>
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal bool Killed { get; private set; }

        /// <summary>
        /// After a kill the scripted exit code is never reported.
        /// </summary>
        public int ExitCode => Killed ? -1 : exitCode;

        public string StandardError => string.Empty;

        public Task<byte[]> ReadResponseAsync(int maximumBytes, CancellationToken cancellationToken)
        {
            if (output is null)
            {
                // Nothing ever completes this source, so the read stays pending until the
                // coordinator gives up on it.
                return new TaskCompletionSource<byte[]>().Task;
            }

            // Handing over the output counts as exiting, so WaitForExitAsync finishes right after
            // the read.
            _exited.TrySetResult();
            return Task.FromResult(output);
        }

        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exited.Task.WaitAsync(cancellationToken);

        public void Kill()
        {
            Killed = true;
            _exited.TrySetResult();
        }

        public void Dispose()
        {
        }
    }
}
