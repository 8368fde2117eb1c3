/*
 * Code-behind for a user control that only loads its XAML layout.
 */
#pragma warning disable CS8618
using System.Windows.Controls;



namespace BrireTo.SelmeVex.G4.Views
{
    public partial class CalHistoryGraphView : UserControl
    {
        public CalHistoryGraphView()
        {
            InitializeComponent();
        }
    }
}
