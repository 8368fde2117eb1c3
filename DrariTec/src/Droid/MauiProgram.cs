/*
 * Builds the MAUI application from a default builder with nothing registered on it.
 */
using Microsoft.Maui.Hosting;
namespace DrariTec.Droid;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        return builder.Build();
    }
}
