/*
 * Builds the mobile text-markup toolbar for the PDF viewer: a back icon plus highlight, underline,
 * strikeout and squiggly buttons hosted in an overlay toolbar. The constructor creates the overlay
 * and item collection, then AddItems turns each icon entry into a view and subscribes this class's
 * tap and touch handlers. Tapping a markup button creates the matching edit toolbar on the viewer
 * the first time and switches the viewer's annotation mode, while the back icon leaves annotation
 * mode and hides the overlay. DisposeItem undoes the wiring from AddItems and releases the
 * toolbars' views and handlers.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Syncfusion.Maui.Toolbar;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace Syncfusion.Maui.PdfViewer
{
    internal class TextMarkupToolbarView : Toolbar
    {
        /// <summary>
        /// The viewer whose annotation mode, colors, grid and child toolbars this view reads and
        /// changes; set only in the constructor.
        /// </summary>
        private SfPdfViewer pdfViewer;
        public TextMarkupToolbarView(SfPdfViewer pdfviewer) 
        { 
            pdfViewer = pdfviewer;
            this.Name = "TextMarkupToolbar";
            // The overlay and Items must exist before AddItems runs, because AddItems reaches them
            // through null-conditional calls and would silently skip the back icon, items and
            // event subscriptions if either were null.
            OverlayToolbar = new SfOverlayToolbar();
            this.OverlayToolbar.AutomationId = Name;
            Items = new ToolbarItemCollection(this);
            // Each key is both the item name that TextMarkupToolbar_Tapped matches and the suffix
            // of the automation id; a null color passes no tint to the icon.
            Dictionary<string, (string, Color?)> toolbarIconsItems = new ()
            {
              {"TextMarkupToolbarBackIcon", (ToolbarMaterialFontName.BackIcon, null)},
              {"Highlight", (ToolbarMaterialFontName.Highlight, null)},
              {"Underline", (ToolbarMaterialFontName.Underline, null)},
              {"StrikeOut", (ToolbarMaterialFontName.StrikeThrough, null)},
              {"Squiggly", (ToolbarMaterialFontName.Squiggly, null)},
            };
            AddItems(toolbarIconsItems);
            this.OverlayToolbar.Background = pdfViewer.MobileToolbarBackgroundColor;
           
        }

        /// <summary>
        /// Disconnects each item's handler before nulling its view so the platform views are
        /// released. The overlay's event unsubscriptions sit inside its null check and run before
        /// the overlay reference is cleared, since nothing is left to detach from afterwards.
        /// </summary>
        internal void DisposeItem()
        {
            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        (toolbarItem.View.Handler)?.DisconnectHandler();
                        toolbarItem.View = null;
                    }
                }
            }
            // Items are cleared only after the loop above, because that loop reaches each view
            // through this collection.
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar = null;
            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        (toolbarItem.View.Handler)?.DisconnectHandler();
                        toolbarItem.View = null;
                    }
                }
            }
            FixedToolbar?.Handler?.DisconnectHandler();
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;
            if (OverlayToolbar != null)
            {
                if (this.OverlayToolbar.BackIcon?.GestureRecognizers != null)
                {
                    // The loop casts every recognizer to TapGestureRecognizer, matching the only
                    // kind AddItems attaches to the back icon.
                    foreach (TapGestureRecognizer r in this.OverlayToolbar.BackIcon.GestureRecognizers)
                    {
                        r.Tapped -= this.TapGestureRecognizer_Tapped;
                    }
                    Microsoft.Maui.ViewExtensions.DisconnectHandlers(this.OverlayToolbar.BackIcon);
                    if (OverlayToolbar.Children.Contains(OverlayToolbar.BackIcon))
                    {
                        OverlayToolbar.Children.Remove(OverlayToolbar.BackIcon);
                    }
                    OverlayToolbar.BackIcon.GestureRecognizers.Clear();
                    OverlayToolbar.BackIcon = null;
                }
                Microsoft.Maui.ViewExtensions.DisconnectHandlers(OverlayToolbar);
                // Mirrors the two subscriptions made at the end of AddItems.
                OverlayToolbar.Tapped -= this.TextMarkupToolbar_Tapped;
                OverlayToolbar.ItemTouchInteraction -= this.TextMarkupToolbar_Touch;
            }
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        Microsoft.Maui.ViewExtensions.DisconnectHandlers(toolbarItem.View);
                        toolbarItem.View = null;
                    }
                }
            }
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Dispose();
            OverlayToolbar?.Children?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar?.Handler?.DisconnectHandler();
            if (OverlayToolbar != null) OverlayToolbar.Handler = null;
            OverlayToolbar = null;
            // Clears the fixed view reference too, so no reference to the torn-down toolbars
            // remains.
            FixedToolbarView = null;
        }
        
        /// <summary>
        /// The entry keyed "TextMarkupToolbarBackIcon" becomes the overlay's back icon rather than
        /// an item. Every other entry is added twice with one shared view: as an End-aligned
        /// SfToolbarItem in the overlay and as a ToolbarItem in Items. Each call adds another
        /// Tapped and ItemTouchInteraction subscription.
        /// </summary>
        internal void AddItems(Dictionary<string, (string, Color?)> ToolbarIconsItems)
        {
            foreach (KeyValuePair<string, (string, Color?)> kvp in ToolbarIconsItems)
            {
                var toolbarButtonIcon = new ToolbarButtonIcon(kvp.Value.Item1, kvp.Value.Item2);
                // For example, Name "TextMarkupToolbar" plus key "Highlight" gives
                // "TextMarkupToolbarHighlight", used as both the automation id and the
                // screen-reader description.
                var itemName = Name + kvp.Key;
                toolbarButtonIcon.AutomationId = itemName;
                SemanticProperties.SetDescription(toolbarButtonIcon, itemName);
                if (kvp.Key.Equals("TextMarkupToolbarBackIcon") && OverlayToolbar != null)
                {
                    OverlayToolbar.BackIcon = toolbarButtonIcon;
                    if (pdfViewer.FlowDirection == Microsoft.Maui.FlowDirection.RightToLeft)
                    {
                        // In right-to-left layouts the back arrow is turned half a circle so it
                        // points toward the start edge.
                        OverlayToolbar.BackIcon.Rotation = 180;
                    }
                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += this.TapGestureRecognizer_Tapped;
                    OverlayToolbar.BackIcon.GestureRecognizers.Add(tapGestureRecognizer);
                }
                else 
                {
                    // Tablets get 49 units of horizontal margin on each side; phones get 16 on the
                    // left and 20 on the right. Both use 12 vertically.
                    toolbarButtonIcon.Margin = Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Tablet ? new Thickness(49, 12, 49, 12) : new Thickness(16, 12, 20, 12);
                    OverlayToolbar?.Items?.Add(new SfToolbarItem()
                    {
                        View = toolbarButtonIcon,
                        Alignment = ToolbarItemAlignment.End,
                        Name = kvp.Key,
                    });
                    var Toolitem = new ToolbarItem(toolbarButtonIcon, kvp.Key);
                    Items?.AddExistingItem(Toolitem);
                }
            }
            if (OverlayToolbar != null)
            {
                OverlayToolbar.Tapped += this.TextMarkupToolbar_Tapped;
                OverlayToolbar.ItemTouchInteraction += this.TextMarkupToolbar_Touch;
            }
        }
        
        /// <summary>
        /// Goes through the viewer's TextMarkupToolbarViewMobile reference rather than this
        /// instance, so it hides whichever markup toolbar the viewer currently holds.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
        {
            pdfViewer.AnnotationMode = AnnotationMode.None; 
            if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
            {
                pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
            }
            if (pdfViewer.TextMarkupToolbarViewMobile?.OverlayToolbar != null && pdfViewer.TextMarkupToolbarViewMobile.OverlayToolbar.IsVisible)
            {
                pdfViewer.TextMarkupToolbarViewMobile.OverlayToolbar.IsVisible = false;
            }
        }
        /// <summary>
        /// A Pressed action tints the item with the viewer's pressed color, and any other action
        /// resets it to transparent. Views that carry a Style are left untouched so their styling
        /// wins.
        /// </summary>
        private void TextMarkupToolbar_Touch(object? sender, ToolbarItemTouchInteractionEventArgs? e)
        {
            Microsoft.Maui.Controls.View? view = e?.ToolbarItem?.View == null ? null : e?.ToolbarItem?.View;
            if (view != null && e?.PointerActions == ToolbarItemPointerActions.Pressed)
            {
                if (view != null && view.Style == null)
                {
                    view.BackgroundColor = pdfViewer?.MobileToolbarIconIsPressedColor;
                }
            }
            else if (view != null)
            {
                if (view != null && view.Style == null)
                {
                    view.BackgroundColor = Colors.Transparent;
                }
            }
        }
        /// <summary>
        /// Item names match the dictionary keys from the constructor. Each branch creates its edit
        /// toolbar only on first use and registers it in the viewer's Toolbars, so later taps reuse
        /// it. The branch then sets the annotation mode and hides the more-options layout. A
        /// missing name or viewer returns before anything changes.
        /// </summary>
        private void TextMarkupToolbar_Tapped(object? sender, ToolbarTappedEventArgs? e)
        {
            var name = e?.NewToolbarItem?.Name;
            if (name == null || pdfViewer == null)
            {
                return;
            }
            if (e?.NewToolbarItem?.View != null)
            {
                e.NewToolbarItem.View.SetAccessibility(name);
            }
            if (name.Equals("Highlight"))
            {
                if (pdfViewer.HighlightEditToolbarViewMobile == null)
                {
                    pdfViewer.HighlightEditToolbarViewMobile = new HighlightAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.HighlightEditToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.Highlight;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                }
            }
            else if (name.Equals("Underline"))
            {
                if (pdfViewer.UnderlineEditToolbarViewMobile == null)
                {
                    pdfViewer.UnderlineEditToolbarViewMobile = new UnderlineAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.UnderlineEditToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.Underline;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                }
            }
            else if (name.Equals("StrikeOut"))
            {
                if (pdfViewer.StrikeOutEditToolbarViewMobile == null)
                {
                    pdfViewer.StrikeOutEditToolbarViewMobile = new StrikeOutAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.StrikeOutEditToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.StrikeOut;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                }
            }
            else if (name.Equals("Squiggly"))
            {
                if (pdfViewer.SquigglyEditToolbarViewMobile == null)
                {
                    pdfViewer.SquigglyEditToolbarViewMobile = new SquigglyAnnotationToolbarView(pdfViewer);
                    pdfViewer.Toolbars?.Add(pdfViewer.SquigglyEditToolbarViewMobile);
                }
                pdfViewer.AnnotationMode = AnnotationMode.Squiggly;
                if (pdfViewer.MoreOptionToolbarLayoutViewMobile != null)
                {
                    pdfViewer.MoreOptionToolbarLayoutViewMobile.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Hiding sets IsVisible and also removes the overlay from the viewer's grid. Showing only
        /// sets IsVisible and does not put the overlay back into the grid.
        /// </summary>
        internal override void ChangeVisibility(bool isVisible)
        {
            if (OverlayToolbar != null)
            {
                OverlayToolbar.IsVisible = isVisible;

            }
            if (pdfViewer?.ToolbarGridView != null)
            {
                if (!isVisible)
                {
                    pdfViewer.ToolbarGridView.Children.Remove(OverlayToolbar);
                }
            }
        }
        /// <summary>
        /// Copies the overlay items into a list, counts Start and Center items, picks an alignment
        /// from index i, inserts the new item and replaces the collection. A negative i appends a
        /// Center item. Otherwise i is compared with the Start count, then with the Center count on
        /// its own (not the Start count plus the Center count). For the constructed toolbar (four
        /// End items, none Start or Center), i = 2 fails both checks and inserts an End item at
        /// position 2. If i exceeds the list count, List.Insert throws ArgumentOutOfRangeException.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (OverlayToolbar?.Items == null) return;

            var items = OverlayToolbar!.Items.OfType<SfToolbarItem>().ToList();

            int left = items.Count(x => x.Alignment == ToolbarItemAlignment.Start);
            int mid = items.Count(x => x.Alignment == ToolbarItemAlignment.Center);

            var sfToolbarItem = new SfToolbarItem
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };

            if (i < 0)
            {
                sfToolbarItem.Alignment = ToolbarItemAlignment.Center;
                items.Add(sfToolbarItem);
            }
            else if (i < left)
            {
                sfToolbarItem.Alignment = ToolbarItemAlignment.Start;
                items.Insert(i, sfToolbarItem);
            }
            else if (i < mid)
            {
                sfToolbarItem.Alignment = ToolbarItemAlignment.Center;
                items.Insert(i, sfToolbarItem);
            }
            else
            {
                sfToolbarItem.Alignment = ToolbarItemAlignment.End;
                items.Insert(i, sfToolbarItem); 
            }

            // Assigns a new collection built from the reordered list instead of inserting into the
            // existing one.
            OverlayToolbar.Items = new ObservableCollection<BaseToolbarItem>(items);

        }

    }
}
