/*
 * Holds one controller's identity, address, group, communication state, status texts, calibration
 * ids, displayed ROB and DTC counts and raw fields as an init-only record. The constructor sets
 * the non-nullable strings, list and dictionary to empty values, so an object initializer can
 * leave them out without leaving nulls.
 */
namespace ZalmeLia.Core.VehicleExploration;
public sealed record ControllerRecord {
public ControllerRecord() {
ControllerId = string.Empty;
Name = string.Empty;
CalibrationIds = Array.Empty<string>();
RawFields = new Dictionary<string, string>(); }
public string ControllerId { get; init; }
public string Name { get; init; }
public string? Address { get; init; }
public string? Group { get; init; }
public string? Purpose { get; init; }
public ControllerCommunicationState CommunicationState { get; init; }
public string? HealthCheckStatus { get; init; }
public string? MonitorStatus { get; init; }
public IReadOnlyList<string> CalibrationIds { get; init; }
public string? UpdateStatus { get; init; }
/// <summary>
/// These counts are nullable, so null marks an absent count as distinct from zero.
/// </summary>
public int? DisplayedRobCount { get; init; }
public int? DisplayedDtcCount { get; init; }
public IReadOnlyDictionary<string, string> RawFields { get; init; } }
