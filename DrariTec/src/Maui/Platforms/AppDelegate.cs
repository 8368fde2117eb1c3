/*
 * Builds the iOS app's service container and the MAUI app in one pass. Platform implementations
 * are registered as singletons, then handed together with Ioc.Default to InitializeShared. The
 * built provider then becomes the source for Ioc.Default lookups. The orientation service is
 * registered with MAUI's DependencyService instead, and the HybridWebView handler and debug
 * logging are added before the app is built.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.HybridWebView;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using DrariTec.BLE;
using DrariTec.Helpers;
using DrariTec.Maui.Platforms.iOS;
using DrariTec.Maui.Services;
using DrariTec.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Compatibility;
using Microsoft.Maui.Hosting;
using Foundation;
using Microsoft.Maui.Controls;
using UIKit;

namespace DrariTec.Maui.Platforms
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        protected override MauiApp CreateMauiApp()
        {
            var servicesProvider = ServiceCollectionExtensions.InitializeShared(
                new ServiceCollection().AddSingleton<IDispatcherHelper, DispatcherHelperEx>()
                        .AddSingleton<IHttpClientFactory, HttpClientFactory_iOS>()
                        .AddSingleton<ISendEmail, DrariTec.Utilities.SendEmail>()
                        .AddSingleton<ILDCheckConnectivity, LDCheckWifi_iOS>()
                        .AddSingleton<IPathProvider, iOS_PathProvider>()
                        .AddSingleton<MobileBLEMonitor, BleMonitor_iOS>()
                        .AddSingleton<LocalizerMobile, Localizer_iOS>()
                        .AddSingleton<IPlatformUtilities, iOS_PlatformUtils>()
                        .AddSingleton<IPlatformInfo, PlatformInfo>(),
                    Ioc.Default).BuildServiceProvider();

            // CommunityToolkit's Ioc accepts ConfigureServices only once per instance and throws
            // on a second call, so this method must not run twice in a process.
            Ioc.Default.ConfigureServices(servicesProvider);
            global::Microsoft.Maui.Controls.DependencyService.Register<DrariTec.Utilities.IDeviceOrientation, DrariTec.Maui.Platforms.iOS.DeviceOrientation_iOS>();

            var mauiApp = MauiProgram
                .CreateMauiApp()
                .ConfigureMauiHandlers(handlers => {
                    // Without this mapping MAUI has no handler for the HybridWebView control and
                    // cannot create its native view.
                    handlers.AddHandler(typeof(BrireTo.SelmeVex.HybridWebView.HybridWebView), typeof(BrireTo.SelmeVex.HybridWebView.HybridWebViewHandler));
                });

            mauiApp.Logging.AddDebug();

            return mauiApp.Build();
        }

        /// <summary>
        /// The override adds nothing; the base launch sequence is where MAUI calls CreateMauiApp.
        /// </summary>
        public override bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            return base.FinishedLaunching(application, launchOptions);
        }
    }
}    
