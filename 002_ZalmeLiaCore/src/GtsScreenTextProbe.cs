/*
 * Sorts a page's URL and visible text into candidate workflow screens, each with a score and the
 * single signal that fired. Evaluate runs a fixed list of substring checks, adding a match for
 * each one that is true, and adds at most one more match chosen from the vehicle-connection branch
 * classifier. It then keeps each screen's best-scoring match and orders what remains by score.
 * Ties are broken by the screen's position in the workflow state table's probe order.
 * Launch-loading text returns an empty result before any check runs.
 */
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

public static class GtsScreenTextProbe
{
    public static GtsScreenProbeResult Evaluate(string? url, string? visibleText)
    {
        // Null inputs become empty strings, so every check below runs on a real string and fails
        // to match instead of throwing.
        string normalizedUrl = url ?? string.Empty;
        string normalizedText = visibleText ?? string.Empty;
        List<GtsScreenProbeMatch> matches = [];

        // A page that still shows launch-loading text yields no candidates, even if its URL or
        // other text would match a screen.
        if (GtsResumeLongRunningStatePolicy.IsLaunchLoadingText(normalizedText))
        {
            return new GtsScreenProbeResult([]);
        }

        // Any URL containing "mfa-code" also contains "mfa", so it also fires the delivery URL
        // check below at 90, and the code prompt ranks first, 100 against 90.
        AddIf(matches, GtsWorkflowScreen.MfaCodePrompt, 100, "mfa-code-url",
            normalizedUrl.Contains("mfa-code", StringComparison.OrdinalIgnoreCase));
        // One-time-password wording counts as the code prompt only when none of the send or
        // validation-method phrases appear. Those phrases belong to the delivery screen, scored at
        // 85 below.
        AddIf(matches, GtsWorkflowScreen.MfaCodePrompt, 95, "mfa-code-text",
            Contains(normalizedText, "enter the code", "passcode", "verification code") ||
            (Contains(normalizedText, "one-time password", "one time password") &&
             !Contains(normalizedText, "Send one-time password", "Send one time password", "validation method")));
        AddIf(matches, GtsWorkflowScreen.MfaEmailDelivery, 90, "mfa-delivery-url",
            normalizedUrl.Contains("mfa", StringComparison.OrdinalIgnoreCase));
        AddIf(matches, GtsWorkflowScreen.MfaEmailDelivery, 85, "mfa-delivery-text",
            Contains(normalizedText, "DUO MFA", "validation method", "Send one-time password"));
        AddIf(matches, GtsWorkflowScreen.PasswordEntry, 96, "password-entry-url",
            normalizedUrl.Contains("/password.html", StringComparison.OrdinalIgnoreCase));
        AddIf(matches, GtsWorkflowScreen.PasswordEntry, 92, "password-entry-text",
            normalizedUrl.Contains("idm.selrozo", StringComparison.OrdinalIgnoreCase) &&
            Contains(normalizedText, "Enter password"));
        // A password-page URL on the identity host matches a password check (96 or 92) and also
        // this username check at 80, so the password screen sorts first on score.
        AddIf(matches, GtsWorkflowScreen.UsernameEntry, 80, "forgerock-url",
            normalizedUrl.Contains("login.html", StringComparison.OrdinalIgnoreCase) ||
            normalizedUrl.Contains("idm.selrozo", StringComparison.OrdinalIgnoreCase));
        AddIf(matches, GtsWorkflowScreen.UsernameEntry, 70, "sign-in-text",
            (normalizedUrl.Contains("idm.selrozo", StringComparison.OrdinalIgnoreCase) ||
             normalizedUrl.Contains("/GetResource/gts/", StringComparison.OrdinalIgnoreCase)) &&
            Contains(normalizedText, "SIGN IN", "Corporate Login"));
        AddIf(matches, GtsWorkflowScreen.LicenseCaution, 95, "license-caution",
            Contains(normalizedText, "caution") && Contains(normalizedText, "license", "expire"));
        // ContainsAll is case-sensitive and needs every phrase, so these exact-text signals miss
        // if the screen's casing or wording differs at all.
        AddIf(matches, GtsWorkflowScreen.UserInformationUnavailablePrompt, 110, "user-information-unavailable-exact-text",
            ContainsAll(normalizedText, "S30101-DL-001", "Unable to read user information. Opening setting screen now."));
        AddIf(matches, GtsWorkflowScreen.UserConfiguration, 105, "user-configuration-known-fields", ContainsAll(normalizedText, "User Configuration", "User ID", "User Name", "Brand", "Language", "Decision"));
        // At 140 this is the highest score in the list, so the confirmation outranks the exit menu
        // (125) and every other screen when their text appears together.
        AddIf(matches, GtsWorkflowScreen.ReturnToHomeConfirmation, 140, "return-to-home-exact-prompt", GtsExistingSessionResetContract.ContainsExactReturnHomePrompt(normalizedText) &&
            Contains(normalizedText, "Yes") && Contains(normalizedText, "No"));
        AddIf(matches, GtsWorkflowScreen.ExistingSessionExitMenu, 125, "existing-session-exit-menu",
            GtsExistingSessionResetContract.ContainsExitToHomeLabel(normalizedText) &&
            Contains(normalizedText, "Health Check Result", "Main Menu"));
        AddIf(matches, GtsWorkflowScreen.HealthCheckCompletionPrompt, 100, "completion-prompt",
            Contains(normalizedText, "HealthCheck has completed", "retrieve additional information"));
        AddIf(matches, GtsWorkflowScreen.HealthCheckPreparation, 120, "pre-scan-data-selection",
            GtsHealthCheckPreparationContract.IsPresent(normalizedText));
        AddIf(matches, GtsWorkflowScreen.HealthCheckReusePrompt, 110, "health-check-reuse-exact-text",
            ContainsAll(normalizedText, "S30700-DL-015", "display the last Health Check result?", "DISPLAY", "AGAIN"));
        AddIf(matches, GtsWorkflowScreen.HealthCheckResult, 85, "health-check-result", Contains(normalizedText, "Health Check Result") ||
            Contains(normalizedText, "DTC information") || Contains(normalizedText, "Checking - System"));
        AddIf(matches, GtsWorkflowScreen.RobCollectionFailurePrompt, 110, "rob-collection-failure-exact-text",
            ContainsAll(normalizedText, "S316-DL-007", "The data collection has failed. Confirm IG ON / Engine/Ready OFF.", "OK"));
        AddIf(matches, GtsWorkflowScreen.DtcClearInterimPrompt, 90, "dtc-clear-prompt",
            ContainsDtcClearConfirmationPrompt(normalizedText));
        AddIf(matches, GtsWorkflowScreen.ServerLogin, 70, "server-login", Contains(normalizedText, "Server Login"));
        // The classifier returns one branch, so this switch adds at most one vehicle match, and a
        // branch not listed adds nothing.
        switch (GtsVehicleConnectionBranchClassifier.FromVisibleText(normalizedText))
        {
            case GtsVehicleConnectionBranch.BatteryVoltageLowWarning:
                Add(matches, GtsWorkflowScreen.BatteryVoltageLowWizard, 100, "vehicle-low-voltage-warning");
                break;
            case GtsVehicleConnectionBranch.VinInputWizard:
                Add(matches, GtsWorkflowScreen.VehicleVinWizard, 95, "vehicle-vin-wizard");
                break;
            case GtsVehicleConnectionBranch.BusyOverlay:
                Add(matches, GtsWorkflowScreen.VehicleConnection, 80, "vehicle-connection-busy-overlay");
                break;
            case GtsVehicleConnectionBranch.VehicleConnectionConfirmation:
                Add(matches, GtsWorkflowScreen.VehicleConnection, 85, "vehicle-connection-confirmation");
                break;
            case GtsVehicleConnectionBranch.MainMenu:
                Add(matches, GtsWorkflowScreen.MainMenu, 85, "main-menu");
                break;
            case GtsVehicleConnectionBranch.ConnectToVehicleHome:
                Add(matches, GtsWorkflowScreen.ConnectToVehicle, 70, "connect-to-vehicle");
                break;
        }

        // For example, an MfaCodePrompt scored 100 by URL and 95 by text keeps only the 100 match,
        // so the text signal is dropped. If two different screens then tie at 100, the one earlier
        // in the probe order comes first.
        return new GtsScreenProbeResult(matches
            .GroupBy(match => match.Screen)
            .Select(group => group.OrderByDescending(match => match.Score).First())
            .OrderByDescending(match => match.Score)
            .ThenBy(match => DispatchRank(match.Screen))
            .ToArray());
    }

