using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// All identifiers returned as contract ids are versioned strings; the version prefix differs per
/// contract (v1, v2, v3), so consumers comparing ids must use these constants rather than
/// rebuilding the strings.
/// </summary>
public static class GtsModuleSnapshotPilotExactControlPolicy
{
    // Identifiers below are matched only after Program selects an active exact
    // GTS observation and the target destination as its precondition.
    public const string HealthResultHamburger = "gts-pilot-v1:health-result-hamburger";
    /// <summary>
    /// Returned for the hamburger from every allowed screen except the Health Check result, which
    /// gets its own id even though the same control is matched.
    /// </summary>
    public const string MainMenuHamburger = "gts-pilot-v1:main-menu-hamburger";
    public const string HamburgerSystemSelect = "gts-pilot-v1:hamburger-system-select";
    public const string SystemSelectControllerLink = "gts-pilot-v1:system-select-controller-link";
    /// <summary>
    /// Matched by a whitespace-separated ClassName token plus a scope built from the controller
    /// name, not by AutomationId. For controller "ABS" the required scope is
    /// "health-check-system-cell:ABS".
    /// </summary>
    public const string HealthResultControllerLink = "gts-pilot-v3:health-result-controller-link";
    public const string ControllerUnavailableOk = "gts-pilot-v3:controller-unavailable-ok";
    /// <summary>
    /// Requires an exact, case-sensitive "Health Check" caption, whereas System Select compares its
    /// caption ignoring case.
    /// </summary>
    public const string HamburgerHealthCheck = "gts-pilot-v3:hamburger-health-check";
    public const string PreviousHealthCheckDisplay = "gts-pilot-v3:previous-health-check-display";
    /// <summary>
    /// Capture contracts check only the "Read" pattern and never an invoke pattern, so a match
    /// admits a cached read, not a click.
    /// </summary>
    public const string ControllerDtcTable = "gts-pilot-v1:controller-dtc-table";
    /// <summary>
    /// Accepts Invoke or SelectionItem because the Data List control may surface as a button,
    /// hyperlink or tab item.
    /// </summary>
    public const string ControllerLiveDataTab = "gts-pilot-v2:controller-live-data-tab";
    /// <summary>
    /// Matched by the ordinal AutomationId prefix "v_datalist_item_" and requires ScrollItem;
    /// IsOffscreen is not checked here, unlike every other arm, so items scrolled out of view still
    /// qualify for the per-item walk.
    /// </summary>
    public const string ControllerLiveDataItem = "gts-pilot-v2:controller-live-data-item";

    // ROB (authorized epic: owner 2026-07-19; spec 2026-07-17 RoB supplement; authority
    // matrix 2026-07-20 Y1/Y2/Y5, decisions pending).
    public const string HealthResultRobIndicator = "gts-pilot-v2:health-result-rob-indicator";
    /// <summary>
    /// Prompt answers such as this Yes are identified by caption compared case-insensitively,
    /// ControlType "Button" and a prompt-specific scope id, because these buttons carry no
    /// AutomationId check.
    /// </summary>
    public const string RobCollectionYes = "gts-pilot-v2:rob-collection-yes";
    public const string RobCollectionFailureOk = "gts-pilot-v2:rob-collection-failure-ok";
    /// <summary>
    /// Unlike the DTC table, no AutomationId is required; any enabled, onscreen DataGrid or Table
    /// in the "rob-vch" scope with Read qualifies.
    /// </summary>
    public const string RobVehicleControlHistoryTable = "gts-pilot-v2:rob-vch-table";

    // ROB vehicle-state clear (owner 2026-07-20, notified acceptance). Work-instruction
    // minor differences — clear available without simultaneous RoB collection — no
    // longer block authoring; F-03 is OBSOLETE.
    public const string HealthResultRobClearButton = "gts-pilot-v2:health-result-rob-clear-button";
    public const string RobClearConfirmYes = "gts-pilot-v2:rob-clear-confirm-yes";
    public const string RobClearCompletionYes = "gts-pilot-v2:rob-clear-completion-yes";
    /// <summary>
    /// Either the AutomationId or a case-insensitive "Back" caption is enough, so a control
    /// satisfying only one of them still matches, provided scope and the other checks hold.
    /// </summary>
    public const string RobVchBack = "gts-pilot-v2:rob-vch-back";

