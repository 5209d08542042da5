/*
 * Gates RoB actions by pairing each action kind with the one screen on which it may run, and
 * stamps every outcome with a semantic intent, a rule id and a disposition. Evaluate sends read
 * actions through Allowed and clear-flow actions through RequireClearAuthorization, which checks
 * both an authorized flag and an exact acknowledgement text. ValidatesEvidence later re-checks a
 * recorded intent, rule id and disposition against the same pairings Evaluate produces, so the two
 * switches must be edited together. The Is* helpers classify screens, actions and rule-id prefixes
 * without looking at authorization.
 */
namespace ZalmeLia.Core.VehicleExploration;

public static class GtsRobActionPolicy
{
    /// <summary>
    /// Read actions return RoutineReadAllowed without looking at the authorization; clear actions go through
    /// RequireClearAuthorization. The authorization object must be non-null even for read actions.
    /// </summary>
    public static ExplorationActionDecision Evaluate(
        GtsModuleSnapshotPilotActionKind action,
        GtsModuleSnapshotPilotScreen observedScreen,
        GtsModuleSnapshotPilotAuthorization authorization)
    {
        // Because this check runs before the switch, a null authorization throws even for an
        // action that would otherwise be denied for being on the wrong screen.
        ArgumentNullException.ThrowIfNull(authorization);

        // Each arm matches only when both the action and the observed screen agree, and an allowed
        // action on any other screen falls to the default arm. For example, ConfirmRobClear
        // observed on HealthCheckResult yields Unknown intent, DeniedWrongScreen and rule id
        // rob-v1:deny, and authorization is never consulted. CaptureControllerRob and
        // ReturnFromRobHistory both match on RobVehicleControlHistory and differ only by action
        // kind.
        return action switch
        {
            GtsModuleSnapshotPilotActionKind.OpenRobCollection when
                observedScreen == GtsModuleSnapshotPilotScreen.HealthCheckResult =>
                Allowed(
                    ExplorationSemanticIntent.OpenRobCollectionFromHealthCheck,
                    "rob-v1:collection-open",
                    "Opening the geometry-proven RoB indicator for the selected controller row is a reviewed read-entry action."),

            GtsModuleSnapshotPilotActionKind.ConfirmRobCollection when
                observedScreen == GtsModuleSnapshotPilotScreen.RobCollectionPrompt =>
                Allowed(
                    ExplorationSemanticIntent.ConfirmRobCollectionPrompt,
                    "rob-v1:collection-yes",
                    "Exact S316-DL-001 Yes is owner-approved without ignition pre-verification; a wrong state self-corrects via S316-DL-007."),

            GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure when
                observedScreen == GtsModuleSnapshotPilotScreen.RobCollectionFailurePrompt =>
                Allowed(
                    ExplorationSemanticIntent.DismissRobCollectionFailurePrompt,
                    "rob-v1:failure-ok",
                    "Exact sole S316-DL-007 OK is dismissed once; the controller RoB outcome stays terminal unavailable with no retry."),

            GtsModuleSnapshotPilotActionKind.CaptureControllerRob when
                observedScreen == GtsModuleSnapshotPilotScreen.RobVehicleControlHistory =>
                Allowed(
                    ExplorationSemanticIntent.CaptureRobHistory,
                    "rob-v1:vch-read",
                    "Reading the visible Vehicle Control History event table is passive capture."),

            GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory when
                observedScreen == GtsModuleSnapshotPilotScreen.RobVehicleControlHistory =>
                Allowed(
                    ExplorationSemanticIntent.ReturnFromRobHistorySurface,
                    "rob-v1:vch-back",
                    "Returning with the exact Back control restores the Health Check Result surface."),

            GtsModuleSnapshotPilotActionKind.OpenRobClear when
                observedScreen == GtsModuleSnapshotPilotScreen.HealthCheckResult =>
                RequireClearAuthorization(
                    authorization,
                    ExplorationSemanticIntent.OpenRobClearWorkflow,
                    "rob-clear-v1:open",
                    "Opening the RoB clear confirmation is a write-entry action allowed only under the explicit owner clear authorization."),

            GtsModuleSnapshotPilotActionKind.ConfirmRobClear when
                observedScreen == GtsModuleSnapshotPilotScreen.RobClearConfirmation =>
                RequireClearAuthorization(
                    authorization,
                    ExplorationSemanticIntent.ConfirmRobClearWorkflow,
                    "rob-clear-v1:confirm",
                    "Exact S30700-DL-018 Yes dispatches the vehicle-wide RoB clear under the explicit owner clear authorization."),

            GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion when
                observedScreen == GtsModuleSnapshotPilotScreen.RobClearCompletionPrompt =>
                RequireClearAuthorization(
                    authorization,
                    ExplorationSemanticIntent.ConfirmRobClearRefresh,
                    "rob-clear-v1:completion-yes",
                    "Exact S30700-DL-021 Yes refreshes Health Check data; the refreshed read is the post-clear evidence."),

            GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus when
                observedScreen == GtsModuleSnapshotPilotScreen.RobClearRefreshScopePrompt =>
                RequireClearAuthorization(
                    authorization,
                    ExplorationSemanticIntent.ConfirmRobClearRefreshScopeAllEcus,
                    "rob-clear-v1:refresh-scope-all-ecus",
                    "Exact S30700-DL-016 Yes selects the all-ECUs refresh scope inside the authorized clear flow: a read-only Health Check whose complete inventory makes the post-clear evidence comparable to the baseline (live-captured and owner-ratified 2026-07-21)."),

            GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip when
                observedScreen == GtsModuleSnapshotPilotScreen.HealthCheckCompletionPrompt =>
                RequireClearAuthorization(
                    authorization,
                    ExplorationSemanticIntent.AnswerRefreshCompletionSkip,
                    "rob-clear-v1:refresh-completion-skip",
                    "Exact S30700-DL-002 No skips optional additional-information retrieval after the refresh scan (reviewed Skip default, owner 2026-07-07) and lands on the refreshed Health Check Result."),

            _ => new ExplorationActionDecision(
                ExplorationSemanticIntent.Unknown,
                ExplorationActionDisposition.DeniedWrongScreen,
                "rob-v1:deny",
                $"{action} is not a reviewed RoB action on the classified {observedScreen} screen."),
        };
    }

