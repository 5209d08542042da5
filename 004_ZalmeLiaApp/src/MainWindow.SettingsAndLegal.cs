/*
 * Drives the main window's settings, account and legal-notice handlers, plus opening a saved run's
 * report or folder. Legal acceptance flows through one shared `_legalAcceptanceState`. The startup
 * check and the per-brand check compare it with the current notice text, show a
 * `LegalNoticeDialog` when something is unaccepted, and store new records locally. Brand
 * acceptances, and any records passed to `MirrorStoredLegalAcceptances`, are then sent to the
 * license client on a background task that does not block the UI. Email settings are checked by
 * one form reader before both saving and testing the IMAP connection, and shell toggles persist
 * through `SaveShellSettings`.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalmeLia.Core;
using QRCoder;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using UiButton = System.Windows.Controls.Button;
using UiColors = System.Windows.Media.Colors;
using UiFileSystemWatcher = System.IO.FileSystemWatcher;
using UiPanel = System.Windows.Controls.Panel;
using VelopackUpdateManager = Velopack.UpdateManager;
using UiSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// `async void` so it can be bound directly as a fire-and-forget action; any exception from the
    /// awaited call is raised on the UI synchronization context rather than returned to a caller.
    /// </summary>
    private async void OpenPreferredRunReportOrFolder(WorkflowRun run)
    {
        await OpenSavedAutomationReportAsync(run, false);
    }

    private void OpenLegacyRunReportOrFolder(WorkflowRun run)
    {
        // A missing run directory is still passed to `OpenDirectoryInExplorer`, which logs the
        // missing-directory warning instead of launching Explorer.
        if (!Directory.Exists(run.RunDirectory))
        {
            OpenDirectoryInExplorer(run.RunDirectory);
            return;
        }

        // Searches the run folder and all subfolders for one report file. HTML/HTM files rank
        // before PDFs, then names containing "vehicle-exploration", then the newest write time.
        // For example, with report.pdf, summary.html and vehicle-exploration.html, the last wins:
        // it is HTML and it also matches the name.
        var report = Directory.EnumerateFiles(run.RunDirectory, "*.*", SearchOption.AllDirectories)
            .Where((string path) =>
            {
                string extension = Path.GetExtension(path);
                return extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy((string path) => Path.GetExtension(path).Equals(".html", StringComparison.OrdinalIgnoreCase)
                    || Path.GetExtension(path).Equals(".htm", StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1)
            .ThenByDescending((string path) => Path.GetFileName(path).Contains(
                "vehicle-exploration",
                StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
        // When no HTML or PDF exists anywhere under the run folder, the folder itself is opened
        // instead.
        if (report is not null)
        {
            OpenLocalRunReport(report);
            return;
        }

        OpenDirectoryInExplorer(run.RunDirectory);
    }

    private void OpenDirectoryInExplorer(string directory)
    {
        if (!Directory.Exists(directory))
        {
            AppendWorkflowLine("WARN", $"Run directory is missing: {directory}");
            return;
        }

        // Explorer receives the directory path as its argument, so the folder opens in a new
        // Explorer window.
        Process.Start(new ProcessStartInfo("explorer.exe", directory)
        {
            UseShellExecute = true
        });
    }

    private void SettingsTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can be raised before all named panels exist, so the handler waits until
        // they are assigned.
        if (SettingsLoginPanel is null || SettingsNotificationsPanel is null)
        {
            return;
        }

        // Each panel is shown only while its own tab is checked, so exactly the checked tab's
        // panel is visible.
        SettingsLoginPanel.Visibility = SettingsTabLogin.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsEmailPanel.Visibility = SettingsTabEmail.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsGeneralPanel.Visibility = SettingsTabGeneral.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsNotificationsPanel.Visibility = SettingsTabNotifications.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void BrandPlatformComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The label is refreshed first, so it reflects the new selection even when the notice
        // check below is skipped.
        UpdateBrandPlatformUi();
        // No notice is shown while shell state is loading, during the revert below, or before the
        // acceptance store exists.
        if (_loadingShellState || _suppressBrandSelectionNotice || _legalAcceptanceStore is null)
        {
            return;
        }

        // If the user declines the newly selected brand's notice, the selection is reverted to the
        // first item.
        if (!await EnsureSelectedBrandNoticeAcceptedAsync())
        {
            // Setting `SelectedIndex` re-raises this handler synchronously; the flag makes that
            // nested call return after updating the label, so it does not prompt for the first
            // item's notice.
            _suppressBrandSelectionNotice = true;
            try
            {
                BrandPlatformComboBox.SelectedIndex = 0;
            }
            finally
            {
                _suppressBrandSelectionNotice = false;
            }
        }
    }

    private void ReviewLegalNoticeButton_Click(object sender, RoutedEventArgs e)
    {
        // Read-only review: no checkbox is required, the dialog result is ignored and no
        // acceptance is recorded. The description shows the terms version and the SHA-256 of the
        // current terms text.
        var dialog = new LegalNoticeDialog(
            "AutOEMate Legal Notice",
            LegalNotices.TermsText,
            BuildLegalVersionDescription(
                "terms",
                "2026.06.30",
                LegalNotices.ComputeSha256(LegalNotices.TermsText)),
            requireCheckbox: false)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    private async Task<bool> EnsureStartupLegalAcceptanceAsync()
    {
        string appVersion = GetAppVersionText();
        string brandId = GetSelectedBrandId();
        string brandDisplayName = GetSelectedBrandDisplayName();
        string brandNoticeText = LegalNotices.BuildBrandNoticeText(brandDisplayName);

        // Acceptance is judged against the running app version and the exact notice text, so
        // changed text or a different version can make a stored acceptance no longer count.
        bool termsAccepted = _legalAcceptanceState.HasAcceptedCurrentTerms(appVersion);
        bool brandNoticeAccepted = _legalAcceptanceState.HasAcceptedCurrentBrandNotice(brandId, brandNoticeText);
        if (termsAccepted && brandNoticeAccepted)
        {
            UpdateLegalNoticeUi();
            return true;
        }

        // The hashes are computed from the same texts shown in the dialog and are stored in the
        // records, tying each acceptance to the exact wording.
        string termsHash = LegalNotices.ComputeSha256(LegalNotices.TermsText);
        string brandHash = LegalNotices.ComputeSha256(brandNoticeText);
        // The two notices are shown in one dialog with a single required checkbox, even if only
        // one of them is pending.
        var sections = new List<LegalNoticeSection>
        {
            new(
                "Beta Software & Terms",
                LegalNotices.TermsText,
                BuildLegalVersionDescription("terms", "2026.06.30", termsHash)),
            new(
                $"{brandDisplayName} Brand Notice",
                brandNoticeText,
                BuildLegalVersionDescription("brand notice", "2026.07.06", brandHash)),
        };

        var dialog = new LegalNoticeDialog(
            "AutOEMate Legal Notices",
            "Please review and accept the following notices to continue.",
            sections,
            requireCheckbox: true,
            checkboxText: "I understand and accept these notices.")
        {
            Owner = this
        };
        // `ShowDialog` returns a nullable bool; both a true result and the dialog's own `Accepted`
        // flag are required, so closing the window or cancelling counts as declining.
        if (dialog.ShowDialog() != true || !dialog.Accepted)
        {
            AppendWorkflowLine("LEGAL", "Required legal notices were not accepted; closing app.");
            return false;
        }

        // Only records that were pending are replaced, so an acceptance that was already current
        // keeps its original timestamp and hash.
        if (!termsAccepted)
        {
            _legalAcceptanceState.Terms = CreateLegalAcceptanceRecord(
                "terms",
                "2026.06.30",
                termsHash,
                brandId: null);
        }

        if (!brandNoticeAccepted)
        {
            _legalAcceptanceState.BrandNotices[brandId] = CreateLegalAcceptanceRecord(
                "brand-notice",
                "2026.07.06",
                brandHash,
                brandId);
        }

        // Saved locally before the status text is refreshed. This path does not queue a server
        // mirror itself.
        await _legalAcceptanceStore.SaveAsync(_legalAcceptanceState);
        AppendWorkflowLine("LEGAL", $"Accepted legal notices (terms 2026.06.30, {brandDisplayName} brand notice).");
        UpdateLegalNoticeUi();
        return true;
    }

    /// <summary>
    /// Gathers the terms record, if one exists, plus every stored brand notice record. With no
    /// stored acceptances the list is empty, and `QueueLegalAcceptanceMirror` returns without
    /// sending anything.
    /// </summary>
    private void MirrorStoredLegalAcceptances()
    {
        var records = new List<LegalAcceptanceRecord>();
        if (_legalAcceptanceState.Terms is not null)
        {
            records.Add(_legalAcceptanceState.Terms);
        }

        records.AddRange(_legalAcceptanceState.BrandNotices.Values);
        QueueLegalAcceptanceMirror(records);
    }

    private async Task<bool> EnsureSelectedBrandNoticeAcceptedAsync()
    {
        string brandId = GetSelectedBrandId();
        string brandDisplayName = GetSelectedBrandDisplayName();
        return await EnsureBrandNoticeAcceptedAsync(brandId, brandDisplayName);
    }

    private async Task<bool> EnsureBrandNoticeAcceptedAsync(string brandId, string brandDisplayName)
    {
        string brandNoticeText = LegalNotices.BuildBrandNoticeText(brandDisplayName);
        // A brand already accepted with identical notice text returns true without a dialog, so
        // switching back to a previously accepted brand is silent.
        if (_legalAcceptanceState.HasAcceptedCurrentBrandNotice(brandId, brandNoticeText))
        {
            UpdateLegalNoticeUi();
            return true;
        }

        string brandHash = LegalNotices.ComputeSha256(brandNoticeText);
        var dialog = new LegalNoticeDialog(
            "Third-Party Brand Notice",
            brandNoticeText,
            BuildLegalVersionDescription(
                "brand notice",
                "2026.07.06",
                brandHash),
            requireCheckbox: false)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || !dialog.Accepted)
        {
            AppendWorkflowLine("LEGAL", $"Brand notice for {brandDisplayName} was not accepted.");
            return false;
        }

        var record = CreateLegalAcceptanceRecord(
            "brand-notice",
            "2026.07.06",
            brandHash,
            brandId);
        // Keyed by brand id, so accepting the same brand again overwrites the earlier record
        // rather than adding another.
        _legalAcceptanceState.BrandNotices[brandId] = record;
        await _legalAcceptanceStore.SaveAsync(_legalAcceptanceState);
        AppendWorkflowLine("LEGAL", $"Accepted brand notice for {brandDisplayName}.");
        UpdateLegalNoticeUi();
        // Only the new record is mirrored, after the local save has completed.
        QueueLegalAcceptanceMirror(new[] { record });
        return true;
    }

    /// <summary>
    /// Builds the upload on the UI thread and sends it on a thread-pool task whose result is
    /// discarded. Nothing is sent for an empty list or when there is no license client.
    /// </summary>
    private void QueueLegalAcceptanceMirror(IReadOnlyList<LegalAcceptanceRecord> records)
    {
        if (records.Count == 0 || _licenseClient is null)
        {
            return;
        }

        var submission = new LegalAcceptanceSubmission(
            LegalNotices.ComputeLocalMachineHash(),
            MachineIdentity.CreateDeviceLabel(),
            GetAppVersionText(),
            records.Select(r => new LegalAcceptanceUpload(
                r.NoticeKind,
                r.NoticeVersion,
                r.TextHash,
                r.BrandId,
                r.AcceptedAtUtc)).ToList());

        // The device token is read on the UI thread before the background task starts; the task
        // uses that value rather than the field.
        string? deviceToken = _storedLicense?.DeviceToken;
        _ = Task.Run(async () =>
        {
            try
            {
                await _licenseClient.SubmitLegalAcceptanceAsync(submission, deviceToken);
            }
            catch (Exception ex)
            {
                // Upload failures are only logged, marshalled back through the Dispatcher; they do
                // not undo the local acceptance already saved.
                await Dispatcher.InvokeAsync(() => AppendWorkflowLine("LEGAL", $"Legal acceptance sync deferred: {ex.Message}"));
            }
        });
    }

    private LegalAcceptanceRecord CreateLegalAcceptanceRecord(
        string noticeKind,
        string noticeVersion,
        string textHash,
        string? brandId)
    {
        // Uses the round-trip "O" format, which keeps full precision and the +00:00 offset, so the
        // text can be parsed back exactly.
        var now = DateTimeOffset.UtcNow.ToString("O");
        return new LegalAcceptanceRecord(
            noticeKind,
            noticeVersion,
            textHash,
            GetAppVersionText(),
            now,
            LegalNotices.ComputeLocalMachineHash(),
            brandId);
    }

    private void UpdateBrandPlatformUi()
    {
        if (SelectedBrandPlatformText is not null)
        {
            SelectedBrandPlatformText.Text = GetSelectedBrandDisplayName();
        }
    }

    private void UpdateLegalNoticeUi()
    {
        if (LegalAcceptanceStatusText is null)
        {
            return;
        }

        bool accepted = _legalAcceptanceState.HasAcceptedCurrentTerms(GetAppVersionText());
        bool brandAccepted = _legalAcceptanceState.HasAcceptedCurrentBrandNotice(
            GetSelectedBrandId(),
            LegalNotices.BuildBrandNoticeText(GetSelectedBrandDisplayName()));
        // Brand status is only mentioned when the terms are accepted; otherwise the message covers
        // just the missing terms acceptance.
        LegalAcceptanceStatusText.Text = accepted
            ? "Accepted terms version 2026.06.30" + (brandAccepted
                ? $" and {GetSelectedBrandDisplayName()} brand notice."
                : ". Brand notice pending.")
            : "Terms version 2026.06.30 has not been accepted.";
    }

    private string GetSelectedBrandId()
    {
        // A missing, blank or non-string `Tag` falls back to a fixed default id. This is separate
        // from the display-name fallback, so an item with content but no tag gets the default id
        // with its own name.
        string? tag = (BrandPlatformComboBox?.SelectedItem as ComboBoxItem)?.Tag as string;
        return string.IsNullOrWhiteSpace(tag)
            ? "selrozo-gts-plus"
            : tag;
    }

    private string GetSelectedBrandDisplayName()
    {
        return (BrandPlatformComboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? "Selrozo/Lexus GTS+";
    }

    private static string BuildLegalVersionDescription(string label, string version, string textHash)
    {
        // Produces text like "brand notice version X | SHA-256 <hex hash>" for the dialog's
        // version line.
        return $"{label} version {version} | SHA-256 {textHash}";
    }

    private static string GetAppVersionText()
    {
        Version? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? "1.0.0";
    }

    private async void SaveEmailButton_Click(object sender, RoutedEventArgs e)
    {
        // The form reader has already written the reason to the status text when it returns false.
        if (!TryReadEmailSettingsFromForm(out StoredEmailCredentials? credentials) || credentials is null)
        {
            return;
        }

        try
        {
            await _emailCredentialStore!.SaveAsync(
                credentials.EmailAddress,
                credentials.Password,
                credentials.ImapServer,
                credentials.ImapPort,
                credentials.TrustedForwarderEmail);
            EmailCredentialStatusText.Text = $"Email settings saved for {credentials.EmailAddress}. OTP retrieval over IMAP is enabled.";
            AppendWorkflowLine("CREDENTIALS", "Email (OTP) settings saved locally with Windows user protection.");
        }
        catch (Exception ex)
        {
            // Save failures are shown to the user verbatim but are not written to the workflow
            // log.
            EmailCredentialStatusText.Text = ex.Message;
        }
    }

    private async void TestEmailButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadEmailSettingsFromForm(out StoredEmailCredentials? credentials) || credentials is null)
        {
            return;
        }

        // All three email buttons stay disabled during the test so the settings cannot be saved or
        // cleared mid-connection; the finally block re-enables them on every outcome.
        TestEmailButton.IsEnabled = false;
        SaveEmailButton.IsEnabled = false;
        ClearEmailButton.IsEnabled = false;
        EmailCredentialStatusText.Text = "Testing IMAP connection...";

        try
        {
            // The 30-second token cancels the test, which surfaces as
            // `OperationCanceledException`. That catch must stay before the general `Exception`
            // catch, since it derives from it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var result = await ImapMfaCodeProvider.TestConnectionAsync(credentials, timeout.Token);
            EmailCredentialStatusText.Text =
                $"Connected to {credentials.ImapServer} as {credentials.EmailAddress}. Inbox opened read-only ({result.InboxMessageCount} messages).";
            AppendWorkflowLine("CREDENTIALS", "Email (OTP) IMAP connection test succeeded.");
        }
        catch (OperationCanceledException)
        {
            EmailCredentialStatusText.Text = "IMAP connection test timed out after 30 seconds.";
            AppendWorkflowLine("CREDENTIALS", "Email (OTP) IMAP connection test timed out.");
        }
        catch (Exception ex)
        {
            EmailCredentialStatusText.Text = $"IMAP connection failed: {ex.Message}";
            AppendWorkflowLine("CREDENTIALS", "Email (OTP) IMAP connection test failed.");
        }
        finally
        {
            TestEmailButton.IsEnabled = true;
            SaveEmailButton.IsEnabled = true;
            ClearEmailButton.IsEnabled = true;
        }
    }

    private async void ClearEmailButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the stored credentials first, then resets the form to its defaults: empty fields,
        // a hidden empty password, and the default IMAP server on port 993.
        await _emailCredentialStore!.ClearAsync();
        EmailAddressTextBox.Clear();
        SetPasswordFieldHidden(EmailPasswordBox, EmailPasswordReveal, EmailPasswordEye, string.Empty);
        TrustedForwarderEmailTextBox.Clear();
        ImapServerTextBox.Text = "imap.gmail.com";
        ImapPortTextBox.Text = "993";
        EmailCredentialStatusText.Text = "Saved email credentials cleared.";
    }

    private bool TryReadEmailSettingsFromForm(out StoredEmailCredentials? credentials)
    {
        credentials = null;
        // Text fields are trimmed, but the password is used exactly as entered.
        string emailAddress = EmailAddressTextBox.Text.Trim();
        string password = CurrentEmailPassword;
        string trustedForwarder = TrustedForwarderEmailTextBox.Text.Trim();
        string imapServer = ImapServerTextBox.Text.Trim();

        // Checks run in order and stop at the first failure, so only one message is shown even if
        // several fields are wrong.
        if (string.IsNullOrWhiteSpace(emailAddress))
        {
            EmailCredentialStatusText.Text = "Enter the email address that receives MFA codes.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            EmailCredentialStatusText.Text = "Enter the email app password.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(imapServer))
        {
            EmailCredentialStatusText.Text = "Enter the IMAP server.";
            return false;
        }

        // Rejects non-numeric text and ports outside 1–65535; for example "abc", "0" and "70000"
        // all fail, while "993" passes.
        if (!int.TryParse(ImapPortTextBox.Text.Trim(), out int imapPort) || imapPort is < 1 or > 65535)
        {
            EmailCredentialStatusText.Text = "Enter a valid numeric IMAP port (993 is typical for IMAP over SSL).";
            return false;
        }

        // A blank trusted-forwarder field is stored as null rather than as an empty string.
        credentials = new StoredEmailCredentials(
            emailAddress,
            password,
            imapServer,
            imapPort,
            string.IsNullOrWhiteSpace(trustedForwarder) ? null : trustedForwarder);
        return true;
    }

    private void DeveloperToolsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (NavDeveloperButton is null)
        {
            return;
        }

        bool enabled = DeveloperToolsCheckBox.IsChecked == true;
        NavDeveloperButton.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // When developer tools are turned off while the developer page is selected, navigation
        // moves to Home so the hidden page does not stay selected.
        if (!enabled && NavDeveloperButton.IsChecked == true)
        {
            NavHomeButton.IsChecked = true;
        }

        UpdateDeveloperRecorderUi();
        SaveShellSettings();
    }

    private void NotificationsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        SaveShellSettings();
    }

    private void CdpLoginCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Events are not written while shell state is being loaded, so restoring saved settings
        // does not log a target change.
        UpdateAutomationTarget(writeEvent: !_loadingShellState);
        SaveShellSettings();
    }

    private void VimComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes during loading, or before the shell state has loaded, are ignored so
        // they are neither applied nor saved back.
        if (_loadingShellState || !_shellStateLoaded)
        {
            return;
        }

        ApplyDetectedInterface();
        SaveShellSettings();
        AppendWorkflowLine("VIM", _selectedInterface!.Display);
    }

    private void AccountRow_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string `Tag` gets the fallback label, which matches no named case and
        // so shows the license snapshot's message.
        string value = (sender as FrameworkElement)?.Tag as string ?? "This feature";
        AccountStatusText.Text = value switch
        {
            "Billing & Subscription" or "Invoices" => "Manage billing at https://api.vendor.example/account.",
            "Token Expiration" => _licenseSnapshot.ExpiresAt is null
                ? "No license token is saved."
                : $"Current token expires {_licenseSnapshot.ExpiresAt.Value.LocalDateTime:g}.",
            _ => _licenseSnapshot.Message,
        };
    }

    private async void AccountRequestCodeButton_Click(object sender, RoutedEventArgs e)
    {
        await RequestLicenseCodeAsync();
    }

    private async void AccountVerifyCodeButton_Click(object sender, RoutedEventArgs e)
    {
        await VerifyLicenseCodeAsync();
    }

    private async void AccountRefreshLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLicenseOnceAsync(userInitiated: true);
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        await SignOutLicenseAsync();
    }

    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFeedbackDialog(null);
    }

    private void OpenFeedbackDialog(WorkflowRun? selectedRun)
    {
        // The feedback dialog receives the storage options, license client, licensed email and an
        // optional run; the Feedback button passes no run.
        var dialog = new FeedbackDialog(_storageOptions, _licenseClient!, _licenseSnapshot.Email, selectedRun)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }
}
