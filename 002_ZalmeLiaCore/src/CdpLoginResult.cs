/*
 * Records which login steps succeeded, whether the user must act, the final screen and a message.
 */
using System.Text.Json.Serialization;

namespace ZalmeLia.Core;

public sealed record CdpLoginResult(
    bool ServerLoginClicked,
    bool CredentialsSubmitted,
    bool MfaMethodContinued,
    bool ReachedMfaCodeEntry,
    bool RequiresUser,
    GtsWorkflowScreen FinalScreen,
    string Message);
