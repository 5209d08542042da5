/*
 * Groups evidence file paths; ScreenMemoryPath defaults to null when omitted.
 */
namespace ZalmeLia.Core;

public sealed record AutomationEvidenceArtifacts(
    string ScreenshotPath,
    string UiSnapshotPath,
    string DomSnapshotPath,
    string? ScreenMemoryPath = null);
