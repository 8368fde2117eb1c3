/*
 * Code-behind for a WPF user control; the constructor only loads its XAML-defined layout.
 */
namespace BrireTo.SelmeVex.G4.Views {

    /// <summary>
    /// HelpManagerView
    /// </summary>
    public partial class HelpManagerView : global::System.Windows.Controls.UserControl {

        public HelpManagerView() {
            InitializeComponent();
        }
    }
}
