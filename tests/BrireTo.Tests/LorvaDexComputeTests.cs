using System.IO.Compression;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.Tests;

public class LorvaDexComputeTests
{
    [Fact]
    public void WaveWriterKeepsTheRiffAndDataLengthsInStepWithTheSamples()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ww{Guid.NewGuid():N}.wav");
        using (var w = new WaveWriter(2, 48000, 16, path))
        {
            w.WriteData(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
            w.WriteData(new byte[] { 9, 9, 9, 9 }, 2, 2);
            w.WriteData(new byte[] { 7 }, 0, 0);
        }
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        Assert.Equal(44 + 10, bytes.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(36 + 10, BitConverter.ToInt32(bytes, 4));
        Assert.Equal(2, BitConverter.ToInt16(bytes, 22));
        Assert.Equal(48000 * 2 * 2, BitConverter.ToInt32(bytes, 28));
        Assert.Equal(4, BitConverter.ToInt16(bytes, 32));
        Assert.Equal(10, BitConverter.ToInt32(bytes, 40));
        Assert.Equal(new byte[] { 8, 9, 9 }, bytes[^3..]);
    }

    [Fact]
    public async Task ZipUtilExtractsFilesButSkipsFoldersAndEntriesThatLeaveTheTarget()
    {
        var root = Path.Combine(Path.GetTempPath(), $"zu{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var zipPath = Path.Combine(root, "a.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using (var s = new StreamWriter(zip.CreateEntry("sub/ok.txt").Open())) s.Write("ok");
            zip.CreateEntry("folder/");
            using (var s = new StreamWriter(zip.CreateEntry("../evil.txt").Open())) s.Write("no");
        }
        var outDir = Path.Combine(root, "out") + Path.DirectorySeparatorChar;

        var files = await ZipUtil.ExpandZipAsync(zipPath, outDir);

        Assert.Equal("ok", File.ReadAllText(Assert.Single(files)));
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        Assert.Empty(await ZipUtil.ExpandZipAsync(Path.Combine(root, "missing.zip"), outDir));
        Directory.Delete(root, true);
    }
}
