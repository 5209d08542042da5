/*
 * Immutable data contracts for a Playwright-based browser driver: select-element inventory rows,
 * CDP content heartbeat samples, evidence that pairs those samples with a liveness verdict, a
 * driver exception carrying only a message, and two JSON-bound option records. The records compare
 * by value, and the JsonPropertyName attributes fix the camelCase keys these options are read from
 * and written to.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

public sealed record DriverSelectInventoryEntry(
    int Index,
    string Id,
    bool Disabled,
    bool Visible,
    string Value,
    IReadOnlyList<string> Options);

public sealed record CdpContentHeartbeatSample(
    string PageId,
    string RedactedUrl,
    CdpContentHeartbeatSampleOutcome Outcome,
    double? RendererMonotonicMilliseconds,
    string ReadyState,
    DateTimeOffset? ObservedAtUtc);

public sealed record CdpContentHeartbeatEvidence
{
    public CdpContentHeartbeatEvidence(
        CdpContentLivenessVerdict verdict,
        IReadOnlyList<CdpContentHeartbeatSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);
        Verdict = verdict;
        // The caller's list is copied into a fresh array before being wrapped, so later edits to
        // that list cannot change the stored evidence; an empty list gives empty Samples, while
        // null throws before anything is assigned.
        Samples = Array.AsReadOnly(samples.ToArray());
    }

    public CdpContentLivenessVerdict Verdict { get; }

    public IReadOnlyList<CdpContentHeartbeatSample> Samples { get; }
}

public sealed class PlaywrightDriverException : Exception
{
    public PlaywrightDriverException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Only Enabled must be supplied; the delays default to 900, 650, 80 and 1200 milliseconds, so a
/// bare flag turns on the full pacing. Window bounds, when given, place and raise the browser window
/// at connect.
/// </summary>
public sealed record PlaywrightPresentationOptions(
    [property: JsonPropertyName("enabled")]
    bool Enabled,
    [property: JsonPropertyName("beforeActionDelayMs")]
    int BeforeActionDelayMs = 900,
    [property: JsonPropertyName("afterActionDelayMs")]
    int AfterActionDelayMs = 650,
    [property: JsonPropertyName("typeDelayMs")]
    int TypeDelayMs = 80,
    [property: JsonPropertyName("highlightMs")]
    int HighlightMs = 1200,
    [property: JsonPropertyName("windowWidth")]
    int? WindowWidth = null,
    [property: JsonPropertyName("windowHeight")]
    int? WindowHeight = null,
    [property: JsonPropertyName("windowX")]
    int? WindowX = null,
    [property: JsonPropertyName("windowY")]
    int? WindowY = null);

/// <summary>
/// Both fields have no defaults, so each must be supplied when constructed.
/// </summary>
public sealed record PlaywrightLocalNetworkGuard(
    [property: JsonPropertyName("allowedOrigin")]
    string AllowedOrigin,
    [property: JsonPropertyName("forbiddenPort")]
    int ForbiddenPort);
