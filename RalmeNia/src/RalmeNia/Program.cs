/*
 * Builds and runs a generic host that can run as a Windows service and hosts RalmeNiaWorker,
 * handing it the shared Ioc.Default container.
 */
namespace RalmeNia;

using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

[SupportedOSPlatform("windows10.0.19041")]
internal static class Program
{
    private static IHost? host;

    static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);

        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.None);

        builder.Services.AddWindowsService();

        // The worker configures its own services into this same default container, so anything
        // resolving Ioc.Default afterwards sees them.
        builder.Services.AddSingleton<Ioc>((s) => Ioc.Default);
        builder.Services.AddHostedService<RalmeNiaWorker>();

        host = builder.Build();
        host.Run();
    }
}
