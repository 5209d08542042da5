/*
 * Holds one live data capture from a controller as an immutable record, with timing, layout,
 * synchronization and completeness fields, the captured observations and an optional diagnostic
 * context.
 */
namespace ZalmeLia.Core;

using System.Text.Json.Serialization;

/// <summary>
/// When System.Text.Json writes this record, DiagnosticContext is left out while null, which is its
/// default.
/// </summary>
public sealed record ModuleLiveDataCaptureUpload(
    Guid CaptureId,
    string ControllerId,
    string ControllerName,
    DateTimeOffset CaptureStartedAt,
    DateTimeOffset CaptureCompletedAt,
    int LayoutColumnCount,
    bool IsSynchronizedSnapshot,
    string SynchronizationCaveat,
    string CompletenessState,
    int? ExpectedItemCount,
    int CapturedItemCount,
    IReadOnlyList<ModuleLiveDataObservationUpload> Observations,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    LiveDataDiagnosticContext? DiagnosticContext = null);
