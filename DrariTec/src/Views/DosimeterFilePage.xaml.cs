/*
 * Shows a stored meter file inside an embedded hybrid web view. It loads a local HTML page keyed
 * by the record's model, then injects .NET objects the page script calls by name: theme, room
 * data, the file view model, an audio player, a PDF bridge, a layout view model and a time-history
 * helper. Size changes re-run layout and show the navigation bar in portrait.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.Maui.Utilities;
using DrariTec.Utilities;
using CommunityToolkit.Mvvm.Messaging;

namespace DrariTec.Views;

public partial class DosimeterFilePage : ContentPage
{
    SpartanFileViewModel _fileVm;
    private PDFBridge _pdfBridge;
    private MobileAudioPlayerBridge _mobilePlayer;
    private string FileName;
    private IPersistenceManager _persistenceManager;
    private double _width;
    private double _height;
    private TimeHistoryHelper _thHelper;
    private ChartDataInteropMobile _chartData;

    public DosimeterFilePage(SpartanFileViewModel fileVm)
    {
        InitializeComponent();
        _fileVm = fileVm;
        _persistenceManager = Ioc.Default.GetService<IPersistenceManager>();
        // The model value is cast to MeterType to get its display text; when no model is returned,
        // no title prefix is set before the serial number and file name are added.
        var model = _fileVm?.GetModel();
        if (model != null)
            Title = ((MeterType)model).GetDisplayString();

        if (_fileVm != null && _fileVm.GetModel() == 9)
            Title = Title + "  " + fileVm.SerialNumber + "-" + fileVm.FileName;
        else
            Title = Title + "  " + fileVm.SerialNumber + "-" + fileVm.FileName;

        FileName = fileVm.FileName;
        // MainFile and StartPath name the same page, with the record's model passed as the meter
        // query parameter so the script can choose its layout.
        hybridWebView.HybridAssetRoot = "Resources";
        hybridWebView.MainFile = $"Spartan/fileView.html?meter={fileVm.Record.Model}";
        hybridWebView.StartPath = $"Spartan/fileView.html?meter={fileVm.Record.Model}";
        Padding = new Thickness(0, 0, 0, 0);
        Content = hybridWebView;
        // Each injected name is the identifier the page script uses, so renaming one here breaks
        // the matching script calls.
        hybridWebView.InjectObjectIntoJavascript("themeManager", new ThemeManager(_persistenceManager));

        // The rooms object is injected only when the record has room acoustics, so the script must
        // cope with it being absent.
        if (_fileVm.Record.IsRoomAcousticsAvailable())
            hybridWebView.InjectObjectIntoJavascript("rooms", new RoomsFileData(_fileVm.Record));

        hybridWebView.InjectObjectIntoJavascript("file", _fileVm);
        _mobilePlayer = new MobileAudioPlayerBridge(_fileVm);
        hybridWebView.InjectObjectIntoJavascript("playerBridge", _mobilePlayer);

        _pdfBridge = new MobilePDFBridge(_persistenceManager);
        FileLayoutViewModel viewModel = new FileLayoutViewModel(_fileVm);
        hybridWebView.InjectObjectIntoJavascript("pdfBridge", _pdfBridge);
        hybridWebView.InjectObjectIntoJavascript("Bridge", viewModel);

        // The chart interop keeps the web view so the time-history helper built on it can push
        // chart data to the page; the helper is injected only after its chart target exists.
        _chartData = new ChartDataInteropMobile(hybridWebView, 50000);
        _thHelper = new TimeHistoryHelper(_fileVm.Record, _chartData);

        hybridWebView.InjectObjectIntoJavascript("thHelper", _thHelper);
    }

    #region NavigationControls

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // OnSizeAllocated can fire repeatedly with the same size, so layout work runs only when
        // width or height actually changes.
        if (_width != width || _height != height)
        {
            _width = width;
            _height = height;
            // The platform orientation service is resolved per call; portrait turns the navigation
            // bar on, and other orientations leave it as it was.
            DrariTec.Utilities.DeviceOrientations _orientation = DependencyService.Get<IDeviceOrientation>().GetOrientation();
            if (_orientation == DrariTec.Utilities.DeviceOrientations.Portrait)
            {
                NavigationPage.SetHasNavigationBar(this, true);
            }
            else
            {
            }

            ForceLayout();
        }
    }

    #endregion
}
