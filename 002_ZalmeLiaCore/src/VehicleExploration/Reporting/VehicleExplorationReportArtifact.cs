namespace ZalmeLia.Core.VehicleExploration.Reporting;

/// <summary>One local file listed in the report; the path is relative to the report folder.</summary>
public sealed record VehicleExplorationReportArtifact
{
    public string Label { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string? RelativePath { get; init; }
    public string? Sha256 { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
}
