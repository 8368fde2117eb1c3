/*
 * Exercises G4 dialog view models without their views: the firmware upgrade dialog's file choice
 * and version comparison, the options dialog's save and reload through a JSON options store, and
 * the ask-before-opening path for saved PDFs. Interfaces the tests do not build are replaced by
 * Fake<T> proxies. Private members are reached by reflection, and constructors are skipped by
 * creating objects uninitialized. The class belongs to the "G4 Ioc" collection, whose classes
 * xUnit runs one after another.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.ViewModels.Dialogs;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Direction = BrireTo.SelmeVex.G4.ViewModels.UpgradeDialogViewModel.upgradeDirection;

namespace BrireTo.Tests.Windows;

[Collection("G4 Ioc")]
public class G4DialogTests
{
    private class Fake<T> : DispatchProxy where T : class
    {
        private Func<string, object?[]?, object?>? _impl;
        /// <summary>
        /// Property reads reach this as accessor methods, so a faked property is matched by a name
        /// such as "get_MeterType".
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => _impl?.Invoke(m!.Name, a);
        public static T Of(Func<string, object?>? impl = null) => Of(impl == null ? null : (n, _) => impl(n));
        public static T Of(Func<string, object?[]?, object?>? impl)
        {
            // DispatchProxy.Create requires T to be an interface, and the object it returns is the
            // Fake<T> itself, so the cast can reach its _impl.
            var p = Create<T, Fake<T>>();
            ((Fake<T>)(object)p)._impl = impl;
            return p;
        }
    }

    // Upgrade dialog for an 831C: the newest *.fw831C in the Firmware folder is offered, and a chosen file's
    // version (from its "_v" name) is compared with the meter's: newer, same, older, and older across 3.0.6
    // (refused); a non-831C meter's letter-separated version (2.4R1) crossing 3.0.6 upward gets the warning.
    [Fact]
    public void UpgradeDialogOffersTheNewestFirmwareAndComparesVersions()
    {
        var vm = new UpgradeDialogViewModel { FwUpgChkBoxSelected = true };
        // The firmware folder comes from a private field, and every file in it is deleted first,
        // so only the two files written below are candidates.
        var fwDir = (string)typeof(UpgradeDialogViewModel).GetField("initFwPath", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(vm)!;
        foreach (var f in Directory.GetFiles(fwDir)) File.Delete(f);
        File.WriteAllText(Path.Combine(fwDir, "SoundPro_v3_0_5_0.fw831C"), "");
        File.WriteAllText(Path.Combine(fwDir, "SoundPro_v3_1_0_0.fw831C"), "");
        // Backdating the 3.0.5 file makes 3.1.0 the newest both by timestamp and by version
        // number.
        File.SetLastWriteTime(Path.Combine(fwDir, "SoundPro_v3_0_5_0.fw831C"), DateTime.Now.AddDays(-1));

        // The constructor is not run, so only Model and Is831C, set here, carry values.
        var meter = (MeterViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MeterViewModel));
        meter.Model = Fake<IMeterModel>.Of(m => m == "get_MeterType" ? MeterType.M831C : null);
        meter.Is831C = true;
        vm.meterViewModel = meter;
        typeof(UpgradeDialogViewModel).GetMethod("GetLatestFwPathAndName", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, null);
        Assert.Equal("SoundPro_v3_1_0_0.fw831C", vm.FwFileName);

        vm.curVersion = "3.0.6.0";
        Assert.Equal(Direction.Upgrade, vm.FillInToFromVersions(vm.FilePathName));
        Assert.Contains("3.1.0.0", vm.ToFromVersions);
        Assert.Equal(Direction.SameVersion, vm.FillInToFromVersions("SoundPro_v3_0_6_0.fw831C"));
        Assert.Equal(Direction.InvalidDowngrade, vm.FillInToFromVersions("SoundPro_v3_0_5_0.fw831C"));
        vm.curVersion = "3.0.7.0";
        Assert.Equal(Direction.Downgrade, vm.FillInToFromVersions("SoundPro_v3_0_6_0.fw831C"));

        meter.Is831C = false;
        vm.curVersion = "2.4R1";
        Assert.Equal(Direction.UpgradeWithWarning, vm.FillInToFromVersions("831_v3_0_6_0.rom"));
        Assert.Contains("2.4.1.0", vm.ToFromVersions);
    }

    // Options dialog as MainWindow opens it (options store, auto-update manager, known meters, service control),
    // activated as its view activates it: SaveChanges writes services, auto-update and logging choices to the
    // store, and a dialog opened next over the same store reads them back.
    [Fact]
    public void OptionsDialogSavesAndReadsBackItsSettings()
    {
        // A private Ioc and a fresh options file in a new temp folder make the dialog start from
        // default settings and keep Ioc.Default untouched.
        var ioc = new Ioc();
        var services = new ServiceCollection();
        services.AddSingleton<ILdEnvironment, LdEnvironment>().RegisterLazy<ILdEnvironment>(ioc);
        services.AddSingleton<ILogProvider, LogProvider>().RegisterLazy<ILogProvider>(ioc);
        services.AddSingleton<IPathProvider, PathProvider>();
        services.AddSingleton<IDataStoreProvider, DataStoreProvider>();
        services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        var file = Path.Combine(Directory.CreateTempSubdirectory("g4opt").FullName, "Options.json");
        services.AddSingleton<IPersistenceManager>(sp => OptionsFileManager.GetInstance(sp.GetService<IDataStoreProvider>()!.CreateDataStore(file),
            sp.GetService<ILdEnvironment>()!)).RegisterLazy<IPersistenceManager>(ioc);
        ioc.ConfigureServices(services.BuildServiceProvider());
        var stores = ioc.GetService<IDataStoreProvider>()!;
        var options = ioc.GetService<IPersistenceManager>()!;
        var logs = ioc.GetService<ILogProvider>()!;
        var updates = new AutoUpdateManager(options, stores, null!, ioc.GetService<IPathProvider>()!);
        var known = new KnownMeterReader(options, stores, logs);
        // Opens a dialog the way its view does: loading starts in the constructor and must finish
        // before activation. Each call builds a new view model over the same store.
        G4OptionsDialogViewModel Open()
        {
            var vm = new G4OptionsDialogViewModel(options, updates, known, Fake<IServiceControlUtility>.Of(), null!);
            vm.Initialization.Wait();
            vm.Activator.Activate();
            return vm;
        }

        var vm = Open();
        // Defaults read from an empty store: status interval 2, scan period 15, server port 2501.
        Assert.Equal((2, 15, (ushort)2501), (vm.StatusIntervalSelectedItem.Value, vm.ScanPeriodSelectedItem.Value, vm.ServerPort));
        vm.ConnServerAsService = vm.AutoDownloadAsService = true;
        vm.AutoUpdateFw = vm.RetainOldFw = true;
        vm.LogLevelItem = vm.LogLevelSelections.First(s => s.Value == LogLevel.Debug);
        vm.LoggingOptions[0].Level = vm.LogLevelSelections.First(s => s.Value == LogLevel.Warning);
        vm.ServerPort = 2600;
        vm.ShowLogging = true;
        vm.SaveChanges();

        Assert.True(options.Get<bool>("Options", "ConnServerAsService", false) && options.Get<bool>("Options", "AutoDownloadAsService", false));
        // DocUpdatePolicy is read with a default of true, so this passes only if false was
        // written. AutoUpdateFw is stored under FwUpdatePolicy.
        Assert.Equal((false, true, true), (options.Get<bool>("AutoUpdate", "DocUpdatePolicy", true),
            options.Get<bool>("AutoUpdate", "FwUpdatePolicy", false), options.Get<bool>("AutoUpdate", "RetainOldFw", false)));
        vm = Open();
        Assert.Equal((LogLevel.Debug, LogLevel.Warning, (ushort)2600, true),
            (vm.LogLevelItem.Value, vm.LoggingOptions[0].Level.Value, vm.ServerPort, vm.ShowLogging));
    }

    // A saved PDF (SavePDFBridge after printing, and OpenPDFPC) with the open option set to Ask opens only on a Yes.
    // No program to open files is on PATH here, so an attempt to open shows as Process.Start's Win32Exception.
    [Fact]
    public void SavedPdfWithTheAskOptionOpensOnlyOnYes()
    {
        // The handler answers only the message that names report.pdf. It reads answer at call
        // time, so setting answer later changes the reply.
        var answer = LDMessageBoxResult.No;
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            if (((IMessageDialogViewModel)vm).Message!.Contains("report.pdf")) ((IMessageDialogViewModel)vm).Result = answer;
            return Task.CompletedTask;
        });
        // Every call on this fake writes AutoOpenFile.Prompt into its third argument and returns
        // true, so the open option reads as Ask.
        var options = Fake<IPersistenceManager>.Of((n, a) => { a![2] = AutoOpenFile.Prompt; return true; });
        // The bridge is created uninitialized with only its private _options field set, and
        // OpenPdf is invoked by reflection.
        var bridge = (SavePDFBridge)RuntimeHelpers.GetUninitializedObject(typeof(SavePDFBridge));
        typeof(SavePDFBridge).GetField("_options", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(bridge, options);
        var open = typeof(SavePDFBridge).GetMethod("OpenPdf", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var pdf = Path.Combine(Directory.CreateTempSubdirectory("g4pdf").FullName, "report.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is narrowed to the folder that holds only the PDF, so no program can open it. The
        // finally block restores the old value.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(pdf));
        try
        {
            // With the answer No, neither call throws, which shows that no open was attempted.
            open.Invoke(bridge, [pdf]);
            new OpenPDFPC(options).OpenPDF(pdf);
            answer = LDMessageBoxResult.Yes;
            // Reflection wraps the thrown Win32Exception in a TargetInvocationException, so the
            // inner exception is what gets checked.
            Assert.IsType<Win32Exception>(Assert.Throws<TargetInvocationException>(() => open.Invoke(bridge, [pdf])).InnerException);
            Assert.Throws<Win32Exception>(() => new OpenPDFPC(options).OpenPDF(pdf));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
