namespace ZalmeLia.Core;

// Serialises access to the single, window-oriented GTS automation path.
internal sealed class GtsAutomationRunCoordinator
{
    /// <summary>
    /// The count of one lets a single run hold the tool; later callers queue in WaitAsync until it
    /// is released.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal async Task<T> RunAsync<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Cancellation while waiting throws before the try block, so the gate is released only
        // when it was acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Awaiting the UIA/WPF delegate directly would stage it on the caller's UI
            // SynchronizationContext and deadlock when it marshals back with Dispatcher.Invoke.
            return await Task.Run(operation, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
