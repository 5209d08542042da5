using ZalmeLia.Core;

namespace ZalmeLia.Tests.Storage;

/// <summary>A throw-away data folder standing in for the user's local application data.</summary>
public sealed class TempDataFolder : IDisposable
{
    public TempDataFolder() => Directory.CreateDirectory(Options.BaseDirectory);

    public LocalStorageOptions Options { get; } = new(Path.Combine(Path.GetTempPath(), "zalmelia-tests-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Options.BaseDirectory, recursive: true);
    }
}
