/*
 * Modal window that edits a note through NoteText, which reads and writes the text box directly.
 * Each button sets DialogResult, which in WPF also closes a modal window.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.VelmeRa.Dialogs
{
    /// <summary>
    /// Interaction logic for PlotAnnotationDlg.xaml
    /// </summary>
    public partial class PlotAnnotationDlg : Window
    {
		public PlotAnnotationDlg()
		{
			InitializeComponent();
		}

	    public string NoteText
	    {
		    get { return NoteTextBox.Text;  }
		    set { NoteTextBox.Text = value; }
	    }

	    private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
