/*
 * Code-behind for a WPF user control; the constructor only loads its XAML layout.
 */
namespace BrireTo.SelmeVex.G4.Views {

    /// <summary>
    /// ImportView
    /// </summary>
    public partial class ImportView : global::System.Windows.Controls.UserControl {

        public ImportView() {
            InitializeComponent();
        }
    }
}
