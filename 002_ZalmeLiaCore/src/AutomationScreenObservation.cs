/*
 * Describes page content seen on screen; window title and attributes may be null.
 */
using System.Collections.Generic;

namespace ZalmeLia.Core;

public sealed record AutomationScreenObservation(
    string Url,
    string Title,
    string VisibleText,
    string? WindowTitle,
    IReadOnlyDictionary<string, string>? Attributes);
