namespace ZalmeLia.App;

/// <summary>
/// A file a run step saved, as a run-log entry names it; a captured DTC list also carries how
/// many stored faults it holds.
/// </summary>
internal sealed record ArtifactDescriptor(int? StoredFaultCount);
