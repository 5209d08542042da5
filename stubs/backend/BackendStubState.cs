// Stands in for the product's backend storage: everything the stand-in keeps (signed-in desktops,
// feedback, legal acceptances, phone pairings and devices, module knowledge) lives here, in memory,
// behind one lock. No licence exists here, so no sign-in, code verification or refresh ever succeeds.
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalmeLia.Stubs.Backend;

public sealed record Desktop(string Id, string DeviceToken);

public sealed record ReceivedFeedback(
    string? Type,
    string? Message,
    string? Contact,
    string? AccountEmail,
    string? AppVersion,
    string? Source,
    DateTimeOffset CreatedAt,
    string? SupportCorrelationId,
    string? RunId,
    string? RunStatus,
    string? RunState,
    bool SupportBundleCreated);

public sealed record LegalAcceptance(string? NoticeKind, string? NoticeVersion, string? TextHash, string? BrandId, string? AcceptedAtUtc);

public sealed record StoredLegalAcceptance(string MachineHash, string? DesktopId, LegalAcceptance Acceptance);

public sealed record MobilePairing(string PairingToken, string DesktopId, DateTimeOffset ExpiresAt);

public sealed record MobileDevice(
    string Id,
    string Label,
    string Platform,
    string AppVersion,
    string DesktopId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeen);

public sealed record KnownModule(string Name, bool? SupportsRobData, bool? SupportsFreezeFrame);

public sealed record ModuleCapture(
    string? Id,
    string? Year,
    string? Make,
    string? Model,
    string? VinPrefix,
    List<KnownModule>? Modules,
    int? SchemaVersion);

public sealed record CaptureRejection(string Id, string Reason);

public sealed record CaptureBatchResult(
    int Accepted,
    int Duplicates,
    List<CaptureRejection> Rejected,
    DateTimeOffset ServerTime,
    List<string> AcceptedIds,
    List<string> DuplicateIds,
    int CaptureSchemaVersion);

public sealed record KnowledgeRow(string Year, string Make, string Model, string? VinPrefix, List<KnownModule> Modules, DateTimeOffset UpdatedAt);

public sealed record KnowledgePage(List<KnowledgeRow> Rows, bool HasMore, string? NextCursor);

public sealed partial class BackendStubState
{
    public const int CaptureSchemaVersion = 3;
    public static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private readonly Dictionary<string, Desktop> _desktops = new(StringComparer.Ordinal);
    private readonly List<ReceivedFeedback> _feedback = [];
    private readonly Dictionary<string, StoredLegalAcceptance> _acceptances = new(StringComparer.Ordinal);
    private readonly Dictionary<string, MobilePairing> _pairings = new(StringComparer.Ordinal);
    private readonly List<MobileDevice> _devices = [];
    private readonly Dictionary<string, JsonElement> _captures = new(StringComparer.OrdinalIgnoreCase);
    // Knowledge rows by vehicle key, each with the sequence number of its last change; the download
    // cursor is the highest sequence number a client has seen.
    private readonly Dictionary<string, (KnowledgeRow Row, long Sequence)> _knowledge = new(StringComparer.OrdinalIgnoreCase);
    private long _sequence;

    /// <summary>The only way a desktop becomes signed in here: a test's own call, never an HTTP route.</summary>
    public Desktop RegisterDeviceToken(string deviceToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        lock (_gate)
        {
            if (!_desktops.TryGetValue(deviceToken, out var desktop))
            {
                desktop = new Desktop(Guid.NewGuid().ToString("N"), deviceToken);
                _desktops.Add(deviceToken, desktop);
            }

            return desktop;
        }
    }

    public Desktop? FindDesktop(string? deviceToken)
    {
        lock (_gate) return deviceToken is not null && _desktops.TryGetValue(deviceToken, out var desktop) ? desktop : null;
    }

    public IReadOnlyList<ReceivedFeedback> Feedback
    {
        get { lock (_gate) return _feedback.ToArray(); }
    }

    public IReadOnlyList<StoredLegalAcceptance> LegalAcceptances
    {
        get { lock (_gate) return _acceptances.Values.ToArray(); }
    }

    public void AddFeedback(ReceivedFeedback feedback)
    {
        lock (_gate) _feedback.Add(feedback);
    }

    /// <summary>Keeps each complete acceptance once (per machine, notice, version, text and brand); returns how many were complete.</summary>
    public int AddLegalAcceptances(string machineHash, Desktop? desktop, IEnumerable<LegalAcceptance> acceptances)
    {
        var accepted = 0;
        lock (_gate)
        {
            foreach (var acceptance in acceptances)
            {
                if (string.IsNullOrWhiteSpace(acceptance.NoticeKind) || string.IsNullOrWhiteSpace(acceptance.NoticeVersion) ||
                    string.IsNullOrWhiteSpace(acceptance.TextHash) || string.IsNullOrWhiteSpace(acceptance.AcceptedAtUtc))
                {
                    continue;
                }

                var key = string.Join('|', machineHash, acceptance.NoticeKind, acceptance.NoticeVersion, acceptance.TextHash, acceptance.BrandId);
                _acceptances.TryAdd(key, new StoredLegalAcceptance(machineHash, desktop?.Id, acceptance));
                accepted++;
            }
        }

        return accepted;
    }

