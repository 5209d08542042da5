using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core;

/// <summary>
/// Process/window/runtime-id/body identity of a clear-DTC prompt route. Pure domain record
/// with a canonical fingerprint so a recovered clear can be bound to one exact prompt;
/// the process start time keeps a reused process id apart.
/// </summary>
internal sealed record DtcClearPromptIdentity(
    int ProcessId,
    long ProcessStartedUtcTicks,
    long WindowHandle,
    string? PromptRuntimeId,
    string? PromptAutomationId,
    string? Body,
    string? ButtonName,
    string? ButtonRuntimeId)
{
    /// <summary>Observed prompt kind: the initial confirmation prompt or the post-clear
    /// refresh question, derived from the captured prompt body.</summary>
    public string Purpose =>
        GtsDtcClearPromptText.IsPostClearRefresh(Body)
            ? "post-clear-health-check-refresh"
            : "dtc-clear-confirmation";

    /// <summary>Canonical fingerprint: SHA256 over a fixed-order JSON encoding of the
    /// process id, process start, window handle and purpose. Deterministic across processes.</summary>
    public string Fingerprint
    {
        get
        {
            // Anonymous-type property order sets the JSON field order, so reordering or renaming
            // these members changes every fingerprint.
            var canonical = JsonSerializer.Serialize(
                new { Pid = ProcessId, StartedUtcTicks = ProcessStartedUtcTicks, WindowHandle, Purpose });
            // Body, runtime ids and button fields are left out of the hash; two prompts differing
            // only there share a fingerprint unless their purpose differs.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
            // Uppercase hex of 32 bytes, always 64 characters.
            return Convert.ToHexString(hash);
        }
    }
}
