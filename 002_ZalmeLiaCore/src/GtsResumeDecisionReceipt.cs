/*
 * Records why a resume step chose a fallback action. Create snapshots a session observation into
 * an immutable receipt: it keeps only usable window identities, removes duplicates and sorts them,
 * works out whether the process inventory is complete, and derives a reason from the chosen
 * action. ToEvidence then flattens the receipt into a read-only dictionary of prefixed string
 * keys, reading only the receipt's own fields. GtsOperationState carries the most recent receipt
 * for an attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeLia.Core
{
    /// <summary>
    /// When Create builds the receipt, UsableIdentityCount equals Identities.Count, and
    /// DistinctProcessCount is computed from those same identities.
    /// </summary>
    internal sealed record GtsResumeDecisionReceipt(
        string SchemaVersion,
        DateTimeOffset ObservedAtUtc,
        GtsResumeFallbackAction Action,
        GtsResumeDecisionReason Reason,
        bool InventoryComplete,
        int SampleCount,
        bool HasBrowserHostedSession,
        bool LoadingScreenVisible,
        int UsableIdentityCount,
        int DistinctProcessCount,
        int ResponsiveProcessCount,
        int UnresponsiveProcessCount,
        int UnknownProcessCount,
        bool CanSafelyRestartBrowserSession,
        bool SessionIdentityStableAcrossSamples,
        IReadOnlyList<GtsResumeDecisionIdentityReceipt> Identities)
    {
        /// <summary>
        /// Stamped on every receipt that Create builds, and written out as the schemaVersion
        /// evidence entry.
        /// </summary>
        internal const string CurrentSchemaVersion = "gts-resume-decision/v1";
        /// <summary>
        /// Starts every key that ToEvidence writes, including the per-identity keys.
        /// </summary>
        internal const string EvidencePrefix = "resumeDecision.";

        internal static GtsResumeDecisionReceipt Create(
            GtsResumeSessionObservation observation,
            GtsResumeFallbackAction action,
            DateTimeOffset observedAtUtc)
        {
            // Only the observation itself is required; a null SessionIdentities or
            // OwnershipByIdentity is tolerated further down.
            ArgumentNullException.ThrowIfNull(observation);

            // A null identity list counts as empty. Sorting by process id, then start ticks, then
            // window handle fixes the index order of the identity.N evidence keys. For example,
            // (pid 20, h5) and (pid 10, h9) become index 0 = pid 10 and index 1 = pid 20.
            var identities = (observation.SessionIdentities ?? Array.Empty<GtsBrowserWindowIdentity>())
                .Where(identity => identity.IsUsable)
                .Distinct()
                .OrderBy(identity => identity.ProcessId)
                .ThenBy(identity => identity.ProcessStartedAtUtcTicks)
                .ThenBy(identity => identity.NativeWindowHandle)
                .Select(identity => new GtsResumeDecisionIdentityReceipt(
                    identity.ProcessId,
                    identity.ProcessStartedAtUtcTicks,
                    identity.NativeWindowHandle,
                    TryGetOwnershipScope(observation, identity)))
                .ToArray();

            // Counts processes rather than windows: identities that share a process id and start
            // ticks count once. For example, (10, 500, h1), (10, 500, h2) and (11, 700, h3) give
            // 2. Because start ticks are part of the key, a reused pid with a different start time
            // counts separately.
            var distinctProcessCount = identities
                .Select(identity => (identity.ProcessId, identity.ProcessStartedAtUtcTicks))
                .Distinct()
                .Count();
            // The inventory is complete only when no process is unknown and identities stayed
            // stable across samples. If a browser-hosted session exists, there must also be at
            // least one usable identity, and responsive plus unresponsive must equal the distinct
            // process count. For example, 2 distinct processes with 1 responsive and 0
            // unresponsive gives false. With no browser-hosted session, the identities are not
            // checked.
            var inventoryComplete = observation.UnknownProcessCount == 0 &&
                observation.SessionIdentityStableAcrossSamples &&
                (!observation.HasBrowserHostedSession ||
                 (identities.Length > 0 &&
                  observation.ResponsiveProcessCount + observation.UnresponsiveProcessCount == distinctProcessCount));

            // The timestamp is normalized to UTC. The reason is derived from the action that was
            // passed in, not decided afresh.
            return new GtsResumeDecisionReceipt(
                CurrentSchemaVersion,
                observedAtUtc.ToUniversalTime(),
                action,
                ClassifyReason(observation, action),
                inventoryComplete,
                observation.SampleCount,
                observation.HasBrowserHostedSession,
                observation.LoadingScreenVisible,
                identities.Length,
                distinctProcessCount,
                observation.ResponsiveProcessCount,
                observation.UnresponsiveProcessCount,
                observation.UnknownProcessCount,
                observation.CanSafelyRestartBrowserSession,
                observation.SessionIdentityStableAcrossSamples,
                Array.AsReadOnly(identities));
        }

        internal IReadOnlyDictionary<string, string> ToEvidence()
        {
            // Values use the invariant culture, so numbers and booleans render the same on any
            // machine; booleans come out as True or False. The "O" format writes a round-trippable
            // timestamp with its offset.
            var evidence = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [$"{EvidencePrefix}schemaVersion"] = SchemaVersion,
                [$"{EvidencePrefix}observedAtUtc"] =
                    ObservedAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}action"] = Action.ToString(),
                [$"{EvidencePrefix}reason"] = Reason.ToString(),
                [$"{EvidencePrefix}inventoryComplete"] =
                    InventoryComplete.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}sampleCount"] =
                    SampleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}hasBrowserHostedSession"] =
                    HasBrowserHostedSession.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}loadingScreenVisible"] =
                    LoadingScreenVisible.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}usableIdentityCount"] =
                    UsableIdentityCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}distinctProcessCount"] =
                    DistinctProcessCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}responsiveProcessCount"] =
                    ResponsiveProcessCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}unresponsiveProcessCount"] =
                    UnresponsiveProcessCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}unknownProcessCount"] =
                    UnknownProcessCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}canSafelyRestartBrowserSession"] =
                    CanSafelyRestartBrowserSession.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [$"{EvidencePrefix}sessionIdentityStableAcrossSamples"] =
                    SessionIdentityStableAcrossSamples.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };

            // Writes one key group per identity, using the sorted index from Create, so identity.0
            // is the lowest process id.
            for (var index = 0; index < Identities.Count; index++)
            {
                var identity = Identities[index];
                var prefix = $"{EvidencePrefix}identity.{index}.";
                evidence[$"{prefix}processId"] =
                    identity.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                evidence[$"{prefix}processStartedAtUtcTicks"] =
                    identity.ProcessStartedAtUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                evidence[$"{prefix}nativeWindowHandle"] =
                    identity.NativeWindowHandle.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A null scope means the observation had no ownership map or no entry for this
                // identity; it is written as the text Unknown.
                evidence[$"{prefix}ownershipScope"] =
                    identity.OwnershipScope?.ToString() ?? "Unknown";
            }

            // Wraps the dictionary so callers get a read-only view of the built evidence.
            return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(evidence);
        }

        private static GtsBrowserOwnershipScope? TryGetOwnershipScope(
            GtsResumeSessionObservation observation,
            GtsBrowserWindowIdentity identity)
        {
            // Looks up the identity using the map's own key equality. A missing map or a missing
            // key yields null rather than a default scope.
            return observation.OwnershipByIdentity is not null &&
                   observation.OwnershipByIdentity.TryGetValue(identity, out var scope)
                ? scope
                : null;
        }

        private static GtsResumeDecisionReason ClassifyReason(
            GtsResumeSessionObservation observation,
            GtsResumeFallbackAction action)
        {
            // Each action maps to a fixed reason, except the two preserve actions. For those, an
            // identity change during sampling takes priority, then any unknown process. For
            // example, PreserveResponsiveUnknown with stable identities, 0 unknown and 0
            // responsive yields SessionEvidenceIndeterminate. Any value outside the named actions
            // also falls to SessionEvidenceIndeterminate.
            return action switch
            {
                GtsResumeFallbackAction.RecoverLoadingScreen =>
                    GtsResumeDecisionReason.LoadingScreenObserved,
                GtsResumeFallbackAction.LaunchFresh =>
                    GtsResumeDecisionReason.NoBrowserHostedSessionObserved,
                GtsResumeFallbackAction.RestartUnresponsiveSession =>
                    GtsResumeDecisionReason.OwnedSessionAffirmativelyUnresponsive,
                GtsResumeFallbackAction.PreserveUnownedUnresponsiveSession =>
                    !observation.SessionIdentityStableAcrossSamples
                        ? GtsResumeDecisionReason.SessionIdentityChangedDuringSampling
                        : observation.UnknownProcessCount > 0
                            ? GtsResumeDecisionReason.SessionEvidenceIndeterminate
                            : GtsResumeDecisionReason.UnresponsiveSessionNotSafelyOwned,
                GtsResumeFallbackAction.PreserveResponsiveUnknown =>
                    !observation.SessionIdentityStableAcrossSamples
                        ? GtsResumeDecisionReason.SessionIdentityChangedDuringSampling
                        : observation.UnknownProcessCount > 0
                            ? GtsResumeDecisionReason.SessionEvidenceIndeterminate
                            : observation.ResponsiveProcessCount > 0
                                ? GtsResumeDecisionReason.ResponsiveSessionUnrecognized
                                : GtsResumeDecisionReason.SessionEvidenceIndeterminate,
                _ => GtsResumeDecisionReason.SessionEvidenceIndeterminate,
            };
        }
    }

    /// <summary>
    /// Evidence stores these names through ToString, so renaming a member changes the emitted
    /// action value.
    /// </summary>
    internal enum GtsResumeFallbackAction
    {
        LaunchFresh,
        RecoverLoadingScreen,
        RestartUnresponsiveSession,
        PreserveUnownedUnresponsiveSession,
        PreserveResponsiveUnknown,
    }

    /// <summary>
    /// Evidence stores these names through ToString, so renaming a member changes the emitted
    /// reason value.
    /// </summary>
    internal enum GtsResumeDecisionReason
    {
        NoBrowserHostedSessionObserved,
        LoadingScreenObserved,
        OwnedSessionAffirmativelyUnresponsive,
        UnresponsiveSessionNotSafelyOwned,
        ResponsiveSessionUnrecognized,
        SessionIdentityChangedDuringSampling,
        SessionEvidenceIndeterminate,
    }

    /// <summary>State of one resume attempt that its results carry as evidence.</summary>
    internal struct GtsOperationState
    {
        /// <summary>
        /// Null until a receipt has been stored for the attempt.
        /// </summary>
        internal GtsResumeDecisionReceipt? lastResumeDecisionReceipt;
    }
}
