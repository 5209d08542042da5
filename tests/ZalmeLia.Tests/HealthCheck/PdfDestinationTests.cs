using ZalmeLia.Core;

namespace ZalmeLia.Tests.HealthCheck;

/// <summary>Where the Health Check print step saves its PDF (PdfDestination).</summary>
public sealed class PdfDestinationTests
{
    [Fact]
    public void ReportPathGoesIntoTheChosenFolderAndNeverReusesAnEarlierPdf()
    {
        var root = Directory.CreateTempSubdirectory("zalmelia-pdf-").FullName;
        try
        {
            var folder = Path.Combine(root, "reports");
            var path = PdfDestination.ResolvePath("HealthCheck.pdf", " " + folder + " ");
            Assert.Equal(Path.Combine(folder, "HealthCheck.pdf"), path);
            Assert.Equal(
                Path.Combine(PdfDestination.DefaultDirectory, "HealthCheck.pdf"),
                PdfDestination.ResolvePath("HealthCheck.pdf", "  "));

            // A missing folder is created and a free name kept; a taken one moves to the next free name.
            Assert.Equal(path, PdfDestination.PrepareNewPath(path));
            Assert.True(Directory.Exists(folder));
            File.WriteAllText(path, "%PDF");
            var second = PdfDestination.PrepareNewPath(path);
            Assert.Equal(Path.Combine(folder, "HealthCheck (2).pdf"), second);
            File.WriteAllText(second, "%PDF");
            Assert.Equal(Path.Combine(folder, "HealthCheck (3).pdf"), PdfDestination.PrepareNewPath(path));

            // A folder that cannot be made fails before anything is printed.
            var blocker = Path.Combine(root, "blocker");
            File.WriteAllText(blocker, string.Empty);
            Assert.ThrowsAny<IOException>(() => PdfDestination.PrepareNewPath(Path.Combine(blocker, "HealthCheck.pdf")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
