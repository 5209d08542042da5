/*
 * Records one captured screen with its workflow state, confidence and expected next action;
 * observation, snapshot paths and extra data may be null.
 */
using System.Collections.Generic;

namespace ZalmeLia.Core;

public sealed record AutomationScreenMemory(
    Guid Id,
    DateTimeOffset CapturedAt,
    string Label,
    string Description,
    SelrozoWorkflowState State,
    double Confidence,
    string ExpectedNextAction,
    AutomationScreenObservation? Observation,
    string? StateSnapshotPath,
    string? EnvironmentSnapshotPath,
    IReadOnlyDictionary<string, string>? Data);
