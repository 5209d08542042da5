/*
 * Turns a saved custom workflow into a fixed execution plan, then expands that plan into numbered
 * executable steps for a runner. TryCreateForApp picks one of two paths. TryCreate accepts a
 * Health Check, optionally followed by one DTC Clear and a post-clear Health Check.
 * TryCreateModuleSnapshot removes a trailing ModuleLiveData step, plans the rest with TryCreate,
 * and attaches the snapshot with a with-expression. Rejections return false with a reason string
 * instead of throwing. Steps, DisplayName and ExecutableSteps are recomputed from the plan's
 * properties on every read.
 */
using System.Runtime.CompilerServices;
using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Core;

/// <summary>
/// WFD-02 execution plan for custom workflows. Top-level steps are
/// grouped into supported execution sequences; DTC Clear, when present, must
/// immediately follow one Health Check and may request a second Health Check.
/// Module Snapshot, a configurable custom step, is lowered
/// here into the same immutable per-step contract the current connected runner
/// has already proven. Simulation and packaging cannot invent a plan for any
/// step selection or ordering outside those two sequences while they remain
/// unautomated.
/// </summary>
public sealed record CustomWorkflowExecutionPlan
{
    /// <summary>
    /// Assigns the five positional values as given. UseBasicHealthCheckPreScanDefault,
    /// ModuleSnapshot and ModuleSnapshotStep are not parameters; they can only be set through init
    /// or a with-expression.
    /// </summary>
    public CustomWorkflowExecutionPlan(
        CustomWorkflowExecutionPlanKind Kind,
        WorkflowStepDefinition InitialHealthCheck,
        WorkflowStepDefinition? DtcClear,
        WorkflowStepDefinition? PostClearHealthCheck,
        IReadOnlyList<WorkflowStepDefinition>? SkippedSteps = null)
    {
        this.Kind = Kind;
        this.InitialHealthCheck = InitialHealthCheck;
        this.DtcClear = DtcClear;
        this.PostClearHealthCheck = PostClearHealthCheck;
        this.SkippedSteps = SkippedSteps;
    }

    /// <summary>
    /// TryCreate uses HealthCheckOnly when exactly one step is automated and HealthCheckDtcClear
    /// for two or three.
    /// </summary>
    public CustomWorkflowExecutionPlanKind Kind { get; init; }

    /// <summary>The first Health Check — always present.</summary>
    public WorkflowStepDefinition InitialHealthCheck { get; init; }

    /// <summary>The DTC Clear step; required only for
    /// <see cref="CustomWorkflowExecutionPlanKind.HealthCheckDtcClear"/>.</summary>
    public WorkflowStepDefinition? DtcClear { get; init; }

    /// <summary>The post-clear Health Check. Present in a three-step
    /// workflow, or synthesized from DtcClear.PostClearHealthCheck in a
    /// two-step workflow.</summary>
    public WorkflowStepDefinition? PostClearHealthCheck { get; init; }

    /// <summary>Top-level steps from the custom workflow that this runner
    /// has not automated, in their original order, for the navigation plan's
    /// narration. The run still executes only this plan; these steps are
    /// listed as stoppers, never re-implemented.</summary>
    public IReadOnlyList<WorkflowStepDefinition>? SkippedSteps { get; init; }

    /// <summary>Legacy one-screen default. It is deliberately false for
    /// compatibility artifacts, WFD-25 Advanced History exports, and every
    /// synthesized post-clear Health Check. Only user-built custom
    /// workflows that did not choose an explicit additional-information
    /// value opt into this pre-scan-prompt detector default.</summary>
    public bool UseBasicHealthCheckPreScanDefault { get; init; }

    /// <summary>WFDL-07 terminal Module Snapshot. It is intentionally a
    /// step kind in the designer, but always the final executable step of an
    /// admitted Health Check-led or Health Check+DTC Clear-led workflow. Module
    /// selection stays in this step definition rather than being exploded into
    /// independently startable module steps in a custom workflow.</summary>
    public ZalmeLia.Core.VehicleExploration.ModuleSnapshotWorkflowDefinition? ModuleSnapshot { get; init; }
    /// <summary>
    /// Holds the source ModuleLiveData step that Steps appends. BuildExecutableSteps and
    /// DisplayName test ModuleSnapshot instead, so TryCreateModuleSnapshot sets both together.
    /// </summary>
    public WorkflowStepDefinition? ModuleSnapshotStep { get; init; }