    /// <summary>
    /// Returns true only for RobClearProgress, and false for every other screen, including all of
    /// the RoB prompts.
    /// </summary>
    public static bool IsPassiveWaitScreen(GtsModuleSnapshotPilotScreen screen) =>
        screen == GtsModuleSnapshotPilotScreen.RobClearProgress;

    /// <summary>
    /// Lists the ten action kinds that have an arm in Evaluate. Any action outside this set can
    /// only reach Evaluate's default deny arm.
    /// </summary>
    public static bool IsRobAction(GtsModuleSnapshotPilotActionKind action) => action
        is GtsModuleSnapshotPilotActionKind.OpenRobCollection
        or GtsModuleSnapshotPilotActionKind.ConfirmRobCollection
        or GtsModuleSnapshotPilotActionKind.DismissRobCollectionFailure
        or GtsModuleSnapshotPilotActionKind.CaptureControllerRob
        or GtsModuleSnapshotPilotActionKind.ReturnFromRobHistory
        or GtsModuleSnapshotPilotActionKind.OpenRobClear
        or GtsModuleSnapshotPilotActionKind.ConfirmRobClear
        or GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion
        or GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus
        or GtsModuleSnapshotPilotActionKind.AnswerHealthCheckCompletionSkip;

    /// <summary>
    /// The result depends only on the action kind, not on the screen or on authorization. A true
    /// result does not mean Evaluate will allow the action.
    /// </summary>
    public static bool IsRobClearAction(GtsModuleSnapshotPilotActionKind action) => action
        is GtsModuleSnapshotPilotActionKind.OpenRobClear
        or GtsModuleSnapshotPilotActionKind.ConfirmRobClear
        or GtsModuleSnapshotPilotActionKind.ConfirmRobClearCompletion
        or GtsModuleSnapshotPilotActionKind.ConfirmRefreshScopeAllEcus;

    /// <summary>
    /// A null id returns false. The prefix test is ordinal, so case matters and an id such as
    /// ROB-V1:x is rejected. The rob-v1:deny id that Evaluate emits for wrong-screen denials also
    /// passes this check, even though ValidatesEvidence rejects its Unknown intent.
    /// </summary>
    public static bool IsRobEvidenceRuleId(string? ruleId) =>
        ruleId is not null
        && (ruleId.StartsWith("rob-v1:", StringComparison.Ordinal)
            || ruleId.StartsWith("rob-clear-v1:", StringComparison.Ordinal));

