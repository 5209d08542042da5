/*
 * Builds the main window's services from one shared storage configuration, binds the event lists
 * to their list boxes, and runs an ordered async startup sequence when the window loads. Click
 * handlers route scans and logins through RunAutomationRequestAsync, while pause, resume and
 * takeover act on the current workflow control, and compact-mode buttons reuse the full-mode
 * handlers. Password fields pair a masked box with a plain-text box, and the visible one holds the
 * live value. Saved workflows can be re-targeted to a loaded module inventory, and a VIN mismatch
 * before a run opens a countdown banner whose choice arrives through a TaskCompletionSource
 * completed by a button or the timer.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalmeLia.Core;
using ZalmeLia.Core.Mobile;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    private readonly VehicleInterfaceDetector _interfaceDetector = new();
    /// <summary>
    /// An initial and maximum count of 1 make this a mutual-exclusion gate, so at most one holder
    /// is inside at a time.
    /// </summary>
    private readonly SemaphoreSlim _environmentRefreshGate = new(1, 1);
    /// <summary>
    /// MinValue marks that no environment refresh has been recorded yet.
    /// </summary>
    private DateTimeOffset _environmentRefreshedAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Placeholder states shown until detection runs; the interface selection starts with no module
    /// and a detecting message.
    /// </summary>
    private GtsVersionDetection _detectedGtsVersion = GtsVersionDetection.Unknown("Checking GTS version.");
    private VehicleInterfaceDetection _detectedInterfaces = VehicleInterfaceDetection.Unknown;
    private VehicleInterfaceSelection _selectedInterface = new(null, "Detecting interface…", null);
    /// <summary>
    /// Each background monitor has its own cancellation source, so one can be stopped without
    /// cancelling the others.
    /// </summary>
    private readonly CancellationTokenSource _updateMonitorCancellation = new();
    private readonly CancellationTokenSource _licenseMonitorCancellation = new();
    private readonly LicenseTokenValidator _licenseTokenValidator = new();
    private LicenseSnapshot _licenseSnapshot = LicenseSnapshot.SignedOut;
    /// <summary>
    /// Another single-holder gate, this one for module knowledge syncs.
    /// </summary>
    private readonly SemaphoreSlim _moduleKnowledgeSyncGate = new(1, 1);
    /// <summary>
    /// Kept as a field because the same instance is handed to the composite MFA provider in the
    /// constructor.
    /// </summary>
    private readonly RelayMfaCodeProvider _relayMfaCodeProvider = new();
    private DateTimeOffset _lastRelayStatusAt = DateTimeOffset.MinValue;
    private AppSettings _appSettings = new();
    private LegalAcceptanceState _legalAcceptanceState = new();
    private List<CustomWorkflow> _customWorkflows = [];
    private CustomWorkflow _designerWorkflow = new();
    private string _designerCleanSnapshot = string.Empty;
    private readonly ObservableCollection<DesignerStepRow> _designerSteps = [];
    private readonly Dictionary<string, RadioButton> _scanCardButtons = new();
    // Module inventory loaded while the Designer module picker is open.
    private IReadOnlyList<KnownVehicleModule> _designerLoadedVehicleModules = [];
    // Re-targeting slide-out state.
    private IReadOnlyList<KnownVehicleModule> _retargetLoadedModules = [];
    /// <summary>
    /// When exactly one prefix is loaded, RetargetDone_Click stores it on the vehicle tag; with
    /// zero or several prefixes the tag gets no prefix.
    /// </summary>
    private IReadOnlyList<string> _retargetLoadedVinPrefixes = [];
    /// <summary>
    /// Selections that RetargetDone_Click puts back into the inventory step, filtered to names
    /// present in the loaded modules.
    /// </summary>
    private List<ModuleSelection> _retargetSelections = [];
    // VIN-mismatch dialog state.
    private string _mismatchDescription = string.Empty;
    /// <summary>
    /// Consulted in SimulationModeCheckBox_Changed to decide whether a change of execution mode is
    /// allowed right now.
    /// </summary>
    private readonly AutomationRequestGate _automationRequestGate = new();
    private readonly ObservableCollection<string> _workflowEvents = [];
    private readonly ObservableCollection<string> _teachingEvents = [];
    private readonly ObservableCollection<string> _developerEvents = [];
    private readonly ObservableCollection<ReportRow> _recentRuns = [];
    private readonly ObservableCollection<string> _runFiles = [];
    private readonly CancellationTokenSource _voltageMonitorCancellation = new();
    private bool _smartScanArmed = true;
    private string _inlineVehicleVin = string.Empty;
    private DateTimeOffset _lastVoltageUpdateAt = DateTimeOffset.MinValue;
    private readonly AutomationStatusPresentation _automationPresentation = new();
    /// <summary>
    /// Single-holder lock that keeps appends to the log from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _gtsLogAppendLock = new(1, 1);
    /// <summary>
    /// 1.0 is the unscaled zoom factor.
    /// </summary>
    private double _uiZoom = 1.0d;

    public MainWindow()
    {
        // Must come first, because everything below touches named controls that only exist after
        // the XAML is loaded.
        InitializeComponent();

        PublishAutomationAccessibilityState();

        // One options object feeds every store below, so they all read and write under the same
        // base directory, which is also the folder shown in DataFolderTextBox.
        _storageOptions = LocalStorageOptions.CreateDefault();
        _emailCredentialStore = new EmailCredentialStore(_storageOptions);
        _reportFileManager = new ReportFileManager(_storageOptions);
        _database = new LocalRunDatabase(_storageOptions);
        _moduleKnowledgeStore = new VehicleModuleKnowledgeStore(_storageOptions);
        _liveDataCaptureOutbox = new VehicleLiveDataCaptureOutboxStore(_storageOptions);
        _discovery = new SelrozoEnvironmentDiscovery();
        _stateDetector = new SelrozoStateDetector();
        // The engine and the developer recorder receive the same discovery and state-detector
        // instances, so both see the same environment.
        _workflowEngine = new SelrozoWorkflowEngine(
            _discovery,
            _stateDetector,
            new LocalPrototypeAutomationAdapter(),
            _reportFileManager,
            _database);
        _teachingRecorder = new TeachingRecorder(_reportFileManager, _database);
        _developerRecorder = new DeveloperRecorder(_discovery, _stateDetector, _reportFileManager);
        // The relay provider is listed before the IMAP provider, and the IMAP provider reads mail
        // through the saved email credential store.
        _gtsServerLoginAutomator = new GtsServerLoginAutomator(new CompositeMfaCodeProvider(
            _relayMfaCodeProvider,
            new ImapMfaCodeProvider(_emailCredentialStore)));
        _credentialStore = new SelrozoCredentialStore(_storageOptions);
        _licenseStore = new LicenseStore(_storageOptions);
        _licenseClient = LicenseClient.CreateDefault(CurrentProductVersion);
        _gtsScreenVoltageReader = new GtsScreenVoltageReader();

        // Binding the observable collections means that adding a line to them updates the list
        // boxes without any further code.
        EventListBox.ItemsSource = _workflowEvents;
        TeachingEventsListBox.ItemsSource = _teachingEvents;
        DeveloperEventsListBox.ItemsSource = _developerEvents;
        RunFilesListBox.ItemsSource = _runFiles;
        // The intent picker lists every TeachingIntent value and starts on Other.
        IntentComboBox.ItemsSource = Enum.GetValues<TeachingIntent>();
        IntentComboBox.SelectedItem = TeachingIntent.Other;
        DataFolderTextBox.Text = _storageOptions.BaseDirectory;

        // Sets up the initial UI state synchronously; writeEvent false keeps a log line from being
        // written during construction, and vehicle status starts as Unknown with no data.
        InitializeShell();
        UpdateAutomationTarget(writeEvent: false);
        UpdateVehicleStatusIndicators(null, "Unknown");
        UpdateDeveloperRecorderUi();

        // Startup steps run in a fixed order: storage and recovery, saved credentials and shell
        // state, legal acceptance, then voltage, license, discovery and recent runs.
        Loaded += async (_, _) =>
        {
            var startupReady = false;
            try
            {
                // The database must be initialized before interrupted runs can be reconciled.
                await _database.InitializeAsync();
                var reconciled = await _database.ReconcileInterruptedRunsAsync();
                // Pluralization example: 1 reconciled run logs "1 run", 3 logs "3 runs".
                if (reconciled > 0) AppendWorkflowLine("RECOVERY", $"Marked {reconciled} run{(reconciled == 1 ? "" : "s")} from the previous app session as Failed.");
                await _moduleKnowledgeStore.InitializeAsync();
                await _liveDataCaptureOutbox.InitializeAsync();
                await LoadSavedCredentialsAsync();
                await LoadShellStateAsync();
                // If acceptance is declined, the window closes before any monitor or license work
                // starts, and startupReady stays false.
                if (!await EnsureStartupLegalAcceptanceAsync())
                {
                    Close();
                    return;
                }
                // The voltage monitor starts as soon as acceptance passes, so it keeps running
                // even if a later step throws.
                StartVoltageMonitor();
                await InitializeLicenseAsync();
                MirrorStoredLegalAcceptances();
                await RefreshDiscoveryAsync();
                await LoadRecentRunsAsync();
                startupReady = true;
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining steps, and the failure is only logged, not
                // shown as a dialog.
                AppendWorkflowLine("ERROR", $"Startup initialization failed: {ex.Message}");
            }
            finally
            {
                // The update and license monitors start only when every startup step completed.
                if (startupReady)
                {
                    StartUpdateMonitor();
                    StartLicenseMonitor();
                }
            }
        };
    }

    private async void RefreshDiscovery_Click(object sender, RoutedEventArgs e) => await RefreshDiscoveryAsync();

    private async void LaunchServerLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // resumeOnly false starts a fresh login; ContinueLoginButton passes true to continue an
        // existing one.
        await RunAutomationRequestAsync(() => RunGtsLoginAutomationAsync(resumeOnly: false));
    }

    private async void ContinueLoginButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAutomationRequestAsync(() => RunGtsLoginAutomationAsync(resumeOnly: true));
    }

    private void SimulationModeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Assigning IsChecked below raises this handler again, and this flag makes that nested
        // call return at once.
        if (_restoringSimulationMode) return;
        var requestedValue = SimulationModeCheckBox.IsChecked == true;
        // The gate can refuse a change. For example, unchecking while a request runs resolves to
        // true, which differs from the requested false, so the box is reverted and a notice is
        // logged.
        var resolvedValue = _automationRequestGate.ResolveSimulationMode(requestedValue);
        if (resolvedValue != requestedValue)
        {
            _restoringSimulationMode = true;
            try
            {
                SimulationModeCheckBox.IsChecked = resolvedValue;
            }
            finally
            {
                _restoringSimulationMode = false;
            }
            AppendWorkflowLine("SETTINGS", "Execution mode cannot change while an automation request is pending or running. Finish or stop it first.");
            return;
        }
        // Reached only when the requested mode was accepted.
        ApplySimulationModeDemoDefaults();
        // No event line is written while shell state is being loaded.
        UpdateAutomationTarget(writeEvent: !_loadingShellState);
        UpdateHomeEnvironmentDisplay();
    }

    /// <summary>
    /// The indices must follow the combo box item order. Any unexpected index, including -1 for no
    /// selection, falls back to Public.
    /// </summary>
    private SelrozoLoginKind SelectedSelrozoLoginKind => SelrozoLoginKindComboBox.SelectedIndex switch
    {
        1 => SelrozoLoginKind.DealerSet,
        2 => SelrozoLoginKind.DealerUser1,
        _ => SelrozoLoginKind.Public
    };

    /// <summary>
    /// Index 1 selects Autel, index 2 the Mongoose-Plus MFC3; any other index, including no
    /// selection, means the standard interface, the MongoosePro MFC.
    /// </summary>
    private VehicleInterfaceModule SelectedVehicleInterfaceModule => VimComboBox.SelectedIndex switch
    {
        1 => VehicleInterfaceModule.AutelMaxiSys,
        2 => VehicleInterfaceModule.MongooseMfc3,
        _ => VehicleInterfaceModule.MongooseMfc
    };

    /// <summary>
    /// Inverse of SelectedVehicleInterfaceModule, so a saved module round-trips to the same combo
    /// index; MongooseMfc and any other value map to index 0.
    /// </summary>
    private static int VehicleInterfaceModuleComboIndex(VehicleInterfaceModule vim) => vim switch
    {
        VehicleInterfaceModule.AutelMaxiSys => 1,
        VehicleInterfaceModule.MongooseMfc3 => 2,
        _ => 0
    };

    /// <summary>
    /// Inverse of SelectedSelrozoLoginKind; Public and any other kind map to index 0.
    /// </summary>
    private static int SelrozoLoginKindComboIndex(SelrozoLoginKind kind) => kind switch
    {
        SelrozoLoginKind.DealerSet => 1,
        SelrozoLoginKind.DealerUser1 => 2,
        _ => 0
    };

    private void SelrozoLoginKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips saving while settings are being restored or before they have loaded, so that
        // setting the combo programmatically does not write back.
        if (_loadingShellState || !_shellStateLoaded) return;
        SaveShellSettings();
    }

    /// <summary>
    /// The value comes from whichever of the pair is visible, because only that box has the user's
    /// latest edits.
    /// </summary>
    private string CurrentSelrozoPassword => SelrozoPasswordReveal.Visibility == Visibility.Visible
        ? SelrozoPasswordReveal.Text
        : SelrozoPasswordBox.Password;

    private string CurrentEmailPassword => EmailPasswordReveal.Visibility == Visibility.Visible
        ? EmailPasswordReveal.Text
        : EmailPasswordBox.Password;

    private void SelrozoPasswordEye_Click(object sender, RoutedEventArgs e) =>
        TogglePasswordReveal(SelrozoPasswordBox, SelrozoPasswordReveal, SelrozoPasswordEye);

    private void EmailPasswordEye_Click(object sender, RoutedEventArgs e) =>
        TogglePasswordReveal(EmailPasswordBox, EmailPasswordReveal, EmailPasswordEye);

    // Toggles one password field between its masked PasswordBox and its plain-text
    // reveal TextBox. The typed value is always owned by exactly one box at a time.
    private static void TogglePasswordReveal(PasswordBox box, TextBox reveal, Button eye)
    {
        if (reveal.Visibility == Visibility.Visible)
        {
            // Copies the plain text back before hiding it, so edits made while revealed are not
            // lost.
            box.Password = reveal.Text;
            reveal.Visibility = Visibility.Collapsed;
            box.Visibility = Visibility.Visible;
            eye.ToolTip = "Show password";
            box.Focus();
        }
        else
        {
            // Copies in the other direction for the same reason.
            reveal.Text = box.Password;
            box.Visibility = Visibility.Collapsed;
            reveal.Visibility = Visibility.Visible;
            eye.ToolTip = "Hide password";
            reveal.Focus();
            // Places the caret after the last character so typing continues at the end.
            reveal.CaretIndex = reveal.Text.Length;
        }
    }

    // Loads a value into a password field, always leaving it in the masked state.
    private static void SetPasswordFieldHidden(PasswordBox box, TextBox reveal, Button eye, string value)
    {
        // Both boxes receive the value, so whichever is shown later already holds it.
        box.Password = value;
        reveal.Text = value;
        reveal.Visibility = Visibility.Collapsed;
        box.Visibility = Visibility.Visible;
        eye.ToolTip = "Show password";
    }

    private async void SaveCredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var loginKind = SelectedSelrozoLoginKind;
            // The username is trimmed and the password is passed as typed.
            await _credentialStore.SaveAsync(SelrozoUsernameTextBox.Text.Trim(), CurrentSelrozoPassword, loginKind);
            CredentialStatusText.Text = $"OEM credentials saved for {SelrozoUsernameTextBox.Text.Trim()} ({SelrozoLoginKindInfo.DisplayName(loginKind)}). MFA can still be entered manually in the browser.";
            AppendWorkflowLine("CREDENTIALS", $"OEM credentials saved locally with Windows user protection ({SelrozoLoginKindInfo.DisplayName(loginKind)}).");
        }
        catch (Exception ex)
        {
            // On failure, only the status text and the log change.
            CredentialStatusText.Text = ex.Message;
            AppendWorkflowLine("ERROR", ex.Message);
        }
    }

    private async void ClearCredentialsButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the stored credentials first, then resets the fields, and index 0 selects Public.
        await _credentialStore.ClearAsync();
        SelrozoUsernameTextBox.Clear();
        SetPasswordFieldHidden(SelrozoPasswordBox, SelrozoPasswordReveal, SelrozoPasswordEye, string.Empty);
        SelrozoLoginKindComboBox.SelectedIndex = 0;
        CredentialStatusText.Text = "Saved OEM credentials cleared.";
        AppendWorkflowLine("CREDENTIALS", "Saved OEM credentials cleared.");
    }

    private void StopServerLoginButton_Click(object sender, RoutedEventArgs e) => StopAutomationRequest();

    private async void InspectionScanButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAutomationRequestAsync(() => StartWorkflowAsync(ScanWorkflowKind.Inspection));
    }

    private async void CompletionScanButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAutomationRequestAsync(() => StartWorkflowAsync(ScanWorkflowKind.Completion));
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        // With no active workflow control, the call is skipped, but the request is still logged
        // and Resume is enabled.
        _workflowControl?.RequestPause("Paused by user.");
        AppendWorkflowLine("USER", "Pause requested.");
        // The full and compact Resume buttons are updated together so both modes agree.
        ResumeButton.IsEnabled = true;
        CompactResumeButton.IsEnabled = true;
    }

    private void ResumeButton_Click(object sender, RoutedEventArgs e)
    {
        _workflowControl?.Resume();
        AppendWorkflowLine("USER", "Resume requested.");
        ResumeButton.IsEnabled = false;
        CompactResumeButton.IsEnabled = false;
    }

    private void ManualTakeoverButton_Click(object sender, RoutedEventArgs e)
    {
        _workflowControl?.RequestManualTakeover("Manual takeover requested by user.");
        AppendWorkflowLine("USER", "Manual takeover requested. Resume when the diagnostic workflow is back in a known state.");
        ResumeButton.IsEnabled = true;
        CompactResumeButton.IsEnabled = true;
    }

    private void CompactExpandButton_Click(object sender, RoutedEventArgs e) => ExpandToFullMode();

    private void CompactStopButton_Click(object sender, RoutedEventArgs e) => StopAutomationRequest();

    /// <summary>
    /// The compact buttons forward to the full-mode handlers, so both modes share one behavior.
    /// </summary>
    private void CompactPauseButton_Click(object sender, RoutedEventArgs e) => PauseButton_Click(sender, e);

    private void CompactResumeButton_Click(object sender, RoutedEventArgs e) => ResumeButton_Click(sender, e);

    private void CompactDeveloperToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _compactDeveloperPanelOpen = !_compactDeveloperPanelOpen;
        UpdateDeveloperRecorderUi();
    }

    private async void CompactDeveloperStartStopButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // One button toggles between starting and stopping a recording, based on whether one
            // is active.
            if (IsDeveloperRecordingActive()) await StopDeveloperRecordingAsync();
            else await StartDeveloperRecordingAsync();
        }
        catch (Exception ex)
        {
            CompactDeveloperStatusText.Text = ex.Message;
            AppendDeveloperLine("ERROR", ex.Message);
            UpdateDeveloperRecorderUi();
        }
    }

    private async void CompactDeveloperCaptureButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while a capture is in progress so that a second click cannot start an
        // overlapping capture; the finally block refreshes the recorder UI on success and on
        // failure.
        CompactDeveloperCaptureButton.IsEnabled = false;
        try
        {
            var capture = await CaptureDeveloperRecordingAsync(
                CompactDeveloperLabelTextBox.Text,
                CompactDeveloperNoteTextBox.Text,
                CapturePhaseFromComboBox(CompactDeveloperCapturePhaseComboBox));
            CompactDeveloperLabelTextBox.Clear();
            CompactDeveloperNoteTextBox.Clear();
            // The total falls back to 0 when there is no current session.
            _compactDeveloperStatusOverride = $"Captured {DeveloperCapturePhaseInfo.DisplayName(capture.CapturePhase)}: {capture.State} ({_developerRecorder.CurrentSession?.Events.Count ?? 0} total).";
            CompactDeveloperStatusText.Text = _compactDeveloperStatusOverride;
        }
        catch (Exception ex)
        {
            CompactDeveloperStatusText.Text = ex.Message;
            AppendDeveloperLine("ERROR", ex.Message);
        }
        finally
        {
            UpdateDeveloperRecorderUi();
        }
    }

    private void CompactShell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click expands the window, and this is checked before any drag is attempted.
        if (e.ClickCount >= 2)
        {
            ExpandToFullMode();
            return;
        }

        // Presses on interactive compact controls are left alone so they are not turned into
        // window drags.
        if (IsInteractiveCompactSource(e.OriginalSource))
            return;
        // WPF's DragMove throws when the left button is no longer pressed, and that exception is
        // swallowed here.
        try { DragMove(); } catch { }
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder if it is missing so that Explorer has a directory to open; an
        // existing folder is left as is.
        Directory.CreateDirectory(_storageOptions.BaseDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", _storageOptions.BaseDirectory) { UseShellExecute = true });
    }

    private async Task LoadSavedCredentialsAsync()
    {
        try
        {
            var saved = await _credentialStore.LoadAsync();
            // With nothing saved, only the status text changes and the fields keep their current
            // values.
            if (saved is null)
            {
                CredentialStatusText.Text = "No saved OEM credentials loaded.";
                return;
            }

            SelrozoUsernameTextBox.Text = saved.Username;
            SetPasswordFieldHidden(SelrozoPasswordBox, SelrozoPasswordReveal, SelrozoPasswordEye, saved.Password);
            // Restores the combo through the same index mapping that SelectedSelrozoLoginKind
            // reads.
            SelrozoLoginKindComboBox.SelectedIndex = SelrozoLoginKindComboIndex(saved.LoginKind);
            CredentialStatusText.Text = $"Loaded saved OEM credentials for {saved.Username} ({SelrozoLoginKindInfo.DisplayName(saved.LoginKind)}).";
        }
        catch (Exception ex)
        {
            CredentialStatusText.Text = $"Saved credentials could not be loaded: {ex.Message}";
            AppendWorkflowLine("ERROR", $"Saved credentials could not be loaded: {ex.Message}");
        }
    }

    // ── Workflow Designer: re-targeting and VIN mismatch ──────────────────────────

    private async void RetargetDone_Click(object sender, RoutedEventArgs e)
    {
        // If either the workflow or the chosen vehicle is missing, the handler returns without
        // saving, and the slide-out stays open.
        var workflow = _retargetWorkflow;
        var tag = SelectedRetargetVehicle();
        if (workflow is null || tag is null) return;
        workflow.VehicleTag = new WorkflowVehicleTag
        {
            Year = tag.Value.Year,
            Make = tag.Value.Make,
            Model = tag.Value.Model,
            // Preserve a reload's own VIN-range intent for single-line inventories;
            // family loads still cannot silently collapse to A-Z.
            VinPrefix = _retargetLoadedVinPrefixes.Count == 1 ? _retargetLoadedVinPrefixes[0] : null
        };
        // Conservative add-only re-target: the loaded module inventory can ADD modules
        // but never REMOVES modules of a prior vehicle (that would silently delete user
        // selections). So: add newly discovered modules; drop prior MODULE selections
        // only when none of them are still present; never touch universal controller
        // selections.
        var knownNames = _retargetLoadedModules.Select(module => module.Name).ToList();
        // _retargetModuleStep is the inventory row; any other inventory step stays
        // conservative so an empty result can't wipe it.
        foreach (var moduleStep in workflow.Steps.Where(step => step.Kind == WorkflowStepKind.ModuleLiveData))
        {
            // For the inventory step, every non-universal selection is replaced by the re-target
            // selections whose names appear in the loaded inventory, compared case-insensitively.
            // For example, with inventory ABS and PCM, a selection named "abs" is kept and one
            // named "BCM" is dropped.
            if (ReferenceEquals(moduleStep, _retargetModuleStep))
            {
                moduleStep.Modules.RemoveAll(selection => !selection.IsUniversal);
                moduleStep.Modules.AddRange(_retargetSelections.Where(selection =>
                    knownNames.Any(name => string.Equals(name, selection.ModuleName, StringComparison.OrdinalIgnoreCase))));
            }
            else
            {
                // For other module steps, a non-universal selection is removed only when the
                // inventory is non-empty and its name matches none of the loaded modules; an empty
                // inventory removes nothing.
                moduleStep.Modules.RemoveAll(selection =>
                    knownNames.Count > 0 && !selection.IsUniversal && knownNames.All(name =>
                        !string.Equals(name, selection.ModuleName, StringComparison.OrdinalIgnoreCase)));
            }
        }
        // The description is taken before the tag may be cleared, so the log can still name the
        // target.
        var retargetDescription = workflow.VehicleTag.Describe();
        // A workflow left with no vehicle-specific modules loses its tag and becomes portable.
        if (!workflow.HasVehicleSpecificModules()) workflow.VehicleTag = null;
        try
        {
            // Saves the workflow and then reloads every workflow, so the home cards and designer
            // reflect what was actually stored.
            await _customWorkflowStore.SaveAsync(workflow);
            var reloaded = await _customWorkflowStore.LoadAllAsync();
            _customWorkflows = reloaded;
            BuildHomeCustomCards();
            // The designer is resynced only when it is editing this same workflow, and it keeps
            // its current copy if the reload does not contain it.
            if (_designerWorkflow.Id == workflow.Id)
            {
                _designerWorkflow = reloaded.FirstOrDefault(candidate => candidate.Id == workflow.Id) ?? _designerWorkflow;
                SyncDesignerFromWorkflow();
            }
            AppendWorkflowLine("SCAN", workflow.VehicleTag is null
                ? $"Workflow '{workflow.Name}' now has only portable universal controller selections; the active runtime inventory determines availability."
                : $"Workflow '{workflow.Name}' retargeted to {retargetDescription}.");
        }
        catch (Exception ex)
        {
            AppendWorkflowLine("ERROR", $"Could not save the retargeted workflow: {ex.Message}");
        }
        // The slide-out closes even when saving failed.
        CloseRetargetSlideOut();
        UpdateExecuteState();
    }

    // Pre-execute VIN mismatch check. Returns true when the run should proceed
    // against the armed saved workflow immediately, false otherwise.
    private async Task<bool> ConfirmVehicleMatchBeforeRunAsync(CustomWorkflow workflow, bool fromSmartScan)
    {
        var tag = workflow.VehicleTag;
        // A workflow with no vehicle tag always proceeds.
        if (tag is null) return true;
        // The shown VIN is used only when it is exactly 17 characters long; otherwise it counts as
        // no VIN.
        var vin = VinText.Text is { Length: 17 } shownVin ? shownVin : null;
        var vehicle = VehicleSnapshot.Empty with { Vin = vin };
        // The run proceeds without a prompt when the tag has no prefix, when no usable VIN is
        // shown, or when the tag matches.
        if (string.IsNullOrWhiteSpace(tag.VinPrefix) || vin is null || tag.MatchesVehicle(vehicle)) return true;

        _mismatchDescription = $"Armed workflow '{workflow.Name}' is set for {tag.Describe()}, but the connected vehicle's VIN ({vin}) doesn't match.";
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the button or timer handler that completes the result.
        _mismatchChoice = new TaskCompletionSource<MismatchChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each tick subtracts one second. With a start of N, the first N-1 ticks refresh the text
        // and the Nth resolves RunNow, so running is the default when no choice is made.
        _mismatchSecondsRemaining = MismatchCountdownSeconds;
        UpdateMismatchBannerText();
        MismatchBanner.Visibility = Visibility.Visible;
        _mismatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // TrySetResult lets the first choice win; a tick or click that arrives after a result is
        // set does nothing.
        _mismatchTimer.Tick += (_, _) =>
        {
            _mismatchSecondsRemaining--;
            if (_mismatchSecondsRemaining <= 0)
                _mismatchChoice?.TrySetResult(MismatchChoice.RunNow);
            else
                UpdateMismatchBannerText();
        };
        _mismatchTimer.Start();
        var choice = await _mismatchChoice.Task;
        // After the choice arrives, the timer is stopped and the fields are cleared, so later
        // clicks find no pending choice.
        _mismatchTimer.Stop();
        _mismatchTimer = null;
        _mismatchChoice = null;
        MismatchBanner.Visibility = Visibility.Collapsed;
        switch (choice)
        {
            case MismatchChoice.RunNow:
                AppendWorkflowLine("SCAN", "Vehicle mismatch acknowledged - running anyway; the active executor will report unmatched controller selections explicitly.");
                return true;
            case MismatchChoice.Retarget:
                // Re-targeting opens the slide-out and this run does not go ahead.
                await OpenRetargetSlideOutAsync(workflow, "Cancel");
                return false;
            // Cancel and any other value stop the run, and the log says whether it came from Smart
            // Scan.
            default:
                AppendWorkflowLine("SCAN", fromSmartScan
                    ? "Smart Scan run cancelled at the vehicle mismatch prompt."
                    : "Run cancelled at the vehicle mismatch prompt.");
                return false;
        }
    }

    private void UpdateMismatchBannerText()
    {
        // Rebuilt on each tick so the remaining seconds stay current.
        MismatchBannerText.Text = $"{_mismatchDescription} Running in {_mismatchSecondsRemaining}s unless you choose otherwise.";
    }

    private void MismatchRunNow_Click(object sender, RoutedEventArgs e)
    {
        // The null check makes clicks do nothing when no mismatch prompt is pending.
        _mismatchChoice?.TrySetResult(MismatchChoice.RunNow);
    }

    private void MismatchRetarget_Click(object sender, RoutedEventArgs e)
    {
        _mismatchChoice?.TrySetResult(MismatchChoice.Retarget);
    }

    private void MismatchCancel_Click(object sender, RoutedEventArgs e)
    {
        _mismatchChoice?.TrySetResult(MismatchChoice.Cancel);
    }
}
