/*
 * Keeps a per-run JSON Lines journal that decides whether a fingerprinted prompt may be
 * dispatched. Begin reads the whole file under a process-wide lock. The first call for a
 * fingerprint writes a before-dispatch entry and grants dispatch, while later calls reuse that
 * entry's action id, log observed-pending and refuse. Complete and ObserveClearCompletion append
 * later stages, and Read and Parse reject any file whose entries carry a different schema or run
 * id.
 */
using System.Text;
using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>
/// One journal line. Identity is read with null checks because a parsed line may lack it; in that
/// case Begin matches the top-level Fingerprint instead.
/// </summary>
internal sealed record DtcClearPromptEntry(
    string Schema,
    Guid RunId,
    DateTimeOffset AtUtc,
    Guid ActionId,
    string Fingerprint,
    string Stage,
    DtcClearPromptIdentity Identity,
    string Outcome,
    bool? DispatchReturned = null);

/// <summary>
/// Records a non-secret fingerprint for a reviewed prompt click before dispatch. If the
/// process fails in the sole unknown window, the persisted before-dispatch proof is reanalysed
/// after restart and cannot be dispatched a second time.
/// </summary>
internal sealed class DtcClearPromptJournal(Guid runId, string runDirectory)
{
    private const string Schema = "autoemate.dtc-clear-prompt.v1";
    /// <summary>
    /// Static, so every journal instance in the process shares one lock, even across different run
    /// directories.
    /// </summary>
    private static readonly object JournalGate = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// An empty run id or a blank directory throws at construction, so no journal exists without
    /// both.
    /// </summary>
    private readonly Guid _runId = runId == Guid.Empty || string.IsNullOrWhiteSpace(runDirectory)
        ? throw new ArgumentException("DTC prompt dispatch requires a bound run and evidence directory.")
        : runId;
    private readonly string _path = Path.Combine(runDirectory, "dtc-clear-prompts.jsonl");

    public (Guid ActionId, bool MayDispatch) Begin(DtcClearPromptIdentity identity)
    {
        lock (JournalGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // FileShare.Read keeps other handles from opening the file for writing while the
            // read-then-write decision is made.
            using var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
            // Only before-dispatch entries count, so an earlier observed-pending or after-dispatch
            // line alone does not block a new dispatch.
            var previous = Parse(reader.ReadToEnd())
                .FirstOrDefault(e => e.Stage == "before-dispatch" && (e.Identity?.Fingerprint == identity.Fingerprint || e.Fingerprint == identity.Fingerprint));
            var action = previous?.ActionId ?? Guid.NewGuid();
            Write(stream, action, identity.Fingerprint,
                previous is null ? "before-dispatch" : "observed-pending", identity,
                previous is null ? null : "The same prompt was already attempted; awaiting transition without redispatch.");
            // MayDispatch is true only when this call wrote the before-dispatch entry itself.
            return (action, previous is null);
        }
    }

    public void Complete(Guid actionId, string fingerprint, DtcClearPromptIdentity after, string outcome, bool? dispatchReturned = null) =>
        Append(actionId, fingerprint, "after-dispatch", after, outcome, dispatchReturned);

    /// <summary>
    /// Records once per fingerprinted prompt that the reviewed prompt reported clearing completed.
    /// </summary>
    public void ObserveClearCompletion(DtcClearPromptIdentity identity)
    {
        lock (JournalGate)
        {
            // Checking and appending under the same lock keeps a second call for the same
            // fingerprint from writing a duplicate completion entry.
            if (Read().Any(entry => entry.Stage == "observed-clear-completion"
                && entry.Identity?.Fingerprint == identity.Fingerprint))
                return;
            Append(Guid.NewGuid(), identity.Fingerprint, "observed-clear-completion", identity,
                "The exact reviewed prompt reports that clearing completed; no refresh response is implied.");
        }
    }

    public IReadOnlyList<DtcClearPromptEntry> Read() => File.Exists(_path)
        ? Parse(File.ReadAllText(_path))
        : [];

    private DtcClearPromptEntry[] Parse(string text)
    {
        // Blank lines are skipped, but a line holding JSON null throws, and any malformed line
        // fails the whole read.
        var entries = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonSerializer.Deserialize<DtcClearPromptEntry>(line, Json)
                ?? throw new InvalidDataException("DTC prompt journal contains an empty entry."))
            .ToArray();
        // A single foreign line, for example one with a different run id, rejects the entire file,
        // so Begin throws instead of granting dispatch.
        if (entries.Any(e => e.Schema != Schema || e.RunId != _runId))
            throw new InvalidDataException("DTC prompt journal belongs to another run or schema.");
        return entries;
    }

    private void Append(Guid actionId, string fingerprint, string stage,
        DtcClearPromptIdentity identity, string outcome, bool? dispatchReturned = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        Write(stream, actionId, fingerprint, stage, identity, outcome, dispatchReturned);
    }

    private void Write(FileStream stream, Guid actionId, string fingerprint, string stage,
        DtcClearPromptIdentity identity, string outcome, bool? dispatchReturned = null)
    {
        var entry = new DtcClearPromptEntry(Schema, _runId, DateTimeOffset.UtcNow, actionId,
            fingerprint, stage, identity, outcome, dispatchReturned);
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
        // Begin's reader leaves the position wherever its buffering stopped, so seeking to the end
        // keeps every write an append.
        stream.Seek(0, SeekOrigin.End);
        stream.Write(line);
        // Flush(true) pushes the line to disk before returning, so a before-dispatch entry is
        // persisted before the caller dispatches.
        stream.Flush(true);
    }
}
