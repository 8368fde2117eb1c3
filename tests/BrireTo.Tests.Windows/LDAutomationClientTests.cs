using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using Client = LDAutomationClient.LDAutomationClient;

namespace BrireTo.Tests.Windows;

// Shares Ioc.Default with G4Tests, which swaps its provider: run apart from them.
[Collection("G4 Ioc")]
public class LDAutomationClientTests
{
    // ClosedXML 0.95 sizes the sheets' columns through System.Drawing (libgdiplus here).
    static LDAutomationClientTests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

    static byte[] Block<T>(BlockTag tag, T payload) where T : struct, ISupportByteArrayConversion
    {
        var data = payload.StructToByteArray();
        var header = new BlockHeader_t { tag = (int)tag, ver = 1, records = 1, length = (uint)(Marshal.SizeOf<BlockHeader_t>() + data.Length) };
        return [.. header.StructToByteArray(), .. data];
    }

    // An .ldbin of an 831 with its settings blocks, written with 024's struct writers (file header, block headers).
    static string WriteLdbin()
    {
        byte[][] blocks = [Block(BlockTag.System, new SystemSettings_t()), Block(BlockTag.Prefer, new UserPreferences_t()), Block(BlockTag.Settings, new MeasControls_t())];
        var dfh = new DataFileHeader_t { length = Marshal.SizeOf<DataFileHeader_t>(), ver = 1, serialnum = "0004321", model = "831", version = "2.4.1", began = 1_600_000_000 };
        byte[] record = [.. dfh.StructToByteArray(), .. blocks.SelectMany(b => b)];
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "run.ldbin");
        File.WriteAllBytes(file, [.. new[] { 19524, 4344142, 1, 1, record.Length }.SelectMany(BitConverter.GetBytes), .. record]);
        return file;
    }

    // Built as Program builds it (Ioc.Default, which TranslatorModel reads, can be configured once); Initialize finds
    // no connection server here, and its setup runs on as the code handles that.
    static readonly Lazy<Client> Shared = new(() =>
    {
        var client = new Client(Ioc.Default, new LDAutomationClient.TriggerContainer());
        client.Initialize();
        return client;
    });

    static object? Call(string method, params object[] args) => typeof(Client).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Shared.Value, args);

    [Fact]
    public async Task ExportRequestTranslatesAMeterFileAndWritesTheRequestedFiles()
    {
        var file = WriteLdbin();
        var dir = Path.GetDirectoryName(file)!;
        // 008's CSV export opens the workbook as inPath + "\\" + name (a Windows path): a link lets that name reach it here.
        File.CreateSymbolicLink(dir + "\\run.xlsx", Path.ChangeExtension(file, ".xlsx"));

        await (Task)Call("ProcessExportReqest", new JObject { ["PathName"] = file, ["ExportXlsx"] = true, ["ExportJson"] = true, ["ExportCsv"] = true })!;

        using (var wb = new ClosedXML.Excel.XLWorkbook(Path.Combine(dir, "run.xlsx")))
            Assert.Equal(["Summary", "Session log"], wb.Worksheets.Select(w => w.Name));
        // The client joins the JSON name with '\\' too; here that names a file beside the folder.
        var json = JObject.Parse(File.ReadAllText(dir + "\\run.json"));
        Assert.Equal(("0004321", "dB (Leq)"), ((string?)json["SerialNumber"], (string?)json["Metric1Type"]));
        Assert.Contains("Serial number,4321", File.ReadAllText(Path.Combine(dir, "run_CSV", "run_Summary.csv")));
        Assert.True(File.Exists(Path.Combine(dir, "run_CSV", "run_Session log.csv")));
    }

    sealed class ErrorLog : ILogFile
    {
        public readonly List<Exception> Errors = [];
        public void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile) { }
        public void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile) { }
        public void Error(Exception ex, LogLevel level = LogLevel.Error) => Errors.Add(ex);
    }

    // An export that fails (a folder holds the JSON file's name) is written to the file-processing log, not lost.
    [Fact]
    public async Task AFailedExportIsLogged()
    {
        var file = WriteLdbin();
        Directory.CreateDirectory(Path.GetDirectoryName(file) + "\\run.json");
        var field = typeof(Client).GetField("_logFileProcessing", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var log = field.GetValue(Shared.Value);
        var errors = new ErrorLog();
        field.SetValue(Shared.Value, errors);
        try
        {
            await (Task)Call("ProcessExportReqest", new JObject { ["PathName"] = file, ["ExportJson"] = true })!;
        }
        finally
        {
            field.SetValue(Shared.Value, log);
        }
        Assert.IsType<UnauthorizedAccessException>(Assert.Single(errors.Errors).GetBaseException());
    }

    // Auto-download is on exactly while no process named G4 runs. The device panel takes its download manager only on
    // Windows; the test hands it the container's, as its constructor does there.
    [Fact]
    public void AutoDownloadTurnsOffWhileAProcessNamedG4Runs()
    {
        var panel = (DevicePanelViewModel)typeof(Client).GetField("_devPanelViewModel", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Shared.Value)!;
        panel.DownloadManager ??= Ioc.Default.GetService<IAutomatedDownloadManager>()!;
        var g4 = Path.Combine(Directory.CreateTempSubdirectory().FullName, "G4");
        File.Copy("/bin/sleep", g4);
        var process = Process.Start(g4, "30");
        try
        {
            Thread.Sleep(200);
            Call("ConnectionService_UpdateAutoDownloadState", Shared.Value, EventArgs.Empty);
            Assert.False(panel.IsStatusUpdateAllowed);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
        Call("ConnectionService_UpdateAutoDownloadState", Shared.Value, EventArgs.Empty);
        Assert.True(panel.IsStatusUpdateAllowed);
    }
}
