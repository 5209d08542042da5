using System.Text.Json;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Stores the simulation Module Snapshot checkpoint as JSON under the run directory
/// (checkpoints/module-snapshot.json). Every save states the revision it replaces.
/// </summary>
public sealed class ModuleSnapshotCheckpointStore
{
    private readonly ExplorationRunValidator _validator;

    public ModuleSnapshotCheckpointStore(ExplorationRunValidator? validator = null)
    {
        _validator = validator ?? new ExplorationRunValidator();
    }

    /// <summary>Path of the checkpoint relative to its run directory.</summary>
    public static string CheckpointFileName => ModuleSnapshotCheckpointSchema.DefaultRelativePath;

    public async Task<ModuleSnapshotCheckpoint> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var checkpoint = await CheckpointJsonFile.ReadAsync<ModuleSnapshotCheckpoint>(path, cancellationToken);
        if (checkpoint.Schema != ModuleSnapshotCheckpointSchema.Name || checkpoint.SchemaVersion != ModuleSnapshotCheckpointSchema.CurrentVersion)
        {
            throw new InvalidDataException($"'{path}' is not a version {ModuleSnapshotCheckpointSchema.CurrentVersion} Module Snapshot checkpoint.");
        }

        _validator.Validate(checkpoint.Run).ThrowIfInvalid();
        return checkpoint;
    }

    /// <summary>Returns null when no checkpoint exists; a checkpoint of another source run is refused.</summary>
    public async Task<ModuleSnapshotCheckpoint?> LoadAsync(string path, ExplorationRun sourceRun, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceRun);
        if (!File.Exists(path)) return null;
        var checkpoint = await LoadAsync(path, cancellationToken);
        return checkpoint.Matches(checkpoint.Definition, sourceRun)
            ? checkpoint
            : throw new InvalidDataException("The existing Module Snapshot checkpoint belongs to another source run, vehicle or selection.");
    }

    /// <summary>Writes the first revision unless a checkpoint already exists; returns what the file holds.</summary>
    public async Task<ModuleSnapshotCheckpoint> EnsureInitialAsync(string path, ModuleSnapshotCheckpoint initial, CancellationToken cancellationToken = default)
    {
        _validator.Validate(initial.Run).ThrowIfInvalid();
        await CheckpointJsonFile.CreateAsync(path, initial, cancellationToken);
        return await LoadAsync(path, cancellationToken);
    }

    public async Task SaveAsync(string path, ModuleSnapshotCheckpoint next, long expectedRevision, CancellationToken cancellationToken = default)
    {
        _validator.Validate(next.Run).ThrowIfInvalid();
        var current = await LoadAsync(path, cancellationToken);
        await CheckpointJsonFile.ReplaceAsync(path, next, current.Revision, expectedRevision, cancellationToken);
    }
}

/// <summary>
/// Stores the supervised pilot checkpoint as JSON under the run directory
/// (checkpoints/gts-module-snapshot-pilot.json). Every save states the revision it replaces.
/// </summary>
public sealed class GtsModuleSnapshotPilotCheckpointStore
{
    public string GetDefaultPath(string runDirectory) =>
        Path.Combine(Path.GetFullPath(runDirectory), GtsModuleSnapshotPilotSchema.DefaultRelativePath);

    public async Task<GtsModuleSnapshotPilotCheckpoint> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var checkpoint = await CheckpointJsonFile.ReadAsync<GtsModuleSnapshotPilotCheckpoint>(path, cancellationToken);
        return checkpoint.Schema == GtsModuleSnapshotPilotSchema.Name && checkpoint.SchemaVersion == GtsModuleSnapshotPilotSchema.CurrentVersion
            ? checkpoint
            : throw new InvalidDataException($"'{path}' is not a version {GtsModuleSnapshotPilotSchema.CurrentVersion} pilot checkpoint.");
    }

    /// <summary>With no file yet, the expected revision must be 0 and the first checkpoint is created.</summary>
    public async Task SaveAsync(string path, GtsModuleSnapshotPilotCheckpoint next, long expectedRevision, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path) && expectedRevision == 0)
        {
            await CheckpointJsonFile.CreateAsync(path, next, cancellationToken);
            return;
        }

        var current = await LoadAsync(path, cancellationToken);
        await CheckpointJsonFile.ReplaceAsync(path, next, current.Revision, expectedRevision, cancellationToken);
    }
}

internal static class CheckpointJsonFile
{
    public static async Task<T> ReadAsync<T>(string path, CancellationToken cancellationToken)
    {
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(path, nameof(path));
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, JsonDefaults.Options, cancellationToken)
            ?? throw new InvalidDataException($"The checkpoint '{path}' is empty.");
    }

    /// <summary>CreateNew: an existing checkpoint is kept, never overwritten.</summary>
    public static async Task CreateAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(path, nameof(path));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        try
        {
            await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await JsonSerializer.SerializeAsync(stream, value, JsonDefaults.Options, cancellationToken);
        }
        catch (IOException) when (File.Exists(path))
        {
        }
    }

    /// <summary>Refuses a save when the stored revision moved on; the file is replaced through a temporary copy.</summary>
    public static async Task ReplaceAsync<T>(string path, T value, long storedRevision, long expectedRevision, CancellationToken cancellationToken)
    {
        if (storedRevision != expectedRevision)
        {
            throw new InvalidOperationException(
                $"The checkpoint '{path}' is at revision {storedRevision}, not {expectedRevision}; another writer changed it.");
        }

        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, JsonDefaults.Options), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }
}
