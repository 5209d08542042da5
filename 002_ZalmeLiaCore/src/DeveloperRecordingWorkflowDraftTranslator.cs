/*
 * Turns a recorded developer session into a reviewable workflow draft. Events are sorted by time
 * and each is classified into a workflow step kind by keywords and state. Consecutive events of
 * the same supported kind are grouped into numbered steps, and each event becomes a substep
 * carrying a replay hint. Supported steps are assembled into a suggested CustomWorkflow and
 * checked with CustomWorkflowExecutionPlan.TryCreate; the outcome sets the draft's promotion
 * status and warnings. A replay hint combines a detected or inferred screen, its contract, a
 * candidate action, and whether that action is on a fixed list of production executors.
 */
using System.Text.RegularExpressions;

namespace ZalmeLia.Core;

public static class DeveloperRecordingWorkflowDraftTranslator
{
    /// <summary>
    /// Draft steps must exist before the suggested workflow is built. Plan validation runs only
    /// when at least one supported step produced a workflow; otherwise the plan flag stays false
    /// and no reason is recorded.
    /// </summary>
    public static DeveloperRecordingWorkflowDraft Translate(DeveloperRecordingSession session)
    {
        var draftSteps = BuildDraftSteps(session.Events);
        var suggestedWorkflow = BuildSuggestedWorkflow(session, draftSteps);
        var canCreateExecutionPlan = false;
        string? unsupportedReason = null;
        if (suggestedWorkflow is not null)
        {
            canCreateExecutionPlan = CustomWorkflowExecutionPlan.TryCreate(
                suggestedWorkflow,
                out _,
                out var validationMessage);
            unsupportedReason = canCreateExecutionPlan ? null : validationMessage;
        }

        var hasDtcClear = suggestedWorkflow?.Steps.Any(step => step.Kind == WorkflowStepKind.DtcClear) ?? false;
        // Precedence: no workflow gives ReviewOnly, and any DtcClear step gives GuardedWrite even
        // when a plan could be created. Otherwise a valid plan gives RuntimeCandidate and an
        // invalid one DesignerCandidate. Example: steps HealthCheck then DtcClear yield
        // GuardedWrite.
        var promotionStatus = suggestedWorkflow is null
            ? DeveloperRecordingDraftPromotionStatus.ReviewOnly
            : hasDtcClear
                ? DeveloperRecordingDraftPromotionStatus.GuardedWrite
                : canCreateExecutionPlan
                    ? DeveloperRecordingDraftPromotionStatus.RuntimeCandidate
                    : DeveloperRecordingDraftPromotionStatus.DesignerCandidate;
        // The two base warnings are present on every draft; the validation message and the DTC
        // Clear notice are appended after them when they apply.
        var warnings = new List<string>
        {
            "Draft-only artifact. Recording never enables runtime execution by itself.",
            "Promote by reviewing the suggested main steps, adding contracts/tests, and saving through the workflow designer."
        };

        if (!canCreateExecutionPlan && !string.IsNullOrWhiteSpace(unsupportedReason))
        {
            warnings.Add(unsupportedReason);
        }

        if (hasDtcClear)
        {
            warnings.Add("DTC Clear is a vehicle write operation and must remain behind the existing guarded workflow policy.");
        }

        // The draft title and the suggested workflow name share the same prefix plus session name,
        // and the draft is stamped with local time at translation.
        return new DeveloperRecordingWorkflowDraft(
            session.Id,
            "Recorder draft - " + session.Name,
            DateTimeOffset.Now,
            draftSteps,
            suggestedWorkflow,
            false,
            canCreateExecutionPlan,
            unsupportedReason,
            promotionStatus,
            warnings);
    }

