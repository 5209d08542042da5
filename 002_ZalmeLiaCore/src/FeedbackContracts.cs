/*
 * Immutable records carry one feedback report and the outcome of handling it.
 */
using System;

namespace ZalmeLia.Core;

/// <summary>
/// Trailing support fields default to null or false, so callers may omit them.
/// </summary>
public sealed record FeedbackSubmission(
    string Type,
    string Message,
    string? Contact,
    string AccountEmail,
    string? AppVersion,
    string? Source,
    DateTimeOffset CreatedAt,
    string? SupportCorrelationId = null,
    string? RunId = null,
    string? RunStatus = null,
    string? RunState = null,
    bool SupportBundleCreated = false);

/// <summary>
/// Acceptance and emailing are reported as separate flags.
/// </summary>
public sealed record FeedbackSubmissionResult(bool Accepted, bool Emailed);
