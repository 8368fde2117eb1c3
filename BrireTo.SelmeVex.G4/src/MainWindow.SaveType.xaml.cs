/*
 * Declares a private two-value enum nested in MainWindow that tells saving apart from exporting.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4
{
  public partial class MainWindow : Window
  {
    private enum SaveType
    {
      Save,
      Export
    }
  }
}
