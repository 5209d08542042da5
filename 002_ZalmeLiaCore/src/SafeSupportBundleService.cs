namespace ZalmeLia.Core;

/// <summary>
/// Creates safe support bundles for runs, in the request's output folder or else the data folder's
/// "support-bundles".
/// </summary>
public sealed class SafeSupportBundleService
{
    private readonly LocalStorageOptions _options;

    public SafeSupportBundleService(LocalStorageOptions options) => _options = options;

    public Task<SafeSupportBundleResult> CreateAsync(SafeSupportBundleRequest request, CancellationToken cancellationToken = default)
        => SafeSupportBundleExporter.ExportAsync(
            request,
            request.OutputDirectory ?? Path.Combine(_options.BaseDirectory, "support-bundles"),
            cancellationToken);
}
