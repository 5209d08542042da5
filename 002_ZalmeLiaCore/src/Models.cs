/*
 * Defines immutable records, compared by value, that hold snapshots of installed applications,
 * running processes, services, J2534 devices and discovery findings.
 */
namespace ZalmeLia.Core;

public sealed record InstalledApplication(
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation);

public sealed record ProcessSnapshot(
    string Name,
    int Id,
    string Path);

public sealed record ServiceSnapshot(
    string Name,
    string DisplayName,
    string Status);

public sealed record J2534Device(
    string Name,
    string RegistryPath,
    string FunctionLibrary,
    string ConfigApplication);

/// <summary>
/// Notes is the only optional member; it is null when a finding is created without it.
/// </summary>
public sealed record DiscoveryFinding(
    string Category,
    string Name,
    string Value,
    bool IsPositive,
    string? Notes = null);
