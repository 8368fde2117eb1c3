// Does the platform head's part for DrariTec without a screen: a dispatcher that runs work at once,
// app folders under a temporary directory, the services the Android MainApplication registers (the
// plain ones), the shared start-up, the app with its main page, and then prints the meters found.
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.BLE;
using DrariTec.Droid;
using DrariTec.Helpers;
using DrariTec.Maui;
using DrariTec.Maui.Platforms.Android;
using DrariTec.Maui.Services;
using DrariTec.ViewModels;
using DrariTec.Utilities;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Internals;

// Runs the app's start-up in a console with no screen. It first installs process-wide hooks: the
// dispatcher, the named font sizes and the file system. It then registers services, hands the
// built provider to Ioc.Default, builds the MAUI app and asks it for its first window. All of this
// happens before the app is built and its window created. Finally it waits, then prints each tab
// header of the main page's device panel.
var root = Directory.CreateTempSubdirectory("DrariTec.Host").FullName;
// Every thread gets the same InlineDispatcher, so work sent to the UI thread runs on the caller's
// thread.
DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
DependencyService.Register<IFontNamedSizeService, FontNamedSizes>();
// FileSystem.SetCurrent is not public, so it is found by reflection and invoked with a null target
// as a static method; if it were not found, the null-forgiving call would throw
// NullReferenceException.
typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
    .Invoke(null, [new HostFileSystem(root)]);

var services = new ServiceCollection()
    .AddSingleton<IPlatformInfo, PlatformInfo>()
    .AddSingleton<IPlatformUtilities, AndroidPlatformUtils>()
    .AddSingleton<LocalizerMobile, LocalizerDroid>()
    .AddSingleton<MobileBLEMonitor>()
    .AddSingleton<IPathProvider>(new PathProvider(Path.Combine(root, "progdata"), Path.Combine(root, "docs")))
    .AddSingleton<ILDCheckConnectivity, NotOnMeterWifi>()
    .AddSingleton<ISendEmail, SendEmail>()
    .AddSingleton<IHttpClientFactory, BrireTo.SDK.LorvaDex.Services.HttpClientFactoryPC>()
    .AddSingleton<IDispatcherHelper, DispatcherHelperEx>()
    .InitializeShared(Ioc.Default);
// Ioc.Default accepts a provider only once, so a second ConfigureServices call in this process
// would throw.
Ioc.Default.ConfigureServices(services.BuildServiceProvider());

var mauiApp = DrariTec.Maui.MauiProgram.CreateMauiApp().Build();
// Each cast throws InvalidCastException if the app, window or page types differ from these.
var app = (App)mauiApp.Services.GetRequiredService<IApplication>();
var window = ((IApplication)app).CreateWindow(null!);
var page = (MainPage)((NavigationPage)((Window)window).Page!).RootPage;
Console.WriteLine($"{page.GetType().Name} is up; looking for meters...");

// Waits the number of seconds given by the first argument, 5 when there is none; for example, "10"
// waits ten seconds, and a non-number makes int.Parse throw.
await Task.Delay(TimeSpan.FromSeconds(args.Length > 0 ? int.Parse(args[0]) : 5));
var vm = (MainPageViewModel)page.BindingContext;
foreach (var tab in vm.devicePanelViewModel.FlatTabHeaderList)
    Console.WriteLine(tab.HeaderText);

class InlineDispatcherProvider : IDispatcherProvider
{
    readonly IDispatcher _dispatcher = new InlineDispatcher();
    public IDispatcher GetForCurrentThread() => _dispatcher;
}

class InlineDispatcher : IDispatcher
{
    /// <summary>
    /// Reporting false and running the action at once makes every dispatch synchronous on the
    /// caller.
    /// </summary>
    public bool IsDispatchRequired => false;
    public bool Dispatch(Action action) { action(); return true; }
    /// <summary>
    /// The action runs in a thread-pool continuation after the delay, and an exception it throws
    /// stays in that unobserved task.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}

class HostFileSystem(string root) : IFileSystem
{
    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so each read makes sure the folder is
    /// there and returns its full path.
    /// </summary>
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
    /// <summary>
    /// A missing package file makes File.OpenRead throw before any task is made, so the caller sees
    /// the exception at the call itself.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>The meter's own Wi-Fi is never joined here, so its fixed address is not monitored.</summary>
class NotOnMeterWifi : ILDCheckConnectivity
{
    public bool CheckLDWifiSSID() => false;
    public void OpenWirelessDataSettings() { }
    public void OpenLocationSettings() { }
}

/// <summary>The named font sizes a platform head supplies (Android's values).</summary>
class FontNamedSizes : IFontNamedSizeService
{
    /// <summary>
    /// The element type and useOldSizes are ignored, and unlisted sizes give 14; for example, Large
    /// gives 22 for any element.
    /// </summary>
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
        NamedSize.Caption => 12, _ => 14,
    };
}
