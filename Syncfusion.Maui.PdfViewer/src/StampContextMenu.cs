/*
 * Builds the vertical stamp dropdown for the PDF viewer, with rows for standard stamps, custom
 * stamps, a separator and stamp creation. The constructor describes each row as a key paired with
 * a glyph and a label. AddItems turns each row into a view, registers it in both ScrollableToolbar
 * and Items, and then hooks the tap and touch handlers. Toolbar_Tapped uses the tapped row's key
 * to show or toggle the viewer's standard stamp list, custom stamp list or create-stamp dialog.
 * StampList_Touch keeps the last touched row view in iconView to paint press and hover
 * backgrounds. DisposeItem unhooks the handlers and tears everything down.
 */
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Toolbar;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// A class that represents the standard stamp context menu.
    /// </summary>
    internal class StampContextMenu : Toolbar
    {
        /// <summary>
        /// Holds the instance of the PDF viewer.
        /// </summary>
        private SfPdfViewer? pdfViewer;

        /// <summary>
        /// Holds the icon view of the custom stamp.
        /// </summary>
        Microsoft.Maui.Controls.View? iconView;
        /// <summary>
        /// Gets or sets the icon view of the custom stamp.
        /// </summary>
        internal Microsoft.Maui.Controls.View? CustomStampIcon { get; set; }

        /// <summary>
        /// Each label falls back to fixed English text when the localized lookup returns null.
        /// Field initializers run before the constructor body, so these labels are ready when the
        /// row map is built.
        /// </summary>
        private string standardStampText = SfPdfViewerResources.GetLocalizedString("StandardStamps") ?? "Standard Stamps";
        private string customStampText = SfPdfViewerResources.GetLocalizedString("CustomStamps") ?? "Custom Stamps";
        private string createStampsText = SfPdfViewerResources.GetLocalizedString("CreateStamps") ?? "Create Stamps";
        /// <summary>
        /// Initializes a new instance of the <see cref="StampContextMenu"/> class.
        /// </summary>
        /// <param name="pdfviewer">An object that holds an instance of the <see cref="SfPdfViewer"/>.</param>
        public StampContextMenu(SfPdfViewer pdfviewer)
        {
            // Name also serves as the prefix of every row's automation id in AddItems.
            this.Name = "StampDropDown";
            // pdfViewer has to be assigned before AddItems runs, because AddItems adds nothing
            // while the viewer is null.
            this.pdfViewer = pdfviewer;
            if (this.ScrollableToolbar != null)
            {
                // Stacks the rows vertically so the menu reads as a dropdown list.
                this.ScrollableToolbar.Orientation = ToolbarOrientation.Vertical;
            }

            // Each key becomes the row name that Toolbar_Tapped switches on. For the "Separator"
            // key, AddItems builds a line and never reads the tuple values.
            Dictionary<string, (string, string)> toolbarIconsItems = new()
            {
                { "StandardStamps", (ToolbarMaterialFontName.RightArrow, standardStampText) },
                { "CustomStamps", (ToolbarMaterialFontName.RightArrow, customStampText) },
                { "Separator", ("StampSeparator", "Separator") },
                { "CreateStamps", (ToolbarMaterialFontName.Plus, createStampsText) },
            };

            this.AddItems(toolbarIconsItems);

            // Colors the menu behind the rows with the viewer's stamp menu background.
            if (this.ScrollableToolbar != null)
                this.ScrollableToolbar.Background = this.pdfViewer.StampContextMenuBackgroundColor;
        }

        /// <summary>
        /// Disposes the resources used by the <see cref="StampContextMenu"/> class.
        /// </summary>
        internal void DisposeItem()
        {
            //Releasing events
            if (this.ScrollableToolbar != null)
            {
                // The handlers are removed before the toolbar is dropped, so no tap or touch
                // reaches this half-disposed menu.
                this.ScrollableToolbar.Tapped -= this.Toolbar_Tapped;
                this.ScrollableToolbar.ItemTouchInteraction -= this.StampList_Touch;
            }

            if (this.ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < this.ScrollableToolbar.Items.Count; i++)
                {
                    // Only SfToolbarItem entries that still hold a view are detached. Clearing
                    // View releases the toolbar's reference to that view.
                    if (this.ScrollableToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View.DisconnectHandlers();
                        toolbarItem.View = null;
                    }
                }
            }
            // The same shutdown is repeated on the items, the children, the toolbar's own content
            // and its platform handler, before the toolbar is disposed and set to null.
            this.ScrollableToolbar?.Items?.Clear();
            this.ScrollableToolbar?.Children.Clear();
            this.ScrollableToolbar?.Clear();
            this.ScrollableToolbar?.Handler?.DisconnectHandler();
            this.ScrollableToolbar?.Dispose();
            this.ScrollableToolbar = null;

            // The fixed toolbar is cleaned the same way: views are detached first, then its
            // handler, its items and its content.
            if (this.FixedToolbar?.Items != null)
            {
                for (int i = 0; i < this.FixedToolbar.Items.Count; i++)
                {
                    if (this.FixedToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View.DisconnectHandlers();
                        toolbarItem.View = null;
                    }
                }
            }
            this.FixedToolbar?.Handler?.DisconnectHandler();
            this.FixedToolbar?.Items?.Clear();
            this.FixedToolbar?.Clear();
            this.FixedToolbar = null;

            // The overlay toolbar follows the same teardown order as the fixed toolbar.
            if (this.OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < this.OverlayToolbar.Items.Count; i++)
                {
                    if (this.OverlayToolbar.Items[i] is SfToolbarItem toolbarItem && toolbarItem.View != null)
                    {
                        toolbarItem.View.DisconnectHandlers();
                        toolbarItem.View = null;
                    }
                }
            }
            this.OverlayToolbar?.Handler?.DisconnectHandler();
            this.OverlayToolbar?.Items?.Clear();
            this.OverlayToolbar?.Clear();
            this.OverlayToolbar = null;

            this.FixedToolbarView = null;
            // Forgets the last touched row so no background change is tied to a released view.
            this.iconView = null;

            // Walks backwards so each removal leaves the earlier indexes in place. With 4 items, i
            // runs 3, 2, 1, 0. When Items or its list is null the count is 0 and the loop starts
            // at -1, so the body never runs.
            for (int i = (this.Items?.toolbarItems?.Count ?? 0) - 1; i >= 0; i--)
            {
                var item = this.Items!.toolbarItems[i];
                // These views are the same instances placed in ScrollableToolbar, so disconnecting
                // them again is harmless.
                item.View?.DisconnectHandlers();
                this.Items?.toolbarItems.Remove(item);
            }
            this.Items?.toolbarItems.Clear();
            this.Items = null;

            this.Name = null;
            // After this line a second DisposeItem call finds every member null and only repeats
            // these resets.
            this.pdfViewer = null;
        }

        /// <summary>
        /// Add items to the stamp context menu.
        /// </summary>
        /// <param name="ToolbarIconsItems">Holds the toolbar items of an Stamp tool.</param>
        internal void AddItems(Dictionary<string, (string, string)> ToolbarIconsItems)
        {
            foreach (var item in ToolbarIconsItems)
            {
                //for loop starts here
                //check for pdf viewer condition
                if (this.pdfViewer != null)
                {
                    // view holds either the separator grid or a button icon, depending on the key.
                    View view;
                    //checks for the item with key "Separator"
                    if (item.Key.Equals("Separator"))
                    {
                        //Grid instance
                        Microsoft.Maui.Controls.Grid grid = new();
                        // The separator row is 5 units tall and shares the menu background, with
                        // the line centered vertically inside it.
                        grid.HeightRequest = 5;
                        grid.Background = this.pdfViewer.StampContextMenuBackgroundColor;
                        //separator view instance
                        SeparatorView separator = new SeparatorView(false)
                        {
                            Color = this.pdfViewer.StampContextMenuSeparatorColor,
                            VerticalOptions = LayoutOptions.Center
                        };
                        grid.Children.Add(separator);
                        view = grid;
                    }
                    else
                    {
                        // isLTR is true when the viewer flows right-to-left. In that case one
                        // specific glyph code is swapped for another, and every other glyph is
                        // used as given.
                        bool isLTR = pdfViewer.FlowDirection == FlowDirection.RightToLeft;
                        string glyph = item.Value.Item1;
                        if (isLTR)
                        {
                            glyph = item.Value.Item1.Equals("\uE706") ? "\uE707" : item.Value.Item1;
                        }
                        // The row is built as a button icon from the chosen glyph and the
                        // localized label.
                        view = new ToolbarButtonIcon(glyph, item.Value.Item2, false, true);
                        // With Name "StampDropDown" and key "CustomStamps", this gives
                        // "StampDropDownCustomStamps". That string is the automation id and also
                        // the screen-reader description.
                        string name = $"{Name}{item.Key}";
                        view.AutomationId = name;
                        SemanticProperties.SetDescription(view, name);
                        // The custom stamps row starts disabled. It is exposed through
                        // CustomStampIcon so it can be reached from outside this class. While it
                        // is disabled, StampList_Touch gives it no press or hover color.
                        if (item.Key.Equals("CustomStamps"))
                        {
                            CustomStampIcon = view;
                            view.IsEnabled = false;
                        }
                    }
                    //add the icon to the toolbar items toolbar            
                    this.ScrollableToolbar?.Items?.Add(new SfToolbarItem
                    {
                        View = view,
                        Alignment = ToolbarItemAlignment.Start,
                        Name = item.Key,
                    });
                    // The same view is also wrapped as a ToolbarItem in Items, so both collections
                    // share one instance. This is why DisposeItem detaches views in both places.
                    ToolbarItem toolbarItem = new ToolbarItem(view, item.Key);
                    this.Items?.AddExistingItem(toolbarItem);
                }
            }
            // The handlers are hooked only after every row exists.
            if (this.ScrollableToolbar != null)
            {
                this.ScrollableToolbar.Tapped += this.Toolbar_Tapped;
                this.ScrollableToolbar.ItemTouchInteraction += this.StampList_Touch;
            }
        }

        /// <summary>
        /// Toolbar item on tapped method.
        /// </summary>
        /// <param name="sender">Toolbar.</param>
        /// <param name="e">Event Args.</param>
        private void Toolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {
            // NewToolbarItem.Name is the dictionary key set in AddItems. A null item or the
            // separator matches no case, so nothing happens.
            switch (e.NewToolbarItem?.Name)
            {
                // standard stamp
                case "StandardStamps":
                    // adds and shows standard stamp list view
                    var standardStampListView = this.pdfViewer?.StandardStampListView;
                    // When the desktop more-options layout exists, the list's left margin is that
                    // layout's left margin plus its width. For example, 10 + 200 gives 210, which
                    // places the list beside the layout. The top margin is the list toolbar margin
                    // plus 5.
                    if (standardStampListView != null)
                    {
                        //if desktop more options layout instantiated in ui view
                        if (this.pdfViewer?.StampMoreOptionLayoutViewDesktop != null)
                            this.pdfViewer.StandardStampListView.Margin = new Thickness(this.pdfViewer.StampMoreOptionLayoutViewDesktop.Margin.Left + this.pdfViewer.StampMoreOptionLayoutViewDesktop.Width, ToolbarConstants.ListViewToolbarTopMargin + 5, 0, 0);
                        //if standardstamp view instantiated in UI view
                        if (!this.pdfViewer!.StandardStampListView.IsAddedInView)
                        {
                            // On the first tap, the list is anchored top-left, added to the
                            // viewer's children and shown. IsAddedInView blocks a second Add on
                            // later taps.
                            this.pdfViewer.StandardStampListView.VerticalOptions = LayoutOptions.Start;
                            this.pdfViewer.StandardStampListView.HorizontalOptions = LayoutOptions.Start;
                            this.pdfViewer.StandardStampListView.IsAddedInView = true;
                            this.pdfViewer.Children.Add(this.pdfViewer.StandardStampListView);
                            this.pdfViewer.StandardStampListView.IsVisible = true;
                        }
                        else if (this.pdfViewer?.CustomStampListView != null && this.pdfViewer?.StandardStampListView != null)
                        {
                            // On later taps, the custom list is hidden and the standard list is
                            // toggled. Two taps in a row therefore show and then hide it.
                            this.pdfViewer.CustomStampListView.IsVisible = false;
                            this.pdfViewer.StandardStampListView.IsVisible = !this.pdfViewer.StandardStampListView.IsVisible;
                        }
                    }
                    break;
                // Custom stamp
                case "CustomStamps":
                    // adds and shows Custom stamp list view
                    if (this.pdfViewer?.CustomStampListView != null)
                    {
                        //if desktop more options layout instantiated in ui view
                        if (this.pdfViewer?.StampMoreOptionLayoutViewDesktop != null)
                            this.pdfViewer.CustomStampListView.Margin = new Thickness(this.pdfViewer.StampMoreOptionLayoutViewDesktop.Margin.Left + this.pdfViewer.StampMoreOptionLayoutViewDesktop.Width, ToolbarConstants.ListViewToolbarTopMargin + 47, 0, 0);
                        //if customstamp view instantiated in UI
                        if (!this.pdfViewer!.CustomStampListView.IsAddedInView)
                        {
                            // This mirrors the standard stamps case, except the top margin adds 47
                            // instead of 5, which places this list lower.
                            this.pdfViewer.CustomStampListView.VerticalOptions = LayoutOptions.Start;
                            this.pdfViewer.CustomStampListView.HorizontalOptions = LayoutOptions.Start;
                            this.pdfViewer.CustomStampListView.IsAddedInView = true;
                            this.pdfViewer.Children.Add(this.pdfViewer.CustomStampListView);
                            this.pdfViewer.CustomStampListView.IsVisible = true;
                        }
                        else if (this.pdfViewer?.CustomStampListView != null && this.pdfViewer?.StandardStampListView != null)
                        {
                            // On later taps, the standard list is hidden and the custom list is
                            // toggled.
                            this.pdfViewer.StandardStampListView.IsVisible = false;
                            this.pdfViewer.CustomStampListView.IsVisible = !this.pdfViewer.CustomStampListView.IsVisible;
                        }
                    }
                    break;
                // create stamps
                case "CreateStamps":
                    // shows the custom stamp dialog
                    if (this.pdfViewer?.CustomStampViewDialog != null)
                    {
                        // The appearing event is raised before the dialog is shown, so a handler
                        // can set Cancel and stop the dialog from showing.
                        AnnotationModalViewAppearingEventArgs arg = new(null!);
                        this.pdfViewer.OnCustomStampModalViewAppearing(arg);
                        if (!this.pdfViewer.CustomStampViewDialog.IsAddedInView)
                        {
                            // The dialog is marked as added only when it is added, so a tap
                            // after a cancelled one adds it to the viewer.
                            if (!arg.Cancel)
                            {
                                this.pdfViewer.CustomStampViewDialog.IsAddedInView = true;
                                this.pdfViewer.Children.Add(this.pdfViewer.CustomStampViewDialog);
                                this.pdfViewer.CustomStampViewDialog.IsVisible = true;
                            }
                        }
                        else
                        {
                            // Once the dialog has been added, each tap that is not cancelled flips
                            // its visibility.
                            if (!arg.Cancel)
                                this.pdfViewer.CustomStampViewDialog.IsVisible = !this.pdfViewer.CustomStampViewDialog.IsVisible;
                        }
                        // Both stamp lists are hidden whether or not the dialog was cancelled, so
                        // they never stay open next to the dialog.
                        if (this.pdfViewer?.CustomStampListView != null && this.pdfViewer?.StandardStampListView != null)
                        {
                            this.pdfViewer.CustomStampListView.IsVisible = false;
                            this.pdfViewer.StandardStampListView.IsVisible = false;
                        }
                        // When a handler cancels the event, CloseStampDialogs runs after the lists
                        // are hidden.
                        if (arg.Cancel)
                            this.pdfViewer!.CloseStampDialogs();
                    }
                    break;
            }
        }

        /// <summary>
        /// Stamp item on Touch interaction method.
        /// </summary>
        /// <param name="sender">Toolbar.</param>
        /// <param name="e">Event Args.</param>
        private void StampList_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {
            // The previously touched view's background is restored first. If the same enabled view
            // is touched again, it gets a fixed translucent tint. Any other previous view returns
            // to transparent.
            if (this.iconView?.Equals(e?.ToolbarItem?.View) == true && this.iconView.IsEnabled)
            {
                this.iconView.BackgroundColor = Color.FromRgba(73, 69, 79, 20);
            }
            else if (this.iconView != null)
            {
                this.iconView.BackgroundColor = Colors.Transparent;
            }

            // The view under the pointer now becomes the tracked view, or null when the event
            // carries none.
            this.iconView = e?.ToolbarItem?.View != null ? e.ToolbarItem?.View : null;
            // A click on an enabled row paints the viewer's pressed color.
            if (this.iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Clicked && this.pdfViewer != null && this.iconView.IsEnabled)
            {
                this.iconView.BackgroundColor = this.pdfViewer.StampContextMenuIsPressedColor;
            }
            else if (this.iconView != null && ((e != null && e.PointerActions == ToolbarItemPointerActions.Entered) || (e != null && e.PointerActions == ToolbarItemPointerActions.Hovered)) && this.pdfViewer != null && this.iconView.IsEnabled)
            {
                // Pointer enter or hover on an enabled row paints the hovered color.
                this.iconView.BackgroundColor = this.pdfViewer.StampContextMenuIsHoveredColor;
            }
            else if (this.iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Exited)
            {
                // Exit clears the background even for a disabled row, so no stale color remains.
                this.iconView.BackgroundColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// Method to add items to the scrollble toolbar.
        /// </summary>
        /// <param name="toolbarItem">Instance of <see cref="ToolbarItem"/>.</param>
        /// <param name="i">Index.</param>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int i)
        {

        }

        /// <summary>
        /// Method to change the visibility of the stamp context menu.
        /// </summary>
        /// <param name="IsVisible">Boolean.</param>
        internal override void ChangeVisibility(bool IsVisible)
        {

        }
    }
}
