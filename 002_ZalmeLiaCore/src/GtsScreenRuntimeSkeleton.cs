/*
 * Defines the two immutable records passed around one screen detection. The context record carries
 * optional workflow and resume inputs, a simulation flag, a deadline, progress reporting,
 * cancellation and string data. The result record ties a detected screen to its contract and a
 * status, and its constructor rejects a contract that belongs to a different screen. The Match,
 * NoMatch and AmbiguousMatch factories take the screen from the contract, so that check cannot
 * fail when a factory is used. Null messages and data become empty values, so consumers need no
 * null checks on those members.
 */
namespace ZalmeLia.Core;

/// <summary>
/// Bounded execution input for one screen detector/handler invocation.
/// </summary>
public sealed record GtsScreenExecutionContext
{
    /// <summary>
    /// One shared empty dictionary backs every instance built without data, so Data is never null
    /// straight after construction.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyData =
        new Dictionary<string, string>();

    public GtsScreenExecutionContext(
        GtsWorkflowStepExecutionScope? workflowStepExecution = null,
        CustomWorkflowExecutableStep? executableStep = null,
        GtsResumeDispatchEntry? resumeDispatchEntry = null,
        string? launchTarget = null,
        bool simulationMode = false,
        DateTimeOffset deadline = default,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, string>? data = null)
    {
        WorkflowStepExecution = workflowStepExecution;
        ExecutableStep = executableStep;
        ResumeDispatchEntry = resumeDispatchEntry;
        LaunchTarget = launchTarget;
        SimulationMode = simulationMode;
        // Left out, the deadline is default(DateTimeOffset), and nothing here checks that it lies
        // in the future.
        Deadline = deadline;
        Progress = progress;
        CancellationToken = cancellationToken;
        Data = data ?? EmptyData;
    }

    public GtsWorkflowStepExecutionScope? WorkflowStepExecution { get; init; }

    public CustomWorkflowExecutableStep? ExecutableStep { get; init; }

    public GtsResumeDispatchEntry? ResumeDispatchEntry { get; init; }

    public string? LaunchTarget { get; init; }

    public bool SimulationMode { get; init; }

    public DateTimeOffset Deadline { get; init; }

    public IProgress<string>? Progress { get; init; }

    public CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// The null-to-empty fallback only runs in the constructor; a with expression or initializer
    /// assigning Data directly skips it.
    /// </summary>
    public IReadOnlyDictionary<string, string> Data { get; init; }
}

/// <summary>
/// Bounded result from screen detection. No invasive actions are represented here.
/// </summary>
public sealed record GtsScreenDetectionResult
{
    private static readonly IReadOnlyDictionary<string, string> EmptyData =
        new Dictionary<string, string>();

    public GtsScreenDetectionResult(
        GtsWorkflowScreen screen,
        GtsScreenContract contract,
        GtsScreenDetectionStatus status,
        string? message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // A null contract is rejected before its Screen is read for the comparison below.
        ArgumentNullException.ThrowIfNull(contract);

        // This keeps Screen and Contract.Screen always equal for results built through this
        // constructor, so callers can use either.
        if (contract.Screen != screen)
        {
            throw new ArgumentException(
                $"Contract {contract.ContractName} belongs to {contract.Screen}, not {screen}.",
                nameof(contract));
        }

        Screen = screen;
        Contract = contract;
        Status = status;
        // A null message is stored as an empty string, so Message can be used in text without a
        // check.
        Message = message ?? string.Empty;
        Data = data ?? EmptyData;
    }

    public GtsWorkflowScreen Screen { get; init; }

    public GtsScreenContract Contract { get; init; }

    public GtsScreenDetectionStatus Status { get; init; }

    public string Message { get; init; }

    public IReadOnlyDictionary<string, string> Data { get; init; }

    /// <summary>
    /// Both flags come only from Status; a NoMatch result has Matched and Ambiguous both false.
    /// </summary>
    public bool Matched => Status == GtsScreenDetectionStatus.Matched;

    public bool Ambiguous => Status == GtsScreenDetectionStatus.Ambiguous;

    public static GtsScreenDetectionResult Match(
        GtsScreenContract contract,
        string? message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // Taking the screen from the contract itself means the constructor's screen check is
        // always satisfied here.
        return new GtsScreenDetectionResult(
            contract.Screen,
            contract,
            GtsScreenDetectionStatus.Matched,
            message,
            data);
    }

    public static GtsScreenDetectionResult NoMatch(
        GtsScreenContract contract,
        string? message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        return new GtsScreenDetectionResult(
            contract.Screen,
            contract,
            GtsScreenDetectionStatus.NoMatch,
            message,
            data);
    }

    public static GtsScreenDetectionResult AmbiguousMatch(
        GtsScreenContract contract,
        string? message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        return new GtsScreenDetectionResult(
            contract.Screen,
            contract,
            GtsScreenDetectionStatus.Ambiguous,
            message,
            data);
    }
}
