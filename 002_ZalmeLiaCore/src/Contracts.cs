/*
 * Holds the notice texts a user must accept, records those acceptances and saves them as JSON,
 * pages community module data into a local store, and decides whether a custom workflow action is
 * allowed. An acceptance matches only while both its stored version constant and the SHA-256 hash
 * of the exact text shown still match, so changing either one voids earlier acceptances.
 * LegalAcceptanceStore loads and saves the LegalAcceptanceState that the acceptance checks read.
 * The license policy depends only on the snapshot, the action and the simulation flag.
 */
using System.Text;

namespace ZalmeLia.Core;

public static class LegalNotices
{
    public const string TermsVersion = "2026.06.30";
    public const string BrandNoticeVersion = "2026.07.06";
    public const string DefaultBrandId = "selrozo-gts-plus";
    public const string DefaultBrandDisplayName = "Selrozo/Lexus GTS+";
    public const string InlineNotice = "Third-party names are used only for identification. MileVio is independent and not OEM-affiliated. Use only with valid licenses and permissions.";
    public const string BetaBannerNotice = "Beta software – Independent tool for Selrozo and Lexus GTS+ workflow compatibility only. Not affiliated with, endorsed by, or authorized by Selrozo, Lexus, or any manufacturer.";
    public const string MoreBrandsComingSoon = "More brands coming soon.";

    public static string TermsText =>
        "MileVio is an independent software product of MILEVIO LLC. MileVio is not affiliated with, sponsored by, approved by, endorsed by, or certified by Selrozo, Lexus, any vehicle manufacturer, diagnostic software provider, or their affiliates. Third-party names such as Selrozo, Lexus, GTS+, Global TechStream, and Techstream are used only to identify user-selected vehicles, platforms, or workflows. Users are responsible for obtaining valid licenses, subscriptions, accounts, tools, authorization, and permissions, and for complying with applicable third-party terms, laws, and safety requirements.";

    /// <summary>
    /// The display name is placed inside the text, so each display name hashes differently and
    /// needs its own acceptance.
    /// </summary>
    public static string BuildBrandNoticeText(string brandDisplayName = DefaultBrandDisplayName) =>
        $"You selected a workflow that references {brandDisplayName}. MileVio is an independent product and is not affiliated with, sponsored by, approved by, endorsed by, or certified by Selrozo, Lexus, any vehicle manufacturer, diagnostic software provider, or their affiliates. This name is used only to identify the selected vehicle make, software environment, or workflow. You are responsible for having any required licenses, subscriptions, accounts, tools, authorization, and permissions needed to use third-party software or services with MileVio. Do not use MileVio in a way that violates any third-party EULA, subscription agreement, access restriction, applicable law, or safety requirement.";

    /// <summary>
    /// Returns 64 lowercase hex characters, the form that stored TextHash values are compared
    /// against with ordinal equality.
    /// </summary>
    public static string ComputeSha256(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// The separator keeps the machine and user names apart before hashing, so the stored
    /// MachineHash holds neither name in plain text.
    /// </summary>
    public static string ComputeLocalMachineHash() => ComputeSha256(Environment.MachineName + "|" + Environment.UserName);
}

public sealed class LegalAcceptanceState
{
    public LegalAcceptanceRecord? Terms { get; set; }
    /// <summary>
    /// Brand ids that differ only in letter case share one record.
    /// </summary>
    public Dictionary<string, LegalAcceptanceRecord> BrandNotices { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The appVersion argument is only checked for being non-blank and is never compared with the
    /// stored AppVersion, so a new app version alone does not ask for acceptance again.
    /// </summary>
    public bool HasAcceptedCurrentTerms(string appVersion) =>
        Terms is not null &&
        Terms.NoticeVersion == LegalNotices.TermsVersion &&
        Terms.TextHash == LegalNotices.ComputeSha256(LegalNotices.TermsText) &&
        !string.IsNullOrWhiteSpace(Terms.AcceptedAtUtc) &&
        !string.IsNullOrWhiteSpace(Terms.AppVersion) &&
        !string.IsNullOrWhiteSpace(appVersion);

    /// <summary>
    /// The caller passes the notice text, so the text it hashes here must be the text it showed. An
    /// unknown brand id returns false.
    /// </summary>
    public bool HasAcceptedCurrentBrandNotice(string brandId, string brandNoticeText) =>
        BrandNotices.TryGetValue(brandId, out var record) &&
        record.NoticeVersion == LegalNotices.BrandNoticeVersion &&
        record.TextHash == LegalNotices.ComputeSha256(brandNoticeText) &&
        !string.IsNullOrWhiteSpace(record.AcceptedAtUtc);
}

/// <summary>
/// AcceptedAtUtc is a string, and the acceptance checks only test that it is non-blank.
/// </summary>
public sealed record LegalAcceptanceRecord(string NoticeKind, string NoticeVersion, string TextHash, string AppVersion, string AcceptedAtUtc, string MachineHash, string? BrandId = null);

public sealed class LegalAcceptanceStore
{
    private readonly string _path;

    public LegalAcceptanceStore(LocalStorageOptions options) => _path = Path.Combine(options.BaseDirectory, "legal-acceptance.json");

