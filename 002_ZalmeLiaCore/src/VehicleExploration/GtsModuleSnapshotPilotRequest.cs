/*
 * Carries one pilot run's inputs: definition, source exploration run, run directory and nullable
 * authorization; RunId and ExpectedWindowBinding default to null when omitted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalmeLia.GtsObservation.Contracts;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record GtsModuleSnapshotPilotRequest(
    GtsModuleSnapshotPilotDefinition Definition,
    ExplorationRun SourceRun,
    string RunDirectory,
    GtsModuleSnapshotPilotAuthorization? Authorization,
    Guid? RunId = null,
    GtsModuleSnapshotPilotWindowBinding? ExpectedWindowBinding = null);
