/*
 * Wraps one HttpClient to call a remote licensing API for emailed-code sign-in, license refresh,
 * feedback, legal acceptance, mobile pairing, and module-knowledge capture upload and download.
 * Each endpoint method builds a request and attaches a bearer token where the endpoint takes one.
 * It then passes the response through ThrowIfErrorAsync and ReadRequiredAsync, so a non-success
 * status or a null JSON body surfaces as a LicenseClientException. The error path reads a bounded
 * slice of the body and tries to parse the server's own JSON error shape; failing that, it
 * produces a message pointing at something between the machine and the host. The capture upload
 * cross-checks the server's acknowledgement against the submitted ids before reporting which
 * captures were stored.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace ZalmeLia.Core;

/// <summary>
/// Holds no mutable state beyond the wrapped client and the resolved version; the client's default
/// headers are changed only in the constructor.
/// </summary>
public sealed class LicenseClient
{
    private const string DefaultBaseUrl = "https://api.license-service.example/";
    private const string UserAgentProductName = "MileVio";
    /// <summary>
    /// Anything past this many bytes of an error body is never read, so a multi-byte UTF-8
    /// character cut at the boundary decodes as a replacement character.
    /// </summary>
    private const int MaximumDiagnosticBodyBytes = 2048;
    /// <summary>
    /// Sanitized diagnostic text longer than this many chars is cut and gets an ellipsis appended.
    /// </summary>
    private const int MaximumDiagnosticSnippetLength = 240;

    /// <summary>Largest number of captures uploaded in one request.</summary>
    public const int MaximumModuleKnowledgeCaptureBatch = 10;

    /// <summary>
    /// Supplied by the caller and never disposed here; the constructor adds default headers to it,
    /// and they then apply to every request it sends.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Sent in the User-Agent header and copied into the diagnostics of every failed call.
    /// </summary>
    private readonly string _appVersion;

    public LicenseClient(HttpClient http, string? appVersion = null)
    {
        _http = http;
        // An explicit version wins only if NormalizeAppVersion accepts it; a blank or unparsable
        // value falls back to the entry assembly's version.
        _appVersion = NormalizeAppVersion(appVersion) ?? ResolveEntryAssemblyVersion();
        // Runs on the caller's client, so a second LicenseClient built on the same HttpClient
        // relies on the duplicate checks inside to avoid repeated headers.
        ApplyDefaultHeaders(http, _appVersion);
    }

    /// <summary>
    /// The default URL here only serves reporting, such as the host in error messages; relative
    /// request paths still resolve against the client's own BaseAddress.
    /// </summary>
    public Uri BaseAddress => _http.BaseAddress ?? new Uri(DefaultBaseUrl);

    public string AppVersion => _appVersion;

    /// <summary>
    /// Builds its own client with a 15-second timeout and the base URL from ResolveBaseUrl, so the
    /// environment override applies here.
    /// </summary>
    public static LicenseClient CreateDefault(string? appVersion = null)
        => new(new HttpClient
        {
            BaseAddress = new Uri(ResolveBaseUrl()),
            Timeout = TimeSpan.FromSeconds(15)
        }, appVersion);

    /// <summary>
    /// Each header is added only if a matching one is absent, so repeated calls leave one product
    /// entry and one JSON Accept entry. An existing product entry keeps whatever version it was
    /// first given.
    /// </summary>
    private static void ApplyDefaultHeaders(HttpClient http, string appVersion)
    {
        if (!http.DefaultRequestHeaders.UserAgent.Any(product =>
                string.Equals(product.Product?.Name, UserAgentProductName, StringComparison.Ordinal)))
        {
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(UserAgentProductName, appVersion));
        }

        if (!http.DefaultRequestHeaders.Accept.Any(accept =>
                string.Equals(accept.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)))
        {
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }

    /// <summary>
    /// Returns the trimmed version, or null when it is blank or does not parse as a product token
    /// after the product name. A null result makes the constructor fall back to the assembly
    /// version.
    /// </summary>
    private static string? NormalizeAppVersion(string? appVersion)
    {
        if (string.IsNullOrWhiteSpace(appVersion))
        {
            return null;
        }

        var normalized = appVersion.Trim();
        return ProductInfoHeaderValue.TryParse("MileVio/" + normalized, out _)
            ? normalized
            : null;
    }

    /// <summary>
    /// Prefers the informational version with build metadata after '+' removed, so "1.4.0+abc123"
    /// becomes "1.4.0". It falls back to the three-part assembly version, then to "0.0.0" when
    /// there is no entry assembly or version.
    /// </summary>
    private static string ResolveEntryAssemblyVersion()
    {
        var informational = Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
        {
            var separator = informational.IndexOf('+');
            // A '+' at index 0 leaves the whole string, which then usually fails normalization and
            // falls through to the assembly version.
            var withoutMetadata = separator > 0
                ? informational[..separator]
                : informational;
            if (NormalizeAppVersion(withoutMetadata) is { } informationalVersion)
            {
                return informationalVersion;
            }
        }

        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// The environment variable overrides the default URL. The trailing slash matters because
    /// relative paths such as "api/license/refresh" otherwise replace the configured path's last
    /// segment instead of appending to it.
    /// </summary>
    public static string ResolveBaseUrl()
    {
        var configured = Environment.GetEnvironmentVariable("ZALMELIA_LICENSE_API_URL");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return EnsureTrailingSlash(configured);
        }

        return DefaultBaseUrl;
    }

    /// <summary>
    /// Only the status is checked; any response body is ignored.
    /// </summary>
    public async Task RequestCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/auth/code/request", new { email }, JsonDefaults.Options, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
    }

    /// <summary>
    /// The appVersion argument goes in the JSON body and is separate from the version the client
    /// sends in its User-Agent header.
    /// </summary>
    public async Task<LicenseSignInResult> VerifyCodeAsync(
        string email,
        string code,
        string machineHash,
        string label,
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync(
            "api/auth/code/verify",
            new { email, code, machineHash, label, appVersion },
            JsonDefaults.Options,
            cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<LicenseSignInResult>(response, cancellationToken);
    }

    /// <summary>
    /// The token travels on this request message alone, not on the shared client's default headers,
    /// so it does not leak into calls made with other tokens.
    /// </summary>
    public async Task<LicenseRefreshResult> RefreshAsync(string deviceToken, string appVersion, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/license/refresh")
        {
            Content = JsonContent.Create(new { appVersion }, options: JsonDefaults.Options)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<LicenseRefreshResult>(response, cancellationToken);
    }

    public async Task<FeedbackSubmissionResult> SubmitFeedbackAsync(FeedbackSubmission feedback, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/feedback", feedback, JsonDefaults.Options, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<FeedbackSubmissionResult>(response, cancellationToken);
    }

    /// <summary>
    /// The token is optional; when it is null or blank, the request is sent with no Authorization
    /// header at all.
    /// </summary>
    public async Task<LegalAcceptanceSubmissionResult> SubmitLegalAcceptanceAsync(
        LegalAcceptanceSubmission submission,
        string? deviceToken = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/legal/acceptance")
        {
            Content = JsonContent.Create(submission, options: JsonDefaults.Options)
        };
        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        }

        var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<LegalAcceptanceSubmissionResult>(response, cancellationToken);
    }

    public async Task<MobilePairingCode> StartMobilePairingAsync(string deviceToken, CancellationToken cancellationToken = default)
    {
        // Sends an empty JSON object as the body rather than no body.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/mobile/pair/start")
        {
            Content = JsonContent.Create(new { }, options: JsonDefaults.Options)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<MobilePairingCode>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<MobileDeviceInfo>> ListMobileDevicesAsync(string deviceToken, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/mobile/devices");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        // A response whose devices list is missing or null yields an empty list instead of null.
        return (await ReadRequiredAsync<MobileDeviceListResponse>(response, cancellationToken)).Devices ?? [];
    }

    public async Task RevokeMobileDeviceAsync(string deviceToken, string mobileDeviceId, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/mobile/devices/revoke")
        {
            Content = JsonContent.Create(new { mobileDeviceId }, options: JsonDefaults.Options)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
    }

    /// <summary>
    /// Rejects bad input before any network call: the token must be non-blank, there must be 1 to
    /// 10 captures, and each must be non-null with a distinct, non-blank Id. After the call, every
    /// acknowledgement rule below is checked, and any mismatch throws instead of returning a
    /// partial result.
    /// </summary>
    public async Task<ModuleKnowledgeCaptureUploadResult> UploadModuleKnowledgeCapturesAsync(
        string licenseToken,
        IReadOnlyList<ModuleKnowledgeCaptureUpload> captures,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
        {
            throw new ArgumentException("A license token is required.", nameof(licenseToken));
        }
        ArgumentNullException.ThrowIfNull(captures);
        if (captures.Count == 0)
        {
            throw new ArgumentException("At least one capture is required.", nameof(captures));
        }
        if (captures.Count > MaximumModuleKnowledgeCaptureBatch)
        {
            throw new ArgumentException(
                $"No more than {MaximumModuleKnowledgeCaptureBatch} captures can be uploaded in one request.",
                nameof(captures));
        }

        // Case-insensitive, so "A1" and "a1" count as duplicates, and ids in the server's reply
        // are later matched the same way.
        var requestedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var capture in captures)
        {
            ArgumentNullException.ThrowIfNull(capture);
            if (string.IsNullOrWhiteSpace(capture.Id) || !requestedIds.Add(capture.Id))
            {
                throw new ArgumentException(
                    "Every capture must have a distinct, non-empty event id.",
                    nameof(captures));
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/module-knowledge/captures")
        {
            Content = JsonContent.Create(new ModuleKnowledgeCaptureBatch(captures), options: JsonDefaults.Options)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);

        var result = await ReadRequiredAsync<ModuleKnowledgeCaptureResponse>(response, cancellationToken);
        // Negative counts or a missing Rejected list make the reply unusable; an empty list is
        // fine.
        if (result.Accepted < 0 || result.Duplicates < 0 || result.Rejected is null)
        {
            throw InvalidModuleKnowledgeResponse(response.StatusCode);
        }

        var rejectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each rejection must name a requested id, carry a reason, and appear only once.
        foreach (var rejection in result.Rejected)
        {
            if (string.IsNullOrWhiteSpace(rejection.Id) ||
                string.IsNullOrWhiteSpace(rejection.Reason) ||
                !requestedIds.Contains(rejection.Id) ||
                !rejectedIds.Add(rejection.Id))
            {
                throw InvalidModuleKnowledgeResponse(response.StatusCode);
            }
        }

        // Every capture must be accounted for exactly once. For example, 5 captures with Accepted
        // 3, Duplicates 1 and one rejection pass, while Accepted 3, Duplicates 0 and one rejection
        // throw.
        if (result.Accepted + result.Duplicates + rejectedIds.Count != captures.Count)
        {
            throw InvalidModuleKnowledgeResponse(response.StatusCode);
        }

        // Only captures with schema 2 or later and a non-empty LiveDataCaptures list count as
        // carrying live data.
        var includesLiveData = captures.Any(capture =>
            capture.SchemaVersion >= 2 &&
            capture.LiveDataCaptures is { Count: > 0 });
        // Either id list being present is read as the server explicitly acknowledging which ids it
        // stored.
        var serverConfirmsPersistence = result.AcceptedIds is not null ||
            result.DuplicateIds is not null;
        // Any schema-3 capture requires the reply to report CaptureSchemaVersion of at least 3.
        // The field defaults to 0 when omitted, so a server that omits it fails this check, which
        // runs before the live-data check.
        if (captures.Any(capture => capture.SchemaVersion >= 3) &&
            result.CaptureSchemaVersion < 3)
        {
            throw new LicenseClientException(
                response.StatusCode,
                "The server did not confirm storage of live-data diagnostic context; the local upload remains queued.");
        }

        // Schema-2 live data is accepted only with explicit id lists; counts alone are not enough.
        if (includesLiveData && !serverConfirmsPersistence)
        {
            throw new LicenseClientException(
                response.StatusCode,
                "Module-knowledge server did not confirm schema-v2 live-data persistence.");
        }

        if (serverConfirmsPersistence)
        {
            // Once either list appears, both must be present and their lengths must match Accepted
            // and Duplicates.
            if (result.AcceptedIds is null ||
                result.DuplicateIds is null ||
                result.AcceptedIds.Count != result.Accepted ||
                result.DuplicateIds.Count != result.Duplicates)
            {
                throw InvalidModuleKnowledgeResponse(response.StatusCode);
            }

            // Each acknowledged id must have been requested, must not also be rejected, and must
            // be unique across both lists combined.
            var persistedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in result.AcceptedIds.Concat(result.DuplicateIds))
            {
                if (string.IsNullOrWhiteSpace(id) ||
                    !requestedIds.Contains(id) ||
                    rejectedIds.Contains(id) ||
                    !persistedIds.Add(id))
                {
                    throw InvalidModuleKnowledgeResponse(response.StatusCode);
                }
            }
            // Ids come back in request order with the caller's own casing, not in the server's
            // order or casing.
            var persistedIdsInRequestOrder = captures
                .Select(capture => capture.Id)
                .Where(persistedIds.Contains)
                .ToArray();

            return new ModuleKnowledgeCaptureUploadResult(
                result.Accepted,
                result.Duplicates,
                result.Rejected,
                result.ServerTime,
                persistedIdsInRequestOrder);
        }

        // Without id lists, every non-rejected capture is treated as stored, covering both
        // accepted and duplicate ones.
        var legacyPersistedIds = captures
            .Select(capture => capture.Id)
            .Where(id => !rejectedIds.Contains(id))
            .ToArray();
        return new ModuleKnowledgeCaptureUploadResult(
            result.Accepted,
            result.Duplicates,
            result.Rejected,
            result.ServerTime,
            legacyPersistedIds);
    }

    /// <summary>
    /// Because minimumSchemaVersion follows the token parameter, callers usually pass it by name.
    /// The call throws unless the server's maximum schema reaches the minimum and explicit
    /// acknowledgements are on; fields the server omits deserialize to 0 and false, which fails.
    /// </summary>
    public async Task EnsureModuleLiveDataUploadSupportedAsync(
        string licenseToken,
        CancellationToken cancellationToken = default,
        int minimumSchemaVersion = 2)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
        {
            throw new ArgumentException("A license token is required.", nameof(licenseToken));
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            "v1/module-knowledge/capabilities");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);

        var capabilities = await ReadRequiredAsync<ModuleKnowledgeCapabilitiesResponse>(
            response,
            cancellationToken);
        if (capabilities.MaximumCaptureSchemaVersion < minimumSchemaVersion ||
            !capabilities.ExplicitAcknowledgements)
        {
            throw new LicenseClientException(
                response.StatusCode,
                $"Module-knowledge server does not support safe schema-v{minimumSchemaVersion} live-data uploads.");
        }
    }

    public async Task<CommunityModuleKnowledgePage> DownloadModuleKnowledgeAsync(
        string licenseToken,
        string? cursor = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseToken);
        // Page size is fixed at 200. A null cursor omits the parameter, but an empty-string cursor
        // still appends "&cursor=".
        var relativePath = "v1/module-knowledge" +
            "?limit=200" +
            (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        using var request = new HttpRequestMessage(HttpMethod.Get, relativePath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        await ThrowIfErrorAsync(response, cancellationToken);
        return await ReadRequiredAsync<CommunityModuleKnowledgePage>(response, cancellationToken);
    }

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, becomes a
    /// LicenseClientException; malformed JSON throws from the deserializer itself.
    /// </summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var value = await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Options, cancellationToken);
        if (value is null)
        {
            throw new LicenseClientException(response.StatusCode, "License server returned an empty response.");
        }

        return value;
    }

    /// <summary>
    /// Returns on any 2xx status; otherwise it always throws, after collecting diagnostics.
    /// </summary>
    private async Task ThrowIfErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var contentType = response.Content.Headers.ContentType?.MediaType;
        // Whether this header is present later decides which explanation the fallback message
        // gives.
        var cfRay = response.Headers.TryGetValues("CF-RAY", out var rays) ? rays.FirstOrDefault() : null;
        // Uses the host actually requested, falling back to BaseAddress when the response has no
        // request attached.
        var host = response.RequestMessage?.RequestUri?.Host ?? BaseAddress.Host;
        var rawBody = string.Empty;
        // The filter on the catch lets cancellation still propagate while any other read failure
        // leaves the body empty.
        try
        {
            rawBody = await ReadBoundedBodyAsync(response, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The status line already tells the truth; an unreadable body is not a reason to hide it.
        }

        // Counts as the server's own reply only when the body is a JSON object with a string
        // "error".
        var isWorkerResponse = TryParseWorkerError(rawBody, out var workerError, out var workerReason);

        // The body and ray id are sanitized before being stored; host and version are stored as
        // they are.
        var diagnostics = new LicenseServerDiagnostics(
            (int)response.StatusCode,
            isWorkerResponse,
            contentType,
            SanitizeDiagnosticText(rawBody),
            SanitizeDiagnosticText(cfRay),
            host,
            _appVersion);

        string userMessage;
        string? serverError = null;
        // The server's error text becomes the user message and its reason becomes serverError. An
        // object whose error is blank falls through to the generic message instead.
        if (isWorkerResponse && !string.IsNullOrWhiteSpace(workerError))
        {
            userMessage = workerError;
            serverError = workerReason;
        }
        else
        {
            // The wording depends only on whether the ray header was present.
            var origin = cfRay is null
                ? "The response has no Cloudflare ray id, so the request was likely intercepted before it left this network."
                : $"The request reached Cloudflare's edge (ray {SanitizeDiagnosticText(cfRay)}) but not the licensing service handler.";
            userMessage =
                $"License server returned {(int)response.StatusCode}, but the response is not the MileVio " +
                $"licensing service's JSON (content type '{contentType ?? "unknown"}'). A firewall or proxy " +
                $"between this machine and {host} may be blocking the request. {origin}";
        }

        throw new LicenseClientException(response.StatusCode, userMessage, serverError, diagnostics);
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than asked for; it stops at end of
    /// stream or when the buffer is full.
    /// </summary>
    private static async Task<string> ReadBoundedBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[MaximumDiagnosticBodyBytes];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// The "reason" property is optional and ignored unless it is a string. Bodies cut at the byte
    /// limit usually fail to parse and are reported as not coming from the service.
    /// </summary>
    private static bool TryParseWorkerError(string? rawBody, out string? error, out string? reason)
    {
        error = null;
        reason = null;
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(rawBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("error", out var errorElement) ||
                errorElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            error = errorElement.GetString();
            if (document.RootElement.TryGetProperty("reason", out var reasonElement) &&
                reasonElement.ValueKind == JsonValueKind.String)
            {
                reason = reasonElement.GetString();
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    // Makes untrusted server-controlled text safe to display and trims anything account-identifying.
    internal static string? SanitizeDiagnosticText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var sanitized = new StringBuilder(value.Length);
        var previousWasSpace = false;
        foreach (var character in value)
        {
            var replacement = char.IsControl(character) || char.IsWhiteSpace(character) ? ' ' : character;
            if (replacement == ' ')
            {
                if (previousWasSpace)
                {
                    continue;
                }

                previousWasSpace = true;
            }
            else
            {
                previousWasSpace = false;
            }

            sanitized.Append(replacement);
        }

        var text = sanitized.ToString().Trim();
        // Emails go first so the whole address is replaced at once; the "[redacted]" markers
        // contain brackets, which the later patterns cannot match.
        text = Regex.Replace(text, @"[^\s@]+@[^\s@]+", "[redacted]");
        text = Regex.Replace(text, @"[A-Za-z0-9\-_\.\+/=]{20,}", "[redacted]");
        text = Regex.Replace(text, @"\d{6,}", "[redacted]");
        if (text.Length > MaximumDiagnosticSnippetLength)
        {
            // The appended ellipsis means the result can be one character longer than the limit.
            text = text[..MaximumDiagnosticSnippetLength] + "…";
        }

        // Text that trims to nothing returns null, like blank input does.
        return text.Length == 0 ? null : text;
    }

    private static string EnsureTrailingSlash(string value)
        => value.EndsWith("/", StringComparison.Ordinal) ? value : value + "/";

    /// <summary>
    /// One shared message for every acknowledgement mismatch, carrying the reply's status code.
    /// </summary>
    private static LicenseClientException InvalidModuleKnowledgeResponse(HttpStatusCode statusCode)
        => new(statusCode, "Module-knowledge server returned an inconsistent acknowledgement.");

    /// <summary>
    /// Devices may still be null at runtime if the server omits it, which ListMobileDevicesAsync
    /// handles.
    /// </summary>
    private sealed record MobileDeviceListResponse(IReadOnlyList<MobileDeviceInfo> Devices);
    /// <summary>
    /// Wraps the list so the request body is a JSON object with a Captures property, named as
    /// JsonDefaults.Options dictates.
    /// </summary>
    private sealed record ModuleKnowledgeCaptureBatch(IReadOnlyList<ModuleKnowledgeCaptureUpload> Captures);

    /// <summary>
    /// Omitted fields deserialize to 0 and false, which EnsureModuleLiveDataUploadSupportedAsync
    /// treats as unsupported.
    /// </summary>
    private sealed record ModuleKnowledgeCapabilitiesResponse(
        int MaximumCaptureSchemaVersion,
        bool ExplicitAcknowledgements);

    /// <summary>
    /// The optional members default to null and 0 when the server omits them, which the upload uses
    /// to tell older replies from explicit acknowledgements.
    /// </summary>
    private sealed record ModuleKnowledgeCaptureResponse(
        int Accepted,
        int Duplicates,
        IReadOnlyList<ModuleKnowledgeCaptureRejection> Rejected,
        DateTimeOffset ServerTime,
        IReadOnlyList<string>? AcceptedIds = null,
        IReadOnlyList<string>? DuplicateIds = null,
        int CaptureSchemaVersion = 0);
}
