/*
 * Plain record of the local file locations one report export produced, with optional single paths
 * for the JSON, HTML and PDF outputs and empty lists by default for preview images and other
 * files.
 */
using System;
using System.Collections.Generic;

namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Local paths written by one report export.
/// </summary>
public sealed record ExplorationReportPaths
{
    public string? ExplorationJsonPath { get; init; }
    public string? HtmlReportPath { get; init; }
    public string? PdfReportPath { get; init; }
    public IReadOnlyList<string> PreviewImagePaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> OtherLocalPaths { get; init; } = Array.Empty<string>();
}
