using System.Reflection;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.Base;
using BrireTo.SelmeVex.G4;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrireTo.Tests.Windows;

// Ioc.Default is process-wide (LDAutomationClientTests sets it too): these tests run alone, after the parallel ones.
[CollectionDefinition("G4 Ioc", DisableParallelization = true)]
public class G4IocCollection;

[Collection("G4 Ioc")]
public class G4Tests
{
    static G4Tests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true); // ClosedXML sizes columns through System.Drawing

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

    // Command-line and audio export names (-dfn): the tokens the options dialog lists are filled
    // from the record and the input file; an unknown token and a trailing '$' stay as written.
    [Fact]
    public void TokenizedFileNameFillsTheListedTokens()
    {
        var rec = new BrireTo.SDK.LorvaDex.Legacy.SlmRecord
        {
            SerialNumber = "10123", Location = "Dock", LdbinFileName = "831C_10123.001.ldbin",
            StartTimeSeconds = 1700000000u,
        };
        var name = BrireTo.SelmeVex.G4.ViewModels.BaseViewModel.ProcessTokenizedFileName(
            "out", [rec], 0, Path.Combine("in", "run1.ldbin"), "$N_$F_$S_$L_$T_$Y$M$D-$h$m$s_$E_$Q$", "Sound Record 1");
        Assert.Equal("run1_831C_10123.001_10123_Dock_Sound Record 1_20231114-221320_1700000000_$Q$", name);
    }

    // The command-line export (-ex) as MainWindow.TranslateAndExportFile takes it: an HVM200 file the HvmRecord writer
    // made translates into its record, whose records CreateTempXlsxFile writes to the -df workbook; a missing input
    // file returns false with no records. Opening into a tab (an XlsxFileViewModel with 008's Notes WorkbookView) needs WPF.
    [Fact]
    public void TranslatorModelTranslatesAMeterFileIntoRecords()
    {
        var field = typeof(Ioc).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IServiceProvider));
        var saved = field.GetValue(Ioc.Default);
        field.SetValue(Ioc.Default, null);
        try
        {
            var services = new ServiceCollection();
            services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
            services.AddSingleton<ILdEnvironment, LdEnvironment>();
            services.AddSingleton<IPersistenceManager, OptionsFileManager>().RegisterLazy<IPersistenceManager>(Ioc.Default);
            services.AddSingleton<ILogProvider, LogProvider>().RegisterLazy<ILogProvider>(Ioc.Default);
            services.AddSingleton<IPathProvider, PathProvider>();
            services.AddSingleton<IDataStoreProvider, DataStoreProvider>();
            services.AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>();
            Ioc.Default.ConfigureServices(services.BuildServiceProvider());
            var model = new TranslatorModel(new List<ILegacyCompliant>(), GetPathProgData.ConstDefFilesPath,
                Ioc.Default.GetService<IDataStoreProvider>()!, null!); // MarineMammalsProtection needs an audio stream factory; translating does not read it

            HvmRecord.AppVersion = "5.3.1";
            var start = SlmConstants.Epoch.AddSeconds(1_600_000_000);
            var file = Path.Combine(Directory.CreateTempSubdirectory("g4tr").FullName, "run.hvm2");
            using (var w = new StreamWriter(file))
                new HvmRecord
                {
                    DeviceType = HvmType.HVM200, Model = "HVM200", SerialNumber = "01234", FwVersion = "1.100", MeasStartTime = start,
                    HVMSampleData = [new H2IntervalData { TimeStamp = start, RmsX = 0.25f }, new H2IntervalData { TimeStamp = start.AddSeconds(1), RmsX = 0.75f }],
                }.SaveToStream(w);

            bool show = false, xlsx = true;
            var fileType = TranslatorBase.GetExportFileType(file);
            Assert.True(model.TranslateFile(file, fileType, out var records, out var cancel, ref show, ref xlsx, false, true));
            var rec = Assert.IsType<HvmRecord>(Assert.Single(records));
            Assert.Equal(("01234", 2, file, false), (rec.SerialNumber, rec.NumberOfTimeSlots, rec.FilePath, cancel));
            var dest = Path.ChangeExtension(file, ".xlsx");
            Assert.True(model.CreateTempXlsxFile(file, fileType, records, out _, show, xlsx, dest, true));
            using (var wb = new ClosedXML.Excel.XLWorkbook(dest))
                Assert.Equal(("HVM200", 3), (wb.Worksheet("Summary").Cell("B4").GetString(), wb.Worksheet("Time history").LastRowUsed().RowNumber()));
            // An SLM record whose spreadsheet cannot be built (nothing read into it) fails the export.
            Assert.False(model.CreateTempXlsxFile(file, ExportFileType.ldbin, [new BrireTo.SDK.LorvaDex.Legacy.SlmRecord()], out _, show, xlsx, dest, true));

            Assert.False(model.TranslateFile(file + ".gone", ExportFileType.hvm2, out records, out _, ref show, ref xlsx, false, true));
            Assert.Null(records);
        }
        finally
        {
            field.SetValue(Ioc.Default, saved);
        }
    }

    // E-mail with attachment (SendEmailPC): the message is saved as an .eml draft that starts with X-Unsent; a file
    // with no From line to drop (MailMessage's internal writer is not found on this runtime) is saved without a throw.
    [Fact]
    public void EmailDraftIsSavedWithTheUnsentHeader()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("g4mail").FullName, "myMessage.eml");
        using var mail = new System.Net.Mail.MailMessage(new System.Net.Mail.MailAddress("meter@example.com"), new System.Net.Mail.MailAddress("user@example.com"))
            { Subject = "Report", Body = "Readings attached" };
        mail.Save(file, true);
        Assert.Equal("X-Unsent: 1", File.ReadLines(file).First());
    }

    // Command line (App's CommandLine singleton over 024's LdEnvironment): an export switch turns command-line mode
    // on (exact spellings only); named switches (-hld) and flags (--finalizeInstall) are read from the same arguments.
    // ProcessArgs itself cannot run here: it names AutoCloseMessage/MsgBox, whose PresentationCore cannot load.
    [Fact]
    public void CommandLineReadsTheSwitches()
    {
        var paths = Fake<IPathProvider>.Of(n => n == "get_DefFilesPath" ? Path.GetTempPath() : null);
        var logs = Fake<ILogProvider>.Of(_ => Fake<ILogFile>.Of());
        var env = new LdEnvironment(null, ["G4.exe", "-hld", "/data/hld", "-ec", "multiple", "-if", "/in/run.ldbin", "--finalizeInstall"]);

        Assert.True(new CommandLine(logs, Fake<IPersistenceManager>.Of(), env, paths).CommandLineIsActive);
        Assert.True(env.FinalizeInstall);
        Assert.Equal("/data/hld", env.GetNamedArgument(NamedCommandLineArg.HldPath));
        Assert.False(new CommandLine(logs, Fake<IPersistenceManager>.Of(), new LdEnvironment(null, ["G4.exe", "-EC", "-if", "/in/run.ldbin"]), paths).CommandLineIsActive);
        var twice = new LdEnvironment(null, ["G4.exe", "-hld", "/a", "-hld", "/b", "--finalizeInstall"]); // a repeated switch keeps its first value
        Assert.Equal(("/a", true), (twice.GetNamedArgument(NamedCommandLineArg.HldPath), twice.FinalizeInstall));

        // ProcessArgs first looks for a -v glued into the input or destination path: a "-v" inside a folder name is part
        // of the path and turns no verbose mode on.
        var video = new LdEnvironment(null, ["G4.exe", "-ec", "-if", @"C:\my-video\run.ldbin"]);
        var verbose = typeof(CommandLine).GetMethod("CheckForVerboseArg", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Assert.False((bool)verbose.Invoke(new CommandLine(logs, Fake<IPersistenceManager>.Of(), video, paths), [video.CommandLineArgs, 2, -1])!);
        Assert.Equal(@"C:\my-video\run.ldbin", video.CommandLineArgs[3]);
    }

    // FFT tab tree (LeafType): an average leaf does not test as a max leaf, and a max leaf does not test as an average.
    [Fact]
    public void FftAverageLeavesAreNotMaxLeaves()
    {
        Assert.All(new[] { LeafType.OverallAvg, LeafType.MeasAvg }, t => Assert.False(t.HasFlag(LeafType.Max)));
        Assert.All(new[] { LeafType.OverallMax, LeafType.MeasMax }, t => Assert.False(t.HasFlag(LeafType.Average)));
    }
}
