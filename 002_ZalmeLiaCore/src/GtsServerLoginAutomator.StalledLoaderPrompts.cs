using System.Windows.Automation;

namespace ZalmeLia.Core;

public sealed partial class GtsServerLoginAutomator
{
    /// <summary>
    /// Returns a result instead of throwing. A non-null final field means nothing was cleaned, or
    /// the cleanup stopped partway. An empty backup path means no backup directory was created.
    /// </summary>
    private static GtsLaunchFailureCleanupResult TryClearGtsLaunchFailureState(IProgress<string>? progress)
    {
        // Do not create or replace state backups while another automation workflow
        // owns the same exact GTS process/file lifecycle.
        if (!TryAcquireGtsAutomationOperationLease(out var operationLease, true) ||
            operationLease is null)
        {
            return new GtsLaunchFailureCleanupResult(
                string.Empty,
                0,
                0,
                "Another GTS operation is in flight; launch-failure cache cleanup was withheld.");
        }

        // The lease stays held for the whole copy-and-delete pass and is released only when this
        // block exits, including on the error return.
        using (operationLease)
        {
            var backupDirectory = CreateGtsStateBackupDirectory("launch_failure_cleanup");
            var movedLicItemCount = 0;
            var movedEnvFileCount = 0;

            try
            {
                if (Directory.Exists(GtsPlusLicPath))
                {
                    var licBackupDirectory = Path.Combine(backupDirectory, "LIC");
                    Directory.CreateDirectory(licBackupDirectory);

                    // Every top-level entry under LIC is moved, files and directories alike. Env
                    // (below) only moves top-level *.up files.
                    foreach (var sourcePath in Directory.EnumerateFileSystemEntries(GtsPlusLicPath))
                    {
                        var fullPath = Path.GetFullPath(sourcePath);
                        // Only entries that still resolve under the LIC directory are copied and
                        // deleted. Anything else is skipped and not counted.
                        if (!IsPathWithinDirectory(fullPath, GtsPlusLicPath))
                        {
                            continue;
                        }

                        // Copy comes before delete, so a failed copy throws before the original is
                        // removed. An item is counted only after both steps succeed.
                        CopyFileSystemEntry(fullPath, licBackupDirectory);
                        DeleteFileSystemEntry(fullPath);
                        movedLicItemCount++;
                    }
                }

                if (Directory.Exists(GtsPlusEnvPath))
                {
                    var envBackupDirectory = Path.Combine(backupDirectory, "Env");
                    Directory.CreateDirectory(envBackupDirectory);

                    foreach (var sourcePath in Directory.EnumerateFiles(
                                 GtsPlusEnvPath,
                                 "*.up",
                                 SearchOption.TopDirectoryOnly))
                    {
                        var fullPath = Path.GetFullPath(sourcePath);
                        if (!IsPathWithinDirectory(fullPath, GtsPlusEnvPath))
                        {
                            continue;
                        }

                        // The backup copy is written before the source file is deleted. If either
                        // step throws, the file is not counted.
                        File.Copy(
                            fullPath,
                            Path.Combine(envBackupDirectory, Path.GetFileName(fullPath)),
                            overwrite: true);
                        File.Delete(fullPath);
                        movedEnvFileCount++;
                    }
                }

                progress?.Report(
                    $"Cleared launch-failure cache: deleted {movedLicItemCount} LIC item(s) and {movedEnvFileCount} Env .up file(s); backup: {backupDirectory}");

                return new GtsLaunchFailureCleanupResult(
                    backupDirectory,
                    movedLicItemCount,
                    movedEnvFileCount,
                    null);
            }
            catch (Exception error)
            {
                // Items already moved stay deleted from their source. Their copies remain in the
                // backup directory, and the counts returned below report how many.
                progress?.Report($"Launch-failure cleanup failed before relaunch: {error.Message}");
                return new GtsLaunchFailureCleanupResult(
                    backupDirectory,
                    movedLicItemCount,
                    movedEnvFileCount,
                    error.Message);
            }
        }
    }

