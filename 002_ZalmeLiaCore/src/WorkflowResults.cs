/*
 * Two immutable records carry automation results, each pairing a message with an optional browser
 * observation and string-keyed data.
 */
namespace ZalmeLia.Core;

public sealed record AutomationAttachResult(
    bool IsAttached,
    string AdapterName,
    string Message,
    BrowserObservation? Observation,
    IReadOnlyDictionary<string, string> Data);

/// <summary>
/// Unlike attach results, an action result separates success from needing user involvement.
/// </summary>
public sealed record AutomationActionResult(
    bool Succeeded,
    bool RequiresUser,
    string Message,
    BrowserObservation? Observation,
    IReadOnlyDictionary<string, string> Data);
