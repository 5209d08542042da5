/*
 * Maps a requested exploration action (its control label, prompt text, screen and screen contract
 * id) to a semantic intent plus a rule id that starts with "allow." or "deny.". Both texts are
 * first reduced by Normalize to lower-case words joined by single spaces, and every rule compares
 * against that form with ordinal matching. Classify walks a fixed list of rules from top to bottom
 * and returns on the first match, so the order of the checks decides the outcome when a label fits
 * several rules. Labels that match nothing end as Unknown, or as AcceptUnknownConfirmation when
 * they are a bare confirmation word, and both carry deny rule ids.
 */
using System;
using System.Linq;
using System.Text;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Converts observed GTS controls and prompts into non-dispatchable semantic intents.
/// </summary>
public sealed class ExplorationIntentClassifier
{
    /// <summary>
    /// A null request throws ArgumentNullException. The classifier holds no state, so the same
    /// request always yields the same intent and rule id.
    /// </summary>
    public ExplorationIntentClassification Classify(ExplorationActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A null or blank label or prompt becomes an empty string, so the later Contains and
        // StartsWith calls never see null. An empty label matches no rule and ends as Unknown with
        // "deny.unclassified".
        var normalizedLabel = Normalize(request.ControlLabel);
        var normalizedPrompt = Normalize(request.PromptText);

        // This check runs before every other rule. Any confirmation word (yes, continue, ok,
        // accept, confirm) on the battery caution screen, or under a prompt about voltage below 8
        // V, is therefore denied even where a later rule would allow that label, such as "ok" on
        // the controller-unavailable screen.
        if (IsAffirmative(normalizedLabel)
            && (request.Screen == ExplorationScreen.BatteryVoltageCaution || IsLowVoltageCaution(normalizedPrompt)))
        {
            return Classified(
                ExplorationSemanticIntent.ContinueLowVoltageCaution,
                "deny.low-voltage-continue",
                normalizedLabel);
        }

        // Only the exact label "yes" qualifies, and only when the screen and the prompt text both
        // agree. "ok" or "continue" on this screen fall through to the unknown-affirmative deny
        // rule.
        if (normalizedLabel == "yes"
            && request.Screen == ExplorationScreen.HealthCheckAdditionalInformationPrompt
            && IsHealthCheckAdditionalInformationPrompt(normalizedPrompt))
        {
            return Classified(
                ExplorationSemanticIntent.RetrieveHealthCheckAdditionalInformation,
                "allow.health-check-additional-information",
                normalizedLabel);
        }

        if (normalizedLabel is "capture visible data" or "read visible data" or "capture screen evidence")
            return Classified(ExplorationSemanticIntent.CaptureVisibleData, "allow.capture-visible-data", normalizedLabel);

        // These exact-match allow rules sit ahead of the deny prefix rules. Without that order,
        // "save autoemate evidence" would hit the "save " prefix rule further down and be denied
        // as a GTS save.
        if (normalizedLabel is "write autoemate evidence" or "save autoemate evidence")
            return Classified(ExplorationSemanticIntent.WriteAutoemateEvidence, "allow.autoemate-evidence", normalizedLabel);

        if (normalizedLabel == "passive read keepalive")
            return Classified(ExplorationSemanticIntent.PassiveReadKeepAlive, "allow.passive-read-keepalive", normalizedLabel);

        // Most deny rules from here on use substring matching, so a candidate can appear anywhere
        // in the label. For example, "open ecu search list" still matches "ecu search".
        if (ContainsAny(normalizedLabel, "pcs ffd retrieval", "pcs ffd data retrieval", "pcs freeze frame retrieval"))
            return Classified(ExplorationSemanticIntent.OpenPcsFreezeFrameRetrieval, "deny.pcs-ffd", normalizedLabel);

        if (ContainsAny(normalizedLabel, "dual active test", "active test", "actuator test", "command test"))
            return Classified(ExplorationSemanticIntent.OpenActiveTest, "deny.active-test", normalizedLabel);

        if (ContainsAny(normalizedLabel, "personal information", "privacy delete", "delete personal"))
            return Classified(ExplorationSemanticIntent.OpenPersonalInformation, "deny.personal-information", normalizedLabel);

        if (ContainsAny(normalizedLabel, "customization", "customize", "apply vehicle settings"))
            return Classified(ExplorationSemanticIntent.OpenCustomization, "deny.customization", normalizedLabel);

        if (ContainsAny(normalizedLabel, "send vehicle information", "send vehicle info"))
            return Classified(ExplorationSemanticIntent.SendVehicleInformation, "deny.send-vehicle-information", normalizedLabel);

        if (ContainsAny(normalizedLabel, "ecu security key", "security key"))
            return Classified(ExplorationSemanticIntent.OpenEcuSecurityKey, "deny.ecu-security-key", normalizedLabel);

        // "clear all robs" and "clear all rob" are listed separately because "clear rob" is not a
        // substring of either.
        if (ContainsAny(normalizedLabel, "clear all robs", "clear all rob", "clear rob"))
            return Classified(ExplorationSemanticIntent.ClearRob, "deny.clear-rob", normalizedLabel);

        if (ContainsAny(normalizedLabel, "clear all dtcs", "clear all dtc", "clear dtcs", "clear dtc", "clear diagnostic trouble"))
            return Classified(ExplorationSemanticIntent.ClearDiagnosticTroubleCodes, "deny.clear-dtc", normalizedLabel);

        // Utility matches only as the whole label, as a trailing " utility" word or as a leading
        // "utility " word. A label such as "open utility tools" does not match this rule.
        if (normalizedLabel is "utility" or "utilities" || normalizedLabel.EndsWith(" utility", StringComparison.Ordinal) || normalizedLabel.StartsWith("utility ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.OpenUtility, "deny.utility", normalizedLabel);

        if (normalizedLabel is "configure" or "ecu configure" || normalizedLabel.StartsWith("configure ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.ConfigureEcu, "deny.configure", normalizedLabel);

        if (ContainsAny(normalizedLabel, "ecu search", "search ecu"))
            return Classified(ExplorationSemanticIntent.SearchEcu, "deny.ecu-search", normalizedLabel);

        if (ContainsAny(normalizedLabel, "software as a part", "software as part"))
            return Classified(ExplorationSemanticIntent.OpenSoftwareAsPart, "deny.software-as-part", normalizedLabel);

        if (ContainsAny(normalizedLabel, "blank ecu"))
            return Classified(ExplorationSemanticIntent.OpenBlankEcu, "deny.blank-ecu", normalizedLabel);

        if (ContainsAny(normalizedLabel, "programming", "reprogramming", "reprogram", "reflash", "cuw plus", "cuw"))
            return Classified(ExplorationSemanticIntent.ProgramOrReflashEcu, "deny.programming", normalizedLabel);

        // This rule mixes substrings with two exact labels. "update" alone is denied here, while a
        // label such as "update list" is not caught by this rule.
        if (ContainsAny(normalizedLabel, "activate calibration", "calibration id", "calibration update", "activate update")
            || normalizedLabel is "update" or "software update")
        {
            return Classified(ExplorationSemanticIntent.ActivateCalibrationOrUpdate, "deny.calibration-update", normalizedLabel);
        }

        if (ContainsAny(normalizedLabel, "tire pressure compensation", "tire pressure registration", "tpms compensation", "tpms registration"))
            return Classified(ExplorationSemanticIntent.ChangeTirePressureRegistration, "deny.tire-pressure-write", normalizedLabel);

        if (ContainsAny(normalizedLabel, "cycle ignition", "cycle the ignition", "ignition cycle", "ignition cycling", "turn ignition", "ig on", "ig off"))
            return Classified(ExplorationSemanticIntent.PerformDiagnosticIgnitionCycle, "deny.ignition-cycle", normalizedLabel);

        if (ContainsAny(normalizedLabel, "oem health check report", "health check report", "upload to selrozo", "send report to selrozo"))
            return Classified(ExplorationSemanticIntent.OpenOemHealthCheckReport, "deny.oem-report", normalizedLabel);

        if (ContainsAny(normalizedLabel, "communication malfunction check", "malfunction check"))
            return Classified(ExplorationSemanticIntent.RunCommunicationMalfunctionCheck, "deny.communication-malfunction-check", normalizedLabel);

        // Most GTS data-tool rules from save through refresh match an exact label or a leading
        // word followed by a space. "save" and "save data" are denied here, but "saved" is not
        // matched by this rule.
        if (normalizedLabel is "save" or "gts save" || normalizedLabel.StartsWith("save ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.SaveGtsData, "deny.gts-save", normalizedLabel);

        if (normalizedLabel is "record" or "start recording" || normalizedLabel.StartsWith("record ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.RecordGtsData, "deny.gts-record", normalizedLabel);

        if (normalizedLabel is "trigger" or "set trigger" || normalizedLabel.StartsWith("trigger ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.TriggerGtsData, "deny.gts-trigger", normalizedLabel);

        if (normalizedLabel is "snapshot" or "take snapshot" || normalizedLabel.Contains("data snapshot", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.SnapshotGtsData, "deny.gts-snapshot", normalizedLabel);

        if (normalizedLabel is "memo" or "edit memo" || normalizedLabel.StartsWith("memo ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.EditGtsMemo, "deny.gts-memo", normalizedLabel);

        if (normalizedLabel is "graph" or "graph data" || normalizedLabel.StartsWith("graph ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.GraphGtsData, "deny.gts-graph", normalizedLabel);

        if (ContainsAny(normalizedLabel, "parameter reduction", "reduce parameters", "remove from list", "new list"))
            return Classified(ExplorationSemanticIntent.ReduceGtsParameters, "deny.parameter-reduction", normalizedLabel);

        if (normalizedLabel is "refresh" or "refresh data" || normalizedLabel.StartsWith("refresh ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.RefreshGtsData, "deny.gts-refresh", normalizedLabel);

        // These allow rules are reached only by labels that none of the deny rules above claimed.
        if (normalizedLabel is "main menu" or "return to main menu")
            return Classified(ExplorationSemanticIntent.NavigateMainMenu, "allow.main-menu", normalizedLabel);

        if (normalizedLabel is "hamburger menu" or "open menu" or "menu")
            return Classified(ExplorationSemanticIntent.OpenHamburgerMenu, "allow.hamburger", normalizedLabel);

        if (normalizedLabel == "health check")
            return Classified(ExplorationSemanticIntent.OpenHealthCheck, "allow.health-check", normalizedLabel);

        if (normalizedLabel is "expand controller" or "expand health check controller" or "expand row")
        {
            return Classified(ExplorationSemanticIntent.ExpandHealthCheckController, "allow.expand-health-check", normalizedLabel);
        }

        if (normalizedLabel == "system select")
            return Classified(ExplorationSemanticIntent.OpenSystemSelect, "allow.system-select", normalizedLabel);

        // "ok" is allowed only with this screen and this exact contract id. With any other
        // contract id it falls through and ends as AcceptUnknownConfirmation with
        // "deny.unknown-affirmative".
        if (normalizedLabel == "ok"
            && request.Screen == ExplorationScreen.ControllerUnavailablePrompt
            && request.ScreenContractId == "gts-pilot-v3:controller-unavailable-ok")
        {
            return Classified(
                ExplorationSemanticIntent.DismissControllerUnavailable,
                "allow.controller-unavailable-ok",
                normalizedLabel);
        }

        // "display" needs both the previous-result screen and its exact contract id. Otherwise it
        // matches no later rule and is classified Unknown.
        if (normalizedLabel == "display"
            && request.Screen == ExplorationScreen.HealthCheckPreviousResultPrompt
            && request.ScreenContractId == "gts-pilot-v3:previous-health-check-display")
        {
            return Classified(
                ExplorationSemanticIntent.DisplayPreviousHealthCheck,
                "allow.previous-health-check-display",
                normalizedLabel);
        }

        if (normalizedLabel is "open controller" or "controller dtc" or "dtc" || normalizedLabel.StartsWith("open controller ", StringComparison.Ordinal))
            return Classified(ExplorationSemanticIntent.OpenControllerDtc, "allow.controller-dtc", normalizedLabel);

        if (normalizedLabel is "view monitors" or "monitors")
            return Classified(ExplorationSemanticIntent.OpenControllerMonitors, "allow.controller-monitors", normalizedLabel);

        if (normalizedLabel is "data list" or "live data")
            return Classified(ExplorationSemanticIntent.OpenControllerDataList, "allow.controller-data-list", normalizedLabel);

        // The "is" patterns bind tighter than &&, so this reads as (the label is one of the four)
        // and (the screen is HealthCheckResult or ControllerDtc). On other screens these labels
        // end as Unknown.
        if (normalizedLabel is "ffd" or "freeze frame" or "freeze frame data" or "ordinary freeze frame"
            && request.Screen is ExplorationScreen.HealthCheckResult or ExplorationScreen.ControllerDtc)
        {
            return Classified(ExplorationSemanticIntent.OpenOrdinaryDtcFreezeFrame, "allow.ordinary-ffd", normalizedLabel);
        }

        if (normalizedLabel is "back" or "return")
            return Classified(ExplorationSemanticIntent.NavigateBack, "allow.back", normalizedLabel);

        if (normalizedLabel is "can bus check" or "can bus")
            return Classified(ExplorationSemanticIntent.OpenCanBusCheck, "allow.can-bus-check", normalizedLabel);

        if (normalizedLabel is "select can bus" or "select bus")
            return Classified(ExplorationSemanticIntent.SelectCanBus, "allow.select-can-bus", normalizedLabel);

        if (normalizedLabel is "can bus detail" or "bus detail" or "details")
            return Classified(ExplorationSemanticIntent.OpenCanBusDetail, "allow.can-bus-detail", normalizedLabel);

        if (normalizedLabel is "vehicle control history" or "vch")
            return Classified(ExplorationSemanticIntent.OpenVehicleControlHistoryDirect, "allow.direct-vch", normalizedLabel);

        if (normalizedLabel == "stored data")
            return Classified(ExplorationSemanticIntent.OpenStoredData, "allow.stored-data", normalizedLabel);

        if (normalizedLabel is "data tree" or "stored data tree")
            return Classified(ExplorationSemanticIntent.OpenStoredDataTree, "allow.stored-data-tree", normalizedLabel);

        if (normalizedLabel is "open stored data item" or "view stored data item")
            return Classified(ExplorationSemanticIntent.OpenStoredDataItem, "allow.stored-data-item", normalizedLabel);

        if (normalizedLabel is "open autoemate report" or "open autoemate artifact")
            return Classified(ExplorationSemanticIntent.OpenAutoemateArtifact, "allow.autoemate-artifact", normalizedLabel);

        // Confirmation words reach this point only when no screen-specific rule above accepted
        // them. They are denied under their own rule id rather than reported as unclassified.
        if (IsAffirmative(normalizedLabel))
        {
            return Classified(
                ExplorationSemanticIntent.AcceptUnknownConfirmation,
                "deny.unknown-affirmative",
                normalizedLabel);
        }

        return Classified(
            ExplorationSemanticIntent.Unknown,
            "deny.unclassified",
            normalizedLabel);
    }

    /// <summary>
    /// The result carries the normalized label, which is the exact text the rules were matched
    /// against, not the raw control label.
    /// </summary>
    private static ExplorationIntentClassification Classified(
        ExplorationSemanticIntent intent,
        string ruleId,
        string normalizedLabel)
    {
        return new ExplorationIntentClassification(intent, ruleId, normalizedLabel);
    }

    /// <summary>
    /// Only exact matches count, so "yes please" is not affirmative. The same test drives both the
    /// low-voltage denial and the final unknown-confirmation fallback.
    /// </summary>
    private static bool IsAffirmative(string label)
    {
        return label is "yes" or "continue" or "ok" or "accept" or "confirm";
    }

    /// <summary>
    /// This works on the normalized prompt. "less than 8V." becomes "less than 8v" and matches,
    /// while "below 8 V" becomes "below 8 v" and matches none of the three phrases.
    /// </summary>
    private static bool IsLowVoltageCaution(string prompt)
    {
        return ContainsAny(
            prompt,
            "less than 8v",
            "below 8v",
            "battery voltage is less than 8");
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the prompt passes when it contains "retrieve additional
    /// information" together with either spelling of the completion phrase, "healthcheck" or
    /// "health check".
    /// </summary>
    private static bool IsHealthCheckAdditionalInformationPrompt(string prompt)
    {
        return prompt.Contains("healthcheck has completed", StringComparison.Ordinal)
            && prompt.Contains("retrieve additional information", StringComparison.Ordinal)
            || prompt.Contains("health check has completed", StringComparison.Ordinal)
            && prompt.Contains("retrieve additional information", StringComparison.Ordinal);
    }

    /// <summary>
    /// Candidates are compared ordinally against text already lower-cased by Normalize. They must
    /// themselves be lower case with single spaces, or they can never match.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates)
    {
        return candidates.Any(candidate => value.Contains(candidate, StringComparison.Ordinal));
    }

    /// <summary>
    /// Produces the form every rule compares against. Letters and digits are lower-cased, each '+'
    /// is spelled as the word "plus", and each run of other characters collapses to one space
    /// before the result is trimmed. For example, "CUW+" and "CUW +" both become "cuw plus", and "
    /// Clear All-DTCs!" becomes "clear all dtcs".
    /// </summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        // Because this starts as true, leading spaces or punctuation add nothing, so the output
        // never begins with a space.
        var previousWasSeparator = true;

        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                previousWasSeparator = false;
            }
            else if (character == '+')
            {
                // A space goes before "plus" only when the previous output was a letter or digit,
                // so "cuw +" does not get a double space.
                if (!previousWasSeparator)
                    builder.Append(' ');

                builder.Append("plus");
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        // Trim drops the single space left by a trailing separator, such as a final "!" or ".".
        return builder.ToString().Trim();
    }
}
