/*
 * Records a named teaching session made of labelled events, each holding the browser observation
 * and an optional detected state. StartAsync must come first: it initializes the database, resets
 * the events and creates the session directory, and until then RecordAsync and CompleteAsync
 * throw. After every start, record and complete, the whole session is rewritten to
 * teaching_session.json and passed to the database. Each recorder holds one session at a time, and
 * starting again drops the previous session's in-memory events.
 */
namespace ZalmeLia.Core;

public sealed class TeachingRecorder
{
    private readonly ReportFileManager _reportFileManager;
    private readonly LocalRunDatabase _database;
    /// <summary>
    /// The mutable master list of events. Sessions hold array copies of it, so a session returned
    /// earlier keeps the events it had.
    /// </summary>
    private readonly List<TeachingEvent> _events = [];
    private TeachingSession? _session;

    public TeachingRecorder(ReportFileManager reportFileManager, LocalRunDatabase database)
    {
        _reportFileManager = reportFileManager;
        _database = database;
    }

    public TeachingSession? CurrentSession => _session;

    public async Task<TeachingSession> StartAsync(string name, CancellationToken cancellationToken = default)
    {
        await _database.InitializeAsync(cancellationToken);
        // Clearing the list before creating the session keeps events of a previous session out of
        // the new one.
        _events.Clear();
        var sessionId = Guid.NewGuid();
        var directory = _reportFileManager.CreateTeachingDirectory(sessionId, name);
        _session = new TeachingSession(sessionId, DateTimeOffset.Now, null, name, directory, _events.ToArray());
        await PersistAsync(cancellationToken);
        return _session;
    }

    public async Task<TeachingEvent> RecordAsync(
        TeachingIntent intent,
        string label,
        string notes,
        BrowserObservation observation,
        StateObservation? stateObservation,
        CancellationToken cancellationToken = default)
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Teaching recording has not been started.");
        }

        var teachingEvent = new TeachingEvent(
            Guid.NewGuid(),
            DateTimeOffset.Now,
            intent,
            label,
            notes,
            observation,
            stateObservation);
        _events.Add(teachingEvent);
        // `with` makes a new session object each time, carrying a fresh array copy of all events
        // so far.
        _session = _session with { Events = _events.ToArray() };
        await PersistAsync(cancellationToken);
        return teachingEvent;
    }

    public async Task<TeachingSession> CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Teaching recording has not been started.");
        }

        // Completing leaves _session set, so RecordAsync still works afterwards, and the copy it
        // makes keeps this CompletedAt.
        _session = _session with
        {
            CompletedAt = DateTimeOffset.Now,
            Events = _events.ToArray()
        };
        await PersistAsync(cancellationToken);
        return _session;
    }

    private async Task PersistAsync(CancellationToken cancellationToken)
    {
        if (_session is null)
        {
            return;
        }

        // The JSON file is written before the database call, so if the write throws, the database
        // is not updated for this step.
        await _reportFileManager.WriteJsonAsync(
            Path.Combine(_session.SessionDirectory, "teaching_session.json"),
            _session,
            cancellationToken);
        await _database.AddTeachingSessionAsync(_session, cancellationToken);
    }
}
