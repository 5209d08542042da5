/*
 * Carries the inbox message count from a successful IMAP connection test.
 */
namespace ZalmeLia.Core;

public sealed record ImapMailboxTestResult(int InboxMessageCount);
