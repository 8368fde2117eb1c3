/*
 * Shows the about window: the constructor fills the version and build-date text from
 * BuildConstants and takes the title from a resource string, and the OK button closes it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class AboutDlg : Window
    {
        public AboutDlg()
        {
            this.InitializeComponent();
            this.tbVersioning.Text = "Assembly:  " + BuildConstants.BuildVersion;
            this.tbDate.Text = BuildConstants.BuildDate;
            this.Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_about;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