    public async Task<LegalAcceptanceState> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file and malformed JSON both give an empty state, which fails every acceptance
        // check, so the user is asked again.
        if (!File.Exists(_path)) return new();
        try
        {
            await using var stream = File.OpenRead(_path);
            var state = await System.Text.Json.JsonSerializer.DeserializeAsync<LegalAcceptanceState>(stream, JsonDefaults.Options, cancellationToken) ?? new();
            // A JSON null for the dictionary would leave it null and break TryGetValue, so this
            // replaces it with a case-insensitive dictionary.
            state.BrandNotices ??= new(StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON parse errors are caught. I/O errors, such as a locked file, still reach
            // the caller.
            return new();
        }
    }

    public async Task SaveAsync(LegalAcceptanceState state, CancellationToken cancellationToken = default)
    {
        // Creates the directory on the first save. Each save rewrites the whole file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        await File.WriteAllTextAsync(_path, System.Text.Json.JsonSerializer.Serialize(state, JsonDefaults.Options), cancellationToken);
    }
}

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        // Switches the URL-safe characters back to standard Base64 and restores the padding. A
        // length mod 4 of 2 gets "==" and 3 gets "=", so a 6-character input becomes 8. A
        // remainder of 1 is left unchanged, and FromBase64String throws on it.
        var normalized = value.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2: normalized += "=="; break;
            case 3: normalized += "="; break;
        }
        return Convert.FromBase64String(normalized);
    }
    /// <summary>
    /// The reverse of Decode: it removes the padding and swaps '+' and '/' for '-' and '_'.
    /// </summary>
    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string DecodeUtf8(string value) => Encoding.UTF8.GetString(Decode(value));
}

public sealed class CommunityModuleSyncService
{
    private VehicleModuleKnowledgeStore _store;
    private LicenseClient _client;
    public CommunityModuleSyncService(VehicleModuleKnowledgeStore store, LicenseClient client) { _store = store; _client = client; }
    /// <summary>
    /// Starts from the cursor kept in the store and imports each page before asking for the next.
    /// Returns the number of rows fetched in this call.
    /// </summary>
    public async Task<int> DownloadAsync(string licenseToken, CancellationToken token = default)
    {
        var cursor = await _store.GetCommunityCursorAsync(token);
        var count = 0;
        // The loop stops after 25 pages even if the server still reports more.
        for (var pageCount = 0; pageCount < 25; pageCount++)
        {
            var page = await _client.DownloadModuleKnowledgeAsync(licenseToken, cursor, token);
            // A page that claims more data but has no rows, no next cursor or an unchanged cursor
            // would loop without progress, so it throws before that page is imported.
            if (page.HasMore && (page.Rows.Count == 0 || string.IsNullOrEmpty(page.NextCursor) || page.NextCursor == cursor)) throw new InvalidDataException("The community catalog did not advance its page cursor.");
            await _store.ImportCommunityPageAsync(page, token);
            count += page.Rows.Count;
            if (!page.HasMore) break;
            // The check above ensures NextCursor is non-empty here whenever HasMore is true.
            cursor = page.NextCursor!;
        }
        return count;
    }
}

/// <summary>
/// Both flags are false for LicenseActionRequired, where Message carries the snapshot's
/// explanation.
/// </summary>
public sealed record CustomWorkflowLicenseDecision(CustomWorkflowLicenseAccess Access, string Message)
{
    public bool IsAllowed => Access == CustomWorkflowLicenseAccess.Allowed;
    public bool ShouldShowSignInOrUpgrade => Access == CustomWorkflowLicenseAccess.SignInOrUpgradeRequired;
}

public static class CustomWorkflowLicensePolicy
{
    /// <summary>
    /// Checks run in order. Any action other than Execute is allowed. Execution is allowed in
    /// simulation mode or when the snapshot permits real automation. A signed-out user is told to
    /// sign in or upgrade. Any other case returns the snapshot's own message.
    /// </summary>
    public static CustomWorkflowLicenseDecision Evaluate(LicenseSnapshot snapshot, CustomWorkflowLicenseAction action, bool simulationMode)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (action != CustomWorkflowLicenseAction.Execute)
        {
            return new(CustomWorkflowLicenseAccess.Allowed, "Custom workflows can be browsed, created, edited, saved, and explored before upgrading.");
        }

        // Simulation mode allows execution even when signed out, and the message shows which of
        // the two conditions held.
        if (simulationMode || snapshot.CanRunRealAutomation)
        {
            return new(
                CustomWorkflowLicenseAccess.Allowed,
                simulationMode
                    ? "Simulation Mode can execute custom workflows without a license."
                    : "The active license can execute custom workflows.");
        }

        if (snapshot.Access == LicenseAccess.SignedOut)
        {
            return new(
                CustomWorkflowLicenseAccess.SignInOrUpgradeRequired,
                "Custom workflow execution requires a paid plan. Sign in if you already have one, or upgrade when you are ready to run a workflow.");
        }

        return new(CustomWorkflowLicenseAccess.LicenseActionRequired, snapshot.Message);
    }
}

public sealed record LicenseSignInResult(string LicenseToken, string DeviceToken, string Status, string Plan, DateTimeOffset ExpiresAt);
public sealed record LicenseRefreshResult(string LicenseToken, string Status, string Plan, DateTimeOffset ExpiresAt);