    /// <summary>
    /// Groups time-ordered events into 1-based numbered steps. An event joins the current step
    /// unless ShouldStartNewStep says to split, in which case a new builder is opened and labelled
    /// from that event. Example: kinds HealthCheck, HealthCheck, null, null, DtcClear give four
    /// steps: HealthCheck with two substeps, two single-substep unsupported steps, then DtcClear.
    /// </summary>
    private static IReadOnlyList<DeveloperRecordingDraftStep> BuildDraftSteps(IReadOnlyList<DeveloperRecordingEvent> events)
    {
        var draftStepBuilders = new List<DraftStepBuilder>();
        DraftStepBuilder? currentStep = null;
        // OrderBy is a stable sort, so events sharing a timestamp keep their recorded order.
        foreach (var recordingEvent in events.OrderBy(item => item.Timestamp))
        {
            var proposedKind = InferWorkflowStepKind(recordingEvent);
            if (currentStep is null || ShouldStartNewStep(currentStep, proposedKind))
            {
                currentStep = new DraftStepBuilder(
                    draftStepBuilders.Count + 1,
                    proposedKind,
                    CreateStepLabel(proposedKind, recordingEvent));
                draftStepBuilders.Add(currentStep);
            }

            // Substep sequence restarts at 1 inside each step. Every builder receives its first
            // substep right after creation, so no step is empty.
            currentStep.Substeps.Add(CreateSubstep(currentStep.Substeps.Count + 1, recordingEvent, proposedKind));
        }

        return draftStepBuilders
            .Select(builder => new DeveloperRecordingDraftStep(
                builder.Number,
                builder.Label,
                builder.ProposedKind,
                CreatePromotionNote(builder.ProposedKind),
                builder.Substeps))
            .ToArray();
    }

    /// <summary>
    /// A change of kind, including a change between null and a supported kind, always splits.
    /// Events of the same supported kind merge. For null kind the count check holds for any
    /// existing builder, so each unsupported event becomes its own step.
    /// </summary>
    private static bool ShouldStartNewStep(DraftStepBuilder current, WorkflowStepKind? nextKind)
    {
        if (current.ProposedKind != nextKind)
        {
            return true;
        }

        return !nextKind.HasValue && current.Substeps.Count > 0;
    }

    private static DeveloperRecordingDraftSubstep CreateSubstep(
        int sequence,
        DeveloperRecordingEvent recordingEvent,
        WorkflowStepKind? proposedKind)
    {
        return new DeveloperRecordingDraftSubstep(
            sequence,
            recordingEvent.Id,
            recordingEvent.Timestamp,
            recordingEvent.CapturePhase,
            InferSubstepKind(recordingEvent),
            recordingEvent.Label,
            recordingEvent.Notes,
            recordingEvent.State,
            recordingEvent.Confidence,
            recordingEvent.ExpectedNextAction,
            recordingEvent.Artifacts,
            CreateReplayHint(recordingEvent, proposedKind));
    }

    /// <summary>
    /// An event's detected screen takes precedence over inference. The write flag is set if the
    /// contract marks a write or the action is one of the two DTC clear actions, so a DTC clear
    /// action still counts as a write when no contract is found. Without a contract, the contract
    /// name falls back to the event's own recorded name and the allowed list is empty.
    /// </summary>
    private static DeveloperRecordingReplayHint CreateReplayHint(DeveloperRecordingEvent recordingEvent, WorkflowStepKind? proposedKind)
    {
        var screen = recordingEvent.DetectedScreen ?? InferGtsScreen(recordingEvent, proposedKind);
        var contract = screen is null ? null : GtsScreenContracts.For(screen.Value);
        var candidateAction = InferCandidateAction(recordingEvent, proposedKind, screen);
        var productionExecutorAvailable = candidateAction is not null && HasProductionExecutor(candidateAction.Value);
        var isWriteOperation = contract?.IsWriteOperation == true
            || candidateAction is GtsScreenAction.ClickClearAllDtcs or GtsScreenAction.AcceptDtcClearPrompt;

        return new DeveloperRecordingReplayHint(
            screen,
            contract?.ContractName ?? recordingEvent.ScreenContractName,
            candidateAction,
            contract?.AllowedActions ?? Array.Empty<GtsScreenAction>(),
            contract?.RequiresDesktopLock ?? false,
            isWriteOperation,
            productionExecutorAvailable,
            CreateReplayGuidance(contract, candidateAction, productionExecutorAvailable, isWriteOperation));
    }

