using Acr.UserDialogs;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
#if ANDROID
using DrariTec.Droid;
#endif
using DrariTec.Helpers;
using DrariTec.Utilities;
using DrariTec.ViewModels;
using DrariTec.Views;
using Syncfusion.Licensing;

namespace DrariTec.Maui;

public partial class App : Application
{
    private static NavigationPage s_navPage = null;
    private LocalizerMobile _localizer;

    public static LocalizerMobile Localizer => (Application.Current as App)?._localizer;

    public static bool HapticFeedbackEnabled = true;
    public static DateTime BeginLaunchTime;

    public App()
    {
        // The static page is null only until the first window is created, so a later App instance
        // skips licensing, resource setup and localizer lookup.
        if (s_navPage == null)
        {

            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            ResourceMgr.MobileInitResource();

            // Only iOS keeps the existing IsSolvavex value; every other platform forces it off.
            if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS)
                MauiProgram.IsSolvavex = false;

            _localizer = Ioc.Default.GetService<LocalizerMobile>();

            InitializeComponent();

        }
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        // The navigation service must be initialized with the page before the main view model is
        // initialized, since that may navigate.
        var mainViewModel = new MainPageViewModel(Ioc.Default);

        IUserDialogs dialogs = Ioc.Default.GetService<IUserDialogs>();

        NavigationService nav = Ioc.Default.GetService<INavigationService>() as NavigationService;

        s_navPage = new NavigationPage(new MainPage(mainViewModel, dialogs));

        DialogViewService.InitializeDialogs();
        nav.Initialize(s_navPage);

        mainViewModel.Initialize();

        MainPage = s_navPage;

        return base.CreateWindow(activationState);
    }

    protected override void OnStart()
    {
        base.OnStart();
    }

    protected override void OnSleep()
    {
        Console.WriteLine("******Went to sleep!!!!!");

        // Subscribers receive "Sleep" and "Resume" as plain string payloads through the weak
        // messenger.
        WeakReferenceMessenger.Default.Send(new MessagePayload("Sleep"));

        // Accepted certificates are cleared on sleep, so servers must be accepted again after
        // resume.
#if ANDROID
        HttpClientFactoryAndroid.ClearAcceptedCertificates();
#endif
        base.OnSleep();
    }
    protected override void OnResume()
    {
        Console.WriteLine("******Resumed!!!!!!!!");

        WeakReferenceMessenger.Default.Send(new MessagePayload("Resume"));
        base.OnResume();
    }
}
