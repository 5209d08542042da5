/*
 * Adapts one screen executor to the workflow step interface. CanExecute decides ownership by step
 * kind and screen contract. ExecuteAsync runs the screen executor's CanHandle, DetectAsync,
 * ExecuteAsync and VerifyAsync in that order on one shared context. The server-login automator's
 * refusal check runs before the pipeline and again after each await, and returns its quarantine
 * outcome as soon as it refuses. Results are flattened into a case-insensitive string dictionary
 * that starts from the step's options.
 */
namespace ZalmeLia.Core;

public sealed class GtsScreenWorkflowStepExecutor : IGtsWorkflowStepExecutor
{
    private readonly CustomWorkflowExecutableStepKind _supportedKind;
    private readonly IGtsScreenExecutor _screenExecutor;

    public GtsScreenWorkflowStepExecutor(
        CustomWorkflowExecutableStepKind supportedKind,
        IGtsScreenExecutor screenExecutor)
    {
        ArgumentNullException.ThrowIfNull(screenExecutor);
        _supportedKind = supportedKind;
        _screenExecutor = screenExecutor;
    }

    /// <summary>
    /// The step kind must match first. A step-specific executor then makes the whole decision.
    /// Otherwise the step must name this executor's screen among its contracts and every action
    /// must be allowed by the contract, which an empty action list passes.
    /// </summary>
    public bool CanExecute(CustomWorkflowExecutableStep executableStep)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        if (executableStep.Kind != _supportedKind)
        {
            return false;
        }

        if (_screenExecutor is IGtsWorkflowStepScreenExecutor stepSpecificExecutor)
        {
            return stepSpecificExecutor.CanOwnStep(executableStep);
        }

