/*
 * Describes one health check run: start and optional completion times, overall status, nullable
 * flags, displayed versus captured controller and DTC counts, summary fields and artifact receipt
 * ids. The constructor defaults the collections to empty.
 */
namespace ZalmeLia.Core.VehicleExploration;
public sealed record HealthCheckRecord {
public HealthCheckRecord() {
SummaryFields = new Dictionary<string, string>();
ArtifactReceiptIds = Array.Empty<Guid>(); }
public DateTimeOffset StartedAt { get; init; }
/// <summary>
/// Null when the run has no completion time.
/// </summary>
public DateTimeOffset? CompletedAt { get; init; }
public string? OverallStatus { get; init; }
public bool? AdditionalInformationRetrieved { get; init; }
public bool? CampaignOpen { get; init; }
public bool? PermanentDtcPresent { get; init; }
public int? DisplayedControllerCount { get; init; }
public int? CapturedControllerCount { get; init; }
public int? DisplayedDtcCount { get; init; }
public int? CapturedDtcCount { get; init; }
public IReadOnlyDictionary<string, string> SummaryFields { get; init; }
public IReadOnlyList<Guid> ArtifactReceiptIds { get; init; } }
