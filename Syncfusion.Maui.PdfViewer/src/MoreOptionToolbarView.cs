/*
 * Builds the vertical "more options" menu for the mobile PDF viewer, with two entries: Outline and
 * Print. The constructor passes both entries to `AddItems`. `AddItems` puts each button into
 * `ScrollableToolbar` as an `SfToolbarItem`, records it in this toolbar's `Items` collection, and
 * then attaches the tap, touch and long-press handlers. A tap dispatches on the item `Name`:
 * Outline toggles the viewer's outline view, and Print disables its own button and starts
 * printing. Both also clear the annotation mode and hide the viewer's
 * `MoreOptionToolbarLayoutViewMobile`. `DisposeItem` detaches those handlers and dismantles the
 * scrollable, fixed and overlay toolbars, setting each one to null.
 */
using System.Collections.Generic;
using System.Linq;
using Syncfusion.Maui.Toolbar;

namespace Syncfusion.Maui.PdfViewer
{
    internal class MoreOptionToolbarView:Toolbar
    {
        /// <summary>
        /// Represents the PDF viewer instance associated with the toolbar.
        /// </summary>
        private SfPdfViewer pdfViewer;
        /// <summary>
        /// Both labels fall back to English text when no localized string exists.
        /// </summary>
        private string outlineText = SfPdfViewerResources.GetLocalizedString("Outline") ?? "Outline";
        private string printText = SfPdfViewerResources.GetLocalizedString("Print") ?? "Print";

        /// <summary>
        /// Represents the icon view associated with the toolbar.
        /// </summary>
        View? iconView;

        /// <summary>
        /// Initializes a new instance of the <see cref="MoreOptionToolbarView"/> class  with the specified PDF viewer.
        /// </summary>
        /// <param name="pdfviewer">SfPdfViewer instance.</param>
        public MoreOptionToolbarView(SfPdfViewer pdfviewer)
        {
            pdfViewer = pdfviewer;
            Name = "MoreOptionToolbar";
            // The inner toolbar is switched to vertical so the entries stack as a list rather than
            // a row.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Orientation = ToolbarOrientation.Vertical;
            }
          
            // The keys become the item names. `Toolbar_Tapped` and `EnableOrDisablePrintButton`
            // compare against the exact strings "Outline" and "Print".
            Dictionary<string, (string Icon, string IconName)> toolbarIconsItems = new Dictionary<string, (string Icon, string IconName)>();
            // `Items` must exist before `AddItems` runs, because `AddItems` appends each button to
            // it.
            Items = new ToolbarItemCollection(this);
            toolbarIconsItems.Add("Outline", (ToolbarMaterialFontName.Bookmark, outlineText));
            toolbarIconsItems.Add("Print", (ToolbarMaterialFontName.Print, printText));
            AddItems(toolbarIconsItems);
            // The automation id is set to `Name`, which is "MoreOptionToolbar" at this point.
            if (ScrollableToolbar != null) {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = Colors.Transparent;
            }
            
        }

