using System.Windows;

namespace BrireTo.SelmeVex.GalviLia.Utilities;

public class VisualTreeFindChild
{
    /// <summary>
    /// Walks up logical parents, or templated parents where there is no logical parent, until a
    /// Window is found. Returns null if none is found or control is null.
    /// </summary>
    public static Window FindParentWindow(FrameworkElement control)
    {
        if (control == null)
            return null;
        while (true)
        {
            if (control == null || control is Window)
                break;
            control = control.Parent as FrameworkElement ?? control.TemplatedParent as FrameworkElement;
        }
        return control as Window;
    }
}
