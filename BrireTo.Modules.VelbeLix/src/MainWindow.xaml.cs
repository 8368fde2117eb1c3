/*
 * A window whose constructor only loads its markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.Modules.VelbeLix
{
   public partial class MainWindow : Window
   {
      public MainWindow()
      {
         InitializeComponent();
      }
   }
}
