/*
 * Defines the framed JSON contract for a resume-snapshot observation exchange, together with
 * markers for the Health Check preparation dialog. Each message is a 4-byte big-endian length
 * followed by camel-case JSON. The payload is limited to 16 KiB for requests and 32 KiB for
 * responses. Decoding checks the prefix against the exact frame length, rejects duplicate and
 * unmapped properties, and then deserializes. A request is encoded and validated with
 * IsValidRequest, and its reply is checked with IsValidResponseForRequest against that same
 * request. That check cross-binds browser windows, unavailable content providers, candidate
 * windows, reload prompts and loader status.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalmeLia.GtsObservation.Contracts;

/// <summary>
/// Every control ID appends a suffix to DialogId, so OkId is d_health_select_data_btn_ok.
/// HasRequiredControls needs exactly one each of All Data, OK and Cancel, plus Quick Check,
/// Standard or both, each at most once. For example, {AllData, Ok, Cancel, Standard} passes, but
/// adding a second Standard fails.
/// </summary>
public static class GtsHealthCheckPreparationContract
{
    public const string ScreenCode = "S30700-DL-023";
    public const string DialogId = "d_health_select_data";
    public const string AllDataId = $"{DialogId}_radio_all_data";
    public const string QuickCheckId = $"{DialogId}_radio_quick_check";
    public const string StandardId = $"{DialogId}_radio_standard";
    public const string OkId = $"{DialogId}_btn_ok";
    public const string CancelId = $"{DialogId}_btn_cancel";

    /// <summary>
    /// Detects the visible S30700-DL-023 content marker only.  This marker alone
    /// is intentionally not an exact Health Check preparation-dialog contract.
    /// </summary>
    public static bool IsPresent(string? text)
        => text?.Contains(ScreenCode, StringComparison.Ordinal) == true;

    /// <summary>
    /// Recognizes the reviewed modal from one complete provider text.  ID
    /// exclusivity must still be proven separately.
    /// </summary>
    public static bool Matches(string? text)
        => text is not null
            && text.Contains(ScreenCode, StringComparison.Ordinal)
            && text.Contains("Health Check", StringComparison.OrdinalIgnoreCase)
            && text.Contains("All Data", StringComparison.OrdinalIgnoreCase)
            && (text.Contains("Quick Check", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Standard", StringComparison.OrdinalIgnoreCase))
            && text.Contains("OK", StringComparison.OrdinalIgnoreCase)
            && text.Contains("Cancel", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts exactly one reviewed sibling control per ID in a frozen snapshot
    /// once the visible-and-enabled-filtered projection is complete.  Selected
    /// state and index are deliberately not part of the predicate.
    /// </summary>
    public static bool HasRequiredControls(
        IReadOnlyCollection<string> visibleEnabledIds)
        => new[] { AllDataId, OkId, CancelId }.All(id => visibleEnabledIds.Count(value => value == id) == 1)
            && visibleEnabledIds.Count(id => id == QuickCheckId) <= 1
            && visibleEnabledIds.Count(id => id == StandardId) <= 1
            && visibleEnabledIds.Any(id => id is QuickCheckId or StandardId);
}

/// <summary>
/// SerializerOptions is built once and shared by every Encode and TryDecode call. Both sides must
/// therefore agree on casing, enum format and member strictness.
/// </summary>
public static class GtsObservationProtocol
{
    /// <summary>
    /// Requests and responses compare this string ordinally, so changing it breaks interoperation
    /// with peers that still send the old value.
    /// </summary>
    public const string SchemaVersion = "zalmelia-gts-observation/v4";
    public const string ResumeSnapshotOperation = "resume-snapshot";
    /// <summary>
    /// These limits cover only the JSON payload; a full frame is FramePrefixBytes larger, so a
    /// maximal request frame is 16,388 bytes.
    /// </summary>
    public const int MaximumRequestPayloadBytes = 16 * 1024;
    public const int MaximumResponsePayloadBytes = 32 * 1024;
    public const int FramePrefixBytes = 4;

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();
    /// <summary>
    /// This is a case-insensitive allowlist that each BrowserWindows ProcessName must match in
    /// full. For example, "Chrome" passes but "chrome.exe" fails.
    /// </summary>
    private static readonly HashSet<string> ReviewedBrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge",
        "chrome",
        "firefox",
        "iexplore",
        "brave",
        "opera",
        "msedgewebview2"
    };

    /// <summary>
    /// When the serialized payload is empty or exceeds 16 KiB, this throws
    /// InvalidOperationException instead of returning a result.
    /// </summary>
    public static byte[] EncodeRequest(GtsObservationRequest request)
    {
        return Encode(request, MaximumRequestPayloadBytes);
    }

    public static byte[] EncodeResponse(GtsObservationResponse response)
    {
        return Encode(response, MaximumResponsePayloadBytes);
    }

    /// <summary>
    /// On false, request is null and reason names the first failed check. True only means the frame
    /// parsed, so IsValidRequest must still run.
    /// </summary>
    public static bool TryDecodeRequest(
        ReadOnlySpan<byte> frame,
        out GtsObservationRequest? request,
        out string reason)
    {
        return TryDecode(frame, MaximumRequestPayloadBytes, out request, out reason);
    }

    public static bool TryDecodeResponse(
        ReadOnlySpan<byte> frame,
        out GtsObservationResponse? response,
        out string reason)
    {
        return TryDecode(frame, MaximumResponsePayloadBytes, out response, out reason);
    }

    /// <summary>
    /// Request validation is intentionally independent of the machine's local
    /// clock: the service bounds the execution-local RequestedAt/Deadline
    /// duration, while the peer may be mirrored. Response freshness and
    /// correlation are validated by the forwarder from that peer's response
    /// and its own request/deadline.
    /// </summary>
    public static bool IsValidRequest(
        GtsObservationRequest? request,
        out string reason)
    {
        // Checks run in order and stop at the first failure, so reason always describes exactly
        // one problem.
        if (request is null)
        {
            reason = "The observation request was null.";
            return false;
        }

        if (!string.Equals(request.SchemaVersion, SchemaVersion, StringComparison.Ordinal))
        {
            reason = "The observation request schema was not recognized.";
            return false;
        }

        if (!string.Equals(request.Operation, ResumeSnapshotOperation, StringComparison.Ordinal))
        {
            reason = "The observation request operation was not recognized.";
            return false;
        }

        // Rejects numeric values that the enum does not declare.
        if (!Enum.IsDefined(request.TargetEnvironment))
        {
            reason = "The observation request target environment was invalid.";
            return false;
        }

        // RealLocalGts must use exactly port 50005, and LocalMock must use any other port in
        // 1–65535. For example, LocalMock on 50005 fails and LocalMock on 50006 passes.
        if (request.ConfiguredLoopbackPort is <= 0 or > 65_535
            || (request.TargetEnvironment == GtsObservationTargetEnvironment.RealLocalGts
                && request.ConfiguredLoopbackPort != 50005)
            || (request.TargetEnvironment == GtsObservationTargetEnvironment.LocalMock
                && request.ConfiguredLoopbackPort == 50005))
        {
            reason = "The observation request configured loopback port was invalid.";
            return false;
        }

        // Both tokens must be 1–128 ASCII letters, digits, '-' or '_', and the response must echo
        // them exactly.
        if (!IsBoundedOpaqueToken(request.RequestId, 128)
            || !IsBoundedOpaqueToken(request.Nonce, 128))
        {
            reason = "The observation request correlation values were missing or invalid.";
            return false;
        }

        // Both instants need a zero offset, and Deadline must be strictly after RequestedAt and at
        // most one minute later. For example, 10:00:00 to 10:01:00 passes and 10:00:00 to 10:01:01
        // fails.
        if (request.RequestedAtUtc.Offset != TimeSpan.Zero
            || request.DeadlineUtc.Offset != TimeSpan.Zero
            || request.DeadlineUtc <= request.RequestedAtUtc
            || request.DeadlineUtc - request.RequestedAtUtc > TimeSpan.FromMinutes(1))
        {
            reason = "The observation request deadline was invalid.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    public static bool IsValidResponseForRequest(
        GtsObservationResponse? response,
        GtsObservationRequest? request,
        out string reason)
    {
        // A null request throws because the response cannot be correlated without it, while a null
        // response is an ordinary failure.
        ArgumentNullException.ThrowIfNull(request);

        if (response is null)
        {
            reason = "The observation response was null.";
            return false;
        }

        // Operation, RequestId and Nonce must match the request byte for byte, so a reply to a
        // different or replayed request is rejected.
        if (!string.Equals(response.SchemaVersion, SchemaVersion, StringComparison.Ordinal)
            || !string.Equals(response.Operation, request.Operation, StringComparison.Ordinal)
            || !string.Equals(response.RequestId, request.RequestId, StringComparison.Ordinal)
            || !string.Equals(response.Nonce, request.Nonce, StringComparison.Ordinal))
        {
            reason = "The observation response correlation contract did not match the request.";
            return false;
        }

        // ObservedAt must have a zero offset and fall within one second either side of the request
        // window. For example, RequestedAt 10:00:00 with Deadline 10:00:30 accepts 09:59:59
        // through 10:00:31. It also may not lead this machine's clock by more than a minute.
        if (response.ObservedAtUtc.Offset != TimeSpan.Zero
            || response.ObservedAtUtc < request.RequestedAtUtc.AddSeconds(-1)
            || response.ObservedAtUtc > request.DeadlineUtc.AddSeconds(1)
            || response.ObservedAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            reason = "The observation response timestamp was invalid.";
            return false;
        }

        if (!Enum.IsDefined(response.Outcome))
        {
            reason = "The observation response outcome was invalid.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(response.Reason) || response.Reason.Length > 2048)
        {
            reason = "The observation response reason was missing or too long.";
            return false;
        }

        // Complete requires all three completeness flags to be clean, while Indeterminate requires
        // at least one to be incomplete or truncated.
        if (response.Outcome == GtsObservationOutcome.Complete
            && (!response.InventoryComplete || !response.TraversalComplete || response.Truncated))
        {
            reason = "A complete observation response carried incomplete or truncated evidence.";
            return false;
        }

        if (response.Outcome == GtsObservationOutcome.Indeterminate
            && response.InventoryComplete
            && response.TraversalComplete
            && !response.Truncated)
        {
            reason = "An indeterminate observation response did not identify any incomplete evidence.";
            return false;
        }

        // A null LoaderStatus passes here, but any non-null value must be canonical under the
        // policy.
        if (!GtsObservedLoaderStatusPolicy.IsCanonical(response.LoaderStatus)
            && response.LoaderStatus is not null)
        {
            reason = "The observation response loader status was not canonical.";
            return false;
        }

        if (response.BrowserWindows is null || response.BrowserWindows.Count > 64)
        {
            reason = "The observation response browser-window inventory was invalid.";
            return false;
        }

        // Three indexes are built: identity triples for duplicate and binding checks, process id
        // to start ticks, and window handle to owner. These let later checks bind every other
        // section to this inventory.
        var browsers = new HashSet<(int ProcessId, long ProcessStartedAtUtcTicks, long NativeWindowHandle)>();
        var browserProcessStarts = new Dictionary<int, long>();
        var browserHandles = new Dictionary<long, (int ProcessId, long ProcessStartedAtUtcTicks)>();
        foreach (var browser in response.BrowserWindows)
        {
            if (browser.ProcessId <= 0
                || browser.ProcessStartedAtUtcTicks <= 0
                || browser.NativeWindowHandle == 0)
            {
                reason = "The observation response contained an invalid or duplicate browser-window identity.";
                return false;
            }

            if (!browsers.Add((browser.ProcessId, browser.ProcessStartedAtUtcTicks, browser.NativeWindowHandle))
                || string.IsNullOrWhiteSpace(browser.ProcessName)
                || browser.ProcessName.Length > 128
                || !ReviewedBrowserProcessNames.Contains(browser.ProcessName))
            {
                reason = "The observation response contained an invalid or duplicate browser-window identity.";
                return false;
            }

            // One process id may not appear with two start times. For example, (100, T1, h1)
            // followed by (100, T2, h2) fails.
            if (browserProcessStarts.TryGetValue(browser.ProcessId, out long knownProcessStart)
                && knownProcessStart != browser.ProcessStartedAtUtcTicks)
            {
                reason = "The observation response contained an invalid or duplicate browser-window identity.";
                return false;
            }

            // Handles must be unique across all entries. For example, (100, T1, h1) and (200, T2,
            // h1) fail even though the triples differ.
            if (browserHandles.ContainsKey(browser.NativeWindowHandle))
            {
                reason = "The observation response contained an invalid or duplicate browser-window identity.";
                return false;
            }

            // Indexes are updated only after every check for this entry has passed.
            browserProcessStarts[browser.ProcessId] = browser.ProcessStartedAtUtcTicks;
            browserHandles[browser.NativeWindowHandle] = (browser.ProcessId, browser.ProcessStartedAtUtcTicks);
        }

        if (response.ContentProviderUnavailable is null || response.ContentProviderUnavailable.Count > 32)
        {
            reason = "The observation response content-provider inventory was invalid.";
            return false;
        }

        var unavailableProviders =
            new HashSet<(int ProcessId, long ProcessStartedAtUtcTicks, long NativeWindowHandle)>();
        foreach (var unavailable in response.ContentProviderUnavailable)
        {
            var unavailableIdentity = (unavailable.ProcessId, unavailable.ProcessStartedAtUtcTicks, unavailable.NativeWindowHandle);
            // Each unavailable provider must name a distinct listed browser window with the
            // configured origin. It also needs a complete chrome traversal, exactly one tab, a
            // responsive shell and no chrome prompt.
            if (!unavailableProviders.Add(unavailableIdentity)
                || !browsers.Contains(unavailableIdentity)
                || unavailable.Origin != GtsObservedOrigin.ConfiguredGts
                || !unavailable.BrowserChromeTraversalComplete
                || !unavailable.HasExactlyOneBrowserTab
                || (unavailable.ShellLiveness != GtsObservedProcessLiveness.Responsive
                    || unavailable.BrowserChromePromptState
                        != GtsObservedBrowserChromePromptState.NoPromptObserved))
            {
                reason = "The observation response contained invalid content-provider-unavailable evidence.";
                return false;
            }
        }

        // Any unavailable entry forces Indeterminate with a complete inventory, an incomplete but
        // untruncated traversal, and no loader status. For example, InventoryComplete true,
        // TraversalComplete false, Truncated false, LoaderStatus null.
        if (response.ContentProviderUnavailable.Count > 0
            && (response.Outcome != GtsObservationOutcome.Indeterminate
                || !response.InventoryComplete
                || response.TraversalComplete
                || response.Truncated
                || response.LoaderStatus is not null))
        {
            reason = "Content-provider-unavailable evidence was not bound to an exact incomplete traversal.";
            return false;
        }

        if (response.Windows is null || response.Windows.Count > 32)
        {
            reason = "The observation response window inventory was invalid.";
            return false;
        }

        // promptCount counts windows that carry a reload prompt, so competing proofs can be
        // rejected after the loop.
        var seenWindows = new HashSet<(int ProcessId, long ProcessStartedAtUtcTicks, long NativeWindowHandle)>();
        int promptCount = 0;
        foreach (var window in response.Windows)
        {
            // Each candidate needs positive ids, a nonzero handle, bounded names, defined enums,
            // and a unique triple that is also listed in BrowserWindows. Exact dedicated-profile
            // evidence is rejected, as is an indeterminate reload-prompt flag paired with an
            // actual prompt.
            if (window.ProcessId <= 0
                || window.ProcessStartedAtUtcTicks <= 0
                || window.NativeWindowHandle == 0
                || !seenWindows.Add((window.ProcessId, window.ProcessStartedAtUtcTicks, window.NativeWindowHandle))
                || string.IsNullOrWhiteSpace(window.ProcessName)
                || window.ProcessName.Length > 128
                || window.ProgressText?.Length > 128
                || !Enum.IsDefined(window.TitleKind)
                || !Enum.IsDefined(window.Origin)
                || !Enum.IsDefined(window.Liveness)
                || !Enum.IsDefined(window.Screen)
                || !Enum.IsDefined(window.ProgressKind)
                || window.HasExactDedicatedProfileEvidence
                || (window.ReloadPromptEvidenceIndeterminate && window.ReloadPrompt is not null)
                || !browsers.Contains((window.ProcessId, window.ProcessStartedAtUtcTicks, window.NativeWindowHandle)))
            {
                reason = "The observation response contained an invalid, duplicate, or unbound candidate-window identity.";
                return false;
            }

            // A window reported as content-provider-unavailable cannot also supply page content
            // for the same identity.
            if (unavailableProviders.Contains((
                window.ProcessId,
                window.ProcessStartedAtUtcTicks,
                window.NativeWindowHandle)))
            {
                reason = "A content-provider-unavailable window also carried page-content candidate evidence.";
                return false;
            }

            // Progress text must fit its kind, and a Loader screen needs a loader status and no
            // progress. The indeterminate reload-prompt flag is allowed only on a
            // configured-origin Loader window while a loader status is present.
            if (!IsValidProgress(window.ProgressKind, window.ProgressText)
                || (window.Screen == GtsObservedScreen.Loader
                    && (response.LoaderStatus is null || window.ProgressKind != GtsObservedProgressKind.None))
                || (window.ReloadPromptEvidenceIndeterminate
                    && (window.Screen != GtsObservedScreen.Loader
                        || window.Origin != GtsObservedOrigin.ConfiguredGts
                        || response.LoaderStatus is null)))
            {
                reason = "The observation response contained semantically inconsistent window evidence.";
                return false;
            }

            // This Single call always finds one entry: the triple was found in browsers, and
            // browsers rejected repeated triples.
            var processState = response.BrowserWindows.Single(candidate =>
                candidate.ProcessId == window.ProcessId
                && candidate.ProcessStartedAtUtcTicks == window.ProcessStartedAtUtcTicks
                && candidate.NativeWindowHandle == window.NativeWindowHandle);
            // The name comparison ignores case, matching the allowlist, so "Chrome" and "chrome"
            // bind.
            if (!string.Equals(processState.ProcessName, window.ProcessName, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The observation response candidate process name did not match its browser-window binding.";
                return false;
            }

            if (window.ReloadPrompt is not null)
            {
                promptCount++;
                // Prompts require a single tab and a valid prompt shape. An owned top-level prompt
                // must also point at another BrowserWindows entry from the same process and start
                // time.
                if (!window.HasExactlyOneBrowserTab
                    || !IsValidReloadPrompt(window.ReloadPrompt, window, response.LoaderStatus)
                    || (window.ReloadPrompt.Topology == GtsObservedReloadPromptTopology.OwnedTopLevel
                        && !response.BrowserWindows.Any(promptWindow =>
                            promptWindow.ProcessId == window.ProcessId
                            && promptWindow.ProcessStartedAtUtcTicks == window.ProcessStartedAtUtcTicks
                            && promptWindow.NativeWindowHandle == window.ReloadPrompt.PromptNativeWindowHandle)))
                {
                    reason = "The observation response contained an invalid reload-prompt proof.";
                    return false;
                }
            }
        }

        // At most one window in the snapshot may carry a reload prompt.
        if (promptCount > 1)
        {
            reason = "The observation response contained competing reload-prompt proofs.";
            return false;
        }

        // A loader status and Loader windows must appear together: a status needs at least one
        // Loader window, and no status allows none.
        int loaderWindowCount = response.Windows.Count(window =>
            window.Screen == GtsObservedScreen.Loader);
        if ((response.LoaderStatus is null && loaderWindowCount != 0)
            || (response.LoaderStatus is not null && loaderWindowCount == 0))
        {
            reason = "The observation response loader status was not bound to a loader window.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private static bool IsValidReloadPrompt(
        GtsObservationReloadPrompt prompt,
        GtsObservationWindow owner,
        string? loaderStatus)
    {
        // Only a resolved form-resubmission or reload-site prompt on a responsive, unambiguous
        // configured-origin loader window qualifies, and the prompt, affirmative and cancel runtime ids must be valid
        // and pairwise distinct.
        if ((prompt.Kind is not GtsObservedReloadPromptKind.ConfirmFormResubmission
                and not GtsObservedReloadPromptKind.ReloadSite)
            || !Enum.IsDefined(prompt.Topology)
            || owner.Origin != GtsObservedOrigin.ConfiguredGts
            || owner.Screen != GtsObservedScreen.Loader
            || owner.ScreenAmbiguous
            || owner.Liveness != GtsObservedProcessLiveness.Responsive
            || loaderStatus is null
            || !IsValidRuntimeId(prompt.PromptRuntimeId)
            || !IsValidRuntimeId(prompt.AffirmativeRuntimeId)
            || !IsValidRuntimeId(prompt.CancelRuntimeId)
            || prompt.PromptRuntimeId.SequenceEqual(prompt.AffirmativeRuntimeId)
            || prompt.PromptRuntimeId.SequenceEqual(prompt.CancelRuntimeId)
            || prompt.AffirmativeRuntimeId.SequenceEqual(prompt.CancelRuntimeId))
        {
            return false;
        }

        // A nested prompt lives in the owner's chrome and carries handle 0. An owned top-level
        // prompt needs its own nonzero handle that differs from the owner's.
        return prompt.Topology switch
        {
            GtsObservedReloadPromptTopology.NestedBrowserChrome =>
                prompt.PromptNativeWindowHandle == 0,
            GtsObservedReloadPromptTopology.OwnedTopLevel =>
                prompt.PromptNativeWindowHandle != 0
                    && prompt.PromptNativeWindowHandle != owner.NativeWindowHandle,
            _ => false
        };
    }

    /// <summary>
    /// A runtime id needs 1–32 elements with at least one nonzero value. For example, [0, 0] fails
    /// and [0, 42] passes.
    /// </summary>
    private static bool IsValidRuntimeId(IReadOnlyList<int>? runtimeId)
    {
        return runtimeId is { Count: > 0 and <= 32 }
            && runtimeId.Any(value => value != 0);
    }

    /// <summary>
    /// None and Indeterminate forbid text, and VehicleConnection needs one exact string.
    /// HealthCheck accepts the screen code, a fixed sentence or the counted form. Any other kind
    /// fails.
    /// </summary>
    private static bool IsValidProgress(GtsObservedProgressKind kind, string? text)
    {
        return kind switch
        {
            GtsObservedProgressKind.None => text is null,
            GtsObservedProgressKind.Indeterminate => text is null,
            GtsObservedProgressKind.VehicleConnection =>
                string.Equals(
                    text,
                    "Vehicle Connection in progress",
                    StringComparison.Ordinal),
            GtsObservedProgressKind.HealthCheck =>
                text == "S30700-DL-017"
                    || text == "Health Check in progress"
                    || IsCanonicalHealthCheckProgress(text),
            _ => false
        };
    }

    /// <summary>
    /// Accepts "Checking - System N of M", where N and M are each 1–6 ASCII digits. For example,
    /// "Checking - System 3 of 12" passes, while "Checking - System 3 of " fails because the second
    /// part is empty.
    /// </summary>
    private static bool IsCanonicalHealthCheckProgress(string? text)
    {
        const string prefix = "Checking - System ";
        if (text is null || !text.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Splitting on " of " with its spaces means "3 of 12 of 4" yields three parts and fails,
        // and extra spaces leave non-digit characters that fail.
        string[] parts = text[prefix.Length..].Split(" of ");
        return parts.Length == 2
            && parts.All(value =>
                value is { Length: > 0 and <= 6 }
                && value.All(char.IsAsciiDigit));
    }

    /// <summary>
    /// Serializes with the shared options, then writes the payload length as a big-endian prefix.
    /// For example, a 300-byte payload yields prefix 00 00 01 2C and a 304-byte frame.
    /// </summary>
    private static byte[] Encode<T>(T value, int maximumPayloadBytes)
    {
        ArgumentNullException.ThrowIfNull(value);

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, SerializerOptions);
        if (payload.Length == 0 || payload.Length > maximumPayloadBytes)
        {
            throw new InvalidOperationException(
                $"The framed JSON payload length {payload.Length} was outside the allowed range.");
        }

        // An uninitialized buffer is enough because the prefix and the payload copy together
        // overwrite every byte.
        byte[] frame = GC.AllocateUninitializedArray<byte>(FramePrefixBytes + payload.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, FramePrefixBytes), payload.Length);
        payload.CopyTo(frame.AsSpan(FramePrefixBytes));
        return frame;
    }

    /// <summary>
    /// Checks run cheapest first: prefix presence, declared length range and exact frame size, then
    /// JSON root kind, duplicate names and typed deserialization.
    /// </summary>
    private static bool TryDecode<T>(
        ReadOnlySpan<byte> frame,
        int maximumPayloadBytes,
        out T? value,
        out string reason)
    {
        value = default;

        if (frame.Length < FramePrefixBytes)
        {
            reason = "The observation frame was missing its length prefix.";
            return false;
        }

        // A first byte of 0x80 or above reads as a negative Int32, which the <= 0 test rejects.
        int payloadLength = BinaryPrimitives.ReadInt32BigEndian(frame[..FramePrefixBytes]);
        if (payloadLength <= 0 || payloadLength > maximumPayloadBytes)
        {
            reason = "The observation frame declared an invalid payload length.";
            return false;
        }

        // With a declared length of 10, a 14-byte frame passes, 15 bytes report trailing bytes,
        // and 13 bytes report truncation.
        if (frame.Length != FramePrefixBytes + payloadLength)
        {
            reason = frame.Length < FramePrefixBytes + payloadLength
                ? "The observation frame was truncated."
                : "The observation frame contained trailing bytes.";
            return false;
        }

        ReadOnlySpan<byte> payload = frame[FramePrefixBytes..];
        try
        {
            // Parsing into a JsonDocument first lets the root kind and property names be inspected
            // before typed deserialization.
            using var document = JsonDocument.Parse(payload.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                reason = "The observation frame root was not a JSON object.";
                return false;
            }

            if (HasDuplicateProperty(document.RootElement))
            {
                reason = "The observation frame contained a duplicate JSON property.";
                return false;
            }

            // Missing required constructor parameters and unknown members raise JsonException
            // under the shared options, and that exception is caught below.
            value = JsonSerializer.Deserialize<T>(payload, SerializerOptions);
            if (value is null)
            {
                reason = "The observation frame decoded to null.";
                return false;
            }

            reason = string.Empty;
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception type propagates to the caller.
            reason = "The observation frame contained malformed or unmapped JSON.";
            return false;
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively, so a repeated name at any depth fails the whole frame.
    /// Names compare ordinally, so "id" and "Id" are not duplicates.
    /// </summary>
    private static bool HasDuplicateProperty(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name) || HasDuplicateProperty(property.Value))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                if (HasDuplicateProperty(item))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whitespace-only values fail first, and every character must then be an ASCII letter, an
    /// ASCII digit, '-' or '_'.
    /// </summary>
    private static bool IsBoundedOpaqueToken(string? value, int maximumLength)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximumLength
            && value.All(character =>
                char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_');
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            // Required constructor parameters must be present. A mirrored older
            // service omitting a member cannot silently obtain its default.
            RespectRequiredConstructorParameters = true,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = false
        };
        // Enums are written as camel-case names, and integer enum values are rejected on read
        // because the second argument is false.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false));
        return options;
    }
}