    /// <summary>Top-level steps of the source workflow that this plan does
    /// not execute; never null.</summary>
    public IReadOnlyList<WorkflowStepDefinition> UnautomatedSteps =>
        SkippedSteps ?? Array.Empty<WorkflowStepDefinition>();

    /// <summary>
    /// Depends on Kind alone, not on whether DtcClear is non-null, which is why
    /// BuildExecutableSteps checks both.
    /// </summary>
    public bool IncludesDtcClear => Kind is CustomWorkflowExecutionPlanKind.HealthCheckDtcClear;

    /// <summary>
    /// Reads the clear step's own PostClearHealthCheck flag, not the PostClearHealthCheck property.
    /// It is true only for a DTC Clear plan whose clear step asked for the refresh.
    /// </summary>
    public bool PostClearRefreshRequested =>
        IncludesDtcClear && DtcClear?.DtcClear.PostClearHealthCheck == true;

    /// <summary>The Health Check handoff sequence without a module snapshot.
    /// Its final item is the initial Health Check, the DTC Clear, or the
    /// post-clear Health Check; Steps appends the terminal Module Snapshot
    /// when one is set.</summary>
    private IReadOnlyList<WorkflowStepDefinition> HealthCheckSteps =>
        DtcClear is null
            ? new[] { InitialHealthCheck }
            : PostClearHealthCheck is null
                ? new[] { InitialHealthCheck, DtcClear }
                : new[] { InitialHealthCheck, DtcClear, PostClearHealthCheck };

    /// <summary>Automated handoff prefix plus the terminal snapshot when
    /// configured and admitted by the caller boundary.</summary>
    public IReadOnlyList<WorkflowStepDefinition> Steps =>
        ModuleSnapshotStep is null
            ? HealthCheckSteps
            : HealthCheckSteps
                .Concat(new[] { ModuleSnapshotStep })
                .ToArray();

    /// <summary>Operator-facing label for the plan actually executed,
    /// independent of any unautomated selections in the source workflow.
    /// e.g. "Health Check / DTC Clear / Module Snapshot".</summary>
    public string DisplayName
    {
        // Builds the label from the plan rather than the source workflow, so skipped steps and the
        // post-clear Health Check are never named.
        get
        {
            // Tests ModuleSnapshot, not ModuleSnapshotStep, matching the test BuildExecutableSteps
            // uses to add the capture step.
            if (ModuleSnapshot is not null)
                return IncludesDtcClear ? "Health Check / DTC Clear / Module Snapshot" : "Health Check / Module Snapshot";
            // Comparing Kind here gives the same result as IncludesDtcClear.
            return Kind == CustomWorkflowExecutionPlanKind.HealthCheckDtcClear
                ? "Health Check / DTC Clear"
                : "Health Check";
        }
    }

    /// <summary>
    /// Each read runs BuildExecutableSteps again and returns a new list, so two reads never share
    /// instances.
    /// </summary>
    public IReadOnlyList<CustomWorkflowExecutableStep> ExecutableSteps => BuildExecutableSteps();

    /// <summary>Production-only entry point. It delegates to the compatibility
    /// factory unless passive Module Snapshot workflows are enabled and the
    /// workflow contains a ModuleLiveData step.</summary>
    public static bool TryCreateForApp(
        CustomWorkflow workflow,
        out CustomWorkflowExecutionPlan? plan,
        out string reason)
    {
        // With the flag off, a workflow containing ModuleLiveData still goes to TryCreate. That
        // step is not automated there, so it ends up in SkippedSteps and the plan carries no
        // snapshot.
        if (!ModuleSnapshotRealGtsPromotion.PassiveWorkflowEnabled
            || !workflow.Steps.Any(step => step.Kind == WorkflowStepKind.ModuleLiveData))
        {
            return TryCreate(workflow, out plan, out reason);
        }

        return TryCreateModuleSnapshot(workflow, out plan, out reason);
    }