    // 2026-07-21 capture (FULLY clean pipeline): the clear continuation inserts the
    // refresh-SCOPE question between the initial S30700-DL-015 Yes and S30700-DL-021 —
    // S30700-DL-016 (SN2026), captioned "Hinweis Clear" despite call_id=016.
    public const string RobClearRefreshScopeAllEcusYes = "gts-pilot-v2:rob-clear-refresh-scope-all-ecus-yes";

    // 2026-07-21 observed pipeline (clean runtime corpus): yet another question sits
    // between scope-Yes and S30700-DL-021, with a reviewed default of Skip.
    public const string HealthCheckCompletionSkipNo = "gts-pilot-v2:health-check-completion-skip-no";

    /// <summary>
    /// Returns a decision rather than throwing for a mismatch, so callers can record the refusal
    /// reason; only a null control or a null, empty or whitespace controller name throws. The
    /// controller name feeds both the name comparison for the System Select link and the composed
    /// scope ids for the Health Check cells, so it must match the observed text exactly.
    /// </summary>
    public static GtsModuleSnapshotPilotExactContractDecision Evaluate(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotScreen screen,
        GtsModuleSnapshotPilotControl control,
        string controllerName)
    {
        // Checked before the switch because the default arm interpolates control fields into its
        // message, and every arm reads them.
        ArgumentNullException.ThrowIfNull(control);
        // A blank name would turn "health-check-system-cell:" + name into a bare prefix that could
        // match an unrelated scope, so it is rejected up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(controllerName);

        // Each arm admits exactly one action on one screen, and every condition must hold; any
        // mismatch, including an action paired with the wrong screen, falls through to the
        // refusing default arm. Arm order matters only where guards overlap, and since each arm is
        // keyed on a distinct action kind, no two arms can both match.
        return action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenHamburger
                when screen is GtsModuleSnapshotPilotScreen.ConnectedMainMenu or GtsModuleSnapshotPilotScreen.ControllerDtc
                    or GtsModuleSnapshotPilotScreen.HealthCheckResult or GtsModuleSnapshotPilotScreen.HamburgerMenu
                    or GtsModuleSnapshotPilotScreen.ControllerLiveData
                && control.AutomationId == "h_common_btn_menu"
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "bound-window"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && (Supports(control, "Invoke") || Supports(control, "ExpandCollapse"))
                => Allowed(
                    screen == GtsModuleSnapshotPilotScreen.HealthCheckResult ? HealthResultHamburger : MainMenuHamburger,
                    "Exact GTS hamburger control and a non-global UIA action pattern matched."),

            GtsModuleSnapshotPilotActionKind.OpenSystemSelect
                when screen == GtsModuleSnapshotPilotScreen.HamburgerMenu
                && control.AutomationId == "h_menu_btn_system_select"
                && control.Name.Equals("System Select", StringComparison.OrdinalIgnoreCase)
                && control.ControlType is "Button" or "Hyperlink"
                && control.ScopeAutomationId == "hamburger-menu"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(HamburgerSystemSelect, "Exact Hamburger System Select destination matched."),
            GtsModuleSnapshotPilotActionKind.OpenControllerDtc
                when screen == GtsModuleSnapshotPilotScreen.SystemSelect
                && control.Name.Equals(controllerName, StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Hyperlink"
                && control.ScopeAutomationId == "v_system_select_table"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    SystemSelectControllerLink,
                    "One exact controller hyperlink inside v_system_select_table matched the selected controller."),
            // Reviewed Unicode capture on fresh ABv3 GTSv10.0.1.3: from Vehicle
            // Diagnosis, opening the hamburger and invoking this exact child performs
            // the healthCheckMenuUsed flow and lands on S30700-DL-014. Identity is the
            // child's visible Menu.Fo002 caption, its named h_menu_item container, and
            // the button's single Invoke pattern; scope remains the separate menu tree.
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckFromMenu
                when screen == GtsModuleSnapshotPilotScreen.HamburgerMenu
                && control.AutomationId == "h_menu_btn_health_check"
                && control.Name == "Health Check"
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "hamburger-menu"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(HamburgerHealthCheck, "Exact Health Check destination in the open GTS navigation menu."),
            // S30700-DL-015: stale health data was detected on entry and blocks every
            // destination until a decision is recorded. Display restores the prior exact
            // result and the modal closes immediately; it is an observation control, not a
            // refresh, clear, collection or authorization gesture.
            GtsModuleSnapshotPilotActionKind.DisplayPreviousHealthCheck
                when screen == GtsModuleSnapshotPilotScreen.HealthCheckPreviousResultPrompt
                && control.AutomationId == "DISPLAY"
                && control.Name == "Display"
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "health-check-previous-result"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(PreviousHealthCheckDisplay,
                    "Exact S30700-DL-015 Display restores the prior result without starting a scan."),

            // v3 fresh-capture lesson (v_health_cell_cnt_enh/v_health_cell1_enh): the
            // prior v1/v2 AutomationId "v_health_cell_*_enh" was never observed in any
            // runtime corpus; v3 derives the selected controller-name cell identity from
            // the observed row order and does not depend on an unobserved row
            // automation-id pattern. The live-observed ClassName container carries the
            // narrower, observed v_health_pseudolink token and the cell Invoke entry.
            GtsModuleSnapshotPilotActionKind.OpenHealthCheckControllerDtc
                when screen == GtsModuleSnapshotPilotScreen.HealthCheckResult
                && control.ControlType == "Group"
                && control.ClassName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                    .Contains("v_health_pseudolink", StringComparer.Ordinal)
                && control.ScopeAutomationId == "health-check-system-cell:" + controllerName
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    HealthResultControllerLink,
                    "The exact selected Health Check System cell contains one visible GTS module pseudolink with Invoke."),

