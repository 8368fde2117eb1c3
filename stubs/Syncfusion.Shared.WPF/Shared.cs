// Stand-in for Syncfusion.Shared.WPF (not served by any registry here): plain WPF tile view controls carrying
// the properties and events the suite uses.
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Shared
{
    public enum TileViewItemState { Normal, Maximized, Minimized, Hidden }
    public enum MinimizedItemsOrientation { Left, Top, Right, Bottom }

    public class TileViewCancelEventArgs : RoutedEventArgs
    {
        public TileViewCancelEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
        public bool Cancel { get; set; }
    }

    public delegate void TileViewCancelEventHandler(object sender, TileViewCancelEventArgs args);

    public class TileViewControl : ItemsControl
    {
        public static readonly DependencyProperty MinimizedItemsOrientationProperty = DependencyProperty.Register(nameof(MinimizedItemsOrientation),
            typeof(MinimizedItemsOrientation), typeof(TileViewControl), new PropertyMetadata(MinimizedItemsOrientation.Right));

        public MinimizedItemsOrientation MinimizedItemsOrientation
        {
            get => (MinimizedItemsOrientation)GetValue(MinimizedItemsOrientationProperty);
            set => SetValue(MinimizedItemsOrientationProperty, value);
        }

        protected override DependencyObject GetContainerForItemOverride() => new TileViewItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is TileViewItem;
    }

    /// <summary>Raises StateChanging before a state change; a cancelled change keeps the old state.</summary>
    public class TileViewItem : HeaderedContentControl
    {
        public static readonly DependencyProperty TileViewItemStateProperty = DependencyProperty.Register(nameof(TileViewItemState),
            typeof(TileViewItemState), typeof(TileViewItem), new PropertyMetadata(TileViewItemState.Normal, null, CoerceState));

        public static readonly RoutedEvent StateChangingEvent = EventManager.RegisterRoutedEvent(nameof(StateChanging), RoutingStrategy.Bubble,
            typeof(TileViewCancelEventHandler), typeof(TileViewItem));

        /// <summary>
        /// Setting the state only stores it after StateChanging, and no tile is resized or moved,
        /// unlike Syncfusion's TileViewControl, which lays its items out by their states.
        /// </summary>
        public TileViewItemState TileViewItemState
        {
            get => (TileViewItemState)GetValue(TileViewItemStateProperty);
            set => SetValue(TileViewItemStateProperty, value);
        }

        public event TileViewCancelEventHandler StateChanging
        {
            add => AddHandler(StateChangingEvent, value);
            remove => RemoveHandler(StateChangingEvent, value);
        }

        private static object CoerceState(DependencyObject d, object value)
        {
            var item = (TileViewItem)d;
            if (Equals(value, item.TileViewItemState))
                return value;
            var args = new TileViewCancelEventArgs(StateChangingEvent, item);
            item.RaiseEvent(args);
            return args.Cancel ? item.TileViewItemState : value;
        }
    }
}
