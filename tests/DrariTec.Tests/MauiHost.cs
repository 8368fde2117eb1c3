using System.Net;
using System.Reactive.Concurrency;
using System.Reflection;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Services;
using DrariTec.BLE;
using DrariTec.Connection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.HybridWebView;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using ReactiveUI;
using DrariTec.Droid;
using DrariTec.Helpers;
using DrariTec.Maui;
using DrariTec.Maui.Platforms.Android;

namespace DrariTec.Tests;

/// <summary>
/// Does for the tests what a platform head does: one main thread that takes the app's work in turn, app folders
/// under a temporary directory, and the app's services in Ioc.Default.
/// </summary>
static class MauiHost
{
    public static readonly string Root = Directory.CreateTempSubdirectory("DrariTec.Tests").FullName;

    static MauiHost()
    {
        DispatcherProvider.SetCurrent(new MainThreadDispatcherProvider());
        // Under a test runner ReactiveUI would run main-thread work at once on the calling thread.
        RxApp.MainThreadScheduler = MainThreadDispatcher.Scheduler;
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new TempFileSystem()]);
        DependencyService.Register<IFontNamedSizeService, FontNamedSizes>();
        Ioc.Default.ConfigureServices(Services(Root).BuildServiceProvider());
    }

    /// <summary>The app's shared services, then the platform head's (a loopback network, no meter Wi-Fi), keeping its
    /// files and lists under folder.</summary>
    public static IServiceCollection Services(string folder) => new ServiceCollection()
            .InitializeShared(Ioc.Default)
            .AddSingleton<IPathProvider>(new PathProvider(Path.Combine(folder, "progdata"), Path.Combine(folder, "docs")))
            .AddSingleton<IPlatformInfo, DrariTec.Maui.Services.PlatformInfo>()
            .AddSingleton<IPlatformUtilities, AndroidPlatformUtils>()
            .AddSingleton<LocalizerMobile, LocalizerDroid>()
            .AddSingleton<IHttpClientFactory, HttpClientFactoryPC>()
            .AddSingleton<INetworkStatusInfo, LoopbackNetwork>()
            .AddSingleton<ILDCheckConnectivity, NoMeterWifi>()
            .AddSingleton<MobileBLEMonitor>()
            .AddSingleton<IDispatcherHelper, DispatcherHelperEx>();

    /// <summary>The app package's files.</summary>
    public static readonly string Package = Directory.CreateDirectory(Path.Combine(Root, "package")).FullName;

    public static void Start() { }

    static readonly Lazy<MainPage> s_mainPage = new(() =>
    {
        var app = (App)DrariTec.Maui.MauiProgram.CreateMauiApp().Build().Services.GetRequiredService<IApplication>();
        var window = (Window)((IApplication)app).CreateWindow(null!);
        return (MainPage)((NavigationPage)window.Page!).RootPage;
    });

    /// <summary>The app as the platform head starts it: its window's main page (once).</summary>
    public static MainPage MainPage => s_mainPage.Value;

    /// <summary>Meters answer on 127.0.0.2 (the app will not monitor 127.0.0.1 itself).</summary>
    public static readonly IPAddress MeterAddress = IPAddress.Parse("127.0.0.2");

    class LoopbackNetwork : INetworkStatusInfo
    {
        public bool IsNetworkAvailable => true;
        public IEnumerable<IPAddress> AvailableBroadcastAddresses => [MeterAddress];
    }

    class NoMeterWifi : ILDCheckConnectivity
    {
        public bool CheckLDWifiSSID() => false;
        public void OpenWirelessDataSettings() { }
        public void OpenLocationSettings() { }
    }

    class MainThreadDispatcherProvider : IDispatcherProvider
    {
        readonly IDispatcher _dispatcher = new MainThreadDispatcher();
        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    /// <summary>The app's main thread: work sent to it from another thread waits there for its turn.</summary>
    class MainThreadDispatcher : IDispatcher
    {
        public static Thread? Thread;
        public static readonly EventLoopScheduler Scheduler = new(start => Thread = new Thread(start) { Name = "main", IsBackground = true });
        public bool IsDispatchRequired => System.Threading.Thread.CurrentThread != Thread;
        public bool Dispatch(Action action) { Scheduler.Schedule(action); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Scheduler.Schedule(delay, action); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }

    class TempFileSystem : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "cache")).FullName;
        public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(Package, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(Package, filename)));
    }
}

class FontNamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
}

/// <summary>A web view handler without a platform view that records the scripts it is asked to run.</summary>
class ScriptRecorder : HybridWebViewHandler
{
    public readonly List<string> Scripts = [];

    protected override object CreatePlatformView() => new object();

    public override void Invoke(string command, object? args = null)
    {
        if (args is EvaluateJavaScriptAsyncRequest request)
        {
            lock (Scripts) Scripts.Add(request.Script);
            request.TrySetResult(null);
        }
        else
            base.Invoke(command, args);
    }

    public async Task<string> WaitFor(string start)
    {
        for (int i = 0; i < 100; i++)
        {
            lock (Scripts)
                if (Scripts.FirstOrDefault(s => s.Contains(start)) is { } found)
                    return found;
            await Task.Delay(50);
        }
        throw new TimeoutException(start + " among: " + string.Join(" | ", Scripts.Select(s => s.Length > 200 ? s[..200] : s)));
    }
}
