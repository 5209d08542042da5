namespace ZalmeLia.Core;

// The outcome of one content heartbeat sample and the verdict drawn from a run of them
// (CdpContentHeartbeatSample / CdpContentHeartbeatEvidence). No code names a member of either yet.
public enum CdpContentHeartbeatSampleOutcome
{
}

public enum CdpContentLivenessVerdict
{
}
