namespace ZalmeLia.Core;

/// <summary>A source of MFA one-time codes (the saved mailbox, a paired phone).</summary>
public interface IMfaCodeProvider
{
    /// <summary>The newest code that matches the request, or null when none has arrived yet.</summary>
    Task<MfaCodeResult?> TryGetLatestCodeAsync(MfaCodeRequest request, CancellationToken cancellationToken = default);
}

/// <summary>A provider that must be told when a code is about to be needed and when it was used.</summary>
public interface IMfaCodeRequestCoordinator
{
    Task<bool> PrepareForCodeAsync(MfaCodeRequest request, TimeSpan readinessTimeout, CancellationToken cancellationToken = default);

    void CompleteCodeRequest(string requestId);
}

/// <summary>How the code reaches the user: unknown (the mailbox flow), an SMS, or a text read on the phone.</summary>
public enum MfaCodeChannel
{
    Unknown,
    Sms,
    PhoneText
}
