/*
 * Immutable records that hold dialog and user-configuration data as flags, counts, button indexes
 * and strings; the assessment record pairs its check flags with a Reason text, and these records
 * carry no logic of their own.
 */
namespace ZalmeLia.Core;

using System.Collections.Generic;

internal sealed record GtsDialogElementSnapshot(
    string Name,
    string AutomationId,
    string ClassName,
    bool IsText,
    bool IsButton,
    bool IsEnabled);

/// <summary>
/// The single-button index is nullable, so it can be null while the list still holds enabled button
/// indexes.
/// </summary>
internal sealed record GtsKnownDialogAdapterObservation(
    GtsRedactedDialogObservation Dialog,
    int? SoleEnabledButtonSourceIndex,
    IReadOnlyList<int> EnabledButtonSourceIndexes);

internal sealed record GtsRedactedUserConfigurationSnapshot(
    bool UserIdPresentAndPopulated,
    bool UserNamePresentAndPopulated,
    bool SelrozoBrandPresentAndSelected,
    bool LanguagePresentAndPopulated,
    IReadOnlyDictionary<string, bool> RequiredDefaultsPopulated,
    bool DirtyValidationStateKnown,
    bool DirtyOrValidationMarkerPresent,
    int ExactDecisionButtonCount,
    string NonLoggingStabilityFingerprint);

/// <summary>
/// CanDispatchDecision is stored as its own value, beside the separate check flags.
/// </summary>
internal sealed record GtsUserConfigurationSafetyAssessment(
    bool SnapshotsStable,
    bool KnownProfileFieldsPopulated,
    bool RequiredDefaultIdsPinned,
    bool RequiredDefaultsPopulated,
    bool DirtyValidationStateProvenClean,
    bool ExactDecisionButtonPresent,
    bool CanDispatchDecision,
    string Reason);
