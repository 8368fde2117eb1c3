/*
 * Collects user, location, job and note text plus an optional limit-line setting for a download,
 * exposing them as properties that the caller reads once the dialog returns true.
 */
using System.Windows;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for DownloadInfoDialog.xaml
    /// </summary>
    public partial class DownloadInfoDialog : Window
    {
        public string UserString { get; set; }
        public string LocationString { get; set; }
        public string JobString { get; set; }
        public string NoteString { get; set; }

        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }

        /// <summary>
        /// selectedUnits becomes the unit label beside the limit value; showLimitLineChkBx decides
        /// whether the limit-line panel is visible or collapsed.
        /// </summary>
        public DownloadInfoDialog(string selectedUnits, bool showLimitLineChkBx = false)
        {
            InitializeComponent();

            UserString = "";
            LocationString = "";
            JobString = "";
            NoteString = "";

            DisplayLimitLine = false;
            LimitLineValue = 0;

            if (showLimitLineChkBx)   
                LimitLinePanel.Visibility = Visibility.Visible;
            else
                LimitLinePanel.Visibility = Visibility.Collapsed;

            tbLimitLineUnits.Content = selectedUnits;
        }

        void Okay_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;

            UserString = tbUser.Text;
            LocationString = tbLocation.Text;
            JobString = tbJobDescription.Text;
            NoteString = tbNote.Text;

            // An indeterminate (null) checkbox state counts as unchecked.
            DisplayLimitLine = cbDisplayLimitLine.IsChecked.HasValue ? cbDisplayLimitLine.IsChecked.Value : false;
            double result = 0;
            // TryParse uses the current culture and leaves result at 0 on failure, so "12.5" gives
            // 12.5 while "abc" or an empty box gives 0.
            double.TryParse(tbLimitLineValue.Text, out result);
            LimitLineValue = result;
        }

        void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
