namespace ZalmeLia.Core.VehicleExploration;

/// <summary>
/// Text-only rules for exploration artifact paths: local filesystem paths, no URI, UNC, device
/// or network form, no ".." segment. Nothing here touches the filesystem.
/// </summary>
public static class ExplorationLocalPathPolicy
{
    public static bool IsNetworkOrUriPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var value = path.Trim();
        // "\\server\share", "\\?\C:\", "\\.\device" and "//server/share" all start with two separators.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)) return true;
        // A scheme ("file:", "https:") has two or more characters before its colon; one letter is a drive.
        var colon = value.IndexOf(':');
        return colon > 1 && char.IsAsciiLetter(value[0]) &&
            value[..colon].All(character => char.IsAsciiLetterOrDigit(character) || character is '+' or '-' or '.');
    }

    public static bool ContainsParentTraversal(string? path) =>
        !string.IsNullOrEmpty(path) && path.Split('/', '\\').Any(segment => segment.Trim() == "..");

    /// <summary>A relative path is resolved against the root; both must then share the root's full prefix.</summary>
    public static bool IsContainedBy(string root, string path)
    {
        try
        {
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path, fullRoot));
            return fullPath.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static void ThrowIfUnsafeOutputPath(string path, string? parameterName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path, parameterName);
        if (IsNetworkOrUriPath(path) || ContainsParentTraversal(path))
        {
            throw new ArgumentException(
                "Exploration artifacts must use a local filesystem path without URI, UNC, device, network or '..' segments.",
                parameterName);
        }
    }
}

/// <summary>Binds artifact output to the run directory that belongs to one run.</summary>
public static class ArtifactPathPolicy
{
    /// <summary>
    /// Returns the full path of a safe local run directory whose folder name ends with the run id
    /// ("N" form), as ReportFileManager names run folders.
    /// </summary>
    public static string RequireOwnedRunDirectory(string runDirectory, Guid runId)
    {
        ExplorationLocalPathPolicy.ThrowIfUnsafeOutputPath(runDirectory, nameof(runDirectory));
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runDirectory));
        if (runId == Guid.Empty || !Path.GetFileName(fullPath).EndsWith(runId.ToString("N"), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The run directory '{fullPath}' does not belong to run {runId:N}.");
        }

        return fullPath;
    }
}
