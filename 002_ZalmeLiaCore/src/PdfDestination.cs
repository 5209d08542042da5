namespace ZalmeLia.Core;

/// <summary>
/// Where Health Check PDFs are saved: the folder chosen in settings, or DefaultDirectory when none
/// is chosen.
/// </summary>
public static class PdfDestination
{
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "ZalmeLia");

    /// <summary>A blank setting means DefaultDirectory; any other is made absolute.</summary>
    public static string ResolveDirectory(string? configuredDirectory)
        => string.IsNullOrWhiteSpace(configuredDirectory)
            ? DefaultDirectory
            : Path.GetFullPath(configuredDirectory.Trim());

    public static string ResolvePath(string fileName, string? configuredDirectory)
        => Path.Combine(ResolveDirectory(configuredDirectory), fileName);

    /// <summary>
    /// Creates the folder and returns a path no file holds yet: the given one, or the first free
    /// "name (2).pdf", "name (3).pdf"... beside it, so an earlier PDF is never taken for the new
    /// one. A folder that cannot be created throws IOException or UnauthorizedAccessException.
    /// </summary>
    public static string PrepareNewPath(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var candidate = Path.GetFullPath(path);
        for (var index = 2; File.Exists(candidate); index++)
        {
            candidate = Path.Combine(directory, $"{name} ({index}){extension}");
        }

        return candidate;
    }
}