    public MobilePairing StartPairing(Desktop desktop)
    {
        var pairing = new MobilePairing(
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            desktop.Id,
            DateTimeOffset.UtcNow.Add(PairingLifetime));
        lock (_gate) _pairings.Add(pairing.PairingToken, pairing);
        return pairing;
    }

    public IReadOnlyList<MobileDevice> DevicesOf(Desktop desktop)
    {
        lock (_gate) return _devices.Where(device => device.DesktopId == desktop.Id).ToArray();
    }

    public bool RevokeDevice(Desktop desktop, string? mobileDeviceId)
    {
        lock (_gate) return _devices.RemoveAll(device => device.DesktopId == desktop.Id && device.Id == mobileDeviceId) > 0;
    }

    /// <summary>
    /// Accounts for every capture once: a known id is a duplicate, an incomplete one is rejected,
    /// the rest are kept and merged into the community row of their vehicle.
    /// </summary>
    public CaptureBatchResult AddCaptures(IReadOnlyList<JsonElement> captures)
    {
        var rejected = new List<CaptureRejection>();
        var acceptedIds = new List<string>();
        var duplicateIds = new List<string>();
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            foreach (var element in captures)
            {
                var capture = element.Deserialize<ModuleCapture>(JsonSerializerOptions.Web);
                var id = capture?.Id;
                if (capture is null || string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                if (_captures.ContainsKey(id))
                {
                    duplicateIds.Add(id);
                }
                else if (string.IsNullOrWhiteSpace(capture.Year) || string.IsNullOrWhiteSpace(capture.Make) || string.IsNullOrWhiteSpace(capture.Model))
                {
                    rejected.Add(new CaptureRejection(id, "vehicle_incomplete"));
                }
                else if (capture.Modules is not { Count: > 0 } || capture.Modules.Any(module => string.IsNullOrWhiteSpace(module.Name)))
                {
                    rejected.Add(new CaptureRejection(id, "modules_missing"));
                }
                else if (capture.SchemaVersion > CaptureSchemaVersion)
                {
                    rejected.Add(new CaptureRejection(id, "schema_unsupported"));
                }
                else
                {
                    _captures.Add(id, element.Clone());
                    Merge(capture, now);
                    acceptedIds.Add(id);
                }
            }
        }

        return new CaptureBatchResult(acceptedIds.Count, duplicateIds.Count, rejected, now, acceptedIds, duplicateIds, CaptureSchemaVersion);
    }

    /// <summary>Rows changed after the cursor, oldest change first; null when the cursor is not one this stand-in gave out.</summary>
    public KnowledgePage? GetKnowledgePage(string? cursor, int limit)
    {
        long after = 0;
        if (cursor is not null && (!long.TryParse(cursor, out after) || after < 0))
        {
            return null;
        }

        lock (_gate)
        {
            var changed = _knowledge.Values.Where(entry => entry.Sequence > after).OrderBy(entry => entry.Sequence).ToList();
            var page = changed.Take(limit).ToList();
            var nextCursor = page.Count > 0 ? page[^1].Sequence.ToString() : cursor;
            return new KnowledgePage(page.Select(entry => entry.Row).ToList(), changed.Count > page.Count, nextCursor);
        }
    }

    // Modules merge by name: a newly seen module is added, a known one takes the capture's non-null flags.
    private void Merge(ModuleCapture capture, DateTimeOffset now)
    {
        var vinPrefix = string.IsNullOrWhiteSpace(capture.VinPrefix) ? null : capture.VinPrefix.Trim();
        var key = string.Join('|', capture.Year!.Trim(), capture.Make!.Trim(), capture.Model!.Trim(), vinPrefix);
        var modules = _knowledge.TryGetValue(key, out var existing) ? existing.Row.Modules.ToList() : [];
        foreach (var module in capture.Modules!)
        {
            var index = modules.FindIndex(known => string.Equals(known.Name, module.Name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                modules.Add(module);
            }
            else
            {
                modules[index] = modules[index] with
                {
                    SupportsRobData = module.SupportsRobData ?? modules[index].SupportsRobData,
                    SupportsFreezeFrame = module.SupportsFreezeFrame ?? modules[index].SupportsFreezeFrame,
                };
            }
        }

        _knowledge[key] = (new KnowledgeRow(capture.Year.Trim(), capture.Make.Trim(), capture.Model.Trim(), vinPrefix, modules, now), ++_sequence);
    }
}
