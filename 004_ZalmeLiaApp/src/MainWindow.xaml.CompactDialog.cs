/*
 * Switches the main window between its full layout and a small always-on-top status panel pinned
 * to the top-right of the work area, and passes inline wizard button clicks to a pending
 * vehicle-action completion. Collapsing saves the full window's position, size, minimum size and
 * state, and expanding restores them. ExpandIfIdle keeps the compact panel while automation runs,
 * or while GTS appears to be running in compact mode, and refreshes the panel's text instead.
 * EndAutomationPresentation finishes the presentation and copies its status into the step text,
 * the workflow log and the compact panel.
 */
namespace ZalmeLia.App;

public partial class MainWindow
{
    private void InlineRetryConnection_Click(object sender, RoutedEventArgs e)
    {
        ClearVehicleVinErrors();
        // The null-conditional TrySetResult makes a click with no pending wizard prompt do
        // nothing, and a click after a result is already set is ignored.
        _vehicleActionCompletion?.TrySetResult(VehicleConnectionWizardChoice.RetryConnection);
    }

    private void InlinePauseVehicleAutomation_Click(object sender, RoutedEventArgs e)
    {
        ClearVehicleVinErrors();
        _vehicleActionCompletion?.TrySetResult(VehicleConnectionWizardChoice.PauseAutomation);
    }

    private void CompactVinTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SubmitVehicleVin(CompactVinTextBox.Text);
        }
    }
    private void CompactViewButton_Click(object sender, RoutedEventArgs e)
    {
        // While any automation runs, the panel shows a fixed status and the live step text rather
        // than the presentation's stored values.
        var status = IsAnyAutomationRunning() ? "Automation running" : _automationPresentation.Status;
        var detail = IsAnyAutomationRunning() ? StepText.Text : _automationPresentation.Detail;
        CollapseToCompactMode(status, detail);
    }

    private void SendAppToBackgroundForAutomation()
    {
        CollapseToCompactMode("Automation running", StepText.Text);
    }

    private void CollapseToCompactMode(string status, string detail)
    {
        // Geometry is saved only when leaving full mode; if the window is already compact,
        // overwriting these fields would store compact values and expanding would restore the
        // compact size.
        if (!_compactMode)
        {
            _fullLeft = Left;
            _fullTop = Top;
            _fullWidth = Width;
            _fullHeight = Height;
            _fullMinWidth = MinWidth;
            _fullMinHeight = MinHeight;
            _fullWindowState = WindowState;
        }

        _compactMode = true;
        CompactStatusText.Text = status;
        CompactDetailText.Text = string.IsNullOrWhiteSpace(detail) ? "Automation running." : detail;
        // This copies the run progress once at collapse; later values reach the compact bar
        // through UpdateCompactAutomationStatus.
        CompactProgressBar.Value = RunProgressBar.Value;
        FullShell.Visibility = Visibility.Collapsed;
        CompactShell.Visibility = Visibility.Visible;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Normal state is set before sizing so the fixed width and the top-right position apply
        // instead of a maximized or minimized layout.
        WindowState = WindowState.Normal;
        MinWidth = 360;
        MinHeight = 150;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        // This runs after Width is set because Left is computed from Width.
        PositionCompactTopRight();
        Show();
    }

    private void ExpandToFullMode()
    {
        // When the window is not compact, it is only restored from minimized and brought forward;
        // the saved geometry is left as it is.
        if (!_compactMode)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Show();
            Activate();
            return;
        }

        _compactMode = false;
        CompactShell.Visibility = Visibility.Collapsed;
        FullShell.Visibility = Visibility.Visible;
        ShowInTaskbar = true;
        Topmost = false;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        SizeToContent = SizeToContent.Manual;
        // A saved minimum of 0 or less falls back to 1040 by 700.
        MinWidth = _fullMinWidth > 0 ? _fullMinWidth : 1040;
        MinHeight = _fullMinHeight > 0 ? _fullMinHeight : 700;
        // The saved size is raised to at least the minimum; for example, a saved width of 900 with
        // a minimum of 1040 restores at 1040.
        Width = Math.Max(_fullWidth, MinWidth);
        Height = Math.Max(_fullHeight, MinHeight);
        Left = _fullLeft;
        Top = _fullTop;
        // A saved Minimized state comes back as Normal so the expanded window is visible.
        WindowState = _fullWindowState == WindowState.Minimized ? WindowState.Normal : _fullWindowState;
        Show();
        Activate();
    }

    private void PositionCompactTopRight()
    {
        var workArea = SystemParameters.WorkArea;
        // For example, a work area whose right edge is 1920 and a width of 400 give Left = 1504, a
        // 16-pixel margin.
        Left = workArea.Right - Width - 16;
        Top = workArea.Top + 16;
    }

    private bool IsAnyAutomationRunning()
    {
        return _workflowRunning || _gtsLoginRunning;
    }

    private void ExpandIfIdle()
    {
        if (IsAnyAutomationRunning())
        {
            return;
        }

        // The step text is updated even when the window stays compact.
        StepText.Text = $"{_automationPresentation.Status}. {_automationPresentation.Detail}";
        if (_compactMode && IsGtsProbablyRunning())
        {
            UpdateCompactAutomationStatus(_automationPresentation.Status, _automationPresentation.Detail);
            return;
        }

        ExpandToFullMode();
    }

    private void UpdateCompactAutomationStatus(string status, string detail)
    {
        CompactStatusText.Text = status;
        CompactDetailText.Text = detail;
        CompactProgressBar.Value = RunProgressBar.Value;
    }

    private void EndAutomationPresentation(ZalmeLia.Core.WorkflowRunStatus outcome)
    {
        // The Status and Detail values read below are the ones left after End(outcome).
        _automationPresentation.End(outcome);
        StepText.Text = $"{_automationPresentation.Status}. {_automationPresentation.Detail}";
        AppendWorkflowLine("AUTOMATION", StepText.Text);
        UpdateCompactAutomationStatus(_automationPresentation.Status, _automationPresentation.Detail);
    }
}
