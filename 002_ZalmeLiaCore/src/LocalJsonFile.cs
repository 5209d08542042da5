/*
 * Publishes text files by writing a uniquely named temporary file beside the target and swapping
 * it in, and keeps recovery files on disk when the swap fails partway. PublishAsync names its
 * temporary '.{name}.{32 hex}.tmp' and its backup that name plus '.backup'. RefusePendingRecovery
 * throws if files with exactly those names remain, so a later read or save stops until they are
 * inspected. Gate hands out one semaphore per full path.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace ZalmeLia.Core;
internal static class LocalJsonFile
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    internal static SemaphoreSlim Gate(string path) => Gates.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));
    internal static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read,
        FileShare.Read | FileShare.Delete, 16384, FileOptions.SequentialScan | FileOptions.Asynchronous);

    internal static void RefusePendingRecovery(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory)) return;
        // For 'C:\app\data.json' the prefix is '.data.', which matches '.data.<guid>.tmp' and
        // '.data.<guid>.tmp.backup'.
        var prefix = "." + Path.GetFileNameWithoutExtension(path) + ".";
        foreach (var candidate in Directory.EnumerateFiles(directory, prefix + "*.tmp*"))
        {
            var name = Path.GetFileName(candidate);
            var suffix = name.EndsWith(".tmp.backup", StringComparison.OrdinalIgnoreCase) ? ".tmp.backup" : ".tmp";
            // The name must be exactly prefix plus 32 characters plus suffix, and those 32 must
            // parse as an N-format GUID, so other files that merely fit the wildcard are ignored.
            if (name.Length != prefix.Length + 32 + suffix.Length || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || !name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!Guid.TryParseExact(name[prefix.Length..^suffix.Length], "N", out _)) continue;
            throw new InvalidDataException($"Recovery files remain for '{path}'. Files were preserved; inspect the active, " +
                "temporary and backup data before reading or saving again.");
        }
    }
    internal static async Task PublishAsync(string path, string contents, CancellationToken cancellationToken,
        Action<string, string, string>? replaceExisting = null)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory,
            $".{Path.GetFileNameWithoutExtension(path)}.{Guid.NewGuid():N}.tmp");
        var backup = temporary + ".backup";
        var publicationStarted = false;
        var retainRecovery = false;
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 16384, FileOptions.Asynchronous))
            await using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                await writer.WriteAsync(contents.AsMemory(), cancellationToken);
                await writer.FlushAsync(cancellationToken);
            }
            // Cancellation is honoured only up to here; once publicationStarted is set, the swap
            // runs to completion or failure.
            cancellationToken.ThrowIfCancellationRequested();
            publicationStarted = true;
            if (File.Exists(path))
            {
                if (replaceExisting is null) File.Replace(temporary, path, backup);
                else replaceExisting(temporary, path, backup);
            }
            else File.Move(temporary, path);
        }
        catch (Exception exception) when (publicationStarted && (File.Exists(backup) || !File.Exists(path)))
        {
            // The filter runs before the finally block, so it sees the files as the failure left
            // them. Recovery files are kept only when a backup exists or the target is gone;
            // otherwise the original exception propagates and the leftovers are deleted.
            retainRecovery = true;
            throw new IOException($"Local JSON publication failed. Existing recovery files were retained at '{backup}' and '{temporary}'; inspect them before retrying.", exception);
        }
        finally
        {
            // On success this removes the backup that File.Replace leaves behind; on a failure
            // before publication it removes the partial temporary file.
            if (!retainRecovery) { if (File.Exists(temporary)) File.Delete(temporary); if (File.Exists(backup)) File.Delete(backup); }
        }
    }
}