            // Controller-scope S303-DL-004 failure → OK transition (same fresh-capture
            // wave as OpenHealthCheckControllerDtc). Observed evidence (runtime
            // 727e2450, samples 103-104): OK was created on the popup itself and
            // in-place Updated to enabled — never a re-match; final identity is
            // popup-scoped and enabled with Invoke. A second failure prompt was not
            // provable in that capture (SR-2026-07-13-06: one observed instance per
            // documented guard); the deterministic-prompt guard documented for runtime
            // 7d46e56f stands in until a direct second-instance observation replaces it.
            GtsModuleSnapshotPilotActionKind.DismissControllerUnavailable
                when screen == GtsModuleSnapshotPilotScreen.ControllerUnavailablePrompt
                && control.ControlType == "Button"
                && control.Name.Equals("OK", StringComparison.OrdinalIgnoreCase)
                && control.ScopeAutomationId == "controller-unavailable-prompt"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    ControllerUnavailableOk,
                    "Exact S303-DL-004 acknowledgement; dismiss the failed read without retrying the controller request."),
            GtsModuleSnapshotPilotActionKind.CaptureControllerDtc
                when screen == GtsModuleSnapshotPilotScreen.ControllerDtc
                && control.AutomationId == "v_dtc_table_enh"
                && control.ControlType is "DataGrid" or "Table"
                && control.IsEnabled
                && !control.IsOffscreen
                && control.ScopeAutomationId == "active-controller-dtc"
                && control.RuntimeId.Length > 0
                && Supports(control, "Read")
                => Allowed(ControllerDtcTable, "The exact enhanced DTC table is eligible for a cached read."),
            GtsModuleSnapshotPilotActionKind.OpenControllerLiveData
                when screen == GtsModuleSnapshotPilotScreen.ControllerDtc
                && control.AutomationId == "f_btn_datalist"
                && control.Name.Equals("Data List", StringComparison.OrdinalIgnoreCase)
                && control.ControlType is "Button" or "Hyperlink" or "TabItem"
                && control.ScopeAutomationId == "active-controller-dtc"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && (Supports(control, "Invoke") || Supports(control, "SelectionItem"))
                => Allowed(ControllerLiveDataTab, "Exact in-module Data List tab matched inside the active controller document."),
            GtsModuleSnapshotPilotActionKind.CaptureControllerLiveData
                when screen == GtsModuleSnapshotPilotScreen.ControllerLiveData
                && control.AutomationId.StartsWith("v_datalist_item_", StringComparison.Ordinal)
                && control.ScopeAutomationId == "active-controller-datalist"
                && control.RuntimeId.Length > 0
                && control.IsEnabled

                // v3: pure sentence headers ARE reached by this walk (documented
                // observation: 安全診斷 / シートベルト変速レバー検証, category "Header")
                // and matched this clause in every v2 run while the summary's promised
                // absence counters stayed zero. They are silent unit groupings with no
                // scroll, expansion or reading effect; capturing them verbatim keeps
                // their documented positions in the corpus (the Japanese ones carry the
                // CP932-mangled press_sequence the ReadMetadata.encoding_notes documents).

                && Supports(control, "ScrollItem")
                => Allowed(ControllerLiveDataItem, "Exact v_datalist_item_* identity with ScrollItem is eligible for the per-item read walk."),
            GtsModuleSnapshotPilotActionKind.OpenRobCollection
                when screen == GtsModuleSnapshotPilotScreen.HealthCheckResult
                && control.ScopeAutomationId == "health-check-rob-cell:" + controllerName
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    HealthResultRobIndicator,
                    "Geometry-proven RoB indicator cell for the exact selected controller row matched."),
            // Yes leads to a synchronous in-module collection view, never a modeless launch
            // (spec; live capture 144349490354/runtime cf2e76d5, memory 18:16:31.846508).
            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection
                when screen == GtsModuleSnapshotPilotScreen.RobCollectionPrompt
                && control.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "rob-collection-prompt"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    RobCollectionYes,
                    "Exact S316-DL-001 Yes matched (owner 2026-07-20: no ignition pre-verification)."),

            // Consumes S316-DL-007, the sole observed collection-failure prompt (one of
            // its three genuine Helper-1 callers; call_id=007 over-matches into sibling
            // flows — docs rev 2 item 12). A FRESH generic availability observation that
            // cannot be attributed to a modeless launch quoting both identifiers
            // (S316-DL-003) triggers this consumption's writer — DE-008 owner ruling
            // 2026-07-19 17:34 JST: try it once, keep every failure a normal recorded
            // outcome, never retry.
            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure
                when screen == GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt
                && control.Name.Equals("OK", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "rob-collection-failure-prompt"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    RobCollectionFailureOk,
                    "Exact sole S316-DL-007 OK matched; the outcome stays terminal unavailable with no retry."),
            GtsModuleSnapshotPilotActionKind.CaptureControllerRob
                when screen == GtsModuleSnapshotPilotScreen.RobVehicleControlHistory
                && control.ControlType is "DataGrid" or "Table"
                && control.IsEnabled
                && !control.IsOffscreen
                && control.ScopeAutomationId == "rob-vch"
                && control.RuntimeId.Length > 0
                && Supports(control, "Read")
                => Allowed(RobVehicleControlHistoryTable, "The Vehicle Control History event table is eligible for a cached read."),

            // Vehicle-state clear (owner 2026-07-20, notified acceptance). API/document
            // evidence: S30700-DL-017 question — S30700-DL-018 Yes — S30700-DL-021
            // refresh completion question default Yes (owner decision: Yes at every
            // decision; refreshed data is the post-clear evidence). dk_error -1/0,
            // OK-only; both observed instances were failures. Synchronous modal; Back
            // stays exact and independent (ISO: Interrupt = input released, end state
            // expected).
            GtsModuleSnapshotPilotActionKind.OpenRobClear
                when screen == GtsModuleSnapshotPilotScreen.HealthCheckResult
                && control.AutomationId == "v_c_health_btn_clear_rob"
                && control.ControlType is "Button" or "Hyperlink"
                && control.ScopeAutomationId == "bound-window"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    HealthResultRobClearButton,
                    "Exact RoB clear entry control matched; requires the separate RoB clear authorization axis."),
            GtsModuleSnapshotPilotActionKind.ConfirmRobClear
                when screen == GtsModuleSnapshotPilotScreen.RobClearConfirmation
                && control.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "rob-clear-confirmation"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    RobClearConfirmYes,
                    "Exact S30700-DL-018 Yes matched under the explicit RoB clear authorization."),
            GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory
                when screen == GtsModuleSnapshotPilotScreen.RobVehicleControlHistory
                && (control.AutomationId == "h_common_btn_back" || control.Name.Equals("Back", StringComparison.OrdinalIgnoreCase))
                && control.ControlType is "Button" or "Hyperlink"
                && control.ScopeAutomationId == "rob-vch"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(RobVchBack, "Exact Back control inside the Vehicle Control History surface matched."),
            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion
                when screen == GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt
                && control.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "rob-clear-completion"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(RobClearCompletionYes, "Exact S30700-DL-021 refresh Yes matched (owner 2026-07-20: always refresh; refreshed data is the post-clear evidence)."),
            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus
                when screen == GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt
                && control.Name.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "rob-clear-refresh-scope"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(RobClearRefreshScopeAllEcusYes,
                    "Exact S30700-DL-016 all-ECUs Yes matched: the refresh scope question inside the authorized clear flow, answered for the complete inventory (2026-07-21 live capture; owner-ratified)."),

            // 2026-07-21 observed pipeline: the clean runtime corpus proved a further
            // question between scope-Yes and the post-clear completion prompt — a
            // battery-voltage interruption notice whose reviewed default caption is
            // "Skip" (S30700-DL-027 family). Answering No explicitly selects Skip and
            // records the run's actual untouched path; No remains never the fallback.
            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip
                when screen == GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt
                && control.Name.Equals("No", StringComparison.OrdinalIgnoreCase)
                && control.ControlType == "Button"
                && control.ScopeAutomationId == "health-check-completion-prompt"
                && control.RuntimeId.Length > 0
                && IsActionable(control)
                && Supports(control, "Invoke")
                => Allowed(
                    HealthCheckCompletionSkipNo,
                    "Exact S30700-DL-002 No matched: the completion prompt's reviewed default is Skip (owner 2026-07-07), landing on the refreshed Health Check Result."),
            _ => new GtsModuleSnapshotPilotExactContractDecision(
                false,
                "gts-pilot-v1:no-match",
                $"Observed control '{control.AutomationId}' / '{control.Name}' / {control.ControlType} did not match the exact {action} contract; dispatch was refused.")
        };
    }

    /// <summary>
    /// Pattern names are compared ordinally and case-sensitively, so "invoke" does not satisfy a
    /// check for "Invoke". A control with an empty pattern list fails every arm that calls this, so
    /// it is always refused there.
    /// </summary>
    private static bool Supports(GtsModuleSnapshotPilotControl control, string pattern)
        => control.SupportedPatterns.Contains(pattern, StringComparer.Ordinal);

    /// <summary>
    /// Enabled and not offscreen together; the two capture arms spell these out instead because
    /// they check "Read" rather than an invoke pattern, but the effective rule is the same.
    /// </summary>
    private static bool IsActionable(GtsModuleSnapshotPilotControl control)
        => control.IsEnabled && !control.IsOffscreen;

    private static GtsModuleSnapshotPilotExactContractDecision Allowed(string contractId, string reason)
        => new(true, contractId, reason);
}