    /// <summary>Creates the WFDL-07 terminal Module Snapshot plan. The
    /// ModuleLiveData step is lowered into one in-scope step and never into
    /// access/session/read actions here.</summary>
    public static bool TryCreateModuleSnapshot(
        CustomWorkflow workflow,
        out CustomWorkflowExecutionPlan? plan,
        out string reason)
    {
        // Checks RoB clear before Normalize, on every step's HealthCheck config whatever its kind,
        // so this message wins over any later shape error.
        plan = null;
        if (workflow.Steps.Any(step => step.HealthCheck.RobDataClear))
        {
            reason = "The passive Module Snapshot handoff cannot include RoB clear.";
            return false;
        }

        // Normalize is called on the caller's workflow object itself, and every check below reads
        // the normalized step list.
        workflow.Normalize();
        // A lone ModuleLiveData step gets its own message here before the general shape check
        // would reject it.
        if (workflow.Steps.Count == 1 && workflow.Steps[0].Kind == WorkflowStepKind.ModuleLiveData)
        {
            reason = "A standalone Module Snapshot requires a preceding Health Check in a real workflow.";
            return false;
        }

        // The last step must be ModuleLiveData and every earlier step must be HealthCheck or
        // DtcClear, so at most one snapshot step gets through. [HC, DtcClear, HC, ModuleLiveData]
        // passes. [HC, ModuleLiveData, HC] fails the last-step test. [HC, ModuleLiveData,
        // ModuleLiveData] fails the prefix test.
        if (workflow.Steps.Count < 2
            || workflow.Steps[0].Kind != WorkflowStepKind.HealthCheck
            || workflow.Steps[^1].Kind != WorkflowStepKind.ModuleLiveData
            || !workflow.Steps.Take(workflow.Steps.Count - 1)
                .All(step => step.Kind is WorkflowStepKind.HealthCheck or WorkflowStepKind.DtcClear))
        {
            reason = "Module Snapshot must be the final step after Health Check, optionally followed by DTC Clear and its post-clear Health Check. Other positions are not executed.";
            return false;
        }
        // Plans only the prefix, in a new CustomWorkflow copying just Id, Name, the steps and
        // IncludeFreezeFrameIfDtcPresent. TryCreate's position and DTC Clear rules therefore still
        // apply: [HC, HC, ModuleLiveData] passes the check above but its prefix [HC, HC] is
        // rejected there. The prefix holds only automated kinds, so the resulting SkippedSteps
        // list is empty.
        if (!CustomWorkflowExecutionPlan.TryCreate(
            new CustomWorkflow
            {
                Id = workflow.Id,
                Name = workflow.Name,
                Steps = workflow.Steps.Take(workflow.Steps.Count - 1).ToList(),
                IncludeFreezeFrameIfDtcPresent = workflow.IncludeFreezeFrameIfDtcPresent
            },
            out var healthPlan,
            out reason))
        {
            return false;
        }

        // Receives the whole workflow as well as the final step, and its reason replaces the empty
        // one from TryCreate on failure.
        if (!ZalmeLia.Core.VehicleExploration.ModuleSnapshotWorkflowDefinition.TryCreateForStep(
            workflow,
            workflow.Steps[^1],
            out var snapshot,
            out reason))
        {
            return false;
        }

        // TryCreate returned true, so healthPlan is non-null. The copy keeps every prefix value,
        // including UseBasicHealthCheckPreScanDefault, which TryCreate leaves false, and adds the
        // snapshot and its source step.
        plan = healthPlan! with { ModuleSnapshot = snapshot, ModuleSnapshotStep = workflow.Steps[^1] };
        reason = string.Empty;
        return true;
    }

