/*
 * Builds the vertical drop-down list of shape tools for the PDF viewer and turns a tap on one of
 * them into an annotation mode. The constructor fills a table mapping each key to an icon glyph
 * and a label. AddItems turns each entry into a ToolbarButtonIcon and places it in
 * ScrollableToolbar, and also in Items through AddExistingItem, which does not call
 * AddItemInToolbar. A tap runs Toolbar_Tapped, which creates the matching secondary toolbar on the
 * viewer when needed, sets AnnotationMode, shows a toast and hides the list. Pointer events run
 * ShapeAnnotation_Touch, which uses iconView to recolor the touched button. DisposeItem detaches
 * the handlers and views and drops the references to the viewer and the item collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Carousel;
using Syncfusion.Maui.GridCommon.ScrollAxis;
using Syncfusion.Maui.Toolbar;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents the ShapeAnnotation dropdown toolbar in the UI.
    /// </summary>
    internal class ShapeAnnotationListView : Toolbar
    {
        #region private members

        /// <summary>
        /// The viewer whose colors, annotation mode and secondary toolbars this list reads and
        /// drives. DisposeItem sets it to null, and then both event handlers return at once.
        /// </summary>
        private SfPdfViewer? pdfViewer;
        /// <summary>
        /// Holds the button currently highlighted. AddItems sets it to the button for the viewer's
        /// active mode, and each touch event replaces it so the previous button can be reset.
        /// </summary>
        private View? iconView;
        /// <summary>
        /// Overwritten on each pass of AddItems, so after construction it refers to the wrapper of
        /// the last button added.
        /// </summary>
        private ToolbarItem? pdfViewerToolbarItem;
        /// <summary>
        /// Each label falls back to the English literal when the resource lookup returns null.
        /// </summary>
        private string squareText = SfPdfViewerResources.GetLocalizedString("Square") ?? "Square";
        private string circleText = SfPdfViewerResources.GetLocalizedString("Circle") ?? "Circle";
        private string lineText = SfPdfViewerResources.GetLocalizedString("Line") ?? "Line";
        private string arrowText = SfPdfViewerResources.GetLocalizedString("Arrow") ?? "Arrow";
        private string polylineText = SfPdfViewerResources.GetLocalizedString("Polyline") ?? "Polyline";
        private string polygonText = SfPdfViewerResources.GetLocalizedString("Polygon") ?? "Polygon";
        private string cloudText = SfPdfViewerResources.GetLocalizedString("Cloud") ?? "Cloud";
        /// <summary>
        /// Represents the ShapeAnnotationDropDown for mobile.
        /// </summary>
        /// <param name="pdfviewer">Instance of <see cref="SfPdfViewer"/>.</param>
        public ShapeAnnotationListView(SfPdfViewer pdfviewer)
        {
            pdfViewer = pdfviewer;
            Name = "ShapeAnnotationDropDown";
            // Items must exist before AddItems runs, because AddItems registers each button
            // through Items.AddExistingItem.
            Items = new ToolbarItemCollection(this);
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Orientation = ToolbarOrientation.Vertical;
            }

            // Each key maps to an icon glyph from ToolbarMaterialFontName and a localized label.
            // The key is also the SfToolbarItem name that Toolbar_Tapped switches on, and the
            // suffix of each automation id.
            Dictionary<string, (string, string)> items = new Dictionary<string, (string, string)>
            {
                { "Square", (ToolbarMaterialFontName.Square, squareText) },
                { "Circle", (ToolbarMaterialFontName.Circle, circleText) },
                { "Line", (ToolbarMaterialFontName.Line, lineText) },
                { "Arrow", (ToolbarMaterialFontName.Arrow, arrowText) },
                { "Polygon", (ToolbarMaterialFontName.Polygon, polygonText) },
                { "Polyline", (ToolbarMaterialFontName.Polyline, polylineText) },
                { "Cloud", (ToolbarMaterialFontName.Cloud, cloudText) }
            };

            AddItems(items);
            if (ScrollableToolbar != null)
            {
                (ScrollableToolbar).AutomationId = this.Name;
                ScrollableToolbar.Background = pdfViewer.ShapeAnnotationListViewBackgroundColor;
                // The handlers are attached only after the buttons exist. DisposeItem detaches
                // these same two.
                ScrollableToolbar.Tapped += Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += ShapeAnnotation_Touch;
            }
        }

        internal void AddItems(Dictionary<string, (string, string)> toolbarIconsItems)
        {
            foreach (var item in toolbarIconsItems)
            {
                // The lookup receives the localized label from the tuple, not the key. A label
                // that matches none of the switch keys comes back unchanged.
                var displayText = GetDisplayTextForKey(item.Value.Item2);
                var button = new ToolbarButtonIcon(item.Value.Item1, displayText, true, false);
                // If the viewer is null or the button's labels were not created, the button is
                // skipped and appears in neither toolbar.
                if (button != null && pdfViewer != null && button.IconLabel != null && button.IconNameLabel != null)
                {
                    button.IconLabel.TextColor = pdfViewer.ShapeAnnotationListViewTextColor;
                    button.IconNameLabel.TextColor = pdfViewer.ShapeAnnotationListViewTextColor;
                    // For example, "ShapeAnnotationDropDown" + "Circle" gives
                    // "ShapeAnnotationDropDownCircle". The same string serves as the automation id
                    // and the screen-reader description.
                    string automationId = Name + item.Key;
                    button.AutomationId = automationId;
                    SemanticProperties.SetDescription(button, automationId);

                    // Highlights the tool that is already active. Cloud also maps to Polygon, so
                    // in Polygon mode both the Polygon and Cloud buttons get the pressed color,
                    // and iconView keeps whichever of the two is enumerated last.
                    if (pdfViewer != null && pdfViewer.AnnotationMode == GetAnnotationModeFromKey(item.Key))
                    {
                        button.BackgroundColor = pdfViewer.ShapeAnnotationListViewPressedColor;
                        iconView = button;
                    }

                    // The item's name is the dictionary key, which Toolbar_Tapped reads back from
                    // NewToolbarItem.Name.
                    ScrollableToolbar?.Items?.Add(new SfToolbarItem { View = button, Alignment = ToolbarItemAlignment.Start, Name = item.Key });
                    pdfViewerToolbarItem = new ToolbarItem(button, item.Key);
                    // AddExistingItem records the wrapper and gives it the next index without
                    // calling AddItemInToolbar. The button placed on the line above is therefore
                    // not inserted a second time.
                    Items?.AddExistingItem(pdfViewerToolbarItem);
                }
            }
        }
        /// <summary>
        /// Maps an English key to its localized label. Any other input is returned unchanged.
        /// </summary>
        private string GetDisplayTextForKey(string key)
        {
            return key switch
            {
                "Square" => squareText,
                "Circle" => circleText,
                "Line" => lineText,
                "Arrow" => arrowText,
                "Polyline" => polylineText,
                "Polygon" => polygonText,
                "Cloud" => cloudText,
                _ => key
            };
        }

        /// <summary>
        /// Maps a key to the viewer mode its button stands for. Cloud has no mode of its own:
        /// Toolbar_Tapped draws it as a Polygon with a cloudy border, so it resolves to Polygon.
        /// Unknown keys give None.
        /// </summary>
        private AnnotationMode GetAnnotationModeFromKey(string key)
        {
            return key switch
            {
                "Square" => AnnotationMode.Square,
                "Circle" => AnnotationMode.Circle,
                "Line" => AnnotationMode.Line,
                "Arrow" => AnnotationMode.Arrow,
                "Polyline" => AnnotationMode.Polyline,
                "Polygon" => AnnotationMode.Polygon,
                "Cloud" => AnnotationMode.Polygon,
                _ => AnnotationMode.None
            };
        }

        /// <summary>
        /// Mirrors the list's visibility onto the desktop annotation toolbar's shape button: the
        /// pressed color while the list is visible, transparent while it is hidden. It reacts only
        /// to IsVisible changes and does nothing unless the desktop toolbar and its ShapeButton
        /// exist.
        /// </summary>
        private void ShapeAnnotationToolbarView_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible")
            {
                if (pdfViewer != null && pdfViewer.AnnotationsToolbarViewDesktop != null && pdfViewer.AnnotationsToolbarViewDesktop.ShapeButton != null)
                {
                    if (IsVisible)
                    {
                        pdfViewer.AnnotationsToolbarViewDesktop.ShapeButton.Background = (Brush?)pdfViewer.DesktopToolbarIconIsPressedColor;
                    }
                    else
                    {
                        pdfViewer.AnnotationsToolbarViewDesktop.ShapeButton.Background = (Brush?)Colors.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the background from every button in the scrolling list, including the one
        /// highlighted in AddItems. iconView itself is left as it is.
        /// </summary>
        internal void DisappearHighlight()
        {
            if (ScrollableToolbar?.Items != null)
            {
                foreach (var item in ScrollableToolbar.Items.OfType<SfToolbarItem>())
                {
                    if (item.View != null)
                    {
                        item.View.BackgroundColor = Colors.Transparent;
                    }
                }
            }
        }

        /// <summary>
        /// Handles the toolbar tapped in mobile.
        /// </summary>
        /// <param name="sender">The Name of the sender component</param>
        /// <param name="e">The Event arguments</param>
        private void Toolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            // A tap on no item, or any tap after DisposeItem has cleared the viewer, does nothing.
            if (e?.NewToolbarItem == null || pdfViewer == null) return;
            string? toolbarItem = e.NewToolbarItem.Name;
            switch (toolbarItem)
            {
                case "Square":
                    // Each secondary toolbar is created on first use and added to the viewer's
                    // Toolbars once. Later taps reuse the instance stored on the viewer.
                    if (pdfViewer.RectangleSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.RectangleSecondaryAnnotationToolbarViewDesktop = new RectangleSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.RectangleSecondaryAnnotationToolbarViewDesktop);
                    }
                    // Every case follows the same steps: set the mode, show the secondary toolbar
                    // through RenderToolbarView with true, then show a localized hint toast that
                    // falls back to English text.
                    pdfViewer.AnnotationMode = AnnotationMode.Square;
                    pdfViewer.RenderToolbarView(pdfViewer.RectangleSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawSquareToastMessage") ?? "Drag to draw a square", LayoutOptions.Center);
                    break;
                case "Circle":
                    if (pdfViewer.CircleSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.CircleSecondaryAnnotationToolbarViewDesktop = new CircleSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.CircleSecondaryAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Circle;
                    pdfViewer.RenderToolbarView(pdfViewer.CircleSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawCircleToastMessage") ?? "Drag to draw a circle", LayoutOptions.Center);
                    break;
                case "Line":
                    if (pdfViewer.LineSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.LineSecondaryAnnotationToolbarViewDesktop = new LineSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.LineSecondaryAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Line;
                    pdfViewer.RenderToolbarView(pdfViewer.LineSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawLineToastMessage") ?? "Drag to draw a line", LayoutOptions.Center);
                    break;
                case "Arrow":
                    if (pdfViewer.ArrowSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.ArrowSecondaryAnnotationToolbarViewDesktop = new ArrowSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.ArrowSecondaryAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Arrow;
                    pdfViewer.RenderToolbarView(pdfViewer.ArrowSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawArrowToastMessage") ?? "Drag to draw an arrow", LayoutOptions.Center);
                    break;
                case "Polyline":
                    if (pdfViewer.PolylineSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.PolylineSecondaryAnnotationToolbarViewDesktop = new PolylineSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.PolylineSecondaryAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Polyline;
                    pdfViewer.RenderToolbarView(pdfViewer.PolylineSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawPolylineToastMessage") ?? "Tap to begin drawing a polyline", LayoutOptions.Center);
                    break;
                case "Polygon":
                    if (pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop = new PolygonSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop);
                    }
                    // Polygon and Cloud share the polygon secondary toolbar and
                    // AnnotationMode.Polygon. They differ only in the BorderStyle written to the
                    // shared polygon settings, so setting Solid here replaces a Cloudy style left
                    // by an earlier Cloud tap.
                    pdfViewer.AnnotationSettings.Polygon.BorderStyle = BorderStyle.Solid;
                    pdfViewer.AnnotationMode = AnnotationMode.Polygon;
                    pdfViewer.RenderToolbarView(pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawPolygonToastMessage") ?? "Tap to begin drawing a polygon", LayoutOptions.Center);
                    break;
                case "Cloud":
                    if (pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop = new PolygonSecondaryAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop);
                    }
                    // Cloudy stays in the shared polygon settings until the Polygon case sets
                    // Solid again.
                    pdfViewer.AnnotationSettings.Polygon.BorderStyle = BorderStyle.Cloudy;
                    pdfViewer.AnnotationMode = AnnotationMode.Polygon;
                    pdfViewer.RenderToolbarView(pdfViewer.PolygonSecondaryAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("DrawCloudToastMessage") ?? "Tap to begin drawing a cloud", LayoutOptions.Center);
                    break;
            }
            // Runs after any tapped item, including a name that no case matches, so the drop-down
            // closes after the tap whenever the layout exists.
            if (pdfViewer.ShapeAnnotationListViewLayout != null) (pdfViewer.ShapeAnnotationListViewLayout).IsVisible = false;
        }
        
        /// <summary>
        /// Gives pointer feedback in two steps. First it resets the previously tracked iconView: if
        /// the event is for that same enabled button it gets a fixed RGBA tint, otherwise it turns
        /// transparent. Then it tracks the touched view and colors it by action: pressed color on
        /// Pressed, hover color on Entered or Hovered, transparent on Exited. For any other action
        /// the color from the first step stays.
        /// </summary>
        private void ShapeAnnotation_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            if (pdfViewer == null) return;
            if (iconView != null && ((iconView).Equals(e?.ToolbarItem?.View) && (iconView).IsEnabled))
            {
                (iconView).BackgroundColor = Color.FromRgba(73, 69, 79, 20);
            }
            else if (iconView != null)
            {
                (iconView).BackgroundColor = Colors.Transparent;
            }
            // A disabled button is still tracked, but of the branches below only the Exited one
            // recolors it.
            iconView = e == null || e.ToolbarItem?.View == null ? null : e.ToolbarItem?.View;
            if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && pdfViewer != null && (iconView).IsEnabled)
            {
                (iconView).BackgroundColor = pdfViewer.ShapeAnnotationListViewPressedColor;
            }
            else if (iconView != null && ((e != null && e.PointerActions == ToolbarItemPointerActions.Entered || e != null && e.PointerActions == ToolbarItemPointerActions.Hovered) && pdfViewer != null && (iconView).IsEnabled))
            {
                (iconView).BackgroundColor = pdfViewer.ShapeAnnotationListViewHoverColor;
            }
            else if (iconView != null && (e != null ? e.PointerActions == ToolbarItemPointerActions.Exited : false))
            {
                (iconView).BackgroundColor = Colors.Transparent;
            }
        }
        #endregion
        #region Internal Methods
        /// <summary>
        /// Teardown order matters. The handlers are detached first so no tap or touch arrives
        /// during cleanup. Then the scrollable, fixed and overlay toolbars each have their item
        /// views detached, their items cleared and their reference set to null. The scrollable
        /// toolbar also has its children cleared, its platform handler disconnected and is
        /// disposed.
        /// </summary>
        internal void DisposeItem()
        {
            // Unsubscribe events
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= ShapeAnnotation_Touch;
            }
            if (ScrollableToolbar?.Items != null)
            {
                // Setting View to null detaches each button from its SfToolbarItem before the
                // items are cleared.
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View = null;
                    }
                }
            }
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            (ScrollableToolbar)?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null;

            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View = null;
                    }
                }
            }
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View = null;
                    }
                }
            }
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            // Dropping iconView releases the last reference this class holds to a touched button.
            iconView = null;
            for (int toolbarItemIndex = 0; toolbarItemIndex < Items?.toolbarItems?.Count; toolbarItemIndex++)
            {
                ToolbarItem toolbarItem = Items.toolbarItems[toolbarItemIndex];
                Items?.toolbarItems.Remove(toolbarItem);
            }
            Items?.toolbarItems.Clear();
            Items = null;
            Name = null;
            // With pdfViewer null, both event handlers return immediately.
            pdfViewer = null;
        }
        /// <summary>
        /// The empty body means visibility requests routed through the base Toolbar leave this list
        /// unchanged. Toolbar_Tapped hides the list through the viewer's
        /// ShapeAnnotationListViewLayout instead.
        /// </summary>
        internal override void ChangeVisibility(bool isVisible)
        {
        }

        /// <summary>
        /// Places an item added through ToolbarItemCollection into the scrolling list. It takes a
        /// snapshot of the current items and counts the Start and Center ones. Position i chooses
        /// the alignment: below the Start count gives Start, else below the Center count gives
        /// Center, otherwise End. A negative i, which ToolbarItemCollection.Add passes, appends the
        /// item as Center. For example, with the seven Start shape buttons, i = 2 inserts the item
        /// third with Start alignment.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (ScrollableToolbar?.Items == null) return;
            List<SfToolbarItem> itemsList = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();
            int startCount = itemsList.Count(x => x.Alignment == ToolbarItemAlignment.Start);
            int middleCount = itemsList.Count(x => x.Alignment == ToolbarItemAlignment.Center);
            SfToolbarItem item = new SfToolbarItem { View = toolbarItem.View, Name = toolbarItem.Name };
            if (i >= 0)
            {
                if (i < startCount)
                {
                    item.Alignment = ToolbarItemAlignment.Start;
                    itemsList.Insert(i, item);
                }
                else if (i < middleCount)
                {
                    item.Alignment = ToolbarItemAlignment.Center;
                    itemsList.Insert(i, item);
                }
                else
                {
                    item.Alignment = ToolbarItemAlignment.End;
                    itemsList.Insert(i, item);
                }
            }
            else
            {
                item.Alignment = ToolbarItemAlignment.Center;
                itemsList.Add(item);
            }
            // The whole collection is replaced rather than edited in place, so code holding the
            // previous Items collection does not see the new item.
            ScrollableToolbar.Items = new ObservableCollection<BaseToolbarItem>(itemsList);
        }

        #endregion
    }
}
