/*
 * Lets only one asynchronous request run at a time. TryRunAsync publishes fresh per-request state
 * with a compare-and-swap and clears it once the request finishes or throws. While that state is
 * set, other threads can see that a request is active, read its simulation override and set its
 * stop flag. A stop therefore never carries over to the next request.
 */
namespace ZalmeLia.Core;

public sealed class AutomationRequestGate
{
    private RequestState? _active;

    public bool IsActive => Volatile.Read(ref _active) is not null;

    /// <summary>
    /// Falls back to the caller's value when no request is active or the active one gave no
    /// override.
    /// </summary>
    public bool ResolveSimulationMode(bool requested) =>
        Volatile.Read(ref _active)?.SimulationMode ?? requested;

    public bool IsStopRequested
    {
        get
        {
            var active = Volatile.Read(ref _active);
            return active is not null && Volatile.Read(ref active.StopRequested) != 0;
        }
    }

    public bool RequestStop()
    {
        var active = Volatile.Read(ref _active);
        if (active is null)
        {
            return false;
        }

        Interlocked.Exchange(ref active.StopRequested, 1);
        return true;
    }

    public void ThrowIfStopRequested()
    {
        if (IsStopRequested)
        {
            throw new OperationCanceledException("The automation request was stopped before dispatch.");
        }
    }

    public async Task<bool> TryRunAsync(Func<Task> request, bool? simulationMode = null)
    {
        ArgumentNullException.ThrowIfNull(request);

        var state = new RequestState(simulationMode);
        // A second caller gets false at once rather than waiting.
        if (Interlocked.CompareExchange(ref _active, state, null) is not null)
        {
            return false;
        }

        try
        {
            await request();
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _active, null);
        }
    }

    private sealed class RequestState(bool? simulationMode)
    {
        public int StopRequested;

        public bool? SimulationMode { get; } = simulationMode;
    }
}
