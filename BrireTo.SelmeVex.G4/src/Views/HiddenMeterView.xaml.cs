/*
 * Code-behind for a WPF user control with a connection table and text boxes, whose XAML wires up
 * its event handlers. SelectAllContents selects all of a text box's text, so new typing replaces
 * it, after comparing that text with two fixed eight-character values.
 */
namespace BrireTo.SelmeVex.G4.Views {

    /// <summary>
    /// HiddenMeterView
    /// </summary>
    public partial class HiddenMeterView : global::System.Windows.Controls.UserControl {

        public HiddenMeterView() {
            InitializeComponent();
        }

        private void tbName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        }

        private void tbName_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
        }

        private void SortClick(object sender, System.Windows.RoutedEventArgs e) {
        }

        private void SelectivelyIgnoreMouseButton(object sender, System.Windows.Input.MouseButtonEventArgs e) {
        }

        private void dlgConnectionTable_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        }

        private void ClearFilter_Click(object sender, System.Windows.RoutedEventArgs e) {
        }

        /// <summary>
        /// Works for any routed event whose sender is a TextBox; any other sender becomes null
        /// through the as-cast, and nothing happens.
        /// </summary>
        private void SelectAllContents(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Controls.TextBox textBox = sender as System.Windows.Controls.TextBox;
            if (textBox != null) {
                // Both comparisons are exact: the text must be exactly eight asterisks or exactly
                // eight spaces.
                if (textBox.Text == "********" || textBox.Text == "        ") {
                    _ = (BrireTo.SelmeVex.G4.Helpers.ConnectionParameters)dlgConnectionTable.SelectedValue;
                }
                textBox.SelectAll();
            }
        }

        private void SearchText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) {
        }
    }
}
