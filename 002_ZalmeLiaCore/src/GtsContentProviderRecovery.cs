/*
 * Decides from observation samples whether a window whose content provider is reported unavailable
 * may be closed, and afterwards whether its absence is confirmed. IsEligible checks one
 * unavailable sample on its own; HasStableConfirmation requires the trailing run of samples to
 * pass it with the same identity and proper timing. CanCloseAtFreshBoundary builds on that result
 * and adds one more recent, distinct sample plus environment, ownership and pending-state
 * conditions. HasStableAbsence judges exactly two absence samples taken after the close time. The
 * methods keep no state, so the caller holds the samples and runs the checks in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

internal sealed record GtsContentProviderUnavailableObservation(
	string RequestId,
	DateTimeOffset ObservedAtUtc,
	GtsBrowserWindowIdentity Identity,
	GtsObservedOrigin Origin,
	bool BrowserChromeTraversalComplete,
	bool HasExactlyOneBrowserTab,
	GtsObservedProcessLiveness ShellLiveness,
	GtsObservedBrowserChromePromptState BrowserChromePromptState,
	bool InventoryComplete,
	bool TraversalComplete,
	bool Truncated,
	int CandidateWindowCount,
	int ContentProviderUnavailableCount);

internal sealed record GtsContentProviderAbsenceObservation(
	string RequestId,
	DateTimeOffset ObservedAtUtc,
	bool ResponseComplete,
	bool InventoryComplete,
	bool TraversalComplete,
	bool Truncated,
	bool ExactPriorIdentityAbsent,
	int CandidateWindowCount,
	int ContentProviderUnavailableCount);

internal static class GtsContentProviderRecoveryPolicy
{
	/// <summary>
	/// Together these mean three samples with gaps of 5 to 20 seconds spanning at least 20 seconds:
	/// samples at 0, 10 and 20 seconds pass, while 0, 5 and 10 seconds fail on span.
	/// </summary>
	internal const int RequiredConfirmationSamples = 3;
	internal const int RequiredAbsenceSamples = 2;
	internal static readonly TimeSpan MinimumConfirmationSpan = TimeSpan.FromSeconds(20);
	internal static readonly TimeSpan ConfirmationSampleDelay = TimeSpan.FromSeconds(5);
	internal static readonly TimeSpan MaximumConfirmationSampleInterval = TimeSpan.FromSeconds(20);
	internal static readonly TimeSpan MaximumFreshBoundaryAge = TimeSpan.FromSeconds(2);

	internal static bool IsEligible(GtsContentProviderUnavailableObservation observation)
	{
		// The signature needed is a complete inventory with an incomplete traversal, no candidate
		// windows and exactly one unavailable provider. The zero offset keeps later timestamp
		// subtraction in UTC.
		return !string.IsNullOrWhiteSpace(observation.RequestId) &&
			observation.ObservedAtUtc.Offset == TimeSpan.Zero &&
			observation.Identity.IsUsable &&
			observation.Origin == GtsObservedOrigin.ConfiguredGts &&
			observation.BrowserChromeTraversalComplete &&
			observation.HasExactlyOneBrowserTab &&
			observation.ShellLiveness == GtsObservedProcessLiveness.Responsive &&
			observation.BrowserChromePromptState == GtsObservedBrowserChromePromptState.NoPromptObserved &&
			observation.InventoryComplete &&
			!observation.TraversalComplete &&
			!observation.Truncated &&
			observation.CandidateWindowCount == 0 &&
			observation.ContentProviderUnavailableCount == 1;
	}

	internal static bool HasStableConfirmation(IReadOnlyList<GtsContentProviderUnavailableObservation> samples)
	{
		ArgumentNullException.ThrowIfNull(samples);
		if (samples.Count < RequiredConfirmationSamples)
			return false;

		// Only the last three samples are judged, so a longer history with a bad early sample can
		// still pass.
		var finalWindow = samples.Skip(samples.Count - RequiredConfirmationSamples).ToArray();
		var identity = finalWindow[0].Identity;
		// Every sample in the window must match the first sample's identity, so a change of window
		// resets confirmation.
		if (finalWindow.Any(sample => !IsEligible(sample) || sample.Identity != identity))
			return false;

		var distinctRequestCount = finalWindow
			.Select(sample => sample.RequestId)
			.Distinct(StringComparer.Ordinal)
			.Count();
		// Repeated request IDs, compared ordinally, would let one response count twice, so they
		// fail.
		if (distinctRequestCount != RequiredConfirmationSamples)
			return false;

		for (var index = 1; index < finalWindow.Length; index++)
		{
			// Both bounds are inclusive: a gap of exactly 5 or exactly 20 seconds is accepted.
			var sampleDelay = finalWindow[index].ObservedAtUtc - finalWindow[index - 1].ObservedAtUtc;
			if (sampleDelay < ConfirmationSampleDelay || sampleDelay > MaximumConfirmationSampleInterval)
				return false;
		}

		// The gap rule alone would allow a 10-second span, so the overall span is checked
		// separately.
		var span = finalWindow[finalWindow.Length - 1].ObservedAtUtc -
			finalWindow[0].ObservedAtUtc;
		return span >= MinimumConfirmationSpan;
	}

	internal static bool CanCloseAtFreshBoundary(
		IReadOnlyList<GtsContentProviderUnavailableObservation> confirmedSamples,
		GtsContentProviderUnavailableObservation freshBoundary,
		GtsObservationTargetEnvironment targetEnvironment,
		GtsBrowserOwnershipScope existingOwnershipScope,
		bool hasPendingObservedAction,
		bool sensitiveUiaQuarantined,
		DateTimeOffset nowUtc)
	{
		ArgumentNullException.ThrowIfNull(confirmedSamples);
		ArgumentNullException.ThrowIfNull(freshBoundary);
		// The fresh sample must be no more than 2 seconds old and not later than nowUtc, which
		// must itself carry a zero offset.
		if (!HasStableConfirmation(confirmedSamples) ||
			!IsEligible(freshBoundary) ||
			targetEnvironment != GtsObservationTargetEnvironment.LocalMock ||
			existingOwnershipScope != GtsBrowserOwnershipScope.ProcessOwned ||
			hasPendingObservedAction ||
			sensitiveUiaQuarantined ||
			nowUtc.Offset != TimeSpan.Zero ||
			freshBoundary.ObservedAtUtc > nowUtc ||
			nowUtc - freshBoundary.ObservedAtUtc > MaximumFreshBoundaryAge)
		{
			return false;
		}

		// Compared against the last element of the whole list, not only the final window; the
		// request ID must be absent from every confirmed sample.
		var lastConfirmedSample = confirmedSamples[confirmedSamples.Count - 1];
		return freshBoundary.Identity == lastConfirmedSample.Identity &&
			freshBoundary.ObservedAtUtc > lastConfirmedSample.ObservedAtUtc &&
			!confirmedSamples.Any(sample => string.Equals(
				sample.RequestId,
				freshBoundary.RequestId,
				StringComparison.Ordinal));
	}

	internal static bool HasStableAbsence(
		IReadOnlyList<GtsContentProviderAbsenceObservation> samples,
		DateTimeOffset closeDispatchedAtUtc)
	{
		ArgumentNullException.ThrowIfNull(samples);
		// Exactly two samples are required, not at least two. Each must come strictly after the
		// dispatch time and show a complete, untruncated view with the prior identity and all
		// unavailable windows gone.
		if (samples.Count != RequiredAbsenceSamples ||
			closeDispatchedAtUtc.Offset != TimeSpan.Zero ||
			samples.Any(sample =>
			string.IsNullOrWhiteSpace(sample.RequestId) ||
			sample.ObservedAtUtc.Offset != TimeSpan.Zero ||
			sample.ObservedAtUtc <= closeDispatchedAtUtc ||
			!sample.ResponseComplete ||
			!sample.InventoryComplete ||
			!sample.TraversalComplete ||
			sample.Truncated ||
			!sample.ExactPriorIdentityAbsent ||
			sample.CandidateWindowCount != 0 ||
			sample.ContentProviderUnavailableCount != 0))
		{
			return false;
		}

		var distinctRequestCount = samples
			.Select(sample => sample.RequestId)
			.Distinct(StringComparer.Ordinal)
			.Count();
		// The order matters: the second sample must be strictly later than the first.
		return distinctRequestCount == RequiredAbsenceSamples &&
			samples[1].ObservedAtUtc > samples[0].ObservedAtUtc;
	}
}
