/*
 * Builds a vertical dropdown list of the four text markup choices (highlight, underline,
 * strikeout, squiggly) for the desktop annotation toolbar. The constructor fills ScrollableToolbar
 * with icon buttons through AddItems, keeps a matching ToolbarItem wrapper in Items, and
 * subscribes the tap and touch handlers. A tap lazily creates the viewer's desktop toolbar for
 * that markup type, sets the viewer's AnnotationMode, renders that toolbar, shows a hint toast and
 * hides the list layout. The touch handler tracks one view in iconView to paint pressed, hover or
 * transparent backgrounds, and DisposeItem unsubscribes, tears down the toolbars and nulls the
 * shared references.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Devices;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Toolbar;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.PdfViewer
{
    internal class TextMarkupAnnotationListView : Toolbar
    {
        #region Fields

        /// <summary>
        /// Owning viewer that supplies colors, the annotation toolbars and the annotation mode;
        /// DisposeItem sets it to null, which is why the handlers check it first.
        /// </summary>
        private SfPdfViewer? pdfViewer;

        /// <summary>
        /// View of the item touched most recently; the touch handler resets its background when the
        /// pointer moves to a different item, so only one item carries a touch color at a time.
        /// </summary>
        private View? iconView;

        /// <summary>
        /// Localized label for the list entry, falling back to the English literal when the
        /// resource lookup returns null; the next three fields follow the same pattern.
        /// </summary>
        private string highlightText = SfPdfViewerResources.GetLocalizedString("Highlight") ?? "Highlight";

        private string underlineText = SfPdfViewerResources.GetLocalizedString("Underline") ?? "Underline";

        private string strikeoutText = SfPdfViewerResources.GetLocalizedString("Strikeout") ?? "Strikeout";

        private string squigglyText = SfPdfViewerResources.GetLocalizedString("Squiggly") ?? "Squiggly";

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TextMarkupAnnotationListView"/> class.
        /// </summary>
        /// <param name="pdfviewer">An instance of <see cref="SfPdfViewer"/>.</param>
        public TextMarkupAnnotationListView(SfPdfViewer pdfviewer)
        {
            // Must be assigned before AddItems runs, because AddItems adds nothing while pdfViewer
            // is null.
            pdfViewer = pdfviewer;
            Name = "TextMarkupAnnotationDropDown";
            // Created before AddItems, which appends a wrapper for each button with
            // AddExistingItem.
            Items = new ToolbarItemCollection(this);

            if (ScrollableToolbar != null)
            {
                // Vertical orientation stacks the entries as a dropdown list instead of a
                // horizontal bar.
                ScrollableToolbar.Orientation = Syncfusion.Maui.Toolbar.ToolbarOrientation.Vertical;
            }
            // Each key is the internal name that becomes the SfToolbarItem Name and is matched by
            // the switch in Toolbar_Tapped, so keys and cases must stay identical; the tuple holds
            // the icon glyph and the localized label.
            Dictionary<string, (string, string)> ToolbarIconsItems = new()
            {
                { "Highlight", ( ToolbarMaterialFontName.Highlight, highlightText) },
                { "Underline", ( ToolbarMaterialFontName.Underline, underlineText) },
                { "Strikeout", (ToolbarMaterialFontName.StrikeThrough,  strikeoutText) },
                { "Squiggly", (ToolbarMaterialFontName.Squiggly,  squigglyText) },
            };
            AddItems(ToolbarIconsItems);

            if (ScrollableToolbar != null)
            {
                // Gives the list the AutomationId "TextMarkupAnnotationDropDown"; AddItems appends
                // each key to this Name for the per-item ids.
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = pdfViewer.TextMarkupAnnotationListViewBackgroundColor;
                // Both subscriptions are removed again at the start of DisposeItem.
                ScrollableToolbar.Tapped += Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += TextMarkupAnnotation_Touch;
            }
        }
        /// <summary>
        /// Event handler for the property changed event of the text markup annotation toolbar view.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event data.</param>
        private void TextMarkupAnnotationToolbarView_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
        {
            // Only visibility changes matter; every other property change is ignored.
            if (e?.PropertyName == "IsVisible")
            {
                if (pdfViewer != null && pdfViewer.AnnotationsToolbarViewDesktop != null && pdfViewer.AnnotationsToolbarViewDesktop.TextMarkupButton != null)
                {
                    // Mirrors the list's visibility onto the desktop TextMarkupButton: the pressed
                    // color while the list is open, transparent once it closes.
                    if (IsVisible)
                    {
                        pdfViewer.AnnotationsToolbarViewDesktop.TextMarkupButton.Background = pdfViewer.DesktopToolbarIconIsPressedColor;
                    }
                    else
                    {
                        pdfViewer.AnnotationsToolbarViewDesktop.TextMarkupButton.Background = Microsoft.Maui.Graphics.Colors.Transparent;
                    }
                }
            }
        }

        #endregion

        #region Methods

        #region internal Methods

        /// <summary>
        /// Adds items to the toolbar based on the provided dictionary of toolbar icon items.
        /// </summary>
        /// <param name="ToolbarIconsItems">The dictionary containing the toolbar icon items.</param>
        internal void AddItems(Dictionary<string, (string, string)> ToolbarIconsItems)
        {
            // Each entry produces two objects sharing one button view: an SfToolbarItem in
            // ScrollableToolbar, which is what is shown and tapped, and a ToolbarItem wrapper in
            // Items.
            foreach (KeyValuePair<string, (string, string)> item in ToolbarIconsItems)
            {
                // With no viewer there are no colors to apply, so every entry is skipped.
                if (pdfViewer != null)
                {
                    {
                        string icon = (item.Value).Item1;
                        var annotationToolbarDropdownItem = new ToolbarButtonIcon(icon, (item.Value).Item2, true);
                        // An entry whose button lacks either label is skipped entirely and appears
                        // in neither collection.
                        if (annotationToolbarDropdownItem != null && annotationToolbarDropdownItem.IconLabel != null && annotationToolbarDropdownItem.IconNameLabel != null)
                        {
                            annotationToolbarDropdownItem.IconLabel.TextColor = pdfViewer.TextMarkupAnnotationListViewTextColor;
                            annotationToolbarDropdownItem.IconNameLabel.TextColor = pdfViewer.TextMarkupAnnotationListViewTextColor;
                            // For example "TextMarkupAnnotationDropDown" plus "Highlight" gives
                            // "TextMarkupAnnotationDropDownHighlight", used as both AutomationId
                            // and semantic description.
                            string WidgetName = Name + item.Key;
                            annotationToolbarDropdownItem.AutomationId = WidgetName;
                            SemanticProperties.SetDescription(annotationToolbarDropdownItem, WidgetName);
                            // Name is set to the dictionary key so Toolbar_Tapped can dispatch on
                            // it.
                            ScrollableToolbar?.Items?.Add(new Syncfusion.Maui.Toolbar.SfToolbarItem { View = annotationToolbarDropdownItem, Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Start, Name = item.Key });
                            ToolbarItem toolbarItem = new ToolbarItem(annotationToolbarDropdownItem, item.Key);
                            Items?.AddExistingItem(toolbarItem);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Disappear Highlight from desktop drop down
        /// </summary>
        internal void DisappearHighlight()
        {
            // Resets every item view's background to transparent, removing any pressed or hover
            // tint left by the touch handler.
            if (ScrollableToolbar?.Items != null)
            {
                foreach (var item in ScrollableToolbar.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>())
                {
                    if (item.View != null)
                    {
                        item.View.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                    }
                }
            }
        }
        #endregion

        #region private Methods
        /// <summary>
        /// Toolbar tap event callback method
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event data.</param>
        private void Toolbar_Tapped(object? sender, Syncfusion.Maui.Toolbar.ToolbarTappedEventArgs? e)
        {
            // Does nothing when no item was tapped or after DisposeItem has cleared the viewer.
            if (e?.NewToolbarItem == null || pdfViewer == null)
                return;

            // The name is the dictionary key from AddItems; a name matching no case changes no
            // mode, but the list is still hidden below.
            var name = e.NewToolbarItem.Name;
            switch(name)
            {
                case "Highlight" :
                    // The desktop toolbar is created and added to the viewer's Toolbars only on
                    // the first highlight tap; later taps reuse the stored instance. The other
                    // three cases follow the same pattern.
                    if (pdfViewer.HighlightAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.HighlightAnnotationToolbarViewDesktop = new HighlightAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.HighlightAnnotationToolbarViewDesktop);
                    }
                    // The mode is set before the toolbar is rendered, and a toast with the
                    // localized hint, or its English fallback, follows.
                    pdfViewer.AnnotationMode = AnnotationMode.Highlight;
                    pdfViewer.RenderToolbarView(pdfViewer.HighlightAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddHighlightToastMessage") ?? "Drag over a text to highlight it", LayoutOptions.Center);
                    break;
                case "Underline" :
                    if (pdfViewer.UnderlineAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.UnderlineAnnotationToolbarViewDesktop = new UnderlineAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.UnderlineAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Underline;
                    pdfViewer.RenderToolbarView(pdfViewer.UnderlineAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddUnderlineToastMessage") ?? "Drag over a text to underline it", LayoutOptions.Center);
                    break;
                case "Strikeout" :
                    if (pdfViewer.StrikeOutAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.StrikeOutAnnotationToolbarViewDesktop = new StrikeOutAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.StrikeOutAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.StrikeOut;
                    pdfViewer.RenderToolbarView(pdfViewer.StrikeOutAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddStrikeoutToastMessage") ?? "Drag over a text to strike it through", LayoutOptions.Center);
                    break;
                case "Squiggly" :
                    if (pdfViewer.SquigglyAnnotationToolbarViewDesktop == null)
                    {
                        pdfViewer.SquigglyAnnotationToolbarViewDesktop = new SquigglyAnnotationToolbarViewDesktop(pdfViewer);
                        pdfViewer.Toolbars?.Add(pdfViewer.SquigglyAnnotationToolbarViewDesktop);
                    }
                    pdfViewer.AnnotationMode = AnnotationMode.Squiggly;
                    pdfViewer.RenderToolbarView(pdfViewer.SquigglyAnnotationToolbarViewDesktop, true);
                    pdfViewer.ShowToast(SfPdfViewerResources.GetLocalizedString("AddSquigglyToastMessage") ?? "Drag over a text to add a squiggly underline", LayoutOptions.Center);
                    break;
                
            }   

            // Closes the dropdown after any tap that carried an item, whether or not the name
            // matched a case.
            if (pdfViewer.TextMarkupListViewLayout != null) pdfViewer.TextMarkupListViewLayout.IsVisible = false;
        }
        /// <summary>
        /// Performs actions based on touch events for text markup annotations.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="e">The event arguments containing information about the touch action.</param>
        private void TextMarkupAnnotation_Touch(object? sender, Syncfusion.Maui.Toolbar.ToolbarItemTouchInteractionEventArgs e)
        {
            if (pdfViewer == null)
                return;

            // A repeated touch on the same enabled view gets a faint translucent tint (alpha 20 of
            // 255); otherwise the previously touched view is cleared to transparent before
            // tracking moves on.
            if (iconView != null && iconView.Equals(e?.ToolbarItem?.View) && iconView.IsEnabled)
            {
                iconView.BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(73, 69, 79, 20);
            }
            else
            {
                if (iconView != null)
                {
                    iconView.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
                }
            }
            // Tracking switches to the view now under the pointer, or to null when the event
            // carries none.
            iconView = e?.ToolbarItem?.View == null ? null : e.ToolbarItem?.View;
            // Pressed gives the pressed color, Entered or Hovered gives the hover color, and
            // Exited clears to transparent; the first two need an enabled view, while Exited does
            // not. Any other pointer action keeps the background set in the first step.
            if (iconView != null && e != null && e.PointerActions == Syncfusion.Maui.Toolbar.ToolbarItemPointerActions.Pressed && pdfViewer != null && iconView.IsEnabled)
            {
                iconView.BackgroundColor = pdfViewer.TextMarkupAnnotationListViewPressedColor;
            }
            else if (iconView != null && ((e != null && e.PointerActions == Syncfusion.Maui.Toolbar.ToolbarItemPointerActions.Entered) || (e != null && e.PointerActions == Syncfusion.Maui.Toolbar.ToolbarItemPointerActions.Hovered)) && pdfViewer != null && iconView.IsEnabled)
            {
                iconView.BackgroundColor = pdfViewer.TextMarkupAnnotationListViewHoverColor;
            }
            else if (iconView != null && e != null && e.PointerActions == Syncfusion.Maui.Toolbar.ToolbarItemPointerActions.Exited)
            {
                iconView.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
            }
        }
        #endregion

        #region internal Methods
        /// <summary>
        /// Disposes the items in the toolbar and clears the toolbar collections.
        /// </summary>
        internal void DisposeItem()
        {
            // Handlers are detached first so no tap or touch reaches this instance while its
            // toolbars are being torn down.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= Toolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= TextMarkupAnnotation_Touch;
            }
            if (ScrollableToolbar?.Items != null)
            {
                // Each SfToolbarItem drops its button view before the collection is cleared, so
                // the items no longer hold the buttons.
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    var item = ScrollableToolbar.Items[i] as Syncfusion.Maui.Toolbar.SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.View = null!;
                    }
                }
            }
            // Teardown order: items, children and content are cleared, the platform handler is
            // disconnected, then the toolbar is disposed and the field nulled.
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            ScrollableToolbar = null! ;

            // FixedToolbar gets the same view detaching and clearing, without handler
            // disconnection or disposal.
            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    var item = FixedToolbar.Items[i] as Syncfusion.Maui.Toolbar.SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.View = null!;
                    }
                }
            }
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null!;

            // OverlayToolbar is torn down exactly like FixedToolbar.
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    var item = OverlayToolbar.Items[i] as Syncfusion.Maui.Toolbar.SfToolbarItem;
                    if (item != null && item.View != null)
                    {
                        item.View = null!;
                    }
                }
            }
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null!;

            FixedToolbarView = null!;
            // Dropping the tracked view keeps the touch-tint state from outliving the buttons.
            iconView = null!;
            if (Items?.toolbarItems != null)
            {
                for (int i = 0; i < Items.toolbarItems.Count; i++)
                {
                    ToolbarItem item = Items.toolbarItems[i];
                    Items?.toolbarItems.Remove(item);
                }
            }
            // The wrapper list is emptied here whatever the loop above left, and then Items, Name
            // and the viewer are released, so after DisposeItem this instance holds none of them.
            Items?.toolbarItems.Clear();
            Items = null!;
            Name = null!;
            pdfViewer = null!;
        }
        /// <summary>
        /// Changes the visibility.
        /// </summary>
        /// <param name="isVisible"> Visibility of the toolbar.</param>
        internal override void ChangeVisibility(bool isVisible)
        {

        }

        /// <summary>
        /// Inserts a wrapped view into ScrollableToolbar at index i, choosing its alignment from
        /// the counts of Start and Center items already present.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {
            if (ScrollableToolbar?.Items == null)
                return;

            // Works on a list snapshot; only SfToolbarItem entries survive, because this list
            // replaces the whole collection at the end.
            var items = ScrollableToolbar.Items.OfType<Syncfusion.Maui.Toolbar.SfToolbarItem>().ToList();
            int numStart = items.Count(x => x.Alignment == Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Start);
            int numCenter = items.Count(x => x.Alignment == Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Center);

            // A new SfToolbarItem shares the wrapper's view and name, and its alignment is picked
            // below.
            var newItem = new Syncfusion.Maui.Toolbar.SfToolbarItem { View = toolbarItem.View, Name = toolbarItem.Name };

            // A negative index appends the item with Center alignment.
            if (i < 0)
            {
                // Default: append to end
                newItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Center;
                items.Add(newItem);
            }
            else if (i < numStart)
            {
                // Insert into START portion
                newItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Start;
                items.Insert(i, newItem);
            }
            else if (i < numCenter)
            {
                // Insert into CENTER portion
                newItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.Center;
                items.Insert(i, newItem);
            }
            else
            {
                // Insert into END portion
                newItem.Alignment = Syncfusion.Maui.Toolbar.ToolbarItemAlignment.End;
                items.Insert(i, newItem);
            }

            // Reassign
            ScrollableToolbar.Items = new System.Collections.ObjectModel.ObservableCollection<Syncfusion.Maui.Toolbar.BaseToolbarItem>(items);
        }

        #endregion

        #endregion
    }
}
