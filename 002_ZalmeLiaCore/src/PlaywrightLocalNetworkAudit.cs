/*
 * Carries an immutable set of flags, counts and origin strings as one positional record.
 */
namespace ZalmeLia.Core;

/// <summary>
/// Record equality compares BlockedOrigins by list reference, so equal contents in different lists
/// compare unequal.
/// </summary>
public sealed record PlaywrightLocalNetworkAudit(
    bool Enabled,
    bool Installed,
    bool Finalized,
    string? SessionId,
    string AllowedOrigin,
    int ForbiddenPort,
    int AllowedRequestCount,
    int BlockedRequestCount,
    int BlockedWebSocketRequestCount,
    int ForbiddenPortRequestCount,
    IReadOnlyList<string> BlockedOrigins);