    /// <summary>
    /// Returns true only for a triple that Evaluate can emit as an allowed decision. It never sees
    /// the screen, so it cannot confirm that the action happened on the right screen. Each rule id
    /// is tested with an is pattern, which is an exact, case-sensitive match, so a null or
    /// differently cased id gives false.
    /// </summary>
    public static bool ValidatesEvidence(
        ExplorationSemanticIntent intent,
        string ruleId,
        ExplorationActionDisposition disposition)
    {
        // Each intent pairs with exactly one rule id and one disposition, matching what Evaluate
        // emits. A clear intent recorded as RoutineReadAllowed, or with DeniedMissingReview, fails
        // validation. Unknown and non-RoB intents return false.
        return intent switch
        {
            ExplorationSemanticIntent.OpenRobCollectionFromHealthCheck =>
                ruleId is "rob-v1:collection-open"
                    && disposition == ExplorationActionDisposition.RoutineReadAllowed,
            ExplorationSemanticIntent.ConfirmRobCollectionPrompt =>
                ruleId is "rob-v1:collection-yes"
                    && disposition == ExplorationActionDisposition.RoutineReadAllowed,
            ExplorationSemanticIntent.DismissRobCollectionFailurePrompt =>
                ruleId is "rob-v1:failure-ok"
                    && disposition == ExplorationActionDisposition.RoutineReadAllowed,
            ExplorationSemanticIntent.CaptureRobHistory =>
                ruleId is "rob-v1:vch-read"
                    && disposition == ExplorationActionDisposition.RoutineReadAllowed,
            ExplorationSemanticIntent.ReturnFromRobHistorySurface =>
                ruleId is "rob-v1:vch-back"
                    && disposition == ExplorationActionDisposition.RoutineReadAllowed,
            ExplorationSemanticIntent.OpenRobClearWorkflow =>
                ruleId is "rob-clear-v1:open"
                    && disposition == ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            ExplorationSemanticIntent.ConfirmRobClearWorkflow =>
                ruleId is "rob-clear-v1:confirm"
                    && disposition == ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            ExplorationSemanticIntent.ConfirmRobClearRefresh =>
                ruleId is "rob-clear-v1:completion-yes"
                    && disposition == ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            ExplorationSemanticIntent.ConfirmRobClearRefreshScopeAllEcus =>
                ruleId is "rob-clear-v1:refresh-scope-all-ecus"
                    && disposition == ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            ExplorationSemanticIntent.AnswerRefreshCompletionSkip =>
                ruleId is "rob-clear-v1:refresh-completion-skip"
                    && disposition == ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            _ => false,
        };
    }

    /// <summary>
    /// Both conditions must hold: RobClearAuthorized is true and RobClearAcknowledgement equals the
    /// fixed text. A true flag paired with an acknowledgement that is differently cased, padded or
    /// null is still denied.
    /// </summary>
    private static ExplorationActionDecision RequireClearAuthorization(
        GtsModuleSnapshotPilotAuthorization authorization,
        ExplorationSemanticIntent intent,
        string ruleId,
        string reason)
    {
        // An ordinal string.Equals compares character by character and treats a null
        // acknowledgement as unequal, so a null takes the deny path instead of throwing.
        if (!authorization.RobClearAuthorized
            || !string.Equals(
                authorization.RobClearAcknowledgement,
                "OWNER AUTHORIZED VEHICLE-WIDE ROB CLEAR (2026-07-20)",
                StringComparison.Ordinal))
        {
            // The denial keeps the requested intent and rule id but replaces the caller's reason
            // with a fixed message. The record therefore shows which clear step was blocked.
            return new ExplorationActionDecision(
                intent,
                ExplorationActionDisposition.DeniedMissingReview,
                ruleId,
                "RoB clear requires the separate explicit owner write authorization; the read-only acknowledgement never implies it.");
        }

        // Only this path produces AllowedByOwnerWriteAuthorization, which is the disposition
        // ValidatesEvidence requires for every rob-clear-v1 intent.
        return new ExplorationActionDecision(
            intent,
            ExplorationActionDisposition.AllowedByOwnerWriteAuthorization,
            ruleId,
            reason);
    }

    /// <summary>
    /// Read-only actions need no authorization and always carry the RoutineReadAllowed disposition,
    /// which ValidatesEvidence expects for rob-v1 intents.
    /// </summary>
    private static ExplorationActionDecision Allowed(
        ExplorationSemanticIntent intent,
        string ruleId,
        string reason)
    {
        // The caller's reason text is passed through unchanged.
        return new ExplorationActionDecision(intent, ExplorationActionDisposition.RoutineReadAllowed, ruleId, reason);
    }
}
