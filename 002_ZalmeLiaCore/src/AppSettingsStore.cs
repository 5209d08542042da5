/*
 * Persists AppSettings as settings.json under the base directory, with loads and saves serialized
 * by a per-path gate from LocalJsonFile and refused while recovery is pending. Loading falls back
 * to defaults when the file is missing, null or unparseable; saving refuses to overwrite such a
 * damaged file, stamps the save time, publishes the JSON, then copies that time onto the caller's
 * object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeLia.Core;

public sealed class AppSettingsStore
{
    private readonly string _path;
    /// <summary>
    /// Receives replacement, destination and backup paths; the public constructor binds it to
    /// File.Replace.
    /// </summary>
    private readonly Action<string, string, string> _replaceExisting;

    public AppSettingsStore(LocalStorageOptions options)
        : this(options,
            static (replacement, destination, backup) => File.Replace(replacement, destination, backup))
    {
    }

    internal AppSettingsStore(LocalStorageOptions options, Action<string, string, string> replaceExisting)
    {
        _path = Path.GetFullPath(Path.Combine(options.BaseDirectory, "settings.json"));
        _replaceExisting = replaceExisting;
    }

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        var gate = LocalJsonFile.Gate(_path);
        await gate.WaitAsync(cancellationToken);
        try
        {
            LocalJsonFile.RefusePendingRecovery(_path);
            if (!File.Exists(_path)) return new();
            // A file holding JSON null deserializes to null and also yields defaults.
            try { return await ReadExistingAsync(cancellationToken) ?? new(); }
            catch (JsonException) { return new(); }
        }
        finally { gate.Release(); }
    }

    private async Task<AppSettings?> ReadExistingAsync(CancellationToken cancellationToken)
    {
        await using var stream = LocalJsonFile.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(
            stream,
            JsonDefaults.Options,
            cancellationToken);
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        // Serialized before waiting on the gate, so edits made to settings while waiting are not
        // written.
        var snapshot = JsonSerializer.SerializeToNode(
                settings,
                JsonDefaults.Options)!.AsObject();
        var gate = LocalJsonFile.Gate(_path);
        await gate.WaitAsync(cancellationToken);
        try
        {
            LocalJsonFile.RefusePendingRecovery(_path);
            if (File.Exists(_path))
                try
                {
                    // A null or unparseable file is kept untouched and the save fails, rather than
                    // being replaced.
                    if (await ReadExistingAsync(cancellationToken) is null)
                        throw new InvalidDataException(
                            "Existing settings contain null instead of an object. " +
                            "The file was preserved; repair it before saving.");
                }
                catch (JsonException exception)
                {
                    throw new InvalidDataException(
                        "Existing settings are damaged. The file was preserved; " +
                        "repair it before saving.",
                        exception);
                }
            var savedAt = DateTimeOffset.Now;
            // Stamped in the JSON node, so the settings object stays unchanged if publishing
            // throws.
            snapshot["updatedAt"] = JsonValue.Create(savedAt);
            var json = snapshot.ToJsonString(JsonDefaults.Options);
            await LocalJsonFile.PublishAsync(
                _path,
                json,
                cancellationToken,
                _replaceExisting);
            // Reached only after publishing succeeds.
            settings.UpdatedAt = savedAt;
        }
        finally { gate.Release(); }
    }
}