    private static GtsWorkflowScreen? InferGtsScreen(DeveloperRecordingEvent recordingEvent, WorkflowStepKind? proposedKind)
    {
        // Keyword matching runs over label, notes and expected next action joined by spaces; null
        // parts interpolate as empty text.
        var text = $"{recordingEvent.Label} {recordingEvent.Notes} {recordingEvent.ExpectedNextAction}";
        // Only Action-phase events get keyword overrides, and only when the step kind agrees;
        // every other event falls through to the state mapping.
        if (recordingEvent.CapturePhase == DeveloperCapturePhase.Action)
        {
            if (proposedKind == WorkflowStepKind.HealthCheck && ContainsAny(text, "health check", "health-check", "healthcheck", "start", "click"))
            {
                return GtsWorkflowScreen.MainMenu;
            }

            if (proposedKind == WorkflowStepKind.DtcClear && ContainsAny(text, "clear all dtc", "clear dtc", "clear dtcs", "dtc clear"))
            {
                return GtsWorkflowScreen.HealthCheckResult;
            }
        }

        // ManualTakeoverRequired maps to the DTC clear prompt only inside a DtcClear step; any
        // unlisted state leaves the screen unknown.
        return recordingEvent.State switch
        {
            SelrozoWorkflowState.AuthenticatedHome or SelrozoWorkflowState.VehicleConnectionRequired => GtsWorkflowScreen.ConnectToVehicle,
            SelrozoWorkflowState.VinDetected => GtsWorkflowScreen.VehicleVinWizard,
            SelrozoWorkflowState.HealthCheckReady => GtsWorkflowScreen.MainMenu,
            SelrozoWorkflowState.PostClearHealthCheckReady => GtsWorkflowScreen.HealthCheckCompletionPrompt,
            SelrozoWorkflowState.HealthCheckResults or SelrozoWorkflowState.ReportReady => GtsWorkflowScreen.HealthCheckResult,
            SelrozoWorkflowState.DtcClearConfirmation or SelrozoWorkflowState.ClearingDtcs => GtsWorkflowScreen.DtcClearInterimPrompt,
            SelrozoWorkflowState.LoginRequired => GtsWorkflowScreen.UsernameEntry,
            SelrozoWorkflowState.ManualTakeoverRequired when proposedKind == WorkflowStepKind.DtcClear => GtsWorkflowScreen.DtcClearInterimPrompt,
            _ => null
        };
    }

