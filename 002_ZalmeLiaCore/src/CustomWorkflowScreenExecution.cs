/*
 * Describes the result of running one screen contract and decides how each resume dispatch entry
 * is served. A registry is built once from executors and maps each screen to a single executor,
 * rejecting mismatched or duplicate registrations. The execution map wraps that registry together
 * with a set of legacy handlers. For each entry it tries a screen executor first, then a legacy
 * delegate, and otherwise reports the entry as missing. Outcomes are normally built through the
 * static factories, which fix the status-specific fields so callers cannot combine them
 * inconsistently.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ZalmeLia.Core;

/// <summary>
/// Result of executing one GTS screen contract. Outcomes describe the screen
/// outcome; they do not directly represent account/document/payment workflow
/// completion.
/// </summary>
public sealed record GtsScreenExecutionOutcome
{
    /// <summary>
    /// Shared zero-capacity dictionary used when no data is supplied, so `Data` is never null and
    /// no new dictionary is allocated per outcome.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyData =
        new Dictionary<string, string>(capacity: 0);

    /// <summary>
    /// Throws if the contract is null or belongs to a different screen. The factories pass
    /// `contract.Screen` as the screen, so they can only fail on a null contract.
    /// </summary>
    public GtsScreenExecutionOutcome(
        GtsWorkflowScreen screen,
        GtsScreenContract contract,
        GtsScreenExecutionStatus status,
        string message,
        GtsWorkflowScreen? nextExpectedScreen = null,
        bool manualTakeoverRequired = false,
        string? failureClassification = null,
        IReadOnlyDictionary<string, string>? data = null)
    {
        ArgumentNullException.ThrowIfNull(contract);
        if (contract.Screen != screen)
        {
            throw new ArgumentException(
                $"Contract {contract.ContractName} belongs to {contract.Screen}, not {screen}.",
                nameof(contract));
        }

        Screen = screen;
        Contract = contract;
        Status = status;
        // A null message is stored as an empty string, so readers of `Message` need no null check.
        Message = message ?? string.Empty;
        NextExpectedScreen = nextExpectedScreen;
        // The ManualTakeover status forces the flag on even if the caller passes false. For
        // example, status ManualTakeover with `manualTakeoverRequired: false` still yields true.
        // For any other status, the caller's flag is kept as given.
        ManualTakeoverRequired = manualTakeoverRequired || status == GtsScreenExecutionStatus.ManualTakeover;
        FailureClassification = failureClassification;
        Data = data ?? EmptyData;
    }

    public GtsWorkflowScreen Screen { get; init; }

    public GtsScreenContract Contract { get; init; }

    public GtsScreenExecutionStatus Status { get; init; }

    public string Message { get; init; }

    public GtsWorkflowScreen? NextExpectedScreen { get; init; }

    public bool ManualTakeoverRequired { get; init; }

    public string? FailureClassification { get; init; }

    public IReadOnlyDictionary<string, string> Data { get; init; }

    public bool Succeeded => Status == GtsScreenExecutionStatus.Succeeded;

    public static GtsScreenExecutionOutcome Success(
        GtsScreenContract contract,
        string message,
        GtsWorkflowScreen? nextExpectedScreen = null,
        IReadOnlyDictionary<string, string>? data = null) =>
        new(
            contract.Screen,
            contract,
            GtsScreenExecutionStatus.Succeeded,
            message,
            nextExpectedScreen: nextExpectedScreen,
            manualTakeoverRequired: false,
            failureClassification: null,
            data: data);

    /// <summary>
    /// A failure never carries a next expected screen and never sets manual takeover. The
    /// classification is left to the caller and may be null.
    /// </summary>
    public static GtsScreenExecutionOutcome Failure(
        GtsScreenContract contract,
        string message,
        string? failureClassification = null,
        IReadOnlyDictionary<string, string>? data = null) =>
        new(
            contract.Screen,
            contract,
            GtsScreenExecutionStatus.Failed,
            message,
            nextExpectedScreen: null,
            manualTakeoverRequired: false,
            failureClassification: failureClassification,
            data: data);

    /// <summary>
    /// Manual takeover always uses the fixed classification "manual-takeover" and no next screen,
    /// so callers can tell it apart from ordinary failures.
    /// </summary>
    public static GtsScreenExecutionOutcome ManualTakeover(
        GtsScreenContract contract,
        string message,
        IReadOnlyDictionary<string, string>? data = null) =>
        new(
            contract.Screen,
            contract,
            GtsScreenExecutionStatus.ManualTakeover,
            message,
            nextExpectedScreen: null,
            manualTakeoverRequired: true,
            failureClassification: "manual-takeover",
            data: data);
}

/// <summary>
/// Immutable lookup from exactly one normalized GTS screen to its executor.
/// The registry rejects ambiguous handlers so a probed screen cannot silently
/// route to more than one implementation.
/// </summary>
public sealed class GtsScreenExecutorRegistry
{
    /// <summary>
    /// Keyed by screen, so each screen has at most one executor. It is filled only in the
    /// constructor and never changed afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<GtsWorkflowScreen, IGtsScreenExecutor> _executors;

    public GtsScreenExecutorRegistry(IEnumerable<IGtsScreenExecutor>? executors = null)
    {
        Dictionary<GtsWorkflowScreen, IGtsScreenExecutor> executorMap = new();
        // A null sequence produces an empty registry, which is what the execution map uses when no
        // registry is supplied.
        foreach (IGtsScreenExecutor executor in executors ?? [])
        {
            ArgumentNullException.ThrowIfNull(executor, nameof(executor));
            // The executor's reported screen must agree with its contract's screen. Otherwise
            // lookups by screen would hand out an executor whose contract describes another
            // screen.
            if (executor.Contract.Screen != executor.Screen)
            {
                throw new ArgumentException(
                    $"Executor {executor.GetType().Name} reports {executor.Screen}, " +
                    $"but its contract belongs to {executor.Contract.Screen}.",
                    nameof(executors));
            }

            // `TryAdd` returns false for a screen that is already present, and the whole
            // constructor then throws. A registry with two executors for one screen is never
            // produced.
            if (!executorMap.TryAdd(executor.Screen, executor))
            {
                throw new ArgumentException(
                    $"Multiple executors are registered for {executor.Screen}.",
                    nameof(executors));
            }
        }

        _executors = executorMap;
    }

    /// <summary>
    /// Returns a fresh array of the keys, so callers cannot reach the internal dictionary through
    /// it. The order follows dictionary enumeration.
    /// </summary>
    public IReadOnlyCollection<GtsWorkflowScreen> Screens =>
        _executors.Keys.ToArray();

    public bool Contains(GtsWorkflowScreen screen) => _executors.ContainsKey(screen);

    public bool TryGetExecutor(
        GtsWorkflowScreen screen,
        [NotNullWhen(true)] out IGtsScreenExecutor? executor) =>
        _executors.TryGetValue(screen, out executor);
}

/// <summary>
/// Inspectable route decision for one resume dispatch entry. This type is descriptive only.
/// </summary>
public sealed record GtsResumeDispatchRoute(
    GtsResumeDispatchEntry Entry,
    GtsResumeDispatchRouteKind Kind,
    IGtsScreenExecutor? Executor,
    bool HasLegacyDelegate,
    string Description)
{
    public bool HasExecutor => Executor is not null;

    public bool IsCovered => Kind is GtsResumeDispatchRouteKind.ScreenExecutor
        or GtsResumeDispatchRouteKind.LegacyDelegate;
}

/// <summary>
/// Side-effect-free resolver for migrated screen executors and legacy custom-workflow
/// resume delegates. It does not execute either path.
/// </summary>
public sealed class GtsResumeDispatchExecutionMap
{
    private readonly GtsScreenExecutorRegistry _executorRegistry;
    /// <summary>
    /// Holds the handlers that still have a legacy delegate. Duplicate handlers passed in collapse
    /// to one entry.
    /// </summary>
    private readonly HashSet<GtsResumeDispatchHandler> _legacyDelegates;

    public GtsResumeDispatchExecutionMap(
        GtsScreenExecutorRegistry? executorRegistry = null,
        IEnumerable<GtsResumeDispatchHandler>? legacyDelegates = null)
    {
        _executorRegistry = executorRegistry ?? new GtsScreenExecutorRegistry();
        _legacyDelegates = legacyDelegates is null
            ? []
            : [.. legacyDelegates];
    }

    /// <summary>
    /// Creates a resolver without any screen executors, so every handler resolves to its
    /// legacy delegate or to a coverage gap.
    /// </summary>
    public static GtsResumeDispatchExecutionMap CreateLegacyOnly(
        IEnumerable<GtsResumeDispatchHandler>? legacyDelegates = null) =>
        new(legacyDelegates: legacyDelegates ?? Enum.GetValues<GtsResumeDispatchHandler>());

    /// <summary>
    /// Precedence is executor first, then legacy delegate, then Missing. Only route descriptions
    /// are built here; nothing is executed.
    /// </summary>
    public GtsResumeDispatchRoute Resolve(
        GtsResumeDispatchEntry entry,
        GtsScreenExecutionContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The `with` expression produces a copy of the context carrying this entry, so `CanHandle`
        // sees the entry while the caller's context record is left unchanged.
        GtsScreenExecutionContext executionContext =
            (context ?? new GtsScreenExecutionContext()) with { ResumeDispatchEntry = entry };
        // This is computed before the executor check so that an executor route still reports
        // whether a legacy fallback exists.
        bool hasLegacyDelegate = _legacyDelegates.Contains(entry.Handler);
        // Being registered is not enough on its own. If `CanHandle` returns false, resolution
        // falls through to the legacy delegate check.
        if (_executorRegistry.TryGetExecutor(entry.Screen, out IGtsScreenExecutor? executor) &&
            executor.CanHandle(executionContext))
        {
            return new GtsResumeDispatchRoute(
                entry,
                GtsResumeDispatchRouteKind.ScreenExecutor,
                executor,
                hasLegacyDelegate,
                $"{entry.Handler} is routed to the {entry.ContractName} screen executor.");
        }

        if (hasLegacyDelegate)
        {
            return new GtsResumeDispatchRoute(
                entry,
                GtsResumeDispatchRouteKind.LegacyDelegate,
                null,
                HasLegacyDelegate: true,
                $"{entry.Handler} is routed to the existing legacy delegate.");
        }

        // Reached only when neither path applies. `IsCovered` is false for this kind.
        return new GtsResumeDispatchRoute(
            entry,
            GtsResumeDispatchRouteKind.Missing,
            null,
            HasLegacyDelegate: false,
            $"{entry.Handler} has no screen executor or legacy delegate.");
    }

    public IReadOnlyList<GtsResumeDispatchRoute> ResolveAll(
        IEnumerable<GtsResumeDispatchEntry> entries,
        GtsScreenExecutionContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Each entry is resolved with the same caller context, and the results are materialized
        // immediately in input order. A null element throws from `Resolve`.
        return entries.Select(entry => Resolve(entry, context)).ToArray();
    }
}
