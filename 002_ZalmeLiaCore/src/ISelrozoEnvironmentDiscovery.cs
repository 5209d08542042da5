namespace ZalmeLia.Core;

/// <summary>Takes a snapshot of the diagnostic tooling installed and running on this PC.</summary>
public interface ISelrozoEnvironmentDiscovery
{
    Task<SelrozoEnvironmentSnapshot> DiscoverAsync(CancellationToken cancellationToken = default);
}
