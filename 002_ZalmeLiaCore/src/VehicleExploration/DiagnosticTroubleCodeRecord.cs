/*
 * Classifies trouble-code statuses and checks a displayed code count against the captured records.
 * IsPermanentOnly decides, record by record, whether only the permanent state holds.
 * ReconcileDisplayedCount uses that test to explain a surplus of records as permanent-only extras.
 * ReconcileDirectControllerDisplayedCount accepts that explanation only when every record comes
 * from one fixed source table.
 */
namespace ZalmeLia.Core.VehicleExploration;
public sealed record DiagnosticTroubleCodeStatus {
public bool Current { get; init; }
public bool Confirmed { get; init; }
public bool Pending { get; init; }
public bool History { get; init; }
public bool Permanent { get; init; }
public string? RawStatus { get; init; } }
public static class DiagnosticTroubleCodePolicy {
public static bool IsPermanentOnly(DiagnosticTroubleCodeStatus status) {
ArgumentNullException.ThrowIfNull(status);
if (!status.Permanent) {
return false; }
if (status.Current || status.Confirmed || status.Pending || status.History) {
return false; }
// With all other flags clear, raw text that names another state still disqualifies the code; the
// match ignores case. Null, empty or whitespace text passes.
var raw=status.RawStatus;
return string.IsNullOrWhiteSpace(raw)||
(raw.Contains("current",StringComparison.OrdinalIgnoreCase)==false &&
raw.Contains("confirmed",StringComparison.OrdinalIgnoreCase)==false &&
raw.Contains("pending",StringComparison.OrdinalIgnoreCase)==false &&
raw.Contains("history",StringComparison.OrdinalIgnoreCase)==false); }
public static DiagnosticTroubleCodeCountReconciliation
ReconcileDisplayedCount(int displayedCount,
IEnumerable<DiagnosticTroubleCodeRecord> records) {
ArgumentNullException.ThrowIfNull(records);
// A negative displayed count can never match, so it is a mismatch before any record is counted.
if (displayedCount<0) {
return DiagnosticTroubleCodeCountReconciliation.Mismatch; }
// Materialises the sequence once, so that counting and scanning do not enumerate it again.
var values=records as IReadOnlyCollection<DiagnosticTroubleCodeRecord> ??
records.ToArray();
if (values.Count==displayedCount) {
return DiagnosticTroubleCodeCountReconciliation.Exact; }
// Having fewer records than the displayed count cannot be explained by extras.
if (values.Count<=displayedCount) {
return DiagnosticTroubleCodeCountReconciliation.Mismatch; }
// Example: 5 records with 2 permanent-only and a displayed count of 3 gives 5-2=3, a supplement; a
// displayed count of 4 is a mismatch.
var permanentOnlyCount=values.Count(record=>IsPermanentOnly(record.Status));
return permanentOnlyCount>0 &&
values.Count-permanentOnlyCount==displayedCount
? DiagnosticTroubleCodeCountReconciliation.PermanentOnlySupplement
: DiagnosticTroubleCodeCountReconciliation.Mismatch; }
public static DiagnosticTroubleCodeCountReconciliation
ReconcileDirectControllerDisplayedCount(int displayedCount,
IEnumerable<DiagnosticTroubleCodeRecord> records) {
ArgumentNullException.ThrowIfNull(records);
var values=records as IReadOnlyCollection<DiagnosticTroubleCodeRecord> ??
records.ToArray();
var reconciliation=ReconcileDisplayedCount(displayedCount,values);
// A supplement result becomes a mismatch unless every SourceTableId equals the fixed table id
// ordinally. Exact and mismatch results pass through unchanged.
return reconciliation==
DiagnosticTroubleCodeCountReconciliation.PermanentOnlySupplement &&
!values.All(record=>string.Equals(record.SourceTableId,
"v_dtc_table_enh",
StringComparison.Ordinal))
? DiagnosticTroubleCodeCountReconciliation.Mismatch
: reconciliation; } }
