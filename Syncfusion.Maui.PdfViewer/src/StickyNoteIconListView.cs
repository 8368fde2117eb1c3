/*
 * Builds a vertical list of the seven sticky note icons for the PDF viewer and applies the icon
 * the user picks. The constructor fills the list from a table of key, glyph and localized label
 * through AddItems. It then hooks tap and touch events on the scrollable toolbar and calls
 * UpdateSelection to highlight the current icon. A tap writes the chosen icon to the selected
 * sticky note annotation, or to the sticky note settings when none is selected, moves the
 * highlight and hides the viewer's list layout. DisposeItem unhooks the events, tears down all
 * three inner toolbars and drops the viewer reference.
 */
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Toolbar;
using Microsoft.Maui.Controls.Shapes;
using System.Collections.Generic;


namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Derives from Toolbar so the list can use its ScrollableToolbar, FixedToolbar and
    /// OverlayToolbar members and its Items collection.
    /// </summary>
    internal class StickyNoteIconListView : Toolbar
    {
        private SfPdfViewer pdfViewer;
        /// <summary>
        /// View that the tap and touch handlers treat as the highlighted or last touched item; each
        /// handler resets this view's background before pointing it at another view, so it is the
        /// only earlier view they clear.
        /// </summary>
        private View iconView;

        /// <summary>
        /// Set in AddItems to the wrapper whose key matches the selected note's icon or the default
        /// icon.
        /// </summary>
        private ToolbarItem? selectedToolbarItem;
        /// <summary>
        /// Holds the ToolbarItem wrapper most recently created in AddItems.
        /// </summary>
        private ToolbarItem pdfViewerToolbarItem;
        /// <summary>
        /// Each label falls back to the English word when the resource lookup returns null.
        /// </summary>
        private string noteText = SfPdfViewerResources.GetLocalizedString("Note")! ?? "Note";
        private string insertText = SfPdfViewerResources.GetLocalizedString("Insert")! ?? "Insert" ;
        private string commentText  = SfPdfViewerResources.GetLocalizedString("Comment")! ?? "Comment";
        private string keyText  = SfPdfViewerResources.GetLocalizedString("Key")! ?? "Key";
        private string helpText  = SfPdfViewerResources.GetLocalizedString("Help")! ?? "Help";
        private string paragraphText  = SfPdfViewerResources.GetLocalizedString("Paragraph")! ?? "Paragraph";
        private string newParagraphText = SfPdfViewerResources.GetLocalizedString("NewParagraph")! ?? "New Paragraph";

        public StickyNoteIconListView(SfPdfViewer pdfviewer)
        {
            this.pdfViewer = pdfviewer;
            Name = "StickyNoteIconDropDown";
            // Items must exist before AddItems runs, because AddItems registers each wrapper
            // through Items.AddExistingItem.
            Items = new ToolbarItemCollection(this);
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar!.Orientation = Syncfusion.Maui.Toolbar.ToolbarOrientation.Vertical;
            }

            // Keys must equal the StickyNoteIcon names produced by ToString, since UpdateSelection
            // and AddItems compare item names with them and Toolbar_Tapped switches on them;
            // Dictionary.Add throws on a duplicate key.
            Dictionary<string, (string, string)> toolbarIconsItems = new Dictionary<string, (string, string)>();
            toolbarIconsItems.Add("Note", (ToolbarMaterialFontName.Notes, noteText));
            toolbarIconsItems.Add("Insert", (ToolbarMaterialFontName.Insert, insertText));
            toolbarIconsItems.Add("Comment", (ToolbarMaterialFontName.Comment, commentText));
            toolbarIconsItems.Add("Key", (ToolbarMaterialFontName.Key, keyText));
            toolbarIconsItems.Add("Help", (ToolbarMaterialFontName.Help, helpText));
            toolbarIconsItems.Add("Paragraph", (ToolbarMaterialFontName.Paragraph, paragraphText));
            toolbarIconsItems.Add ("NewParagraph", (ToolbarMaterialFontName.NewParagraph, newParagraphText));

            AddItems(toolbarIconsItems);

            // Background, automation id and handlers are applied only after the items exist, and
            // only when the scrollable toolbar is present.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = pdfViewer.StickyNoteIconListViewBackgroundColor;
                ScrollableToolbar.Tapped += Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += StickyNoteIcon_Touch;
            }

            // Runs after AddItems so it colors items that are already in the toolbar; unlike
            // AddItems, it also highlights the settings icon when the viewer is not in sticky note
            // mode.
            UpdateSelection();
        }

        internal void UpdateSelection()
        {
            // With no viewer or no toolbar items there is nothing to color, so no background
            // changes.
            if (pdfViewer == null || ScrollableToolbar?.Items == null) return;

            // Get current selected icon (from selected annotation or default settings)
            string currentIcon = "Note";
            // A selected sticky note takes precedence over the settings; a selected note whose
            // Icon is Help highlights the Help item even if the settings hold Note.
            if (pdfViewer.SelectedAnnotation is StickyNoteAnnotation stickyNote)
            {
                currentIcon = stickyNote.Icon.ToString();
            }
            else
            {
                currentIcon = pdfViewer.AnnotationSettings.StickyNote.Icon.ToString();
            }

            // Update colors for all toolbar items
            foreach (var item in ScrollableToolbar.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>())
            {
                // Matches on SfToolbarItem.Name, which AddItems sets to the dictionary key; items
                // whose View is null are left untouched.
                if (item.Name == currentIcon && item.View != null)
                {
                    // Highlight selected item with pressed color
                    item.View.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
                }
                else if (item.View != null)
                {
                    // Default background for other items
                    item.View.BackgroundColor = Colors.Transparent;
                }
            }
        }

        /// <summary>
        /// Each entry becomes a ToolbarButtonIcon with glyph Item1 and label Item2, wrapped once as
        /// an SfToolbarItem in the scrollable toolbar and once as a ToolbarItem in Items. Entries
        /// whose icon labels come back null are skipped completely.
        /// </summary>
        internal void AddItems(Dictionary<string,(string,string)> ToolbarIconsItems)
        {
            foreach (KeyValuePair<string, (string,string)> toolbarIconsItem in ToolbarIconsItems)
            {
                var toolbarButtonIcon = new ToolbarButtonIcon(toolbarIconsItem.Value.Item1,toolbarIconsItem.Value.Item2, true, false);
                if (toolbarButtonIcon != null && pdfViewer != null && toolbarButtonIcon.IconLabel != null && toolbarButtonIcon.IconNameLabel != null)
                {
                    if (pdfViewer != null && toolbarButtonIcon.IconLabel != null && toolbarButtonIcon.IconNameLabel != null)
                    {
                        toolbarButtonIcon.IconLabel.TextColor = pdfViewer.StickyNoteIconListViewTextColor;
                        toolbarButtonIcon.IconNameLabel.TextColor = pdfViewer.StickyNoteIconListViewTextColor;
                    }
                    // The key "Key" gives the id "StickyNoteIconDropDownKey", which also serves as
                    // the screen reader description.
                    var automationId = Name + toolbarIconsItem.Key;
                    toolbarButtonIcon.AutomationId = automationId;
                    SemanticProperties.SetDescription(toolbarButtonIcon, automationId);
                    ScrollableToolbar?.Items?.Add(
                        new Syncfusion.Maui.Toolbar.SfToolbarItem()
                        {
                            View = toolbarButtonIcon,
                            Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Left,
                            Name = toolbarIconsItem.Key
                        });
                    pdfViewerToolbarItem = new ToolbarItem(toolbarButtonIcon, toolbarIconsItem.Key);
                    // A selected sticky note is checked first; the settings icon counts only while
                    // AnnotationMode is StickyNote. The matching button gets the pressed color and
                    // becomes iconView.
                    if (pdfViewer != null && pdfViewer.SelectedAnnotation is StickyNoteAnnotation stickyNote && stickyNote.Icon.ToString() == toolbarIconsItem.Key)
                    {
                        this.selectedToolbarItem = pdfViewerToolbarItem;
                        this.iconView = toolbarButtonIcon;
                        toolbarButtonIcon.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
                    }
                    else if (pdfViewer != null && pdfViewer.AnnotationMode == AnnotationMode.StickyNote && pdfViewer.AnnotationSettings.StickyNote.Icon.ToString() == toolbarIconsItem.Key)
                    {
                        this.selectedToolbarItem = pdfViewerToolbarItem;
                        this.iconView = toolbarButtonIcon;
                        toolbarButtonIcon.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
                    }
                    Items?.AddExistingItem(pdfViewerToolbarItem);
                }
            }
        }

        /// <summary>
        /// Ignores taps that carry no named item. A key outside the seven cases leaves every icon
        /// unchanged, but the highlight still moves and the list still closes.
        /// </summary>
        private void Toolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            var key = e.NewToolbarItem?.Name;
            if (key == null || pdfViewer == null)
            {
                return;
            }
            if (e?.NewToolbarItem?.View != null)
            {
                // Gives the tapped view its key as the accessibility name.
                e.NewToolbarItem.View.SetAccessibility(key, "");
            }
            if (pdfViewer.SelectedAnnotation is StickyNoteAnnotation stickyNote)
            {
                switch (key)
                {
                    case "Note": stickyNote.Icon = StickyNoteIcon.Note; break;
                    case "Insert": stickyNote.Icon = StickyNoteIcon.Insert; break;
                    case "Comment": stickyNote.Icon = StickyNoteIcon.Comment; break;
                    case "Key": stickyNote.Icon = StickyNoteIcon.Key; break;
                    case "Help": stickyNote.Icon = StickyNoteIcon.Help; break;
                    case "Paragraph": stickyNote.Icon = StickyNoteIcon.Paragraph; break;
                    case "NewParagraph": stickyNote.Icon = StickyNoteIcon.NewParagraph; break;
                }
                // The previous highlight is cleared before iconView takes the tapped view, so only
                // one item keeps the pressed color.
                if (e?.NewToolbarItem?.View != null)
                {
                    if (iconView != null)
                        iconView.BackgroundColor = Colors.Transparent;
                    iconView = e.NewToolbarItem.View;
                    iconView.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
                }
            }
            else
            {
                // With no sticky note selected, the choice is written to the sticky note settings.
                switch (key)
                {
                    case "Note": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Note; break;
                    case "Insert": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Insert; break;
                    case "Comment": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Comment; break;
                    case "Key": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Key; break;
                    case "Help": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Help; break;
                    case "Paragraph": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.Paragraph; break;
                    case "NewParagraph": pdfViewer.AnnotationSettings.StickyNote.Icon = StickyNoteIcon.NewParagraph; break;
                }
                if (e?.NewToolbarItem?.View != null)
                {
                    if (iconView != null)
                        iconView.BackgroundColor = Colors.Transparent;
                    iconView = e.NewToolbarItem.View;
                    iconView.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
                }
            }
            // Every tap that passes the early return hides the viewer's icon list layout.
            if (pdfViewer.StickyNoteIconListViewLayout != null)
                pdfViewer.StickyNoteIconListViewLayout.IsVisible = false;
        }

        /// <summary>
        /// Runs for each pointer action on an item. It first restores or tints the previous
        /// iconView, then makes the event's view the new iconView and colors it by action: Pressed
        /// gives the pressed color, Entered or Exited the hover color, and Released a transparent
        /// background. Disabled views receive neither the pressed nor the hover color.
        /// </summary>
        private void StickyNoteIcon_Touch(object? sender, ToolbarItemTouchInteractionEventArgs? e)
        {
            if (pdfViewer == null) return;
            // Touching the same enabled view again gives it a fixed color; any other earlier view
            // is cleared to transparent.
            if (iconView != null && iconView.Equals(e?.ToolbarItem?.View) && iconView.IsEnabled)
            {
                iconView.BackgroundColor = Color.FromRgba(73, 69, 79, 20);
            }
            else if (iconView != null)
            {
                this.iconView.BackgroundColor = Colors.Transparent;
            }
            // iconView becomes null when the event has no item view, so the checks below skip
            // coloring.
            this.iconView = e?.ToolbarItem?.View;
            if (this.iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Pressed && pdfViewer != null && iconView.IsEnabled)
            {
                this.iconView.BackgroundColor = pdfViewer.StickyNoteIconListViewPressedColor;
            }
            else if (this.iconView != null && (e != null && e.PointerActions == ToolbarItemPointerActions.Entered || e != null && e.PointerActions == ToolbarItemPointerActions.Exited) && pdfViewer != null && iconView.IsEnabled)
            {
                this.iconView.BackgroundColor = pdfViewer.StickyNoteIconListViewHoverColor;
            }
            else if (this.iconView != null && (e?.PointerActions == ToolbarItemPointerActions.Released))
            {
                iconView.BackgroundColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// Unhooks the handlers first so that no tap or touch reaches a half-cleared list. For the
        /// scrollable, fixed and overlay toolbars in turn, it disconnects each item view's
        /// handlers, clears the items and drops the reference, then empties Items and clears the
        /// viewer. After this call UpdateSelection returns at once because pdfViewer is null.
        /// </summary>
        internal void DisposeItem()
        {
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= StickyNoteIcon_Touch;
            }
            if (ScrollableToolbar?.Items != null)
            {
                for (var i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.DisconnectHandlers();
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
            if (FixedToolbar?.Items != null)
            {
                for (var i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.DisconnectHandlers();
                        item.View = null;
                    }
                }
            }

            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;
            if (OverlayToolbar?.Items != null)
            {
                for (var i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.DisconnectHandlers();
                        item.View = null;
                    }
                }
            }
            OverlayToolbar?.Handler?.DisconnectHandler();
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            iconView = null;
            for (int i = 0; i < Items?.toolbarItems?.Count; i++)
            {
                ToolbarItem toolbarItem = Items.toolbarItems[i];
                toolbarItem.View?.DisconnectHandlers();
                Items?.toolbarItems.Remove(toolbarItem);
            }
            Items?.toolbarItems.Clear();
            Items = null;
            Name = null;
            this.pdfViewer = null;
        }

        internal override void ChangeVisibility(bool isVisible)
        {
        }

        /// <summary>
        /// Copies the view and name of toolbarItem into a list of the current scrollable items at
        /// index i, choosing the alignment by comparing i with the Left and Center counts. The
        /// whole Items collection is then replaced. With seven Left items and i = 3, the item goes
        /// in at index 3 with Left alignment; a negative i appends it with Center alignment.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (ScrollableToolbar?.Items == null)
                return;
            var items = ScrollableToolbar.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>().ToList();
            var leftCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Left);
            var centerCount = items.Count(x => x.Alignment == ToolbarItemAlignment.Center);
            var newItem = new Syncfusion.Maui.Toolbar.SfToolbarItem
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };

            if (i >= 0)
            {
                if (i < leftCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Left;
                    items.Insert(i, newItem);
                }
                else if (i < centerCount)
                {
                    newItem.Alignment = ToolbarItemAlignment.Center;
                    items.Insert(i, newItem);
                }
                else
                {
                    newItem.Alignment = ToolbarItemAlignment.Right;
                    items.Insert(i, newItem);
                }
            }
            else
            {
                newItem.Alignment = ToolbarItemAlignment.Center;
                items.Add(newItem);
            }

            // Assigning a new collection puts the toolbar in the order built in the items list.
            ScrollableToolbar.Items = new System.Collections.ObjectModel.ObservableCollection<Syncfusion.Maui.Toolbar.BaseToolbarItem>(items);
        }
    }
}
