/*
 * Hosts the SoundAdvisor web content for one 831C meter in a hybrid web view, with a second view
 * set up the same way for PDF printing. The constructor points both views at the device's
 * Location, filling in a default when it is null. It injects the view model and a PDF bridge into
 * the first view's JavaScript and builds the title from the nickname and the location. Messenger
 * payloads then drive the page: FinishLogin re-points the view for this device, Resume asks to
 * close the tab when the meter is offline, and CloseBrowsers drops the browser and the user info.
 * When the view gets its handler, that handler takes the meter connection's HTTP client.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.HybridWebView;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.Maui.Utilities;
using Microsoft.Maui.Controls.Xaml;
using Newtonsoft.Json.Linq;

namespace DrariTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SoundAdvisorPage : ContentPage
    {
        /// <summary>
        /// Incoming messages are compared against this instance by reference.
        /// </summary>
        private M831CMeterViewModel _device;
        
        private PDFBridge _pdfBridge;
        
        public SoundAdvisorPage(M831CMeterViewModel device)
        {
            InitializeComponent();
            _device = device;
            // The default is stored on the view model itself, so later readers of Location, such
            // as FinishLogin, see it too.
            if (device.Location == null)
                device.Location = "SoundAdvisor/Maximus.html?meter&831C&atlas=true";

            SoundAdvisorBrowser.HybridAssetRoot = "Resources";
            SoundAdvisorBrowser.MainFile = device.Location;
            SoundAdvisorBrowser.StartPath = device.Location;
            // Built as host and port joined by a colon, taken from the meter's connection.
            SoundAdvisorBrowser.AppHostAddress = $"{device.Model.Connection.Host}:{device.Model.Connection.Port}";

            PdfPrintBrowser.HybridAssetRoot = "Resources";
            PdfPrintBrowser.MainFile = device.Location;
            PdfPrintBrowser.StartPath = device.Location;
            PdfPrintBrowser.AppHostAddress = $"{device.Model.Connection.Host}:{device.Model.Connection.Port}";

            Padding = new Thickness(0, 0, 0, 0);
            SoundAdvisorBrowser.InjectObjectIntoJavascript("meterVm", device);

            var persistMgr = Ioc.Default.GetService<IPersistenceManager>();
            _pdfBridge = new MobilePDFBridge(persistMgr);
            SoundAdvisorBrowser.InjectObjectIntoJavascript("pdfBridge", _pdfBridge);
            // One bridge object is exposed to the page under two names.
            SoundAdvisorBrowser.InjectObjectIntoJavascript("audCalBridge", _pdfBridge);

            Title = device.Nickname;
            // A location containing "Awesome" adds the live view label and one containing
            // "Cochlea" adds the AudCal label; any other location leaves the nickname alone.
            if (device.Location.Contains("Awesome"))
                Title += " " + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_Live_View;
            else if (device.Location.Contains("Cochlea"))
                Title += " " + BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AudCal_View;
            
            //Needed for Live View Files
            WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
        }

        private void ProcessMessage(object obj, MessagePayload notificationMessage)
        {
            switch (notificationMessage.Notification)
            {
                case "FinishLogin":
                {
                    // Acts only for a payload carrying this page's own device.
                    if (notificationMessage.MessageObj is M831CMeterViewModel device && device == _device)
                    {
                        var location = device.Location;
                        //Reinitialize Browser
                        if (SoundAdvisorBrowser != null)
                        {
                            // Points the browser at the location the device holds once login has
                            // finished.
                            SoundAdvisorBrowser.MainFile = location;
                            SoundAdvisorBrowser.StartPath = location;
                        }
                        else
                            Console.WriteLine(
                                $"{DateTime.Now}  SoundAdvisorPage.xaml.cs; ProcessMessage(); Tried to finish login but browser is null!!");
                    }
                    break;
                }
                case "Resume":
                {
                    // Only an offline meter causes a CloseMeterTab request on resume.
                    if (!_device.IsOnline)
                    {
                        Console.WriteLine($"{DateTime.Now}  SoundAdvisorPage.xaml.cs; ProcessMessage(); Resume on SoundAdvisorPage");
                        WeakReferenceMessenger.Default.Send(new MessagePayload("CloseMeterTab", _device));
                    }
                    break;
                }
                case "CloseBrowsers":
                {
                    // With the browser null, a later FinishLogin only logs, and the handler-change
                    // handler does nothing.
                    SoundAdvisorBrowser = null;
                    _device.UserInfo = null;
                    break;
                }
            }
        }
        
        private void SoundAdvisorBrowser_HandlerChanged(object sender, EventArgs e)
        {
            // Only a HybridWebViewHandler takes the client, and a missing connection leaves its
            // client unchanged.
            if (SoundAdvisorBrowser?.Handler is HybridWebViewHandler viewHandler)
            {
                var connection = _device?.Model?.Connection;
                if (connection != null)
                    viewHandler.HttpClient = connection.Client;
            }
        }
    }
}
