using System.Diagnostics;

namespace ZalmeLia.Core;

/// <summary>
/// The observation probe (ZalmeLia.GtsObservationProbe.exe, deployed next to the app) run as a child
/// process that answers one framed request on standard input with one framed response.
/// </summary>
internal sealed class GtsObservationProbeProcess : IGtsObservationProbeProcess
{
    internal static readonly string DefaultExecutablePath =
        Path.Combine(AppContext.BaseDirectory, "ZalmeLia.GtsObservationProbe.exe");

    private readonly Process _process;
    private readonly Task<string> _standardError;

    private GtsObservationProbeProcess(Process process)
    {
        _process = process;
        _standardError = process.StandardError.ReadToEndAsync();
    }

    internal static IGtsObservationProbeProcess Start(string executablePath, byte[] requestFrame)
    {
        var startInfo = new ProcessStartInfo(executablePath);
        startInfo.ArgumentList.Add("--stdio");
        return Start(startInfo, requestFrame);
    }

    internal static IGtsObservationProbeProcess Start(ProcessStartInfo startInfo, byte[] requestFrame)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        var probe = new GtsObservationProbeProcess(
            Process.Start(startInfo) ?? throw new InvalidOperationException("The observation probe process did not start."));
        try
        {
            // The probe reads its input to the end, so closing it completes the request.
            probe._process.StandardInput.BaseStream.Write(requestFrame);
            probe._process.StandardInput.Close();
        }
        catch (IOException exception)
        {
            throw new GtsObservationProbeStartException("The observation request could not be written to the probe.", probe, exception);
        }

        return probe;
    }

    public int ExitCode => _process.ExitCode;

    public string StandardError => _standardError.IsCompletedSuccessfully ? _standardError.Result : string.Empty;

    public async Task<byte[]> ReadResponseAsync(int maximumBytes, CancellationToken cancellationToken)
    {
        using var response = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while (response.Length <= maximumBytes
            && (read = await _process.StandardOutput.BaseStream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            response.Write(chunk, 0, read);
        }

        return response.ToArray();
    }

    public async Task WaitForExitAsync(CancellationToken cancellationToken)
    {
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await _standardError.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Kill()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The probe has already exited.
        }
    }

    public void Dispose() => _process.Dispose();
}
