/*
 * Declares a Shell subclass whose constructor only loads its XAML-defined content.
 */
using DrariTec.Views;

namespace DrariTec.Maui;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
