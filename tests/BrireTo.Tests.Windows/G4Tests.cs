using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.G4;
using Xunit;

namespace BrireTo.Tests.Windows;

public class G4Tests
{
    private class Fake<T> : DispatchProxy where T : class
    {
        private Func<string, object?>? _impl;
        protected override object? Invoke(MethodInfo? m, object?[]? a) => _impl?.Invoke(m!.Name);
        public static T Of(Func<string, object?>? impl = null)
        {
            var p = Create<T, Fake<T>>();
            ((Fake<T>)(object)p)._impl = impl;
            return p;
        }
    }

    // Install-time migration (App's FinalizeInstall) links each old data folder with its new one:
    // a missing old folder becomes a link to the new, two real folders each get a link to the other,
    // and an old folder already linked to the new one is left as it is.
    [Fact]
    public void FinalizeInstallLinksOldAndNewDataFolders()
    {
        var root = Directory.CreateTempSubdirectory("g4mig").FullName;
        var (oldDir, newDir, oldReal) = (Path.Combine(root, "Old"), Path.Combine(root, "New"), Path.Combine(root, "Logs"));
        var log = Fake<ILogFile>.Of();
        var migrator = new G4FileMigrator(Fake<IPathProvider>.Of(), Fake<ILogProvider>.Of(_ => log));

        Assert.False(migrator.CreateBiDirectionalLinksForFolders(oldDir, newDir));
        Directory.CreateDirectory(newDir);
        File.WriteAllText(Path.Combine(newDir, "a.txt"), "new");

        Assert.True(migrator.CreateBiDirectionalLinksForFolders(oldDir, newDir));
        Assert.Equal("new", File.ReadAllText(Path.Combine(oldDir, "a.txt")));
        Assert.False(migrator.CreateBiDirectionalLinksForFolders(oldDir, newDir));

        Directory.CreateDirectory(oldReal);
        Assert.True(migrator.CreateBiDirectionalLinksForFolders(oldReal, newDir));
        Assert.Equal("new", File.ReadAllText(Path.Combine(oldReal, "Logs", "a.txt")));
        Assert.True(Directory.Exists(Path.Combine(newDir, "New", "Logs")));
        Directory.Delete(root, true);
    }
}
