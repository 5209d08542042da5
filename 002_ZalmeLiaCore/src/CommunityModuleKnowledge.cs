/*
 * Carries one page of vehicle module rows keyed by year, make, model and optional VIN prefix, plus
 * a next-page cursor.
 */
namespace ZalmeLia.Core;

public sealed record CommunityModuleKnowledgePage(
    IReadOnlyList<CommunityModuleKnowledgeRow> Rows,
    bool HasMore,
    string? NextCursor);

public sealed record CommunityModuleKnowledgeRow(
    string Year,
    string Make,
    string Model,
    string? VinPrefix,
    IReadOnlyList<KnownVehicleModule> Modules,
    DateTimeOffset UpdatedAt);
