/*
 * Hosts an embedded browser whose data context is MainWindowViewModel's static AudCalManager. Two
 * services from the Ioc container are handed to the page's scripts.
 */
#pragma warning disable CS8618
using System.Runtime.Versioning;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Interface;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.LorvaDex.Interface;



namespace BrireTo.SelmeVex.G4.Views
{
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class AudCalView : UserControl
    {
        public AudCalView()
        {
            InitializeComponent();


            DataContext = MainWindowViewModel.AudCalManager;

            // Switched on ahead of the two injections below.
            AudCalBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;

            // Injects the Value of the collection entry keyed "audCalReportDir", not the entry
            // itself.
            AudCalBrowser.Bridge.InjectObjectIntoJavascript("pdfBridge", Ioc.Default.GetService<IPdfBridgeCollection>()["audCalReportDir"].Value);

            AudCalBrowser.Bridge.InjectObjectIntoJavascript("xlsxBridge", Ioc.Default.GetService<IXlsxBridge>());
        }


    }
}
