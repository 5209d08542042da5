using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

[JsonSerializable(typeof(SelrozoEnvironmentSnapshot))]
[JsonSerializable(typeof(VehicleSnapshot))]
[JsonSerializable(typeof(WorkflowRun))]
[JsonSerializable(typeof(WorkflowEvent))]
[JsonSerializable(typeof(StateObservation))]
[JsonSerializable(typeof(TeachingSession))]
[JsonSerializable(typeof(ScanData))]
[JsonSerializable(typeof(ScanComparison))]
[JsonSerializable(typeof(DtcClearAuditContext))]
[JsonSerializable(typeof(DtcClearAuditDecision))]
[JsonSerializable(typeof(DtcClearAuditPolicy))]
[JsonSerializable(typeof(DtcClearComparisonEvidence))]
internal sealed partial class CoreJsonContext : JsonSerializerContext;
