// Stand-in for Syncfusion.Shared.WPF (not served by any registry here): the visual-tree search the suite
// calls, walking the tree depth-first for the first element of the given type.
using System;
using System.Windows;
using System.Windows.Media;

namespace Syncfusion.Windows.Shared
{
    public static class VisualUtils
    {
        public static Visual FindDescendant(Visual element, Type type)
        {
            if (element == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                if (VisualTreeHelper.GetChild(element, i) is not Visual child) continue;
                if (type.IsInstanceOfType(child)) return child;
                if (FindDescendant(child, type) is Visual found) return found;
            }
            return null;
        }
    }
}
