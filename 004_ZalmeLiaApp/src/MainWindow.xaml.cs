/*
 * Keeps the selected vehicle interface and the home status text in step with settings, starts the
 * background update and license loops, and runs the email-code license sign-in.
 * ApplyDetectedInterface chooses an interface from the detected set. Only when the module or
 * instance actually changes does it bump a generation counter, replace the voltage reader and
 * reset the cached reading. License state flows from the license store through
 * EvaluateStoredLicense to the UI: it is loaded at startup, refreshed on an interval, and saved
 * and reloaded after a successful code verification. Account actions disable the account buttons
 * while a request is in flight and re-enable them in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using QRCoder;
using MessageBox = System.Windows.MessageBox;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;
using Velopack;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Incremented atomically each time ApplyDetectedInterface switches to a different module or
    /// instance, so its value changes whenever the selected interface does.
    /// </summary>
    private long _interfaceGeneration;
    private GtsVersionDetection _activeRunGtsVersion;
    private string _activeRunInterface;
    private LicenseStore _licenseStore;
    private LicenseClient _licenseClient;
    private UpdateManager _updateManager;
    private UpdateInfo? _pendingUpdate;
    private StoredLicense? _storedLicense;
    /// <summary>
    /// Lets StartLicenseMonitor return early on later calls, so it starts its refresh loop only
    /// once.
    /// </summary>
    private bool _licenseMonitorStarted;
    private int _moduleKnowledgeSyncRequested;
    private MobileRelayClient? _relayClient;
    private bool _remoteControlActive;
    private const int HomeCustomWorkflowCompactLimit = 3;
    private AppSettingsStore _appSettingsStore;
    private EmailCredentialStore _emailCredentialStore;
    private CustomWorkflowStore _customWorkflowStore;
    private LegalAcceptanceStore _legalAcceptanceStore;
    private ScanCardInfo _armedScan;
    private CustomWorkflowDraftSnapshot _designerDraftSnapshot;
    private ListCollectionView _reportsView;
    private bool _loadingShellState;
    private bool _shellStateLoaded;
    private bool _suppressDesignerEvents;
    private bool _updatingDesignerSelectAllState;
    private bool _showAllHomeCustomWorkflows;
    private bool _suppressBrandSelectionNotice;
    private int _designerVehicleModulesLoadVersion;
    private const int MismatchCountdownSeconds = 12;
    private CustomWorkflow? _retargetWorkflow;
    private WorkflowStepDefinition? _retargetModuleStep;
    private bool _suppressRetargetEvents;
    private int _retargetLoadVersion;
    private DispatcherTimer? _mismatchTimer;
    private TaskCompletionSource<MismatchChoice>? _mismatchChoice;
    private int _mismatchSecondsRemaining;
    private const string DemoSimulatorUsername = "try@sample-dealer.example";
    private const string DemoSimulatorPassword = "whatever";
    private readonly ISelrozoEnvironmentDiscovery _discovery;
    private readonly SelrozoStateDetector _stateDetector;
    private readonly LocalStorageOptions _storageOptions;
    private readonly ReportFileManager _reportFileManager;
    private readonly LocalRunDatabase _database;
    private readonly VehicleModuleKnowledgeStore _moduleKnowledgeStore;
    private readonly VehicleLiveDataCaptureOutboxStore _liveDataCaptureOutbox;
    private readonly SelrozoWorkflowEngine _workflowEngine;
    private readonly TeachingRecorder _teachingRecorder;
    private readonly DeveloperRecorder _developerRecorder;
    private readonly GtsServerLoginAutomator _gtsServerLoginAutomator;
    private bool _restoringSimulationMode;
    private readonly SelrozoCredentialStore _credentialStore;
    private MongooseVoltageReader? _voltageReader;
    private readonly GtsScreenVoltageReader _gtsScreenVoltageReader;
    private SelrozoEnvironmentSnapshot? _currentDiscovery;
    private WorkflowControl? _workflowControl;
    private CancellationTokenSource? _workflowCancellation;
    private CancellationTokenSource? _gtsLoginCancellation;
    private CancellationTokenSource? _vehicleExplorationPreviewCancellation;
    private CancellationTokenSource? _smartScanCancellation;
    private bool _workflowRunning;
    private bool _gtsLoginRunning;
    private bool _smartScanLoopRunning;
    /// <summary>
    /// Marked volatile so a read on another thread sees the latest write without taking a lock.
    /// </summary>
    private volatile bool _smartScanWaitingForWorkflow;
    private bool _voltageMonitorStarted;
    private bool _updatingSmartScanChecks;
    private bool _smartScanSimulationVisualOverride;
    private bool? _smartScanUserSettingBeforeSimulation;
    private bool _compactMode;
    private bool _compactDeveloperPanelOpen;
    private string? _compactDeveloperStatusOverride;
    private double _fullLeft;
    private double _fullTop;
    private double _fullWidth;
    private double _fullHeight;
    private double _fullMinWidth;
    private double _fullMinHeight;
    private WindowState _fullWindowState;
    private TaskCompletionSource<VehicleConnectionWizardChoice>? _vehicleActionCompletion;
    private int _workflowEventCount;
    private double? _latestVehicleVoltage;
    private string? _latestConnectionState;
    private Guid? _activeGtsRunId;
    private string? _activeGtsRunDirectory;
    private AutomationEvidenceRecorder? _gtsEvidenceRecorder;
    private bool _gtsLoaderAnomalyEvidenceQueued;
    private int _gtsTopLevelPromptEvidenceState;
    private long _gtsEvidenceRunGeneration;
    /// <summary>
    /// Zoom is bounded to 0.7–1.5 and moves in 0.1 steps, so about eight steps separate the minimum
    /// from the maximum.
    /// </summary>
    private const double MinUiZoom = 0.7;
    private const double MaxUiZoom = 1.5;
    private const double UiZoomStep = 0.1;

    private void ApplyDetectedInterface()
    {
        // The selection is computed from the detected interfaces, the auto-detect setting and the
        // module picked in the combo box.
        VehicleInterfaceSelection selection = _detectedInterfaces.Select(_appSettings.AutoDetectVim, SelectedVehicleInterfaceModule);
        // Comparing only module and instance id means re-selecting the same device keeps the
        // current voltage reader and last reading.
        if (selection.Module != _selectedInterface.Module || selection.InstanceId != _selectedInterface.InstanceId)
        {
            _selectedInterface = selection;
            Interlocked.Increment(ref _interfaceGeneration);
            // The reader is rebuilt for the new module, or cleared when there is none, so voltage
            // reads never target the previous device.
            _voltageReader = selection.Module is { } module ? new MongooseVoltageReader(module, null, null) : null;
            _latestVehicleVoltage = null;
            // MinValue makes the last update look infinitely old, and the indicators show
            // "Unknown" until a fresh reading arrives.
            _lastVoltageUpdateAt = DateTimeOffset.MinValue;
            UpdateVehicleStatusIndicators(null, "Unknown");
        }

        // Assigned again outside the if so the newest selection object, including its display
        // text, is stored even when module and instance are unchanged.
        _selectedInterface = selection;
        // A manual pick only matters when auto-detect is off, so the box is disabled otherwise.
        VimComboBox.IsEnabled = !_appSettings.AutoDetectVim;
        // Shows the module's friendly name, or falls back to the selection's display text when no
        // module was chosen.
        HomeInterfaceText.Text = "VIM: " + (selection.Module is { } selectedModule
            ? VehicleInterfaceDetection.DisplayName(selectedModule)
            : selection.Display);
        HomeInterfaceText.ToolTip = selection.Display + "\nSelected by MileVio for voltage reads and Smart Scan. GTS manages its own VIM selection. USB presence does not confirm a vehicle connection.";
        DetectedInterfaceSettingsText.Text = selection.Display;
    }

    private void UpdateHomeEnvironmentDisplay()
    {
        // The XAML element can still be null before the window content has loaded; in that case
        // nothing is updated.
        if (HomeGtsVersionText is null)
        {
            return;
        }

        // IsChecked is a nullable bool, so the indeterminate (null) state counts as off.
        bool simulation = SimulationModeCheckBox.IsChecked == true;
        HomeGtsVersionText.Text = simulation ? "GTS+: Simulation" : "GTS+: " + (_detectedGtsVersion.Release ?? "Not detected");
        // In simulation the simulation profile is described, but the tooltip still reports the
        // installed release and GUI versions.
        string profileDescription = GtsVersionPolicy.Describe(simulation ? GtsWorkflowProfile.Simulation : _detectedGtsVersion.Profile);
        HomeGtsVersionText.ToolTip = $"{profileDescription}\nInstalled GTS+: {_detectedGtsVersion.Release ?? "not detected"}\n{_detectedGtsVersion.Message}\nGUI: {_detectedGtsVersion.GuiVersion ?? "unknown"}; GUI server: {_detectedGtsVersion.GuiServerVersion ?? "unknown"}";
    }

    private void AutoDetectVimCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the event while saved settings are being pushed into the controls or before they
        // have been loaded, so programmatic changes neither alter nor save settings.
        if (_loadingShellState || !_shellStateLoaded)
        {
            return;
        }

        // The new flag is applied before saving, so the interface display reflects it immediately.
        _appSettings.AutoDetectVim = AutoDetectVimCheckBox.IsChecked == true;
        ApplyDetectedInterface();
        SaveShellSettings();
    }

    private void StartUpdateMonitor()
    {
        // Runs on the thread pool without being awaited; the shared cancellation token is the only
        // way to stop it.
        _ = Task.Run(() => UpdateMonitorLoopAsync(_updateMonitorCancellation.Token));
    }

    private void StartLicenseMonitor()
    {
        if (_licenseMonitorStarted)
        {
            return;
        }

        // The flag is set before the loop is queued, so a second call returns at the check above.
        _licenseMonitorStarted = true;
        _ = Task.Run(() => LicenseMonitorLoopAsync(_licenseMonitorCancellation.Token));
    }

    private async Task InitializeLicenseAsync()
    {
        try
        {
            _storedLicense = await _licenseStore.LoadAsync(default);
            // Evaluated right after loading, so the UI reflects the saved license before any
            // network refresh.
            EvaluateStoredLicense(true);
            // With no saved license there is nothing to refresh, so the server is only contacted
            // when one exists.
            if (_storedLicense != null)
            {
                await RefreshLicenseOnceAsync(false, CancellationToken.None);
            }

            // Runs on both the success and failure paths, after the license state has been
            // settled.
            ApplyLocalDevelopmentLicenseDefaults();
        }
        catch (Exception exception)
        {
            // Any exception from loading or refreshing becomes a LoadFailed snapshot whose message
            // is shown in the account UI and in the workflow log.
            _licenseSnapshot = new LicenseSnapshot(LicenseAccess.LoadFailed, null, null, null, null, null, "Saved license could not be loaded: " + exception.Message);
            RefreshAccountLicenseUi();
            AppendWorkflowLine("LICENSE", _licenseSnapshot.Message);
            ApplyLocalDevelopmentLicenseDefaults();
        }
    }

    private async Task LicenseMonitorLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first periodic refresh happens one interval after
                // start; startup relies on InitializeLicenseAsync for the immediate refresh.
                await Task.Delay(LicenseRefreshInterval, cancellationToken);
                await RefreshLicenseOnceAsync(false, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling the token during the delay or the refresh throws here, and this ends
                // the loop.
                break;
            }
        }
    }

    private async Task RequestLicenseCodeAsync()
    {
        string email = AccountEmailInput.Text.Trim();
        // The email is trimmed first, so an input of only spaces is rejected.
        if (string.IsNullOrWhiteSpace(email))
        {
            AccountStatusText.Text = "Enter the email address used to purchase MileVio.";
            return;
        }

        SetAccountButtonsEnabled(false);
        AccountStatusText.Text = "Sending sign-in code...";
        try
        {
            await _licenseClient.RequestCodeAsync(email, default);
            // The code box is cleared only when the development defaults report false; when they
            // report true, its contents are left as they are.
            if (!ApplyLocalDevelopmentLicenseDefaults())
            {
                AccountCodeInput.Clear();
            }

            AccountCodeInput.Focus();
            // Worded the same whether or not a license exists for the email.
            AccountStatusText.Text = "If that email has a license, a 6-digit code was sent.";
        }
        catch (LicenseClientException exception)
        {
            // License-client errors get formatted text plus diagnostics; any other exception only
            // shows its raw message.
            AccountStatusText.Text = FormatLicenseClientError(exception);
            AppendLicenseDiagnostics("Request Code", exception);
        }
        catch (Exception exception)
        {
            AccountStatusText.Text = "Could not request code: " + exception.Message;
        }
        finally
        {
            // Runs on every path, including errors, so the buttons are never left disabled.
            SetAccountButtonsEnabled(true);
        }
    }

    private async Task VerifyLicenseCodeAsync()
    {
        string email = AccountEmailInput.Text.Trim();
        string code = AccountCodeInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(code))
        {
            AccountStatusText.Text = "Enter your email and the 6-digit code.";
            return;
        }

        SetAccountButtonsEnabled(false);
        AccountStatusText.Text = "Verifying license...";
        try
        {
            // Ties the sign-in to this machine through its hash and device label, and reports the
            // running app version.
            LicenseSignInResult result = await _licenseClient.VerifyCodeAsync(
                email,
                code,
                LegalNotices.ComputeLocalMachineHash(),
                MachineIdentity.CreateDeviceLabel(),
                CurrentAppVersion,
                CancellationToken.None);
            await _licenseStore.SaveSignedInAsync(email, result.DeviceToken, result.LicenseToken, result.Plan, result.Status, result.ExpiresAt, default);
            // Reloaded from the store so _storedLicense holds exactly what was persisted, then
            // evaluated the same way as at startup.
            _storedLicense = await _licenseStore.LoadAsync(default);
            EvaluateStoredLicense(true);
            // The email is normalised to trimmed lower case for the log line only; the save above
            // uses the value as it was entered.
            AppendWorkflowLine("LICENSE", $"Signed in license for {email.Trim().ToLowerInvariant()} ({result.Plan}, {result.Status}).");
            // Started without awaiting, so sign-in completes and re-enables the buttons without
            // waiting for the sync; "sign-in" labels why it ran.
            _ = TrySyncModuleKnowledgeAsync("sign-in", default);
        }
        catch (LicenseClientException exception)
        {
            AccountStatusText.Text = FormatLicenseClientError(exception);
            AppendLicenseDiagnostics("Verify License", exception);
        }
        catch (Exception exception)
        {
            AccountStatusText.Text = "Could not verify code: " + exception.Message;
        }
        finally
        {
            SetAccountButtonsEnabled(true);
        }
    }
}