    /// <summary>Builds the narrowest safe execution plan for a saved custom
    /// workflow, or explains why its selected sequence is not automated.</summary>
    public static bool TryCreate(
        CustomWorkflow workflow,
        out CustomWorkflowExecutionPlan? plan,
        out string unsupportedReason)
    {
        // Normalizes first so every rule below sees the same step list. Plan stays null and the
        // reason stays empty unless a branch assigns them.
        workflow.Normalize();
        plan = null;
        unsupportedReason = string.Empty;

        if (workflow.Steps.Count == 0)
        {
            unsupportedReason = "Workflow has no steps.";
            return false;
        }

        // Enum.IsDefined rejects numeric values that name no member, which a cast or deserialized
        // value can carry.
        if (workflow.Steps.Any(step => !Enum.IsDefined(step.Kind)))
        {
            unsupportedReason = "Workflow contains an unknown step kind. "
                                + "Replace it with a supported designer step before running.";
            return false;
        }
        // Every Health Check step is validated, including one that a later position rule would
        // reject. The first failing step sets the reason.
        foreach (var candidate in workflow.Steps.Where(
            step => step.Kind == WorkflowStepKind.HealthCheck))
        {
            if (!Enum.IsDefined(candidate.HealthCheck.AdditionalInformationChoice))
            {
                unsupportedReason = "Health Check has an unknown additional-information "
                    + "choice. Select Retrieve or Skip before running.";
                return false;
            }

            if (candidate.HealthCheck.RobDataClear)
            {
                unsupportedReason = "Health Check RoB clear is unavailable. Turn off "
                    + "RoB clear before running; passive capture does not authorize this write.";
                return false;
            }

            // Because print without save is rejected here, every PrintHealthCheckReport step in a
            // plan from TryCreate has SaveReport true.
            if (candidate.HealthCheck.PrintReport && !candidate.HealthCheck.SaveReport)
            {
                unsupportedReason = "Print-only Health Check output is unavailable. Enable "
                    + "print/save PDF together, or turn printing off before running.";
                return false;
            }
        }

        // Filtering keeps the original order, so the index checks below are checks of position
        // among the automated steps.
        var automatedSteps = workflow.Steps
            .Where(step => step.Kind is WorkflowStepKind.HealthCheck or WorkflowStepKind.DtcClear)
            .ToList();
        // Except returns distinct elements under WorkflowStepDefinition's equality, so equal
        // skipped steps are listed once.
        var skippedSteps = workflow.Steps.Except(automatedSteps).ToList();

        if (automatedSteps.Count == 0)
        {
            unsupportedReason = "None of this workflow's steps are automated yet as "
                + "a standalone production workflow. A connected Module Snapshot needs "
                + "Health Check followed by one Module Snapshot step. Simulation Mode can "
                + "run a standalone fixture.";
            return false;
        }

        // Skipped steps before the first Health Check are allowed: [ModuleLiveData, HC] becomes a
        // HealthCheckOnly plan with one skipped step. [DtcClear, HC] stops here.
        if (automatedSteps[0].Kind != WorkflowStepKind.HealthCheck)
        {
            unsupportedReason = "DTC Clear needs a Health Check before it: the clear happens "
                + "on the Health Check Result screen and requires before-clear evidence.";
            return false;
        }
        // Runs before the shape check, so [HC, DtcClear, DtcClear] gets this message rather than
        // the positional one.
        if (automatedSteps.Count(step => step.Kind == WorkflowStepKind.DtcClear) > 1)
        {
            unsupportedReason = "Only one DTC Clear per workflow is supported today.";
            return false;
        }

        // Only [HC], [HC, DtcClear] and [HC, DtcClear, HC] get past this point. [HC, HC] fails the
        // second clause, and any list of four or more fails the first.
        if (automatedSteps.Count > 3
            || (automatedSteps.Count >= 2 && automatedSteps[1].Kind != WorkflowStepKind.DtcClear)
            || (automatedSteps.Count == 3 && automatedSteps[2].Kind != WorkflowStepKind.HealthCheck))
        {
            unsupportedReason = "A Health Check can start the workflow or follow a DTC Clear "
                + "today; running another Health Check after one completes needs Main Menu "
                + "navigation, which is not automated yet.";
            return false;
        }

        var initialHealthCheck = automatedSteps[0];
        // A single automated step can only be a Health Check at this point.
        if (automatedSteps.Count == 1)
        {
            plan = new CustomWorkflowExecutionPlan(
                CustomWorkflowExecutionPlanKind.HealthCheckOnly,
                initialHealthCheck,
                DtcClear: null,
                PostClearHealthCheck: null,
                skippedSteps);
            return true;
        }

        // The checks above guarantee that index 1 is the DTC Clear step.
        var clearStep = automatedSteps[1];
        if (!clearStep.DtcClear.RequireHealthCheckResultVisible)
        {
            unsupportedReason = "DTC Clear currently requires a visible Health Check Result screen.";
            return false;
        }
        if (!clearStep.DtcClear.ConfirmClearPrompts)
        {
            unsupportedReason = "DTC Clear currently requires auto-accepting the clear confirmation prompts.";
            return false;
        }
        // Three automated steps mean an explicit post-clear Health Check, which conflicts with the
        // clear step's refresh flag being off.
        if (automatedSteps.Count == 3 && !clearStep.DtcClear.PostClearHealthCheck)
        {
            unsupportedReason = "Post-DTC Clear Health Check is Off, but a following Health Check is "
                + "explicitly requested. Turn the post-clear option On or remove the conflicting Health "
                + "Check step.";
            return false;
        }

        // An explicit third step is used with its own settings. Without one, a refresh-enabled
        // clear gets a new Health Check step built from the post-clear default config, which is
        // not part of the source workflow. Otherwise there is no post-clear Health Check.
        var postClearHealthCheck = automatedSteps.Count == 3
            ? automatedSteps[2]
            : clearStep.DtcClear.PostClearHealthCheck
                ? new WorkflowStepDefinition
                {
                    Kind = WorkflowStepKind.HealthCheck,
                    DisplayName = "Post-DTC Clear Health Check",
                    HealthCheck = HealthCheckStepConfig.CreatePostDtcClearDefault()
                }
                : null;

        plan = new CustomWorkflowExecutionPlan(
            CustomWorkflowExecutionPlanKind.HealthCheckDtcClear,
            initialHealthCheck,
            clearStep,
            postClearHealthCheck,
            skippedSteps);
        return true;
    }

