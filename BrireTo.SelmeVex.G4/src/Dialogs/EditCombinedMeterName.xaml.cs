/*
 * Lets the user edit a combined meter name prefilled from two names, and closes with a true result
 * on OK.
 */
using System.Windows;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>    
    /// Interaction logic for EditCombinedMeterName.xaml     
    /// </summary>    
    public partial class EditCombinedMeterName : Window
    {
        public EditCombinedMeterName(string name1, string name2)
        {
            InitializeComponent();

            // For example, "North" and "Pump" prefill "North Pump".
            CombinedMeterName.Text = name1 + " " + name2;
        }

        private void OkayButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
