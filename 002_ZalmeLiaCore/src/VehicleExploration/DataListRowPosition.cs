namespace ZalmeLia.Core.VehicleExploration;

/// <summary>Where a Data List row lies relative to the verified viewport.</summary>
public enum DataListRowPosition
{
    Unverified,
    Visible,
    AboveVerifiedViewport,
    BelowViewport
}

public enum DataListScrollDirection
{
    Unknown,
    None,
    Forward,
    Backward
}
