/*
 * Registers the app's shared services as singletons in a dependency-injection collection, then
 * maps navigation route keys to page types. The navigation service and the recycle bin are built
 * up front, and their factory lambdas hand out those exact instances. Some interfaces are aliases:
 * KnownMeterReader resolves to the KnownMeterManager singleton, and IDevicePanelViewModel resolves
 * to the IDevicePanelViewModelMobile singleton, so each pair shares one object. Resolving
 * IUpdateManagerFactory yields null.
 */
using Acr.UserDialogs;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.Models;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.TeldeVex.Interface;
using BrireTo.SDK.LDViewModelsStd.Interface;
using DrariTec.Connection;
using DrariTec.Maui.Utilities;
using DrariTec.Utilities;
using DrariTec.ViewModels;
using DrariTec.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DrariTec.Maui;

/// <summary>
/// Static holder for the startup extension method, so it can be called fluently on an
/// IServiceCollection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds registrations to the given collection and returns that same collection. It must run
    /// before the service provider is built, or the registrations are missed. Alias lambdas such as
    /// the KnownMeterReader one look up their target only when resolved, so registering the alias
    /// before its target is fine. The container argument is used only by the three RegisterLazy
    /// calls.
    /// </summary>
    public static IServiceCollection InitializeShared(this IServiceCollection services, Ioc container)
    {

        // The navigation service is created here rather than by the container so its routes can be
        // configured after registration and before any resolve; the same instance is handed out
        // below.
        var nav = new NavigationService();

        // Built once here and returned by its factory lambda, so every IRecycleBin resolve gets
        // this same object rather than one made by the container.
        var bin = new RecycleBinMobile();

        // Each registration is a singleton, so every resolve of an interface shares one instance
        // for the life of the container.
        _ = services.AddSingleton<ILdEnvironment, LdEnvironment>()
                .AddSingleton<IFileSystemHelper, NoOpFileSystemHelper>()
                .AddSingleton<IConnectionService, DrariTecConnectionService>()
                .AddSingleton<IModelFactory, MobileModelFactory>()
                .AddSingleton<KnownMeterReader>(sp => sp.GetService<KnownMeterManager>())
                .AddSingleton<KnownMeterManager>()
                .AddSingleton<INavigationService>(sp => nav)
                .AddSingleton<IPersistenceManager, PersistenceManagerMobile>()
                .AddSingleton<IUpdateManagerFactory>(sp => null)
                .AddSingleton<IRecycleBin>(sp => bin)
                .AddSingleton<FileManagerModel>()
                .AddSingleton<IRepositoryProvider, RepositoryProvider>()
                .AddSingleton<IDataStoreProvider, DataStoreProvider>()
                .AddSingleton<IDeviceInfoQueryService, DeviceInfoQueryService>()
                .AddSingleton<INetworkStatusInfo, NetworkStatusInfo>()
                .AddSingleton<TcpMonitor, MobileTCPMonitor>()
                .AddSingleton<UdpMonitor>()
                .AddSingleton<ILogProvider, NullLogProvider>()
                .AddSingleton<IAutomatedDownloadManager, NullAutomatedDownloadManager>()
                .AddSingleton<IPortProvider, NullPortProvider>()
                .AddSingleton<IOwnMeterCollection, NullOwnMeterCollection>()
                .AddSingleton<IStartProcess, StartProcess>()
                .AddSingleton<IRemoteResourceCache, RemoteResourceCache>()
                .AddSingleton<IJobManager, NullJobManager>()
                .AddSingleton<ICommonUtilities, CommonUtilities>()
                .AddSingleton<IAsyncConditional, AsyncConditional>()
                .AddSingleton<ISpartanConnectedDeviceHelper, NullSpartanConnectedDeviceHelper>()
                .AddSingleton<IDevicePanelViewModelMobile, DevicePanelViewModelMobile>()
                .AddSingleton<IDevicePanelViewModel>(s => s.GetService<IDevicePanelViewModelMobile>())
                .AddSingleton<IDependencyWrapper<IOwnMeterCollection>, DependencyWrapper<IOwnMeterCollection>>()
                .AddSingleton<DialogServiceHandler>()
                .AddSingleton<IUserDialogs, UserDialogsImpl>()
                .RegisterLazy<IJobManager>(container)
                .RegisterLazy<IPersistenceManager>(container)
                .RegisterLazy<ILogProvider>(container)
        ;

        // Route keys are plain strings; navigation by a key not configured here has no page type
        // to open.
        nav.Configure("DosimeterPage", typeof(DosimeterPage));
        // Each Configure call pairs one key with one page type; a page added to the app needs a
        // line here before it can be opened by key.
        nav.Configure("DosimeterFilePage", typeof(DosimeterFilePage));
        nav.Configure("PdfView", typeof(PdfView));
        nav.Configure("HVMPage", typeof(HVMPage));
        nav.Configure("Model831APage", typeof(Model831APage));
        nav.Configure("SoundAdvisorPage", typeof(SoundAdvisorPage));
        nav.Configure("AddMeterPage", typeof(AddMeterPage));
        nav.Configure("SettingsPage", typeof(SettingsPage));

        // The lambda captured nav itself, so routes configured above are visible to every later
        // INavigationService resolve.
        return services;
    }

}