    /// <summary>
    /// Appends in fixed order: initial Health Check, DTC Clear, post-clear Health Check, snapshot.
    /// Each sequence number is the list count plus one, so numbering is 1-based and has no gaps.
    /// For example, an initial Health Check with capture and print yields sequences 1 to 4, and a
    /// confirmed clear then takes 5 and 6.
    /// </summary>
    private IReadOnlyList<CustomWorkflowExecutableStep> BuildExecutableSteps()
    {
        var executableSteps = new List<CustomWorkflowExecutableStep>();

        // The basic pre-scan default applies only to the first Health Check, and only when the
        // plan has no DTC Clear.
        AddHealthCheckExecutableSteps(
            executableSteps,
            InitialHealthCheck,
            parentStepNumber: 1,
            phase: "initial",
            useBasicPreScanDefault: UseBasicHealthCheckPreScanDefault && !IncludesDtcClear);

        if (IncludesDtcClear && DtcClear is not null)
        {
            AddDtcClearExecutableSteps(
                executableSteps,
                DtcClear,
                parentStepNumber: 2);

            if (PostClearHealthCheck is not null)
            {
                // Leaves useBasicPreScanDefault at its default of false, so a post-clear Health
                // Check never gets the pre-scan option.
                AddHealthCheckExecutableSteps(
                    executableSteps,
                    PostClearHealthCheck,
                    parentStepNumber: 3,
                    phase: "post-clear");
            }
        }

        // Built directly rather than through CreateExecutableStep, so its options dictionary keeps
        // the default case-sensitive comparer. ParentStepNumber is Steps.Count, which includes the
        // snapshot step. For Health Check, DTC Clear and snapshot that is 3. healthCheckPhase
        // reports which Health Check result the capture follows: "initial" without a clear, and
        // otherwise "post-clear" or "refresh-declined" from PostClearRefreshRequested.
        if (ModuleSnapshot is { } snapshot)
        {
            executableSteps.Add(new CustomWorkflowExecutableStep(
                Sequence: executableSteps.Count + 1,
                ParentStepId: snapshot.StepId,
                ParentStepNumber: Steps.Count,
                ParentStepKind: WorkflowStepKind.ModuleLiveData,
                ParentStepName: "Module Snapshot",
                Kind: CustomWorkflowExecutableStepKind.CaptureModuleSnapshot,
                DisplayName: "Capture selected modules",
                Contracts: new[] { GtsWorkflowScreen.HealthCheckResult },
                Actions: Array.Empty<GtsScreenAction>(),
                Options: new Dictionary<string, string>
                {
                    ["phase"] = "module-snapshot",
                    ["selectionFingerprint"] = snapshot.SelectionFingerprint,
                    ["healthCheckPhase"] = IncludesDtcClear
                        ? PostClearRefreshRequested ? "post-clear" : "refresh-declined"
                        : "initial"
                }));
        }

        return executableSteps;
    }

