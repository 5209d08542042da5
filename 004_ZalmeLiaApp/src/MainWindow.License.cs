using ZalmeLia.Core;

namespace ZalmeLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Asks the licence server for a fresh token with the saved device token and stores it. A lock
    /// answer locks the licence locally; any other failure keeps the saved licence as it is. Runs
    /// from the UI and from the background monitor, so the UI work goes through the dispatcher.
    /// </summary>
    private async Task RefreshLicenseOnceAsync(bool userInitiated, CancellationToken cancellationToken = default)
    {
        // Taken once so every step below uses the same licence, even if the field is replaced
        // meanwhile by sign-out or by another refresh.
        var stored = _storedLicense;
        if (stored is null)
        {
            if (userInitiated)
            {
                AccountStatusText.Text = "Sign in before refreshing the license.";
            }

            return;
        }

        if (userInitiated)
        {
            SetAccountButtonsEnabled(false);
            AccountStatusText.Text = "Refreshing license...";
        }

        try
        {
            var result = await _licenseClient.RefreshAsync(stored.DeviceToken, CurrentAppVersion, cancellationToken);
            await _licenseStore.SaveSignedInAsync(stored.Email, stored.DeviceToken, result.LicenseToken, result.Plan, result.Status, result.ExpiresAt, cancellationToken);
            // The stored copy is reloaded rather than built from the result, so the in-memory
            // licence matches what the store actually wrote.
            var reloaded = await _licenseStore.LoadAsync(cancellationToken);
            await Dispatcher.InvokeAsync(() =>
            {
                _storedLicense = reloaded;
                EvaluateStoredLicense(userInitiated);
            });
        }
        catch (LicenseClientException exception) when (IsLicenseLockResponse(exception))
        {
            // The lock keeps the saved email and tokens and adds only the lock time and reason,
            // with "locked" when the server gives none.
            var locked = stored with { LockedAt = DateTimeOffset.Now, LockedReason = exception.Reason ?? "locked" };
            await Dispatcher.InvokeAsync(() =>
            {
                _storedLicense = locked;
                EvaluateStoredLicense(true);
                AppendWorkflowLine("LICENSE", "License locked by the license server: " + (exception.Reason ?? exception.Message));
            });
            // Saved with no cancellation, so a stop request cannot leave the lock only in memory;
            // a failing save propagates to the caller.
            await _licenseStore.SaveAsync(locked, CancellationToken.None);
        }
        catch (LicenseClientException exception)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (userInitiated)
                {
                    AccountStatusText.Text = FormatLicenseClientError(exception);
                }

                AppendLicenseDiagnostics("Refresh License", exception);
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only this token's cancellation propagates; any other cancellation falls to the
            // general handler below and is logged as a skipped refresh.
            throw;
        }
        catch (Exception exception)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (userInitiated)
                {
                    AccountStatusText.Text = "Could not refresh license: " + exception.Message;
                }

                AppendWorkflowLine("LICENSE", "License refresh skipped: " + exception.Message);
            });
        }
        finally
        {
            // Re-enabled only when this call disabled them, so a background refresh never enables
            // buttons another operation disabled.
            if (userInitiated)
            {
                SetAccountButtonsEnabled(true);
            }
        }
    }
}
