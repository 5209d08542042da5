using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

[JsonSerializable(typeof(SelrozoEnvironmentSnapshot))]
[JsonSerializable(typeof(VehicleSnapshot))]
[JsonSerializable(typeof(WorkflowRun))]
[JsonSerializable(typeof(WorkflowEvent))]
[JsonSerializable(typeof(StateObservation))]
[JsonSerializable(typeof(TeachingSession))]
// SCAN-DATA-START
[JsonSerializable(typeof(ScanData))]
[JsonSerializable(typeof(ScanComparison))]
// SCAN-DATA-END
// CLEAR-DTCS-READBACK-START
[JsonSerializable(typeof(DtcClearAuditContext))]
[JsonSerializable(typeof(DtcClearAuditDecision))]
[JsonSerializable(typeof(DtcClearAuditPolicy))]
[JsonSerializable(typeof(DtcClearComparisonEvidence))]
// CLEAR-DTCS-READBACK-END
internal sealed partial class CoreJsonContext : JsonSerializerContext;
