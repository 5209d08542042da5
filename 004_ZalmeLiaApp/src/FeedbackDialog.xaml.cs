/*
 * Collects a bug report or general feedback, writes it as a JSON file under the storage base
 * directory's feedback folder, and submits the same submission through the license client,
 * reporting each outcome separately. Support bundles are built only for the run passed to the
 * constructor. Only a bundle's correlation id and an included flag go into later submissions,
 * while the ZIP stays on disk. A shared busy flag, set through SetBusyState, stops overlapping
 * operations and blocks closing until the current one ends.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Diagnostics;
using ZalmeLia.Core;

namespace ZalmeLia.App;

public partial class FeedbackDialog : Window
{
    /// <summary>
    /// Base directory plus "feedback"; the folder is created on each send if it is absent.
    /// </summary>
    private readonly string _feedbackDirectory;
    private readonly LicenseClient _licenseClient;
    private readonly string? _accountEmail;
    /// <summary>
    /// Null when the dialog is opened without a run; bundle creation is then refused and the run
    /// fields in submissions are null.
    /// </summary>
    private readonly WorkflowRun? _selectedRun;
    private readonly SafeSupportBundleService _supportBundleService;
    /// <summary>
    /// Set by the last successful bundle creation and kept for the dialog's lifetime; a later
    /// success replaces it, while a failure leaves the earlier value.
    /// </summary>
    private SafeSupportBundleResult? _supportBundle;
    /// <summary>
    /// True while a send or bundle creation is awaited; read by the click handlers and OnClosing.
    /// </summary>
    private bool _isBusy;

    /// <summary>
    /// Opens without a run, so the support bundle button can only show the select-a-run hint.
    /// </summary>
    public FeedbackDialog(LocalStorageOptions storageOptions, LicenseClient licenseClient, string? accountEmail)
        : this(storageOptions, licenseClient, accountEmail, selectedRun: null)
    {
    }

    public FeedbackDialog(
        LocalStorageOptions storageOptions,
        LicenseClient licenseClient,
        string? accountEmail,
        WorkflowRun? selectedRun)
    {
        InitializeComponent();
        _feedbackDirectory = Path.Combine(storageOptions.BaseDirectory, "feedback");
        _licenseClient = licenseClient;
        _accountEmail = accountEmail;
        _selectedRun = selectedRun;
        _supportBundleService = new SafeSupportBundleService(storageOptions);
        // Prefills the contact field only when the account address has non-blank text; the user
        // can still change or clear it.
        if (!string.IsNullOrWhiteSpace(accountEmail))
        {
            ContactTextBox.Text = accountEmail;
        }

        if (selectedRun is not null)
        {
            SelectedRunPanel.Visibility = Visibility.Visible;
            // Summary line: local start time in the culture's short general format, status,
            // current state, and the run id in hyphenated D form.
            SelectedRunText.Text = $"{selectedRun.StartedAt.LocalDateTime:g}  •  {selectedRun.Status}  •  {selectedRun.CurrentState}  •  Run {selectedRun.Id:D}";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a send or bundle creation is in progress.
        if (_isBusy)
        {
            return;
        }

        // Whitespace-only input trims to empty and is rejected before anything is written or sent.
        var message = MessageTextBox.Text.Trim();
        if (message.Length == 0)
        {
            StatusText.Text = "Enter a message before sending.";
            return;
        }

        // One submission serves both the file and the server. The kind is "bug" only when that
        // radio button is checked, and a blank contact becomes null. The bundle id and included
        // flag come from any bundle created earlier in this dialog.
        var submission = new FeedbackSubmission(
            BugRadioButton.IsChecked == true ? "bug" : "feedback",
            message,
            string.IsNullOrWhiteSpace(ContactTextBox.Text) ? null : ContactTextBox.Text.Trim(),
            _accountEmail,
            GetType().Assembly.GetName().Version?.ToString(),
            "desktop-app",
            DateTimeOffset.Now,
            _supportBundle?.CorrelationId,
            _selectedRun?.Id.ToString("D"),
            _selectedRun?.Status.ToString(),
            _selectedRun?.CurrentState.ToString(),
            _supportBundle is not null);

        // Disables the buttons and blocks closing until the finally block below.
        SetBusyState(true, "Sending feedback...");
        string? localSaveError = null;
        string? sendError = null;
        FeedbackSubmissionResult? result = null;

        try
        {
            try
            {
                // Local save and remote send have separate try blocks, so a failed write still
                // lets the send run and each failure message is kept for the status text.
                Directory.CreateDirectory(_feedbackDirectory);
                // The name uses local time to the second in 24-hour form, so a send at 14:05:09
                // ends in _140509.json.
                var path = Path.Combine(_feedbackDirectory, $"feedback-{DateTimeOffset.Now:yyyyMMdd_HHmmss}.json");
                await File.WriteAllTextAsync(
                    path,
                    JsonSerializer.Serialize(submission, JsonDefaults.Options));
            }
            catch (Exception exception)
            {
                localSaveError = exception.Message;
            }

            try
            {
                result = await _licenseClient.SubmitFeedbackAsync(submission);
            }
            catch (Exception exception)
            {
                sendError = exception.Message;
            }
        }
        finally
        {
            // Runs even if something outside the inner catches throws, so the dialog never stays
            // busy.
            SetBusyState(false);
        }

        // Success needs the server to accept; a thrown send and a reply with Accepted false both
        // fall through to the branches below.
        if (result?.Accepted == true)
        {
            var serverMessage = result.Emailed
                ? "Your feedback was sent to MileVio"
                : "Your feedback was accepted by MileVio";
            var localMessage = localSaveError is null
                ? "and saved locally."
                : $"but the local backup could not be saved: {localSaveError}";
            var successMessage = $"Thanks! {serverMessage} {localMessage}";
            // Mentions the bundle id only if one was created, and states that the ZIP was not
            // sent.
            StatusText.Text = _supportBundle is null
                ? successMessage
                : $"{successMessage} Support bundle {_supportBundle.CorrelationId} remains local and was not uploaded; attach the ZIP if support requests it.";
            MessageTextBox.Clear();
            return;
        }

        // The message box is cleared only when the text survives somewhere, here in the local
        // file.
        if (localSaveError is null)
        {
            StatusText.Text = $"Saved locally, but could not send yet: {sendError}";
            MessageTextBox.Clear();
            return;
        }

        // Neither copy exists, so the message box keeps the text for a retry.
        StatusText.Text = $"Could not save or send feedback. Local save: {localSaveError}. Send: {sendError}";
    }

    private async void CreateSupportBundle_Click(object sender, RoutedEventArgs e)
    {
        // A busy click with a run returns silently; without a run the hint is shown even while
        // busy.
        if (_isBusy || _selectedRun is null)
        {
            if (_selectedRun is null)
            {
                SupportBundleStatusText.Text = "Select a run from History before creating a support bundle.";
            }

            return;
        }

        // No status message is passed, so StatusText is left as is and progress goes to the
        // bundle's own text.
        SetBusyState(true);
        SupportBundleStatusText.Text = "Creating a sanitized local bundle...";
        try
        {
            var request = SafeSupportBundleRequest.FromRun(
                _selectedRun,
                GetType().Assembly.GetName().Version?.ToString());
            // Replaces any earlier bundle; later sends report this one's correlation id.
            _supportBundle = await _supportBundleService.CreateAsync(request);
            SupportBundleStatusText.Text =
                $"Created {_supportBundle.CorrelationId} with {_supportBundle.DiagnosticFileCount} sanitized diagnostic file(s). " +
                "The ZIP remains local and was not attached or uploaded.";
            // The open-folder button is shown only after a bundle exists.
            OpenSupportBundleFolderButton.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            SupportBundleStatusText.Text = $"Could not create the safe support bundle: {exception.Message}";
        }
        finally
        {
            SetBusyState(false);
        }
    }

    private void OpenSupportBundleFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_supportBundle is null)
        {
            return;
        }

        // Opens the folder that holds the ZIP, not the ZIP itself. The folder's existence is
        // checked again because it may have been removed since creation.
        var folder = Path.GetDirectoryName(_supportBundle.BundlePath);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            SupportBundleStatusText.Text = "The support bundle folder is no longer available.";
            return;
        }

        try
        {
            // UseShellExecute hands the folder path to the shell, which opens it in the default
            // file browser.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SupportBundleStatusText.Text = $"Could not open the support bundle folder: {exception.Message}";
        }
    }

    /// <summary>
    /// Refuses to close while busy, so pending awaits do not resume against a closed window; this
    /// also covers the title-bar close button, which SetBusyState cannot disable.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_isBusy)
        {
            e.Cancel = true;
            StatusText.Text = "Please wait for the current support operation to finish.";
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// Toggles all four buttons together; the open-folder button is toggled even while it is
    /// hidden.
    /// </summary>
    private void SetBusyState(bool busy, string? statusMessage = null)
    {
        _isBusy = busy;
        SendFeedbackButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        CreateSupportBundleButton.IsEnabled = !busy;
        OpenSupportBundleFolderButton.IsEnabled = !busy;
        // A blank or null message leaves the current status text, so clearing busy does not erase
        // the last message.
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            StatusText.Text = statusMessage;
        }
    }
}
