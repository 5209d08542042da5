/*
 * Defines the data passed through an Action Capture check and the fixed table of reviewed mutation
 * contracts that checks it. A request names a screen and a control label, with an optional
 * contract id and source. A classification pairs a semantic intent with a rule id and a normalized
 * label, and a decision adds a disposition, a reason and whether the action is allowed.
 * ExplorationReviewedContracts holds an id-keyed table built once at type initialization, and
 * Matches accepts a contract id only when every field of the requested action lines up with one
 * dispatch-enabled entry. Labels on both sides pass through the same
 * ExplorationIntentClassifier.Normalize call, so the table and the caller compare like with like.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Typed X-202 rerun 09 record describing one manual Action Capture request.</summary>
[SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "Property names are the reviewed public request contract.")]
public sealed record ExplorationActionRequest(
    ExplorationScreen Screen,
    string ControlLabel,
    string? PromptText = null,
    ExplorationNavigationOrigin NavigationOrigin = ExplorationNavigationOrigin.Unknown,
    string? ScreenContractId = null,
    TimeSpan? IdleDuration = null,
    ExplorationSource Source = ExplorationSource.Unknown);

/// <summary>Typed X-202 rerun 09 intent classification; mutation authority is decided separately.</summary>
[SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "Property names are the reviewed public authority-decision contract.")]
public sealed record ExplorationIntentClassification(
    ExplorationSemanticIntent Intent,
    string RuleId,
    string NormalizedLabel);

/// <summary>Result from the separate owner-session-backed mutation authorization boundary.</summary>
[SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "Property names are the reviewed public authority-decision contract.")]
public sealed record ExplorationActionDecision(
    ExplorationSemanticIntent Intent,
    ExplorationActionDisposition Disposition,
    string RuleId,
    string Reason)
{
    /// <summary>
    /// Only these two dispositions yield true. Every other disposition value reads as not allowed,
    /// so a decision is blocked unless it carries one of them.
    /// </summary>
    public bool IsAllowed =>
        Disposition is ExplorationActionDisposition.RoutineReadAllowed or
        ExplorationActionDisposition.AllowedByOwnerWriteAuthorization;
}

/// <summary>Code-owned reviewed mutation contracts available to the existing Action Capture seam.</summary>
[SuppressMessage("Style", "IDE1006:Naming Styles",
    Justification = "Constant names are the reviewed public authorization IDs.")]
public static class ExplorationReviewedContracts
{
    /// <summary>
    /// The mock-v1 ids are the only table entries with dispatch enabled. Each is limited to the
    /// Mock source and accepts one label, which is the contract's own description text.
    /// </summary>
    public const string MockControllerDtcLocalEvidence =
        "mock-v1:controller-dtc-local-evidence";
    public const string MockOrdinaryFreezeFrameLocalEvidence =
        "mock-v1:ordinary-ffd-local-evidence";
    /// <summary>
    /// Uses the same ControllerDataList screen as MockLiveDataPassiveRead, so Matches tells the two
    /// apart by intent and not by screen.
    /// </summary>
    public const string MockLiveDataDefaultSnapshot =
        "mock-v1:data-list-unchanged-default-snapshot";
    public const string MockCanBusLocalEvidence =
        "mock-v1:can-local-evidence";
    public const string MockLiveDataPassiveRead =
        "mock-v1:data-list-passive-read";

    // Reviewed GTS contract IDs. Each is registered for the GtsUia/GtsCdp
    // sources only, with its own label set, and with dispatch disabled.
    public const string GtsControllerDtcLocalEvidence =
        "gts-r1:controller-dtc-local-evidence";
    /// <summary>
    /// Besides its description, this id accepts the labels Save and Store, as do the DTC and CAN
    /// ids. The snapshot id accepts Record and Snapshot instead.
    /// </summary>
    public const string GtsOrdinaryFreezeFrameLocalEvidence =
        "gts-r1:ordinary-ffd-local-evidence";
    public const string GtsLiveDataDefaultSnapshot =
        "gts-r1:data-list-unchanged-default-snapshot";
    public const string GtsCanBusLocalEvidence =
        "gts-r1:can-local-evidence";
    /// <summary>
    /// Unlike the other GTS ids, this one accepts only its description text as a label.
    /// </summary>
    public const string GtsLiveDataPassiveRead =
        "gts-r1:data-list-passive-read";

    /// <summary>
    /// The table is filled with indexer assignments, so a repeated key would overwrite the earlier
    /// entry instead of throwing. Each id appears once here and is also passed in as the record's
    /// Id. Ordinal comparison means a lookup succeeds only on an exact character match.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ReviewedContract> Contracts =
        new Dictionary<string, ReviewedContract>(StringComparer.Ordinal)
        {
            [MockControllerDtcLocalEvidence] = Contract(
                MockControllerDtcLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedDtcEvidence,
                ExplorationScreen.ControllerDtc,
                true,
                [ExplorationSource.Mock],
                "Reviewed DTC local evidence"),
            [MockOrdinaryFreezeFrameLocalEvidence] = Contract(
                MockOrdinaryFreezeFrameLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence,
                ExplorationScreen.OrdinaryDtcFreezeFrame,
                true,
                [ExplorationSource.Mock],
                "Reviewed ordinary FFD local evidence"),
            [MockLiveDataDefaultSnapshot] = Contract(
                MockLiveDataDefaultSnapshot,
                ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot,
                ExplorationScreen.ControllerDataList,
                true,
                [ExplorationSource.Mock],
                "Reviewed unchanged-default Data List snapshot"),
            [MockCanBusLocalEvidence] = Contract(
                MockCanBusLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedCanBusEvidence,
                ExplorationScreen.CanBusCheck,
                true,
                [ExplorationSource.Mock],
                "Reviewed CAN local evidence"),
            [MockLiveDataPassiveRead] = Contract(
                MockLiveDataPassiveRead,
                ExplorationSemanticIntent.PassiveReadKeepAlive,
                ExplorationScreen.ControllerDataList,
                true,
                [ExplorationSource.Mock],
                "Passive read keepalive"),
            [GtsControllerDtcLocalEvidence] = Contract(
                GtsControllerDtcLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedDtcEvidence,
                ExplorationScreen.ControllerDtc,
                false,
                [ExplorationSource.GtsUia, ExplorationSource.GtsCdp],
                "Save", "Store", "Reviewed DTC local evidence"),
            [GtsOrdinaryFreezeFrameLocalEvidence] = Contract(
                GtsOrdinaryFreezeFrameLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedOrdinaryFreezeFrameEvidence,
                ExplorationScreen.OrdinaryDtcFreezeFrame,
                false,
                [ExplorationSource.GtsUia, ExplorationSource.GtsCdp],
                "Save", "Store", "Reviewed ordinary FFD local evidence"),
            [GtsLiveDataDefaultSnapshot] = Contract(
                GtsLiveDataDefaultSnapshot,
                ExplorationSemanticIntent.SaveReviewedLiveDataDefaultSnapshot,
                ExplorationScreen.ControllerDataList,
                false,
                [ExplorationSource.GtsUia, ExplorationSource.GtsCdp],
                "Record", "Snapshot", "Reviewed unchanged-default Data List snapshot"),
            [GtsCanBusLocalEvidence] = Contract(
                GtsCanBusLocalEvidence,
                ExplorationSemanticIntent.SaveReviewedCanBusEvidence,
                ExplorationScreen.CanBusCheck,
                false,
                [ExplorationSource.GtsUia, ExplorationSource.GtsCdp],
                "Save", "Store", "Reviewed CAN local evidence"),
            [GtsLiveDataPassiveRead] = Contract(
                GtsLiveDataPassiveRead,
                ExplorationSemanticIntent.PassiveReadKeepAlive,
                ExplorationScreen.ControllerDataList,
                false,
                [ExplorationSource.GtsUia, ExplorationSource.GtsCdp],
                "Passive read keepalive")
        };

    /// <summary>
    /// Returns true only when the id is non-null and in the table, its entry has dispatch enabled,
    /// and the intent, screen, source and normalized label all equal the entry's values. For
    /// example, MockLiveDataPassiveRead with PassiveReadKeepAlive, ControllerDataList, Mock and the
    /// label Passive read keepalive passes every test. The same call with source GtsUia fails the
    /// source test. GtsLiveDataPassiveRead fails at DispatchEnabled, so no GTS id can match.
    /// </summary>
    internal static bool Matches(string? contractId, ExplorationSemanticIntent intent,
        ExplorationScreen screen, ExplorationSource source, string controlLabel)
    {
        // The null test must come first because Dictionary.TryGetValue throws on a null key. The
        // && chain stops at the first test that fails.
        return contractId is not null &&
            Contracts.TryGetValue(contractId, out var c) &&
            c.DispatchEnabled &&
            c.Intent == intent && c.Screen == screen &&
            c.Sources.Contains(source) &&
            c.NormalizedLabels.Contains(ExplorationIntentClassifier.Normalize(controlLabel));
    }

    /// <summary>
    /// Each label is normalized once here, so Matches only has to normalize the caller's label.
    /// Labels that normalize to the same string collapse into one set entry.
    /// </summary>
    private static ReviewedContract Contract(string id, ExplorationSemanticIntent intent,
        ExplorationScreen screen, bool dispatchEnabled,
        IReadOnlyList<ExplorationSource> sources, params string[] labels) => new(
            id, intent, screen, dispatchEnabled, sources,
            labels.Select(ExplorationIntentClassifier.Normalize).ToHashSet(
                StringComparer.Ordinal));

    /// <summary>
    /// Holds a contract's allowed sources and its set of normalized labels. Matches reads every
    /// field except Id, since lookup goes through the table key.
    /// </summary>
    private sealed record ReviewedContract(
        string Id,
        ExplorationSemanticIntent Intent,
        ExplorationScreen Screen,
        bool DispatchEnabled,
        IReadOnlyList<ExplorationSource> Sources,
        IReadOnlySet<string> NormalizedLabels);
}
