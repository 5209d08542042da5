namespace ZalmeLia.Core;

/// <summary>Where in an action a developer capture was taken.</summary>
public enum DeveloperCapturePhase
{
    Manual,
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
