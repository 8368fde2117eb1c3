// Stand-in for Syncfusion.Tools.WPF (not served by any registry here): plain WPF tab controls carrying the
// properties and events the suite binds to; they draw as ordinary tabs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]

namespace Syncfusion.Windows.Tools.Controls
{
    public enum TabItemLayoutType { Normal, SingleLine, MultiLine }
    public enum CloseButtonType { Common, Individual, Both, Hide, IndividualOnMouseOver, Extended }

    public class CancelingRoutedEventArgs : RoutedEventArgs
    {
        public CancelingRoutedEventArgs() { }
        public CancelingRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
        public bool Cancel { get; set; }
    }

    public delegate void CancelingRoutedEventHandler(object sender, CancelingRoutedEventArgs e);

    public class TabControlExtDragEventArgs : RoutedEventArgs
    {
        public TabControlExtDragEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }

    public delegate void TabControlExtDragEventHandler(object sender, TabControlExtDragEventArgs e);

    public class TabControlExt : TabControl
    {
        public static readonly DependencyProperty TabItemLayoutProperty = DependencyProperty.Register(nameof(TabItemLayout),
            typeof(TabItemLayoutType), typeof(TabControlExt), new PropertyMetadata(TabItemLayoutType.Normal));
        public static readonly DependencyProperty CloseButtonTypeProperty = DependencyProperty.Register(nameof(CloseButtonType),
            typeof(CloseButtonType), typeof(TabControlExt), new PropertyMetadata(CloseButtonType.Common));

        public static readonly RoutedEvent TabClosingEvent = EventManager.RegisterRoutedEvent(nameof(TabClosing), RoutingStrategy.Bubble,
            typeof(CancelingRoutedEventHandler), typeof(TabControlExt));
        public static readonly RoutedEvent DragStartEvent = EventManager.RegisterRoutedEvent(nameof(DragStart), RoutingStrategy.Bubble,
            typeof(TabControlExtDragEventHandler), typeof(TabControlExt));

        public TabItemLayoutType TabItemLayout
        {
            get => (TabItemLayoutType)GetValue(TabItemLayoutProperty);
            set => SetValue(TabItemLayoutProperty, value);
        }

        public CloseButtonType CloseButtonType
        {
            get => (CloseButtonType)GetValue(CloseButtonTypeProperty);
            set => SetValue(CloseButtonTypeProperty, value);
        }

        public event CancelingRoutedEventHandler TabClosing
        {
            add => AddHandler(TabClosingEvent, value);
            remove => RemoveHandler(TabClosingEvent, value);
        }

        public event TabControlExtDragEventHandler DragStart
        {
            add => AddHandler(DragStartEvent, value);
            remove => RemoveHandler(DragStartEvent, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new TabItemExt();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is TabItemExt;
    }

    public class TabItemExt : TabItem { }

    /// <summary>The panel of a TabControlExt's template that lays out the tab headers.</summary>
    public class TabPanelAdv : Control { }
}
