/*
 * Builds the drop-down list of zoom choices for a PDF viewer: two fit modes, a separator and five
 * fixed percentages, stacked vertically. The constructor passes a name-keyed dictionary to
 * AddItems. AddItems creates one view per entry and registers it twice: once as an SfToolbarItem
 * in ScrollableToolbar and once as a ToolbarItem wrapper in Items. Those entry names link
 * everything: a tap is mapped by name to a ZoomMode or ZoomFactor, and UpdateSelection matches the
 * same names against the viewer's zoom state to highlight rows. The touch handler tints the row
 * under the pointer, and DisposeItem unhooks and tears everything down.
 */
using Syncfusion.Maui.Toolbar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.PdfViewer
{
    internal class PageSizeListView : Toolbar
    {
        #region Fields

        SfPdfViewer? pdfViewer;

        /// <summary>
        /// View whose background the touch handler last changed, so the next pointer event can
        /// reset it; AddItems seeds it with the fit row that starts out selected.
        /// </summary>
        private View? iconView;
        /// <summary>
        /// Wrapper of the fit row that was selected when the list was built; it is only assigned in
        /// this class.
        /// </summary>
        private ToolbarItem? selectedToolbarItem;
        /// <summary>
        /// Holds the most recently created wrapper, overwritten for each row AddItems builds.
        /// </summary>
        private ToolbarItem? pdfViewerToolbarItem;
        /// <summary>
        /// Localized labels for the two fit rows fall back to English when no resource is found;
        /// the percentage labels are fixed strings.
        /// </summary>
        private string fitToWidthText = SfPdfViewerResources.GetLocalizedString("FitToWidth") ?? "Fit to Width";
        private string fitToPageText = SfPdfViewerResources.GetLocalizedString("FitToPage") ?? "Fit to Page";
        private string zoom25Text = "25%";
        private string zoom50Text = "50%";
        private string zoom100Text = "100%";
        private string zoom125Text = "125%";
        private string zoom150Text = "150%";

        #endregion

        #region CntructorAndDestructor

        public PageSizeListView(SfPdfViewer pdfviewer)
        {
            this.pdfViewer = pdfviewer;
            // Name doubles as the prefix of every row's automation id and as the scrollable
            // toolbar's id.
            Name = "PageSizeDropDown";
            // Items must exist before AddItems runs, because wrappers are added through Items?,
            // and with a null collection they would be skipped without error.
            Items = new ToolbarItemCollection(this);

            if (ScrollableToolbar != null)
            {
                ScrollableToolbar!.Orientation = Syncfusion.Maui.Toolbar.ToolbarOrientation.Vertical;
            }
            // Each key is the row name that the tap handler and UpdateSelection match on. For fit
            // rows the tuple holds (icon glyph, localized label); for percentage rows it holds
            // (displayed text, name).
            var pageSizeItems = new Dictionary<string, (string, string)>();
            if (fitToWidthText != null && fitToPageText != null)
            {
                pageSizeItems.Add("Fit to Width", (ToolbarMaterialFontName.FitToWidth, fitToWidthText));
                pageSizeItems.Add("Fit to Page", (ToolbarMaterialFontName.FitToPage, fitToPageText));
            }
            pageSizeItems.Add("PageSizeSeparator", ("Separator", "Separator"));
            pageSizeItems.Add("Zoom25", (zoom25Text, "Zoom25"));
            pageSizeItems.Add("Zoom50", (zoom50Text, "Zoom50"));
            pageSizeItems.Add("Zoom100", (zoom100Text, "Zoom100"));
            pageSizeItems.Add("Zoom125", (zoom125Text, "Zoom125"));
            pageSizeItems.Add("Zoom150", (zoom150Text, "Zoom150"));
            AddItems(pageSizeItems, pdfviewer.ZoomMode == ZoomMode.FitToWidth);

            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = (Brush)pdfViewer.PageSizeListViewBackgroundColor;
                // Tapped applies the zoom choice; ItemTouchInteraction only drives hover and
                // pressed tints.
                ScrollableToolbar.Tapped += PageSizeToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += PageSizeToolbar_Touch;
            }
            // AddItems only marks fit rows as selected, so this call also highlights a percentage
            // row that matches the current zoom factor.
            UpdateSelection();
        }

        /// <summary>
        /// Recolors every row from the viewer's current ZoomMode and ZoomFactor, and returns early
        /// after DisposeItem because pdfViewer is then null.
        /// </summary>
        internal void UpdateSelection()
        {
            if (pdfViewer == null || ScrollableToolbar?.Items == null) return;

            foreach (var item in ScrollableToolbar.Items.OfType<SfToolbarItem>())
            {
                if (item.View == null)
                {
                    continue;
                }

                bool isSelected = false;

                // Each row is tested on its own, so a fit row and a percentage row are both
                // highlighted when the mode and the factor both match.
                if (item.Name == "Fit to Width" && pdfViewer.ZoomMode == ZoomMode.FitToWidth)
                    isSelected = true;
                else if (item.Name == "Fit to Page" && pdfViewer.ZoomMode == ZoomMode.FitToPage)
                    isSelected = true;
                else if (item.Name == "Zoom25" && pdfViewer.ZoomFactor == 0.25)
                    isSelected = true;
                else if (item.Name == "Zoom50" && pdfViewer.ZoomFactor == 0.5)
                    isSelected = true;
                else if (item.Name == "Zoom100" && pdfViewer.ZoomFactor == 1.0)
                    isSelected = true;
                else if (item.Name == "Zoom125" && pdfViewer.ZoomFactor == 1.25)
                    isSelected = true;
                else if (item.Name == "Zoom150" && pdfViewer.ZoomFactor == 1.5)
                    isSelected = true;

                item.View.BackgroundColor = isSelected ? pdfViewer.StampContextMenuIsPressedColor : Colors.Transparent;
            }
        }

        /// <summary>
        /// The separator becomes a 20-unit-high grid around a centered line. Fit entries become
        /// icon buttons, and every other entry becomes a grid holding a 40-unit-high label. Nothing
        /// is added while pdfViewer is null.
        /// </summary>
        internal void AddItems(Dictionary<string, (string, string)> toolbarItems, bool isFitMode)
        {
            foreach (var item in toolbarItems)
            {
                View? view;

                bool isSelected = false;

                if (pdfViewer != null)
                {
                    if (item.Key.Equals("PageSizeSeparator"))
                    {
                        var container = new Grid
                        {
                            HeightRequest = 20,
                            Background = (Brush)pdfViewer!.PageSizeListViewBackgroundColor
                        };

                        var separator = new Syncfusion.Maui.Core.Internals.SeparatorView(false)
                        {
                            Color = pdfViewer.StampContextMenuSeparatorColor,
                            VerticalOptions = LayoutOptions.Center
                        };

                        container.Children.Add(separator);
                        view = container;

                        // The separator gets no automation id, unlike the other rows, which get
                        // one at the step below.
                        ScrollableToolbar?.Items?.Add(new SfToolbarItem { View = view, Alignment = ToolbarItemAlignment.Start, Name = item.Key });
                        pdfViewerToolbarItem = new ToolbarItem(view, item.Key);
                        Items?.AddExistingItem(pdfViewerToolbarItem);
                    }
                    else
                    {
                        ToolbarButtonIcon? pageListViewIcon;
                        if (item.Key == "Fit to Width" || item.Key == "Fit to Page")
                        {
                            pageListViewIcon = new ToolbarButtonIcon(item.Value.Item1, item.Value.Item2, true, false);

                            // Colors and the initial selection are applied only when the icon's
                            // labels exist; otherwise the bare icon is used.
                            if (pageListViewIcon != null && pageListViewIcon.IconNameLabel != null && pageListViewIcon.IconLabel != null)
                            {
                                pageListViewIcon.IconLabel.TextColor = pdfViewer!.PageSizeListViewTextColor;
                                pageListViewIcon.IconNameLabel.TextColor = pdfViewer!.PageSizeListViewTextColor;
                                if (item.Key == "Fit to Width" && pdfViewer.ZoomMode == ZoomMode.FitToWidth)
                                    isSelected = true;
                                else if (item.Key == "Fit to Page" && pdfViewer.ZoomMode == ZoomMode.FitToPage)
                                    isSelected = true;
                                if (isSelected)
                                {
                                    pageListViewIcon.BackgroundColor = pdfViewer!.PageSizeListViewPressedColor;
                                }
                            }

                            view = pageListViewIcon;
                        }
                        else
                        {
                            // Percentage rows have no icon, only text set in the material font
                            // family with 16 units of horizontal padding.
                            Grid grid = new Grid
                            {
                                Padding = new Thickness(0)
                            };

                            Label label = new Label
                            {
                                Text = item.Value.Item1,
                                Margin = new Thickness(0),
                                FontSize = 18,
                                TextColor = pdfViewer?.PageSizeListViewTextColor ?? Colors.Black,
                                FontFamily = "MauiMaterialAssets",
                                VerticalOptions = LayoutOptions.Center,
                                VerticalTextAlignment = TextAlignment.Center,
                                HeightRequest = 40,
                                Padding = new Thickness(16, 0, 16, 0)
                            };

                            grid.Add(label);

                            view = grid;
                        }

                        if (view != null)
                        {
                            // For example, the Zoom25 row gets the id and semantic description
                            // "PageSizeDropDownZoom25".
                            var automationID = $"{Name}{item.Key}";
                            view.AutomationId = automationID;
                            SemanticProperties.SetDescription(view, automationID);
                            // The SfToolbarItem's Name is what the tap handler later reads from
                            // e.NewToolbarItem.
                            ScrollableToolbar?.Items?.Add(new SfToolbarItem { View = view, Alignment = ToolbarItemAlignment.Start, Name = item.Key });
                            pdfViewerToolbarItem = new ToolbarItem(view, item.Key);

                            // Remembering the selected view lets the touch handler clear its
                            // highlight once the pointer moves to another row.
                            if (isSelected && pdfViewerToolbarItem != null)
                            {
                                selectedToolbarItem = pdfViewerToolbarItem;
                                iconView = view;
                            }

                            Items?.AddExistingItem(pdfViewerToolbarItem);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Maps the tapped row's name to a zoom setting and closes the drop-down layout. An
        /// unmatched name, such as the separator's, changes no zoom setting, but the view-mode
        /// options are still hidden and the highlight is refreshed.
        /// </summary>
        private void PageSizeToolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            if (pdfViewer == null || e.NewToolbarItem == null) return;
            var item = e.NewToolbarItem.Name;

            switch (item)
            {
                case "Fit to Width":
                    pdfViewer.ZoomMode = ZoomMode.FitToWidth;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Fit to Page":
                    pdfViewer.ZoomMode = ZoomMode.FitToPage;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Zoom25":
                    pdfViewer.ZoomFactor = 0.25;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Zoom50":
                    pdfViewer.ZoomFactor = 0.5;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Zoom100":
                    pdfViewer.ZoomFactor = 1.0;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Zoom125":
                    pdfViewer.ZoomFactor = 1.25;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
                case "Zoom150":
                    pdfViewer.ZoomFactor = 1.5;
                    if (pdfViewer.PageSizeListViewLayout != null) pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    break;
            }
            if (pdfViewer.ViewModeOptionsLayout != null) pdfViewer.ViewModeOptionsLayout.IsVisible = false;
            // Runs after the zoom change so the highlight follows the new ZoomMode or ZoomFactor.
            UpdateSelection();
        }
        private void PageSizeToolbar_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // The previously tracked view is reset first. If the event concerns that same enabled
            // view, it keeps a fixed translucent tint (alpha 20 of 255); otherwise it becomes
            // transparent.
            if (iconView != null && iconView.Equals(e?.ToolbarItem?.View) && iconView.IsEnabled)
            {
                iconView.BackgroundColor = Color.FromRgba(73, 69, 79, 20);
            }
            else if (iconView != null)
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
            iconView = e?.ToolbarItem?.View == null ? null : e.ToolbarItem?.View;
            // Pressed takes the pressed color, Entered or Moved the hover color, and Exited clears
            // it. Other actions keep the color set at the first step.
            if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && pdfViewer != null && iconView.IsEnabled)
            {
                iconView.BackgroundColor = pdfViewer.PageSizeListViewPressedColor;
            }
            else if (iconView != null && (e != null && e.PointerActions == ToolbarItemPointerActions.Entered || e != null && e.PointerActions == ToolbarItemPointerActions.Moved) && pdfViewer != null && iconView.IsEnabled)
            {
                iconView.BackgroundColor = pdfViewer.PageSizeListViewHoverColor;
            }
            else if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Exited)
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// Event handlers are detached before any view is released, so no tap or touch callback
        /// runs during teardown. Afterward the instance holds no toolbars, items or viewer, and
        /// UpdateSelection does nothing.
        /// </summary>
        internal void DisposeItem()
        {
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= PageSizeToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= PageSizeToolbar_Touch;
            }

            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        // Each item's native handler is disconnected before its view is dropped,
                        // and the collection is cleared only after that.
                        item.View?.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }

            ScrollableToolbar?.Items?.Clear();
            (ScrollableToolbar as Syncfusion.Maui.Core.SfView)?.Children.Clear();
            (ScrollableToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null;

            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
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
            (FixedToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            FixedToolbar = null;

            if (((SfToolbar?)OverlayToolbar)?.Items != null)
            {
                for (int i = 0; i < ((SfToolbar?)OverlayToolbar)?.Items.Count; i++)
                {
                    if (((SfToolbar?)OverlayToolbar)?.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }

            OverlayToolbar?.Handler?.DisconnectHandler();
            ((SfToolbar?)OverlayToolbar)?.Items?.Clear();
            (OverlayToolbar as Syncfusion.Maui.Core.SfView)?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            iconView = null;

            // The i-- after each removal makes every pass remove index 0. With three wrappers, i
            // goes 0, -1, 0 across each step until the list is empty.
            for (int i = 0; i < Items?.toolbarItems?.Count; i++)
            {
                var pdfViewerToolbarItems = Items.toolbarItems[i];
                pdfViewerToolbarItems.View?.Handler?.DisconnectHandler();
                Items?.toolbarItems.Remove(pdfViewerToolbarItems);
                i--;
            }

            Items?.toolbarItems.Clear();
            Items = null;
            Name = null;
            pdfViewer = null;
        }

        /// <summary>
        /// Left empty: the drop-down is shown and hidden through PageSizeListViewLayout.IsVisible,
        /// as the tap handler does.
        /// </summary>
        internal override void ChangeVisibility(bool isVisible)
        {
        }

        /// <summary>
        /// Inserts a copy of toolbarItem at position i and picks its alignment from the counts of
        /// Start and Middle items. A negative i appends the item with Middle alignment. Otherwise i
        /// may not exceed the current item count, because List.Insert throws beyond it.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (ScrollableToolbar?.Items == null) return;
            var items = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();
            int startCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Start);
            int middleCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Middle);
            var newItem = new SfToolbarItem
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };

            // With the eight Start rows built by the constructor and no Middle rows, i = 3 inserts
            // a Start item at 3, and i = 8 falls through both checks and inserts an End item at
            // the end.
            if (i >= 0)
            {
                if (i < startCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Start;
                    items.Insert(i, newItem);
                }
                else if (i < middleCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Middle;
                    items.Insert(i, newItem);
                }
                else
                {
                    newItem.Alignment = ToolbarItemAlignment.End;
                    items.Insert(i, newItem);
                }
            }
            else
            {
                newItem.Alignment = ToolbarItemAlignment.Middle;
                items.Add(newItem);
            }
            // The toolbar's Items is replaced by a new collection rather than edited in place, so
            // the toolbar receives the whole rebuilt list at once.
            ScrollableToolbar.Items = new ObservableCollection<BaseToolbarItem>(items);
        }
        #endregion
    }
}
