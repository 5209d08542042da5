using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Redaction statement embedded in the exploration artifact.
/// </summary>
public sealed record ExplorationRedactionMetadata
{
    /// <summary>True means the local exploration artifact may retain the full VIN.</summary>
    public bool FullVinRetainedInLocalArtifacts { get; init; } = true;

    /// <summary>
    /// Defaults to true, so a record that never sets it still claims exclusion.
    /// </summary>
    public bool PersonalInformationExcluded { get; init; } = true;

    /// <summary>Names of fields removed before sharing.</summary>
    public IReadOnlyList<string> RedactedFieldNames { get; init; } = Array.Empty<string>();

    /// <summary>Notes explaining export handling.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
