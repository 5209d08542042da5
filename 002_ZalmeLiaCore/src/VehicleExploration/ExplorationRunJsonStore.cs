/*
 * Writes an ExplorationRun to a JSON file and reads it back, checking it both ways. A save
 * validates the run, serializes it into a uniquely named hidden temporary file beside the target,
 * then moves that file over the final path. A load parses the raw JSON, checks the schema header,
 * deserializes and then validates. Both directions use the same validator and a private copy of
 * the serializer options. Failures surface as ExplorationValidationException or
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Async JSON persistence and validation for <see cref="ExplorationRun"/> artifacts.
/// The typed run remains the public contract; this store only adds local file I/O and validation.
/// </summary>
public sealed class ExplorationRunJsonStore
{
    private readonly ExplorationRunValidator _validator;
    private readonly JsonSerializerOptions _serializerOptions;

    public ExplorationRunJsonStore(
        ExplorationRunValidator? validator = null,
        JsonSerializerOptions? serializerOptions = null)
    {
        _validator = validator ?? new ExplorationRunValidator(null);
        // The options are copied so that setting RespectNullableAnnotations below never changes
        // the caller's instance or the shared defaults.
        _serializerOptions = serializerOptions is null
            ? new JsonSerializerOptions(JsonDefaults.Options)
            : new JsonSerializerOptions(serializerOptions);
        // With this set, System.Text.Json raises a JsonException when JSON null meets a
        // non-nullable reference property, instead of storing null.
        _serializerOptions.RespectNullableAnnotations = true;
    }

    /// <summary>Returns the full path of the artifact file inside a run directory.</summary>
    public string GetArtifactPath(string runDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runDirectory);
        // The file name is fixed, and a relative directory resolves against the process working
        // directory.
        return Path.Combine(Path.GetFullPath(runDirectory), "vehicle-exploration.json");
    }

    public Task<string> SaveAsync(string runDirectory, ExplorationRun run, CancellationToken cancellationToken = default)
        => SaveToPathAsync(GetArtifactPath(runDirectory), run, cancellationToken);

    /// <summary>
    /// Validates first, then replaces the artifact without exposing a partially written file.
    /// </summary>
    public async Task<string> SaveToPathAsync(string path, ExplorationRun run, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(run);
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(path, nameof(path));

        // Reject invalid records before touching the disk.
        _validator.Validate(run).ThrowIfInvalid();

        var finalPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(finalPath)
            ?? throw new ArgumentException("Exploration artifact path must have a parent directory.", nameof(path));
        Directory.CreateDirectory(directory);
        // For example, "vehicle-exploration.json" gets a temporary file named
        // ".vehicle-exploration.json.<32 hex digits>.tmp" in the same directory. Because it is in
        // the same directory, the final move stays on one volume.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(finalPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // CreateNew fails rather than truncating if the name already exists. The block closes
            // the stream before the move, because moving a file that is still open with
            // FileShare.None would fail.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await JsonSerializer.SerializeAsync(stream, run, _serializerOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }

            // Readers see either the old file or the complete new one, never a half-written file.
            File.Move(temporaryPath, finalPath, overwrite: true);
            return finalPath;
        }
        finally
        {
            // After a successful move the temporary file is already gone. This cleanup therefore
            // only matters when serialization, flushing, cancellation or the move fails.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public Task<ExplorationRun> LoadFromRunDirectoryAsync(string runDirectory, CancellationToken cancellationToken = default)
        => LoadAsync(GetArtifactPath(runDirectory), cancellationToken);

    /// <summary>
    /// Loads JSON, checks the explicit schema header, then applies the same validation gate as save.
    /// </summary>
    public async Task<ExplorationRun> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(path, nameof(path));

        var fullPath = Path.GetFullPath(path);
        ExplorationRun? run;
        try
        {
            await using var stream = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Parsing into a JsonDocument first lets the header check see the raw JSON before
            // deserialization fills in property defaults.
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            ValidateExplicitSchemaHeader(document.RootElement);
            run = JsonSerializer.Deserialize<ExplorationRun>(document.RootElement, _serializerOptions);
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped, and a null violation under RespectNullableAnnotations
            // is also reported as invalid JSON. File errors and header validation exceptions pass
            // through unchanged.
            throw new InvalidDataException(
                $"Exploration artifact '{fullPath}' is not valid JSON.",
                exception);
        }

        if (run is null)
        {
            throw new InvalidDataException($"Exploration artifact '{fullPath}' did not contain a run record.");
        }

        // A successful JSON parse is not enough; callers only receive a validated record.
        _validator.Validate(run).ThrowIfInvalid();
        return run;
    }

    /// <summary>
    /// Reject missing schema identity before defaults are applied.
    /// </summary>
    private static void ValidateExplicitSchemaHeader(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw HeaderValidationException(
                "SCHEMA_ROOT",
                "$",
                "Exploration artifact root must be a JSON object.");
        }

        if (!root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String)
        {
            throw HeaderValidationException(
                "SCHEMA_NAME_MISSING",
                "$.schema",
                "Exploration artifact must explicitly declare its schema name.");
        }

        // The version must be a JSON number that fits in Int32. A value of 1 passes, while 1.5 or
        // 3000000000 are rejected. Neither header value is compared against an expected name or
        // version here.
        if (!root.TryGetProperty("schemaVersion", out var schemaVersion)
            || schemaVersion.ValueKind != JsonValueKind.Number
            || !schemaVersion.TryGetInt32(out _))
        {
            throw HeaderValidationException(
                "SCHEMA_VERSION_MISSING",
                "$.schemaVersion",
                "Exploration artifact must explicitly declare an integer schema version.");
        }
    }

    /// <summary>
    /// This wraps a single error issue so that header failures reach callers as the same exception
    /// type the validator throws.
    /// </summary>
    private static ExplorationValidationException HeaderValidationException(string code, string path, string message)
    {
        return new ExplorationValidationException(new ExplorationValidationResult(
            [new ExplorationValidationIssue(ExplorationValidationSeverity.Error, code, path, message)]));
    }
}
