/*
 * Declares immutable records for an observation request and its response. The response repeats the
 * request's schema version, operation, request id and nonce fields, then adds an outcome, a
 * reason, and lists of browser windows, unavailable content providers and windows.
 */
namespace ZalmeLia.GtsObservation.Contracts;

/// <summary>
/// Holds both a request time and a deadline, plus the configured loopback port.
/// </summary>
public sealed record GtsObservationRequest(
    string SchemaVersion,
    string Operation,
    string RequestId,
    string Nonce,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset DeadlineUtc,
    GtsObservationTargetEnvironment TargetEnvironment,
    int ConfiguredLoopbackPort);

/// <summary>
/// Reports inventory completeness, traversal completeness and truncation as three separate flags
/// beside the lists.
/// </summary>
public sealed record GtsObservationResponse(
    string SchemaVersion,
    string Operation,
    string RequestId,
    string Nonce,
    GtsObservationOutcome Outcome,
    string Reason,
    DateTimeOffset ObservedAtUtc,
    bool InventoryComplete,
    bool TraversalComplete,
    bool Truncated,
    string LoaderStatus,
    IReadOnlyList<GtsObservationBrowserWindow> BrowserWindows,
    IReadOnlyList<GtsObservationContentProviderUnavailable> ContentProviderUnavailable,
    IReadOnlyList<GtsObservationWindow> Windows);

/// <summary>
/// Stores the native window handle as a long and the process start time as raw ticks.
/// </summary>
public sealed record GtsObservationBrowserWindow(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle,
    string ProcessName);
