using System.ComponentModel;
using System.Security.Cryptography;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Runs the out-of-process observation probe for one resume-snapshot request and reports what it
/// answered: the response counts only when its frame decodes and it matches this request.
/// </summary>
internal sealed class GtsObservationProbeCoordinator
{
    /// <summary>Time beyond the observation budget for the probe process to start and exit.</summary>
    internal static readonly TimeSpan ProcessGrace = TimeSpan.FromSeconds(3);

    private readonly Func<string, byte[], IGtsObservationProbeProcess> _start;

    internal GtsObservationProbeCoordinator()
        : this(GtsObservationProbeProcess.Start)
    {
    }

    internal GtsObservationProbeCoordinator(Func<string, byte[], IGtsObservationProbeProcess> start)
    {
        _start = start;
    }

    internal Task<GtsObservationProbeRunResult> RunAsync(
        string executablePath,
        GtsObservationTargetEnvironment targetEnvironment,
        int configuredLoopbackPort,
        TimeSpan observationBudget,
        CancellationToken cancellationToken)
    {
        var requestedAtUtc = DateTimeOffset.UtcNow;
        var request = new GtsObservationRequest(
            GtsObservationProtocol.SchemaVersion,
            GtsObservationProtocol.ResumeSnapshotOperation,
            Guid.NewGuid().ToString("N"),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            requestedAtUtc,
            requestedAtUtc + observationBudget,
            targetEnvironment,
            configuredLoopbackPort);
        return RunAsync(executablePath, request, observationBudget + ProcessGrace, cancellationToken);
    }

    internal async Task<GtsObservationProbeRunResult> RunAsync(
        string executablePath,
        GtsObservationRequest request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        IGtsObservationProbeProcess process;
        try
        {
            process = _start(executablePath, GtsObservationProtocol.EncodeRequest(request));
        }
        catch (GtsObservationProbeStartException exception)
        {
            // The probe may have rejected its input and exited; its exit code and output still tell.
            process = exception.StartedProcess;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return new(GtsObservationProbeRunDisposition.StartFailed, $"The observation probe could not be started: {exception.Message}");
        }

        using (process)
        {
            byte[] frame;
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(timeout);
                try
                {
                    frame = await process.ReadResponseAsync(
                            GtsObservationProtocol.FramePrefixBytes + GtsObservationProtocol.MaximumResponsePayloadBytes,
                            timeoutSource.Token)
                        .WaitAsync(timeoutSource.Token)
                        .ConfigureAwait(false);
                    await process.WaitForExitAsync(timeoutSource.Token).WaitAsync(timeoutSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    var exited = await KillAsync(process).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    return new(
                        GtsObservationProbeRunDisposition.TimedOut,
                        $"The observation probe did not answer and exit within {timeout.TotalSeconds:0.#} s; it was stopped.",
                        ExitCode: exited ? process.ExitCode : null,
                        ChildExitConfirmed: exited,
                        StandardError: process.StandardError);
                }
            }

            var exitCode = process.ExitCode;
            if (frame.Length == 0)
            {
                return new(
                    GtsObservationProbeRunDisposition.ExitedWithoutResponse,
                    $"The observation probe exited with code {exitCode} without a response.",
                    ExitCode: exitCode,
                    ChildExitConfirmed: true,
                    StandardError: process.StandardError);
            }

            if (!GtsObservationProtocol.TryDecodeResponse(frame, out var response, out var reason)
                || !GtsObservationProtocol.IsValidResponseForRequest(response, request, out reason)
                || exitCode != 0)
            {
                // A response followed by a failed exit is not trusted either.
                reason = exitCode == 0 ? reason : $"The observation probe exited with code {exitCode} after its response. {reason}".TrimEnd();
                return new(
                    GtsObservationProbeRunDisposition.MalformedResponse,
                    reason,
                    ExitCode: exitCode,
                    ChildExitConfirmed: true,
                    StandardError: process.StandardError);
            }

            return new(
                response!.Outcome == GtsObservationOutcome.Complete
                    ? GtsObservationProbeRunDisposition.Completed
                    : GtsObservationProbeRunDisposition.Indeterminate,
                response.Reason,
                response,
                exitCode,
                ChildExitConfirmed: true,
                StandardError: process.StandardError);
        }
    }

    /// <summary>Stops the probe and reports whether its exit was seen within ProcessGrace.</summary>
    private static async Task<bool> KillAsync(IGtsObservationProbeProcess process)
    {
        process.Kill();
        using var exitSource = new CancellationTokenSource(ProcessGrace);
        try
        {
            await process.WaitForExitAsync(exitSource.Token).WaitAsync(exitSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
