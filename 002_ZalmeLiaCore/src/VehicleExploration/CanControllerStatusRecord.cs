/*
 * Immutable status of one controller on a bus, with its communication state, optional location and
 * colour, and unparsed source fields.
 */
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

public sealed record CanControllerStatusRecord
{
    public string? ControllerId { get; init; }
    public string Name { get; init; } = string.Empty;
    public ControllerCommunicationState CommunicationState { get; init; }
    public string? JunctionOrSegment { get; init; }
    public string? SourceColor { get; init; }
    public IReadOnlyDictionary<string, string> RawFields { get; init; } = new Dictionary<string, string>();
}