    /// <summary>
    /// Always adds a start step and a completion-prompt step. Structured capture and printing are
    /// added after them only when enabled, so one Health Check yields two to four executable steps.
    /// </summary>
    private static void AddHealthCheckExecutableSteps(
        List<CustomWorkflowExecutableStep> executableSteps,
        WorkflowStepDefinition parent,
        int parentStepNumber,
        string phase,
        bool useBasicPreScanDefault = false)
    {
        // Falls back to the kind's display name when the step has no name of its own.
        var parentName = parent.DisplayName ?? WorkflowStepKindInfo.DisplayName(parent.Kind);
        executableSteps.Add(CreateExecutableStep(
            sequence: executableSteps.Count + 1,
            parent: parent,
            parentStepNumber: parentStepNumber,
            parentName: parentName,
            kind: CustomWorkflowExecutableStepKind.StartHealthCheck,
            displayName: "Start Health Check",
            contracts: new[] { GtsWorkflowScreen.MainMenu },
            actions: new[] { GtsScreenAction.ClickMainMenuHealthCheck },
            options: new Dictionary<string, string>
            {
                ["phase"] = phase
            }));

        // The prompt button name comes from the same additional-information choice that is stored
        // beside it as a string.
        var completionOptions = new Dictionary<string, string>
        {
            ["phase"] = phase,
            ["additionalInformationChoice"] = parent.HealthCheck.AdditionalInformationChoice.ToString(),
            ["promptButton"] = WorkflowStepKindInfo.PromptButtonName(
                parent.HealthCheck.AdditionalInformationChoice)
        };
        // Adds a fixed Retrieve choice for the pre-scan prompt under its own key, leaving the
        // step's own choice unchanged.
        if (useBasicPreScanDefault)
        {
            completionOptions["preScanAdditionalInformationChoice"] =
                HealthCheckAdditionalInformationChoice.Retrieve.ToString();
        }

        executableSteps.Add(CreateExecutableStep(
            sequence: executableSteps.Count + 1,
            parent: parent,
            parentStepNumber: parentStepNumber,
            parentName: parentName,
            kind: CustomWorkflowExecutableStepKind.AnswerHealthCheckCompletionPrompt,
            displayName: $"Set Health Check additional information: {parent.HealthCheck.AdditionalInformationChoice}",
            contracts: new[]
            {
                GtsWorkflowScreen.HealthCheckCompletionPrompt,
                GtsWorkflowScreen.HealthCheckPreparation
            },
            actions: new[] { GtsScreenAction.AnswerHealthCheckCompletionPrompt },
            options: completionOptions));

        if (parent.HealthCheck.CaptureStructuredData)
        {
            executableSteps.Add(CreateExecutableStep(
                sequence: executableSteps.Count + 1,
                parent: parent,
                parentStepNumber: parentStepNumber,
                parentName: parentName,
                kind: CustomWorkflowExecutableStepKind.CaptureStructuredHealthCheckData,
                displayName: "Capture structured Health Check data",
                contracts: new[] { GtsWorkflowScreen.HealthCheckResult },
                actions: new[] { GtsScreenAction.ReadStructuredHealthCheckData },
                options: new Dictionary<string, string>
                {
                    ["phase"] = phase,
                    ["reportLabel"] = parent.HealthCheck.ReportLabel
                }));
        }

        // TryCreate only admits print together with save, so plans from it always get the
        // "Print/save" label. The "Print" label shows only in plans built some other way.
        if (parent.HealthCheck.PrintReport)
        {
            executableSteps.Add(CreateExecutableStep(
                sequence: executableSteps.Count + 1,
                parent: parent,
                parentStepNumber: parentStepNumber,
                parentName: parentName,
                kind: CustomWorkflowExecutableStepKind.PrintHealthCheckReport,
                displayName: parent.HealthCheck.SaveReport ? "Print/save Health Check report" : "Print Health Check report",
                contracts: new[]
                {
                    GtsWorkflowScreen.HealthCheckResult,
                    GtsWorkflowScreen.EdgePrintPreview,
                    GtsWorkflowScreen.WindowsPrintDialog,
                    GtsWorkflowScreen.SavePrintOutputAs
                },
                actions: new[]
                {
                    GtsScreenAction.ClickHealthCheckResultPrint,
                    GtsScreenAction.SelectMicrosoftPrintToPdf,
                    GtsScreenAction.OpenWindowsSystemPrintDialog,
                    GtsScreenAction.ClickWindowsPrint,
                    GtsScreenAction.SavePdfFile
                },
                options: new Dictionary<string, string>
                {
                    ["phase"] = phase,
                    ["saveReport"] = parent.HealthCheck.SaveReport.ToString(),
                    ["reportLabel"] = parent.HealthCheck.ReportLabel
                }));
        }
    }

