/*
 * Supports the main window with progress-message checks, timestamped event logging, shutdown and
 * UI zoom. Two static predicates classify progress text by case-insensitive phrase matching. Log
 * lines go into the teaching and developer lists, each scrolled to its newest entry. Closing
 * cancels every background monitor and stops the relay. All zoom changes go through ApplyUiZoom,
 * which rounds, clamps, scales the shell and persists the result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using QRCoder;
using ZalmeLia.Core;
using Velopack;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// True only when a still-loading phrase (checked by ContainsAnyCompactStatusTerm) and "click
    /// here" both appear, and neither "Loading GTS" nor "Interface Files" does.
    /// </summary>
    private static bool IsGtsLoaderAnomalyProgress(string message) =>
        ContainsAnyCompactStatusTerm(message, "GTS launch is still loading", "Diagnostic launch is still loading") &&
        message.Contains("click here", StringComparison.OrdinalIgnoreCase) &&
        !message.Contains("Loading GTS", StringComparison.OrdinalIgnoreCase) &&
        !message.Contains("Interface Files", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All seven phrases must be present (case-insensitive); a message missing any one of them
    /// returns false.
    /// </summary>
    private static bool IsGtsTopLevelPromptCaptureOnlyProgress(string message) =>
        message.Contains("exact owner-linked visible top-level browser prompt candidate(s)", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("loader PID", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("start ticks", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("loader HWND", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("prompt HWND(s)", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("capture-only", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("no prompt action was dispatched", StringComparison.OrdinalIgnoreCase);

    private void AppendTeachingLine(string prefix, string message)
    {
        // Stamps local time as HH:mm:ss, so "12:03:07 [GTS] done" results from prefix "GTS".
        _teachingEvents.Add($"{DateTime.Now:HH:mm:ss} [{prefix}] {message}");
        // Scrolls to the item just added, which is always the last one.
        TeachingEventsListBox.ScrollIntoView(_teachingEvents[^1]);
    }

    private void AppendDeveloperLine(string prefix, string message)
    {
        _developerEvents.Add($"{DateTime.Now:HH:mm:ss} [{prefix}] {message}");
        DeveloperEventsListBox.ScrollIntoView(_developerEvents[^1]);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Signals the automation gate and cancels every token so background loops stop with the
        // window.
        _automationRequestGate.RequestStop();
        _voltageMonitorCancellation.Cancel();
        _updateMonitorCancellation.Cancel();
        _licenseMonitorCancellation.Cancel();
        _smartScanCancellation?.Cancel();
        _workflowCancellation?.Cancel();
        _gtsLoginCancellation?.Cancel();
        _vehicleExplorationPreviewCancellation?.Cancel();
        // The returned task is discarded, so the window finishes closing without waiting for the
        // relay to stop.
        _ = StopRelayInternalAsync();
        base.OnClosed(e);
    }

    /// <summary>
    /// Captures an integer or decimal such as "12.6" from text like "12.6 V".
    /// </summary>
    [GeneratedRegex(@"(?<voltage>\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex VoltageValueRegex();

    private void ApplyUiZoom(double zoom, bool save = true)
    {
        // Rounds to two decimals before clamping, e.g. 1.234 becomes 1.23 and is shown as "123%".
        zoom = Math.Clamp(Math.Round(zoom, 2), MinUiZoom, MaxUiZoom);
        _uiZoom = zoom;
        FullShellZoomTransform.ScaleX = zoom;
        FullShellZoomTransform.ScaleY = zoom;
        ZoomPercentButton.Content = $"{Math.Round(zoom * 100)}%";
        // Skipped while shell state is loading, so restoring the saved zoom does not write it
        // straight back.
        if (save && !_loadingShellState)
        {
            SaveShellSettings();
        }
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e) => ApplyUiZoom(_uiZoom + UiZoomStep);
    private void ZoomOutButton_Click(object sender, RoutedEventArgs e) => ApplyUiZoom(_uiZoom - UiZoomStep);
    private void ZoomResetButton_Click(object sender, RoutedEventArgs e) => ApplyUiZoom(1.0);

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Zoom is disabled in compact mode and needs Ctrl held; otherwise the wheel scrolls
        // normally.
        if (_compactMode || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // Only the sign of Delta counts: each wheel event moves exactly one step.
        ApplyUiZoom(_uiZoom + (e.Delta > 0 ? UiZoomStep : -UiZoomStep));
        e.Handled = true;
    }

    private void Window_PreviewZoomKeyDown(object sender, KeyEventArgs e)
    {
        if (_compactMode || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        // Keys other than these three pairs are left unhandled and pass through.
        switch (e.Key)
        {
            case Key.OemPlus:
            case Key.Add:
                ApplyUiZoom(_uiZoom + UiZoomStep);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                ApplyUiZoom(_uiZoom - UiZoomStep);
                e.Handled = true;
                break;
            case Key.D0:
            case Key.NumPad0:
                ApplyUiZoom(1.0);
                e.Handled = true;
                break;
        }
    }
}
