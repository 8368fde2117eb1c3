// Stand-in for Syncfusion.SfTreeView.WPF (not served by any registry here): a plain items control with the
// properties the suite sets; it lists the top-level items only.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeView")]

namespace Syncfusion.UI.Xaml.TreeView
{
    public class SfTreeView : ItemsControl
    {
        public static readonly DependencyProperty ChildPropertyNameProperty = DependencyProperty.Register(nameof(ChildPropertyName),
            typeof(string), typeof(SfTreeView), new PropertyMetadata(null));

        public string ChildPropertyName
        {
            get => (string)GetValue(ChildPropertyNameProperty);
            set => SetValue(ChildPropertyNameProperty, value);
        }
    }
}
