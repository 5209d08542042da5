using System.Threading;

namespace ZalmeLia.Core;

/// <summary>
/// Admits at most one in-app dispatch for an authenticated browser-reload
/// resume boundary before its independent CDP ticket has been applied.
/// </summary>
internal sealed class GtsObservedReloadPromptDispatchGate
{
    private string? _claimedTicket;

    internal bool TryClaim(string ticket)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ticket);
        // Only the first ticket ever claimed wins until Reset; a later claim with the same ticket
        // also fails.
        return Interlocked.CompareExchange(
                ref _claimedTicket,
                ticket,
                comparand: null) is null;
    }

    /// <summary>
    /// Ordinal comparison; a null or different ticket reads as unclaimed.
    /// </summary>
    internal bool IsClaimed(string ticket)
        => string.Equals(Volatile.Read(in _claimedTicket), ticket, StringComparison.Ordinal);

    /// <summary>A dispatch is admitted only for the ticket that was claimed.</summary>
    internal bool CanDispatch(string? ticket)
        => ticket is not null && IsClaimed(ticket);

    internal void Reset()
        => Interlocked.Exchange(ref _claimedTicket, null);
}
