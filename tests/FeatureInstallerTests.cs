/*
 * Tests FeatureInstaller: zip extraction must refuse entries that escape the target folder and
 * must honour an include filter, and a failed download must leave neither a setup folder nor a
 * target folder behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using WallGalleryPC;
using Xunit;

public class FeatureInstallerTests
{
    /// <summary>
    /// Builds test.zip in the folder; each entry's content is its own name.
    /// </summary>
    static string Zip(string folder, params string[] entries)
    {
        string archive = Path.Combine(folder, "test.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (string entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
        return archive;
    }

    [Fact]
    public void ExtractRefusesEscapingEntriesAndKeepsOnlyIncludedOnes()
    {
        string folder = ShareServerTests.Folder(), target = Path.Combine(folder, "out");
        Assert.Throws<InvalidDataException>(() => FeatureInstaller.Extract(Zip(folder, "../escaped.txt"), target, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
        // ZipFile.Open in Create mode fails if the file exists, so the first archive is deleted
        // before the second is built.
        File.Delete(Path.Combine(folder, "test.zip"));
        // The filter admits only models/keep.bin, so the other two entries must not appear.
        FeatureInstaller.Extract(Zip(folder, "models/keep.bin", "models/skip.bin", "readme.txt"), target, CancellationToken.None, name => name == "models/keep.bin");
        Assert.Equal(new[] { Path.Combine(target, "models", "keep.bin") }, Directory.GetFiles(target, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void FailedDownloadLeavesNothingBehind()
    {
        string home = ShareServerTests.Folder();
        IWebProxy previous = WebRequest.DefaultWebProxy;
        // No network: every request goes to a closed port on this machine.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
        try { Assert.ThrowsAny<Exception>(() => FeatureInstaller.Run(home, false, step => { }, CancellationToken.None)); }
        finally { WebRequest.DefaultWebProxy = previous; }
        // No temporary setup-* folder may remain after the failure.
        Assert.Empty(Directory.GetDirectories(Path.Combine(home, "Dependencies"), "setup-*"));
        Assert.False(Directory.Exists(Path.Combine(home, "Dependencies", FeatureInstaller.RelativeTarget(false))));
    }
}
