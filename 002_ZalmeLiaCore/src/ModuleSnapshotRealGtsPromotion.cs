namespace ZalmeLia.Core;

public static class ModuleSnapshotRealGtsPromotion
{
    /// <summary>
    /// A const, so "if (Enabled)" checks are settled at compile time and any code they guard is
    /// skipped while it is false.
    /// </summary>
    public const bool Enabled = false;

    /// <summary>
    /// A property rather than a const, so callers read it at run time and it can change without
    /// recompiling them.
    /// </summary>
    public static bool PassiveWorkflowEnabled => true;

    public const string GatedReason =
        "A connected Module Snapshot requires Health Check followed by one Module Snapshot step. Standalone module capture and RoB clear are not available. Simulation Mode can run the fixture workflow.";
}
