using System.Windows;

namespace BrireTo.Modules.VelbeLix;

/// <summary>
/// Not partial, so no XAML-generated part can add startup or resources here.
/// </summary>
public class App : Application
{
    public App() { }
}