    /// <summary>
    /// Capture phase is checked before screen. Failure always proposes pausing for manual takeover
    /// and AfterAction always proposes a read, even when the screen is unknown.
    /// </summary>
    private static GtsScreenAction? InferCandidateAction(DeveloperRecordingEvent recordingEvent, WorkflowStepKind? proposedKind, GtsWorkflowScreen? screen)
    {
        if (recordingEvent.CapturePhase == DeveloperCapturePhase.Failure)
        {
            return GtsScreenAction.PauseForManualTakeover;
        }

        if (recordingEvent.CapturePhase == DeveloperCapturePhase.AfterAction)
        {
            return screen == GtsWorkflowScreen.HealthCheckResult
                ? GtsScreenAction.ReadStructuredHealthCheckData
                : GtsScreenAction.ReadState;
        }

        var text = $"{recordingEvent.Label} {recordingEvent.Notes} {recordingEvent.ExpectedNextAction}";
        // Arm order matters for HealthCheckResult: DTC clear intent is tested before print. Text
        // mentioning both "clear dtc" and "print" therefore yields ClickClearAllDtcs, and text
        // matching neither yields a structured data read.
        return screen switch
        {
            GtsWorkflowScreen.ConnectToVehicle => GtsScreenAction.ClickConnectToVehicle,
            GtsWorkflowScreen.VehicleVinWizard => GtsScreenAction.SubmitVehicleVin,
            GtsWorkflowScreen.VehicleConnection => GtsScreenAction.ClickVehicleConnectionNext,
            GtsWorkflowScreen.MainMenu => GtsScreenAction.ClickMainMenuHealthCheck,
            GtsWorkflowScreen.HealthCheckCompletionPrompt => GtsScreenAction.AnswerHealthCheckCompletionPrompt,
            GtsWorkflowScreen.HealthCheckResult when proposedKind == WorkflowStepKind.DtcClear || ContainsAny(text, "clear dtc", "clear all dtc", "dtc clear")
                => GtsScreenAction.ClickClearAllDtcs,
            GtsWorkflowScreen.HealthCheckResult when ContainsAny(text, "print", "save", "report")
                => GtsScreenAction.ClickHealthCheckResultPrint,
            GtsWorkflowScreen.HealthCheckResult => GtsScreenAction.ReadStructuredHealthCheckData,
            GtsWorkflowScreen.DtcClearInterimPrompt => GtsScreenAction.AcceptDtcClearPrompt,
            GtsWorkflowScreen.EdgePrintPreview => GtsScreenAction.SelectMicrosoftPrintToPdf,
            GtsWorkflowScreen.WindowsPrintDialog => GtsScreenAction.ClickWindowsPrint,
            GtsWorkflowScreen.SavePrintOutputAs => GtsScreenAction.SavePdfFile,
            GtsWorkflowScreen.UsernameEntry or GtsWorkflowScreen.PasswordEntry or GtsWorkflowScreen.MfaEmailDelivery or GtsWorkflowScreen.MfaCodePrompt => GtsScreenAction.ReadState,
            _ => null
        };
    }

    /// <summary>
    /// Fixed whitelist of actions counted as having a production executor; any other action, such
    /// as ClickConnectToVehicle, SubmitVehicleVin or ReadState, yields false.
    /// </summary>
    private static bool HasProductionExecutor(GtsScreenAction action) => action switch
    {
        GtsScreenAction.ClickMainMenuHealthCheck => true,
        GtsScreenAction.AnswerHealthCheckCompletionPrompt => true,
        GtsScreenAction.ClickHealthCheckResultPrint => true,
        GtsScreenAction.ClickClearAllDtcs => true,
        GtsScreenAction.AcceptDtcClearPrompt => true,
        GtsScreenAction.SelectMicrosoftPrintToPdf => true,
        GtsScreenAction.OpenWindowsSystemPrintDialog => true,
        GtsScreenAction.ClickWindowsPrint => true,
        GtsScreenAction.SavePdfFile => true,
        _ => false
    };

    /// <summary>
    /// Checks run in a fixed order and the first failing one wins: missing contract or action,
    /// action not allowed by the contract, write operation, then missing executor. A write capture
    /// therefore gets guarded guidance even when an executor exists.
    /// </summary>
    private static string CreateReplayGuidance(
        GtsScreenContract? contract,
        GtsScreenAction? candidateAction,
        bool productionExecutorAvailable,
        bool isWriteOperation)
    {
        if (contract is null || candidateAction is null)
        {
            return "Review-only capture. Add a screen contract, action, success check, and recovery rule before replay.";
        }

        if (!contract.Allows(candidateAction.Value))
        {
            return $"Review-only capture. Candidate action {candidateAction.Value} is not allowed by contract {contract.ContractName}.";
        }

        if (isWriteOperation)
        {
            return "Guarded write capture. Replay only through the reviewed Health Check / DTC Clear workflow executor and real-GTS validation gate.";
        }

        if (!productionExecutorAvailable)
        {
            return "Review-only capture. Add a dedicated executor before runtime replay.";
        }

        return "Matches an existing production executor surface after workflow-designer review.";
    }

