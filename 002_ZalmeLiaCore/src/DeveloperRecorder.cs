/*
 * Records a developer-driven sequence of observations into one session directory on disk.
 * StartAsync creates the directory, the session record and an evidence recorder, then writes
 * developer_recording.json. Each CaptureAsync discovers the environment, detects the workflow
 * state, probes the screen text, writes state and environment snapshots, captures evidence,
 * appends an event and rewrites the session file. CompleteAsync stamps the completion time and
 * persists again. CaptureAsync and CompleteAsync need StartAsync to have run first, and the
 * session record is replaced through `with` each time rather than changed in place.
 */
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed class DeveloperRecorder
{
    private readonly ISelrozoEnvironmentDiscovery _discovery;
    private readonly SelrozoStateDetector _stateDetector;
    private readonly ReportFileManager _reportFileManager;
    /// <summary>
    /// Mutable buffer shared by all session methods; the session record only ever receives array
    /// copies of it, so an earlier record's Events does not grow when later events are added.
    /// </summary>
    private readonly List<DeveloperRecordingEvent> _events = new();
    /// <summary>
    /// Null until StartAsync; while null, CaptureAsync and CompleteAsync throw and PersistAsync
    /// returns without writing.
    /// </summary>
    private DeveloperRecordingSession? _session;
    private AutomationEvidenceRecorder? _evidenceRecorder;

    public DeveloperRecorder(
        ISelrozoEnvironmentDiscovery discovery,
        SelrozoStateDetector stateDetector,
        ReportFileManager reportFileManager)
    {
        _discovery = discovery;
        _stateDetector = stateDetector;
        _reportFileManager = reportFileManager;
    }

    public DeveloperRecordingSession? CurrentSession => _session;

    public async Task<DeveloperRecordingSession> StartAsync(string name, CancellationToken cancellationToken = default)
    {
        // Calling StartAsync again discards earlier events and replaces the session and evidence
        // recorder, while the earlier session's file stays as last written.
        _events.Clear();
        var sessionId = Guid.NewGuid();
        var sessionDirectory = _reportFileManager.CreateTeachingDirectory(sessionId, $"developer-{name}");
        _session = new DeveloperRecordingSession(sessionId, DateTimeOffset.Now, null, name, sessionDirectory, _events.ToArray());
        _evidenceRecorder = new AutomationEvidenceRecorder(sessionDirectory);
        // Persisted at once, so the file exists with a null CompletedAt and no events before any
        // capture.
        await PersistAsync(cancellationToken);
        return _session;
    }

    public async Task<DeveloperRecordingEvent> CaptureAsync(
        string label,
        string notes,
        BrowserObservation? observation = null,
        Func<IReadOnlyList<AutomationUiElementSnapshot>>? uiSnapshotProvider = null,
        DeveloperCapturePhase capturePhase = DeveloperCapturePhase.Manual,
        CancellationToken cancellationToken = default)
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Developer recording has not been started.");
        }

        var environment = await _discovery.DiscoverAsync(cancellationToken);
        // Without a caller observation, a synthetic one is built from the label and notes and
        // tagged with the developer-recorder source, so state detection and the screen probe
        // always have input.
        var effectiveObservation = observation ?? new BrowserObservation(
            null,
            label,
            notes,
            "ZalmeLia developer recorder",
            new Dictionary<string, string>
            {
                ["label"] = label,
                ["source"] = "developer-recorder"
            });
        var state = _stateDetector.Detect(environment, effectiveObservation);
        var screenProbe = GtsScreenTextProbe.Evaluate(effectiveObservation.Url, effectiveObservation.VisibleText);
        // Unknown collapses to null, so a probe that returns Unknown leaves detectedScreen and
        // screenContractName null and adds no gts keys to the metadata.
        var detectedScreen = screenProbe.BestScreenOrUnknown != GtsWorkflowScreen.Unknown
            ? screenProbe.BestScreenOrUnknown
            : (GtsWorkflowScreen?)null;
        var screenContractName = detectedScreen is null ? null : GtsScreenContracts.For(detectedScreen.Value).ContractName;
        var statePath = await _reportFileManager.WriteStateObservationAsync(_session.SessionDirectory, state, cancellationToken);
        // Named by local time to the millisecond under the session's state_snapshots folder.
        var environmentPath = Path.Combine(_session.SessionDirectory, "state_snapshots", $"{DateTimeOffset.Now:yyyyMMdd_HHmmss_fff}_environment.json");
        await _reportFileManager.WriteJsonAsync(environmentPath, environment, cancellationToken);

        var metadata = new Dictionary<string, string>
        {
            ["source"] = "developer-recorder",
            ["capturePhase"] = capturePhase.ToString(),
            ["state"] = state.State.ToString(),
            ["confidence"] = state.Confidence.ToString("0.000")
        };

        if (detectedScreen is not null)
        {
            metadata["gtsScreen"] = detectedScreen.Value.ToString();
            metadata["gtsContract"] = screenContractName ?? string.Empty;
            // Falls back to a score of 0, written as "0.000", when the probe has no best match.
            metadata["gtsProbeScore"] = (screenProbe.Best?.Score ?? 0).ToString("0.000");
        }

        // Ambiguity is recorded whether or not a screen was detected.
        if (screenProbe.IsAmbiguous)
        {
            metadata["gtsProbeAmbiguous"] = true.ToString();
        }

        var screenMemory = new AutomationScreenMemory(
            Guid.NewGuid(),
            DateTimeOffset.Now,
            label,
            notes,
            state.State,
            state.Confidence,
            state.ExpectedNextAction,
            new AutomationScreenObservation(effectiveObservation.Url, effectiveObservation.Title, effectiveObservation.VisibleText, effectiveObservation.WindowTitle, effectiveObservation.Attributes),
            statePath,
            environmentPath,
            metadata);
        // The ??= rebuilds an evidence recorder on the session directory if none exists; blank
        // notes are replaced by the state's expected next action as the evidence text.
        var evidence = await (_evidenceRecorder ??= new AutomationEvidenceRecorder(_session.SessionDirectory)).CaptureAsync(
            label,
            capturePhase.ToEvidencePhase(), 
            string.IsNullOrWhiteSpace(notes) ? state.ExpectedNextAction : notes,
            metadata,
            uiSnapshotProvider,
            screenMemory,
            cancellationToken);
        var recordingEvent = new DeveloperRecordingEvent(Guid.NewGuid(), DateTimeOffset.Now, label, notes, capturePhase, state.State, state.Confidence, state.ExpectedNextAction, statePath, environmentPath, evidence.Artifacts, detectedScreen, screenContractName);
        // Appended before persisting so the written file includes this event.
        _events.Add(recordingEvent);
        _session = _session with { Events = _events.ToArray() };
        await PersistAsync(cancellationToken);
        return recordingEvent;
    }

    /// <summary>
    /// Each call resets CompletedAt to the current time, and the session stays current, so later
    /// captures are still accepted and appended.
    /// </summary>
    public async Task<DeveloperRecordingSession> CompleteAsync(CancellationToken cancellationToken = default)
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Developer recording has not been started.");
        }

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

        var path = Path.Combine(_session.SessionDirectory, "developer_recording.json");
        // Recreates the session directory if it no longer exists before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _session.SessionDirectory);
        // The whole session is serialized and overwritten on every call, so the file always
        // matches the latest in-memory record.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(_session, JsonDefaults.Options), cancellationToken);
    }
}

