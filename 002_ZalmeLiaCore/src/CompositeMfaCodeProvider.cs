namespace ZalmeLia.Core;

/// <summary>
/// Asks its providers in the order given (the paired-phone relay ahead of the mailbox) and returns the
/// first code found; prepare and complete go to every provider that coordinates requests.
/// </summary>
public sealed class CompositeMfaCodeProvider(params IMfaCodeProvider[] providers) : IMfaCodeProvider, IMfaCodeRequestCoordinator
{
    public async Task<MfaCodeResult?> TryGetLatestCodeAsync(MfaCodeRequest request, CancellationToken cancellationToken = default)
    {
        foreach (var provider in providers)
        {
            if (await provider.TryGetLatestCodeAsync(request, cancellationToken) is { } result)
            {
                return result;
            }
        }

        return null;
    }

    public async Task<bool> PrepareForCodeAsync(MfaCodeRequest request, TimeSpan readinessTimeout, CancellationToken cancellationToken = default)
    {
        var ready = false;
        foreach (var coordinator in providers.OfType<IMfaCodeRequestCoordinator>())
        {
            ready |= await coordinator.PrepareForCodeAsync(request, readinessTimeout, cancellationToken);
        }

        return ready;
    }

    public void CompleteCodeRequest(string requestId)
    {
        foreach (var coordinator in providers.OfType<IMfaCodeRequestCoordinator>())
        {
            coordinator.CompleteCodeRequest(requestId);
        }
    }
}
