/*
 * One UI element from a snapshot, with its index and depth; bounds are kept as a string.
 */
namespace ZalmeLia.Core;

public sealed record AutomationUiElementSnapshot(
    int Index,
    int Depth,
    string Name,
    string AutomationId,
    string ControlType,
    string ClassName,
    bool IsEnabled,
    bool IsOffscreen,
    string BoundingRectangle,
    int ProcessId);