        return executableStep.Contracts.Contains(_screenExecutor.Screen) &&
               executableStep.Actions.All(_screenExecutor.Contract.Allows);
    }

    public async Task<GtsWorkflowStepExecutionOutcome> ExecuteAsync(
        CustomWorkflowExecutableStep executableStep,
        GtsWorkflowStepExecutionContext context,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(executableStep);
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }

        // Ownership is checked again here, so a caller that skipped CanExecute gets a Skipped
        // outcome instead of a run.
        if (!CanExecute(executableStep))
        {
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Skipped,
                $"{executableStep.DisplayName} is not owned by the {_screenExecutor.Contract.ContractName} screen executor.",
                CreateOutcomeData(
                    _screenExecutor.Contract,
                    GtsScreenExecutionStatus.Skipped,
                    executableStep.Options,
                    new Dictionary<string, string>
                    {
                        ["supportedStepKind"] = _supportedKind.ToString()
                    }));
        }

        // The deadline is the contract's time budget counted from now, and the data dictionary
        // merges the step options with run details from CreateContextData.
        GtsScreenExecutionContext screenContext = new(
            workflowStepExecution: null,
            executableStep: executableStep,
            resumeDispatchEntry: null,
            launchTarget: null,
            simulationMode: context.SimulationMode,
            deadline: DateTimeOffset.Now.Add(_screenExecutor.Contract.TimeoutBudget),
            progress: progress,
            cancellationToken: cancellationToken,
            data: CreateContextData(context, executableStep));
        if (!_screenExecutor.CanHandle(screenContext))
        {
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Skipped,
                $"{executableStep.DisplayName} is not valid for the current {_screenExecutor.Contract.ContractName} execution context.",
                CreateOutcomeData(
                    _screenExecutor.Contract,
                    GtsScreenExecutionStatus.Skipped,
                    executableStep.Options,
                    new Dictionary<string, string>
                    {
                        ["canHandle"] = false.ToString()
                    }));
        }

        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }

        GtsScreenDetectionResult detection = await _screenExecutor.DetectAsync(screenContext);
        cancellationToken.ThrowIfCancellationRequested();
        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }

        // Any result other than Matched fails the step. An Ambiguous detection is recorded as
        // Ambiguous screen status and every other result as Failed, each carrying the detection's
        // own message and data.
        if (detection.Status != GtsScreenDetectionStatus.Matched)
        {
            GtsScreenExecutionStatus detectionStatus = detection.Status == GtsScreenDetectionStatus.Ambiguous
                ? GtsScreenExecutionStatus.Ambiguous
                : GtsScreenExecutionStatus.Failed;
            return new GtsWorkflowStepExecutionOutcome(
                GtsWorkflowStepExecutionStatus.Failed,
                detection.Message,
                CreateOutcomeData(_screenExecutor.Contract, detectionStatus, executableStep.Options, detection.Data));
        }

        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }

        // Cancellation is checked after detection and after execution, but not after verification.
        GtsScreenExecutionOutcome execution = await _screenExecutor.ExecuteAsync(screenContext);
        cancellationToken.ThrowIfCancellationRequested();
        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }
        // The verification outcome, not the execution outcome, decides the reported status,
        // message and data. The execution outcome is only passed in for VerifyAsync to inspect.
        GtsScreenExecutionOutcome verification = await _screenExecutor.VerifyAsync(screenContext, execution);
        if (GtsServerLoginAutomator.ShouldRefuseUiaAutomationExecution())
        {
            return GtsServerLoginAutomator.CreateSensitiveUiaActionQuarantineStepOutcome();
        }
        return new GtsWorkflowStepExecutionOutcome(
            ToWorkflowStatus(verification.Status),
            verification.Message,
            CreateOutcomeData(
                verification.Contract,
                verification.Status,
                executableStep.Options,
                verification.Data,
                verification.NextExpectedScreen,
                verification.FailureClassification,
                verification.ManualTakeoverRequired));
    }

    private static IReadOnlyDictionary<string, string> CreateContextData(
        GtsWorkflowStepExecutionContext context,
        CustomWorkflowExecutableStep executableStep)
    {
        // Options are copied with a case-insensitive comparer, so two options that differ only by
        // case make the constructor throw. The run keys below replace any option of the same name
        // in any case, and a null PDF directory becomes an empty string.
        return new Dictionary<string, string>(executableStep.Options, StringComparer.OrdinalIgnoreCase)
        {
            ["workflowRunId"] = context.RunId.ToString(),
            ["pdfDestinationDirectory"] = context.PdfDestinationDirectory ?? string.Empty,
            ["workflowName"] = context.WorkflowName,
            ["planKind"] = context.PlanKind.ToString(),
            ["runDirectory"] = context.RunDirectory,
            ["stepKind"] = executableStep.Kind.ToString(),
            ["parentStepNumber"] = executableStep.ParentStepNumber.ToString()
        };
    }

    private static IReadOnlyDictionary<string, string> CreateOutcomeData(
        GtsScreenContract contract,
        GtsScreenExecutionStatus status,
        IReadOnlyDictionary<string, string> stepOptions,
        IReadOnlyDictionary<string, string> outcomeData,
        GtsWorkflowScreen? nextExpectedScreen = null,
        string? failureClassification = null,
        bool manualTakeoverRequired = false)
    {
        // Later writes win: step options first, then the fixed keys, then the next screen and
        // failure classification when present, then outcomeData, which can replace any of them.
        Dictionary<string, string> data = new(stepOptions, StringComparer.OrdinalIgnoreCase)
        {
            ["screen"] = contract.Screen.ToString(),
            ["contractName"] = contract.ContractName,
            ["screenExecutionStatus"] = status.ToString(),
            ["manualTakeoverRequired"] = manualTakeoverRequired.ToString()
        };
        if (nextExpectedScreen is not null)
        {
            data["nextExpectedScreen"] = nextExpectedScreen.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(failureClassification))
        {
            data["failureClassification"] = failureClassification;
        }

        foreach ((string key, string value) in outcomeData)
        {
            data[key] = value;
        }

        return data;
    }

    private static GtsWorkflowStepExecutionStatus ToWorkflowStatus(GtsScreenExecutionStatus status)
    {
        // Ambiguous, Failed and any other unlisted screen status all map to a failed step.
        return status switch
        {
            GtsScreenExecutionStatus.Succeeded => GtsWorkflowStepExecutionStatus.Succeeded,
            GtsScreenExecutionStatus.Skipped => GtsWorkflowStepExecutionStatus.Skipped,
            GtsScreenExecutionStatus.LegacyDelegated => GtsWorkflowStepExecutionStatus.LegacyDelegated,
            _ => GtsWorkflowStepExecutionStatus.Failed
        };
    }
}