    private static void AddIf(List<GtsScreenProbeMatch> matches, GtsWorkflowScreen screen, int score, string signal, bool condition)
    {
        if (condition)
        {
            Add(matches, screen, score, signal);
        }
    }

    private static void Add(List<GtsScreenProbeMatch> matches, GtsWorkflowScreen screen, int score, string signal)
    {
        // Each match carries exactly one signal, and its contract name is looked up from the
        // screen's registered contract.
        matches.Add(new GtsScreenProbeMatch(screen, GtsScreenContracts.For(screen).ContractName, score, [signal]));
    }

    /// <summary>
    /// Scans the probe order from the start. A screen missing from it gets int.MaxValue and sorts
    /// after every listed screen on a score tie.
    /// </summary>
    private static int DispatchRank(GtsWorkflowScreen screen)
    {
        for (int index = 0; index < GtsWorkflowStateTable.ProbeOrder.Count; index++)
        {
            if (GtsWorkflowStateTable.ProbeOrder[index] == screen)
            {
                return index;
            }
        }

        return int.MaxValue;
    }

    /// <summary>
    /// True when any one term occurs, ignoring case, unlike ContainsAll, which needs every term
    /// with exact case.
    /// </summary>
    private static bool Contains(string text, params string[] terms)
    {
        return terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsAll(string text, params string[] terms)
    {
        return terms.All(term => text.Contains(term, StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts the text if the reviewed-prompt check passes, or clearing wording appears, or a
    /// clear-DTC label appears together with "Yes", "No" and "Are you sure".
    /// </summary>
    private static bool ContainsDtcClearConfirmationPrompt(string text)
    {
        return GtsDtcClearPromptText.IsReviewedPrompt(text)
            || Contains(text, "DTCs will be cleared", "clearing DTC")
            || (Contains(text, "Clear All DTC", "Clear DTC") &&
                Contains(text, "Yes") &&
                Contains(text, "No") &&
                Contains(text, "Are you sure"));
    }
}
