using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Automation;
using ZalmeLia.Core.Application;

namespace ZalmeLia.Core;

/// <summary>
/// One recorded step. An artifact path is empty when that artifact was not asked for or could not
/// be captured; CaptureErrors says which failed and why.
/// </summary>
public sealed record AutomationEvidenceCapture(
    int Sequence,
    string StepId,
    string Phase,
    DateTimeOffset CapturedAt,
    string Message,
    IReadOnlyDictionary<string, string> Data,
    AutomationEvidenceArtifacts Artifacts,
    IReadOnlyList<string> CaptureErrors)
{
    public string Detail
    {
        get
        {
            string[] captured =
            [
                Artifacts.ScreenshotPath.Length > 0 ? "screenshot" : "",
                Artifacts.UiSnapshotPath.Length > 0 ? "UI snapshot" : "",
                Artifacts.DomSnapshotPath.Length > 0 ? "page text" : "",
                string.IsNullOrEmpty(Artifacts.ScreenMemoryPath) ? "" : "screen memory"
            ];
            var kinds = string.Join(", ", captured.Where(kind => kind.Length > 0));
            return $"Evidence #{Sequence} {StepId} ({Phase}): {(kinds.Length > 0 ? kinds : "no artifacts")}"
                + (CaptureErrors.Count > 0 ? "; failed: " + string.Join("; ", CaptureErrors) : string.Empty);
        }
    }
}

/// <summary>Success means the step's evidence was captured without errors.</summary>
public sealed record AutomationEvidenceRecordResult(
    bool Success,
    string? SessionManifestPath,
    IReadOnlyList<AutomationEvidenceCapture> Steps);

/// <summary>
/// Records evidence of automation steps in the "evidence" folder of a run or recording session: a
/// screenshot, a UI Automation snapshot, the observed page text and the screen memory, with text
/// redacted, and a session manifest listing every step so far.
/// </summary>
public sealed class AutomationEvidenceRecorder
{
    private static readonly JsonSerializerOptions Indented = new(JsonDefaults.Options) { WriteIndented = true };
    private readonly string _evidenceDirectory;
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private readonly List<AutomationEvidenceCapture> _steps = [];
    private string? _sessionManifestPath;
    private int _sequence;

    public AutomationEvidenceRecorder(string directory) => _evidenceDirectory = Path.Combine(directory, "evidence");

    public static string RedactText(string? text) => SensitiveTextRedactor.Redact(text ?? string.Empty);

    public async Task<AutomationEvidenceCapture> CaptureAsync(
        string stepId,
        string phase,
        string message,
        IReadOnlyDictionary<string, string>? data,
        Func<IReadOnlyList<AutomationUiElementSnapshot>>? uiSnapshotProvider,
        AutomationScreenMemory? screenMemory = null,
        CancellationToken cancellationToken = default,
        bool captureScreenshot = true)
    {
        var sequence = Interlocked.Increment(ref _sequence);
        Directory.CreateDirectory(_evidenceDirectory);
        var basePath = Path.Combine(_evidenceDirectory, $"{sequence:0000}-{ReportFileManager.SanitizeFileName(stepId)}-{ReportFileManager.SanitizeFileName(phase)}");
        var errors = new List<string>();

        async Task<string> WriteAsync(string what, string path, Func<object?> content)
        {
            try
            {
                if (content() is not { } value)
                {
                    return string.Empty;
                }

                await File.WriteAllTextAsync(path, RedactText(JsonSerializer.Serialize(value, Indented)), cancellationToken);
                return path;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                errors.Add($"{what}: {exception.Message}");
                return string.Empty;
            }
        }

        var screenshotPath = string.Empty;
        if (captureScreenshot)
        {
            try
            {
                CaptureScreens(basePath + ".png");
                screenshotPath = basePath + ".png";
            }
            catch (Exception exception)
            {
                errors.Add("screenshot: " + exception.Message);
            }
        }

        var uiSnapshotPath = await WriteAsync("UI snapshot", basePath + "-ui-snapshot.json", () => uiSnapshotProvider?.Invoke());
        var domSnapshotPath = await WriteAsync("page text", basePath + "-dom-snapshot.json", () => screenMemory?.Observation);
        var screenMemoryPath = await WriteAsync("screen memory", basePath + "-screen-memory.json", () => screenMemory);
        var capture = new AutomationEvidenceCapture(
            sequence,
            stepId,
            phase,
            DateTimeOffset.Now,
            RedactText(message),
            (data ?? new Dictionary<string, string>()).ToDictionary(pair => pair.Key, pair => RedactText(pair.Value)),
            new AutomationEvidenceArtifacts(screenshotPath, uiSnapshotPath, domSnapshotPath, screenMemoryPath.Length > 0 ? screenMemoryPath : null),
            errors);

        await _manifestGate.WaitAsync(cancellationToken);
        try
        {
            _steps.Add(capture);
            var manifestPath = Path.Combine(_evidenceDirectory, "session-manifest.json");
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(_steps.OrderBy(step => step.Sequence), Indented), cancellationToken);
            _sessionManifestPath = manifestPath;
        }
        finally
        {
            _manifestGate.Release();
        }

