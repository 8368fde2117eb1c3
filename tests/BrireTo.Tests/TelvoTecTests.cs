using System.IO;
using BrireTo.SDK.TelvoTec;
using Xunit;

namespace BrireTo.Tests;

public class TelvoTecTests
{
    [Fact]
    public void HvmRepairReplacesInfinityAndLeavesCleanFilesAlone()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var broken = Path.Combine(dir, "broken.hvm");
        var clean = Path.Combine(dir, "clean.hvm");
        File.WriteAllText(broken, "{\"AmaxX\":∞,\"AeqX\":1.5}");
        File.WriteAllText(clean, "{\"AeqX\":1.5}");
        var repair = new HvmFileErrorRepairUtilities();

        Assert.True(repair.ProcessFile(broken, Path.Combine(dir, "fixed.hvm")));
        Assert.Equal("{\"AmaxX\":" + float.MaxValue + ",\"AeqX\":1.5}", File.ReadAllText(Path.Combine(dir, "fixed.hvm")));

        Assert.False(repair.ProcessFile(clean, Path.Combine(dir, "clean2.hvm")));
        Assert.False(File.Exists(Path.Combine(dir, "clean2.hvm")));
    }
}
