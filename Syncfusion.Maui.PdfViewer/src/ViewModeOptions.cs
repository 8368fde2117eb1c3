/*
 * Builds a vertical dropdown of two page layout choices for the PDF viewer and keeps its highlight
 * in step with the viewer's PageLayoutMode. The constructor fills the scrollable toolbar through
 * AddItems and then wires tap and pointer events. The pointer handler paints hover and pressed
 * colors, while the tap handler switches the layout, hides the options layout and moves the
 * selection highlight. Both handlers read and write iconView, the item last reached by the
 * pointer, and selectedIconView, the item for the current mode. DisposeItem unsubscribes the
 * handlers and tears down all three inner toolbars, after which the instance holds no toolbars,
 * items or viewer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Toolbar;
namespace Syncfusion.Maui.PdfViewer
{
    internal class ViewModeOptions : Toolbar
    {
        private SfPdfViewer? pdfViewer;

        /// <summary>
        /// View most recently reached by a pointer event; the touch handler clears its background
        /// when the pointer moves on, unless it is also the selected view.
        /// </summary>
        private View? iconView = null;

        private bool isIconViewSelected;

        private ToolbarItem? selectedToolbarItem;

        /// <summary>
        /// View whose background marks the current layout mode; AddItems sets it for the matching
        /// entry and every recognised tap replaces it.
        /// </summary>
        private View? selectedIconView = null;

        /// <summary>
        /// Wrapper for the most recently added entry, so after AddItems it refers to the last
        /// dictionary entry.
        /// </summary>
        private ToolbarItem? pdfViewerToolbarItem;

        /// <summary>
        /// Localized label, falling back to the English text when the resource lookup returns null.
        /// </summary>
        private string continuousPageText = SfPdfViewerResources.GetLocalizedString("ContinuousPage") ?? "Continuous page";

        private string pageByPageText = SfPdfViewerResources.GetLocalizedString("PageByPage") ?? "Page by page";

        public ViewModeOptions(SfPdfViewer pdfviewer)
        {
            pdfViewer = pdfviewer;
            Name = "ViewModeDropDown";
            Items = new ToolbarItemCollection(this);
            if (ScrollableToolbar != null)
            {
               ScrollableToolbar.Orientation = Syncfusion.Maui.Toolbar.ToolbarOrientation.Vertical;
            }
            // Keys are fixed English names that become each SfToolbarItem's Name, which the tap
            // and touch handlers compare against literals; the tuple holds the icon glyph and the
            // localized label shown to the user.
            var Tag = new Dictionary<string, (string, string)>
            {
                 { "Continuous page", (ToolbarMaterialFontName.ContinuousPage, continuousPageText) },
                 { "Page by page", (ToolbarMaterialFontName.SinglePage, pageByPageText) }
            };
            AddItems(Tag);
            if (ScrollableToolbar != null)
            {
#pragma warning disable 
                ScrollableToolbar.AutomationId = Name;
#pragma warning restore 
                ScrollableToolbar.Background = new SolidColorBrush(pdfViewer.ViewModeOptionBackgroundColor);
                // DisposeItem removes both subscriptions before tearing the toolbar down.
                ScrollableToolbar.Tapped += ScrollableToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += ScrollableToolbar_Touch;
            }
        }

        /// <summary>
        /// The scrollable toolbar is emptied first so repeated calls do not duplicate its entries;
        /// each map entry then becomes an icon-and-label button, added both as an SfToolbarItem and
        /// as a ToolbarItem wrapper in Items, and the entry for the current mode is
        /// pre-highlighted.
        /// </summary>
        internal void AddItems(Dictionary<string, (string, string)> ToolbarIconsItems)
        {
            if (ScrollableToolbar?.Items != null)
            {
                // Clear the Items collection
                ScrollableToolbar.Items.Clear();
            }
            bool isRightToLeft = pdfViewer != null && pdfViewer.FlowDirection == FlowDirection.RightToLeft;
            foreach (var item in ToolbarIconsItems)
            {
                ToolbarButtonIcon? toolbarItemsIcon = new ToolbarButtonIcon(item.Value.Item1, item.Value.Item2, true, true);
                if (pdfViewer != null)
                {
                    if (toolbarItemsIcon != null && toolbarItemsIcon.IconLabel != null && toolbarItemsIcon.IconNameLabel != null)
                    {
                        toolbarItemsIcon.IconLabel.TextColor = pdfViewer.ViewModeOptionTextColor;
                        toolbarItemsIcon.IconNameLabel.TextColor = pdfViewer.ViewModeOptionTextColor;
                        // Adding small space between Icon and text node
                        if(toolbarItemsIcon.IconLabel!=null)
                        toolbarItemsIcon.IconLabel.Padding = new Microsoft.Maui.Thickness(16, 0, 0, 0);
                    }
                }
                bool isSelected = false;
                if (pdfViewer != null && toolbarItemsIcon != null)
                {
                    // Because && binds tighter than ||, this reads as (continuous mode and key
                    // equals continuousPageText) or (single mode and key equals pageByPageText).
                    if (pdfViewer.PageLayoutMode == PageLayoutMode.Continuous && item.Key == continuousPageText || (pdfViewer.PageLayoutMode == PageLayoutMode.Single) && item.Key == pageByPageText)
                    {
                        isSelected = true;
                        this.iconView = toolbarItemsIcon;
                        this.selectedIconView = toolbarItemsIcon;
                        this.isIconViewSelected = true;
                        // The initial selection gets the same pressed color a tap applies, so the
                        // current mode already looks chosen when the dropdown opens.
                        toolbarItemsIcon.BackgroundColor = pdfViewer.ViewModeOptionPressedColor;
                    }
                }
                // Add items inside the toolbar
                ScrollableToolbar?.Items?.Add(new SfToolbarItem { View = toolbarItemsIcon, Alignment = ToolbarItemAlignment.Left, Name = item.Key });
                if (toolbarItemsIcon != null)
                {
                    // For example, Name "ViewModeDropDown" plus key "Page by page" gives
                    // "ViewModeDropDownPage by page", which serves as both automation id and
                    // semantic description.
                    string itemID = Name + item.Key;
#pragma warning disable
                    toolbarItemsIcon.AutomationId = itemID;
#pragma warning restore
                    SemanticProperties.SetDescription(toolbarItemsIcon, itemID);
                    this.pdfViewerToolbarItem = new ToolbarItem(toolbarItemsIcon, item.Key);
                    if (isSelected)
                    {
                        // Only the entry that matched the current mode sets this.
                        this.selectedToolbarItem = this.pdfViewerToolbarItem;
                    }
                    Items?.AddExistingItem(this.pdfViewerToolbarItem);
                }
            }
        }

        /// <summary>
        /// The item whose Name matches the current PageLayoutMode keeps a colored background for
        /// every pointer action: the pressed color on an enabled press and the hover color
        /// otherwise, including on exit. Other items turn pressed on press, hover on enter or move
        /// while enabled, and transparent on exit.
        /// </summary>
        private void ScrollableToolbar_Touch(object sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // Maps the viewer's mode to the English item name, e.g. Single gives "Page by page"; a
            // null viewer also falls to "Page by page".
            var selectedIndex = this.pdfViewer?.PageLayoutMode == PageLayoutMode.Continuous ? "Continuous page" : "Page by page";
            var isIconSelected = e.ToolbarItem?.Name == selectedIndex;
            var currentIconView = e?.ToolbarItem?.View;

            // When the pointer reaches a different view, the previous one is cleared unless it is
            // the selected view, so the selection highlight survives hover passing over the other
            // item.
            if (this.iconView != null && !this.iconView.Equals(currentIconView) && !this.iconView.Equals(this.selectedIconView))
                this.iconView.BackgroundColor = Colors.Transparent;

            this.iconView = currentIconView;
            this.isIconViewSelected = isIconSelected;

            if(this.iconView != null && pdfViewer != null)
            { 
                if (isIconSelected)
                {
                    if(e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && this.iconView.IsEnabled)
                        this.iconView.BackgroundColor = pdfViewer.ViewModeOptionPressedColor;
                    else
                        this.iconView.BackgroundColor = pdfViewer.ViewModeOptionHoverColor;
                }
                else
                {
                    if(e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && this.iconView.IsEnabled)
                        this.iconView.BackgroundColor = pdfViewer.ViewModeOptionPressedColor;
                    else if ((e != null && e.PointerActions == ToolbarItemPointerActions.Entered || (e != null && e.PointerActions == ToolbarItemPointerActions.Moved)) && this.iconView.IsEnabled)
                        this.iconView.BackgroundColor = pdfViewer.ViewModeOptionHoverColor;
                    else if (e != null && e.PointerActions == ToolbarItemPointerActions.Exited)
                        this.iconView.BackgroundColor = Colors.Transparent;
                }
            }
        }

        /// <summary>
        /// Taps on an item with no name, or while no viewer is attached, are ignored. Any other
        /// named item gets accessibility text and clears the previous highlight; only the two
        /// English names also change the layout.
        /// </summary>
        private void ScrollableToolbar_Tapped(object sender, ToolbarTappedEventArgs e)
        {
            string? selectedElement = e.NewToolbarItem?.Name;
            if (selectedElement == null || pdfViewer ==null)
            {
                return;
            }
            if (e?.NewToolbarItem?.View != null)
            {
                e.NewToolbarItem.View.SetAccessibility(selectedElement, "", SemanticHeadingLevel.None);
            }
            // Existing background color changed to transparent.
            if (this.selectedIconView != null && !this.selectedIconView.Equals(e?.NewToolbarItem?.View))
            {
                this.selectedIconView.BackgroundColor = Colors.Transparent;
            }
            // Compared with the English key, not the localized label, because AddItems set Name
            // from the dictionary key.
            if (selectedElement.Equals("Continuous page"))
            {
                // Hiding the options layout closes the dropdown once a mode is picked.
                if(pdfViewer.ViewModeOptionsLayout!=null)
                pdfViewer.ViewModeOptionsLayout.IsVisible = false;
                pdfViewer.PageLayoutMode = PageLayoutMode.Continuous;
                if (e?.NewToolbarItem?.View != null)
                {
                    View toolbarItemView = e.NewToolbarItem.View;
                        toolbarItemView.BackgroundColor = pdfViewer.ViewModeOptionPressedColor;
                    this.selectedIconView = toolbarItemView;
                    // isIconViewSelected becomes true only when the tapped view is also the one
                    // the touch handler last tracked.
                    if (this.iconView != null && this.iconView.Equals(toolbarItemView)) 
                    {
                        this.isIconViewSelected = true;
                    }
                }
            }
            else if (selectedElement.Equals("Page by page"))
            {
                if(pdfViewer.ViewModeOptionsLayout!=null)
                pdfViewer.ViewModeOptionsLayout.IsVisible = false;
                // Same steps as the continuous branch, applying Single instead.
                pdfViewer.PageLayoutMode = PageLayoutMode.Single;
                if (e?.NewToolbarItem?.View != null)
                {
                    View toolbarItemView = e.NewToolbarItem.View;
                    toolbarItemView.BackgroundColor = pdfViewer.ViewModeOptionPressedColor;
                    this.selectedIconView = toolbarItemView;
                    if (this.iconView != null && this.iconView.Equals(toolbarItemView))
                    {
                        this.isIconViewSelected = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// Event handlers are detached first. Then the scrollable, fixed and overlay toolbars each
        /// have their item views' handlers disconnected and view references dropped before the
        /// toolbar is cleared and nulled; only the scrollable toolbar is also disposed. Afterwards
        /// Items, Name and pdfViewer are null, so the null-conditional calls elsewhere find nothing
        /// to act on.
        /// </summary>
        internal void DisposeItem()
        {
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= ScrollableToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= ScrollableToolbar_Touch;
            }

            // Dispose views hosted in the ScrollableToolbar
            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item)
                    {
                        if (item.View is VisualElement ve && ve.Handler != null)
                        {
                            ve.Handler.DisconnectHandler();
                        }

                        // Null the references
                        item.View = null;
                    }
                }
            }

            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null;

            // Dispose views hosted in the FixedToolbar
            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem item)
                    {
                        if (item.View is View view)
                            view.DisconnectHandlers();  // Detach native handler safely
                        item.View = null;
                    }
                }
            }

            FixedToolbar?.Handler?.DisconnectHandler();
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;

            // Dispose views hosted in the OverlayToolbar (if any)
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem item)
                    {
                        if (item.View is View view)
                            view.DisconnectHandlers();  // Detach native handler safely
                        item.View = null;
                    }
                }
            }
            OverlayToolbar?.Handler?.DisconnectHandler();
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;

            // Parent references
            FixedToolbarView = null;

            // Toolbar item disposal
            iconView = null;

            // i is never incremented: each pass reads index 0, disconnects its handlers and
            // removes it, so the count shrinks until it reaches zero and the condition fails.
            for (int i = 0; Items?.toolbarItems?.Count is int count && i < count;)
            {
                var item = Items?.toolbarItems[i];
                item?.View?.DisconnectHandlers();
                Items?.toolbarItems.Remove(item!);
            }

            Items?.toolbarItems.Clear();
            Items = null;
            Name = null;
            pdfViewer = null;
        }

        /// <summary>
        /// Left empty, so visibility requests coming through the base class have no effect on this
        /// dropdown.
        /// </summary>
        internal override void ChangeVisibility(bool isVisible)
        {
           
        }

        /// <summary>
        /// Alignment is picked by comparing i with the counts of left- and center-aligned items.
        /// With this dropdown's two left items, leftAlignedCount is 2 and centerAlignedCount is 0:
        /// i = 1 inserts a Left item at position 1, i = 2 fails both tests and inserts a Right item
        /// at position 2, and i = -1 appends a Center item.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (ScrollableToolbar?.Items == null) return;
            var items = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();
            int leftAlignedCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Left);
            int centerAlignedCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Center);
            var sfToolbarItem = new SfToolbarItem { View = toolbarItem.View, Name = toolbarItem.Name };
            if (i >= 0)
            {
                if (i < leftAlignedCount)
                {
                    sfToolbarItem.Alignment = ToolbarItemAlignment.Left;
                    items.Insert(i, sfToolbarItem);
                }
                else if (i < centerAlignedCount)
                {
                    sfToolbarItem.Alignment = ToolbarItemAlignment.Center;
                    items.Insert(i, sfToolbarItem);
                }
                else
                {
                    sfToolbarItem.Alignment = ToolbarItemAlignment.Right;
                    items.Insert(i, sfToolbarItem);
                }
            }
            else
            {
                sfToolbarItem.Alignment = ToolbarItemAlignment.Center;
                items.Add(sfToolbarItem);
            }
            // items is a detached copy made by ToList, so the change only takes effect when a new
            // collection is assigned back to the toolbar.
            ScrollableToolbar.Items = new ObservableCollection<BaseToolbarItem>(items);
        }
    }
}
