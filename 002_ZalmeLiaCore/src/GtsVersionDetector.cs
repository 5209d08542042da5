/*
 * Works out which release of the target application is installed and which workflow profile
 * applies to it. GtsVersionPolicy normalizes four-part release strings into fixed-width,
 * zero-padded form so that ordinal string comparison orders them, then maps each release to a
 * profile. The detection record derives its profile from its release through that policy. Detect
 * gathers installed applications and processes. Resolve then picks one installation root,
 * preferring the one a running process sits under, takes the release from the version manifest or
 * the registry entries, and rejects conflicts. Every failure, exceptions included, becomes an
 * Unknown detection carrying a message instead of a throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZalmeLia.Core;

public sealed record GtsVersionDetection(
    string? Release,
    string? GuiVersion,
    string? GuiServerVersion,
    string? InstallPath,
    string Source,
    string Message)
{
    /// <summary>
    /// Computed on each read from Release, so a null or unparsable release gives the Unknown
    /// profile.
    /// </summary>
    public GtsWorkflowProfile Profile => GtsVersionPolicy.Select(Release);

    public static GtsVersionDetection Unknown(string message)
        => new(null, null, null, null, "Unknown", message);
}

/// <summary>Pure, locale-independent classification of reported GTS release identifiers.</summary>
public static class GtsVersionPolicy
{
    /// <summary>
    /// Releases at or below this one count as legacy; anything above is accepted only when it
    /// equals CurrentRelease.
    /// </summary>
    public const string LastLegacyRelease = "2026.03.001.02";
    public const string CurrentRelease = "2026.03.002.02";

    public static string? Normalize(string? value)
    {
        // Exactly four dot-separated fields are required; null input leaves fields null, which
        // fails the pattern.
        var fields = value?.Trim().Split('.');
        if (fields is not { Length: 4 })
            return null;

        var numbers = new int[4];
        for (var i = 0; i < fields.Length; i++)
        {
            // NumberStyles.None rejects signs, spaces and group separators, so only plain digits
            // parse.
            if (fields[i].Length == 0 || !int.TryParse(
                fields[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }

        if (fields[0].Length == 2) numbers[0] += 2000;
        else if (fields[0].Length != 4) return null;

        // The ranges fit the padding widths, so every accepted value has the same length and
        // ordinal order equals numeric order.
        if (numbers[0] is < 2000 or > 2099 || numbers[1] is < 1 or > 12 ||
            numbers[2] is < 1 or > 999 || numbers[3] > 99) return null;
        return FormattableString.Invariant($"{numbers[0]:0000}.{numbers[1]:00}.{numbers[2]:000}.{numbers[3]:00}");
    }

    public static GtsWorkflowProfile Select(string? release)
    {
        var normalized = Normalize(release);
        if (normalized is null) return GtsWorkflowProfile.Unknown;
        // '2026.03.001.02' and anything below it are legacy. '2026.03.002.01' is above legacy but
        // is not the current release, so it is Unsupported.
        return string.CompareOrdinal(normalized, LastLegacyRelease) <= 0
            ? GtsWorkflowProfile.LegacyThrough20260300102
            : normalized switch
            {
                CurrentRelease => GtsWorkflowProfile.Release20260300202,
                _ => GtsWorkflowProfile.Unsupported
            };
    }

    /// <summary>
    /// Unsupported and Unknown profiles are the ones that cannot execute.
    /// </summary>
    public static bool CanExecute(GtsWorkflowProfile profile)
        => profile is GtsWorkflowProfile.LegacyThrough20260300102
            or GtsWorkflowProfile.Release20260300202
            or GtsWorkflowProfile.Simulation;

    public static string Describe(GtsWorkflowProfile profile) => profile switch
    {
        GtsWorkflowProfile.LegacyThrough20260300102 => "Legacy workflow",
        GtsWorkflowProfile.Release20260300202 => "Pre-scan data selection workflow",
        GtsWorkflowProfile.Simulation => "Simulation workflow",
        GtsWorkflowProfile.Unsupported => "Version not supported yet",
        _ => "Version could not be determined"
    };
}

public sealed class GtsVersionDetector
{
    public GtsVersionDetection Detect()
        => Resolve(
            SelrozoEnvironmentDiscovery.DiscoverInstalledApplications(),
            SelrozoEnvironmentDiscovery.DiscoverProcesses(),
            ReadVersionFile);

    private static string? ReadVersionFile(string path)
    {
        var file = new FileInfo(path);
        // Missing files and files larger than 64 KiB return null, which Resolve treats as absent
        // metadata.
        return file.Exists && file.Length <= 64 * 1024 ? File.ReadAllText(path) : null;
    }

    internal static GtsVersionDetection Resolve(
        System.Collections.Generic.IReadOnlyList<InstalledApplication> applications,
        System.Collections.Generic.IReadOnlyList<ProcessSnapshot> processes,
        Func<string, string?> readFile)
    {
        try
        {
            var gts = applications.Where(static a => string.Equals(a.DisplayName, "GTSPlus", StringComparison.OrdinalIgnoreCase)).ToArray();
            var running = processes.Where(static p => string.Equals(p.Name, "GTSPlus", StringComparison.OrdinalIgnoreCase)).ToArray();
            // A matching process without a readable path stops detection rather than guessing
            // which installation is running.
            if (running.Any(static p => string.IsNullOrWhiteSpace(p.Path)))
                return GtsVersionDetection.Unknown("The running GTS installation path is unreadable.");
            // The root is two directories above the executable, so a process at C:\App\Bin\x.exe
            // gives C:\App.
            var runningRoots = running
                .Select(p => Path.GetDirectoryName(Path.GetDirectoryName(p.Path!)))
                .Where(static p => p is not null)
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (runningRoots.Length > 1)
                return GtsVersionDetection.Unknown("Multiple running GTS installations were detected.");
            var root = runningRoots.SingleOrDefault();
            if (root is not null)
            {
                // Registry entries are narrowed to the running root by comparing full paths
                // without trailing separators, so versions from other installs are ignored and the
                // list may become empty.
                gts = gts.Where(a => !string.IsNullOrWhiteSpace(a.InstallLocation)
                    && string.Equals(Path.GetFullPath(a.InstallLocation!).TrimEnd('\\', '/'), root, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            else
            {
                var installedRoots = gts.Where(static a => !string.IsNullOrWhiteSpace(a.InstallLocation))
                    .Select(static a => Path.GetFullPath(a.InstallLocation!).TrimEnd('\\', '/'))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // With nothing running, zero or several distinct install locations is ambiguous
                // and stops detection.
                if (installedRoots.Length != 1)
                    return GtsVersionDetection.Unknown("A unique GTS installation was not found.");
                root = installedRoots[0];
            }

            // Unparsable registry versions are skipped. Several distinct normalized versions are a
            // conflict, while none leaves registryRelease null.
            var registry = gts.Select(static a => GtsVersionPolicy.Normalize(a.DisplayVersion)).Where(static v => v is not null).Distinct(StringComparer.Ordinal).ToArray();
            if (registry.Length > 1)
                return GtsVersionDetection.Unknown("GTS registry versions conflict.");
            var registryRelease = registry.SingleOrDefault();

            var manifest = readFile(Path.Combine(root, "Ver", "Manifest.json"));
            string? manifestRelease = null;
            if (manifest is not null)
            {
                // The manifest must be a JSON array holding exactly one entry with the matching
                // SoftwareName. Malformed JSON or a non-array root throws into the outer catch.
                using var document = JsonDocument.Parse(manifest);
                var software = document.RootElement.EnumerateArray()
                    .Where(static e => e.TryGetProperty("SoftwareName", out var n) && n.GetString() == "GTS+")
                    .ToArray();
                if (software.Length != 1 || !software[0].TryGetProperty("SoftwareVersion", out var v)
                    || (manifestRelease = GtsVersionPolicy.Normalize(v.GetString())) is null)
                    return GtsVersionDetection.Unknown("GTS version manifest is invalid or ambiguous.");
            }
            // When both sources give a release they must agree; otherwise the manifest takes
            // precedence and the registry fills in when the manifest is absent.
            if (manifestRelease is not null && registryRelease is not null && manifestRelease != registryRelease)
                return GtsVersionDetection.Unknown("GTS manifest and installed release disagree; an update may be incomplete.");
            var release = manifestRelease ?? registryRelease;
            if (release is null)
                return GtsVersionDetection.Unknown("GTS release metadata was not found.");

            // Component versions are optional: any read or parse failure yields null without
            // failing the detection.
            string? ReadComponent(string name)
            {
                try
                {
                    var text = readFile(Path.Combine(root, "Ver", name + ".json"));
                    if (text is null) return null;
                    using var document = JsonDocument.Parse(text);
                    return document.RootElement.GetProperty("Version").GetString();
                }
                catch
                {
                    return null;
                }
            }

            return new GtsVersionDetection(
                release,
                ReadComponent("GTS+ GUI"),
                ReadComponent("GTS+GUIServer"),
                root,
                manifestRelease is not null ? "GTS manifest" : "Installed application registry",
                running.Length > 0 ? "Detected from the running GTS installation." : "Detected from the installed GTS release.");
        }
        catch
        {
            // Exceptions from path handling, file reads or manifest parsing end here as an Unknown
            // detection.
            return GtsVersionDetection.Unknown("GTS version metadata could not be read.");
        }
    }
}