    private static DeveloperRecordingDraftSubstepKind InferSubstepKind(DeveloperRecordingEvent recordingEvent)
    {
        // Recovery states take precedence over capture phase, so an Action-phase event recorded in
        // WorkflowError becomes a RecoveryNote rather than a CandidateAction.
        if (recordingEvent.State is SelrozoWorkflowState.ManualTakeoverRequired
            or SelrozoWorkflowState.RecoveryRequired
            or SelrozoWorkflowState.SafeExitRequired
            or SelrozoWorkflowState.WorkflowError)
        {
            return DeveloperRecordingDraftSubstepKind.RecoveryNote;
        }

        // Any phase not listed here becomes an Observation.
        return recordingEvent.CapturePhase switch
        {
            DeveloperCapturePhase.Action => DeveloperRecordingDraftSubstepKind.CandidateAction,
            DeveloperCapturePhase.AfterAction => DeveloperRecordingDraftSubstepKind.Verification,
            DeveloperCapturePhase.Failure => DeveloperRecordingDraftSubstepKind.RecoveryNote,
            _ => DeveloperRecordingDraftSubstepKind.Observation
        };
    }

    /// <summary>
    /// Returns null for excluded or unrecognised events. The tests run in priority order and the
    /// first match wins.
    /// </summary>
    private static WorkflowStepKind? InferWorkflowStepKind(DeveloperRecordingEvent recordingEvent)
    {
        var text = $"{recordingEvent.Label} {recordingEvent.Notes} {recordingEvent.ExpectedNextAction}";
        // Exclusions run first, so text such as "clear rob" or "utility" never reaches the RobData
        // or DtcClear checks and the event stays unsupported.
        if (ContainsAny(text, "active test", "utility", "pcs ffd", "pcs freeze frame", "personal information", "customize", "customization", "send vehicle information", "ecu security key", "clear rob", "clear all rob", "rob clear", "refresh rob", "rob refresh"))
        {
            return null;
        }

        // DTC clear is tested before health check, so "health check then clear dtc" classifies as
        // DtcClear. The two clearing states classify as DtcClear even without matching text.
        if (ContainsAny(text, "clear dtc", "clear dtcs", "clear all dtc", "dtc clear", "erase code", "erase dtc")
            || recordingEvent.State is SelrozoWorkflowState.DtcClearConfirmation or SelrozoWorkflowState.ClearingDtcs)
        {
            return WorkflowStepKind.DtcClear;
        }

        if (ContainsAny(text, "live data", "data list"))
        {
            return WorkflowStepKind.ModuleLiveData;
        }

        // Whole-term matching keeps "problem" or "robot" from matching while "ROB data" does.
        // Because this test comes before the health check test, "ROB report" becomes RobData.
        if (ContainsWholeTerm(text, "rob"))
        {
            return WorkflowStepKind.RobData;
        }

        if (ContainsAny(text, "freeze frame", "freeze-frame"))
        {
            return WorkflowStepKind.FreezeFrameData;
        }

        // Tested last, so "report" and "print" map here only when no earlier kind matched.
        if (ContainsAny(text, "health check", "health-check", "healthcheck", "report", "print") ||
            recordingEvent.State is
                SelrozoWorkflowState.HealthCheckReady or
                SelrozoWorkflowState.HealthCheckRunning or
                SelrozoWorkflowState.HealthCheckResults or
                SelrozoWorkflowState.PostClearHealthCheckReady or
                SelrozoWorkflowState.ReportReady)
        {
            return WorkflowStepKind.HealthCheck;
        }

        return null;
    }

    /// <summary>
    /// Unsupported steps are skipped. The DtcClear flag is updated after each step is added, so
    /// only HealthCheck steps that follow a DtcClear get the post-clear config, and the DtcClear
    /// step itself is built with false. Example: HealthCheck, DtcClear, HealthCheck gives the
    /// post-clear default to the third step only.
    /// </summary>
    private static CustomWorkflow? BuildSuggestedWorkflow(DeveloperRecordingSession session, IReadOnlyList<DeveloperRecordingDraftStep> steps)
    {
        var workflowSteps = new List<WorkflowStepDefinition>();
        var hasSeenDtcClear = false;
        foreach (var draftStep in steps)
        {
            if (draftStep.ProposedKind is null)
            {
                continue;
            }

            workflowSteps.Add(CreateWorkflowStep(draftStep, hasSeenDtcClear));
            hasSeenDtcClear |= draftStep.ProposedKind == WorkflowStepKind.DtcClear;
        }

        // With no supported steps the result is null, which makes the draft ReviewOnly and skips
        // plan validation.
        if (workflowSteps.Count == 0)
        {
            return null;
        }

        var workflow = new CustomWorkflow
        {
            Name = "Recorder draft - " + session.Name,
            Steps = workflowSteps
        };
        // Normalize runs here, before the caller validates the workflow for an execution plan.
        workflow.Normalize();
        return workflow;
    }

