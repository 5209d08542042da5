/*
 * Defines the possible outcomes of a DTC-clear comparison and an immutable record that holds them.
 * The record stores before, after, cleared, remaining and new DTC counts alongside the scan
 * comparison and notes, and nothing here derives those values.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core;

public enum DtcClearComparisonOutcome
{
    Cleared,
    NoChangeDetected,
    NewDtcsPresent,
    ComparisonUnavailable,
}

/// <summary>
/// Immutable, audit-ready evidence captured around one HealthCheck DTC-clear workflow.
/// </summary>
public sealed record DtcClearComparisonEvidence(
    Guid EvidenceId,
    DateTimeOffset ComparedAt,
    DtcClearComparisonOutcome Outcome,
    int BeforeDtcCount,
    int AfterDtcCount,
    int ClearedDtcCount,
    int RemainingDtcCount,
    int NewDtcCount,
    ScanComparison Comparison,
    IReadOnlyList<string> Notes);