        /// <summary>
        /// Disposes of the references
        /// </summary>
        internal void DisposeItem()
        {
            // Remove event subscriptions
            if (ScrollableToolbar != null)
            {
                // This detaches the three handlers that `AddItems` attaches.
                ScrollableToolbar.Tapped -= Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -=
                    MoreOption_Touch;
                ScrollableToolbar.ItemLongPressed -= MoreOption_LongPressed;
            }

            // Dispose all toolbar items safely
            if (ScrollableToolbar?.Items != null)
            {
                // Each item's platform handler is disconnected before its view reference is
                // dropped.
                for (var i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }

            // Once `ScrollableToolbar` is null, `AddItemInToolbar` and
            // `EnableOrDisablePrintButton` do nothing, because both check for null first.
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null;
            

            // Dispose all toolbar items safely
            if (FixedToolbar?.Items != null)
            {
                // The fixed toolbar's item views are released the same way as the scrollable
                // toolbar's.
                for (var i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }

            FixedToolbar?.Handler?.DisconnectHandler();
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;

            // Dispose all toolbar items safely
            if (OverlayToolbar?.Items != null)
            {
                // The overlay toolbar's item views are released the same way.
                for (var i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }

            OverlayToolbar?.Handler?.DisconnectHandler();
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            // This drops the reference to the last touched view, which `MoreOption_Touch` keeps
            // for its highlight.
            iconView = null;
        }

        /// <summary>
        /// Adds toolbar items to the toolbar.
        /// </summary>
        /// <param name="ToolbarIconsItems">A dictionary containing the names and corresponding icon codes of the toolbar items.</param>
        internal void AddItems(Dictionary<string, (string Icon, string IconName)> ToolbarIconsItems)
        {
   
            // Right-to-left mode is read once, before the loop, and applies to every button this
            // call adds.
            bool isRTL = pdfViewer != null && pdfViewer.FlowDirection == FlowDirection.RightToLeft;

            foreach (var iconItem in ToolbarIconsItems)
            {
                var button = new ToolbarButtonIcon(iconItem.Value.Icon, iconItem.Value.IconName,true,false);

                // In right-to-left mode, padding of 16 is placed on the right of the icon and 12
                // on the right of the name label.
                if (pdfViewer != null && isRTL)
                {
                    if (button.IconLabel != null)
                        button.IconLabel.Padding = new Thickness(0, 0, 16, 0);
                    if (button.IconNameLabel != null)
                        button.IconNameLabel.Padding = new Thickness(0, 0, 12, 0);
                }

                // Each item is aligned to the leading side and named by its key, which is how taps
                // and the print lookup identify it.
                ScrollableToolbar?.Items?.Add(new SfToolbarItem() { View = button, Alignment = ToolbarItemAlignment.Leading, Name = iconItem.Key });
                // For example, the Print entry gets "MoreOptionToolbarPrint" as both its
                // automation id and its semantic description.
                var accessibilityId = this.Name + iconItem.Key;
                button.AutomationId = accessibilityId;
                SemanticProperties.SetDescription(button, accessibilityId);
                // The same button is also wrapped in a `ToolbarItem` and registered in this
                // toolbar's own `Items` collection, separate from `ScrollableToolbar`.
                ToolbarItem toolbarItem = new ToolbarItem(button, iconItem.Key);
                this.Items?.AddExistingItem(toolbarItem);
            }
            if (ScrollableToolbar != null)
            {
                // Each call to `AddItems` attaches all three handlers again. `DisposeItem` removes
                // one subscription of each.
                ScrollableToolbar.Tapped += Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += MoreOption_Touch;
                ScrollableToolbar.ItemLongPressed += MoreOption_LongPressed;
            }
        }

        /// <summary>
        /// Handles the Tapped event of the toolbar item collection.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments containing information about the tapped toolbar item.</param>
        private void Toolbar_Tapped(object? sender, Syncfusion.Maui.Toolbar.ToolbarTappedEventArgs e)
        {
            // Taps on items without a name are ignored.
            string? selectedItem = e.NewToolbarItem?.Name;
            if (selectedItem == null)
            {
                return;
            }
            if (e?.NewToolbarItem?.View is not null)
            {
                e.NewToolbarItem.View.SetAccessibility(selectedItem, "");
            }

            // The annotation mode is cleared and the menu hidden before the outline view is
            // toggled, so each tap flips the outline view open or closed.
            if (selectedItem.Equals("Outline"))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                pdfViewer.IsOutlineViewVisible = !pdfViewer.IsOutlineViewVisible;        
            }
            if (selectedItem.Equals("Print"))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                // The Print button is disabled before printing starts, and it stays disabled until
                // `EnableOrDisablePrintButton(true)` is called.
                EnableOrDisablePrintButton(false);
                pdfViewer.PrintDocument();
            }
        }

        private void MoreOption_LongPressed(object? sender, ToolbarItemLongPressedEventArgs e)
        {
        }

        private void MoreOption_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // The previously touched view is reset first, so at most one entry shows the pressed
            // color.
            if (iconView != null)
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
            // The newly touched view is remembered so the next touch event can clear it.
            iconView = e?.ToolbarItem?.View;
            // The pressed color is shown only while the pointer action is `Pressed`. Any other
            // action, such as the release after a press, sets the view back to transparent.
            if (iconView != null && e?.PointerActions == ToolbarItemPointerActions.Pressed)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                iconView.BackgroundColor = pdfViewer.MobileToolbarIconIsPressedColor;
#pragma warning restore CS0618 // Type or member is obsolete
            }
            else if(iconView != null)
            {
                iconView.BackgroundColor = Colors.Transparent;

            }
        }

        /// <summary>
        /// Changes the visibility of the toolbar.
        /// </summary>
        /// <param name="isVisible">Indicates whether the toolbar should be visible or not.</param>
        internal override void ChangeVisibility(bool isVisible)
        {
            // Hiding also removes the scrollable toolbar from the viewer's toolbar grid. Showing
            // only sets `IsVisible`; it does not add the toolbar back to the grid.
            if (ScrollableToolbar != null) ScrollableToolbar.IsVisible = isVisible;
            if (pdfViewer?.ToolbarGridView != null)
            {
                if (!isVisible)  pdfViewer.ToolbarGridView.Children.Remove(ScrollableToolbar);
            }

            if (pdfViewer?.MoreOptionToolbarLayoutViewMobile != null) pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = isVisible;
        }

        /// <summary>
        /// Adds an item to the toolbar in the "More Options" view at the specified index.
        /// </summary>
        /// <param name="toolbarItem">The item to be added to the toolbar.</param>
        /// <param name="i">The index.</param>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            // The index decides the alignment. For example, with 2 leading and 0 center items,
            // index 1 is inserted as Leading, index 2 as Trailing, and any negative index is
            // appended as Center.
            if (ScrollableToolbar?.Items == null) return;
            var items = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();

            var leadingSideAlignToolbarItems =items.Count(x => x.Alignment == ToolbarItemAlignment.Leading);
            var centerSideAlignToolbarItems = items.Count(x => x.Alignment == ToolbarItemAlignment.Center);

            var newItem = new SfToolbarItem
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };


            if (i >= 0)
            {
                if (i < leadingSideAlignToolbarItems)
                {
                    newItem.Alignment = ToolbarItemAlignment.Leading;
                    // `List.Insert` throws if the index is larger than the current item count.
                    items.Insert(i, newItem);
                }
                else if (i < leadingSideAlignToolbarItems + centerSideAlignToolbarItems)
                {
                    newItem.Alignment = ToolbarItemAlignment.Center;
                    items.Insert(i, newItem);
                }
                else
                {
                    newItem.Alignment = ToolbarItemAlignment.Trailing;
                    items.Insert(i, newItem);
                }
            }
            else
            {
                newItem.Alignment = ToolbarItemAlignment.Center;
                items.Add(newItem);
            }

            // The whole item collection is replaced with a new one built from the updated list,
            // rather than having the item inserted into the existing collection.
            ScrollableToolbar.Items = new System.Collections.ObjectModel.ObservableCollection<BaseToolbarItem>(items);
        }

        /// <summary>
        /// Enables or disables the print button in the toolbar.
        /// </summary>
        /// <param name="isEnabled">
        /// A boolean value indicating whether the print button should be enabled (<c>true</c>) or disabled (<c>false</c>).
        /// </param>
        internal void EnableOrDisablePrintButton(bool isEnabled)
        {
            // The Print item is found by its `Name`. If there is no such item or it has no view,
            // nothing changes.
            var button = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(i => i.Name == "Print")?.View;
            if (button is not null)
            {
                button.IsEnabled = isEnabled;
            }
        }
    }
}
