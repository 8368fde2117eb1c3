using System.Windows;
using System.Windows.Media;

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

    /// <summary>
    /// Depth-first search of the visual tree below parent for a child of type T; with a name, only a
    /// FrameworkElement of that name matches. Returns null if none is found.
    /// </summary>
    public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        if (parent == null)
            return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && (string.IsNullOrEmpty(childName) || (child is FrameworkElement fe && fe.Name == childName)))
                return typed;
            var found = FindChild<T>(child, childName);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Walks up the visual tree from child until a parent of type T is found; null if there is none.
    /// </summary>
    public static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = child == null ? null : VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not T)
            parent = VisualTreeHelper.GetParent(parent);
        return parent as T;
    }
}
