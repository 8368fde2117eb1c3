/*
 * Lays out, hit-tests and tears down the item views of a toolbar, and turns raw pointer and
 * long-press input into item-level events, selection and tooltips. Items in the toolbar's
 * ToolbarItems are split by Alignment into leading, center and trailing collections on the
 * toolbar, and their views become children of this layout. MeasureContent sums the visible
 * children along the orientation axis, adding padding and spacing. ArrangeContent either stacks
 * ToolbarItems in sequence or, when leading or trailing items exist and fit, pins them to the two
 * edges and centers the center group between them, mirroring positions itself when IsRTL is set.
 * AddRemoveChildren moves views that do not fit into an overflow list. DisposeToolbarLayout
 * disposes every item view while the toolbar reference is still set, and only then calls
 * ClearLayoutChildren to drop the popup, the tooltip and the child list.
 */
namespace Syncfusion.Maui.Toolbar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Syncfusion.Maui.Core;
    using Syncfusion.Maui.Core.Internals;
    using Syncfusion.Maui.Core.Internals.Extensions;
    using Syncfusion.Maui.Popup;
    using Microsoft.Maui.Controls;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using Point = Microsoft.Maui.Graphics.Point;
    using Rect = Microsoft.Maui.Graphics.Rect;
    using Size = Microsoft.Maui.Graphics.Size;

    /// <summary>
    /// Represents a container that holds the layout for the children of the <see cref="SfToolbar"/>.
    /// It is responsible for managing the child views and provides methods and properties for updating and accessing the layout.
    /// It is derived from the <see cref="SfView"/> class.
    /// </summary>
    internal class SfToolbarLayout : SfView, ITouchListener, ILongPressGestureListener
    {
        #region Fields      
        /// <summary>
        /// The Toolbar instance.
        /// </summary>
        private IToolbar? toolbar;

        /// <summary>
        /// The available size of the toolbar.
        /// </summary>
        private Size availableSize;

        /// <summary>
        /// The selected toolbar item.
        /// </summary>
        private SfToolbarItem? selectedToolbarItem;

        /// <summary>
        /// The content size of the toolbar item.
        /// </summary>
        private Size contentSize;

        /// <summary>
        /// The size of the toolbar layout.
        /// </summary>
        private Size toolbarLayoutSize;

        /// <summary>
        /// The popup used to display tooltip content.
        /// </summary>
        private SfPopup? popup;

        /// <summary>
        /// The tooltip displayed when hovering over toolbar item.
        /// </summary>
        private SfTooltip? tooltip;

        /// <summary>
        /// The previous toolbar item.
        /// </summary>
        private SfToolbarItem? previousToolbarItem;

        /// <summary>
        /// The toolbar item that is currently being hovered.
        /// </summary>
        private SfToolbarItem? hoverToolbarItem;

        /// <summary>
        /// The tooltip view displayed when hovering over a toolbar item.
        /// </summary>
        private Label? tooltipView;

        /// <summary>
        /// Indicates whether the toolbar items are laid out from right to left.
        /// </summary>
        internal bool IsRTL;

        /// <summary>
        /// Represents the toolbar item padding.
        /// </summary>
        private double defaultPadding;

        /// <summary>
        /// Indicates whether the pointer is currently pressed on the toolbar item.
        /// </summary>
        private bool isPressed = false;

        /// <summary>
        /// Indicates whether the parent scrollview is scrolling on the toolbar.
        /// </summary>
        private bool isScrolled = false;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SfToolbarLayout"/> class.
        /// </summary>
        /// <param name="toolbar">The toolbar.</param>
        internal SfToolbarLayout(IToolbar toolbar)
        {
            // The toolbar reference is kept for the lifetime of the layout and is nulled only by
            // DisposeToolbarLayout; most methods below return early or skip their work once it is
            // null.
            this.toolbar = toolbar;
            // defaultPadding is read once here. Measuring adds the whole value once along the
            // orientation axis, and arranging splits it, putting half before the first item and
            // half after the last.
            this.defaultPadding = toolbar.DefaultPadding;
            // Registering the layout as its own touch and gesture listener routes pointer events
            // to OnTouch and long presses to OnLongPress; ClearLayoutChildren removes both
            // registrations.
            this.AddTouchListener(this);
            this.AddGestureListener(this);
            // The layout itself stays LeftToRight, and the arrange methods mirror positions
            // themselves from IsRTL. Right-to-left is carried only by IsRTL, which is copied from
            // the toolbar here and refreshed by UpdateRTL.
            this.FlowDirection = FlowDirection.LeftToRight;
            this.IsRTL = toolbar.IsRTL;
            // AddChildren needs the toolbar field already set, because it reads ToolbarItems and
            // writes the leading, center and trailing collections on the toolbar.
            this.AddChildren();
            // The tooltip label, the tooltip and the popup are built in this order because each
            // ToolbarHelper initializer takes the object built by the step before it. UpdatePopup
            // restyles the label and the tooltip again before every show.
            this.tooltipView = ToolbarHelper.InitializeToolTipView(this.tooltipView, toolbar);
            this.tooltip = new SfTooltip();
            this.tooltip = ToolbarHelper.InitializeTooltip(this.tooltip, this.tooltipView, toolbar);
            this.popup = new SfPopup();
            this.popup = ToolbarHelper.InitializePopup(this.popup, this.tooltip, toolbar);
            this.IgnoreSafeArea = true;
            this.DrawingOrder = Core.DrawingOrder.BelowContent;
        }
        #endregion

        #region Override methods
        /// <summary>
        /// Called when a touch event (Touch, Move, Release) occurs.
        /// </summary>
        /// <param name="e"><see cref="Core.Internals.PointerEventArgs"/>.</param>
        void ITouchListener.OnTouch(Core.Internals.PointerEventArgs e)
        {
            // Every pointer event is hit-tested against the arranged bounds of the visible toolbar
            // items; a separator or empty space gives null.
            var selectedItem = this.GetSelectedToolbarItem(e.TouchPoint);
            ToolbarItemPointerActions args = e.Action;
            var view = ToolbarHelper.GetView(selectedItem);

            // A disabled item swallows the event: any tooltip is hidden, hover tracking is reset,
            // and the touch event is raised with a null item and the raw action. None of the
            // Entered, Pressed or click logic below runs for it.
            if (view != null && !view.IsEnabled)
            {
                this.UpdatePopup(null);
                this.hoverToolbarItem = null;
                toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
                return;
            }

            // Any Moved action sets isScrolled, and only a Cancelled action clears it. While it is
            // set, the Cancelled branch below raises no click, so a drag that passes over an item
            // does not count as a tap.
            if (e.Action == PointerActions.Moved)
            {
                this.isScrolled = true;
            }

            // hoverToolbarItem turns the raw stream into Entered and Exited. The first event over
            // an item raises Entered with that item, and the first event with no item under the
            // pointer raises Exited for the remembered item and forgets it. Moving straight from
            // one item onto another keeps the first item as hoverToolbarItem until the pointer
            // leaves all items.
            if (this.hoverToolbarItem == null && selectedItem != null)
            {
                this.hoverToolbarItem = selectedItem;
                args = ToolbarItemPointerActions.Entered;
                toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
            }
            else if (this.hoverToolbarItem != null && selectedItem == null)
            {
                args = ToolbarItemPointerActions.Exited;
                toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
                this.hoverToolbarItem = null;
            }
            else if (selectedItem != null && this.hoverToolbarItem != null)
            {
                // While an item is hovered, Released and Cancelled are both reported as Released,
                // and Pressed and Moved are passed through with the item. Entered replaces
                // whatever action arrived first, so a press that lands on an item with no prior
                // hover is reported as Entered, not Pressed.
                if (e.Action == PointerActions.Released || e.Action == PointerActions.Cancelled)
                {
                    args = ToolbarItemPointerActions.Released;
                    toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
                }
                else if (e.Action == PointerActions.Pressed)
                {
                    args = ToolbarItemPointerActions.Pressed;
                    toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
                }
                else if (e.Action == PointerActions.Moved)
                {
                    args = ToolbarItemPointerActions.Moved;
                    toolbar?.InvokeTouchEvent(this.hoverToolbarItem, args);
                }
            }

            // isPressed is set on every press, even one outside any item, and is cleared only
            // after a click has been raised.
            if (e.Action == PointerActions.Pressed)
            {
                this.isPressed = true;
            }

            // The click is raised on the Cancelled action, and only when a press was seen and no
            // Moved action followed it; the item passed is the one found by this event's hit test.
            // Either way, a Cancelled action ends the gesture: the scroll flag is cleared, the
            // tooltip is hidden and hover tracking restarts.
            if (e.Action == PointerActions.Cancelled)
            {
                if (this.isPressed && !this.isScrolled)
                {
                    this.OnToolbarItemClicked(selectedItem!);
                    this.isPressed = false;
                }

                this.isScrolled = false;
                this.UpdatePopup(null);
                this.hoverToolbarItem = null;
            }
        }

        /// <summary>
        /// Called when the long press event occurs.
        /// </summary>
        /// <param name="e"><see cref="Core.Internals.LongPressEventArgs"/>.</param>
        void ILongPressGestureListener.OnLongPress(LongPressEventArgs e)
        {
            // Only the state in which IsLongPressInBeganState returns true is handled, so later
            // states of the same long press neither raise the event again nor show the tooltip
            // again.
            if (!this.IsLongPressInBeganState())
            {
                return;
            }

            var selectedItem = this.GetSelectedToolbarItem(e.TouchPoint);
            var view = ToolbarHelper.GetView(selectedItem);

            // A disabled item under the pointer gets neither the long-press event nor a tooltip.
            if (view != null && !view.IsEnabled)
            {
                return;
            }

            // The long-press event is raised only for an item that has a user view or a generated
            // default view. The tooltip is then requested through UpdatePopup, which does nothing
            // for an item without a DefaultView or for the item whose tooltip is already showing.
            if (selectedItem?.View != null || selectedItem?.DefaultView != null)
            {
                toolbar?.InvokeLongPressEvent(selectedItem);
            }

            if (selectedItem != null)
            {
                this.UpdatePopup(selectedItem);
            }
        }
        #endregion

        #region internal methods
        /// <summary>
        /// Updates the children of the toolbar layout.
        /// </summary>
        internal void UpdateLayout()
        {
            // RemoveChildren empties the leading, center and trailing collections before
            // AddChildren splits ToolbarItems into them again; without the clear, each call would
            // append every item to those collections a second time. InvalidateMeasure then
            // requests a new measure of the rebuilt child list.
            this.RemoveChildren();
            this.AddChildren();
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Sets the <see cref="SfScrollView"/> as the parent of the <see cref="SfToolbarLayout"/>. Necessary for correct tooltip calculation.
        /// </summary>
        internal void SetParentToScrollView()
        {
            if (this is View parent)
            {
                // The layout's own parent is treated as the view that hosts it. When that element
                // has no parent yet, it is attached to the toolbar's ScrollView, so the tooltip
                // calculation can walk up to the toolbar. The cast needs toolbar.ScrollView to be
                // an Element and throws InvalidCastException otherwise.
                var scrollview = parent.Parent as View;
                if (scrollview != null && scrollview?.Parent == null && this.toolbar?.ScrollView != null)
                {
                    scrollview.Parent = (Element)this.toolbar.ScrollView;
                }
            }
        }

        /// <summary>
        /// Updates the <see cref="SfToolbar"/> Layout Measure.
        /// </summary>
        internal void InvalidateLayoutMeasure()
        {
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Updates the available size for the toolbar layout.
        /// </summary>
        /// <param name="availableSize">The available size.</param>
        internal void UpdateAvailableSize(Size availableSize)
        {
            // The stored size is the fallback for an infinite measure constraint when the
            // toolbar's DesiredToolbarSize is -1 on that axis. ArrangeToolbarItems also compares
            // the measured content size with it to decide whether the leading and trailing groups
            // still fit beside the rest.
            this.availableSize = availableSize;
        }

        /// <summary>
        /// Get the <see cref="SfToolbar"/> content size.
        /// </summary>
        /// <returns>The size of the content.</returns>
        internal Size GetContentSize()
        {
            // Returns the size computed by the last MeasureContent call, which is the full layout
            // size, not the bare sum kept in contentSize. After a measure that found no children
            // it still holds the previous result, because that early return stores nothing.
            return this.toolbarLayoutSize;
        }

        /// <summary>
        /// Clears the selection of toolbar item, if anyone selected.
        /// </summary>
        internal void ClearSelection()
        {
            // The visual selection is cleared on the first selected default item view found among
            // the children. The selected item is removed from the toolbar's SelectedItems and the
            // selection-changed event is raised. selectedToolbarItem itself is left unchanged, so
            // GetPreviousSelectedItem still returns it afterwards.
            var toolbarItemView = this.Children.OfType<DefaultToolbarItemView>().FirstOrDefault(x => x.IsSelected);
            toolbarItemView?.ClearSelection();
            if (this.selectedToolbarItem != null && this.toolbar != null)
            {
                var oldItem = this.toolbar.SelectedItems;
                this.toolbar.SelectedItems?.Remove(this.selectedToolbarItem);
                this.toolbar.InvokeSelectionChangedEvent(oldItem, this.toolbar.SelectedItems);
            }
        }

        /// <summary>
        /// Determines whether the toolbar item needs to be added or removed.
        /// </summary>
        /// <param name="availableSize">Available size of the parent container.</param>
        /// <param name="moreIconSize">Size of more icon.</param>
        /// <param name="moreItems">Moved items to more.</param>
        /// <returns>Is needed to remove an item.</returns>
        internal bool AddRemoveChildren(double availableSize, double moreIconSize, out List<BaseToolbarItem> moreItems)
        {
            bool isNeedRemove = false;
            var maxSize = 20d;
            // The running total starts at 20 rather than zero, so 20 units are counted before the
            // first item is added.
            double tempSize = 0 + maxSize;
            bool isMore = false;
            moreItems = new List<BaseToolbarItem>();
            if (this.toolbar == null)
            {
                return isNeedRemove;
            }

            var itemSpacing = Math.Max(0, this.toolbar.ItemSpacing);
            bool isHorizontal = this.toolbar.Orientation == ToolbarOrientation.Horizontal;

            // Only items whose item view or separator view is visible are considered, so hidden
            // items take no space and never move to the overflow list.
            var toolbarItems = this.toolbar.ToolbarItems?.Where(x =>
            {
                return (x is SfToolbarItem toolbarItem && (toolbarItem.View?.IsVisible == true || toolbarItem.DefaultView?.IsVisible == true))
                || (x is SeparatorToolbarItem separatorToolbarItem && separatorToolbarItem.DefaultView?.IsVisible == true);
            })
            .ToList();
            if (toolbarItems == null)
            {
                return false;
            }

            var toolbarLength = toolbarItems.Count();
            // Items are walked in order, and each visible view adds its size along the orientation
            // axis to the running total. An item stays while the total fits and, unless it is the
            // last item, still leaves room for the more icon. Example with availableSize 200,
            // moreIconSize 40, spacing 10 and three items 60 wide: 80 (120 fits, kept, then 90),
            // 150 (190 fits, kept, then 160), then 220, which exceeds 200, so the third item
            // overflows.
            for (int index = 0; index < toolbarLength; index++)
            {
                var item = toolbarItems.ElementAt(index);
                var view = item is SfToolbarItem toolbarItem ? ToolbarHelper.GetView(toolbarItem) : (item as SeparatorToolbarItem)?.DefaultView;
                if (view == null)
                {
                    continue;
                }

                if (!isMore && view.IsVisible)
                {
                    tempSize += isHorizontal ? view.DesiredSize.Width : view.DesiredSize.Height;
                }

                // The more-icon reservation is skipped for the last item, because if it fits
                // nothing overflows and no more icon is needed. Once isMore is set, later items
                // are no longer added to the total and always overflow, so the overflow list is a
                // contiguous tail of the visible items.
                if (isMore || tempSize > availableSize || (tempSize + moreIconSize > availableSize && index < toolbarLength - 1))
                {
                    isMore = true;
                    // A view that overflows is detached if it is a child of this layout, and
                    // isNeedRemove reports that the child list changed.
                    if (this.Children.Contains(view))
                    {
                        isNeedRemove = true;
                        this.Remove(view);
                    }

                    moreItems.Add(item);
                }
                else
                {
                    // A view that fits but is not a child is first removed from any layout that
                    // still holds it, because a view can have only one parent, and is then added
                    // here. Spacing is added only after a kept item, so the item being tested is
                    // measured without spacing after itself.
                    if (!this.Children.Contains(view))
                    {
                        if (view.Parent != null && view.Parent is Microsoft.Maui.ILayout layout)
                        {
                            layout.Remove(view);
                        }

                        isNeedRemove = true;
                        this.Add(view);
                    }

                    tempSize += itemSpacing;
                }
            }

            return isNeedRemove;
        }

        /// <summary>
        /// Disposes the resources used by the toolbar layout.
        /// </summary>
        internal void DisposeToolbarLayout()
        {
            if (this.toolbar != null)
            {
                // Each item collection, SelectedItems and MoreItems included, is disposed while
                // the toolbar reference is still available. The toolbar is then dropped, so the
                // RemoveChildren step of the final ClearLayoutChildren call only empties the child
                // list and leaves the toolbar's collections alone.
                if (this.toolbar.ToolbarItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.ToolbarItems);
                }

                if (this.toolbar.LeadingItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.LeadingItems);
                }

                if (this.toolbar.CenterItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.CenterItems);
                }

                if (this.toolbar.TrailingItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.TrailingItems);
                }

                if (this.toolbar.MoreItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.MoreItems);
                }

                if (this.toolbar.SelectedItems != null)
                {
                    this.RemoveLayoutChildren(this.toolbar.SelectedItems);
                }

                if (this.toolbar != null)
                {
                    this.toolbar = null;
                }
            }

            this.ClearLayoutChildren();
        }

        /// <summary>
        /// Clears the layout children of the toolbar.
        /// </summary>
        internal void ClearLayoutChildren()
        {
            // Listeners are removed first, so no touch or long press reaches UpdatePopup while the
            // popup and the tooltip are being dropped. The popup is closed and given a template
            // that produces no content before the reference is released, the tooltip is hidden,
            // and the tooltip label's handler is disconnected from its platform view.
            this.RemoveTouchListener(this);
            this.RemoveGestureListener(this);
            if (this.popup != null)
            {
                this.popup.IsOpen = false;
                this.popup.ContentTemplate = new DataTemplate(() => null);
                this.popup = null;
            }

            if (this.tooltip != null)
            {
                this.tooltip.Hide(false);
                this.tooltip = null;
            }

            if (this.tooltipView != null)
            {
                this.tooltipView.Handler?.DisconnectHandler();
                this.tooltipView = null;
            }

            if (this.selectedToolbarItem != null)
            {
                // The item references are dropped so the layout holds no toolbar item after
                // tear-down. RemoveChildren then empties the child list, and also the leading,
                // center and trailing collections if the toolbar is still set.
                this.selectedToolbarItem = null;
            }

            if (this.previousToolbarItem != null)
            {
                this.previousToolbarItem = null;
            }

            if (this.hoverToolbarItem != null)
            {
                this.hoverToolbarItem = null;
            }

            this.RemoveChildren();
        }

        /// <summary>
        /// Updates the collection change.
        /// </summary>
        /// <param name="action">Collection notify change action.</param>
        /// <param name="newItems">New items added.</param>
        /// <param name="oldItems">Removed old items.</param>
        /// <param name="leadingItem">Leading toolbar items collection is updated.</param>
        /// <param name="centerItem">Center toolbar items collection is updated.</param>
        /// <param name="trailingItem">Trailing toolbar items collection is updated.</param>
        internal void UpdateCollectionChange(NotifyCollectionChangedAction action, System.Collections.IList? newItems, System.Collections.IList? oldItems, bool leadingItem, bool centerItem, bool trailingItem)
        {
            // Only Add and Remove are handled; Replace, Move and Reset leave the children
            // unchanged.
            if (action == NotifyCollectionChangedAction.Add)
            {
                var items = newItems?.OfType<BaseToolbarItem>().ToList();
                if (items == null)
                {
                    return;
                }

                // When the toolbar has edge groups, or the change came from the trailing
                // collection, the new views must come before the views of the items that follow
                // them in the child list. For a leading change those are the toolbar items and
                // trailing items; otherwise they are the trailing items. Their views are detached
                // with ClearLayout, the new views are added, and the detached views are added back
                // after them.
                if (this.HasLeadingOrTrailingItems() || trailingItem)
                {
                    IEnumerable<BaseToolbarItem>? otherItems = null;
                    if (leadingItem)
                    {
                        otherItems = this.toolbar?.ToolbarItems?.OfType<BaseToolbarItem>().Concat(this.toolbar.TrailingItems ?? Enumerable.Empty<BaseToolbarItem>()).OfType<BaseToolbarItem>();
                    }
                    else
                    {
                        otherItems = this.toolbar?.TrailingItems;
                    }

                    // When there is no such collection to move behind the new views, the new views
                    // are simply appended.
                    if (otherItems != null)
                    {
                        this.ClearLayout(otherItems);
                        this.AddLayoutChildren(items);
                        this.AddLayoutChildren(otherItems);
                    }
                    else
                    {
                        this.AddLayoutChildren(items);
                    }
                }
                else
                {
                    this.AddLayoutChildren(items);
                }
            }
            else if (action == NotifyCollectionChangedAction.Remove)
            {
                // Removed items only have their views detached. Unlike RemoveLayoutChildren, this
                // does not dispose the views or clear the item references.
                var items = oldItems?.OfType<BaseToolbarItem>().ToList();
                if (items == null)
                {
                    return;
                }

                this.ClearLayout(items);
            }
        }

        /// <summary>
        /// Updates the popup based on the selected toolbar item.
        /// </summary>
        /// <param name="item">The selected toolbar item.</param>
        internal void UpdatePopup(SfToolbarItem? item)
        {
            // Passing null hides the tooltip, closes the popup and forgets previousToolbarItem, so
            // the next request for the same item shows it again. A non-null item is shown only
            // when it differs from the item already showing and has a DefaultView, so repeated
            // calls for one item do not restart the tooltip.
            if (item == null && this.tooltip != null && this.popup != null)
            {
                this.tooltip.Hide(false);
                this.popup.IsOpen = false;
                this.previousToolbarItem = null;
            }
            else if (item != null && item != this.previousToolbarItem && item.DefaultView != null && this.popup != null)
            {
                this.previousToolbarItem = item;
                var view = ToolbarHelper.GetView(item);
                if (view != null && this.tooltipView != null && this.tooltip != null && this.toolbar != null)
                {
                    // Position, background, colors and font are copied from ToolTipSettings on
                    // every show, so a change to the settings takes effect the next time a tooltip
                    // opens, without rebuilding the label.
                    this.tooltip.Position = ToolbarHelper.GetTooltipPosition(this.toolbar);
                    this.tooltip.Background = this.toolbar.ToolTipSettings.Background;
                    this.tooltipView.TextColor = this.toolbar.ToolTipSettings.TextStyle.TextColor;
                    this.tooltipView.FontSize = this.toolbar.ToolTipSettings.TextStyle.FontSize;
                    this.tooltipView.FontFamily = this.toolbar.ToolTipSettings.TextStyle.FontFamily;
                    this.tooltipView.FontAttributes = this.toolbar.ToolTipSettings.TextStyle.FontAttributes;
                    this.tooltipView.FontAutoScalingEnabled = this.toolbar.ToolTipSettings.TextStyle.FontAutoScalingEnabled;
                    // The text falls back to the item's Text when ToolTipText is null or empty;
                    // for example, an item with Text "Save" and no ToolTipText shows "Save".
                    var text = string.IsNullOrEmpty(item.ToolTipText) ? item.Text : item.ToolTipText;
                    this.tooltipView.Text = text;
                    ToolbarHelper.ShowTooltip(text, this.tooltip, this.popup, view, this.toolbar);
                }
            }
        }

        /// <summary>
        /// Gets the selected toolbar item.
        /// </summary>
        /// <returns><see cref="SfToolbarItem"/>.</returns>
        internal SfToolbarItem? GetPreviousSelectedItem()
        {
            // selectedToolbarItem is the item last recorded by OnToolbarItemClicked or set through
            // UpdatePreviousSelectedItem; ClearSelection does not reset it.
            return this.selectedToolbarItem;
        }

        /// <summary>
        /// Updates the previously selected toolbar item.
        /// </summary>
        /// <param name="previousSelectedItem"><see cref="SfToolbarItem"/>.</param>
        internal void UpdatePreviousSelectedItem(SfToolbarItem? previousSelectedItem)
        {
            // Overwrites the stored selection without raising events or changing any item's visual
            // state. The next click passes this value to the tapped event and to the selection
            // update as the previous item.
            this.selectedToolbarItem = previousSelectedItem;
        }

        /// <summary>
        /// Updates the FlowDirection based on toolbar size.
        /// </summary>
        internal void UpdateRTL()
        {
            // IsRTL is refreshed from the toolbar first, because both the child updates below and
            // the next arrange read it. Default item views reposition their own text and icon, and
            // every other child only gets its FlowDirection flipped. Child positions are not
            // recomputed here.
            if (this.toolbar != null)
            {
                this.IsRTL = this.toolbar.IsRTL;
            }

            foreach (var child in this.Children)
            {
                if (child is DefaultToolbarItemView defaultToolbar)
                {
                    defaultToolbar.UpdateTextAndIconPosition();
                }
                else
                {
                    ((View)child).FlowDirection = this.IsRTL ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                }
            }
        }

        /// <summary>
        /// Invalidates the measure of the toolbar layout.
        /// </summary>
        internal void InvalidateLayout()
        {
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Measures and arranges the toolbar layout.
        /// </summary>
        internal void MeasureToolbarLayout()
        {
            // Measures and arranges synchronously with the current Width and Height, without
            // waiting for a platform layout pass.
            this.MeasureContent(this.Width, this.Height);
            this.ArrangeContent(new Rect(0, 0, this.Width, this.Height));
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Measures the content of the layout based on the given constraints.
        /// </summary>
        /// <param name="widthConstraint">The width constraint.</param>
        /// <param name="heightConstraint">The height constraint.</param>
        /// <returns>The measured size of the content.</returns>
        protected override Size MeasureContent(double widthConstraint, double heightConstraint)
        {
            // With no children, or after the toolbar has been released, the layout measures as
            // empty and leaves contentSize and toolbarLayoutSize as they were.
            if (this.Children.Count == 0 || this.toolbar == null)
            {
                return new Size(0, 0);
            }

            bool isHorizontal = this.toolbar.Orientation == ToolbarOrientation.Horizontal;
            // An infinite constraint is replaced by the toolbar's DesiredToolbarSize on that axis,
            // or by the stored available size when that value is -1, so the measured size stays
            // finite.
            var width = !double.IsFinite(widthConstraint) ? (this.toolbar.DesiredToolbarSize.Width == -1 ? this.availableSize.Width : this.toolbar.DesiredToolbarSize.Width) : widthConstraint;
            var height = !double.IsFinite(heightConstraint) ? (this.toolbar.DesiredToolbarSize.Height == -1 ? this.availableSize.Height : this.toolbar.DesiredToolbarSize.Height) : heightConstraint;

            var internalWidth = 0d;
            var internalHeight = 0d;
            var thickness = this.defaultPadding;
            // The whole padding is added once along the orientation axis. The cross axis starts at
            // the constraint and grows only when a child is larger, so the cross size is never
            // smaller than the constraint.
            internalWidth = isHorizontal ? internalWidth + thickness : internalWidth;
            internalHeight = !isHorizontal ? internalHeight + thickness : internalHeight;

            // A negative ItemSpacing means equal spacing in ArrangeDefaultLayoutItems; for
            // measuring it counts as zero.
            var itemSpacing = this.toolbar.ItemSpacing >= 0 ? this.toolbar.ItemSpacing : 0;

            if (isHorizontal)
            {
                internalHeight = height;
            }
            else
            {
                internalWidth = width;
            }

            // Each visible child is measured with its own WidthRequest (or HeightRequest) when
            // that is set, otherwise with the whole constraint, and adds its size plus one spacing
            // along the axis. Example: horizontal, padding 8, spacing 4, height 48, children 50 by
            // 40 and 30 by 36; the width goes 8, 62, 96 and the height stays 48.
            foreach (var child in this.Children)
            {
                if (!(child is View childElement && childElement.IsVisible))
                {
                    continue;
                }

                if (isHorizontal)
                {
                    var widthRequestConstraint = childElement.WidthRequest >= 0 ? childElement.WidthRequest : width;
                    var size = child.Measure(widthRequestConstraint, height);
                    if (internalHeight < size.Height)
                    {
                        internalHeight = size.Height;
                    }

                    internalWidth += size.Width + itemSpacing;
                }
                else
                {
                    var heightRequestConstraint = childElement.HeightRequest >= 0 ? childElement.HeightRequest : height;
                    var size = child.Measure(width, heightRequestConstraint);
                    if (internalWidth < size.Width)
                    {
                        internalWidth = size.Width;
                    }

                    internalHeight += size.Height + itemSpacing;
                }
            }

            // With edge groups, the layout takes at least the whole constraint so the leading and
            // trailing items can reach both edges, and the spacing after the last child is kept.
            // contentSize keeps the bare sum, which ArrangeToolbarItems compares with
            // availableSize to detect overflow.
            if (this.HasLeadingOrTrailingItems())
            {
                this.contentSize = new Size(internalWidth, internalHeight);
                this.toolbarLayoutSize = new Size(Math.Max(width, internalWidth), Math.Max(height, internalHeight));
                return this.toolbarLayoutSize;
            }
            else
            {
                // Without edge groups, the spacing after the last child is removed, giving 92 by
                // 48 in the example above. A negative ItemSpacing makes the layout take the whole
                // constraint instead, and the equal-spacing arrangement then divides that length
                // among the items.
                if (!isHorizontal)
                {
                    var temp = internalWidth;
                    internalHeight -= itemSpacing;
                    internalWidth = temp;
                }
                else
                {
                    internalWidth -= itemSpacing;
                }

                this.contentSize = this.toolbar.ItemSpacing >= 0 ? new Size(internalWidth, internalHeight) : new Size(width, height);
                this.toolbarLayoutSize = this.contentSize;
                return this.contentSize;
            }
        }

        /// <summary>
        /// Arranges the toolbar items within the specified bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the toolbar items are arranged.</param>
        /// <returns>The size of the arranged toolbar items.</returns>
        protected override Size ArrangeContent(Rect bounds)
        {
            // Every child is placed through ArrangeToolbarItems, and the layout always reports the
            // full bounds it was given.
            this.ArrangeToolbarItems(bounds);
            return bounds.Size;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Updates the selection state of the toolbar items.
        /// </summary>
        /// <param name="toolbarItem">The toolbar item that is selected.</param>
        /// <param name="previousToolbarItem">The previously selected toolbar item.</param>
        private static void UpdateItemSelection(SfToolbarItem toolbarItem, SfToolbarItem? previousToolbarItem)
        {
            var previousToolbarItemView = previousToolbarItem?.DefaultView as DefaultToolbarItemView;
            var toolbarItemView = toolbarItem.DefaultView as DefaultToolbarItemView;
            previousToolbarItemView?.ClearSelection();
            toolbarItemView?.EffectsView?.ApplyEffects(SfEffects.Selection, RippleStartPosition.Press);
            toolbarItemView?.UpdateSelection();
        }

        /// <summary>
        /// Add <see cref="SfToolbarLayout"/> children.
        /// </summary>
        private void AddChildren()
        {
            // ToolbarItems are first split by Alignment into the toolbar's leading, center and
            // trailing collections, and the children are then created group by group. The child
            // order is therefore leading, center, trailing, whatever the order in ToolbarItems.
            if (this.toolbar != null)
            {
                if (this.toolbar.ToolbarItems != null)
                {
                    this.SplitItemsByPlacement(this.toolbar.ToolbarItems);
                }

                if (this.toolbar.LeadingItems != null)
                {
                    this.AddLayoutChildren(this.toolbar.LeadingItems);
                }

                if (this.toolbar.CenterItems != null)
                {
                    this.AddLayoutChildren(this.toolbar.CenterItems);
                }

                if (this.toolbar.TrailingItems != null)
                {
                    this.AddLayoutChildren(this.toolbar.TrailingItems);
                }
            }
        }

        /// <summary>
        /// Remove <see cref="SfToolbarLayout"/> children.
        /// </summary>
        private void RemoveChildren()
        {
            // Clears the three placement collections on the toolbar as well as the child list.
            // ToolbarItems is left intact so AddChildren can rebuild from it, and views are only
            // detached here, not disposed.
            if (this.toolbar != null)
            {
                if (this.toolbar.LeadingItems != null)
                {
                    this.toolbar.LeadingItems.Clear();
                }

                if (this.toolbar.CenterItems != null)
                {
                    this.toolbar.CenterItems.Clear();
                }

                if (this.toolbar.TrailingItems != null)
                {
                    this.toolbar.TrailingItems.Clear();
                }
            }

            this.Children.Clear();
        }

        /// <summary>
        /// Add layout children.
        /// </summary>
        /// <param name="items">Toolbar item list.</param>
        private void AddLayoutChildren(IEnumerable<BaseToolbarItem> items)
        {
            // A user View that is a Label, Image or ProgressBar is wrapped in a
            // CustomToolbarItemView, which is stored as DefaultView and becomes the child. Any
            // other user View is added directly, with its FlowDirection set from IsRTL because
            // this layout stays LeftToRight. An item without a View gets a new
            // DefaultToolbarItemView on each call, replacing any earlier one. A separator reuses
            // its existing DefaultView unless that is already a child; otherwise a new
            // SeparatorView is created.
            foreach (var item in items)
            {
                if (item is SfToolbarItem toolbarItem)
                {
                    if (toolbarItem.View != null)
                    {
                        if (!this.Children.Contains(toolbarItem.View))
                        {
                            if ((toolbarItem.View is Label) || (toolbarItem.View is Image) || (toolbarItem.View is ProgressBar))
                            {
                                if (this.toolbar != null)
                                {
                                    CustomToolbarItemView customToolbarItemView = new(toolbarItem, this.toolbar);
                                    toolbarItem.DefaultView = customToolbarItemView;
                                    this.Add(toolbarItem.DefaultView);
                                };
                            }
                            else
                            {
                                (toolbarItem.View as View)!.FlowDirection = this.IsRTL ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                                this.Add(toolbarItem.View);
                            }
                        }
                    }
                    else
                    {
                        if (this.toolbar != null)
                        {
                            toolbarItem.DefaultView = new DefaultToolbarItemView(toolbarItem, this.toolbar);
                            this.Add(toolbarItem.DefaultView);
                        }
                    }

                }
                else if (item is SeparatorToolbarItem separatorToolbarItem)
                {
                    if (separatorToolbarItem.DefaultView != null)
                    {
                        if (!this.Children.Contains(separatorToolbarItem.DefaultView))
                        {
                            this.Add(separatorToolbarItem.DefaultView);
                        }
                    }
                    else
                    {
                        if (this.toolbar != null)
                        {
                            separatorToolbarItem.DefaultView = new SeparatorView(separatorToolbarItem, this.toolbar, true);
                            this.Add(separatorToolbarItem.DefaultView);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits toolbar items by placement and adds them to the appropriate collections.
        /// </summary>
        /// <param name="items">The collection of toolbar items to be split.</param>
        private void SplitItemsByPlacement(IEnumerable<BaseToolbarItem> items)
        {
            // Items go to the leading, center or trailing collection by Alignment, keeping their
            // order from ToolbarItems, and null items are skipped. Each target collection is
            // created on the toolbar the first time it is needed, so a collection that is still
            // null stays null when no item needs it. Nothing is cleared here, which is why
            // RemoveChildren clears these collections before every rebuild.
            BaseToolbarItem baseToolbarItem;
            foreach (var item in items)
            {
                if (item != null && this.toolbar != null)
                {
                    baseToolbarItem = item;
                    if (baseToolbarItem.Alignment == ToolbarItemAlignment.Start)
                    {
                        if (this.toolbar.LeadingItems == null)
                        {
                            this.toolbar.LeadingItems = new ObservableCollection<BaseToolbarItem>();
                        }

                        this.toolbar.LeadingItems.Add(baseToolbarItem);
                    }
                    else if (baseToolbarItem.Alignment == ToolbarItemAlignment.Center)
                    {
                        if (this.toolbar.CenterItems == null)
                        {
                            this.toolbar.CenterItems = new ObservableCollection<BaseToolbarItem>();
                        }

                        this.toolbar.CenterItems.Add(baseToolbarItem);
                    }
                    else if (baseToolbarItem.Alignment == ToolbarItemAlignment.End)
                    {
                        if (this.toolbar.TrailingItems == null)
                        {
                            this.toolbar.TrailingItems = new ObservableCollection<BaseToolbarItem>();
                        }

                        this.toolbar.TrailingItems.Add(baseToolbarItem);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the layout children for the specified collection of toolbar items.
        /// </summary>
        /// <param name="items">The collection of toolbar items to clear the layout for.</param>
        private void ClearLayout(IEnumerable<BaseToolbarItem> items)
        {
            // Only views that are currently children are detached. The views themselves and the
            // items' references to them are left intact.
            foreach (var item in items)
            {
                if (item is SfToolbarItem toolbarItem)
                {
                    var view = ToolbarHelper.GetView(toolbarItem);
                    if (view != null && this.Children.Contains(view))
                    {
                        this.Remove(view);
                    }
                }
                else if (item is SeparatorToolbarItem separatorToolbarItem)
                {
                    if (separatorToolbarItem.DefaultView != null && this.Children.Contains(separatorToolbarItem.DefaultView))
                    {
                        this.Remove(separatorToolbarItem.DefaultView);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the layout children for the specified collection of toolbar items.
        /// </summary>
        /// <param name="items">The collection of toolbar items to remove the layout for.</param>
        private void RemoveLayoutChildren(IEnumerable<BaseToolbarItem> items)
        {
            // DisposeToolBarItem runs first for every item. A user View that is a direct child has
            // its handler disconnected and the item's View cleared, but it stays in the child list
            // until ClearLayoutChildren empties it. Otherwise the view resolved by
            // ToolbarHelper.GetView is disposed if it is a wrapper or default view, then detached
            // and disconnected.
            foreach (var item in items)
            {
                if (item is SfToolbarItem toolbarItem)
                {
                    //// Inner image, label and progressbar item view disposed here.
                    toolbarItem.DisposeToolBarItem();
                    if (toolbarItem.View != null && this.Children.Contains(toolbarItem.View))
                    {
                        if (toolbarItem.View.Handler != null && toolbarItem.View.Handler.PlatformView != null)
                        {
                            toolbarItem.View.Handler.DisconnectHandler();
                        }

                        toolbarItem.View = null;
                    }
                    else
                    {
                        var itemView = ToolbarHelper.GetView(toolbarItem);
                        if (itemView != null && Children.Contains(itemView))
                        {
                            //// Datatemplate item view disposed here.
                            if (itemView is CustomToolbarItemView customToolbarItemView)
                            {
                                customToolbarItemView.Dispose();
                            }
                            else if (itemView is DefaultToolbarItemView defaultToolbarItemView)
                            {
                                defaultToolbarItemView.Dispose();
                            }

                            this.Remove(itemView);
                            // The platform handler is disconnected only when it still has a
                            // platform view.
                            if (itemView.Handler != null && itemView.Handler.PlatformView != null)
                            {
                                itemView.Handler.DisconnectHandler();
                            }

                            if (itemView != null)
                            {
                                itemView = null;
                            }
                        }
                    }

                    // An item's overflow-menu view is disposed and detached only if it is a child
                    // of this layout, but the item's MoreItemView reference is cleared in every
                    // case.
                    var moreItemView = toolbarItem.MoreItemView;
                    if (moreItemView != null)
                    {
                        if (this.Children.Contains(moreItemView))
                        {
                            //// MoreItem view disposed here.
                            if (moreItemView is MoreItemView customToolbarItemView)
                            {
                                customToolbarItemView.Dispose();
                            }

                            this.Remove(moreItemView);
                            if (moreItemView.Handler != null && moreItemView.Handler.PlatformView != null)
                            {
                                moreItemView.Handler.DisconnectHandler();
                            }
                        }

                        if (toolbarItem.MoreItemView != null)
                        {
                            toolbarItem.MoreItemView = null;
                        }
                    }
                }
                else if (item is SeparatorToolbarItem separatorToolbarItem)
                {
                    // Separator views follow the same pattern. The item's DefaultView is cleared
                    // even when the view was not a child here, so a later AddLayoutChildren
                    // creates a new SeparatorView.
                    var view = separatorToolbarItem.DefaultView;
                    if (view != null && this.Children.Contains(view))
                    {
                        //// Separator view disposed here.
                        if (view is SeparatorView customToolbarItemView)
                        {
                            customToolbarItemView.Dispose();
                        }

                        this.Remove(view);
                        if (view.Handler != null && view.Handler.PlatformView != null)
                        {
                            view.Handler.DisconnectHandler();
                        }
                    }

                    if (separatorToolbarItem.DefaultView != null)
                    {
                        separatorToolbarItem.DefaultView = null;
                    }
                }
            }
        }

        /// <summary>
        /// Arranges the toolbar items within the specified bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the toolbar items should be arranged.</param>
        private void ArrangeToolbarItems(Rect bounds)
        {
            if (this.toolbar == null)
            {
                return;
            }

            // Spacing is clamped to zero for positioning, because a negative value is handled as
            // equal spacing instead. In right-to-left horizontal layouts the start position is the
            // right edge and items are placed leftwards from it.
            var itemSpacing = Math.Max(0, this.toolbar.ItemSpacing);
            var isHorizontal = this.toolbar.Orientation == ToolbarOrientation.Horizontal;
            var xPosition = this.IsRTL && isHorizontal ? bounds.Width : bounds.X;
            var yPosition = bounds.Y;

            // The sequential arrangement of ToolbarItems is used when there are no leading or
            // trailing items, which includes a toolbar with only center items. It is also used
            // when the measured content is at least as large as the available size on the main
            // axis, so an overflowing toolbar stacks its items instead of splitting them between
            // the edges.
            if (!this.HasLeadingOrTrailingItems() || (isHorizontal && this.contentSize.Width >= this.availableSize.Width) || (!isHorizontal && this.contentSize.Height >= this.availableSize.Height))
            {
                this.ArrangeDefaultLayoutItems(bounds, xPosition, yPosition, itemSpacing, isHorizontal);
            }
            else
            {
                // The edge groups are arranged first because their returned extents bound the
                // space in which the center group is placed. ArrangeCenterItems replaces the x or
                // y passed to it on the main axis.
                var leadingItemsSize = 0d;
                var trailingItemsSize = 0d;

                // Arrange leading items.
                if (this.toolbar.LeadingItems != null)
                {
                    leadingItemsSize = this.ArrangeLeadingItems(bounds, itemSpacing, isHorizontal);
                }

                // Arrange trailing items.
                if (this.toolbar.TrailingItems != null)
                {
                    trailingItemsSize = this.ArrangeTrailingItems(bounds, itemSpacing, isHorizontal);
                }

                // Arrange center items.
                this.ArrangeCenterItems(bounds, xPosition, yPosition, itemSpacing, isHorizontal, leadingItemsSize, trailingItemsSize);
            }
        }

        /// <summary>
        /// Arranges the flyout items within the specified bounds.
        /// </summary>
        /// <param name="items">The collection of flyout items to be arranged.</param>
        /// <param name="bounds">The bounds within which the flyout items should be arranged.</param>
        /// <param name="xPosition">The X coordinate of the starting position for arranging the items.</param>
        /// <param name="yPosition">The Y coordinate of the starting position for arranging the items.</param>
        /// <param name="spacing">The spacing between the items.</param>
        /// <param name="isHorizontal">A value indicating whether the items should be arranged horizontally or vertically.</param>
        /// <param name="isEqualSpace">A value indicating whether the items should have equal spacing.</param>
        /// <param name="itemSize">The size of each item.</param>
        private void ArrangeToolBarLayoutItems(ObservableCollection<BaseToolbarItem> items, Rect bounds, double xPosition, double yPosition, double spacing, bool isHorizontal, bool isEqualSpace, double itemSize)
        {
            // Only items whose view is a visible child of this layout are placed. Each gets the
            // full cross-axis size of the bounds, and along the main axis either its desired size
            // or the shared itemSize. Left-to-right, the item is placed first and the cursor then
            // moves past it plus spacing. Right-to-left, the cursor first moves back by the width,
            // plus spacing except for the first item in the collection. Example: start 296,
            // spacing 4, widths 50 and 30 give 246 to 296 and 212 to 242.
            foreach (var item in items)
            {
                if (item is SfToolbarItem toolbarItem)
                {
                    var itemView = ToolbarHelper.GetView(toolbarItem);

                    var childrenItemView = this.Children.FirstOrDefault((c) => c == itemView);
                    if (childrenItemView != null && itemView != null && itemView.IsVisible)
                    {
                        if (isHorizontal)
                        {
                            var width = isEqualSpace ? itemSize : itemView.DesiredSize.Width;
                            var height = itemView.DesiredSize.Height;

                            if (IsRTL)
                            {
                                xPosition -= width + (item == items[0] ? 0 : spacing);
                                childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                            }
                            else
                            {
                                childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                                xPosition += width + spacing;
                            }
                        }
                        else
                        {
                            // Vertically, the width comes from the bounds and only the height is
                            // taken from the item or from itemSize; this axis has no right-to-left
                            // variant.
                            var width = isEqualSpace ? itemSize : itemView.DesiredSize.Height;
                            childrenItemView.Arrange(new Rect(xPosition, yPosition, bounds.Width, width));
                            yPosition += width + spacing;
                        }
                    }
                }
                else if (item is SeparatorToolbarItem separatorToolbarItem)
                {
                    // Separators follow the same rules, except that in right-to-left order spacing
                    // is subtracted before every separator, including one that is first in the
                    // collection.
                    var childrenItemView = this.Children.FirstOrDefault((c) => c == separatorToolbarItem.DefaultView);
                    if (childrenItemView != null && separatorToolbarItem.DefaultView != null && separatorToolbarItem.DefaultView.IsVisible)
                    {
                        if (isHorizontal)
                        {
                            var width = isEqualSpace ? itemSize : separatorToolbarItem.DefaultView.DesiredSize.Width;
                            var height = separatorToolbarItem.DefaultView.DesiredSize.Height;

                            if (IsRTL)
                            {
                                xPosition -= width + spacing;
                                childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                            }
                            else
                            {
                                childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                                xPosition += width + spacing;
                            }
                        }
                        else
                        {
                            var width = isEqualSpace ? itemSize : separatorToolbarItem.DefaultView.DesiredSize.Height;
                            childrenItemView.Arrange(new Rect(xPosition, yPosition, bounds.Width, width));
                            yPosition += width + spacing;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arranges the default layout items within the specified bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the toolbar items are arranged.</param>
        /// <param name="xPosition">The x-coordinate of the starting position for arranging the items.</param>
        /// <param name="yPosition">The y-coordinate of the starting position for arranging the items.</param>
        /// <param name="spacing">The spacing between the toolbar items.</param>
        /// <param name="isHorizontal">A value indicating whether the toolbar items are arranged horizontally or vertically.</param>
        private void ArrangeDefaultLayoutItems(Rect bounds, double xPosition, double yPosition, double spacing, bool isHorizontal)
        {
            // isEqualSpace is true only for a negative ItemSpacing; when the toolbar is null the
            // lifted comparison gives false.
            var isEqualSpace = this.toolbar?.ItemSpacing < 0;
            var itemSize = 0.0;
            var thickness = this.defaultPadding;
            // Half of the padding is applied at the starting edge. In right-to-left horizontal
            // layouts, x moves left by half from the right edge when the bounds width is not
            // negative; otherwise x moves right by half when bounds.X is not negative and the
            // layout is horizontal. Vertical layouts shift y down by half instead. With padding 8
            // and bounds at 0, 0, 300 wide, x becomes 296 in right-to-left and 4 otherwise.
            xPosition = this.IsRTL && isHorizontal ? bounds.Width >= 0 & isHorizontal ? xPosition - (thickness / 2) : xPosition : bounds.X >= 0 & isHorizontal ? xPosition + (thickness / 2) : xPosition;
            yPosition = bounds.Y >= 0 && !isHorizontal ? yPosition + (thickness / 2) : yPosition;
            // For equal spacing, each visible separator counts as 10 units, and the rest of the
            // main-axis length is divided evenly by the number of visible toolbar items; this
            // itemSize is then used for items and separators alike. Example: width 300, two
            // visible separators and four visible items give (300 - 20) / 4 = 70. The counts come
            // from ToolbarItems, not from the children.
            if (isEqualSpace)
            {
                var toolbarItemCount = this.toolbar?.ToolbarItems?.OfType<SfToolbarItem>().Count(x => x.View != null && x.View.IsVisible || x.DefaultView != null && x.DefaultView.IsVisible);
                var itemsCount = toolbarItemCount ?? 0;
                var separatorItemCount = this.toolbar?.ToolbarItems?.OfType<SeparatorToolbarItem>().Count(y => y.DefaultView != null && y.DefaultView.IsVisible);
                var separatorCount = separatorItemCount ?? 0;
                if (isHorizontal)
                {
                    var width = bounds.Width - (separatorCount * 10);
                    itemSize = width / itemsCount;
                }
                else
                {
                    var height = bounds.Height - (separatorCount * 10);
                    itemSize = height / itemsCount;
                }
            }
            
            if (this.toolbar?.ToolbarItems != null)
            {
                // The cast needs ToolbarItems to be an ObservableCollection and throws
                // InvalidCastException for any other collection type.
                this.ArrangeToolBarLayoutItems((ObservableCollection<BaseToolbarItem>)this.toolbar.ToolbarItems, bounds, xPosition, yPosition, spacing, isHorizontal, isEqualSpace, itemSize);
            }
        }

        /// <summary>
        /// Arranges the leading items within the specified bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the items should be arranged.</param>
        /// <param name="spacing">The spacing between the items.</param>
        /// <param name="isHorizontal">A value indicating whether the items should be arranged horizontally.</param>
        /// <returns>The position of the leading items after they have been arranged.</returns>
        private double ArrangeLeadingItems(Rect bounds, double spacing, bool isHorizontal)
        {
            // Returns 0 when there are no leading items, so the center group can start from the
            // edge.
            if (this.toolbar?.LeadingItems == null || !this.toolbar.LeadingItems.Any())
            {
                return 0;
            }

            var thickness = this.defaultPadding;
            double xPosition;
            var yPosition = bounds.Y;
            double trailingItemsSize;

            // The return value is the extent the leading group takes from its edge. Left-to-right
            // horizontal, it is the x after the last item, padding included. Right-to-left, it
            // starts at 0 and sums the widths and spacing without the half padding. Vertically, it
            // doubles as the running y cursor, starting at half the padding.
            if (isHorizontal)
            {
                if (IsRTL)
                {
                    xPosition = bounds.Width - (thickness / 2);
                    trailingItemsSize = 0;
                }
                else
                {
                    xPosition = bounds.X + (thickness / 2);
                    trailingItemsSize = (thickness / 2);
                }
            }
            else
            {
                xPosition = bounds.X;
                trailingItemsSize = (thickness / 2);
            }

            foreach (var item in this.toolbar.LeadingItems)
            {
                var itemView = item is SfToolbarItem sfToolbarItem ? ToolbarHelper.GetView(sfToolbarItem) : (item as SeparatorToolbarItem)?.DefaultView;

                if (itemView == null || !itemView.IsVisible)
                {
                    continue;
                }

                var childrenItemView = this.Children.FirstOrDefault(c => c == itemView);

                if (childrenItemView == null)
                {
                    continue;
                }

                // Example, left-to-right, padding 8, spacing 5, widths 40 and 30: the first item
                // is placed at 4 and the cursor moves to 49, the second spans 49 to 79, and 79 is
                // returned. Right-to-left with width 300, the items span 256 to 296 and 221 to
                // 251, and 75 is returned. Spacing is skipped after the item that is last in the
                // collection.
                if (isHorizontal)
                {
                    var width = itemView.DesiredSize.Width;

                    if (this.IsRTL)
                    {
                        xPosition -= width;
                        childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));

                        if (item != this.toolbar.LeadingItems.Last())
                        {
                            xPosition -= spacing;
                        }

                        trailingItemsSize += width + ((item != this.toolbar.LeadingItems.Last()) ? spacing : 0);
                    }
                    else
                    {
                        childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                        xPosition += width;
                        if (item != this.toolbar.LeadingItems.Last())
                        {
                            xPosition += spacing;
                        }

                        trailingItemsSize = xPosition;
                    }
                }
                else
                {
                    var height = itemView.DesiredSize.Height;
                    childrenItemView.Arrange(new Rect(xPosition, trailingItemsSize, bounds.Width, height));
                    trailingItemsSize += height;

                    if (item != this.toolbar.LeadingItems.Last())
                    {
                        trailingItemsSize += spacing;
                    }
                }
            }

            return trailingItemsSize;
        }

        /// <summary>
        /// Arranges the trailing items within the given bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the items will be arranged.</param>
        /// <param name="spacing">The spacing between the items.</param>
        /// <param name="isHorizontal">A boolean value indicating whether the items should be arranged horizontally or vertically.</param>
        /// <returns>The total size occupied by the arranged items.</returns>
        private double ArrangeTrailingItems(Rect bounds, double spacing, bool isHorizontal)
        {
            // Returns 0 when there are no trailing items, so the center group can extend to the
            // edge.
            if (this.toolbar?.TrailingItems == null || !this.toolbar.TrailingItems.Any())
            {
                return 0;
            }

            var totalItemsWidth = 0.0;
            var thickness = this.defaultPadding;
            double xPosition;
            double yPosition;

            // Trailing items are placed from the end edge inwards, starting with the last item in
            // the collection, so the collection order reads in the flow direction. The end edge is
            // half the padding in from the right for left-to-right, from the left for
            // right-to-left, and from the bottom for vertical layouts.
            if (isHorizontal)
            {
                if (IsRTL)
                {
                    xPosition = bounds.X + (thickness / 2);
                }
                else
                {
                    xPosition = bounds.Width - (thickness / 2);
                }

                yPosition = bounds.Y;
            }
            else
            {
                xPosition = bounds.X;
                yPosition = bounds.Height - (thickness / 2);
            }

            for (int i = this.toolbar.TrailingItems.Count - 1; i >= 0; i--)
            {
                var item = this.toolbar.TrailingItems[i];
                var itemView = item is SfToolbarItem sfToolbarItem ? ToolbarHelper.GetView(sfToolbarItem) : (item as SeparatorToolbarItem)?.DefaultView;

                if (itemView == null || !itemView.IsVisible)
                {
                    continue;
                }

                var childrenItemView = this.Children.FirstOrDefault(c => c == itemView);

                if (childrenItemView == null)
                {
                    continue;
                }

                // The returned total sums the sizes and the spacing between items, but not the
                // half padding. Example, left-to-right, width 300, padding 8, spacing 5, widths 40
                // then 30: the last item spans 266 to 296 and the cursor moves to 261, the first
                // item spans 221 to 261, and 75 is returned. Spacing is skipped after index 0.
                if (isHorizontal)
                {
                    var width = itemView.DesiredSize.Width;
                    if (IsRTL)
                    {
                        childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                        xPosition += width;
                        if (i > 0)
                        {
                            xPosition += spacing;
                        }

                        totalItemsWidth += width + ((i > 0) ? spacing : 0);
                    }
                    else
                    {
                        xPosition -= width;
                        childrenItemView.Arrange(new Rect(xPosition, yPosition, width, bounds.Height));
                        if (i > 0)
                        {
                            xPosition -= spacing;
                        }

                        totalItemsWidth += width + ((i > 0) ? spacing : 0);
                    }
                }
                else
                {
                    // Vertically, the cursor moves up from the bottom edge, placing each item
                    // above the one that follows it in the collection.
                    var height = itemView.DesiredSize.Height;
                    yPosition -= height;
                    childrenItemView.Arrange(new Rect(xPosition, yPosition, bounds.Width, height));
                    if (i > 0)
                    {
                        yPosition -= spacing;
                    }

                    totalItemsWidth += height + ((i > 0) ? spacing : 0);
                }
            }

            return totalItemsWidth;
        }

        /// <summary>
        /// Arranges the center items within the specified bounds.
        /// </summary>
        /// <param name="bounds">The bounds within which the items should be arranged.</param>
        /// <param name="xPosition">The initial x position for arranging the items.</param>
        /// <param name="yPosition">The initial y position for arranging the items.</param>
        /// <param name="spacing">The spacing between the items.</param>
        /// <param name="isHorizontal">A value indicating whether the items should be arranged horizontally or vertically.</param>
        /// <param name="leadingItemsSize">The total size of the leading items.</param>
        /// <param name="trailingItemsSize">The total size of the trailing items.</param>
        private void ArrangeCenterItems(Rect bounds, double xPosition, double yPosition, double spacing, bool isHorizontal, double leadingItemsSize, double trailingItemsSize)
        {
            if (this.toolbar?.CenterItems == null || !this.toolbar.CenterItems.Any())
            {
                return;
            }

            // The first pass sums the main-axis sizes of the visible center items, with spacing
            // between them but none after the item that is last in the collection.
            var totalItemWidth = 0.0;

            // Calculate total width of center items.
            foreach (var item in this.toolbar.CenterItems)
            {
                var itemView = item is SfToolbarItem sfToolbarItem ? ToolbarHelper.GetView(sfToolbarItem) : (item as SeparatorToolbarItem)?.DefaultView;

                if (itemView != null && itemView.IsVisible)
                {
                    if (isHorizontal)
                    {
                        totalItemWidth += itemView.DesiredSize.Width;
                        if (item != this.toolbar.CenterItems.Last())
                        {
                            totalItemWidth += spacing;
                        }
                    }
                    else
                    {
                        totalItemWidth += itemView.DesiredSize.Height;
                        if (item != this.toolbar.CenterItems.Last())
                        {
                            totalItemWidth += spacing;
                        }
                    }
                }
            }

            // The group is centered in the gap between the two edge groups, then clamped so it
            // starts no earlier than the leading extent and ends no later than the trailing edge.
            // Because the Min is applied last, a group wider than the gap ends at the trailing
            // edge and overlaps the leading side. Example: width 300, leading 79, trailing 75,
            // total 60 give a gap of 146 and a start of 79 + 43 = 122, so the group spans 122 to
            // 182. In right-to-left the trailing extent is on the left.
            if (isHorizontal)
            {
                var availableSpace = bounds.Width - leadingItemsSize - trailingItemsSize;
                var xCenterStart = IsRTL ?
                    trailingItemsSize + ((availableSpace - totalItemWidth) / 2) :
                    leadingItemsSize + ((availableSpace - totalItemWidth) / 2);

                xCenterStart = IsRTL ?
                    Math.Max(xCenterStart, trailingItemsSize) :
                    Math.Max(xCenterStart, leadingItemsSize);

                xCenterStart = IsRTL ?
                    Math.Min(xCenterStart, bounds.Width - leadingItemsSize - totalItemWidth) :
                    Math.Min(xCenterStart, bounds.Width - trailingItemsSize - totalItemWidth);

                xPosition = xCenterStart;
            }
            else
            {
                // Vertically, the same centering and clamping are applied between the top and
                // bottom groups.
                var availableSpace = bounds.Height - leadingItemsSize - trailingItemsSize;
                var yCenterStart = leadingItemsSize + ((availableSpace - totalItemWidth) / 2);

                yCenterStart = Math.Max(yCenterStart, leadingItemsSize);
                yCenterStart = Math.Min(yCenterStart, bounds.Height - trailingItemsSize - totalItemWidth);

                yPosition = yCenterStart;
            }

            // Right-to-left horizontal center items are placed from the right end of the group,
            // xPosition + totalItemWidth, moving leftwards, so the first center item is the
            // rightmost. Each child gets bounds.Y and the full bounds height.
            if (isHorizontal && IsRTL)
            {
                var reversedXPosition = xPosition + totalItemWidth;
                foreach (var item in this.toolbar.CenterItems)
                {
                    var itemView = item is SfToolbarItem sfToolbarItem ? ToolbarHelper.GetView(sfToolbarItem) : (item as SeparatorToolbarItem)?.DefaultView;

                    if (itemView == null || !itemView.IsVisible)
                    {
                        continue;
                    }

                    var childrenItemView = this.Children.FirstOrDefault(c => c == itemView);

                    if (childrenItemView == null)
                    {
                        continue;
                    }

                    var width = itemView.DesiredSize.Width;
                    reversedXPosition -= width;
                    childrenItemView.Arrange(new Rect(reversedXPosition, bounds.Y, width, bounds.Height));
                    if (item != this.toolbar.CenterItems.Last())
                    {
                        reversedXPosition -= spacing;
                    }
                }
            }
            else
            {
                // Otherwise items are placed forwards from the computed start. Horizontally y is
                // bounds.Y, vertically x is bounds.X, and each child takes the full cross-axis
                // size.
                foreach (var item in this.toolbar.CenterItems)
                {
                    var itemView = item is SfToolbarItem sfItem ? ToolbarHelper.GetView(sfItem) : (item as SeparatorToolbarItem)?.DefaultView;

                    if (itemView == null || !itemView.IsVisible)
                    {
                        continue;
                    }

                    var childrenItemView = this.Children.FirstOrDefault(c => c == itemView);

                    if (childrenItemView == null)
                    {
                        continue;
                    }

                    if (isHorizontal)
                    {
                        var width = itemView.DesiredSize.Width;
                        childrenItemView.Arrange(new Rect(xPosition, bounds.Y, width, bounds.Height));
                        xPosition += width;
                        if (item != this.toolbar.CenterItems.Last())
                        {
                            xPosition += spacing;
                        }
                    }
                    else
                    {
                        var height = itemView.DesiredSize.Height;
                        childrenItemView.Arrange(new Rect(bounds.X, yPosition, bounds.Width, height));
                        yPosition += height;
                        if (item != this.toolbar.CenterItems.Last())
                        {
                            yPosition += spacing;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the selected toolbar item based on the given selected point.
        /// </summary>
        /// <param name="selectedPoint">The selected point.</param>
        /// <returns>The selected toolbar item.</returns>
        private SfToolbarItem? GetSelectedToolbarItem(Point selectedPoint)
        {
            // Only SfToolbarItem entries are tested, so separators never match. The first item
            // whose visible View or DefaultView has arranged Bounds containing the point wins.
            // ToolbarItems is searched first; with edge groups, the leading and trailing
            // collections are searched after it.
            if (this.HasLeadingOrTrailingItems())
            {
                var items = this.toolbar?.ToolbarItems?.Concat((this.toolbar.LeadingItems ?? Enumerable.Empty<BaseToolbarItem>()).Concat(this.toolbar.TrailingItems ?? Enumerable.Empty<BaseToolbarItem>())).OfType<SfToolbarItem>();
                return items?.FirstOrDefault(x =>
                    (x.View?.IsVisible == true && x.View.Bounds.Contains(selectedPoint)) ||
                    ((x.DefaultView?.IsVisible == true) && x.DefaultView.Bounds.Contains(selectedPoint)));
            }
            else
            {
                return this.toolbar?.ToolbarItems?.OfType<SfToolbarItem>().FirstOrDefault(x => (x.View?.IsVisible == true && x.View.Bounds.Contains(selectedPoint)) || ((x.DefaultView?.IsVisible == true) && x.DefaultView.Bounds.Contains(selectedPoint)));
            }
        }

        /// <summary>
        /// Determines whether the toolbar has leading or trailing items.
        /// </summary>
        /// <returns><c>true</c> if the toolbar has leading or trailing items; otherwise, <c>false</c>.</returns>
        private bool HasLeadingOrTrailingItems()
        {
            // Center items alone do not count, so a toolbar whose items are all centered uses the
            // sequential arrangement and the plain hit test.
            return (this.toolbar?.LeadingItems != null && this.toolbar.LeadingItems.Any()) || (this.toolbar?.TrailingItems != null && this.toolbar.TrailingItems.Any());
        }

        /// <summary>
        /// Raises the toolbar item clicked event.
        /// </summary>
        /// <param name="toolbarItem">The toolbar item that was clicked.</param>
        private void OnToolbarItemClicked(SfToolbarItem toolbarItem)
        {
            // The click is honored only for an item whose resolved view exists and is enabled. The
            // tapped event receives the new item and the previously selected one, and
            // ToolbarHelper then updates the selection state of both.
            var view = ToolbarHelper.GetView(toolbarItem);

            if (toolbarItem != null && view != null && view.IsEnabled && this.toolbar != null)
            {
                this.toolbar.InvokeTappedEvent(toolbarItem, this.selectedToolbarItem);
                ToolbarHelper.UpdateItemSelection(toolbarItem, this.selectedToolbarItem, this.toolbar);
                // When the previous selection sits in the overflow list, its more-item view is
                // refreshed through the toolbar's UpdateMoreItemView.
                if (this.toolbar.MoreItems != null && this.selectedToolbarItem != null)
                {
                    if (this.toolbar.MoreItems.Contains(this.selectedToolbarItem))
                    {
                        this.toolbar.UpdateMoreItemView(null, this.selectedToolbarItem);
                    }
                }

                // The new item becomes the stored selection before the tooltip is hidden. An item
                // with an OverlayToolbar then makes that toolbar visible.
                this.selectedToolbarItem = toolbarItem;
                this.UpdatePopup(null);
                if(toolbarItem.OverlayToolbar != null)
                {
                    toolbarItem.OverlayToolbar.IsVisible = true;
                }
            }
        }
        #endregion
    }
}
