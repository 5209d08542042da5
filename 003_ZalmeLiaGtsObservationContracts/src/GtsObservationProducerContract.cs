/*
 * Immutable records carry one observed window's process identity, title, origin, screen, progress
 * and reload-prompt readings, plus a separate shape for a window whose content provider was
 * unavailable.
 */
using System.Collections.Generic;

namespace ZalmeLia.GtsObservation.Contracts;

/// <summary>
/// Record equality compares every field, so an equal process id with different start ticks yields
/// an unequal record.
/// </summary>
public sealed record GtsObservationWindow(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle,
    string ProcessName,
    GtsObservedTitleKind TitleKind,
    GtsObservedOrigin Origin,
    bool HasExactDedicatedProfileEvidence,
    bool HasExactlyOneBrowserTab,
    GtsObservedProcessLiveness Liveness,
    GtsObservedScreen Screen,
    bool ScreenAmbiguous,
    GtsObservedProgressKind ProgressKind,
    string ProgressText,
    bool ReloadPromptEvidenceIndeterminate,
    GtsObservationReloadPrompt ReloadPrompt);

/// <summary>
/// The runtime-id lists compare by reference, so prompts with identical ids in separate list
/// instances are unequal.
/// </summary>
public sealed record GtsObservationReloadPrompt(
    GtsObservedReloadPromptKind Kind,
    GtsObservedReloadPromptTopology Topology,
    long PromptNativeWindowHandle,
    IReadOnlyList<int> PromptRuntimeId,
    IReadOnlyList<int> AffirmativeRuntimeId,
    IReadOnlyList<int> CancelRuntimeId);

/// <summary>
/// Holds no title, screen or progress fields, only identity, origin, tab and browser-chrome
/// readings.
/// </summary>
public sealed record GtsObservationContentProviderUnavailable(
    int ProcessId,
    long ProcessStartedAtUtcTicks,
    long NativeWindowHandle,
    GtsObservedOrigin Origin,
    bool BrowserChromeTraversalComplete,
    bool HasExactlyOneBrowserTab,
    GtsObservedProcessLiveness ShellLiveness,
    GtsObservedBrowserChromePromptState BrowserChromePromptState);
