/*
 * Gates real and free automation on the stored license, keeps the account page in step with the
 * license snapshot, stages app updates, uploads module-knowledge captures, finds resumable Module
 * Snapshot checkpoints, manages the PDF folder setting and runs the remote-control relay. Most of
 * this shares two fields: _storedLicense, the saved sign-in, and _licenseSnapshot, the state
 * computed from it. EvaluateStoredLicense recomputes the snapshot, refreshes the account UI and
 * then calls SyncRemoteControlAsync, so the relay starts or stops whenever the license changes.
 * Module-knowledge sync lets only one pass run at a time through a semaphore and a request flag,
 * and requests that arrive during a pass are folded into another pass.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Shapes;
using Animations = System.Windows.Media.Animation;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using QRCoder;
using Velopack;
using Velopack.Locators;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    // === Licensing & account ===
    private async Task<bool> EnsureLicensedForAutomationAsync(string actionName)
    {
        // Simulation mode passes at once, without reading or refreshing the license.
        if (SimulationModeCheckBox.IsChecked == true)
        {
            return true;
        }

        // Re-evaluates the saved token against the current clock, leaving the status text alone,
        // so the check below uses a fresh snapshot and not one computed earlier.
        EvaluateStoredLicense(updateStatusText: false);
        if (_licenseSnapshot.CanRunRealAutomation)
        {
            return true;
        }

        // A transient cache/load issue can momentarily make the cached token look expired
        // even though the license itself is fine. Give the user one online refresh attempt
        // before blocking.
        await RefreshLicenseOnceAsync(userInitiated: false, CancellationToken.None);
        // Checked again after the single refresh attempt; if the snapshot still does not allow
        // real automation, the user is blocked.
        if (_licenseSnapshot.CanRunRealAutomation)
        {
            return true;
        }

        // On a block the reason is logged, shown in the account status, the Account page is
        // selected through its nav button and a modal box is shown; the caller gets false and must
        // not go on.
        var message = actionName + " requires an active AutOEMate license. " + _licenseSnapshot.Message;
        AppendWorkflowLine("LICENSE", "Blocked " + actionName + ": " + _licenseSnapshot.Message);
        AccountStatusText.Text = message;
        NavAccountButton.IsChecked = true;
        MessageBox.Show(this, message, "Sign in required", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Gates free actions (diagnostic browse, workflow designer, results) behind a signed-in
    /// account without requiring a paid license. Returns true when the user already has an
    /// account session, or simulation mode is on; otherwise redirects to Account.
    /// </summary>
    private Task<bool> EnsureSignedInForFreeAutomationAsync(string actionName)
    {
        if (SimulationModeCheckBox.IsChecked == true)
        {
            return Task.FromResult(true);
        }

        // Same fresh evaluation as the paid gate, but no online refresh is tried, because only the
        // SignedOut state blocks here.
        EvaluateStoredLicense(updateStatusText: false);
        // Any state other than SignedOut, including Locked, Invalid or Expired, counts as
        // signed in for free features.
        if (_licenseSnapshot.Access != LicenseAccess.SignedOut)
        {
            return Task.FromResult(true);
        }

        var message = actionName + " is free, but you need to sign in to your AutOEMate account first.";
        AppendWorkflowLine("LICENSE", "Blocked " + actionName + ": sign in required (free tier).");
        AccountStatusText.Text = message;
        NavAccountButton.IsChecked = true;
        MessageBox.Show(this, message, "Sign in required", MessageBoxButton.OK, MessageBoxImage.Information);
        return Task.FromResult(false);
    }

    private async Task<bool> EnsureCustomWorkflowExecutionAccessAsync(string workflowName)
    {
        // The simulation flag is handed to the policy and not checked here, so the policy alone
        // decides what simulation mode allows.
        var simulationMode = SimulationModeCheckBox.IsChecked == true;
        var decision = Core.CustomWorkflowLicensePolicy.Evaluate(_licenseSnapshot, Core.CustomWorkflowLicenseAction.Execute, simulationMode);
        // Only a denial that is not a sign-in-or-upgrade case, where the license needs attention,
        // earns one online refresh and a second evaluation; a missing paid plan goes straight to
        // the upgrade message.
        if (!decision.IsAllowed && !decision.ShouldShowSignInOrUpgrade)
        {
            await RefreshLicenseOnceAsync(userInitiated: false, CancellationToken.None);
            decision = Core.CustomWorkflowLicensePolicy.Evaluate(_licenseSnapshot, Core.CustomWorkflowLicenseAction.Execute, simulationMode);
        }

        if (decision.IsAllowed)
        {
            return true;
        }

        var actionName = $"custom workflow '{workflowName}'";
        // The upgrade wording is used when the policy asks for sign-in or upgrade; otherwise the
        // policy's own message is shown, and the log tag switches between UPGRADE and LICENSE the
        // same way.
        var message = decision.ShouldShowSignInOrUpgrade
            ? $"Running {actionName} against the diagnostic app requires a paid AutOEMate plan. You can continue browsing, creating, editing, saving, and exploring custom workflows for free. Sign in if you already have a plan, or upgrade when you are ready to execute it."
            : $"Running {actionName} requires license attention. {decision.Message}";
        var title = decision.ShouldShowSignInOrUpgrade ? "Sign in or upgrade to run" : "License action required";

        AppendWorkflowLine(decision.ShouldShowSignInOrUpgrade ? "UPGRADE" : "LICENSE", $"Blocked execution of {actionName}: {decision.Message}");
        AccountStatusText.Text = message;
        NavAccountButton.IsChecked = true;
        MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private async Task SignOutLicenseAsync()
    {
        // The saved license is cleared before the in-memory copy and snapshot are reset; the UI
        // refresh that follows disables Refresh and Logout because _storedLicense is then null.
        await _licenseStore.ClearAsync();
        _storedLicense = null;
        _licenseSnapshot = LicenseSnapshot.SignedOut;
        AccountCodeInput.Clear();
        RefreshAccountLicenseUi();
        AccountStatusText.Text = "Signed out. Real vehicle automations require sign-in.";
        AppendWorkflowLine("LICENSE", "Signed out of AutOEMate license.");
    }

    private void EvaluateStoredLicense(bool updateStatusText)
    {
        // Stays null when nothing is stored, so LicenseState.Evaluate gets null for both the
        // license and its validation.
        LicenseTokenValidationResult? validation = null;
        if (_storedLicense is not null)
        {
            validation = _licenseTokenValidator.Validate(_storedLicense.LicenseToken);
        }

        // The local current time is passed in, so token expiry is judged at the moment of this
        // call.
        _licenseSnapshot = LicenseState.Evaluate(_storedLicense, validation, DateTimeOffset.Now);
        RefreshAccountLicenseUi();

        if (updateStatusText)
        {
            AccountStatusText.Text = _licenseSnapshot.Message;
        }

        // Not awaited, so evaluation returns without waiting for the relay to connect or close.
        _ = SyncRemoteControlAsync();
    }

    private void RefreshAccountLicenseUi()
    {
        // Returns early while AccountEmailText is null, leaving every account field and the
        // execute state untouched.
        if (AccountEmailText is null)
        {
            return;
        }

        AccountEmailText.Text = _licenseSnapshot.Email ?? "Not signed in";
        // Default the field to the active account email so it isn't left blank once signed in.
        if (!string.IsNullOrWhiteSpace(_licenseSnapshot.Email) && string.IsNullOrWhiteSpace(AccountEmailInput.Text))
        {
            AccountEmailInput.Text = _licenseSnapshot.Email;
        }
        // The default arm covers SignedOut and any other access value.
        AccountLicenseStatusText.Text = _licenseSnapshot.Access switch
        {
            LicenseAccess.Active => "Active",
            LicenseAccess.PastDue => "Payment attention needed",
            LicenseAccess.OfflineGrace => "Offline grace",
            LicenseAccess.Expired => "Refresh required",
            LicenseAccess.Locked => "Locked",
            LicenseAccess.Invalid => "Invalid",
            _ => "Signed out"
        };
        AccountPlanText.Text = FormatPlan(_licenseSnapshot.Plan);
        // Expiry is shown in local time with the general short "g" format, a short date plus hours
        // and minutes.
        AccountExpiryText.Text = _licenseSnapshot.ExpiresAt.HasValue
            ? $"Token expires {_licenseSnapshot.ExpiresAt.Value.LocalDateTime:g}"
            : "No active token";
        AccountAutomationAccessText.Text = _licenseSnapshot.CanRunRealAutomation ? "Enabled" : "Blocked";
        LogoutButton.IsEnabled = _storedLicense is not null;
        AccountRefreshLicenseButton.IsEnabled = _storedLicense is not null;
        // The execute state is refreshed last, so it reflects the snapshot just displayed.
        UpdateExecuteState();
    }

    private void SetAccountButtonsEnabled(bool enabled)
    {
        AccountRequestCodeButton.IsEnabled = enabled;
        AccountVerifyCodeButton.IsEnabled = enabled;
        // Refresh and Logout need both the enabled flag and a stored license; Request and Verify
        // follow the flag alone.
        AccountRefreshLicenseButton.IsEnabled = enabled && _storedLicense is not null;
        LogoutButton.IsEnabled = enabled && _storedLicense is not null;
    }

    private string CurrentAppVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    private static string CurrentProductVersion
    {
        get
        {
            var informational = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Build metadata after '+' is dropped, so "1.5.0+abc" gives "1.5.0"; a '+' at
                // index 0 is not treated as a separator and the whole string is returned.
                var metadataSeparator = informational.IndexOf('+');
                return metadataSeparator > 0 ? informational[..metadataSeparator] : informational;
            }
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    /// <summary>
    /// A lock needs HTTP 401 or 403 and a reason that LicenseState treats as locked, or "unknown"
    /// or "no_license" compared case-insensitively; any other status is never a lock.
    /// </summary>
    private static bool IsLicenseLockResponse(LicenseClientException ex) =>
        ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
        && (LicenseState.IsLocked(ex.Reason) || string.Equals(ex.Reason, "unknown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ex.Reason, "no_license", StringComparison.OrdinalIgnoreCase));

    private static string FormatLicenseClientError(LicenseClientException ex)
    {
        // HTTP 5xx/4xx without our JSON error body almost always means a proxy, WAF, or the
        // container in front of the API answered first — spell that out for IT.
        var diagnostics = ex.Diagnostics;
        // A response that did not come from the licensing service gets the proxy or firewall
        // message before any reason code is looked at; reason codes below are matched
        // case-sensitively.
        if (diagnostics is not null && !diagnostics.FromLicensingService)
        {
            return $"The license server could not be reached: HTTP {diagnostics.StatusCode} came from a proxy " +
                   $"or firewall, not from AutoEMate (content type '{diagnostics.ContentType ?? "unknown"}'). " +
                   $"Ask IT to allow outbound HTTPS to {diagnostics.Host}, or retry on a phone hotspot.";
        }

        // Translate the API's reason codes into short, user-facing copy.
        return ex.Reason switch
        {
            "code_invalid" => "That code was not accepted. Request a new code if it expired.",
            "code_locked" => "Too many attempts. Request a new code.",
            "no_license" => "No license was found for this email.",
            "not_configured" => "The licensing service is not fully configured.",
            _ => ex.Message,
        };
    }

    private void AppendLicenseDiagnostics(string operation, LicenseClientException ex)
    {
        // Nothing is logged when the exception carries no diagnostics.
        var diagnostics = ex.Diagnostics;
        if (diagnostics is not null)
        {
            AppendWorkflowLine("LICENSE", $"{operation} diagnostics: {diagnostics.ToLogLine()}");
        }
    }

    /// <summary>
    /// Known plan ids map to display names, null or empty shows "No plan", and any other id is
    /// shown as it is.
    /// </summary>
    private static string FormatPlan(string? plan) => plan switch
    {
        "dev-local" => "Local Development",
        "dev-perpetual-private" => "Private Development (Perpetual)",
        "tech-monthly" => "Technician Monthly",
        "store-monthly" => "Store Monthly",
        "" or null => "No plan",
        _ => plan,
    };

    private bool ApplyLocalDevelopmentLicenseDefaults() => false;

    // === Update checking ===
    private async Task UpdateMonitorLoopAsync(CancellationToken cancellationToken)
    {
        // Each round runs one check and then waits UpdateCheckInterval; cancellation during the
        // wait breaks out, and cancellation during the check is swallowed by
        // CheckForUpdateOnceAsync and then caught by this loop condition.
        while (!cancellationToken.IsCancellationRequested)
        {
            await CheckForUpdateOnceAsync(cancellationToken);
            try
            {
                await Task.Delay(UpdateCheckInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task CheckForUpdateOnceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An installed client follows its update channel (<Velopack Channel> in the .nuspec
            // → velopack.json → Velopack.Locators.VelopackLocator). ZALMELIA_UPDATE_URL remains
            // an explicit override for local staging/testing.
            var channel = VelopackLocator.IsCurrentSet ? VelopackLocator.Current.Channel : null;
            // The environment override and the installed channel both go to AppUpdateFeedPolicy;
            // channel is null when no Velopack locator has been set.
            var feed = AppUpdateFeedPolicy.Resolve(
                Environment.GetEnvironmentVariable("ZALMELIA_UPDATE_URL"), channel);
            var manager = new UpdateManager(feed);
            // When the app is not a Velopack install, the check ends quietly with nothing logged.
            if (!manager.IsInstalled)
            {
                return;
            }

            // The update check is not given the cancellation token; only the download below is.
            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                return;
            }

            await manager.DownloadUpdatesAsync(update, cancelToken: cancellationToken);
            // The manager and update are stored only after the download completes, and the ready
            // button is shown after that.
            _updateManager = manager;
            _pendingUpdate = update;
            // The button and log are changed through the dispatcher, since this method may be
            // running off the UI thread after the awaits.
            await Dispatcher.InvokeAsync(() =>
            {
                UpdateReadyButton.Content = $"Update {update.TargetFullRelease.Version} ready - restart to apply";
                UpdateReadyButton.Visibility = Visibility.Visible;
                AppendWorkflowLine("UPDATE", $"Version {update.TargetFullRelease.Version} downloaded. It installs when you restart the app.");
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged on the UI thread; cancellation is ignored silently.
            await Dispatcher.InvokeAsync(() => AppendWorkflowLine("UPDATE", "Update check skipped: " + ex.Message));
        }
    }

    private void UpdateReadyButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a downloaded update has been staged.
        if (_updateManager is null || _pendingUpdate is null)
        {
            return;
        }

        // The user is asked only while an automation is running; any answer other than Yes cancels
        // the restart.
        if (IsAnyAutomationRunning())
        {
            var confirm = MessageBox.Show(this,
                "An automation is currently running. Restarting now will interrupt it.\n\nRestart and update anyway?",
                "Update ready",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        _updateManager.ApplyUpdatesAndRestart(_pendingUpdate);
    }

    // === Misc UI handlers ===
    private void ContributeLiveDataCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while shell state is loading, so restoring the checkbox does not write the
        // settings back.
        if (_loadingShellState) return;
        SaveShellSettings();
    }

    private async Task QueueWorkflowLiveDataAsync(WorkflowRun run, string? owner)
    {
        // A null owner means nothing is queued and nothing is logged.
        if (owner is null) return;
        try
        {
            var collector = new WorkflowLiveDataCollector(_liveDataCaptureOutbox);
            var result = await collector.QueueAsync(run, owner);
            // A sync is started only when at least one capture was queued, and it is not awaited.
            if (result.QueuedCaptures > 0)
            {
                AppendWorkflowLine("SYNC", $"Live data saved to the upload queue: {result.QueuedCaptures} module capture(s), including engine-family and diagnostic context.");
                _ = TrySyncModuleKnowledgeAsync("live-data capture");
            }

            // Each warning names data that was not queued; that data stays in local run history.
            foreach (var warning in result.Warnings)
            {
                AppendWorkflowLine("SYNC", "Live data remains in local run history; contribution not queued: " + warning);
            }
        }
        catch (Exception ex)
        {
            AppendWorkflowLine("SYNC", "Live data remains in local run history; contribution could not be queued: " + ex.Message);
        }
    }

    // Module-knowledge sync: refreshes the community catalog, then uploads pending captures.
    private async Task TrySyncModuleKnowledgeAsync(string trigger, CancellationToken cancellationToken = default)
    {
        // The request flag is set before any check, so a pass already running loops again and
        // takes this request even if this call returns at the gate.
        Interlocked.Exchange(ref _moduleKnowledgeSyncRequested, 1);
        var license = _storedLicense;
        // Without a stored license the call returns, leaving the flag set for a later pass.
        if (license is null)
        {
            return;
        }

        if (!TryGetSignedLicenseId(license, out var licenseId, out var licenseIdError))
        {
            AppendModuleKnowledgeSyncLine(
                "SYNC",
                $"Module/live-data upload deferred ({trigger}): {licenseIdError}");
            return;
        }

        // A zero timeout makes this a non-blocking try; if another pass holds the gate, this call
        // returns at once and relies on the flag set above.
        if (!await _moduleKnowledgeSyncGate.WaitAsync(0, cancellationToken))
        {
            return;
        }

        try
        {
            // Pull published module profiles, then push, so the catalog the user sees right
            // after a run reflects everything we know.
            try
            {
                // A failed catalog download, other than cancellation, is logged and the pass goes
                // on to upload.
                var refreshed = await new CommunityModuleSyncService(_moduleKnowledgeStore, _licenseClient)
                    .DownloadAsync(license.LicenseToken, cancellationToken);
                if (refreshed > 0)
                {
                    AppendModuleKnowledgeSyncLine(
                        "SYNC",
                        $"Community module catalog updated: {refreshed} vehicle record(s) available in Custom Workflow.");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppendModuleKnowledgeSyncLine("SYNC", "Community catalog download deferred: " + ex.Message);
            }

            // One service is built per pass and reused for every batch in the loop below.
            var service = new ModuleKnowledgeSyncService(_moduleKnowledgeStore, _licenseClient, _liveDataCaptureOutbox);
            ModuleKnowledgeSyncResult? total = null;
            do
            {
                // Captures enqueued while this batch uploads coalesce into the next pass.
                Interlocked.Exchange(ref _moduleKnowledgeSyncRequested, 0);
                // Batches of 10 are uploaded and their counts summed field by field: a first batch
                // with 10 attempted and 9 acknowledged plus a second with 3 and 3 gives 13 and 12.
                var batchTotal = await service.SyncAllPendingAsync(
                    license.LicenseToken,
                    licenseId,
                    batchSize: 10,
                    cancellationToken);
                total = total is null ? batchTotal : new ModuleKnowledgeSyncResult(
                    total.PendingFound + batchTotal.PendingFound,
                    total.Attempted + batchTotal.Attempted,
                    total.Acknowledged + batchTotal.Acknowledged,
                    total.MarkedSynced + batchTotal.MarkedSynced,
                    total.Quarantined + batchTotal.Quarantined,
                    total.SupersededDuringUpload + batchTotal.SupersededDuringUpload,
                    total.Rejected.Concat(batchTotal.Rejected).ToArray());
            }
            while (Interlocked.CompareExchange(ref _moduleKnowledgeSyncRequested, 0, 0) == 1);

            // When no capture was pending nothing is logged; the finally block still releases the
            // gate.
            if (total.PendingFound == 0)
            {
                return;
            }

            AppendModuleKnowledgeSyncLine(
                "SYNC",
                $"Module knowledge sync ({trigger}): {total.MarkedSynced}/{total.Attempted} capture event(s) acknowledged.");

            // The check uses the Rejected list, but the message reports the Quarantined count.
            if (total.Rejected.Count > 0)
            {
                AppendModuleKnowledgeSyncLine(
                    "SYNC",
                    $"{total.Quarantined} rejected capture event(s) were quarantined locally for review; newer captures can continue syncing.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown after the finally block has released the gate.
            throw;
        }
        catch (Exception ex)
        {
            AppendModuleKnowledgeSyncLine("SYNC", $"Module/live-data upload deferred ({trigger}): {ex.Message}");
        }
        finally
        {
            // The gate is released before the flag is read, so the follow-up call below can
            // acquire it.
            _moduleKnowledgeSyncGate.Release();
            // A flag set after the loop's last check means a request came in late, so another pass
            // is started without being awaited.
            if (Interlocked.CompareExchange(ref _moduleKnowledgeSyncRequested, 0, 0) == 1)
            {
                // A new sync request arrived while this pass was uploading.
                _ = TrySyncModuleKnowledgeAsync("coalesced signal");
            }
        }
    }

    private void AppendModuleKnowledgeSyncLine(string prefix, string message)
    {
        // Already on the UI thread the line is written directly; otherwise it is posted to the
        // dispatcher, and it is dropped once dispatcher shutdown has started.
        if (Dispatcher.CheckAccess())
        {
            AppendWorkflowLine(prefix, message);
            return;
        }

        if (!Dispatcher.HasShutdownStarted)
        {
            _ = Dispatcher.BeginInvoke(new Action(() => AppendWorkflowLine(prefix, message)));
        }
    }

    private static bool TryGetSignedLicenseId(StoredLicense? license, out string licenseId, out string error)
    {
        // licenseId stays empty on every failure path.
        licenseId = string.Empty;
        if (license is null)
        {
            error = "sign-in is required before captures can be assigned for cloud upload.";
            return false;
        }

        // The token is checked with a new LicenseTokenValidator, and the signed license id is read
        // from that result.
        var validation = new LicenseTokenValidator().Validate(license.LicenseToken);
        if (!validation.IsValid)
        {
            error = "the saved signed license token is invalid (" + (validation.Error ?? "unknown validation error") + ").";
            return false;
        }

        if (string.IsNullOrWhiteSpace(validation.LicenseId))
        {
            error = "the saved signed license token has no license identifier.";
            return false;
        }

        // The id is trimmed; the null check above makes the null-forgiving operator hold.
        licenseId = validation.LicenseId!.Trim();
        error = string.Empty;
        return true;
    }

    private async Task<(string RecoveryRoot, Core.VehicleExploration.ModuleSnapshotCheckpoint Checkpoint)?> FindResumableModuleSnapshotAsync(
        Core.VehicleExploration.ModuleSnapshotWorkflowDefinition definition,
        Core.VehicleExploration.ExplorationRun sourceRun,
        CancellationToken cancellationToken)
    {
        // With no runs directory there is nothing to resume.
        if (!Directory.Exists(_storageOptions.RunsDirectory))
        {
            return null;
        }

        var store = new Core.VehicleExploration.ModuleSnapshotCheckpointStore();
        var candidates = new List<string>();
        try
        {
            // Newest checkpoints first.
            candidates.AddRange(Directory.EnumerateFiles(_storageOptions.RunsDirectory, "module-snapshot.json", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc));
        }
        catch (Exception ex)
        {
            AppendWorkflowLine("WARN", "Could not search for resumable Module Snapshot checkpoints: " + ex.Message);
            return null;
        }

        foreach (var candidate in candidates)
        {
            // Cancellation is checked before each candidate file is loaded.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var checkpoint = await store.LoadAsync(candidate, cancellationToken);
                // Checkpoints for another definition or source run are skipped.
                if (!checkpoint.Matches(definition, sourceRun))
                {
                    continue;
                }

                var cachedRun = await _database.GetRunAsync(checkpoint.RunId, cancellationToken);
                // The newest matching checkpoint decides: if the policy declines recovery, null is
                // returned and older checkpoints are not tried.
                if (!Core.VehicleExploration.ModuleSnapshotResumePolicy.ShouldRecover(checkpoint, cachedRun))
                {
                    return null;
                }

                // The recovery root is the parent of the checkpoint's folder, so
                // runs/abc/snapshot/module-snapshot.json gives runs/abc; when no root can be
                // found, the loop moves on.
                var directory = System.IO.Path.GetDirectoryName(candidate);
                var root = directory is null ? null : Directory.GetParent(directory)?.FullName;
                if (root is not null)
                {
                    return (root, checkpoint);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown, while any other load error is logged and the next
                // candidate is tried.
                throw;
            }
            catch (Exception ex)
            {
                // One corrupt or empty checkpoint from an interrupted capture must not hide
                // another valid one or block the user from starting a fresh run.
                AppendWorkflowLine("WARN", "Ignoring invalid Module Snapshot checkpoint '" + candidate + "': " + ex.Message);
            }
        }

        return null;
    }

    private string? ChoosePdfDestination(string? current)
    {
        // Starts in the current folder when it exists, otherwise in the default; a null current
        // fails Directory.Exists and also picks the default.
        var dlg = new OpenFolderDialog
        {
            Title = "Choose where printed PDFs are saved",
            Multiselect = false,
            InitialDirectory = Directory.Exists(current) ? current! : PdfDestination.DefaultDirectory,
        };
        // Returns null when the dialog is cancelled.
        return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
    }

    private void RefreshPdfDestinationLabels()
    {
        if (SettingsPdfDestinationText is null)
        {
            return;
        }

        // A null or blank setting displays the default folder; both labels show the same path.
        var path = string.IsNullOrWhiteSpace(_appSettings.PdfDestinationDirectory)
            ? PdfDestination.DefaultDirectory
            : _appSettings.PdfDestinationDirectory!;
        SettingsPdfDestinationText.Text = path;
        DesignerPdfDestinationText.Text = "All workflows: " + path;
    }

    private void SettingsPdfDestinationButton_Click(object sender, RoutedEventArgs e)
    {
        var chosen = ChoosePdfDestination(_appSettings.PdfDestinationDirectory);
        if (chosen is null)
        {
            return;
        }

        // The label is refreshed and settings saved only after a folder was actually chosen.
        _appSettings.PdfDestinationDirectory = chosen;
        RefreshPdfDestinationLabels();
        SaveShellSettings();
    }

    private void SettingsPdfDefaultButton_Click(object sender, RoutedEventArgs e)
    {
        // Null stands for the default folder, so resetting clears the stored path instead of
        // saving the default path.
        _appSettings.PdfDestinationDirectory = null;
        RefreshPdfDestinationLabels();
        SaveShellSettings();
    }

    /// <summary>
    /// The designer button shares the settings handler, so both change the one setting used by all
    /// workflows.
    /// </summary>
    private void DesignerPdfDestinationButton_Click(object sender, RoutedEventArgs e) =>
        SettingsPdfDestinationButton_Click(sender, e);

    /// <summary>
    /// False when the checkbox is not created yet.
    /// </summary>
    private bool RemoteControlToggleOn => RemoteControlCheckBox?.IsChecked == true;

    private async void RemoteControlCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while shell state is loading, so restoring the checkbox neither saves nor starts
        // the relay.
        if (_loadingShellState)
        {
            return;
        }

        _appSettings.RemoteControlEnabled = RemoteControlToggleOn;
        SaveShellSettings();
        // The relay is started or stopped straight after the toggle is saved.
        await SyncRemoteControlAsync();
    }

    private async Task SyncRemoteControlAsync()
    {
        // The relay runs only with the toggle on, a stored license and a snapshot that allows real
        // automation; when the running state already matches and the toggle is off, nothing
        // changes.
        var shouldRun = RemoteControlToggleOn && _storedLicense is not null && _licenseSnapshot.CanRunRealAutomation;
        if (shouldRun && !_remoteControlActive)
        {
            await StartRelayAsync();
        }
        else if (!shouldRun && _remoteControlActive)
        {
            await StopRelayAsync(RemoteControlToggleOn ? "Remote control paused until a license is signed in." : "Remote control off.");
        }
        else if (RemoteControlToggleOn && !shouldRun)
        {
            RemoteControlStatusText.Text = "Remote control is on, but needs a signed-in license to connect.";
        }
    }

    private async Task StartRelayAsync()
    {
        if (_storedLicense is null)
        {
            return;
        }

        // Any earlier client is torn down first, so at most one relay client is kept in
        // _relayClient.
        await StopRelayInternalAsync();

        var client = new MobileRelayClient(LicenseClient.ResolveBaseUrl(), _storedLicense.DeviceToken);
        client.CommandReceived += OnRelayCommandReceived;
        client.PresenceChanged += OnRelayPresenceChanged;
        client.ConnectionChanged += OnRelayConnectionChanged;
        client.Log += message => _ = Dispatcher.InvokeAsync(() => AppendWorkflowLine("REMOTE", message));
        // The field and flag are set before Start, so SyncRemoteControlAsync already sees the
        // relay as active.
        _relayClient = client;
        _remoteControlActive = true;
        // The MFA handler is attached only while the relay is on; StopRelayInternalAsync removes
        // it.
        _relayMfaCodeProvider.CodeRequested += OnRelayMfaCodeRequested;
        client.Start();
        RemoteControlStatusText.Text = "Remote control on. Connecting to relay...";
        AppendWorkflowLine("REMOTE", "Remote control enabled; connecting to relay.");
    }

    private async Task StopRelayAsync(string statusText)
    {
        await StopRelayInternalAsync();
        RemoteControlStatusText.Text = statusText;
        // Presence shows the desktop offline with zero phones once the relay is stopped.
        RefreshPairedPhonePresenceUi(desktopOnline: false, phoneCount: 0);
    }

    private async Task StopRelayInternalAsync()
    {
        _relayMfaCodeProvider.CodeRequested -= OnRelayMfaCodeRequested;
        var client = _relayClient;
        // The field and flag are cleared before the awaited dispose, so code running during the
        // await sees the relay as inactive.
        _relayClient = null;
        _remoteControlActive = false;
        if (client is not null)
        {
            client.CommandReceived -= OnRelayCommandReceived;
            client.PresenceChanged -= OnRelayPresenceChanged;
            client.ConnectionChanged -= OnRelayConnectionChanged;
            await client.DisposeAsync();
        }
    }

    private void OnRelayCommandReceived(RelayInboundMessage message)
    {
        // Commands are posted to the UI thread without waiting, so the relay callback returns at
        // once.
        _ = Dispatcher.InvokeAsync(() => HandleRelayCommand(message));
    }
}
