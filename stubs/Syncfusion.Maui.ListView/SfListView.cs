// Stand-in for Syncfusion.Maui.ListView, which no registry here serves: SfListView shows its items through a
// CollectionView underneath and reports a selected item as tapped; swiping and dragging do nothing.
using System.Collections;
using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.ListView;

public enum DragStartMode { None, OnHold, OnDragIndicator }

public enum AutoFitMode { None, Height, DynamicHeight }

public enum DragAction { Start, Dragging, Drop }

public class ItemTappedEventArgs : EventArgs
{
    public object? DataItem { get; init; }
}

public class ItemDoubleTappedEventArgs : EventArgs
{
    public object? DataItem { get; init; }
}

public class ItemDraggingEventArgs : EventArgs
{
    public object? DataItem { get; init; }
    public DragAction Action { get; init; }
    public int OldIndex { get; init; }
    public int NewIndex { get; init; }
}

public class SwipeStartingEventArgs : EventArgs
{
    public object? DataItem { get; init; }
    public int Index { get; init; }
    public bool Cancel { get; set; }
}

public class SwipeEndedEventArgs : EventArgs
{
    public object? DataItem { get; init; }
    public int Index { get; init; }
}

public class SwipingEventArgs : EventArgs
{
    public object? DataItem { get; init; }
    public int Index { get; init; }
    public double Offset { get; init; }
    public bool Handled { get; set; }
}

public class DragDropController
{
    public bool UpdateSource { get; set; } = true;
}

public class SfListView : ContentView
{
    readonly CollectionView _items = new() { SelectionMode = SelectionMode.Single };

    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
        nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView),
        propertyChanged: (b, o, n) => ((SfListView)b)._items.ItemsSource = (IEnumerable)n);

    public SfListView()
    {
        Content = _items;
        _items.SelectionChanged += (s, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is { } item)
            {
                ItemTapped?.Invoke(this, new ItemTappedEventArgs { DataItem = item });
                _items.SelectedItem = null;
            }
        };
    }

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate ItemTemplate
    {
        get => _items.ItemTemplate;
        set => _items.ItemTemplate = value;
    }

    public DragStartMode DragStartMode { get; set; }
    public AutoFitMode AutoFitMode { get; set; }
    public bool AllowSwiping { get; set; }
    public DataTemplate? StartSwipeTemplate { get; set; }
    public DataTemplate? EndSwipeTemplate { get; set; }
    public DragDropController DragDropController { get; } = new();

    public event EventHandler<ItemTappedEventArgs>? ItemTapped;
    public event EventHandler<ItemDoubleTappedEventArgs>? ItemDoubleTapped;
    public event EventHandler<ItemDraggingEventArgs>? ItemDragging;
    public event EventHandler<SwipeStartingEventArgs>? SwipeStarting;
    public event EventHandler<SwipeEndedEventArgs>? SwipeEnded;
    public event EventHandler<SwipingEventArgs>? Swiping;

    public void ResetSwipeItem(bool animate = false)
    {
    }
}
