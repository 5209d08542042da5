/*
 * Manages the main window's shell: it saves settings, fits the window to the screen, switches
 * pages and builds the Home page's scan cards. It also runs whichever scan card is armed. Checking
 * a card sets the shared _armedScan, saves settings and refreshes the Execute button. Pressing
 * Execute sends ExecuteArmedScanCoreAsync through RunAutomationRequestAsync, and
 * _automationRequestGate lets only one request run at a time. The core checks the preview policy,
 * then licensing, then stop-request checkpoints, before choosing an automation by card kind.
 * StopAutomationRequest flags the gate and cancels the running token sources, and both the button
 * state and Smart Scan disarming read that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using QRCoder;
using ZalmeLia.Core;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies every shell checkbox and selection into _appSettings and saves it. It is async void,
    /// so no caller waits for the save to finish.
    /// </summary>
    private async void SaveShellSettings()
    {
        // Restoring controls from saved state raises their change handlers. Returning here keeps a
        // half-restored UI from being written back over the stored settings.
        if (_loadingShellState) return;
        // Always saved as false, whatever SmartScanToggle shows.
        _appSettings.SmartScanEnabled = false;
        _appSettings.CdpLoginEnabled = CdpLoginCheckBox.IsChecked == true;
        _appSettings.RemoteControlEnabled = RemoteControlCheckBox.IsChecked == true;
        _appSettings.DeveloperToolsEnabled = DeveloperToolsCheckBox.IsChecked == true;
        _appSettings.NotifyOnScanComplete = NotifyCompleteCheckBox.IsChecked == true;
        _appSettings.NotifyOnScanFailure = NotifyFailureCheckBox.IsChecked == true;
        _appSettings.NotifyOnLowVoltage = NotifyVoltageCheckBox.IsChecked == true;
        _appSettings.ContributeLiveData = ContributeLiveDataCheckBox.IsChecked == true;
        _appSettings.Vim = SelectedVehicleInterfaceModule;
        _appSettings.AutoDetectVim = AutoDetectVimCheckBox.IsChecked == true;
        // The armed card's Id is kept only when the policy allows it for this card. Otherwise it
        // is cleared to null, and a null _armedScan also gives null.
        _appSettings.ArmedScanId = VehicleExplorationPreviewPolicy.CanPersistOrRestoreArmedTarget(
            _armedScan?.Kind == ScanCardKind.VehicleExplorationPreview)
            ? _armedScan?.Id
            : null;
        _appSettings.UiZoom = _uiZoom;
        _appSettings.LoginKind = SelectedSelrozoLoginKind;
        // Catching here logs save failures instead of letting them escape an async void method,
        // where they would reach the dispatcher unhandled.
        try { await _appSettingsStore.SaveAsync(_appSettings); }
        catch (Exception ex) { AppendWorkflowLine("SETTINGS", $"Could not save app settings: {ex.Message}"); }
    }

    /// <summary>
    /// Shrinks the window to fit the monitor work area, then centers it. Example: in a 1366x728
    /// work area at (0,0), a 1400x700 window becomes 1366 wide, with Left = 0 and Top = (728 - 700)
    /// / 2 = 14.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        Rect workArea = SystemParameters.WorkArea;
        // Minimums are lowered first so they cannot push the clamped Width and Height back past
        // the work area.
        MinWidth = Math.Min(MinWidth, workArea.Width);
        MinHeight = Math.Min(MinHeight, workArea.Height);
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        // Math.Max(0, ...) keeps the window from starting above or left of the work area when it
        // already fills it.
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    private void NavButton_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before these page fields are assigned.
        // Returning early avoids touching null pages.
        if (HomePage is null || AccountPage is null) return;
        // Maps the checked nav button to its page. Any sender that is not one of these buttons
        // falls back to HomePage.
        UIElement page = sender is RadioButton radio && radio == NavWorkflowDesignerButton ? DesignerPage
            : sender is RadioButton workflows && workflows == NavWorkflowsButton ? WorkflowsPage
            : sender is RadioButton reports && reports == NavReportsButton ? ReportsPage
            : sender is RadioButton settings && settings == NavSettingsButton ? SettingsPage
            : sender is RadioButton dev && dev == NavDeveloperButton ? DeveloperPage
            : sender is RadioButton account && account == NavAccountButton ? AccountPage
            : HomePage;
        ShowPage(page);
    }

    private void ShowPage(UIElement page)
    {
        // Collapses every page except the target, so at most one page is visible. A page missing
        // from this array would never be shown or hidden here.
        foreach (UIElement child in new UIElement[] { HomePage, DesignerPage, WorkflowsPage, ReportsPage, SettingsPage, DeveloperPage, AccountPage })
            child.Visibility = child == page ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Navigation works by checking the nav radio button, which raises NavButton_Checked and
    /// ShowPage. This keeps the highlighted button and the visible page in step.
    /// </summary>
    private void TopBarSettingsButton_Click(object sender, RoutedEventArgs e) => NavSettingsButton.IsChecked = true;

    private void NavigateToWorkflowsPage() => NavWorkflowsButton.IsChecked = true;

    private void OpenDesignerPage() => NavWorkflowDesignerButton.IsChecked = true;

    /// <summary>
    /// Rebuilds the default cards from scratch. _scanCardButtons is cleared too, because
    /// CreateScanCard registers each new card by Id.
    /// </summary>
    private void BuildScanCards()
    {
        HomeScanCardsPanel.Children.Clear();
        _scanCardButtons.Clear();
        foreach (ScanCardInfo scan in DefaultScanCards)
            HomeScanCardsPanel.Children.Add(CreateScanCard(scan));
    }

    /// <summary>
    /// Builds the Home page's custom-workflow region: every workflow that's pinned to Home
    /// (PinnedToHome == true) comes first, followed by a dashed "+ Add Custom Workflow" drop-in
    /// card, which just switches to the Designer page with a fresh blank workflow.
    /// </summary>
    private void BuildHomeCustomCards()
    {
        HomeCustomCardsPanel.Children.Clear();
        List<CustomWorkflow> pinned = _customWorkflows.Where(w => w.PinnedToHome).ToList();
        // Shows only the first three pinned workflows unless the user expanded the list.
        IEnumerable<CustomWorkflow> visible = _showAllHomeCustomWorkflows ? pinned : pinned.Take(3);
        foreach (CustomWorkflow workflow in visible)
        {
            // Custom card Ids use the prefix "custom:" plus the workflow Id. The description is
            // pluralised: 1 step gives "1 step - custom workflow." and 4 give "4 steps - custom
            // workflow."
            ScanCardInfo info = new($"custom:{workflow.Id}", workflow.Name,
                $"{workflow.Steps.Count} step{(workflow.Steps.Count == 1 ? "" : "s")} - custom workflow.", "\uE9E9", ScanCardKind.Custom, workflow);
            RadioButton card = CreateScanCard(info);
            // The vehicle line must be added before AttachCardEditButton. That method wraps the
            // content in a Grid, after which this StackPanel pattern would no longer match.
            if (workflow.VehicleTag is not null && card.Content is StackPanel cardStack)
            {
                cardStack.Children.Add(new TextBlock
                {
                    Text = $"Set for {workflow.VehicleTag.Describe()}",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("AccentTextBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            AttachCardEditButton(card, workflow);
            HomeCustomCardsPanel.Children.Add(card);
        }

        // The dashed add card always comes after the pinned cards, even when nothing is pinned.
        Button addCard = new() { Style = (Style)FindResource("DashedCard"), Width = 172, MinHeight = 168 };
        addCard.Content = BuildDashedCardContent("\uE710", "Add Custom Workflow");
        addCard.Click += (_, _) =>
        {
            NewDesignerWorkflow();
            OpenDesignerPage();
            DesignerStatusText.Text = "Create a workflow, save it, then turn on 'Show on Home page' to pin it.";
        };
        HomeCustomCardsPanel.Children.Add(addCard);

        // Passes the full pinned count, not the number shown, so the button can report how many
        // are hidden.
        UpdateHomeCustomShowMoreButton(pinned.Count);
    }

    private void UpdateHomeCustomShowMoreButton(int pinnedWorkflowCount)
    {
        // Returns quietly if the button has not been created yet.
        if (HomeCustomShowMoreButton is null)
        {
            return;
        }

        // With three or fewer pinned workflows nothing is hidden. The show-all flag is reset so a
        // later fourth pin starts collapsed.
        if (pinnedWorkflowCount <= 3)
        {
            _showAllHomeCustomWorkflows = false;
            HomeCustomShowMoreButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Example: 5 pinned gives hiddenCount 2 and "Show 2 more workflows", while 4 pinned gives
        // "Show 1 more workflow".
        int hiddenCount = pinnedWorkflowCount - 3;
        HomeCustomShowMoreButton.Content = _showAllHomeCustomWorkflows
            ? "Show fewer workflows"
            : $"Show {hiddenCount} more workflow{(hiddenCount == 1 ? "" : "s")}";
        HomeCustomShowMoreButton.Visibility = Visibility.Visible;
    }

    private void HomeCustomShowMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips the expanded state and rebuilds every custom card. The rebuild also refreshes this
        // button's label.
        _showAllHomeCustomWorkflows = !_showAllHomeCustomWorkflows;
        BuildHomeCustomCards();
    }

    private RadioButton CreateScanCard(ScanCardInfo info)
    {
        // Using RadioButton (with a shared group) makes the cards selectable: only one is "checked" at a time,
        // and the checked state is drawn by the ScanCard style.
        RadioButton card = new() { Style = (Style)FindResource("ScanCard"), GroupName = "ScanCards" };
        // Only Placeholder cards get the "Coming soon" badge.
        card.Content = BuildCardContent(info.Glyph, info.Name, info.Description, info.Kind == ScanCardKind.Placeholder ? "Coming soon" : null);
        // Checking a card arms it, saves settings unless state is loading, and re-evaluates
        // whether Execute can be pressed.
        card.Checked += (_, _) =>
        {
            _armedScan = info;
            if (!_loadingShellState)
                SaveShellSettings();
            UpdateExecuteState();
        };
        // Registered by Id. A later card with the same Id replaces the earlier entry.
        _scanCardButtons[info.Id] = card;
        return card;
    }

    /// <summary>
    /// Overlays a small pencil "edit" button onto a custom-workflow scan card's top-right
    /// corner. Lighting up / highlighting just that small button on hover, separate from
    /// clicking the card body.
    /// </summary>
    private void AttachCardEditButton(RadioButton card, CustomWorkflow workflow)
    {
        // The whole card is one big RadioButton, so on hover WPF paints that button's full-size
        // MouseOver overlay no matter how small the 'pencil' child button is. Move the pencil
        // to the card's own Grid level, above the overlay, instead.
        UIElement cardContent = (UIElement)card.Content!;
        // A WPF element can have only one logical parent. The content is detached first so adding
        // it to the Grid does not throw.
        card.Content = null;

        Grid overlay = new();
        overlay.Children.Add(cardContent);

        Button editButton = new()
        {
            Style = (Style)FindResource("IconButton"),
            Content = "\uE70F",    // pencil
            ToolTip = $"Edit '{workflow.Name}'",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -6, 0),
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // With RenderTransformOrigin at the center, the scale grows the pencil around its middle
        // rather than its top-left.
        ScaleTransform editScale = new(1, 1);
        editButton.RenderTransform = editScale;
        editButton.MouseEnter += (_, _) => AnimateEditButtonScale(editScale, 1.3);
        editButton.MouseLeave += (_, _) => AnimateEditButtonScale(editScale, 1);
        // The pencil opens the designer for this workflow without checking, and so without arming,
        // the card.
        editButton.Click += async (_, _) => await OpenWorkflowInDesignerAsync(workflow);

        overlay.Children.Add(editButton);
        card.Content = overlay;
    }

    private static void AnimateEditButtonScale(ScaleTransform scale, double target)
    {
        // With only a To value, the animation starts from the current scale. A quick hover in and
        // out therefore reverses smoothly instead of jumping.
        DoubleAnimation animation = new(target, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // One animation instance drives both axes, so the pencil scales uniformly.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    /// <summary>
    /// Loads the workflow under the "Editing" label and switches to the Designer page.
    /// </summary>
    private async Task OpenWorkflowInDesignerAsync(CustomWorkflow workflow)
        => await LoadWorkflowIntoDesignerAsync(workflow, "Editing", openDesignerPage: true);

    private UIElement BuildCardContent(string glyph, string title, string description, string? badge)
    {
        StackPanel stack = new();
        Border iconBubble = new()
        {
            Width = 38, Height = 38,
            CornerRadius = new CornerRadius(9),
            Background = (Brush)FindResource("AccentSoftBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = (Brush)FindResource("AccentTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        stack.Children.Add(iconBubble);
        stack.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextPrimaryBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 11, 0, 4) });
        stack.Children.Add(new TextBlock { Text = description, FontSize = 11, Foreground = (Brush)FindResource("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap });
        // The badge line is added only when a badge is given, which BuildCardContent's callers
        // here do only for Placeholder cards.
        if (badge is not null)
            stack.Children.Add(new TextBlock { Text = badge, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("WarningBrush"), Margin = new Thickness(0, 7, 0, 0) });
        return stack;
    }

    private UIElement BuildDashedCardContent(string glyph, string label)
    {
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 17,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // MaxWidth keeps the label wrapping inside the 172-wide dashed card.
        stack.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = (Brush)FindResource("TextSecondaryBrush"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 130, Margin = new Thickness(0, 8, 0, 0) });
        return stack;
    }

    private void SmartScanToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Skips changes made in code, which set _updatingSmartScanChecks around their own
        // toggling.
        if (_updatingSmartScanChecks) return;
        UpdateSmartScanMonitor();
        UpdateExecuteState();
        // Settings are not saved while simulation mode is checked.
        if (SimulationModeCheckBox.IsChecked != true)
        {
            SaveShellSettings();
        }
    }

    private async void ExecuteScanButton_Click(object sender, RoutedEventArgs e)
    {
        // The manual path passes fromSmartScan false, so none of the Smart Scan re-arm branches in
        // the core apply.
        await ExecuteArmedScanAsync(fromSmartScan: false);
    }

    private void DisarmSmartScanAfterAutomation()
    {
        // Another automation is still running, so Smart Scan stays armed for now.
        if (IsAnyAutomationRunning())
        {
            return;
        }

        // During the simulation demo, the toggle only shows Smart Scan on. The remembered
        // pre-simulation setting is cleared instead of unchecking the toggle.
        if (_smartScanSimulationVisualOverride)
        {
            _smartScanUserSettingBeforeSimulation = false;
            return;
        }

        if (SmartScanToggle?.IsChecked == true)
        {
            SmartScanToggle.IsChecked = false;
            SmartScanStatusText.Text = "Smart Scan turned off after the run - arm it again for the next vehicle.";
            AppendWorkflowLine("SMART", "Smart Scan disarmed automatically after the automation run.");
        }
    }

    private void UpdateExecuteState()
    {
        if (ExecuteScanButton is null)
            return;

        // The simulation visual override counts as off, so the demo does not block Execute.
        bool smartScanOn = SmartScanToggle.IsChecked == true && !_smartScanSimulationVisualOverride;
        if (_armedScan?.Kind == ScanCardKind.VehicleExplorationPreview)
        {
            // Smart Scan is passed as false here, so a preview's button state ignores the Smart
            // Scan toggle. The core evaluates again with the real trigger.
            VehicleExplorationPreviewDecision decision =
                VehicleExplorationPreviewPolicy.Evaluate(SimulationModeCheckBox.IsChecked == true, false);
            ExecuteScanButton.IsEnabled = decision.CanExecute && !IsAnyAutomationRunning() && !_automationRequestGate.IsActive;
            ArmedScanText.Text = decision.CanExecute
                ? "Vehicle Exploration Preview armed - press Execute to build the synthetic report."
                : decision.Message;
            UpdateArmedVehicleUi();
            return;
        }

        // Outside preview, Execute needs an armed card, Smart Scan off, no automation running and
        // an idle gate.
        ExecuteScanButton.IsEnabled = _armedScan is not null && !smartScanOn && !IsAnyAutomationRunning() && !_automationRequestGate.IsActive;
        // Text is chosen in this order: nothing armed, the demo override, Smart Scan on, then
        // manual Execute.
        ArmedScanText.Text = _armedScan is null
            ? "No scan armed. Select a scan type below."
            : _smartScanSimulationVisualOverride
                ? $"{_armedScan.Name} armed - Smart Scan is shown on for the demo."
                : smartScanOn
                    ? $"{_armedScan.Name} armed - runs automatically when a vehicle is detected."
                    : $"{_armedScan.Name} armed - press Execute to run.";
        UpdateArmedVehicleUi();
    }

    private async Task ExecuteArmedScanAsync(bool fromSmartScan, string? runVinCandidate = null)
    {
        // Every execute path goes through the gate, so a manual click and a Smart Scan trigger
        // cannot both start.
        await RunAutomationRequestAsync(() => ExecuteArmedScanCoreAsync(fromSmartScan, runVinCandidate));
    }

    private async Task RunAutomationRequestAsync(Func<Task> request)
    {
        try
        {
            // A false result means another request already holds the gate, and it is only logged
            // below. The simulation flag is passed through to the gate.
            bool started = await _automationRequestGate.TryRunAsync(async () =>
            {
                // Runs once the gate is active, so Stop lights up and the start controls grey out
                // for the whole request.
                UpdateAutomationRequestButtons();
                try
                {
                    await request();
                }
                catch (OperationCanceledException) when (_automationRequestGate.IsStopRequested)
                {
                    AppendWorkflowLine("SCAN", "Automation request stopped. Press Execute again to start a new request.");
                    await AppendGtsLoginLogAsync(new { Event = "automation-request-stopped", Timestamp = DateTimeOffset.Now });
                }
                finally
                {
                    // A stopped run disarms Smart Scan so it does not retrigger straight away.
                    if (_automationRequestGate.IsStopRequested)
                        DisarmSmartScanAfterAutomation();
                }
            }, SimulationModeCheckBox.IsChecked == true);
            if (!started)
            {
                AppendWorkflowLine("SCAN", "An automation request is already being checked or running. Ignoring the competing request.");
                await AppendGtsLoginLogAsync(new { Event = "competing-automation-request-ignored", Timestamp = DateTimeOffset.Now });
            }
        }
        finally
        {
            // Runs even if the request threw, so the controls come back once the gate is released.
            UpdateAutomationRequestButtons();
        }
    }

    private void UpdateAutomationRequestButtons()
    {
        // Stop is offered only while something is busy and Stop has not been pressed yet. After
        // one press it stays disabled until the request ends.
        bool unavailable = _automationRequestGate.IsActive || IsAnyAutomationRunning();
        bool stopAvailable = unavailable && !_automationRequestGate.IsStopRequested;
        SimulationModeCheckBox.IsEnabled = !unavailable;
        LaunchServerLoginButton.IsEnabled = !unavailable;
        ContinueLoginButton.IsEnabled = !unavailable;
        InspectionScanButton.IsEnabled = !unavailable;
        CompletionScanButton.IsEnabled = !unavailable;
        StopServerLoginButton.IsEnabled = stopAvailable;
        CompactStopButton.IsEnabled = stopAvailable;
        PublishAutomationAccessibilityState();
        UpdateExecuteState();
    }

    /// <summary>
    /// Flags the gate first, then cancels each running token source. Null sources are skipped. The
    /// stop buttons are disabled at once rather than on the next refresh.
    /// </summary>
    private void StopAutomationRequest()
    {
        _automationRequestGate.RequestStop();
        _gtsLoginCancellation?.Cancel();
        _workflowCancellation?.Cancel();
        _vehicleExplorationPreviewCancellation?.Cancel();
        AppendWorkflowLine("DIAG", "Stop requested for automation, including any pending start.");
        StopServerLoginButton.IsEnabled = false;
        CompactStopButton.IsEnabled = false;
    }

    private void CheckAutomationRequestCanStart()
    {
        // A checkpoint that ends the request if Stop was pressed while an earlier step was
        // awaiting.
        _automationRequestGate.ThrowIfStopRequested();
    }

    /// <summary>
    /// Checks run in this order before anything starts: an armed card, nothing already running, the
    /// preview policy, custom-workflow licensing, then the standard license.
    /// </summary>
    private async Task ExecuteArmedScanCoreAsync(bool fromSmartScan, string? runVinCandidate)
    {
        if (_armedScan is not { } scan)
        {
            ArmedScanText.Text = "No scan armed. Select a scan type below.";
            return;
        }

        // Checked again inside the gate, because automation can also be started outside this
        // request path.
        if (IsAnyAutomationRunning())
        {
            AppendWorkflowLine("SCAN", "An automation is already running. Ignoring execute request.");
            return;
        }

        if (scan.Kind == ScanCardKind.VehicleExplorationPreview)
        {
            bool simulationMode = SimulationModeCheckBox.IsChecked == true;
            VehicleExplorationPreviewDecision previewDecision =
                VehicleExplorationPreviewPolicy.Evaluate(simulationMode, fromSmartScan);
            if (!previewDecision.CanExecute)
            {
                if (fromSmartScan)
                {
                    // When Smart Scan triggered the run, _smartScanArmed is set back to true. The
                    // status shows why it did not run.
                    _smartScanArmed = true;
                    SmartScanStatusText.Text = previewDecision.Message;
                }
                AppendWorkflowLine("EXPLORATION", previewDecision.Message);
                ArmedScanText.Text = previewDecision.Message;
                return;
            }
        }

        // Custom workflows need their own execution access before any other license check.
        if (scan.Kind == ScanCardKind.Custom && !await EnsureCustomWorkflowExecutionAccessAsync(scan.Name))
        {
            if (fromSmartScan)
            {
                _smartScanArmed = true;
                SmartScanStatusText.Text = "Smart scan is paused until custom workflow execution is licensed.";
            }
            return;
        }

        // Only kinds that RequiresStandardAutomationLicenseForScan selects need a signed-in
        // license.
        if (RequiresStandardAutomationLicenseForScan(scan) && !await EnsureLicensedForAutomationAsync(scan.Name))
        {
            if (fromSmartScan)
            {
                _smartScanArmed = true;
                SmartScanStatusText.Text = "Smart scan is paused until a license is signed in.";
            }
            return;
        }

        // License prompts may have awaited user input, so a Stop pressed meanwhile ends the
        // request here.
        CheckAutomationRequestCanStart();
        switch (scan.Kind)
        {
            case ScanCardKind.HealthCheckAutomation:
                AppendWorkflowLine("SCAN", $"Executing {scan.Name}{(fromSmartScan ? " (triggered by Smart Scan)" : "")}.");
                NavigateToWorkflowsPage();
                // The Smart Scan VIN candidate is forwarded only for this kind. The DTC-clear
                // branch below passes null.
                await RunGtsLoginAutomationAsync(false, false, null, runVinCandidate);
                break;
            case ScanCardKind.HealthCheckDtcClear:
                AppendWorkflowLine("SCAN", $"Executing {scan.Name}{(fromSmartScan ? " (triggered by Smart Scan)" : "")}.");
                NavigateToWorkflowsPage();
                await RunGtsLoginAutomationAsync(false, true, null, null);
                break;
            case ScanCardKind.VehicleExplorationPreview:
                NavigateToWorkflowsPage();
                await RunVehicleExplorationPreviewAsync();
                break;
            // A Custom card without a Workflow fails this guard and falls to the default
            // placeholder branch.
            case ScanCardKind.Custom when scan.Workflow is not null:
                // A module snapshot workflow isn't tied to one particular VIN - it works on whatever
                // module it's pointed at on a given car, so it skips the vehicle match confirmation.
                if (!IsModuleSnapshotShape(scan.Workflow) && !await ConfirmVehicleMatchBeforeRunAsync(scan.Workflow, fromSmartScan))
                {
                    // A declined or failed vehicle match ends the run. A Smart Scan trigger sets
                    // _smartScanArmed back to true.
                    if (fromSmartScan) _smartScanArmed = true;
                    break;
                }
                // The vehicle confirmation may have awaited, so Stop is checked again before the
                // workflow starts.
                CheckAutomationRequestCanStart();
                NavigateToWorkflowsPage();
                await RunCustomWorkflowAsync(scan.Workflow);
                break;
            // Reached by Placeholder cards and by Custom cards without a workflow. It only reports
            // that nothing ran.
            default:
                AppendWorkflowLine("SCAN", $"'{scan.Name}' automation is coming soon. This scan type is a placeholder and no automation ran.");
                ArmedScanText.Text = $"{scan.Name} is coming soon - no automation ran.";
                break;
        }
    }

    /// <summary>
    /// True for a workflow that's just a module snapshot operation - either a single
    /// <see cref="WorkflowStepKind.ModuleLiveData"/> step on its own, or a Health Check
    /// (which validates the VIN) followed by one. Any other shape is a general workflow instead.
    /// </summary>
    private static bool IsModuleSnapshotShape(CustomWorkflow workflow)
        => workflow.Steps.Count switch
        {
            1 => workflow.Steps[0].Kind == WorkflowStepKind.ModuleLiveData,
            2 => workflow.Steps[0].Kind == WorkflowStepKind.HealthCheck
                && workflow.Steps[1].Kind == WorkflowStepKind.ModuleLiveData,
            _ => false
        };
}
