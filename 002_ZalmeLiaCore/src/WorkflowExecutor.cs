/*
 * Immutable records for vehicle, engine, calibration and code context that a capture upload can
 * carry; the diagnostic context holds a list of per-code entries.
 */
namespace ZalmeLia.Core;

using System.Text.Json.Serialization;

/// <summary>Diagnostic context for a live data capture.</summary>
public sealed record LiveDataDiagnosticContext(
    string VehicleModel,
    string EngineFamily,
    string EngineFamilySource,
    IReadOnlyList<string> CalibrationIds,
    IReadOnlyList<LiveDataDtcContext> Dtcs,
    string DtcCompletenessState,
    string ReferenceClassification,
    string SourceRunId);

/// <summary>
/// One code with its status text, plus separate flags for the current, pending, confirmed, history
/// and permanent states.
/// </summary>
public sealed record LiveDataDtcContext(
    string Code,
    string Status,
    bool Current,
    bool Pending,
    bool Confirmed,
    bool History,
    bool Permanent);
