/*
 * Builds and runs the mobile top toolbar of the PDF viewer. The constructor creates leading Undo
 * and Redo icons and trailing ZoomMode, PageSettings, Search and MoreItem icons through AddItems.
 * AddItems places each icon in the scrollable toolbar and the Items collection and hooks
 * Icon_PropertyChanged, which keeps the viewer's open popups placed under their icons.
 * TopToolbar_Tapped dispatches on the item name: it runs the undo or redo command, or lazily
 * creates a popup on the shared pdfViewer, places it under the icon and hides the other popups.
 * Touch and long-press handlers draw the pressed highlight and show tooltips, and DisposeItem
 * unhooks all of this and nulls the shared references.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Toolbar;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Keeps iconView as the last touched icon, so the next touch can clear its highlight before
    /// the new icon gets one.
    /// </summary>
    internal class TopToolbarView : Toolbar
    {
        /// <summary>
        /// SfPdfViewer.
        /// </summary>
        private SfPdfViewer? pdfViewer;

        /// <summary>
        /// Icon view.
        /// </summary>
        private View? iconView;

        /// <summary>
        /// Gets or sets the toolbar item.
        /// </summary>
        /// <value>The toolbar item.</value>
        internal SfToolbarItem? UndoView { get; set; }

        /// <summary>
        /// Set in AddItems to the SfToolbarItem just added for the "Redo" key, which is always the
        /// last item in the scrollable toolbar at that moment.
        /// </summary>
        internal SfToolbarItem? RedoView { get; set; }

        internal SfToolbarItem? SelectView { get; set; }

        internal SfToolbarItem? EraserView { get; set; }

        /// <summary>
        /// Unlike the SfToolbarItem properties, this holds the ToolbarItem wrapper that AddItems
        /// creates for the "ZoomMode" key and registers in Items.
        /// </summary>
        internal ToolbarItem? ZoomView { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="TopToolbarView"/> class.
        /// </summary>
        internal TopToolbarView(SfPdfViewer pdfviewer)
        {
            // Stored first because the constructor and the icon handlers read the viewer's colours
            // and popup views from this field.
            pdfViewer = pdfviewer;
            // Must be set before AddItems, because every icon's AutomationId is built as Name plus
            // key, for example "TopToolbarUndo".
            Name = "TopToolbar";
            // Items must exist before AddItems runs, since AddItems registers each wrapper through
            // Items?.AddExistingItem and would silently skip it if Items were null.
            Items = new ToolbarItemCollection(this);
            // Keys become item names. TopToolbar_Tapped, Icon_PropertyChanged and ShowTooltip look
            // items up by these exact strings, so renaming a key breaks those lookups. AddItems
            // hides Undo and Redo when it adds them.
            Dictionary<string, string> leadingToolbarItems = new Dictionary<string, string>
            {
                { "Undo", ToolbarMaterialFontName.Undo },
                { "Redo", ToolbarMaterialFontName.Redo }
            };
            this.AddItems(leadingToolbarItems, true);

            // Added with Trailing alignment; AddItems also hides the ZoomMode icon when it creates
            // it.
            Dictionary<string, string> trailingToolbarItems = new Dictionary<string, string>
            {
                { "ZoomMode", ToolbarMaterialFontName.ZoomMode },
                { "PageSettings", ToolbarMaterialFontName.PageSettings },
                { "Search", ToolbarMaterialFontName.Search },
                { "MoreItem", ToolbarMaterialFontName.MoreOption },
            };
            this.AddItems(trailingToolbarItems, false);

            // ScrollableToolbar comes from the base Toolbar; if it is null, AddItems has added
            // nothing and no handlers are attached.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = pdfViewer.MobileToolbarBackgroundColor;
                // DisposeItem removes exactly these three subscriptions, so any handler added here
                // also needs removing there.
                ScrollableToolbar.Tapped += this.TopToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += this.TopToolbar_Touch;
                ScrollableToolbar.ItemLongPressed += this.TopToolbar_LongPressed;
            }

            // Every icon starts disabled until EnableTopToolbarIcons is called. TopToolbar_Touch
            // only highlights enabled icons.
            this.DisableTopToolbarIcons();
        }

        /// <summary>
        /// Tears the toolbar down in a fixed order. It unsubscribes the events first, then removes
        /// the Items wrappers. Next it disconnects and clears the views of the scrollable, fixed
        /// and overlay toolbars, and finally it nulls the item properties and pdfViewer. After this
        /// call the instance cannot add items, and the handlers only reach the viewer through null
        /// checks.
        /// </summary>
        internal void DisposeItem()
        {
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= this.TopToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= this.TopToolbar_Touch;
                ScrollableToolbar.ItemLongPressed -= this.TopToolbar_LongPressed;
            }
            if (Items?.toolbarItems != null && Items.toolbarItems.Count > 0)
            {
                // Iterates a copy, so removing wrappers from Items inside the loop cannot disturb
                // the enumeration even if that removal changes toolbarItems.
                var toolbarItems = Items?.toolbarItems?.ToList();
                if (toolbarItems != null)
                {
                    foreach (var toolbarItem in toolbarItems)
                    {
                        if (toolbarItem.View != null)
                        {
                            var button = toolbarItem.View as ToolbarButtonIcon;
                            if (button != null)
                            {
                                // A ToolbarButtonIcon's inner content is disconnected and detached
                                // before the button itself is disconnected.
                                button.Content?.DisconnectHandlers();
                                button.Content = null;
                            }
                            // Removes the PropertyChanged subscription added in AddItems, so the
                            // icon no longer calls back into this toolbar.
                            toolbarItem.View.PropertyChanged -= this.Icon_PropertyChanged;
                            toolbarItem.View.DisconnectHandlers();
                            toolbarItem.View = null;
                        }

                        Items?.Remove(toolbarItem);
                    }
                    // Clears only the local copy; the wrappers were already removed from Items one
                    // by one above.
                    toolbarItems.Clear();
                }
            }
            if (ScrollableToolbar?.Items != null)
            {
                // For each SfToolbarItem with a view, the more-item, default and main views are
                // all disconnected and then nulled.
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    SfToolbarItem? item = ScrollableToolbar.Items[i] as SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            // Order matters here: the items are cleared, the toolbar is disposed and emptied, its
            // handler is disconnected and detached, and only then is the reference dropped.
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            if (ScrollableToolbar != null) ScrollableToolbar.Handler = null;
            ScrollableToolbar = null;
            // Same per-item teardown as the scrollable toolbar, applied to the fixed toolbar.
            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    SfToolbarItem? item = FixedToolbar.Items[i] as SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;
            // Same per-item teardown again, applied to the overlay toolbar.
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    SfToolbarItem? item = OverlayToolbar.Items[i] as SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            OverlayToolbar?.DisconnectHandlers();
            FixedToolbarView?.DisconnectHandlers();
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;
            FixedToolbarView?.Handler?.DisconnectHandler();
            FixedToolbarView = null;
            // Drops the last touched icon, so a later touch event cannot restore the background on
            // a disposed view.
            iconView = null;
            // The item properties are disconnected from their handlers before their references are
            // dropped. ZoomView is a plain ToolbarItem and is only nulled.
            if (UndoView != null)
            {
                UndoView?.Handler?.DisconnectHandler();
                UndoView = null;
            }
            RedoView?.Handler?.DisconnectHandler();
            RedoView = null;
            SelectView?.Handler?.DisconnectHandler();
            SelectView = null;
            EraserView?.Handler?.DisconnectHandler();
            EraserView = null;
            ZoomView = null;
            for (var i = 0; i < Items?.toolbarItems?.Count; i++)
            {
                ToolbarItem item = this.Items.toolbarItems[i];
                Items?.toolbarItems.Remove(item);
            }
            Items?.toolbarItems.Clear();
            // With Items null, AddItems can no longer register wrappers, and DisposeItem's own
            // Items checks become no-ops.
            Items = null;
            Name = null;
            // Nulled last because the teardown steps above run before the reference is dropped.
            // The event handlers check pdfViewer for null.
            pdfViewer = null;
        }
        /// <summary>
        /// Adds the items.
        /// </summary>
        internal void AddItems(Dictionary<string,string> ToolbarIconsItems, bool isLeadingItems)
        {
            // Each entry's key becomes the item name and automation suffix; its value is the glyph
            // passed to ToolbarButtonIcon.
            for (int i = 0; i < ToolbarIconsItems.Count; i++)
            {
                KeyValuePair<string, string> item = ToolbarIconsItems.ElementAt(i);
                View icon;
                // A value of "Separator" produces a hidden vertical separator with 4-unit side
                // margins and 20.5-unit top and bottom margins instead of a button.
                if (item.Value.Equals("Separator"))
                {
                    icon = new SeparatorView(true);
                    icon.Background = Color.FromArgb("#CAC4D0");
                    icon.Margin = new Thickness(4, 20.5, 4, 20.5);
                    icon.IsVisible = false;
                }
                else if (item.Key.Equals("ZoomMode"))
                {
                    // The ZoomMode button takes a second glyph argument, gets no margin and starts
                    // hidden.
                    icon = new ToolbarButtonIcon(item.Value, "\uE701");
                    icon.IsVisible = false;
                }
                else
                {
                    // Every other key becomes a plain icon button with 4-unit horizontal and
                    // 12-unit vertical margins.
                    icon = new ToolbarButtonIcon(item.Value);
                    icon.Margin = new Thickness(4, 12, 4, 12);
                }
                // Layout changes such as X or Width raise PropertyChanged on each icon, so
                // Icon_PropertyChanged can reposition any popup already open under it.
                icon.PropertyChanged += Icon_PropertyChanged;
                // Without a scrollable toolbar the icon is created and subscribed but is not added
                // anywhere, not even to Items.
                if (ScrollableToolbar != null)
                {
                    if (isLeadingItems)
                    {
                        // Leading items use the key as the SfToolbarItem name. That name is what
                        // the tap, position and tooltip code later matches on.
                        ScrollableToolbar?.Items?.Add(new SfToolbarItem() { View = icon,Alignment = ToolbarItemAlignment.Leading, Name = item.Key });
                        if (item.Key.Equals("Undo"))
                        {
                            icon.IsVisible = false;
                            // The item was just appended, so Count - 1 is its index. The cast
                            // holds because only SfToolbarItem instances are added here.
                            UndoView = (SfToolbarItem?)ScrollableToolbar?.Items?[ScrollableToolbar.Items.Count - 1];
                        }
                        if (item.Key.Equals("Redo"))
                        {
                            icon.IsVisible = false;
                            RedoView = (SfToolbarItem?)ScrollableToolbar?.Items?[ScrollableToolbar.Items.Count - 1];
                        }
                    }
                    else
                    {
                        ScrollableToolbar?.Items?.Add(new SfToolbarItem() { View = icon,Alignment = ToolbarItemAlignment.Trailing, Name = item.Key });
                        // Trailing items named "Select" or "Eraser" also start hidden.
                        if (item.Key.Equals("Select"))
                        {
                            icon.IsVisible = false;
                        }
                        if (item.Key.Equals("Eraser"))
                        {
                            icon.IsVisible = false;
                        }
                    }
                    // For example, Name "TopToolbar" and key "Search" give "TopToolbarSearch". The
                    // same string is also used as the icon's screen-reader description.
                    var automationId = Name+item.Key;
                    icon.AutomationId = automationId;
                    SemanticProperties.SetDescription(icon, automationId);
                    // The ToolbarItem wrapper pairs the view with its key and is what Items and
                    // DisposeItem track; the wrapper for ZoomMode is kept in ZoomView.
                    var toolbarItem = new ToolbarItem(icon, item.Key);
                    if (item.Key.Equals("ZoomMode")) ZoomView = toolbarItem;
                    Items?.AddExistingItem(toolbarItem);
                }
            }
        }

        /// <summary>
        /// Handles the PropertyChanged event of the Icon control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void Icon_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Read once per change and used to measure each icon's offset from the right edge when
            // the toolbar layout is right-to-left.
            bool isRightAligned = ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null && ScrollableToolbar.ToolbarLayout.IsRTL;
            // The more-options popup is repositioned only when its layout exists and its toolbar
            // has items, which happens after the first MoreItem tap.
            if (pdfViewer != null && pdfViewer.MoreOptionToolbarLayoutViewMobile != null
                && pdfViewer?.MoreOptionToolbarViewMobile?.ScrollableToolbar?.Items != null)
            {
                // Finds the MoreItem icon by name each time rather than caching it, so the lookup
                // follows the current item list.
                var moreViewItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(i => i.Name == "MoreItem")?.View;
                if (moreViewItem != null)
                {
                    // Skips icons that have not been measured yet, since X or Width of 0 would
                    // place the popup wrongly.
                    if (moreViewItem.X > 0 && moreViewItem.Width > 0 && ScrollableToolbar != null)
                    {
                        // Example: toolbar width 400, icon X 300, icon width 40. Right-to-left
                        // gives 400 - 300 - 40 = 60, left-to-right gives 300. The margin is
                        // xPosition + 20 - MoreOptionToolbarWidth, so with the WidthRequest set in
                        // TopToolbar_Tapped the popup's right edge lines up with the icon's
                        // centre.
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - moreViewItem.X - moreViewItem.Width : moreViewItem.X;
                        pdfViewer.MoreOptionToolbarLayoutViewMobile.Margin = new Thickness(xPosition + moreViewItem.Width / 2 - ToolbarConstants.MoreOptionToolbarWidth, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                }
            }
            if (pdfViewer != null  && pdfViewer.PageSettingsLayoutViewMobile != null)
            {
                var pageSettingsItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(i => i.Name == "PageSettings")?.View;
                if (pageSettingsItem != null)
                {
                    if (pageSettingsItem.X > 0 && pageSettingsItem.Width > 0 && ScrollableToolbar != null)
                    {
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - pageSettingsItem.X - pageSettingsItem.Width : pageSettingsItem.X;
                        // Uses the same placement as the more-options popup, shifted a further 100
                        // units left. This must stay equal to the offset used when
                        // TopToolbar_Tapped first creates the page settings popup.
                        pdfViewer.PageSettingsLayoutViewMobile.Margin = new Thickness(xPosition + pageSettingsItem.Width / 2 - ToolbarConstants.MoreOptionToolbarWidth - 100, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                }
            }
            if (pdfViewer != null && pdfViewer.ZoomModeViewMobile != null)
            {
                var zoomModeItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(i => i.Name == "ZoomMode")?.View;
                if (zoomModeItem != null)
                {
                    if (zoomModeItem.X > 0 && zoomModeItem.Width > 0 && ScrollableToolbar != null)
                    {
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - zoomModeItem.X - zoomModeItem.Width : zoomModeItem.X;
                        // Shifted 125 units left, matching the offset used when TopToolbar_Tapped
                        // first creates the zoom mode popup.
                        pdfViewer.ZoomModeViewMobile.Margin = new Thickness(xPosition + zoomModeItem.Width / 2
                            - ToolbarConstants.MoreOptionToolbarWidth - 125, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                }
            }
        }
        /// <summary>
        /// Disables the top toolbar icons.
        /// </summary>
        public void DisableTopToolbarIcons()
        {
            // Touches only SfToolbarItem entries that have a view; other item types are left as
            // they are.
            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    SfToolbarItem? item = ScrollableToolbar.Items[i] as SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.View.IsEnabled = false;
                    }
                }
            }
        }
        /// <summary>
        /// Enables the top toolbar icons.
        /// </summary>
        public void EnableTopToolbarIcons()
        {
            // Mirror of DisableTopToolbarIcons, restoring IsEnabled on the same set of views.
            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    SfToolbarItem? item = ScrollableToolbar.Items[i] as SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.View.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the LongPressed event of the TopToolbar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.Maui.Toolbar.ToolbarItemLongPressedEventArgs"/> instance containing the event data.</param>
        private void TopToolbar_LongPressed(object? sender, ToolbarItemLongPressedEventArgs e)
        {
            // Long presses on items without a view produce no tooltip.
            if (e.ToolbarItem?.View == null)
            {
                return;
            }
            // The item name doubles as the resource key for the tooltip text.
            ShowTooltip(e.ToolbarItem, e.ToolbarItem.Name);
        }

        /// <summary>
		/// Show tooltip based on toolbar item
		/// </summary>
        private void ShowTooltip(SfToolbarItem toolbarItem, string name)
        {
            View? toolbarItemView = null;
            if (toolbarItem.View != null)
            {
                toolbarItemView = toolbarItem.View;
            }

            // Two item names differ from their resource keys and are mapped here; every other name
            // is looked up as is.
            if (name == "PageSettings")
            {
                name = "PageLayoutMode";
            }
            else if (name == "MoreItem")
            {
                name = "MoreItems";
            }
            double toolbarItemX = 0;
            double toolbarItemY = 0;
            // Coordinates are taken only when the viewer's mobile top grid exists; otherwise the
            // tooltip is anchored at 0,0 with the icon's size.
            if (pdfViewer != null && pdfViewer.TopToolbarGridViewMobile != null && toolbarItemView != null)
            {
                toolbarItemY = toolbarItemView.Y;
                toolbarItemX = toolbarItemView.X;
            }
            string tipText = SfPdfViewerResources.GetLocalizedString(name);
            // Falls back to the resource key itself when no localized text is found.
            if (string.IsNullOrEmpty(tipText))
            {
                tipText = name;
            }
            // A horizontal toolbar shows the tip below the icon; any other orientation shows it to
            // the left.
            bool isHorizontal = ScrollableToolbar?.Orientation == ToolbarOrientation.Horizontal;
            if (toolbarItemView != null && pdfViewer != null)
            {
                var rect = new Rect
                {
                    X = toolbarItemX!,
                    Y = toolbarItemY!,
                    Width = toolbarItemView.Width,
                    Height = toolbarItemView.Height
                };
                if (pdfViewer.FlowDirection == FlowDirection.RightToLeft)
                {
                    // Mirrors the rectangle for right-to-left layout. Example: viewer width 400, X
                    // 300, width 40 gives X = 400 - 340 = 60.
                    rect.X = pdfViewer.Width - (rect.X + rect.Width);
                }
                TooltipPosition toolTipDirection = isHorizontal ? TooltipPosition.Bottom : TooltipPosition.Left;
                pdfViewer.ShowToolTip(tipText, rect, toolTipDirection);
            }
        }

        /// <summary>
        /// Handles the Touch event of the TopToolbar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.Maui.Toolbar.ToolbarItemTouchInteractionEventArgs"/> instance containing the event data.</param>
        private void TopToolbar_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // Clears the highlight left on the previously touched icon before tracking the new
            // one. Icons with a Style keep their styled background.
            if (iconView != null) {
                if (iconView.Style == null)
                {
                    iconView.BackgroundColor = Colors.Transparent;
                }
            }
            iconView = e?.ToolbarItem?.View;
            // Only a Pressed action on an enabled icon gets the viewer's pressed colour; every
            // other action, or a disabled icon, resets it to transparent.
            if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && iconView.IsEnabled)
            {
                if (iconView.Style == null)
                {
                    iconView.BackgroundColor = pdfViewer?.MobileToolbarIconIsPressedColor;
                }
            }
            else if (iconView != null)
            {
                if (iconView.Style == null)
                {
                    iconView.BackgroundColor = Colors.Transparent;
                }
            }
        }

        /// <summary>
        /// Handles the Tapped event of the TopToolbar control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="Syncfusion.Maui.Toolbar.ToolbarTappedEventArgs"/> instance containing the event data.</param>
        private void TopToolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            // The right-to-left flag is read up front because several branches below place a popup
            // relative to the tapped icon.
            bool isRightAligned = ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null && ScrollableToolbar.ToolbarLayout.IsRTL;
            // The tapped item's name selects the action, so it must match the keys given to
            // AddItems.
            var index = e.NewToolbarItem?.Name;
            if (index == null || e.NewToolbarItem == null)
            {
                return;
            }
            if (e.NewToolbarItem.View != null)
            {
                // Refreshes the tapped icon's accessibility text with the item name before any
                // action runs.
                e.NewToolbarItem.View.SetAccessibility(index, "");
            }
            if (pdfViewer != null && index.Equals("MoreItem"))
            {
                // Each popup-opening branch resets annotation mode first; the Undo and Redo
                // branches leave it unchanged.
                pdfViewer.AnnotationMode = AnnotationMode.None;
                // The more-options toolbar is created on first use and registered in the viewer's
                // Toolbars list.
                if (pdfViewer.MoreOptionToolbarViewMobile == null)
                {
                    pdfViewer.MoreOptionToolbarViewMobile = new MoreOptionToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.MoreOptionToolbarViewMobile);
                }
                // On the first tap the popup layout is built only when the more-options toolbar is
                // visible and has items. Later taps toggle the layout's visibility instead.
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile == null && pdfViewer?.MoreOptionToolbarViewMobile?.ScrollableToolbar?.Items != null && pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar.IsVisible)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile = new MoreOptionToolbarLayout();
                    if (e != null && e.NewToolbarItem != null && e.NewToolbarItem.View != null && ScrollableToolbar != null)
                    {
                        // Same placement rule as Icon_PropertyChanged, using the tapped view
                        // directly.
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - e.NewToolbarItem.View.X - e.NewToolbarItem.View.Width : e.NewToolbarItem.View.X;
                        pdfViewer.MoreOptionToolbarLayoutViewMobile.Margin = new Thickness(xPosition + e.NewToolbarItem.View.Width / 2 - ToolbarConstants.MoreOptionToolbarWidth, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.WidthRequest = ToolbarConstants.MoreOptionToolbarWidth;
                    // The popup height grows by the HeightRequest of each leading item, plus 16.
                    // Example: three 48-unit items add 3 × 48 + 16 = 160 to the layout's current
                    // HeightRequest.
                    var availableList = pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar.Items?.OfType<SfToolbarItem>()?.Where(item => item.Alignment == ToolbarItemAlignment.Leading)?.ToList();
                    if (pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar.Items != null && availableList != null && availableList.Count > 0)
                    {
                        for (var i = 0; i < availableList.Count(); i++)
                        {
                            var itemView = availableList[i].View;
                            if (itemView != null)
                            {
                                pdfViewer.MoreOptionToolbarLayoutViewMobile.HeightRequest = pdfViewer.MoreOptionToolbarLayoutViewMobile.HeightRequest + itemView.HeightRequest;
                            }
                        }
                        pdfViewer.MoreOptionToolbarLayoutViewMobile.HeightRequest = pdfViewer.MoreOptionToolbarLayoutViewMobile.HeightRequest + 16;
                    }
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.VerticalOptions = LayoutOptions.Start;
                    // The more-options toolbar becomes the layout's content, and the layout is
                    // added to the viewer's toolbar grid.
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.Content = pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar;
                    pdfViewer.ToolbarGridView?.Children.Add(pdfViewer.MoreOptionToolbarLayoutViewMobile);
                }
                else
                {
                    if (pdfViewer?.MoreOptionToolbarLayoutViewMobile != null)
                    {
                        pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = !pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible;
                    }
                }
                // Makes sure the more-options toolbar and its scrollable toolbar are shown even
                // when only the layout's visibility was toggled.
                if (pdfViewer?.MoreOptionToolbarViewMobile != null && !pdfViewer.MoreOptionToolbarViewMobile.IsVisible)
                {
                    if (pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar != null) pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar.IsVisible = true;
                    pdfViewer.MoreOptionToolbarViewMobile.IsVisible = true;
                }
                // The search, page settings and zoom mode popups are hidden, so opening more
                // options leaves only that popup shown.
                if (pdfViewer?.SearchToolbarViewMobile?.ScrollableToolbar != null)
                {
                    pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
                }
                if (pdfViewer != null && pdfViewer.PageSettingsLayoutViewMobile != null)
                {
                    pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                }
                if (pdfViewer != null && pdfViewer.ZoomModeViewMobile != null)
                {
                    pdfViewer.ZoomModeViewMobile.IsVisible = false;
                }
            }
            else if (index.Equals("Undo"))
            {
                // Undo and Redo go through the viewer's commands with true as the parameter; no
                // popup is touched.
                pdfViewer?.UndoCommand?.Execute(true);
            }
            else if (index.Equals("Redo"))
            {
                pdfViewer?.RedoCommand?.Execute(true);
            }
            else if (pdfViewer != null && index.Equals("Search"))
            {
                // The search toolbar is created on first use and registered in the viewer's
                // Toolbars list.
                if (pdfViewer.SearchToolbarViewMobile == null)
                {
                    pdfViewer.SearchToolbarViewMobile = new SearchToolbar(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.SearchToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.None;
                // On the first tap the search bar is added to the mobile top grid, shown and
                // focused. IsAddedInView prevents adding it to the grid twice.
                if (!pdfViewer.SearchToolbarViewMobile.IsAddedInView)
                {
                    pdfViewer.SearchToolbarViewMobile.IsAddedInView = true;
                    pdfViewer.TopToolbarGridViewMobile?.Children.Add(pdfViewer.SearchToolbarViewMobile.ScrollableToolbar);
                    if (pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = true;
                    if (pdfViewer.SearchToolbarViewMobile is SearchToolbar searchToolbar) searchToolbar.FocusEntry();
                }
                else
                {
                    // Later taps toggle the search bar, focusing the entry when it becomes visible
                    // and unfocusing it when it hides.
                    if (pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = !pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible;
                    if (pdfViewer.SearchToolbarViewMobile is SearchToolbar searchToolbar)
                    {
                        if (pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible) searchToolbar.FocusEntry();
                        else searchToolbar.UnfocusEntry();
                    }
                }
                // Opening or toggling search hides the more-options, page settings and zoom mode
                // popups.
                if (pdfViewer?.MoreOptionToolbarLayoutViewMobile != null)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                }
                if (pdfViewer != null && pdfViewer.PageSettingsLayoutViewMobile != null)
                {
                    pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                }
                if (pdfViewer != null && pdfViewer.ZoomModeViewMobile != null)
                {
                    pdfViewer.ZoomModeViewMobile.IsVisible = false;
                }
            }
            else if (pdfViewer != null && index.Equals("ZoomMode"))
            {
                // The zoom toolbar is created on first use. Unlike the more-options and search
                // toolbars, it is not added to Toolbars here.
                if (pdfViewer.ZoomModeToolbarMobile == null)
                {
                    pdfViewer.ZoomModeToolbarMobile = new ZoomToolbar(pdfViewer);
                }
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;

                // The zoom mode popup is built, placed and sized only on the first tap; later taps
                // just toggle its visibility.
                if (pdfViewer.ZoomModeViewMobile == null)
                {
                    pdfViewer.ZoomModeViewMobile = new ZoomModeView();
                    if (e.NewToolbarItem.View != null && ScrollableToolbar != null)
                    {
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - e.NewToolbarItem.View.X - e.NewToolbarItem.View.Width : e.NewToolbarItem.View.X;
                        pdfViewer.ZoomModeViewMobile.Margin = new Thickness(xPosition + e.NewToolbarItem.View.Width / 2
                            - ToolbarConstants.MoreOptionToolbarWidth - 125, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                    // Fixed width of 184, which together with the 125 offset sets where the popup
                    // sits under the icon.
                    pdfViewer.ZoomModeViewMobile.WidthRequest = 184;
                    var zoomModeList = pdfViewer?.ZoomModeToolbarMobile?.ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.Where(item => item.Alignment == ToolbarItemAlignment.Leading)?.ToList();
                    // Exactly one height branch applies: this one when the more-options toolbar
                    // exists with items, the next when it does not exist. If it exists with no
                    // items, no height is added.
                    if (pdfViewer != null && zoomModeList != null && zoomModeList.Count > 0 && pdfViewer.ZoomModeToolbarMobile != null && pdfViewer.ZoomModeToolbarMobile.ScrollableToolbar != null &&
                        pdfViewer.ZoomModeToolbarMobile.ScrollableToolbar.Items != null && (pdfViewer.MoreOptionToolbarViewMobile != null
                        && pdfViewer.MoreOptionToolbarViewMobile.ScrollableToolbar?.Items?.Count > 0))
                    {
                        for (var i = 0; i < zoomModeList?.Count; i++)
                        {
                            var itemView = zoomModeList?[i].View;
                            if (itemView != null)
                            {
                                pdfViewer.ZoomModeViewMobile.HeightRequest = pdfViewer.ZoomModeViewMobile.HeightRequest + itemView.HeightRequest;
                            }
                        }
                        pdfViewer.ZoomModeViewMobile.HeightRequest = pdfViewer.ZoomModeViewMobile.HeightRequest + 16;
                    }
                    //below code is added for total height calculation when more option not enabled.
                    if (pdfViewer != null && pdfViewer.ZoomModeToolbarMobile != null && pdfViewer.ZoomModeToolbarMobile.ScrollableToolbar != null &&
                        pdfViewer.ZoomModeToolbarMobile.ScrollableToolbar.Items != null && pdfViewer.MoreOptionToolbarViewMobile == null && zoomModeList?.Count > 0)
                    {
                        for (var i = 0; i < zoomModeList?.Count; i++)
                        {
                            var itemView = zoomModeList?[i].View;
                            if (itemView != null)
                            {
                                pdfViewer.ZoomModeViewMobile.HeightRequest = pdfViewer.ZoomModeViewMobile.HeightRequest + itemView.HeightRequest;
                            }
                        }
                        pdfViewer.ZoomModeViewMobile.HeightRequest = pdfViewer.ZoomModeViewMobile.HeightRequest + 16;
                    }
                    // The zoom toolbar becomes the popup's content, and the popup is added to the
                    // viewer's toolbar grid.
                    if (pdfViewer != null && pdfViewer.ZoomModeToolbarMobile != null)
                    {
                        pdfViewer.ZoomModeViewMobile.VerticalOptions = LayoutOptions.Start;
                        pdfViewer.ZoomModeViewMobile.Content = pdfViewer.ZoomModeToolbarMobile.ScrollableToolbar;
                        pdfViewer.ToolbarGridView?.Children.Add(pdfViewer.ZoomModeViewMobile);
                    }
                }
                else
                {
                    if (pdfViewer != null && pdfViewer.ZoomModeViewMobile != null)
                    {
                        pdfViewer.ZoomModeViewMobile.IsVisible = !pdfViewer.ZoomModeViewMobile.IsVisible;
                    }
                }
                // Opening zoom mode also hides the search bar, after the more-options and page
                // settings popups were hidden above.
                if (pdfViewer?.SearchToolbarViewMobile?.ScrollableToolbar != null)
                {
                    pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
                }
            }
            else if (pdfViewer != null && index.Equals("PageSettings"))
            {
                // The page layout toolbar is created on first use and is not registered in
                // Toolbars.
                if (pdfViewer.PageSettingsLayoutMobile == null)
                {
                    pdfViewer.PageSettingsLayoutMobile = new PageLayoutModeToolbar(pdfViewer);
                }
                // The more-options toolbar is created here too, because the height sum below is
                // only applied when it has leading items.
                if (pdfViewer.MoreOptionToolbarViewMobile == null)
                {
                    pdfViewer.MoreOptionToolbarViewMobile = new MoreOptionToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.MoreOptionToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                if (pdfViewer.PageSettingsLayoutViewMobile == null)
                {
                    pdfViewer.PageSettingsLayoutViewMobile = new PageSettingsLayoutView();
                    if (e.NewToolbarItem.View != null && ScrollableToolbar != null)
                    {
                        double xPosition = isRightAligned ? ScrollableToolbar.Width - e.NewToolbarItem.View.X - e.NewToolbarItem.View.Width : e.NewToolbarItem.View.X;
                        pdfViewer.PageSettingsLayoutViewMobile.Margin = new Thickness(xPosition + e.NewToolbarItem.View.Width / 2
                            - ToolbarConstants.MoreOptionToolbarWidth - 100, ToolbarConstants.MoreOptionToolbarTopMargin, 0, 0);
                    }
                    // Same fixed 184 width as the zoom popup; the 100 offset used above positions
                    // it under the icon.
                    pdfViewer.PageSettingsLayoutViewMobile.WidthRequest = 184;
                    var pageSettingsList = pdfViewer?.PageSettingsLayoutMobile?.ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.Where(item => item.Alignment == ToolbarItemAlignment.Leading)?.ToList();
                    var moreList = pdfViewer?.MoreOptionToolbarViewMobile?.ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.Where(item => item.Alignment == ToolbarItemAlignment.Leading)?.ToList();
                    // Height is added only when both the page layout toolbar and a non-empty
                    // more-options list exist; otherwise the popup keeps its starting
                    // HeightRequest.
                    if (pdfViewer?.PageSettingsLayoutMobile != null && pageSettingsList != null && pdfViewer.PageSettingsLayoutMobile.ScrollableToolbar != null
                        && pdfViewer.PageSettingsLayoutMobile.ScrollableToolbar.Items != null && pdfViewer.MoreOptionToolbarViewMobile != null && moreList?.Count > 0)
                    {
                        for (var i = 0; i < pageSettingsList?.Count; i++)
                        {
                            var itemView = pageSettingsList?[i].View;
                            if (itemView != null)
                            {
                                pdfViewer.PageSettingsLayoutViewMobile.HeightRequest = pdfViewer.PageSettingsLayoutViewMobile.HeightRequest + itemView.HeightRequest;
                            }
                        }
                        pdfViewer.PageSettingsLayoutViewMobile.HeightRequest = pdfViewer.PageSettingsLayoutViewMobile.HeightRequest + 16;
                    }
                    // The page layout toolbar becomes the popup's content, and the popup is added
                    // to the viewer's toolbar grid.
                    if (pdfViewer != null && pdfViewer.PageSettingsLayoutMobile != null)
                    {
                        pdfViewer.PageSettingsLayoutViewMobile.VerticalOptions = LayoutOptions.Start;
                        pdfViewer.PageSettingsLayoutViewMobile.Content = pdfViewer.PageSettingsLayoutMobile.ScrollableToolbar;
                        pdfViewer.ToolbarGridView?.Children.Add(pdfViewer.PageSettingsLayoutViewMobile);
                    }
                }
                else
                {
                    if (pdfViewer != null && pdfViewer.PageSettingsLayoutViewMobile != null)
                    {
                        pdfViewer.PageSettingsLayoutViewMobile.IsVisible = !pdfViewer.PageSettingsLayoutViewMobile.IsVisible;
                    }
                }
                // Opening page settings also hides the search bar and the zoom mode popup.
                if (pdfViewer?.SearchToolbarViewMobile?.ScrollableToolbar != null)
                {
                    pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
                }
                if (pdfViewer?.ZoomModeViewMobile != null)
                {
                    pdfViewer.ZoomModeViewMobile.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Used to change the visibility
        /// </summary>
        internal override void ChangeVisibility(bool isVisible)
        {
            // Does nothing unless both grids exist. Hiding collapses the first row of the toolbar
            // grid to 0, and showing restores it to 64.
            if (pdfViewer?.ToolbarGridView != null && pdfViewer.TopToolbarGridViewMobile != null)
            {
                pdfViewer.TopToolbarGridViewMobile.IsVisible = isVisible;
                if (!isVisible)
                {
                    pdfViewer.ToolbarGridView.RowDefinitions[0].Height = new Microsoft.Maui.GridLength(0);
                }
                else
                {
                    pdfViewer.ToolbarGridView.RowDefinitions[0].Height = new Microsoft.Maui.GridLength(64);
                }
            }
        }

        /// <summary>
        /// Used to add the item in toolbar.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            // Re-sorts the new item into an alignment group by index and rebuilds the item
            // collection.
            if (ScrollableToolbar?.Items == null)
                return;

            // Counts are taken before insertion, so the index is compared against the groups as
            // they stood.
            var itemsList = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();
            int leadingCount = itemsList.Count(x => x.Alignment == ToolbarItemAlignment.Leading);
            int centerCount = itemsList.Count(x => x.Alignment == ToolbarItemAlignment.Center);

            // The new SfToolbarItem reuses the wrapper's view and name, so the tap and position
            // lookups by name still work for it.
            var newItem = new SfToolbarItem()
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };

            // Example with 2 leading items and 0 centre items: i = 1 inserts a Leading item at 1,
            // while i = 3 fails both tests and inserts a Trailing item at 3. Like any List insert,
            // an index above the list's count throws.
            if (i >= 0)
            {
                if (i < leadingCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Leading;
                    itemsList.Insert(i, newItem);
                }
                else if (i < centerCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Center;
                    itemsList.Insert(i, newItem);
                }
                else
                {
                    newItem.Alignment = ToolbarItemAlignment.Trailing;
                    itemsList.Insert(i, newItem);
                }
            }
            else
            {
                // A negative index appends the item as Center.
                newItem.Alignment = ToolbarItemAlignment.Center;
                itemsList.Add(newItem);
            }

            // The whole Items collection is replaced with a new ObservableCollection rather than
            // changed in place.
            ScrollableToolbar.Items = new ObservableCollection<BaseToolbarItem>(itemsList);
        }
    }
}
