/*
 * Builds the mobile bottom annotation toolbar of the PDF viewer. Eight trailing icon items, each
 * named by a key, are added both to the scrollable toolbar and to the Items collection, and they
 * start disabled until EnableBottomToolbarIcons turns them on. A tap dispatches on the item name:
 * it creates the matching secondary toolbar, stamp dialog or signature view on the shared
 * SfPdfViewer on first use, sets the viewer's AnnotationMode and hides competing panels. Scroll
 * and size events keep scrollX, isScrollable and the item margins current, and ShowTooltip uses
 * them to place long-press tooltips in both text directions. DisposeItem unhooks the subscribed
 * events, disconnects every item view and nulls the shared references.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Toolbar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Holds the viewer whose panels and annotation mode the tap handler drives. The iconView field
    /// remembers the last touched icon so its pressed highlight can be cleared on the next touch
    /// event.
    /// </summary>
    internal class BottomToolbarView : Toolbar
    {
        /// <summary>
        /// The pdfViewer value.
        /// </summary>
        SfPdfViewer? pdfViewer;

        /// <summary>
        /// View iconView value.
        /// </summary>
        Microsoft.Maui.Controls.View? iconView;

        /// <summary>
        /// Bool value to check the scroll is scrollable or not.
        /// </summary>
        private bool isScrollable;

        /// <summary>
        /// Double value to hold the scroll offset.
        /// </summary>
        private double scrollX;

        /// <summary>
        /// Initializes a new instance of the <see cref="BottomToolbarView"/> class.
        /// </summary>
        /// <param name="pdfviewer">Pdf Viewer instance.</param>
        internal BottomToolbarView(SfPdfViewer pdfviewer)
        {
            // Name also prefixes each icon's AutomationId in AddItems, so it has to be set before
            // the items are added.
            Name = "BottomToolbar";
            pdfViewer = pdfviewer;

            // Items is created before AddItems runs because AddItems registers every icon in it
            // through AddExistingItem. With Items null, the null-conditional call would skip those
            // registrations.
            Items = new ToolbarItemCollection(this);
            // Keys become item names, which BottomToolbar_Tapped and ShowTooltip compare as exact
            // strings, so renaming a key here needs matching changes there. Values are icon font
            // glyphs passed to ToolbarButtonIcon.
            var ToolbarIconsItems = new Dictionary<string, string>
                {
                    {"TextMarkup", ToolbarMaterialFontName.TextMarkup},
                    {"FreeText", ToolbarMaterialFontName.FreeText},
                    {"Ink", ToolbarMaterialFontName.Ink},
                    {"Eraser", ToolbarMaterialFontName.Eraser},
                    {"Shape",ToolbarMaterialFontName.Shape},
                    {"Stamp", ToolbarMaterialFontName.Stamp},
                    {"Signature", ToolbarMaterialFontName.Signature},
                    {"StickyNote", ToolbarMaterialFontName.Notes }
                 };

            // Items are added before the handlers below are attached and before the icons are
            // disabled, so both steps find the full item list.
            AddItems(ToolbarIconsItems);

            // Handlers are attached only when the base toolbar exposes a scrollable toolbar.
            // DisposeItem detaches the same five handlers.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = pdfViewer.MobileToolbarBackgroundColor;
                ScrollableToolbar.Tapped += BottomToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += BottomToolbar_Touch;
                ScrollableToolbar.ItemLongPressed += BottomToolbar_LongPressed;
                ScrollableToolbar.ScrollChanged += ScrollableToolbar_ScrollChanged;
                ScrollableToolbar.SizeChanged += ScrollableToolbar_SizeChanged;
            }
            // All trailing icons begin disabled, and EnableBottomToolbarIcons re-enables the same
            // set.
            DisableBottomToolbarIcons();
        }

        /// <summary>
        /// Recomputes the horizontal margins of the trailing icons whenever the scrollable toolbar
        /// is resized. It uses fixed margins when the laid-out content is wider than the viewer and
        /// computed margins when it fits.
        /// </summary>
        private void ScrollableToolbar_SizeChanged(object? sender, EventArgs e)
        {
            if (pdfViewer != null && pdfViewer.ToolbarGridView != null && ScrollableToolbar != null)
            {
                double measurement = 0;
                if (ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null)
                {
                    // measurement is the full width of the laid-out items, which can exceed the
                    // visible width when the row scrolls.
                    measurement = ScrollableToolbar.ToolbarLayout.GetContentSize().Width;
                }
                double leadingItemSpace = 0;
                if (ScrollableToolbar?.Items is not null)
                {
                    foreach (var item in ScrollableToolbar.Items)
                    {
                        if (item != null && item.Alignment == ToolbarItemAlignment.Trailing)
                        {
                            // Despite its name, leadingItemSpace adds ToolbarConstants.IconSize
                            // once per Trailing item, giving the width the icons take before
                            // margins.
                            leadingItemSpace += ToolbarConstants.IconSize;
                        }
                    }
                }
                // The value 12 stays in use only when no Trailing SfToolbarItem exists.
                double marginCalculation = 12;
                if (ScrollableToolbar?.Items?.Count > 0)
                {
                    var toolbarItems = ScrollableToolbar?.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>()
                .Where(item => item.Alignment == ToolbarItemAlignment.Trailing).ToList();
                    if (toolbarItems != null && toolbarItems?.Count() > 0)
                    {
                        // Splits the viewer width left over after the icons into a left and right
                        // margin for each item. For example, a viewer width of 800, a summed icon
                        // space of 192 and 8 items give (800 - 192) / 8 / 2 = 38 on each side.
                        marginCalculation = ((pdfViewer.Width - leadingItemSpace) / toolbarItems.Count() / 2);
                    }
                    if (toolbarItems is not null)
                    {
                        // Only Trailing SfToolbarItems are adjusted; items without a view are
                        // skipped.
                        foreach (var item in toolbarItems)
                        {
                            if (item.View == null)
                            {
                                continue;
                            }
                            else if (measurement > pdfViewer.Width)
                            {
                                // Content wider than the viewer scrolls, so fixed margins are
                                // used: 40 horizontal and 12 vertical on tablets, and 12 all round
                                // on phones.
                                item.View.Margin = DeviceInfo.Current.Idiom == DeviceIdiom.Tablet ? new Thickness(40, 12, 40, 12) : new Thickness(12);
                            }
                            else
                            {
                                // When the content fits, tablets get the computed margin on both
                                // sides and keep the item's current top and bottom margins. Phones
                                // get 40 horizontal and 12 vertical.
                                item.View.Margin = DeviceInfo.Current.Idiom == DeviceIdiom.Tablet ? new Thickness(marginCalculation, item.View.Margin.Top, marginCalculation, item.View.Margin.Bottom) : new Thickness(40, 12, 40, 12);
                            }
                        }
                    }
                }
            }
        }

        private void ScrollableToolbar_ScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // scrollX is the current horizontal offset. ShowTooltip subtracts it, or in
            // right-to-left layout mirrors it, to map an item's layout X to its on-screen X.
            scrollX = e.ScrollX;
            // isScrollable stays false until the first scroll event arrives, then becomes true for
            // any non-negative offset, including 0.
            isScrollable = e.ScrollX >= 0;
        }

        /// <summary>
        /// Disposes the toolbar items.
        /// </summary>
        internal void DisposeItem()
        {
            // Event handlers are removed first, while ScrollableToolbar is still reachable; once
            // it is nulled below they could no longer be detached.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= BottomToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= BottomToolbar_Touch;
                ScrollableToolbar.ItemLongPressed -= BottomToolbar_LongPressed;
                ScrollableToolbar.ScrollChanged -= ScrollableToolbar_ScrollChanged;
                ScrollableToolbar.SizeChanged -= ScrollableToolbar_SizeChanged;
            }
            // Only the custom stamp dialog for the current idiom is unhooked, mirroring
            // BottomToolbar_Tapped, which creates and subscribes only that one.
            if (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet)
            {
                if (pdfViewer?.CustomStampViewDialog != null)
                {
                    pdfViewer.CustomStampViewDialog.CustomStampCreated -= OnCustomStampCreated;
                }
            }
            else
            {
                if (pdfViewer?.CustomStampViewDialogMobile != null)
                {
                    pdfViewer.CustomStampViewDialogMobile.CustomStampCreated -= OnCustomStampCreated;
                }
            }
            if (ScrollableToolbar?.Items != null)
            {
                for (var index = 0; index < (ScrollableToolbar.Items).Count; index++)
                {
                    // Each item's more-menu, default and current views have their platform
                    // handlers disconnected and are then released. Items without a View are
                    // skipped entirely.
                    if (ScrollableToolbar.Items[index] is SfToolbarItem item && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View?.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            // The scrollable toolbar is then emptied, detached from its handler, disposed and
            // nulled, in that order, because each step needs the reference that the last step
            // clears.
            ScrollableToolbar?.Items?.Clear();
            (ScrollableToolbar as Syncfusion.Maui.Core.SfView)?.Children.Clear();
            (ScrollableToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            (ScrollableToolbar as Microsoft.Maui.Controls.View)?.Handler?.DisconnectHandler();
            if (ScrollableToolbar != null) (ScrollableToolbar as Microsoft.Maui.Controls.View).Handler = null;
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null;
            // The fixed and overlay toolbars get the same per-item teardown, but they are only
            // cleared and nulled, not disposed.
            if (FixedToolbar?.Items != null)
            {
                for (var index = 0; index < (FixedToolbar.Items).Count; index++)
                {
                    if (FixedToolbar.Items[index] is SfToolbarItem item && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View?.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            FixedToolbar?.Items?.Clear();
            (FixedToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            FixedToolbar = null;
            if ((OverlayToolbar as SfToolbar)?.Items != null)
            {
                for (var index = 0; index < ((OverlayToolbar as SfToolbar).Items).Count; index++)
                {
                    if ((OverlayToolbar as SfToolbar).Items[index] is SfToolbarItem item && item.View != null)
                    {
                        item.MoreItemView?.DisconnectHandlers();
                        item.DefaultView?.DisconnectHandlers();
                        item.View?.DisconnectHandlers();
                        item.MoreItemView = null;
                        item.DefaultView = null;
                        item.View = null;
                    }
                }
            }
            (OverlayToolbar as SfToolbar)?.Items?.Clear();
            (OverlayToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            iconView = null;
            // Items is copied to a list first, so removing entries from the collection does not
            // change the sequence being enumerated.
            var itemList = Items?.toolbarItems?.ToList();
            if (itemList != null)
            {
                foreach (var item in itemList)
                {
                    // Each wrapper is removed and its view disconnected from its handler.
                    Items?.Remove(item);
                    item?.View?.DisconnectHandlers();
                }
                itemList.Clear();
            }
            Items?.toolbarItems.Clear();
            // Nulling Items, Name and pdfViewer makes later handler calls fall into their null
            // checks; BottomToolbar_Tapped, for example, returns at once when pdfViewer is null.
            Items = null;
            Name = null;
            pdfViewer = null;
        }

        /// <summary>
        /// Method to add items in toolbar.
        /// </summary>
        /// <param name="ToolbarIconsItems">An collection of items that has to be added in toolbar.</param>
        internal void AddItems(Dictionary<string, string> ToolbarIconsItems)
        {
            // Each entry yields one icon view shared by two wrappers: an SfToolbarItem in the
            // scrollable toolbar, aligned Trailing and named by the key, and a ToolbarItem
            // registered in Items.
            foreach (var item in ToolbarIconsItems)
            {
                // This local iconView shadows the field of the same name, which only tracks the
                // touched icon. The margin here is the starting value that
                // ScrollableToolbar_SizeChanged later recomputes.
                var iconView = new ToolbarButtonIcon(item.Value, null, null)
                {
                    Margin =DeviceInfo.Current.Idiom == DeviceIdiom.Tablet ? new Thickness(40,12,40,12) : new Thickness(12)
                };
                // Trailing alignment is what DisableBottomToolbarIcons, EnableBottomToolbarIcons
                // and the margin code select on.
                ScrollableToolbar?.Items?.Add(new SfToolbarItem()
                {
                    View = iconView,
                    Alignment = ToolbarItemAlignment.Trailing,
                    Name = item.Key
                });
                // The accessibility id and semantic description are the toolbar name plus the key;
                // for example, "BottomToolbar" and "Ink" give "BottomToolbarInk".
                string automation = Name + item.Key;
                iconView.AutomationId = automation;
                SemanticProperties.SetDescription(iconView, automation);
                ToolbarItem toolbarItem = new ToolbarItem(iconView, item.Key);
                // AddExistingItem receives the same view already placed in the scrollable toolbar,
                // so both collections refer to one view instance.
                Items?.AddExistingItem(toolbarItem);
            }
        }

        /// <summary>
        /// Disables the bottom toolbar Icons.
        /// </summary>
        public void DisableBottomToolbarIcons()
        {
            // Only Trailing SfToolbarItems with a view are disabled. Items with another alignment,
            // such as those appended as Center by AddItemInToolbar with a negative index, keep
            // their state.
            if (ScrollableToolbar?.Items is not null)
            {
                for (int i = 0; i < (ScrollableToolbar.Items).Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is not null && ScrollableToolbar.Items[i].Alignment == ToolbarItemAlignment.Trailing
                        && ScrollableToolbar.Items[i] as SfToolbarItem is SfToolbarItem item && item.View is not null)
                    {
                        item.View.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Enables the bottom toolbar Icons.
        /// </summary>
        public void EnableBottomToolbarIcons()
        {
            // Mirrors DisableBottomToolbarIcons over the same Trailing items with views.
            if (ScrollableToolbar?.Items is not null)
            {
                for (int i = 0; i < (ScrollableToolbar.Items).Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is not null && ScrollableToolbar.Items[i].Alignment == ToolbarItemAlignment.Trailing
                        && ScrollableToolbar.Items[i] as SfToolbarItem is SfToolbarItem item && item.View is not null)
                    {
                        item.View.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Raises when toolbar item long pressed.
        /// </summary>
        /// <param name="sender"><see cref="SfToolbar"/>instance.</param>
        /// <param name="e"><see cref="ToolbarItemLongPressedEventArgs"/>.</param>
        private void BottomToolbar_LongPressed(object? sender, ToolbarItemLongPressedEventArgs e)
        {
            // An item without a view has nothing to anchor the tooltip to, so the long press is
            // ignored.
            if (e.ToolbarItem?.View == null) return;
            ShowTooltip(e.ToolbarItem, e.ToolbarItem.Name);
        }

        /// <summary>
        /// Shows tool tip view.
        /// </summary>
        /// <param name="toolbarItem">Tool bar item.</param>
        /// <param name="name">Tool bar item name.</param>
        private void ShowTooltip(SfToolbarItem toolbarItem, string name)
        {
            Microsoft.Maui.Controls.View? senderSource = null;

            // The item's view is the anchor whose position and size define the tooltip target
            // rectangle.
            if(toolbarItem.View != null)
            {
                senderSource = toolbarItem.View;
            }

            // Some item names differ from their localization keys, so they are mapped here: Shape
            // to Shapes, Stamp to Stamps, Eraser to InkEraser and TextMarkup to TextMarkups. Other
            // names, such as Ink, are looked up unchanged.
            if(name == "Shape")
            {
                name = "Shapes";
            }
            else if(name == "Stamp"){
                name = "Stamps";
            }
            else if (name == "Eraser")
            {
                name = "InkEraser";
            }
            else if(name == "TextMarkup")
            {
                name ="TextMarkups";
            }
            
            double x = 0;
            double y = 0;
            double measurement = 0;
            if (ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null)
            {
                // The full content width is needed to compute how far the row can scroll in
                // right-to-left layout.
                measurement = ScrollableToolbar.ToolbarLayout.GetContentSize().Width;
            }
            if (pdfViewer != null && pdfViewer.BottomToolbarGridViewMobile != null && senderSource != null)
            {
                // y is the top edge of the bottom toolbar area, computed as viewer height minus
                // that area's height; for example, 700 - 64 = 636. x is the item's position inside
                // the toolbar layout before scroll correction.
                y = pdfViewer.Height - pdfViewer.BottomToolbarGridViewMobile.Height;
                x = senderSource.X;
            }

            string? text = SfPdfViewerResources.GetLocalizedString(name);
            // Falls back to the key itself when no localized text exists.
            if (string.IsNullOrEmpty(text))
            {
                text = name;
            }

            // Orientation decides later whether the tooltip appears above or beside the item.
            bool isHorizontal = ScrollableToolbar?.Orientation == ToolbarOrientation.Horizontal;

            if (senderSource != null)
            {
                // The target rectangle takes the anchor's size; only X is corrected for scroll and
                // text direction below.
                Rect rect = new Rect()
                {
                    X = x,
                    Y = y,
                    Width = senderSource.Width,
                    Height = senderSource.Height
                };
                if (pdfViewer != null && pdfViewer.FlowDirection == FlowDirection.RightToLeft)
                {
                    // scrollX is used as scratch space for the mirrored offset and restored
                    // afterwards, so the value kept from ScrollChanged is not lost.
                    double tempScrollX = scrollX;
                    if (isScrollable)
                    {
                        // In right-to-left layout the offset is measured from the other end.
                        // measurement becomes the maximum scroll extent, and an offset of 0 is
                        // treated as the full extent. For example, content 700 wide in a 400 wide
                        // viewer gives an extent of 300. With scrollX at 100, the mirrored offset
                        // is 200, and an item at X 500 and width 48 ends up at 400 - (500 + 48) +
                        // 200 = 52.
                        measurement -= pdfViewer.Width;
                        if (scrollX == 0)
                        {
                            scrollX = measurement;
                        }
                        else
                        {
                            scrollX = measurement - scrollX;
                        }
                        rect.X = pdfViewer.Width - (rect.X + rect.Width) + scrollX;
                        scrollX = tempScrollX;
                    }
                    else
                    {
                        // Before any scroll event, the item's X is only mirrored across the viewer
                        // width.
                        rect.X = pdfViewer.Width - (rect.X + rect.Width);
                    }
                }
                else
                {
                    if (isScrollable)
                    {
                        // Left to right, the layout X minus the scroll offset is the on-screen X;
                        // for example, 500 - 300 = 200.
                        rect.X = rect.X - scrollX;
                    }
                }

                // Horizontal toolbars show the tooltip above the item, and vertical ones show it
                // to the item's left.
                TooltipPosition position = isHorizontal ? TooltipPosition.Top : TooltipPosition.Left;
                pdfViewer?.ShowToolTip(text, rect, position);
            }
        }

        /// <summary>
        /// Raises when toolbar item touch interaction occurs.
        /// </summary>
        /// <param name="sender"><see cref="SfToolbar"/>instance.</param>
        /// <param name="e"><see cref="ToolbarItemTouchInteractionEventArgs"/></param>
        void BottomToolbar_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // The previously touched icon is reset first, so only one icon shows the pressed
            // color. Views that carry a Style are never recolored here.
            if (iconView != null && iconView is not null && iconView.Style == null)
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
            // iconView now tracks the view of this event's item, or null when the event has none.
            iconView = e?.ToolbarItem?.View is not null ? e.ToolbarItem?.View : null;

            if (iconView != null && e != null && e.PointerActions ==ToolbarItemPointerActions.Pressed && iconView is not null && iconView.Style == null)
            {
                // A Pressed action shows the viewer's pressed color; any other pointer action
                // clears it.
                iconView.BackgroundColor = pdfViewer?.MobileToolbarIconIsPressedColor;
            }
            else if (iconView != null && iconView is not null && iconView.Style == null)
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// Raises when toolbar item tapped.
        /// </summary>
        /// <param name="sender"><see cref="SfToolbar"/>instance.</param>
        /// <param name="e"><see cref="ToolbarTappedEventArgs"/>.</param>        
        void BottomToolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            // The item name selects the action, so names must match the keys added in the
            // constructor.
            var arg = e.NewToolbarItem?.Name;
            if (arg == null || pdfViewer == null) return;
            if (e?.NewToolbarItem?.View != null)
            {
                // Accessibility text is set to the item name on every tap.
                e.NewToolbarItem.View.SetAccessibility(arg, "");
            }
            // The annotation branches share a pattern. Each creates its secondary toolbar on first
            // use and adds it to Toolbars once, sets AnnotationMode and renders that toolbar. It
            // then hides the more-options, page settings, zoom mode and search panels.
            if (arg.Equals("TextMarkup"))
            {
                // Text markup, shape and stamp close any open signature dialog first.
                pdfViewer.CloseSignatureDialog();

                if (pdfViewer.TextMarkupToolbarViewMobile == null)
                {
                    pdfViewer.TextMarkupToolbarViewMobile = new TextMarkupToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.TextMarkupToolbarViewMobile);
                }

                // Text markup and shape set AnnotationMode to None rather than a specific mode,
                // unlike free text, ink, eraser and sticky note.
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.RenderToolbarView(pdfViewer.TextMarkupToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible=false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
                
            }
            else if (arg.Equals("FreeText"))
            {
                if (pdfViewer.FreeTextEditToolbarViewMobile == null)
                {
                    pdfViewer.FreeTextEditToolbarViewMobile = new FreeTextSecondaryAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.FreeTextEditToolbarViewMobile);
                }

                // Free text switches straight into FreeText mode before its toolbar is rendered.
                pdfViewer.AnnotationMode = AnnotationMode.FreeText;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.RenderToolbarView(pdfViewer.FreeTextEditToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null)  pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }
            else if (arg.Equals("Ink"))
            {
                if (pdfViewer.InkEditToolbarViewMobile == null)
                {
                    pdfViewer.InkEditToolbarViewMobile = new InkSecondaryAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.InkEditToolbarViewMobile);
                }

                pdfViewer.AnnotationMode = AnnotationMode.Ink;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.RenderToolbarView(pdfViewer.InkEditToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }
            else if (arg.Equals("Eraser"))
            {
                if (pdfViewer.EraserEditToolbarViewMobile == null)
                {
                    pdfViewer.EraserEditToolbarViewMobile = new EraserSecondaryAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.EraserEditToolbarViewMobile);
                }

                // Unlike the other toolbar branches, the eraser branch leaves the zoom mode view
                // as it is.
                pdfViewer.AnnotationMode = AnnotationMode.InkEraser;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;      
                pdfViewer.RenderToolbarView(pdfViewer.EraserEditToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }
            else if (arg.Equals("Shape"))
            {
                pdfViewer.CloseSignatureDialog();

                if (pdfViewer.ShapeAnnotationsToolbarViewMobile == null)
                {
                    pdfViewer.ShapeAnnotationsToolbarViewMobile = new ShapeAnnotationsToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.ShapeAnnotationsToolbarViewMobile);
                }

                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.RenderToolbarView(pdfViewer.ShapeAnnotationsToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }
            else if (arg.Equals("Stamp"))
            {
                pdfViewer.CloseSignatureDialog();

                // The stamp toolbar is created and registered, but this branch does not render it;
                // it works with the stamp dialog instead.
                if (pdfViewer.StampEditToolbarViewMobile == null)
                {
                    pdfViewer.StampEditToolbarViewMobile = new StampSecondaryAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.StampEditToolbarViewMobile);
                }

                if(pdfViewer.StampViewDialogMobile == null)
                {
                    // The stamp dialog is created once. It spans three grid rows of
                    // ToolbarGridView, starts hidden and is flagged IsAddedInView at once.
                    pdfViewer.StampViewDialogMobile = new StampViewDialog(pdfViewer);
                    pdfViewer.StampViewDialogMobile.IsAddedInView = true;
                    Microsoft.Maui.Controls.Grid.SetRowSpan(pdfViewer.StampViewDialogMobile, 3);
                    pdfViewer.ToolbarGridView?.Children?.Add(pdfViewer.StampViewDialogMobile);
                    pdfViewer.StampViewDialogMobile.IsVisible = false;
                }

                if (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet)
                {
                    // The custom stamp dialog for the current idiom is created once and subscribed
                    // at creation, so repeated taps never attach OnCustomStampCreated twice.
                    // DisposeItem detaches it.
                    if (pdfViewer.CustomStampViewDialog == null)
                    {
                        pdfViewer.CustomStampViewDialog = new CustomStampDialog(pdfViewer);
                        pdfViewer.CustomStampViewDialog.CustomStampCreated += OnCustomStampCreated;
                    }
                }
                else
                {
                    if (pdfViewer.CustomStampViewDialogMobile == null)
                    {
                        pdfViewer.CustomStampViewDialogMobile = new CustomStampDialogMobile(pdfViewer);
                        pdfViewer.CustomStampViewDialogMobile.CustomStampCreated += OnCustomStampCreated;
                    }
                }

                // Creation above already sets IsAddedInView, so this branch runs only when the
                // flag is false; otherwise each tap toggles the dialog. Traced: the first tap
                // creates a hidden dialog, then the toggle shows it and sets Stamp mode. The next
                // tap hides it and sets None.
                if (!pdfViewer.StampViewDialogMobile.IsAddedInView)
                {
                    pdfViewer.AnnotationMode = AnnotationMode.Stamp;
                    pdfViewer.StampViewDialogMobile.IsAddedInView = true;        
                }
                else
                {
                    pdfViewer.StampViewDialogMobile.IsVisible = !pdfViewer.StampViewDialogMobile.IsVisible;
                    pdfViewer.AnnotationMode = pdfViewer.StampViewDialogMobile.IsVisible ? AnnotationMode.Stamp : AnnotationMode.None;
                }
            }
            else if (arg.Equals("StickyNote"))
            {
                if (pdfViewer.StickyNoteEditToolbarViewMobile == null)
                {
                    pdfViewer.StickyNoteEditToolbarViewMobile = new StickyNoteSecondaryAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.StickyNoteEditToolbarViewMobile);
                }

                pdfViewer.AnnotationMode = AnnotationMode.StickyNote;
                // Sticky note mode also shows a centered toast with the localized hint text.
                pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddStickyNoteToastMessage"), Microsoft.Maui.Controls.LayoutOptions.Center);
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.RenderToolbarView(pdfViewer.StickyNoteEditToolbarViewMobile, true);
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }

            // This is a separate if, but item names are distinct, so at most one branch acts per
            // tap.
            if (arg.Equals("Signature"))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;
                // Signature resets AnnotationMode, hides the stamp dialog if it exists and toggles
                // the signature view.
                if (pdfViewer.StampViewDialogMobile != null) pdfViewer.StampViewDialogMobile.IsVisible = false;
                pdfViewer.ToggleSignatureViewVisibility();
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                if (pdfViewer.PageSettingsLayoutViewMobile != null) pdfViewer.PageSettingsLayoutViewMobile.IsVisible = false;
                if (pdfViewer.ZoomModeViewMobile != null) pdfViewer.ZoomModeViewMobile.IsVisible = false;
                if (pdfViewer.SearchToolbarViewMobile != null && pdfViewer.SearchToolbarViewMobile.ScrollableToolbar != null) pdfViewer.SearchToolbarViewMobile.ScrollableToolbar.IsVisible = false;
            }
        }

        async void OnCustomStampCreated(object? sender, CustomStampEventArgs e)
        {
            // Handles a newly created custom stamp. A new empty Label is used when the event
            // carries none, so the label text and color read below can be null.
            Microsoft.Maui.Controls.Label stampLabel = e?.CustomStampLabel ?? new Microsoft.Maui.Controls.Label();
            var streamImage = new MemoryStream();
            var customStampImage = new StampImage();         
            RoundRectangle stampBorderStrokeShape = new RoundRectangle();                 
            // The stamp view gets a square-cornered stroke shape before it is captured, so the
            // screenshot has square corners.
            stampBorderStrokeShape.CornerRadius = 0;
            if (e?.StampView != null)
            {
                e.StampView.StrokeShape = stampBorderStrokeShape;
            }
            if (e != null &&  e.StampView != null)
            {
                // Nothing further happens when there is no stamp view or the capture returns null.
                var customStampScreenshotResult = await e.StampView.CaptureAsync();

                if (customStampScreenshotResult != null)
                {
                    await customStampScreenshotResult.CopyToAsync(streamImage);
                    // Rewinds the memory stream after the copy, so readers of ImageStream start at
                    // the first byte.
                    streamImage.Position = 0;
                    customStampImage.ImageStream = streamImage;
                    // A second read stream is opened from the capture. It feeds both the image
                    // source and the StampImageStream of the created stamp, so both share one
                    // stream instance.
                    var streamResult = await customStampScreenshotResult.OpenReadAsync();
                    Stream? streamFromScreenshot = streamResult;
                    customStampImage.Source = ImageSource.FromStream(() => streamFromScreenshot);
                    customStampImage.HeightRequest = 50;
                    customStampImage.Aspect = Aspect.AspectFit;
                    customStampImage.Margin = new Thickness(5);

                    if (pdfViewer != null)
                    {
                        // The border color follows the label's text color, with a fixed border
                        // height of 36 and the width of the captured view.
                        pdfViewer.CreatedCustomStamp = new StandardStamps()
                        {
                            BorderBackground = e?.StampView?.BackgroundColor,
                            LabelText = stampLabel.Text,
                            LabelTextColor = stampLabel.TextColor,
                            BorderHeight = 36,
                            BorderColor = stampLabel.TextColor,
                            BorderWidth = e?.StampView?.Width,
                            StampImageStream = streamFromScreenshot
                        };

                        // The new stamp is added to both the mobile stamp dialog and the custom
                        // stamp list, and each is flagged as holding a custom stamp; either one is
                        // skipped when absent.
                        pdfViewer.StampViewDialogMobile?.StampsData?.CustomStampItems?.Add(pdfViewer.CreatedCustomStamp);
                        if (pdfViewer.StampViewDialogMobile != null) pdfViewer.StampViewDialogMobile.CustomStamp = true;
                        pdfViewer.CustomStampListView?.StampsData?.CustomStampItems?.Add(pdfViewer.CreatedCustomStamp);
                        if (pdfViewer.CustomStampListView != null) pdfViewer.CustomStampListView.CustomStamp = true;
                        // When the sender is a view, the modal-disappearing notification is raised
                        // and the sender is hidden before Stamp mode is set.
                        if (sender is Microsoft.Maui.Controls.View stampView)
                        {
                            pdfViewer.OnCustomStampModalViewDisappearing(EventArgs.Empty);
                            stampView.IsVisible = false;
                        }
                        pdfViewer.AnnotationMode = AnnotationMode.Stamp;            
                    }
                }
            }
        }

        /// <summary>
        /// method to change the visibility of toolbar.
        /// </summary>
        /// <param name="isVisible">IsVisible value.</param>
        internal override void ChangeVisibility(bool isVisible)
        {
            // Visibility of the scrollable toolbar follows the argument even when the viewer's
            // grid is missing.
            if (ScrollableToolbar != null) ScrollableToolbar.IsVisible = isVisible;

            if (pdfViewer?.ToolbarGridView != null)
            {
                if (!isVisible)
                {
                    (pdfViewer.ToolbarGridView as Microsoft.Maui.Controls.Layout)?.Children.Remove(ScrollableToolbar);
                    // Hiding removes the scrollable toolbar from the grid and collapses the third
                    // row (index 2) to 0; showing sets that row back to 64.
                    pdfViewer.ToolbarGridView.RowDefinitions[2].Height = 0;
                }
                else
                {
                    pdfViewer.ToolbarGridView.RowDefinitions[2].Height = 64;
                }
            }
        }

        /// <summary>
        /// method to add item at specified index.
        /// </summary>
        /// <param name="toolbarItem">Toolbar Item(Syncfusion.ToolBar.ToolbarItem).</param>
        /// <param name="i">Index of adding toolbar item.</param>
        internal override void AddItemInToolbar(Syncfusion.Maui.PdfViewer.ToolbarItem toolbarItem, int i)
        {
            // Returns without change when there is no scrollable item list.
            if (ScrollableToolbar?.Items == null) return;
            var itemList = ScrollableToolbar.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>().ToList();
            // Despite the names, trailingItemSpace counts Leading items and toolbarEnd counts
            // Center items. The index is compared with each count separately, not with their sum.
            int trailingItemSpace = itemList.Count(item => item.Alignment == ToolbarItemAlignment.Leading);
            int toolbarEnd = itemList.Count(x => x.Alignment == ToolbarItemAlignment.Center);
            // The new SfToolbarItem shares the view and name of the given ToolbarItem; its
            // alignment is chosen from the index below.
            Syncfusion.Maui.Toolbar.SfToolbarItem tempToolbarItem = new Syncfusion.Maui.Toolbar.SfToolbarItem() { View = toolbarItem.View, Name = toolbarItem.Name };
            if (i >= 0)
            {
                // The constructor adds only Trailing items, so both counts start at 0 and any i >=
                // 0 yields Trailing; for example, i = 2 inserts the new item as the third entry.
                // List.Insert throws ArgumentOutOfRangeException when i exceeds the list count.
                if (i < trailingItemSpace)
                {
                    tempToolbarItem.Alignment = ToolbarItemAlignment.Leading;
                    itemList.Insert(i, tempToolbarItem);
                }
                else if (i < toolbarEnd)
                {
                    tempToolbarItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Center;
                    itemList.Insert(i, tempToolbarItem);
                }
                else
                {
                    tempToolbarItem.Alignment = ToolbarItemAlignment.Trailing;
                    itemList.Insert(i, tempToolbarItem);
                }
            }
            else
            {
                // A negative index appends the item at the end, aligned Center, and
                // DisableBottomToolbarIcons and EnableBottomToolbarIcons then skip it.
                tempToolbarItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Center;
                itemList.Add(tempToolbarItem);
            }
            // The list is written back as a new ObservableCollection that replaces the previous
            // Items instance rather than mutating it.
            ScrollableToolbar.Items = new System.Collections.ObjectModel.ObservableCollection<Syncfusion.Maui.Toolbar.BaseToolbarItem>(itemList);
        }
    }
}
