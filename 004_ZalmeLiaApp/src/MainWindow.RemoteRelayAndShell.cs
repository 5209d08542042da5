/*
 * Connects the desktop window to paired phones through a relay client and sets up the window's
 * shell state. Inbound relay messages can start or cancel runs, set a VIN or carry one-time codes.
 * Relay events are marshalled onto the UI thread, and every outbound send goes through
 * SafeRelaySendAsync, so a failed send is logged and never breaks a local run. Pairing renders a
 * QR code and lists or revokes paired devices through the license client. Saved reports open
 * either in a report window or in a local browser, and InitializeShell creates the stores and
 * bindings that LoadShellStateAsync then fills from saved settings.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using ZalmeLia.Core.VehicleExploration;
using QRCoder;

namespace ZalmeLia.App;

public partial class MainWindow
{
    private void HandleRelayCommand(RelayInboundMessage message)
    {
        // The sender label falls back from the phone's label to its id and then to the literal
        // "phone", so log lines always name a source.
        var source = message.From?.Label ?? message.From?.Id ?? "phone";
        switch (message.Kind)
        {
            case RelayInboundKind.StartScan:
                AppendWorkflowLine("REMOTE", $"Start scan requested by {source}.");
                // Fire-and-forget: the start handler reports busy, denied or idle states to the
                // phone itself, so this switch does not wait for it.
                _ = HandleRemoteStartScanAsync(message);
                break;
            case RelayInboundKind.CancelRun:
                AppendWorkflowLine("REMOTE", $"Cancel requested by {source}.");
                CancelActiveAutomationFromRemote();
                break;
            // The guard accepts only 17-character VINs; ApplyRemoteVin normalizes again and may
            // still leave the fields unchanged if normalization returns null.
            case RelayInboundKind.SetVin when message.Vin is { Length: 17 }:
                AppendWorkflowLine("REMOTE", $"VIN {message.Vin} set by {source}.");
                ApplyRemoteVin(message.Vin);
                break;
            case RelayInboundKind.OtpPhoneReady when !string.IsNullOrEmpty(message.RequestId):
                // A phone opened the app and is ready for OTP input.
                if (_relayMfaCodeProvider.MarkPhoneReady(message.RequestId!, message.From?.Id))
                {
                    // MarkPhoneReady returns false when the request id does not match, and in that
                    // case nothing is logged.
                    AppendWorkflowLine("REMOTE", $"{source} is ready for the requested OTP.");
                }
                break;
            case RelayInboundKind.OtpCode when !string.IsNullOrEmpty(message.OtpCode):
                // The phone sends a code for a request; it is only accepted while
                // that request is still active and not assigned elsewhere.
                if (!string.IsNullOrEmpty(message.RequestId))
                {
                    // The submission is stamped with the local time and with the sending phone's
                    // id and label, so the provider can judge staleness and which phone the code
                    // came from.
                    var accepted = _relayMfaCodeProvider.SubmitCode(
                        message.RequestId!,
                        message.OtpCode!,
                        DateTimeOffset.Now,
                        sourcePhoneId: message.From?.Id,
                        sourceLabel: message.From?.Label);
                    AppendWorkflowLine(
                        "REMOTE",
                        accepted
                            ? $"OTP code received from {source}."
                            : $"Ignored an OTP code from {source} because its request was stale or assigned elsewhere.");
                }
                break;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: busy, VIN validity, requested workflow, armed scan present,
    /// armed scan mobile-startable. Each rejection sends one status to the phones and returns
    /// before anything runs.
    /// </summary>
    private async Task HandleRemoteStartScanAsync(RelayInboundMessage message)
    {
        if (IsAnyAutomationRunning())
        {
            await SafeRelaySendAsync(c => c.SendRunStatusAsync("busy", "An automation is already running."));
            return;
        }
        var normalizedVin = RunVehicleVinPolicy.Normalize(message.Vin);
        // A VIN that was sent but fails normalization is denied, while a message with no VIN goes
        // ahead without one.
        if (message.Vin is not null && normalizedVin is null)
        {
            await SafeRelaySendAsync(c => c.SendRunStatusAsync("denied", "The VIN was not valid."));
            return;
        }
        if (normalizedVin is not null)
            ApplyRemoteVin(normalizedVin);

        // A phone may only start a workflow that MobileWorkflowPolicy allows to start remotely.
        // When the phone named one, the Health Check card is selected; otherwise the armed scan is used.
        if (!string.IsNullOrWhiteSpace(message.Workflow)
            && !MobileWorkflowPolicy.IsRemoteStartAllowed(message.Workflow))
        {
            await SafeRelaySendAsync(c =>
                c.SendRunStatusAsync(
                    "denied",
                    "That workflow requires local desktop control."));
            AppendWorkflowLine("REMOTE", $"Rejected mobile start for non-mobile workflow '{message.Workflow}'.");
            return;
        }
        // Only the "health-check" card is ever selected here, whatever workflow the phone named,
        // and this happens before _armedScan is examined below.
        if (!string.IsNullOrWhiteSpace(message.Workflow)
            && _scanCardButtons.TryGetValue("health-check", out var requestedButton))
            requestedButton.IsChecked = true;

        if (_armedScan is null)
        {
            await SafeRelaySendAsync(c => c.SendRunStatusAsync("idle", "No scan is armed on the PC. Arm one first."));
            RemoteControlStatusText.Text = $"{message.From?.Label ?? "A phone"} asked to scan, but no scan is armed.";
            return;
        }
        // The armed scan is checked as well as the requested workflow, because a phone that names
        // no workflow would otherwise start whatever scan is armed.
        if (!MobileWorkflowPolicy.IsRemoteStartAllowed(_armedScan.Id))
        {
            await SafeRelaySendAsync(c => c.SendRunStatusAsync("denied", "Arm the read-only Health Check workflow on the PC before starting from a phone."));
            AppendWorkflowLine("REMOTE", $"Rejected mobile start because '{_armedScan.Name}' is not mobile-startable.");
            return;
        }

        // Show the Workflows page so the user can follow along.
        NavigateToWorkflowsPage();
        // fromSmartScan is false, so a remote start still goes through the local confirmation
        // step.
        await ExecuteArmedScanAsync(fromSmartScan: false, runVinCandidate: normalizedVin);
    }

    /// <summary>
    /// Both tokens are cancelled when the login and the workflow are both running. Null tokens are
    /// skipped by the null-conditional calls.
    /// </summary>
    private void CancelActiveAutomationFromRemote()
    {
        if (_gtsLoginRunning)
            _gtsLoginCancellation?.Cancel();
        if (_workflowRunning)
            _workflowCancellation?.Cancel();
    }

    /// <summary>
    /// The same normalized VIN is written to all three VIN text boxes so the different layouts stay
    /// in agreement.
    /// </summary>
    private void ApplyRemoteVin(string vin)
    {
        var normalized = RunVehicleVinPolicy.Normalize(vin);
        if (normalized is null)
            return;
        VinText.Text = normalized;
        InlineVinTextBox.Text = normalized;
        CompactVinTextBox.Text = normalized;
    }

    private void OnRelayMfaCodeRequested(RelayOtpRequest request)
    {
        // Runs on the relay receive thread. Marshal onto the UI thread and
        // broadcast the OTP request to every paired phone.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await SafeRelaySendAsync(async c =>
            {
                await c.SendOtpRequestAsync(request);
            });
        });
    }

    private void OnRelayPresenceChanged(RelayPresence presence)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // The presence UI is refreshed before the early return, so a drop to zero phones still
            // updates the text.
            RefreshPairedPhonePresenceUi(presence.DesktopSelfOnline, presence.Phones.Count);
            if (presence.Phones.Count == 0)
                return;
            // A phone is online. Re-announce any active OTP request so a phone
            // that was offline when it was first broadcast still sees it.
            var activeOtpRequest = _relayMfaCodeProvider.GetActiveRequest();
            if (activeOtpRequest is not null)
            {
                // The re-announce uses the provider's current active request, so a request that
                // has already finished is not sent again.
                await SafeRelaySendAsync(c => c.SendOtpRequestAsync(activeOtpRequest));
            }
            var running = IsAnyAutomationRunning();
            // The id may be null when nothing is armed, and the policy call decides the ready
            // message for that case.
            var mobileReady = MobileWorkflowPolicy.IsRemoteStartAllowed(_armedScan?.Id);
            // Status precedence: "running" when any automation is active; otherwise "idle" with a
            // message that depends on whether the armed scan may be started from a phone.
            await SafeRelaySendAsync(c =>
                c.SendRunStatusAsync(
                    running ? "running" : "idle",
                    _armedScan?.Name,
                    running
                        ? "Desktop automation is in progress."
                        : mobileReady
                            ? "Desktop is ready for a remote Health Check."
                            : "Arm the read-only Health Check workflow on the desktop."));
        });
    }

    private void OnRelayConnectionChanged(bool connected)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // A disconnect changes the text only while remote control is active, so turning remote
            // control off leaves its own status text in place.
            if (connected)
            {
                RemoteControlStatusText.Text = "Remote control connected to relay.";
            }
            else if (_remoteControlActive)
            {
                RemoteControlStatusText.Text = "Remote control reconnecting...";
                RefreshPairedPhonePresenceUi(false, 0);
            }
        });
    }

    private void RefreshPairedPhonePresenceUi(bool desktopOnline, int phoneCount)
    {
        if (RemotePresenceText is null) return;
        // Example: active with 2 phones gives "2 phones connected."; active with 1 gives "1 phone
        // connected."; active with 0 phones and the desktop not yet online gives "Connecting...".
        RemotePresenceText.Text = !_remoteControlActive
            ? "Not connected."
            : phoneCount <= 0
                ? desktopOnline ? "Connected. No phones online right now." : "Connecting..."
                : $"{phoneCount} phone{(phoneCount == 1 ? "" : "s")} connected.";
    }

    private void PublishRelayStatusFromLog(string prefix, string message)
    {
        // Nothing is published unless remote control is on and a relay client exists.
        if (!_remoteControlActive || _relayClient is null)
            return;

        // Only publish meaningful progress, not frequent and noisy lines
        // that would flood the relay.
        if (prefix is not ("AUTO" or "SCAN" or "CUSTOM" or "GTS" or "ERROR"))
            return;

        var now = DateTimeOffset.Now;
        // Throttle: many log lines arrive within a second.
        if (now - _lastRelayStatusAt < TimeSpan.FromSeconds(1))
            return;
        _lastRelayStatusAt = now;

        // State is read at publish time, so it reflects the automation flags when the log line
        // arrived.
        var state = IsAnyAutomationRunning() ? "running" : "idle";
        _ = SafeRelaySendAsync(c => c.SendRunStatusAsync(state, message));
    }

    private void PublishRelayRunResult(bool success, string summary)
    {
        if (!_remoteControlActive)
            return;
        var vin = VinText.Text;
        // The VIN is taken from the on-screen field, and any value that is not exactly 17
        // characters is sent as null.
        var vinOrNull = string.IsNullOrEmpty(vin) || vin.Length != 17 ? null : vin;
        _ = SafeRelaySendAsync(c => c.SendRunResultAsync(success, summary, vinOrNull));
    }

    private async Task SafeRelaySendAsync(Func<MobileRelayClient, Task> send)
    {
        // _relayClient is read once into a local, so a client cleared on another thread during the
        // send does not affect this call.
        var client = _relayClient;
        if (client is null)
            return;
        try
        {
            await send(client);
        }
        catch (Exception exception)
        {
            // A dropped send must never break the local run or spam the UI.
            _ = await Dispatcher.InvokeAsync(() =>
            {
                AppendWorkflowLine("REMOTE", $"Relay send skipped: {exception.Message}");
                return 0;
            });
        }
    }
    /// <summary>
    /// Pairing needs a stored license because the device token identifies this desktop. The button
    /// stays disabled during the request and is re-enabled in finally on every path.
    /// </summary>
    private async void PairPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        if (_storedLicense is null)
        {
            RemotePairingStatusText.Text = "Sign in with your license before pairing a phone.";
            return;
        }
        PairPhoneButton.IsEnabled = false;
        RemotePairingStatusText.Text = "Creating a pairing code...";
        try
        {
            var pairing = await _licenseClient.StartMobilePairingAsync(_storedLicense.DeviceToken);
            RenderPairingQr(pairing);
            // The expiry is shown in local time with the short time format "t", for example an
            // expiry an hour from now shows as that local clock time.
            RemotePairingStatusText.Text = $"Scan this in the AutOEMate phone app. Code expires {pairing.ExpiresAt.LocalDateTime:t}.";
            // The paired list is refreshed after a new code is issued. A failure in that refresh
            // sets its own message inside RefreshPairedPhonesAsync.
            await RefreshPairedPhonesAsync();
        }
        catch (LicenseClientException exception)
        {
            RemotePairingStatusText.Text = $"Could not start pairing: {exception.Message}";
        }
        catch (Exception exception)
        {
            RemotePairingStatusText.Text = $"Could not start pairing: {exception.Message}";
        }
        finally
        {
            PairPhoneButton.IsEnabled = true;
        }
    }

    private void RenderPairingQr(MobilePairingCode pairing)
    {
        // Render the QR on the desktop that displays it.
        var payload = JsonSerializer.Serialize(
            new
            {
                version = 1,
                relayUrl = LicenseClient.ResolveBaseUrl().TrimEnd('/'),
                pairingToken = pairing.PairingToken
            });
        using var generator = new QRCodeGenerator();
        // QR error correction level Q can recover roughly a quarter of damaged modules, which
        // helps when a phone scans the code from a screen.
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        // Each QR module is drawn 10 pixels wide in the PNG.
        var bytes = png.GetGraphic(10);
        var bitmap = new BitmapImage();
        using (var stream = new MemoryStream(bytes))
        {
            bitmap.BeginInit();
            // OnLoad decodes the image during EndInit, which lets the MemoryStream be disposed
            // right after. Freeze then makes the bitmap immutable and usable from any thread.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
        }
        bitmap.Freeze();
        PairingQrImage.Source = bitmap;
        PairingQrImage.Visibility = Visibility.Visible;
    }

    private async Task RefreshPairedPhonesAsync()
    {
        if (_storedLicense is null)
            return;
        try
        {
            var devices = await _licenseClient.ListMobileDevicesAsync(_storedLicense.DeviceToken);
            PairedPhonesListBox.ItemsSource = devices;
            // The list and the "no phones" text are shown in turn: zero devices collapses the list
            // and shows the placeholder.
            PairedPhonesListBox.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            NoPairedPhonesText.Visibility = devices.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception exception)
        {
            RemotePairingStatusText.Text = $"Could not load paired phones: {exception.Message}";
        }
    }

    private async void RefreshPairedPhonesButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshPairedPhonesAsync();
    }

    private async void RevokePhoneButton_Click(object sender, RoutedEventArgs e)
    {
        // The device comes from the clicked element's DataContext, so this handler expects to be
        // raised from a paired-phone item. Any other sender returns silently.
        if (_storedLicense is null || (sender as FrameworkElement)?.DataContext is not MobileDeviceInfo device)
            return;
        var confirm = MessageBox.Show(
            this,
            $"Unpair {device.Label ?? "this phone"}? It will lose remote access until paired again.",
            "Unpair phone",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;
        try
        {
            // Revocation is sent with this desktop's device token and the phone's id. After it
            // succeeds the list is reloaded so the removed phone disappears.
            await _licenseClient.RevokeMobileDeviceAsync(_storedLicense.DeviceToken, device.Id);
            AppendWorkflowLine("REMOTE", $"Unpaired phone {device.Label ?? device.Id}.");
            await RefreshPairedPhonesAsync();
        }
        catch (Exception exception)
        {
            RemotePairingStatusText.Text = $"Could not unpair: {exception.Message}";
        }
    }

    private async Task OpenSavedAutomationReportAsync(WorkflowRun run, bool automatic = false)
    {
        try
        {
            // Loading runs on the thread pool, and Task.Run unwraps the async loader's task so the
            // await yields the report itself.
            var report = await Task.Run(() => SavedAutomationReportLoader.LoadAsync(run));
            // Automatic opens are skipped while a login is running or when the report has no
            // health checks and no captures. A manual open of an empty report falls back to the
            // legacy report or folder.
            if (automatic && _gtsLoginRunning)
                return;
            if (automatic && report.HealthChecks.Count == 0 && report.Captures.Count == 0)
                return;
            if (!automatic && report.HealthChecks.Count == 0 && report.Captures.Count == 0)
            {
                OpenLegacyRunReportOrFolder(run);
                return;
            }
            new ScanReportWindow(report) { Owner = this }.Show();
        }
        catch (Exception exception)
        {
            // Any failure, including one from the window, is logged as a warning instead of being
            // thrown to the caller.
            AppendWorkflowLine("WARN", $"The saved report could not open: {exception.Message}. Its files remain in run history.");
        }
    }

    /// <summary>
    /// Throws when the report file is missing, no supported browser is installed or the process
    /// does not start, so callers must handle these exceptions.
    /// </summary>
    private static void OpenLocalRunReport(string reportPath)
    {
        var fullPath = Path.GetFullPath(reportPath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The saved report is missing.", fullPath);

        // Open the report in an installed Edge or Chrome, using a dedicated
        // per-user profile for the report browser.
        string[] candidates =
        [
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft",
                "Edge",
                "Application",
                "msedge.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Microsoft",
                "Edge",
                "Application",
                "msedge.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Google",
                "Chrome",
                "Application",
                "chrome.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Google",
                "Chrome",
                "Application",
                "chrome.exe")
        ];
        // Candidates are tried in the listed order, and the first path that exists on disk is
        // used.
        var executable = candidates.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException(
                "Install Edge or Chrome to view reports, or open the saved file from its run folder.");
        // The profile folder is named after the executable file name without its extension, so
        // each browser gets its own per-user profile under LocalApplicationData.
        var profile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalmeLia",
            "report-browser",
            Path.GetFileNameWithoutExtension(executable));
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument separately, so paths with spaces stay intact. The
        // report is passed as a file URI built from the full path.
        foreach (var argument in new[]
        {
            "--user-data-dir=" + profile,
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-features=msEdgeFirstRunExperience",
            "--new-window",
            new Uri(fullPath).AbsoluteUri
        })
            startInfo.ArgumentList.Add(argument);
        // Disposing the Process object only releases its handle; the browser keeps running after
        // this method returns.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The report browser did not start.");
    }
    private void InitializeShell()
    {
        // The three stores share _storageOptions and must exist before LoadShellStateAsync reads
        // from them.
        _appSettingsStore = new AppSettingsStore(_storageOptions);
        _customWorkflowStore = new CustomWorkflowStore(_storageOptions);
        _legalAcceptanceStore = new LegalAcceptanceStore(_storageOptions);
        // Reports live on the Reports page as a filterable list over the shared run history.
        _reportsView = new ListCollectionView(_recentRuns) { Filter = ReportFilter };
        RecentRunsListBox.ItemsSource = _reportsView;
        HistoryRunComboBox.ItemsSource = _recentRuns;
        DesignerStepsListBox.ItemsSource = _designerSteps;
        VersionText.Text = $"Version {CurrentProductVersion} · License server {_licenseClient.BaseAddress.Host}";
        HeaderVersionText.Text = $"AutOEMate v{CurrentProductVersion}";
        // The tooltip is null when the assembly has no informational version attribute.
        HeaderVersionText.ToolTip = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        BetaDisclaimerBannerText.Text = "Beta software – Independent tool for Selrozo and Lexus GTS+ workflow compatibility only. Not affiliated with, endorsed by, or authorized by Selrozo, Lexus, or any manufacturer.";
        BrandInlineNoticeText.Text = "Third-party names are used only for identification. AutOEMate is independent and not OEM-affiliated. Use only with valid licenses and permissions.";
        LegalNoticesText.Text = LegalNotices.TermsText;
        SelectedBrandPlatformText.Text = "Selrozo/Lexus GTS+";
        BuildScanCards();
        BuildHomeCustomCards();
        NewDesignerWorkflow();
    }

    /// <summary>
    /// _loadingShellState is set for the whole load and cleared in finally. _shellStateLoaded
    /// becomes true even if loading failed partway.
    /// </summary>
    private async Task LoadShellStateAsync()
    {
        _loadingShellState = true;
        try
        {
            _appSettings = await _appSettingsStore.LoadAsync();
            _legalAcceptanceState = await _legalAcceptanceStore.LoadAsync();
            // Always default OFF for runtime — only toggle manually when needed.
            SimulationModeCheckBox.IsChecked = false;
            CdpLoginCheckBox.IsChecked = _appSettings.CdpLoginEnabled;
            RemoteControlCheckBox.IsChecked = _appSettings.RemoteControlEnabled;
            DeveloperToolsCheckBox.IsChecked = _appSettings.DeveloperToolsEnabled;
            NavDeveloperButton.Visibility = _appSettings.DeveloperToolsEnabled ? Visibility.Visible : Visibility.Collapsed;
            NotifyCompleteCheckBox.IsChecked = _appSettings.NotifyOnScanComplete;
            NotifyFailureCheckBox.IsChecked = _appSettings.NotifyOnScanFailure;
            NotifyVoltageCheckBox.IsChecked = _appSettings.NotifyOnLowVoltage;
            ContributeLiveDataCheckBox.IsChecked = _appSettings.ContributeLiveData;
            RefreshPdfDestinationLabels();
            // A stored zoom of zero or below falls back to 1.0, and save: false keeps this restore
            // from writing settings back.
            ApplyUiZoom(_appSettings.UiZoom > 0 ? _appSettings.UiZoom : 1.0, save: false);
            // A missing or undefined enum value becomes Unknown and is written back into the
            // in-memory settings so later reads agree with the combo box.
            var vim = _appSettings.Vim is { } stored && Enum.IsDefined(stored) ? stored : VehicleInterfaceModule.Unknown;
            _appSettings.Vim = vim;
            VimComboBox.SelectedIndex = VehicleInterfaceModuleComboIndex(vim);
            AutoDetectVimCheckBox.IsChecked = _appSettings.AutoDetectVim;
            // Manual selection of the interface module is disabled while auto-detect is on.
            VimComboBox.IsEnabled = !_appSettings.AutoDetectVim;
            if (_appSettings.LoginKind is { } login)
            {
                SelrozoLoginKindComboBox.SelectedIndex = SelrozoLoginKindComboIndex(login);
            }
            else
            {
                // Fresh installs (or users who predate this persistence) get the current default
                // saved so the choice is explicit and survives until they deliberately change it.
                _appSettings.LoginKind = SelectedSelrozoLoginKind;
            }

            _customWorkflows = await _customWorkflowStore.LoadAllAsync();
            BuildHomeCustomCards();
            UpdateDesignerModeIndicator();

            // Restore any unsaved designer draft so the user picks up where they left off.
            var draft = await _customWorkflowStore.LoadDraftSnapshotAsync();
            if (draft is not null)
            {
                // The draft's workflow is cloned, so edits in the designer do not change the
                // snapshot kept in _designerDraftSnapshot.
                _designerWorkflow = CloneWorkflow(draft.Workflow);
                _designerDraftSnapshot = draft;
                SyncDesignerFromWorkflow();
                DesignerStatusText.Text = $"Restored draft '{draft.Workflow.Name}' from your last session.";
            }

            // Restore the last armed scan from the saved settings.
            if (!string.IsNullOrWhiteSpace(_appSettings.ArmedScanId) &&
                VehicleExplorationPreviewPolicy.CanPersistOrRestoreArmedTarget(
                    string.Equals(
                        _appSettings.ArmedScanId,
                        "vehicle-exploration",
                        StringComparison.Ordinal)) &&
                _scanCardButtons.TryGetValue(_appSettings.ArmedScanId!, out var savedArmedButton))
            {
                savedArmedButton.IsChecked = true;
            }
            // Smart scan is turned off on every load, whatever state it had before.
            SmartScanToggle.IsChecked = false;

            // Restore saved email credentials
            var savedCreds = await _emailCredentialStore.LoadAsync();
            if (savedCreds is not null)
            {
                EmailAddressTextBox.Text = savedCreds.EmailAddress;
                // The saved password goes into the hidden password field, not the visible reveal
                // box.
                SetPasswordFieldHidden(EmailPasswordBox, EmailPasswordReveal, EmailPasswordEye, savedCreds.Password);
                TrustedForwarderEmailTextBox.Text = savedCreds.TrustedForwarderEmail ?? string.Empty;
                ImapServerTextBox.Text = savedCreds.ImapServer;
                ImapPortTextBox.Text = savedCreds.ImapPort.ToString();
                EmailCredentialStatusText.Text = $"Loaded saved email settings for {savedCreds.EmailAddress}.";
            }
        }
        catch (Exception exception)
        {
            // An exception stops the remaining restore steps, but values applied before it stay in
            // place.
            AppendWorkflowLine("ERROR", $"Could not load saved app settings: {exception.Message}");
        }
        finally
        {
            _loadingShellState = false;
            _shellStateLoaded = true;
        }

        // These updates run after the finally block, so they always see the loaded flags set,
        // whether loading succeeded or not.
        UpdateExecuteState();
        UpdateLegalNoticeUi();
    }
}
