/*
 * Collects a hosts file, model, port, password and append flag for a host-name import and returns
 * them in Results, which stays null on cancel or if the window is closed without OK.
 */
using System;
using System.Windows;


namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class ImportHostNames : Window
    {
        public Tuple<string, string, int, string, bool> Results;

        public ImportHostNames()
        {
            InitializeComponent();
        }

        private void ImportHostsFileButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.FileName = "Hosts.txt";
            fileDialog.DefaultExt = ".txt";
            fileDialog.Filter = "Hosts File (.txt)|*.txt";
            Boolean? result = fileDialog.ShowDialog();
            // ShowDialog yields false when the picker is cancelled, which keeps any earlier file
            // name.
            if (result.Value == true)
            {
                ImportHostsFileName.Text = fileDialog.FileName;
            }

            if (!string.IsNullOrEmpty(ImportHostsFileName.Text))
                ImportHostsButtonOk.IsEnabled = true;
        }

        private void ImportHostsButtonOk_Click(object sender, RoutedEventArgs e)
        {
            int port = 0;
            // An empty or non-numeric port becomes 0.
            int.TryParse(ImportHostsPort.Text, out port);
            Results = new Tuple<string, string, int, string, bool>(ImportHostsFileName.Text, ImportHostsModel.Text, port, ImportHostsPassword.Text, ImportHostsAppendChkBx.IsChecked.Value);
            this.Close();
        }

        private void ImportHostsButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Results = null;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The box ends checked, so append is the default; the false step makes the final set a
            // real change that raises Checked.
            ImportHostsAppendChkBx.IsChecked = false;
            ImportHostsAppendChkBx.IsChecked = true;
        }
    }
}
