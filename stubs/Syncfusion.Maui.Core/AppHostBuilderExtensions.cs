// Stand-in for Syncfusion.Maui.Core, which no registry here serves: the controls' set-up registers nothing.
using Microsoft.Maui.Hosting;

namespace Syncfusion.Maui.Core.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
}
