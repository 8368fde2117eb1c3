/*
 * Hosts the audit database import, whose view model is built from services taken from the Ioc
 * container and given a close action so it can close this window itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Versioning;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Win32;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// ImportAuditDbDlg.xaml
    /// </summary>
    /// 
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class ImportAuditDbDlg : Window
    {
        public ImportAuditDbDlg()
        {
            InitializeComponent();

            // Set the data context to the ImportAuditDbDlgViewModel
            this.DataContext = new ImportAuditDbDlgViewModel(Ioc.Default.GetService<CommandLineApp>(), Ioc.Default.GetService<IDispatcherHelper>());
            (this.DataContext as ImportAuditDbDlgViewModel).CloseAction = () => this.Close();
        }
    }   
}
