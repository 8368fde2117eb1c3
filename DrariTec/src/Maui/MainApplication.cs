/*
 * Android entry point that wires up platform services and then builds the MAUI app. CreateMauiApp
 * first fills a service collection with Android implementations of shared interfaces and passes it
 * through InitializeShared. It builds that collection and installs it as Ioc.Default, so those
 * services resolve through Ioc.Default from then on. It then registers the orientation service
 * with MAUI's DependencyService and takes the builder from MauiProgram. Finally it adds the
 * HybridWebView handler mapping and asks for resize soft-input mode before building.
 */
using Android.App;
using Android.Runtime;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Utilities;
using DrariTec.BLE;
using DrariTec.Connect;
using DrariTec.Droid;
using DrariTec.Helpers;
using DrariTec.Maui.Platforms.Android;
using DrariTec.Maui.Services;
using DrariTec.Maui.Utilities;
using DrariTec.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using BrireTo.SelmeVex.HybridWebView;
using DrariTec.Maui.Shared.Services;


namespace DrariTec.Maui
{
    [global::Android.App.ApplicationAttribute]
    public class MainApplication : MauiApplication
    {
        /// <summary>
        /// Runtime constructor taking a JNI handle. Android creates the application object through
        /// it, so it must stay.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override MauiApp CreateMauiApp()
        {
            var servicesCollection = new ServiceCollection()
                .AddSingleton<IPlatformInfo, PlatformInfo>()
                .AddSingleton<Func<Activity>>(() => Microsoft.Maui.ApplicationModel.Platform.CurrentActivity ?? throw new InvalidOperationException("CurrentActivity is null"))
                .AddSingleton<IPlatformUtilities, AndroidPlatformUtils>()
                .AddSingleton<LocalizerMobile, LocalizerDroid>()
                .AddSingleton<MobileBLEMonitor, BleMonitorDroid>()
                .AddSingleton<IPathProvider, AndroidPathProvider>()
                .AddSingleton<ILDCheckConnectivity, LDCheckWifiAndroid>()
                .AddSingleton<ISendEmail, SendEmailAndroid>()
                .AddSingleton<IHttpClientFactory, HttpClientFactoryAndroid>()
                .AddSingleton<IDispatcherHelper, DispatcherHelperEx>()
                .InitializeShared(Ioc.Default);
            var serviceProvider = servicesCollection.BuildServiceProvider();
            // Ioc.Default accepts one configuration per process and a second ConfigureServices
            // call throws, so this must run only once.
            Ioc.Default.ConfigureServices(serviceProvider);

            DependencyService.Register<IDeviceOrientation, DeviceOrientationAndroid>();


            var builder = MauiProgram.CreateMauiApp().ConfigureMauiHandlers(configureDelegate =>
            {
                configureDelegate.AddHandler<HybridWebView>(sp => new HybridWebViewHandler());
                configureDelegate.AddHandler<HybridWebView, HybridWebViewHandler>();

            });

            // Устанавливаем режим adjust
            Microsoft.Maui.Controls.Application.Current?
                .On<Microsoft.Maui.Controls.PlatformConfiguration.Android>()
                .UseWindowSoftInputModeAdjust(Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific.WindowSoftInputModeAdjust.Resize);





            return builder.Build();
        }
    }

    /// <summary>
    /// Resource constants class derived from the generated designer constants.
    /// </summary>
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
