/*
 * Lays out storage for runs and teaching sessions and writes JSON, event lines and state snapshots
 * into it. Each Create method builds base/{runs or teaching}/{local date}/{sanitized name}_{id as
 * 32 hex} and creates the subfolders that the writers expect. It must run before AppendEventAsync,
 * which does not create its folder. FindLikelyReportFiles gathers report-type files from a run
 * folder and the user's Downloads folder, and support bundles are delegated to
 * SafeSupportBundleService.
 */
using System.IO;
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed class ReportFileManager
{
    private readonly LocalStorageOptions _options;

    public ReportFileManager(LocalStorageOptions options)
    {
        _options = options;
    }

    public LocalStorageOptions Options => _options;

    public string CreateRunDirectory(Guid runId, ScanWorkflowKind kind, string vin)
    {
        // The day folder uses the machine's local date, not UTC, so a run near midnight is filed
        // under the local day.
        var dayFolder = DateTimeOffset.Now.ToString("yyyy-MM-dd");
        var safeVin = SanitizeFileName(string.IsNullOrWhiteSpace(vin) ? "unknown-vin" : vin);
        // Example: vin 'AB/12' becomes 'AB_12', giving 'AB_12_{kind in lower case}_{runId as 32
        // hex digits}'; a blank vin becomes 'unknown-vin'.
        var folder = $"{safeVin}_{kind.ToString().ToLowerInvariant()}_{runId:N}";
        var runDirectory = Path.Combine(_options.RunsDirectory, dayFolder, folder);
        CreateRunSubdirectories(runDirectory);
        return runDirectory;
    }

    public string CreateAutomationRunDirectory(Guid runId, string workflowName, string vin)
    {
        var dayFolder = DateTimeOffset.Now.ToString("yyyy-MM-dd");
        var safeVin = SanitizeFileName(string.IsNullOrWhiteSpace(vin) ? "unknown-vin" : vin);
        var safeName = SanitizeFileName(string.IsNullOrWhiteSpace(workflowName) ? "automation" : workflowName);
        var folder = $"{safeVin}_{safeName}_{runId:N}";
        var runDirectory = Path.Combine(_options.RunsDirectory, dayFolder, folder);
        CreateRunSubdirectories(runDirectory);
        return runDirectory;
    }

    public string CreateTeachingDirectory(Guid sessionId, string name)
    {
        var dayFolder = DateTimeOffset.Now.ToString("yyyy-MM-dd");
        var safeName = SanitizeFileName(string.IsNullOrWhiteSpace(name) ? "teaching-session" : name);
        var directory = Path.Combine(_options.TeachingDirectory, dayFolder, $"{safeName}_{sessionId:N}");
        // Teaching sessions get only screenshots and dom_snapshots, not the other run subfolders.
        Directory.CreateDirectory(directory);
        Directory.CreateDirectory(Path.Combine(directory, "screenshots"));
        Directory.CreateDirectory(Path.Combine(directory, "dom_snapshots"));
        return directory;
    }

    public async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _options.BaseDirectory);
        // File.Create truncates an existing file, so a second write to the same path replaces its
        // contents; type metadata comes from CoreJsonContext.Default rather than reflection.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, typeof(T), CoreJsonContext.Default, cancellationToken);
    }

    public async Task AppendEventAsync(string runDirectory, WorkflowEvent workflowEvent, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(runDirectory, "events.jsonl");
        var json = JsonSerializer.Serialize(workflowEvent, CoreJsonContext.Default.WorkflowEvent);
        // Writes one JSON object per line; the file is created on the first append, but the run
        // directory must already exist.
        await File.AppendAllTextAsync(path, json + Environment.NewLine, cancellationToken);
    }

    public async Task<string> WriteStateObservationAsync(
        string runDirectory,
        StateObservation observation,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(
            runDirectory,
            "state_snapshots",
            $"{observation.CapturedAt:yyyyMMdd_HHmmss_fff}_{observation.State}.json");
        await WriteJsonAsync(path, observation, cancellationToken);
        return path;
    }

    public async Task<string> CreateSupportBundleAsync(string runDirectory, CancellationToken cancellationToken = default)
    {
        var result = await new SafeSupportBundleService(_options).CreateAsync(
            SafeSupportBundleRequest.ForDirectory(runDirectory),
            cancellationToken);
        return result.BundlePath;
    }

    public IReadOnlyList<string> FindLikelyReportFiles(string runDirectory)
    {
        var files = new List<string>();
        if (Directory.Exists(runDirectory))
        {
            files.AddRange(Directory.EnumerateFiles(runDirectory, "*.*", SearchOption.AllDirectories)
                .Where(IsReportLike));
        }

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads))
        {
            // Only the top level of Downloads is scanned, and only its 20 most recently written
            // report-like files are kept, after every matching file from the run folder.
            files.AddRange(Directory.EnumerateFiles(downloads, "*.*", SearchOption.TopDirectoryOnly)
                .Where(IsReportLike)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(20));
        }

        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '_' and the result is trimmed; a result that is
        // left blank becomes 'unnamed'.
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "unnamed" : safe;
    }

    private static bool IsReportLike(string path)
    {
        // The comparison ignores case, so '.PDF' counts; a file with no extension yields an empty
        // string and is rejected.
        var extension = Path.GetExtension(path);
        return extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".log", StringComparison.OrdinalIgnoreCase);
    }

    private static void CreateRunSubdirectories(string path)
    {
        // CreateDirectory succeeds on folders that already exist, so calling this again for the
        // same run is harmless.
        Directory.CreateDirectory(path);
        Directory.CreateDirectory(Path.Combine(path, "downloads"));
        Directory.CreateDirectory(Path.Combine(path, "reports"));
        Directory.CreateDirectory(Path.Combine(path, "screenshots"));
        Directory.CreateDirectory(Path.Combine(path, "dom_snapshots"));
        Directory.CreateDirectory(Path.Combine(path, "state_snapshots"));
        Directory.CreateDirectory(Path.Combine(path, "logs"));
    }
}