/// <summary>
/// Events holds a copied array taken at the moment the record was built.
/// </summary>
public sealed record DeveloperRecordingSession(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string Name,
    string SessionDirectory,
    IReadOnlyList<DeveloperRecordingEvent> Events);

/// <summary>
/// Artifacts, DetectedScreen and ScreenContractName default to null; CaptureAsync leaves the screen
/// fields null when no screen was detected.
/// </summary>
public sealed record DeveloperRecordingEvent(
    Guid Id,
    DateTimeOffset Timestamp,
    string Label,
    string Notes,
    DeveloperCapturePhase CapturePhase,
    SelrozoWorkflowState State,
    double Confidence,
    string ExpectedNextAction,
    string StateSnapshotPath,
    string EnvironmentSnapshotPath,
    AutomationEvidenceArtifacts? Artifacts = null,
    GtsWorkflowScreen? DetectedScreen = null,
    string? ScreenContractName = null);

public static class DeveloperCapturePhaseInfo
{
    /// <summary>
    /// Any value not listed, including Manual, shows as "Manual".
    /// </summary>
    public static string DisplayName(this DeveloperCapturePhase phase) => phase switch
    {
        DeveloperCapturePhase.BeforeAction => "Before action",
        DeveloperCapturePhase.Action => "Action",
        DeveloperCapturePhase.AfterAction => "After action",
        DeveloperCapturePhase.Failure => "Failure",
        _ => "Manual"
    };

    /// <summary>
    /// Kebab-case phase string handed to the evidence recorder; unlisted values map to "capture".
    /// </summary>
    public static string ToEvidencePhase(this DeveloperCapturePhase phase) => phase switch
    {
        DeveloperCapturePhase.BeforeAction => "before-action",
        DeveloperCapturePhase.Action => "action",
        DeveloperCapturePhase.AfterAction => "after-action",
        DeveloperCapturePhase.Failure => "failure",
        _ => "capture"
    };
}
