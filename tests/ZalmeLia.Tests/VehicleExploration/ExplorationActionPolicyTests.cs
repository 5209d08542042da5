using ZalmeLia.Core.VehicleExploration;

namespace ZalmeLia.Tests.VehicleExploration;

/// <summary>What a control may do: intent classification with the intent policy, and the RoB action policy.</summary>
public sealed class ExplorationActionPolicyTests
{
    [Theory]
    [InlineData(ExplorationScreen.ConnectedMainMenu, "Health Check", ExplorationSource.GtsUia, ExplorationSemanticIntent.OpenHealthCheck, ExplorationActionDisposition.RoutineReadAllowed)]
    [InlineData(ExplorationScreen.ConnectedMainMenu, "Health Check", ExplorationSource.Mock, ExplorationSemanticIntent.OpenHealthCheck, ExplorationActionDisposition.ClassifiedOnly)]
    [InlineData(ExplorationScreen.ControllerDtc, "Clear all DTCs", ExplorationSource.GtsUia, ExplorationSemanticIntent.ClearDiagnosticTroubleCodes, ExplorationActionDisposition.DeniedMissingReview)]
    [InlineData(ExplorationScreen.BatteryVoltageCaution, "OK", ExplorationSource.GtsUia, ExplorationSemanticIntent.ContinueLowVoltageCaution, ExplorationActionDisposition.DeniedMissingReview)]
    [InlineData(ExplorationScreen.SystemSelect, "Frobnicate", ExplorationSource.GtsUia, ExplorationSemanticIntent.Unknown, ExplorationActionDisposition.DeniedUnclassified)]
    [InlineData(ExplorationScreen.ControllerDtc, "Save", ExplorationSource.GtsUia, ExplorationSemanticIntent.SaveGtsData, ExplorationActionDisposition.DeniedMissingReview)]
    public void ALabelIsClassifiedAndDecided(ExplorationScreen screen, string label, ExplorationSource source,
        ExplorationSemanticIntent intent, ExplorationActionDisposition disposition)
    {
        var decision = new ExplorationIntentPolicy().Evaluate(new ExplorationActionRequest(screen, label, Source: source));

        Assert.Equal((intent, disposition), (decision.Intent, decision.Disposition));
    }

    [Theory]
    [InlineData(ExplorationScreen.ControllerDtc, ExplorationSource.Mock, ExplorationActionDisposition.ClassifiedOnly)]
    [InlineData(ExplorationScreen.ControllerDataList, ExplorationSource.Mock, ExplorationActionDisposition.DeniedMissingReview)]
    [InlineData(ExplorationScreen.ControllerDtc, ExplorationSource.GtsUia, ExplorationActionDisposition.DeniedMissingReview)]
    public void AReviewedSaveNeedsItsContractScreenAndSource(ExplorationScreen screen, ExplorationSource source, ExplorationActionDisposition disposition)
    {
        var decision = new ExplorationIntentPolicy().Evaluate(screen, ExplorationSemanticIntent.SaveReviewedDtcEvidence,
            ExplorationNavigationOrigin.ControllerSurface, "test", ExplorationReviewedContracts.MockControllerDtcLocalEvidence,
            null, source, "Reviewed DTC local evidence");

        Assert.Equal(disposition, decision.Disposition);
    }

    [Theory]
    [InlineData(GtsModuleSnapshotPilotActionKind.CaptureControllerRob, GtsModuleSnapshotPilotScreen.RobVehicleControlHistory, false, ExplorationActionDisposition.RoutineReadAllowed)]
    [InlineData(GtsModuleSnapshotPilotActionKind.CaptureControllerRob, GtsModuleSnapshotPilotScreen.HealthCheckResult, false, ExplorationActionDisposition.DeniedWrongScreen)]
    [InlineData(GtsModuleSnapshotPilotActionKind.ConfirmRobClear, GtsModuleSnapshotPilotScreen.RobClearConfirmation, false, ExplorationActionDisposition.DeniedMissingReview)]
    [InlineData(GtsModuleSnapshotPilotActionKind.ConfirmRobClear, GtsModuleSnapshotPilotScreen.RobClearConfirmation, true, ExplorationActionDisposition.AllowedByOwnerWriteAuthorization)]
    public void ARobActionIsAllowedOnlyOnItsScreenAndAClearOnlyWithTheOwnersAuthorization(
        GtsModuleSnapshotPilotActionKind action, GtsModuleSnapshotPilotScreen screen, bool clearAuthorized, ExplorationActionDisposition disposition)
    {
        var authorization = new GtsModuleSnapshotPilotAuthorization
        {
            RobClearAuthorized = clearAuthorized,
            RobClearAcknowledgement = clearAuthorized ? GtsModuleSnapshotPilotAuthorization.RequiredRobClearAcknowledgement : string.Empty
        };

        var decision = GtsRobActionPolicy.Evaluate(action, screen, authorization);

        Assert.Equal(disposition, decision.Disposition);
        Assert.Equal(decision.IsAllowed, GtsRobActionPolicy.ValidatesEvidence(decision.Intent, decision.RuleId, decision.Disposition));
    }
}