        return capture;
    }

    /// <summary>
    /// Captures one step with the recorder's own UI snapshot (the desktop's top-level windows, up
    /// to maxUiElementsPerWindow elements each) and returns every step recorded so far.
    /// </summary>
    public async Task<AutomationEvidenceRecordResult> RecordStepAsync(
        string stepId,
        string phase,
        string message,
        IReadOnlyDictionary<string, string>? data,
        bool captureUiSnapshot,
        int maxUiElementsPerWindow,
        bool captureScreenshot,
        CancellationToken cancellationToken = default)
    {
        var capture = await CaptureAsync(
            stepId,
            phase,
            message,
            data,
            captureUiSnapshot ? () => CaptureDesktopUiSnapshot(maxUiElementsPerWindow) : null,
            cancellationToken: cancellationToken,
            captureScreenshot: captureScreenshot);
        await _manifestGate.WaitAsync(cancellationToken);
        try
        {
            return new AutomationEvidenceRecordResult(capture.CaptureErrors.Count == 0, _sessionManifestPath, _steps.OrderBy(step => step.Sequence).ToArray());
        }
        finally
        {
            _manifestGate.Release();
        }
    }

    private static IReadOnlyList<AutomationUiElementSnapshot> CaptureDesktopUiSnapshot(int maxElementsPerWindow)
    {
        var snapshots = new List<AutomationUiElementSnapshot>();
        void Add(AutomationElement element, int depth)
        {
            try
            {
                var current = element.Current;
                var bounds = current.BoundingRectangle;
                snapshots.Add(new AutomationUiElementSnapshot(
                    snapshots.Count,
                    depth,
                    RedactText(current.Name),
                    RedactText(current.AutomationId),
                    current.ControlType.ProgrammaticName,
                    RedactText(current.ClassName),
                    current.IsEnabled,
                    current.IsOffscreen,
                    bounds.IsEmpty ? string.Empty : FormattableString.Invariant($"{bounds.Left:0},{bounds.Top:0},{bounds.Width:0},{bounds.Height:0}"),
                    current.ProcessId));
            }
            catch (ElementNotAvailableException)
            {
            }
        }

        foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
        {
            Add(window, 0);
            foreach (AutomationElement element in window.FindAll(TreeScope.Descendants, Condition.TrueCondition).Cast<AutomationElement>().Take(maxElementsPerWindow))
            {
                Add(element, 1);
            }
        }

        return snapshots;
    }

    /// <summary>Saves the whole virtual screen (every monitor) as a PNG.</summary>
    private static void CaptureScreens(string path)
    {
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        using var bitmap = new System.Drawing.Bitmap(width, height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(left, top, 0, 0, bitmap.Size);
        }

        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
