using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using BrireTo.SelmeVex.HybridWebView;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.Maui.Core.Hosting;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.LorvaDex.Utilities;


namespace DrariTec.Maui
{
    public static class MauiProgram
    {
        
        public static bool IsSolvavex;

        public static MauiAppBuilder CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>().ConfigureMauiHandlers(handlers =>
            {
#if __ANDROID__
                handlers.AddHandler(typeof(HybridWebView), typeof(HybridWebViewHandler));
#elif __IOS__
                handlers.AddHandler(typeof(HybridWebView), typeof(HybridWebViewHandler));
#elif WINDOWS
                handlers.AddHandler(typeof(HybridWebView), typeof(HybridWebViewHandler));
#endif
              })
              .ConfigureFonts(fonts =>
                {
                  fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                  fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                  fonts.AddFont("Inter-Italic-VariableFont.ttf", "InterItalic");
                  fonts.AddFont("Inter-VariableFont.ttf", "Inter");
                  fonts.AddFont("DejaVuSans.ttf", "DejaVuSans");
                  fonts.AddFont("DejaVuSans-Bold.ttf", "DejaVuSans-Bold");
                })
                .ConfigureSyncfusionCore()
                .Services.AddHybridWebView();

            return builder;
        }
    }
}
