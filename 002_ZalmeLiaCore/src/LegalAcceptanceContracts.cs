using System.Collections.Generic;

namespace ZalmeLia.Core;

/// <summary>One acceptance of one notice.</summary>
public sealed record LegalAcceptanceUpload(
    string NoticeKind,
    string NoticeVersion,
    string TextHash,
    string BrandId,
    string AcceptedAtUtc);

/// <summary>The body of a legal-acceptance upload.</summary>
public sealed record LegalAcceptanceSubmission(
    string MachineHash,
    string? DeviceLabel,
    string? AppVersion,
    IReadOnlyList<LegalAcceptanceUpload> Acceptances);

/// <summary>The ingest result: accepted and received acceptance counts.</summary>
public sealed record LegalAcceptanceSubmissionResult(int Accepted, int Received);
