/*
 * Turns raw relay text into a typed RelayInboundMessage and builds the outbound JSON strings sent
 * back over the relay. Parse reads the root object's "type" field and picks one case per known
 * message. TryString, ParsePeer and ParsePhones pull out optional fields, and the IsValid checks
 * reject bad VINs, OTP codes or request ids. Input that fails a size, JSON or field check becomes
 * an Unknown message with no peer. Accepted identifiers are trimmed and case-normalized.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalmeLia.Core.Mobile;

/// <summary>Inbound/outbound relay protocol messages and a tolerant parser.</summary>
public static class RelayMessages
{
    /// <summary>
    /// Exactly 17 characters, made of digits and uppercase letters other than I, O and Q;
    /// IsValidVin trims and uppercases first, so a lowercase VIN still matches.
    /// </summary>
    private static readonly Regex VinRegex = new("^[A-HJ-NPR-Z0-9]{17}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Four to eight ASCII digits, so "123456" passes while "123" and "12a4" fail.
    /// </summary>
    private static readonly Regex OtpRegex = new("^[0-9]{4,8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 32 hex digits in either case; callers lowercase the id after validation, so it
    /// compares equal to the ids the MFA provider stores.
    /// </summary>
    private static readonly Regex RequestIdRegex = new("^[A-Fa-f0-9]{32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Limit of 32768 UTF-16 characters, checked on the string length before any JSON parsing
    /// starts.
    /// </summary>
    public const int MaxMessageChars = 32 * 1024;

    public static bool IsValidVin(string? vin) => vin != null && VinRegex.IsMatch(vin.Trim().ToUpperInvariant());

    public static bool IsValidOtp(string? code) => code != null && OtpRegex.IsMatch(code.Trim());

    public static bool IsValidRequestId(string? requestId) => requestId != null && RequestIdRegex.IsMatch(requestId.Trim());

    /// <summary>
    /// Returns Unknown with a null peer for empty, oversized or malformed input, for a root that is
    /// not an object, and for a missing or null type.
    /// </summary>
    public static RelayInboundMessage Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxMessageChars)
        {
            return new RelayInboundMessage(RelayInboundKind.Unknown, null);
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(raw);
        }
        catch (JsonException)
        {
            return new RelayInboundMessage(RelayInboundKind.Unknown, null);
        }

        JsonObject? obj = root as JsonObject;
        string? type = obj?["type"]?.GetValue<string>();
        if (type == null)
        {
            return new RelayInboundMessage(RelayInboundKind.Unknown, null);
        }

        // The sender is read once for every case, but presence, error and unrecognised types
        // discard it and carry a null peer.
        RelayPeer? from = ParsePeer(obj!["from"]);

        switch (type)
        {
            case "presence":
                // A missing desktopOnline field counts as offline.
                bool desktopOnline = obj!["desktopOnline"]?.GetValue<bool>() ?? false;
                return new RelayInboundMessage(RelayInboundKind.Presence, null, DesktopOnline: desktopOnline, Phones: ParsePhones(obj!["phones"]));
            case "error":
                return new RelayInboundMessage(RelayInboundKind.Error, null, Reason: TryString(obj, "reason"));
            case "cmd.startScan":
                string? scanVin = TryString(obj, "vin");
                // The VIN is optional here: an absent or blank value means no VIN, but a present
                // invalid one rejects the whole command.
                if (scanVin != null && !IsValidVin(scanVin))
                {
                    return new RelayInboundMessage(RelayInboundKind.Unknown, null);
                }

                return new RelayInboundMessage(
                    RelayInboundKind.StartScan,
                    from,
                    Vin: scanVin?.Trim().ToUpperInvariant(),
                    Workflow: TryString(obj, "workflow"));
            case "cmd.cancel":
                return new RelayInboundMessage(RelayInboundKind.CancelRun, from);
            case "vin.set":
                string? vin = TryString(obj, "vin");
                // Unlike cmd.startScan, vin.set requires a VIN, so missing, blank and malformed
                // values all yield Unknown.
                if (!IsValidVin(vin))
                {
                    return new RelayInboundMessage(RelayInboundKind.Unknown, null);
                }

                return new RelayInboundMessage(RelayInboundKind.SetVin, from, Vin: vin!.Trim().ToUpperInvariant());
            case "otp.code":
                string? code = TryString(obj, "code");
                string? requestIdOtp = TryString(obj, "requestId");
                // Both fields must pass; the code is only trimmed, while the request id is also
                // lowercased to match the provider's stored form.
                if (!IsValidOtp(code) || !IsValidRequestId(requestIdOtp))
                {
                    return new RelayInboundMessage(RelayInboundKind.Unknown, null);
                }

                return new RelayInboundMessage(
                    RelayInboundKind.OtpCode,
                    from,
                    OtpCode: code!.Trim(),
                    RequestId: requestIdOtp!.Trim().ToLowerInvariant());
            case "otp.ready":
                string? readyId = TryString(obj, "requestId");
                if (!IsValidRequestId(readyId))
                {
                    return new RelayInboundMessage(RelayInboundKind.Unknown, null);
                }

                return new RelayInboundMessage(
                    RelayInboundKind.OtpPhoneReady,
                    from,
                    RequestId: readyId!.Trim().ToLowerInvariant());
            default:
                return new RelayInboundMessage(RelayInboundKind.Unknown, null);
        }
    }

    public static string BuildOtpRequest(RelayOtpRequest request)
    {
        // Uses a version 2 envelope, writes the channel as its lowercased enum name, and writes
        // both timestamps in the round-trip "O" format, which keeps the offset.
        return Serialize(new JsonObject
        {
            ["v"] = 2,
            ["type"] = "otp.request",
            ["requestId"] = request.RequestId,
            ["channel"] = request.Channel.ToString().ToLowerInvariant(),
            ["accountHint"] = request.AccountHint,
            ["requestedAt"] = request.RequestedAt.ToString("O"),
            ["expiresAt"] = request.ExpiresAt.ToString("O")
        });
    }

    /// <summary>
    /// A null detail is written as an explicit JSON null, not left out.
    /// </summary>
    public static string BuildRunStatus(string state, string step, string? detail = null)
    {
        return Serialize(new JsonObject
        {
            ["v"] = 1,
            ["type"] = "run.status",
            ["state"] = state,
            ["step"] = step,
            ["detail"] = detail
        });
    }

    /// <summary>
    /// A null summary or vin is written as an explicit JSON null.
    /// </summary>
    public static string BuildRunResult(bool success, string? summary, string? vin = null)
    {
        return Serialize(new JsonObject
        {
            ["v"] = 1,
            ["type"] = "run.result",
            ["success"] = success,
            ["summary"] = summary,
            ["vin"] = vin
        });
    }

    public static string BuildPing() => "{\"v\":1,\"type\":\"ping\"}";

    private static string Serialize(JsonObject obj) => obj.ToJsonString();

    /// <summary>
    /// Returns the raw, untrimmed string, or null when the key is missing, holds a non-string value
    /// such as a number, or is empty or whitespace.
    /// </summary>
    private static string? TryString(JsonObject? obj, string key)
    {
        if (obj?[key] is JsonValue value && value.TryGetValue<string>(out string? result) && !string.IsNullOrWhiteSpace(result))
        {
            return result;
        }

        return null;
    }

    private static RelayPeer? ParsePeer(JsonNode? node)
    {
        // A peer needs an object with a string role, which is kept even if blank; id and label are
        // optional.
        if (node is not JsonObject obj || obj["role"] is not JsonValue roleValue || !roleValue.TryGetValue<string>(out string? role))
        {
            return null;
        }

        return new RelayPeer(role, TryString(obj, "id"), TryString(obj, "label"));
    }

    /// <summary>
    /// Non-array input gives an empty list; each object element becomes a peer whose role is fixed
    /// to "phone" whatever role it carries, and non-object elements are skipped.
    /// </summary>
    private static IReadOnlyList<RelayPeer> ParsePhones(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return Array.Empty<RelayPeer>();
        }

        List<RelayPeer> list = new(arr.Count);
        foreach (JsonNode? item in arr)
        {
            if (item is JsonObject obj)
            {
                list.Add(new RelayPeer("phone", TryString(obj, "id"), TryString(obj, "label")));
            }
        }

        return list;
    }
}
