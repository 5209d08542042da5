/*
 * Reads one-time codes out of an IMAP inbox using credentials from the EmailCredentialStore. The
 * instance method loads the credentials and hands off to the static lookup. The lookup connects,
 * searches the inbox for recent deliveries and downloads the newest candidates. Each message must
 * pass a time-window check and then TryExtractSelrozoMfaCode, which trusts a configured forwarder
 * or else requires brand and code keywords before CodeRegex takes a code from the body or subject.
 * TestConnectionAsync repeats the same connect-and-open steps on their own to report the inbox
 * count.
 */
using System.Net;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace ZalmeLia.Core;

public sealed class ImapMfaCodeProvider : IMfaCodeProvider
{
    /// <summary>
    /// Matches a standalone run of 6 to 8 digits that touches no other digit or hyphen: "code
    /// 482913." yields 482913, while "555-482913" and a 9-digit number yield nothing.
    /// </summary>
    private static readonly Regex CodeRegex = new(@"(?<![\d-])\b\d{6,8}\b(?![\d-])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly TimeSpan DefaultMaxMessageAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Only this many of the highest-UID search hits are downloaded and examined.
    /// </summary>
    private const int CandidateScanLimit = 100;

    private readonly EmailCredentialStore _credentialStore;

    public ImapMfaCodeProvider(EmailCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    /// <summary>
    /// Opens the inbox read-only and returns its message count. Nothing here catches, so connect or
    /// login failures reach the caller as exceptions.
    /// </summary>
    public static async Task<ImapMailboxTestResult> TestConnectionAsync(
        StoredEmailCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        using var client = new ImapClient();
        await client.ConnectAsync(credentials.ImapServer, credentials.ImapPort, MailKit.Security.SecureSocketOptions.Auto, cancellationToken);
        await client.AuthenticateAsync(credentials.EmailAddress, credentials.Password, cancellationToken);

        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken);
        var count = inbox.Count;
        await client.DisconnectAsync(true, cancellationToken);
        return new ImapMailboxTestResult(count);
    }

    /// <summary>
    /// SMS requests never use the mailbox, and a missing saved mailbox also gives null, so null
    /// means both "not applicable" and "nothing found".
    /// </summary>
    public async Task<MfaCodeResult?> TryGetLatestCodeAsync(MfaCodeRequest request, CancellationToken cancellationToken = default)
    {
        if (request.Channel == MfaCodeChannel.Sms)
        {
            return null;
        }

        var credentials = await _credentialStore.LoadAsync(cancellationToken);
        if (credentials is null)
        {
            return null;
        }

        return await TryGetLatestCodeAsync(credentials, request, cancellationToken);
    }

    /// <summary>The mailbox lookup with the credentials already loaded.</summary>
    internal static async Task<MfaCodeResult?> TryGetLatestCodeAsync(StoredEmailCredentials credentials, MfaCodeRequest request, CancellationToken cancellationToken)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(credentials.ImapServer, credentials.ImapPort, MailKit.Security.SecureSocketOptions.Auto, cancellationToken);
        await client.AuthenticateAsync(credentials.EmailAddress, credentials.Password, cancellationToken);

        var inbox = client.Inbox;
        await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken);

        // Messages up to one minute older than the request still qualify.
        var earliest = request.RequestedAt.Subtract(TimeSpan.FromMinutes(1));
        var maxAge = request.MaxMessageAge ?? DefaultMaxMessageAge;
        // The server search only narrows by whole day; the exact time checks run per message
        // below.
        var searchFromDate = GetImapSearchFromDate(earliest);
        var candidateIds = await inbox.SearchAsync(SearchQuery.DeliveredAfter(searchFromDate), cancellationToken);

        // Highest UIDs come first, so the first message that yields a code, which is the most
        // recently added one, wins.
        foreach (var uid in candidateIds
            .OrderByDescending(uid => uid.Id)
            .Take(CandidateScanLimit))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var message = await inbox.GetMessageAsync(uid, cancellationToken);
            // A Date of MinValue is treated as just received, so such a message passes both time
            // checks.
            var receivedAt = message.Date == DateTimeOffset.MinValue ? DateTimeOffset.Now : message.Date;
            // Example: requested at 12:00 with the default 10-minute age and checked at 12:05, the
            // floors are 11:59 and 11:55. A message dated 11:58 is skipped; one at 11:59:30
            // passes.
            if (receivedAt < earliest || receivedAt < DateTimeOffset.Now.Subtract(maxAge))
            {
                continue;
            }

