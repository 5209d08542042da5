/*
 * A found code, when its message arrived, and a readable source.
 */
namespace ZalmeLia.Core;

public sealed record MfaCodeResult(
    string Code,
    DateTimeOffset ReceivedAt,
    string SourceDescription);
