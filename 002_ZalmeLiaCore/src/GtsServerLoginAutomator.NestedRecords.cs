/*
 * Immutable records nested in the login automator that bundle identities, results and context
 * handed between its methods; being records, two instances with equal fields compare as equal.
 */
using ZalmeLia.GtsObservation.Contracts;
using WinAutomationElement = System.Windows.Automation.AutomationElement;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Keeps the process start time beside the process id, so a later process that reuses the same
    /// id yields an unequal identity.
    /// </summary>
    private sealed record GtsLoadingWindowIdentity(
        int NativeWindowHandle,
        int ProcessId,
        long ProcessStartTimeUtcTicks);

    private sealed record GtsLaunchFailureCleanupResult(
        string BackupDirectory,
        int LicItemsDeleted,
        int UpFilesDeleted,
        string ErrorMessage)
    {
        /// <summary>
        /// True when either count is positive, e.g. zero LicItemsDeleted and two UpFilesDeleted
        /// gives true; ErrorMessage and BackupDirectory never affect it.
        /// </summary>
        public bool CleanedAnything => LicItemsDeleted > 0 || UpFilesDeleted > 0;
    }

    private sealed record BrowserReloadPromptWindow(
        WinAutomationElement Window,
        BrowserReloadPromptTopology Topology,
        GtsBrowserReloadPromptContract Contract,
        IReadOnlyList<int> RuntimeId);

    private sealed record GtsResumeDispatchContext(
        bool Launched,
        string LaunchTarget,
        DateTimeOffset Deadline,
        SelrozoLoginInput LoginInput,
        IProgress<string>? Progress,
        CancellationToken CancellationToken);

    private sealed record NativeInputTargetReceipt(
        nint ForegroundWindowHandle,
        nint FocusWindowHandle,
        int ProcessId,
        long ProcessStartTimeUtcTicks);

    private sealed record BoundServerLoginTarget(
        GtsBrowserWindowIdentity WindowIdentity,
        WinAutomationElement Element);

    private sealed record GtsOwnedBrowserRootScan(
        bool Complete,
        IReadOnlyList<GtsOwnedBrowserProcessIdentity> Roots);
}
