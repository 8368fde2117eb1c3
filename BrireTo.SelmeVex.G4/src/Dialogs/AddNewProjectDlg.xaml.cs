/*
 * Asks for a project name bound through the window itself as data context; OK sets DialogResult
 * true, which closes a dialog shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class AddNewProjectDlg : Window
    {
        public string ProjectName { get; set; }

        public AddNewProjectDlg()
        {
            this.InitializeComponent();
            this.DataContext = this;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
