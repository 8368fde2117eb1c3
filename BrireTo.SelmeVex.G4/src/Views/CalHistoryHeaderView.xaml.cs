/*
 * Loads a header control's XAML layout and checks the ShowOne option whenever the mouse is
 * released over a combo box.
 */
#pragma warning disable CS8618

using System.Windows.Controls;
using System.Windows.Input;




namespace BrireTo.SelmeVex.G4.Views;

public partial class CalHistoryHeaderView : UserControl
{
    public CalHistoryHeaderView()
    {
        InitializeComponent();
    }

    private void ComboBox_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ShowOne.IsChecked = true;
    }
}
