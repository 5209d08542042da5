/*
 * Carries validation findings: each issue has a severity, code, path and message. A result splits
 * its issues into errors and warnings. Only errors make it invalid, and the exception keeps the
 * whole result while its message lists just the errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeLia.Core.VehicleExploration;

public enum ExplorationValidationSeverity
{
    Error,
    Warning,
}

/// <summary>
/// One validation finding. Path is a compact address such as
/// "$.decodedVehicle.vin" so callers can render stable diagnostics.
/// </summary>
public sealed record ExplorationValidationIssue(
    ExplorationValidationSeverity Severity,
    string Code,
    string Path,
    string Message);

public sealed record ExplorationValidationResult(IReadOnlyList<ExplorationValidationIssue> Issues)
{
    /// <summary>
    /// Each access filters Issues again and returns a new array.
    /// </summary>
    public IReadOnlyList<ExplorationValidationIssue> Errors => Issues.Where(issue => issue.Severity == ExplorationValidationSeverity.Error).ToArray();
    public IReadOnlyList<ExplorationValidationIssue> Warnings => Issues.Where(issue => issue.Severity == ExplorationValidationSeverity.Warning).ToArray();
    public bool IsValid => Errors.Count == 0;

    public void ThrowIfInvalid()
    {
        if (!IsValid)
        {
            throw new ExplorationValidationException(this);
        }
    }
}

public sealed class ExplorationValidationException : Exception
{
    public ExplorationValidationException(ExplorationValidationResult validationResult)
        : base(BuildMessage(validationResult))
    {
        ValidationResult = validationResult;
    }

    public ExplorationValidationResult ValidationResult { get; }

    private static string BuildMessage(ExplorationValidationResult validationResult)
        => $"Vehicle exploration data is invalid: {string.Join("; ", validationResult.Errors.Select(issue => $"{issue.Path} ({issue.Code}): {issue.Message}"))}";
}