    /// <summary>
    /// The folder name has one-second resolution (yyyyMMdd_HHmmss). Two calls with the same prefix
    /// in the same second share a directory, and the overwrite copies then replace earlier files.
    /// </summary>
    private static string CreateGtsStateBackupDirectory(string prefix)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalmeLia",
            "gts-state-backups",
            prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        Directory.CreateDirectory(path);
        return path;
    }

    private static void CopyFileSystemEntry(string sourcePath, string destinationDirectory)
    {
        // Trailing separators are trimmed so GetFileName returns the last segment. Without this, a
        // path like "...\Dir\" would give an empty name.
        var destinationPath = Path.Combine(
            destinationDirectory,
            Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

        // Directories are copied recursively. Anything else is treated as a file, and an existing
        // copy is overwritten.
        if (Directory.Exists(sourcePath))
        {
            CopyDirectoryRecursive(sourcePath, destinationPath);
            return;
        }

        File.Copy(sourcePath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Recursion follows EnumerateDirectories to any depth. The destination tree is created level
    /// by level before files are copied into it.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);

        foreach (var filePath in Directory.EnumerateFiles(sourceDirectory))
        {
            File.Copy(
                filePath,
                Path.Combine(destinationDirectory, Path.GetFileName(filePath)),
                overwrite: true);
        }

        foreach (var subdirectory in Directory.EnumerateDirectories(sourceDirectory))
        {
            CopyDirectoryRecursive(
                subdirectory,
                Path.Combine(destinationDirectory, Path.GetFileName(subdirectory)));
        }
    }

    /// <summary>
    /// A path that is neither a directory nor a file is ignored, so an entry that vanished between
    /// copy and delete does not throw here.
    /// </summary>
    private static void DeleteFileSystemEntry(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
            return;
        }

        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static bool IsPathWithinDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        // The separator is appended so a sibling with the same prefix does not match. For example,
        // "C:\GTS\LIC2\a" is not inside "C:\GTS\LIC". The directory path itself is also not
        // counted as inside.
        var fullDirectory = Path.GetFullPath(directory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // The comparison is case-insensitive, matching Windows path semantics.
        return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    private static UiaActionDispatchResult TryClickOkButton(AutomationElement window)
    {
        // Search priority: exact OK button, visible action scan, then
        // compatibility exact-name fallback.
        var okButton = FindButtonByExactName(window, "OK");
        // Each fallback runs only when the previous search returned null. The first match found is
        // the one invoked.
        okButton ??= FindVisibleActionByExactName(window, "OK");
        okButton ??= FindExactName(window, "OK");
        if (okButton is null)
        {
            return UiaActionDispatchResult.NotDispatched;
        }

        // Invocation is bounded by a deadline and uses the conservative safety level.
        return TryInvokeWithDeadline(okButton, null, GtsSensitiveActionSafety.Conservative);
    }

    /// <summary>
    /// Matches on the raw text. The fixed-heading check below uses normalized text and a narrower
    /// marker set.
    /// </summary>
    internal static bool IsGtsLoadingMarkerText(string? text)
    {
        return ContainsAny(
            text,
            "Loading GTS",
            "Loading diagnostic",
            "diagnostic interface",
            "Interface Files");
    }

    internal static bool IsFixedGtsLoadingHeadingText(string? text)
    {
        return ContainsAny(
            NormalizeUiText(text),
            "Loading GTS",
            "Interface Files");
    }

    private static bool IsGtsLoadingContextText(string? text)
    {
        var normalized = NormalizeUiText(text);
        // Help or retry text counts as loading context only when "click here" appears together
        // with one of the launch-time phrases. A leading "Please Wait" is enough by itself.
        return normalized.StartsWith("Please Wait", StringComparison.OrdinalIgnoreCase)
               || (ContainsAny(
                       normalized,
                       "If launching time",
                       "If launch takes")
                   && normalized.Contains(
                       "click here",
                       StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null for empty text and for text that has no status marker left once help sentences
    /// are removed. Otherwise it returns the stripped text, so help wording does not change the
    /// result.
    /// </summary>
    internal static string? CanonicalizeGtsLoadingStatusText(string? text)
    {
        var normalized = NormalizeUiText(text);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        // Remove the known independent help/retry sentence before comparison.
        if (normalized.StartsWith(
                "Please Wait",
                StringComparison.OrdinalIgnoreCase))
        {
            // Separator punctuation after "Please Wait" is stripped too. For example, "Please Wait
            // - Loading GTS" becomes "Loading GTS".
            normalized = normalized["Please Wait".Length..]
                .TrimStart(' ', ':', '-', '–', '—');
        }

        foreach (var marker in new[]
                 {
                     "If launching time",
                     "If launch takes",
                     "please click here",
                     "click here to retry"
                 })
        {
            var index = normalized.IndexOf(
                marker,
                StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                // Each marker cuts the string at its first occurrence, and later markers search
                // the already-shortened text. For example, "Loading GTS If launch takes long,
                // please click here" becomes "Loading GTS".
                normalized = normalized[..index].Trim();
            }
        }

        // Help text alone, such as "If launch takes long click here", leaves no marker and yields
        // null.
        return ContainsAny(
            normalized,
            "Loading GTS",
            "Loading diagnostic",
            "diagnostic interface",
            "Interface Files",
            "Network Environment",
            "Market Configuration",
            "Login Controller",
            "Initializing",
            "Initialising",
            "Checking",
            "Connecting")
            ? normalized
            : null;
    }

    private static BrowserReloadPromptConfirmationResult TryConfirmBrowserReloadPrompt(
        IProgress<string>? progress,
        GtsLoadingWindowIdentity loadingWindowIdentity)
    {
        // Each poll checks top-level prompts before the loader tree. The first non-None result
        // ends polling. If neither is ever seen before the timeout, the result is None.
        var deadline = DateTimeOffset.Now + BrowserReloadPromptPollTimeout;
        while (DateTimeOffset.Now < deadline)
        {
            var topLevelConfirmation = ObserveExactOwnerLinkedTopLevelBrowserPrompt(
                loadingWindowIdentity,
                progress);
            if (topLevelConfirmation != BrowserReloadPromptConfirmationResult.None)
            {
                return topLevelConfirmation;
            }

            var treeConfirmation = ObserveLoaderTreeBrowserReloadPrompt(
                loadingWindowIdentity,
                progress);
            if (treeConfirmation != BrowserReloadPromptConfirmationResult.None)
            {
                return treeConfirmation;
            }

            Thread.Sleep(BrowserReloadPromptPollDelay);
        }

        return BrowserReloadPromptConfirmationResult.None;
    }

    private static BrowserReloadPromptConfirmationResult ObserveLoaderTreeBrowserReloadPrompt(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        IProgress<string>? progress)
    {
        var exactWindowHandle = new GtsBrowserWindowIdentity(
            loadingWindowIdentity.ProcessId,
            loadingWindowIdentity.ProcessStartTimeUtcTicks,
            loadingWindowIdentity.NativeWindowHandle);
        // The set holds exactly one identity, so presence is judged for this single loader window.
        var expectedIdentities = new HashSet<GtsBrowserWindowIdentity>();
        expectedIdentities.Add(exactWindowHandle);

        var presence = GetExpectedBrowserWindowPresence(
            expectedIdentities,
            out var windows);
        // A loader that is gone is not treated as prompt evidence.
        if (presence == GtsBrowserIdentityPresence.Absent)
        {
            return BrowserReloadPromptConfirmationResult.None;
        }
        // Any state other than a single present match is reported as needing supervision, never as
        // None.
        if (presence != GtsBrowserIdentityPresence.Present || windows.Count != 1)
        {
            progress?.Report(
                "The exact loader accessibility tree could not be rebound completely while checking for a browser confirmation. ZalmeLia preserved it because incomplete loader-tree evidence cannot authorize retry, close, or relaunch.");
            return BrowserReloadPromptConfirmationResult.LoaderTreeRequiresSupervision;
        }

        return ObserveLoaderTreeBrowserReloadPrompt(
            windows[0],
            loadingWindowIdentity,
            progress);
    }

    private static BrowserReloadPromptConfirmationResult ObserveLoaderTreeBrowserReloadPrompt(
        AutomationElement loadingWindow,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        IProgress<string>? progress)
    {
        if (!TryInspectLoaderTreeBrowserPromptEvidence(
                loadingWindow,
                loadingWindowIdentity,
                out var potentialPromptEvidence,
                out var nestedWindowCount,
                out var inspectedElementCount))
        {
            progress?.Report(
                "The exact loader accessibility tree became unreadable while checking for a browser confirmation. ZalmeLia preserved it because unreadable loader-tree evidence cannot authorize retry, close, or relaunch.");
            return BrowserReloadPromptConfirmationResult.LoaderTreeRequiresSupervision;
        }

        // None is returned only when there is no prompt text and no nested window. Every other
        // outcome requires supervision, and no action is dispatched here.
        if (!potentialPromptEvidence && nestedWindowCount <= 0)
        {
            return BrowserReloadPromptConfirmationResult.None;
        }

        progress?.Report(
            $"Detected capture-only loader-tree browser prompt evidence ({inspectedElementCount} inspected element(s), {nestedWindowCount} nested window candidate(s)). Broad, hidden, duplicated, competing, or otherwise unreviewed prompt evidence is preserve-only; no prompt, retry, close, or relaunch action was dispatched.");
        return BrowserReloadPromptConfirmationResult.LoaderTreeRequiresSupervision;
    }

    private static bool TryInspectLoaderTreeBrowserPromptEvidence(
        AutomationElement loadingWindow,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        out bool potentialPromptEvidence,
        out int nestedWindowCount,
        out int inspectedElementCount)
    {
        potentialPromptEvidence = false;
        nestedWindowCount = 0;
        inspectedElementCount = 0;

        try
        {
            // One cached descendant read. Names and control types are enough: no
            // Rect, clickability, offscreen, patterns, or values traversal are used.
            if (!IsSameGtsLoadingWindow(loadingWindow, loadingWindowIdentity))
            {
                // If the identity check fails before reading, the result is unreadable. It is
                // never treated as an empty tree.
                return false;
            }

            // Only Name and ControlType are cached, so each descendant is read from the cache, not
            // by separate live calls.
            var cacheRequest = new CacheRequest();
            cacheRequest.Add(AutomationElement.NameProperty);
            cacheRequest.Add(AutomationElement.ControlTypeProperty);
            AutomationElementCollection descendants;
            using (cacheRequest.Activate())
            {
                descendants = loadingWindow.FindAll(
                    TreeScope.Descendants,
                    Condition.TrueCondition);
            }

            // The window's own name is read live and checked along with its descendants' names.
            var texts = new List<string?> { loadingWindow.Current.Name };
            foreach (AutomationElement element in descendants)
            {
                inspectedElementCount++;
                texts.Add(element.Cached.Name);
                if (element.Cached.ControlType == ControlType.Window)
                {
                    nestedWindowCount++;
                }
            }

            potentialPromptEvidence = GtsBrowserReloadPromptPolicy
                .ContainsPotentialPromptEvidence(texts);
            // Identity is rechecked after the read, so evidence gathered from a window replaced
            // mid-read is rejected.
            return IsSameGtsLoadingWindow(loadingWindow, loadingWindowIdentity);
        }
        catch
        {
            // Transient or incomplete accessibility state is itself uncertainty,
            // not permission to retry or close.
            potentialPromptEvidence = true;
            // This path reports potential evidence and failure together. Both push callers toward
            // supervision.
            return false;
        }
    }

    private static BrowserReloadPromptConfirmationResult ObserveExactOwnerLinkedTopLevelBrowserPrompt(
        GtsLoadingWindowIdentity loadingWindowIdentity,
        IProgress<string>? progress)
    {
        if (!TryScanExactOwnerLinkedTopLevelBrowserWindows(
                loadingWindowIdentity,
                out var promptWindowHandles))
        {
            progress?.Report(
                "The exact owner-linked top-level browser prompt scan was incomplete. ZalmeLia will preserve the loader because uncertainty cannot authorize another retry or relaunch.");
            return BrowserReloadPromptConfirmationResult.TopLevelInspectionIndeterminate;
        }

        // An empty handle list after a complete scan is the only top-level result that lets the
        // caller continue.
        if (promptWindowHandles.Count == 0)
        {
            return BrowserReloadPromptConfirmationResult.None;
        }

        var handleList = string.Join(
            ",",
            promptWindowHandles.Select(handle => $"0x{handle:X}"));
        progress?.Report(
            $"Detected {promptWindowHandles.Count} exact owner-linked visible top-level browser prompt candidate(s) (loader PID {loadingWindowIdentity.ProcessId}, start ticks {loadingWindowIdentity.ProcessStartTimeUtcTicks}, loader HWND 0x{loadingWindowIdentity.NativeWindowHandle:X}, prompt HWND(s) {handleList}). This topology is capture-only until its live text/button contract is supervised; no prompt action was dispatched.");
        return BrowserReloadPromptConfirmationResult.ExactOwnerLinkedTopLevelRequiresSupervision;
    }

    private static GtsStalledLoaderActionBoundaryResult GetStalledLoaderActionBoundary(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        IProgress<string>? progress)
    {
        // The rebound element is discarded. Callers needing the element that passed the final
        // recheck use the dispatch variant.
        return GetStalledLoaderActionBoundaryAtDispatch(
            launchTarget,
            loadingWindowIdentity,
            expectedLoadingSignature,
            progress,
            out _);
    }

    // Exposes the one already-bound element that passed the final recheck as an
    // operation-local rebinding ceiling.
    private static GtsStalledLoaderActionBoundaryResult GetStalledLoaderActionBoundaryAtDispatch(
        string launchTarget,
        GtsLoadingWindowIdentity loadingWindowIdentity,
        string expectedLoadingSignature,
        IProgress<string>? progress,
        out AutomationElement? reboundLoadingWindow)
    {
        reboundLoadingWindow = null;

        // A single exact HWND rebind is used here; the owner-linked and
        // loader-tree prompt scans that follow refuse action on any prompt
        // evidence.
        var expectedIdentity = new GtsBrowserWindowIdentity(
            loadingWindowIdentity.ProcessId,
            loadingWindowIdentity.ProcessStartTimeUtcTicks,
            loadingWindowIdentity.NativeWindowHandle);
        var expectedIdentities = new HashSet<GtsBrowserWindowIdentity>();
        expectedIdentities.Add(expectedIdentity);

        var presence = GetExpectedBrowserWindowPresence(
            expectedIdentities,
            out var windows);
        // Gone is treated as normal loader progression, not as uncertainty.
        if (presence == GtsBrowserIdentityPresence.Absent)
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }
        if (presence != GtsBrowserIdentityPresence.Present || windows.Count != 1)
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        var loadingWindow = windows[0];
        // A handle that now belongs to a different process instance counts as a changed loader.
        if (!IsSameGtsLoadingWindow(loadingWindow, loadingWindowIdentity))
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        // Confirm the immediate local location only for this exact HWND.
        var location = GetWindowBrowserLocationEvidence(
            loadingWindow,
            value => IsConfirmedConfiguredGtsSessionLocation(
                value,
                IsLocalMockLaunchTarget(launchTarget),
                35005));
        if (location == GtsBrowserLocationEvidence.Gone)
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        if (location != GtsBrowserLocationEvidence.Matched)
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        if (!TryBuildGtsLoadingScreenSignatureAtDispatchBoundary(
                loadingWindow,
                out var currentSignature))
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        // The comparison is ordinal and exact. Any difference in the loading-screen signature
        // means the loader moved on, so nothing is acted on.
        if (!string.Equals(
                currentSignature,
                expectedLoadingSignature,
                StringComparison.Ordinal))
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        var topLevelConfirmation =
            ObserveExactOwnerLinkedTopLevelBrowserPrompt(
                loadingWindowIdentity,
                progress);
        if (topLevelConfirmation != BrowserReloadPromptConfirmationResult.None)
        {
            // Of the top-level results, only the indeterminate one with the loader now gone is
            // downgraded. Any confirmed top-level prompt still requires supervision.
            if (topLevelConfirmation
                == BrowserReloadPromptConfirmationResult.TopLevelInspectionIndeterminate
                && GetExpectedBrowserWindowPresence(
                       expectedIdentities,
                       out _) == GtsBrowserIdentityPresence.Absent)
            {
                // A transient top-level scan failure that coincides with the
                // same loader being gone is the normal Reload-click progression,
                // not evidence that the click needs supervision.
                return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
            }

            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        if (ObserveLoaderTreeBrowserReloadPrompt(
                loadingWindow,
                loadingWindowIdentity,
                progress)
            != BrowserReloadPromptConfirmationResult.None)
        {
            // A reloading loader can tear down its captured loading-page
            // subtree exactly as GTS replaces it. If the saved HWND is gone,
            // report normal LoaderChanged progression rather than converting
            // a benign disappearance into uncertain prompt evidence.
            if (GetExpectedBrowserWindowPresence(
                    expectedIdentities,
                    out _) == GtsBrowserIdentityPresence.Absent)
            {
                return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
            }

            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        // A natively disabled loader window, often one blocked by a modal, is not acted on unless
        // it has disappeared.
        if (!IsExactGtsLoadingWindowNativeEnabled(loadingWindowIdentity))
        {
            if (GetExpectedBrowserWindowPresence(
                    expectedIdentities,
                    out _) == GtsBrowserIdentityPresence.Absent)
            {
                return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
            }

            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        // Close the TOCTOU seam between the last exact-window tree scan and
        // button discovery: re-resolve the same native HWND immediately before
        // discovery and use only that exact element for the action.
        presence = GetExpectedBrowserWindowPresence(
            expectedIdentities,
            out var reboundWindows);
        if (presence == GtsBrowserIdentityPresence.Absent)
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        if (presence != GtsBrowserIdentityPresence.Present || reboundWindows.Count != 1)
        {
            return GtsStalledLoaderActionBoundaryResult.RequiresSupervision;
        }

        // The element re-resolved at this step is the only one returned. Elements bound by earlier
        // checks are not reused for the action.
        if (!IsSameGtsLoadingWindow(reboundWindows[0], loadingWindowIdentity))
        {
            return GtsStalledLoaderActionBoundaryResult.LoaderChanged;
        }

        // This is set only on the Clear path, so callers get null for every other result.
        reboundLoadingWindow = reboundWindows[0];
        return GtsStalledLoaderActionBoundaryResult.Clear;
    }

    private async Task<GtsServerLoginResult?> TryClickServerLoginIfVisibleAsync(
        bool launched,
        string launchTarget,
        DateTimeOffset deadline,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A null result means the Server Login state is not visible, and the caller proceeds with
        // other checks.
        var serverLogin = FindServerLoginElement(launchTarget, null);
        if (serverLogin is null)
        {
            return null;
        }

        progress?.Report("Detected Server Login state.");
        return await ClickServerLoginAsync(
            serverLogin,
            launched,
            launchTarget,
            deadline,
            loginInput,
            progress,
            cancellationToken);
    }

    private async Task<GtsServerLoginResult?> TryResumeExistingGtsAsync(
        string launchTarget,
        DateTimeOffset deadline,
        bool allowDefaultResumeExtension,
        SelrozoLoginInput loginInput,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        GtsFinalLaunchGateHandoffBudget finalLaunchGateHandoffBudget,
        GtsUnresponsiveRecoveryBudget? unresponsiveRecoveryBudget = null)
    {
        progress?.Report("Checking for an already-open diagnostic screen.");
        // Recognition never runs past the caller's overall deadline.
        var probeDeadline = Min(
            deadline,
            DateTimeOffset.Now.Add(ExistingSessionRecognitionTimeout));
        var dropouts = 0;
        while (DateTimeOffset.Now < probeDeadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var observed = await ObserveDesktopOutOfProcessAsync(
                launchTarget,
                probeDeadline,
                cancellationToken);
            // Content-provider evidence is checked before the probe disposition. Both branches
            // preserve the session, and only the eligible branch passes the observation along.
            if (observed.Response?.ContentProviderUnavailable.Count > 0)
            {
                // Typed content-provider evidence is preserved unless the
                // recovery policy finds the observation eligible.
                if (TryCreateContentProviderUnavailableObservation(
                        observed,
                        out var unavailable)
                    && GtsContentProviderRecoveryPolicy.IsEligible(unavailable))
                {
                    return CreateContentProviderUnavailablePreserveResult(
                        launchTarget,
                        unavailable,
                        "Launch-and-Login found an existing exact browser whose page-content provider was unavailable; only Continue Automation may evaluate the mock-only owned recovery lane");
                }

                return CreateContentProviderUnavailablePreserveResult(
                    launchTarget,
                    null,
                    "Launch-and-Login received typed content-provider uncertainty that could not prove a complete no-session inventory");
            }

            // At most one retry, and only when the child process exit was confirmed and time
            // remains. Other failed dispositions fall through to the failure result below.
            if (observed.Disposition
                    is GtsObservationProbeRunDisposition.ExitedWithoutResponse
                    or GtsObservationProbeRunDisposition.MalformedResponse
                && observed.ChildExitConfirmed
                && dropouts < 1
                && DateTimeOffset.Now < probeDeadline)
            {
                dropouts++;
                progress?.Report(
                    "The isolated existing-session observation was incomplete; retrying once without any in-process UIA fallback.");
                await Task.Delay(ResumeRecognitionPollDelay, cancellationToken);
                continue;
            }

            if (observed.Disposition != GtsObservationProbeRunDisposition.Completed
                || observed.Response is null)
            {
                return CreateObservationProbeFailureResult(
                    observed,
                    launchTarget,
                    launched: false);
            }

            var observedResponse = observed.Response;

            // No existing diagnostic loader or destination was recognized.
            if (observedResponse.Windows.Count == 0
                && observedResponse.LoaderStatus is null)
            {
                // Null tells the caller that no existing session was found. This is the only path
                // on which a new launch may follow.
                return null;
            }

            progress?.Report(
                observedResponse.LoaderStatus is not null
                    ? $"An already-open diagnostic loader was found at status '{TruncateForProgress(observedResponse.LoaderStatus, 140)}'; attaching to it now instead of requiring a second Continue action."
                    : observedResponse.Windows.Any(window =>
                        window.ProgressKind != ZalmeLia.GtsObservation.Contracts
                            .GtsObservedProgressKind.None)
                        ? "An already-open diagnostic workflow is reporting long-running progress; tracking it now and resuming from its next reviewed destination."
                        : "An already-open diagnostic page was found; entering the bounded resume state machine so recognized pages continue immediately and unresponsive or unknown liveness follows its reviewed fallback.");
            var remainingResumeBudget = deadline - DateTimeOffset.Now;
            // With no extension allowed and no time left, the found state is preserved rather than
            // resumed.
            if (!allowDefaultResumeExtension && remainingResumeBudget <= TimeSpan.Zero)
            {
                return CreateObservedSnapshotPreserveResult(
                    observedResponse,
                    launched: false,
                    launchTarget,
                    "The explicit existing-session resume deadline expired before the already-open state could be attached. It was preserved and no competing browser was launched.");
            }

            return await ResumeCurrentAutomationCoreAsync(
                loginInput,
                progress,
                allowDefaultResumeExtension
                    ? null
                    : remainingResumeBudget,
                cancellationToken,
                finalLaunchGateHandoffBudget,
                unresponsiveRecoveryBudget);
        }

        // The deadline passed without any conclusive observation. No launch is permitted, so
        // callers must not read this as "no session".
        return new GtsServerLoginResult(
            false,
            false,
            false,
            "Existing-session recognition reached its bounded deadline without complete observation evidence. No new diagnostic browser was launched.",
            launchTarget,
            new Dictionary<string, string>
            {
                ["resumeObservation.action"] = "PreserveSessionAndWithholdLaunch"
            });
    }

    public Task<GtsServerLoginResult> ResumeCurrentLoginAsync(
        SelrozoLoginInput? loginInput = null,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Same behavior as ResumeCurrentAutomationAsync with the same arguments.
        return ResumeCurrentAutomationAsync(loginInput, progress, timeout, cancellationToken);
    }

    public async Task<GtsServerLoginResult> ResumeCurrentAutomationAsync(
        SelrozoLoginInput? loginInput = null,
        IProgress<string>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Each explicit Continue starts a new progress-confirmation handoff budget.
        var finalLaunchGateHandoffBudget = new GtsFinalLaunchGateHandoffBudget();
        // The budget is created once per call, outside the lambda, so it is not reset if the
        // workflow runner invokes the delegate again.
        return await RunVersionedWorkflowAsync(
            () => ResumeCurrentAutomationCoreAsync(
                loginInput,
                progress,
                timeout,
                cancellationToken,
                finalLaunchGateHandoffBudget),
            cancellationToken).ConfigureAwait(false);
    }
}
