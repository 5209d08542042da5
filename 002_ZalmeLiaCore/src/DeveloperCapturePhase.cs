namespace ZalmeLia.Core;

/// <summary>Where in an action a developer capture was taken.</summary>
public enum DeveloperCapturePhase
{
    Manual,
    Observed,
    BeforeAction,
    Action,
    AfterAction,
    Failure
}

public enum DeveloperRecordingDraftSubstepKind
{
    Observation,
    CandidateAction,
    Verification,
    RecoveryNote
}
