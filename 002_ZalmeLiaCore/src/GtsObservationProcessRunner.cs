using System;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Evidence for one probe run. This class reports facts; Core remains responsible
/// for deciding whether those facts are authoritative enough for a workflow path.
/// </summary>
internal sealed record GtsObservationProbeRunResult(
    GtsObservationProbeRunDisposition Disposition,
    string Reason,
    GtsObservationResponse? Response = null,
    int? ExitCode = null,
    bool ChildExitConfirmed = false,
    string StandardError = "");

/// <summary>
/// Reports that a probe process may still be running. Callers must treat the
/// contained process object as the sole lifecycle authority for cleanup.
/// </summary>
internal sealed class GtsObservationProbeStartException : Exception
{
    internal GtsObservationProbeStartException(
        string message,
        IGtsObservationProbeProcess startedProcess,
        Exception innerException)
        : base(message, innerException)
    {
        // A start failure without a process object cannot be reported here, because the caller
        // relies on that object for cleanup.
        StartedProcess = startedProcess ?? throw new ArgumentNullException(nameof(startedProcess));
    }

    internal IGtsObservationProbeProcess StartedProcess { get; }
}

/// <summary>
/// Completed is the default value: callers test a run with <c>Disposition != default</c>.
/// </summary>
internal enum GtsObservationProbeRunDisposition
{
    Completed,
    Indeterminate,
    ExitedWithoutResponse,
    MalformedResponse,
    TimedOut,
    StartFailed,
}

/// <summary>
/// One started observation probe whose request has been written and whose input is closed.
/// </summary>
internal interface IGtsObservationProbeProcess : IDisposable
{
    /// <summary>Reads standard output to its end, stopping once more than maximumBytes arrived.</summary>
    Task<byte[]> ReadResponseAsync(int maximumBytes, CancellationToken cancellationToken);

    Task WaitForExitAsync(CancellationToken cancellationToken);

    int ExitCode { get; }

    string StandardError { get; }

    void Kill();
}