    private static WorkflowStepDefinition CreateWorkflowStep(DeveloperRecordingDraftStep draftStep, bool afterDtcClear)
    {
        // Callers must pass a step with a kind; BuildSuggestedWorkflow skips steps without one,
        // and a null value here would throw.
        var kind = draftStep.ProposedKind!.Value;
        var definition = WorkflowStepDefinition.Create(kind);
        definition.DisplayName = draftStep.Label;
        if (kind == WorkflowStepKind.HealthCheck && afterDtcClear)
        {
            definition.HealthCheck = HealthCheckStepConfig.CreatePostDtcClearDefault();
        }

        return definition;
    }

    /// <summary>
    /// Supported steps are labelled with their kind's display name, ignoring the event label.
    /// Unsupported steps use the first event's label, or a fixed fallback when that label is blank.
    /// </summary>
    private static string CreateStepLabel(WorkflowStepKind? proposedKind, DeveloperRecordingEvent recordingEvent)
    {
        if (proposedKind is null)
        {
            return string.IsNullOrWhiteSpace(recordingEvent.Label)
                ? "Unsupported observed screen"
                : recordingEvent.Label;
        }

        return WorkflowStepKindInfo.DisplayName(proposedKind.Value);
    }

    /// <summary>
    /// Maps each kind to advice shown on the draft step; null or any unlisted kind gets the generic
    /// note.
    /// </summary>
    private static string CreatePromotionNote(WorkflowStepKind? proposedKind) => proposedKind switch
    {
        WorkflowStepKind.HealthCheck => "Can map to the existing Health Check main step after review.",
        WorkflowStepKind.DtcClear => "Maps to DTC Clear intent, but remains a guarded write operation.",
        WorkflowStepKind.ModuleLiveData => "Designer can configure this step; select controllers/options before the Simulation-only Module Snapshot runner is eligible. Production GTS still needs contract-owned screen executors.",
        WorkflowStepKind.RobData => "Designer supports this main step; production executor still needs contracts before runtime promotion.",
        WorkflowStepKind.FreezeFrameData => "Designer supports this main step; production executor still needs contracts before runtime promotion.",
        _ => "No safe production workflow step inferred yet."
    };

    /// <summary>
    /// Substring match with ordinal case-insensitive comparison, so "start" also matches "restart".
    /// </summary>
    private static bool ContainsAny(string text, params string[] values) =>
        values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The lookarounds treat any character other than an ASCII letter or digit, such as a space,
    /// hyphen or underscore, as a boundary: "ROB-data" and "rob_1" match, while "robot" does not.
    /// </summary>
    private static bool ContainsWholeTerm(string text, string value) =>
        Regex.IsMatch(text, "(?<![A-Za-z0-9])" + Regex.Escape(value) + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accumulates one draft step while events are scanned. Number, kind and label are fixed at
    /// creation; only the substep list grows.
    /// </summary>
    private sealed class DraftStepBuilder
    {
        public DraftStepBuilder(int number, WorkflowStepKind? proposedKind, string label)
        {
            Number = number;
            ProposedKind = proposedKind;
            Label = label;
            Substeps = new List<DeveloperRecordingDraftSubstep>();
        }

        public int Number { get; }
        public WorkflowStepKind? ProposedKind { get; }
        public string Label { get; }
        public List<DeveloperRecordingDraftSubstep> Substeps { get; }
    }
}