            // Every From address is joined with ", ", the format IsTrustedForwarder splits apart
            // again.
            var sender = string.Join(", ", message.From.Mailboxes.Select(mailbox => mailbox.Address));
            var subject = message.Subject ?? string.Empty;
            var body = GetSearchableBody(message);
            var code = TryExtractSelrozoMfaCode(sender, subject, body, credentials.TrustedForwarderEmail);
            if (code is null)
            {
                continue;
            }

            return new MfaCodeResult(code, receivedAt, string.IsNullOrWhiteSpace(sender)
                ? "saved mailbox"
                : "saved mailbox message from " + sender);
        }

        await client.DisconnectAsync(true, cancellationToken);
        return null;
    }

    /// <summary>
    /// The UTC day of earliest is moved back one day, so the search reaches at least 24 hours
    /// before earliest. For example, 00:30 UTC gives the previous midnight.
    /// </summary>
    internal static DateTime GetImapSearchFromDate(DateTimeOffset earliest)
    {
        var utc = earliest.UtcDateTime;
        var date = utc.Date;
        return DateTime.SpecifyKind(date.AddDays(-1), DateTimeKind.Utc);
    }

    /// <summary>
    /// A sender matching the trusted forwarder skips the keyword gate. Any other message must pass
    /// LooksLikeSelrozoMfaMessage on its sender, subject and body combined, with null parts treated
    /// as empty.
    /// </summary>
    internal static string? TryExtractSelrozoMfaCode(string sender, string subject, string body, string? trustedForwarderEmail = null)
    {
        if (IsTrustedForwarder(sender, trustedForwarderEmail))
        {
            return TryExtractCode(subject, body);
        }

        var searchableText = string.Join(" ", new[] { sender ?? string.Empty, subject ?? string.Empty, body ?? string.Empty });
        if (!LooksLikeSelrozoMfaMessage(searchableText))
        {
            return null;
        }

        return TryExtractCode(subject, body);
    }

    /// <summary>
    /// Case-insensitive substring test that needs one of four brand keywords and one code-related
    /// phrase. A keyword inside a longer word also counts.
    /// </summary>
    internal static bool LooksLikeSelrozoMfaMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (!text.Contains("selrozo", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("lexus", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("forgerock", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("duo", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return text.Contains("one-time", StringComparison.OrdinalIgnoreCase)
            || text.Contains("one time", StringComparison.OrdinalIgnoreCase)
            || text.Contains("otp", StringComparison.OrdinalIgnoreCase)
            || text.Contains("passcode", StringComparison.OrdinalIgnoreCase)
            || text.Contains("verification code", StringComparison.OrdinalIgnoreCase)
            || text.Contains("security code", StringComparison.OrdinalIgnoreCase)
            || text.Contains("authentication code", StringComparison.OrdinalIgnoreCase)
            || text.Contains("multi-factor", StringComparison.OrdinalIgnoreCase)
            || text.Contains("mfa", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the plain-text part. Otherwise tags become spaces and entities are decoded, so
    /// digits split by markup stay separate.
    /// </summary>
    private static string GetSearchableBody(MimeMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.TextBody))
        {
            return message.TextBody;
        }

        if (string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            return string.Empty;
        }

        return WebUtility.HtmlDecode(Regex.Replace(message.HtmlBody, "<[^>]+>", " "));
    }

    /// <summary>
    /// The body is checked before the subject, and only the first match is returned.
    /// </summary>
    private static string? TryExtractCode(string subject, string body)
    {
        var match = CodeRegex.Match(body ?? string.Empty);
        if (!match.Success)
        {
            match = CodeRegex.Match(subject ?? string.Empty);
        }

        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Any one comma-separated sender equal to the trimmed forwarder address, ignoring case,
    /// counts; a blank sender or forwarder never does.
    /// </summary>
    private static bool IsTrustedForwarder(string sender, string? trustedForwarderEmail)
    {
        if (string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(trustedForwarderEmail))
        {
            return false;
        }

        return sender
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(part => part.Equals(trustedForwarderEmail.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