    /// <summary>
    /// Always adds the click step. The confirmation step depends on ConfirmClearPrompts, which
    /// TryCreate requires to be true, so plans from it always contain both.
    /// </summary>
    private static void AddDtcClearExecutableSteps(
        List<CustomWorkflowExecutableStep> executableSteps,
        WorkflowStepDefinition parent,
        int parentStepNumber)
    {
        var parentName = parent.DisplayName ?? WorkflowStepKindInfo.DisplayName(parent.Kind);
        executableSteps.Add(CreateExecutableStep(
            sequence: executableSteps.Count + 1,
            parent: parent,
            parentStepNumber: parentStepNumber,
            parentName: parentName,
            kind: CustomWorkflowExecutableStepKind.ClickClearAllDtcs,
            displayName: "Click Clear All DTCs",
            contracts: new[] { GtsWorkflowScreen.HealthCheckResult },
            actions: new[] { GtsScreenAction.ClickClearAllDtcs },
            options: new Dictionary<string, string>
            {
                ["requiresHealthCheckResultVisible"] = parent.DtcClear.RequireHealthCheckResultVisible.ToString()
            }));

        if (parent.DtcClear.ConfirmClearPrompts)
        {
            // The label and the Yes or No refresh answer both come from the clear step's
            // PostClearHealthCheck flag.
            executableSteps.Add(CreateExecutableStep(
                sequence: executableSteps.Count + 1,
                parent: parent,
                parentStepNumber: parentStepNumber,
                parentName: parentName,
                kind: CustomWorkflowExecutableStepKind.AcceptDtcClearPrompts,
                displayName: parent.DtcClear.PostClearHealthCheck
                    ? "Confirm DTC Clear and refresh Health Check"
                    : "Confirm DTC Clear and decline Health Check refresh",
                contracts: new[] { GtsWorkflowScreen.DtcClearInterimPrompt },
                actions: new[] { GtsScreenAction.AcceptDtcClearPrompt },
                options: new Dictionary<string, string>
                {
                    ["confirmClearPrompts"] = parent.DtcClear.ConfirmClearPrompts.ToString(),
                    ["postClearHealthCheck"] = parent.DtcClear.PostClearHealthCheck.ToString(),
                    ["postClearRefreshChoice"] = parent.DtcClear.PostClearHealthCheck ? "Yes" : "No"
                }));
        }
    }

    /// <summary>
    /// Every step built here takes its id, kind and number from its parent step, so ExecutableSteps
    /// can be grouped back by parent.
    /// </summary>
    private static CustomWorkflowExecutableStep CreateExecutableStep(
        int sequence,
        WorkflowStepDefinition parent,
        int parentStepNumber,
        string parentName,
        CustomWorkflowExecutableStepKind kind,
        string displayName,
        IReadOnlyList<GtsWorkflowScreen> contracts,
        IReadOnlyList<GtsScreenAction> actions,
        IReadOnlyDictionary<string, string> options)
    {
        // Copies the options into a new case-insensitive dictionary, so lookups with "Phase" match
        // "phase" and the caller's dictionary is not shared. Keys differing only by case would
        // make the constructor throw; the keys passed in this code are all distinct.
        return new CustomWorkflowExecutableStep(
            Sequence: sequence,
            ParentStepId: parent.Id,
            ParentStepNumber: parentStepNumber,
            ParentStepKind: parent.Kind,
            ParentStepName: parentName,
            Kind: kind,
            DisplayName: displayName,
            Contracts: contracts,
            Actions: actions,
            Options: new Dictionary<string, string>(options, StringComparer.OrdinalIgnoreCase));
    }

}
