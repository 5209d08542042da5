/*
 * Holds one base directory from which the runs folder, teaching folder and database path are
 * derived; the default base is a ZalmeLia folder under local application data.
 */
namespace ZalmeLia.Core;

public sealed record LocalStorageOptions(string BaseDirectory)
{
    public string RunsDirectory => Path.Combine(BaseDirectory, "runs");
    public string TeachingDirectory => Path.Combine(BaseDirectory, "teaching");
    public string DatabasePath => Path.Combine(BaseDirectory, "zalmelia.db");

    public static LocalStorageOptions CreateDefault()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeLia");
        return new LocalStorageOptions(root);
    }
}
