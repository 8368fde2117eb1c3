/*
 * Builds and runs the desktop top toolbar of the PDF viewer. The constructor feeds three ordered
 * dictionaries of label-to-icon pairs into AddItems. AddItems creates each view, places it in the
 * left, center or right group of ScrollableToolbar and keeps references to the views other code
 * needs. Name and pdfViewer must be set before AddItems, because AddItems stops on a null viewer
 * and builds AutomationIds from Name. TopToolbar_Tapped routes each tap by item name to viewer
 * actions or to overlay layouts that it creates on first use, TopToolbar_Touch paints hover and
 * press backgrounds, and Icon_PropertyChanged keeps visible overlays aligned with their icons.
 * Every item starts disabled until EnablePrimaryToolbarIcons runs, and DisposeItem detaches
 * handlers and drops all references.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Toolbar;

namespace Syncfusion.Maui.PdfViewer
{
    internal partial class PrimaryToolbarViewDesktop:Toolbar
    {
        /// <summary>
        /// Viewer that this toolbar drives and reads colors, page numbers and overlays from. It is
        /// set once in the constructor and cleared to null by DisposeItem, so handlers that may run
        /// later test it for null first.
        /// </summary>
        private SfPdfViewer pdfViewer;

        /// <summary>
        /// Gets or sets the page entry.
        /// </summary>
        /// <value>The page entry.</value>
        internal CustomizedEntry PageEntry { get; set; }

        /// <summary>
        /// Wrapper item for the Undo icon, captured in AddItems as the last item just added. Its
        /// icon starts hidden.
        /// </summary>
        internal SfToolbarItem UndoView { get; set; }

        /// <summary>
        /// Wrapper item for the Redo icon, captured the same way as UndoView and also hidden at
        /// creation.
        /// </summary>
        internal SfToolbarItem RedoView { get; set; }

        /// <summary>
        /// Previous-page button view. AddItems gives it a 140-unit leading margin, which
        /// OnSizeChanged moves to the other side in right-to-left layouts.
        /// </summary>
        internal View PreviousPage { get; set; }

        internal View NextPage { get; set; }

        /// <summary>
        /// Search, Bookmark, PageViewMode and Print are assigned only in the trailing pass of
        /// AddItems (isTrailing true), matched by searchText, outlineText, pageLayoutModeText and
        /// printText respectively.
        /// </summary>
        internal View Search { get; set; }

        internal View Bookmark { get; set; }

        internal View PageViewMode { get; set; }
        /// <summary>
        /// Assigned in the center pass of AddItems when the key equals annotationsText.
        /// </summary>
        internal View AnnotationIcon { get; set; }

        internal View Print { get; set; }

        internal View ZoomIn { get; set; }

        internal View ZoomOut { get; set; }

        internal SfToolbarItem SelectView { get; set; }

        internal SfToolbarItem EraserView { get; set; }

        /// <summary>
        /// Icon under the pointer at the last touch event. The next event resets its background to
        /// transparent before another icon is highlighted.
        /// </summary>
        View? iconView;

        /// <summary>
        /// These label strings serve as the constructor's dictionary keys, the SfToolbarItem names,
        /// the suffix of each AutomationId and the names that TopToolbar_Tapped, OnSizeChanged and
        /// Icon_PropertyChanged compare against. Editing one changes all of these at once.
        /// </summary>
        string undoText = "Undo";
        string redoText = "Redo";
        string previousPageText = "Previous page";
        string nextPageText = "Next page";
        string pageNumberEntryText = "Page number entry";
        string pageCountText = "Page count";
        string zoomModeText = "Zoom mode";
        string annotationsText = "Annotations";
        string printText = "Print";
        string outlineText = "Outline";
        string searchText = "Search";
        string pageLayoutModeText = "Page layout mode";

        /// <summary>
        /// Builds all toolbar items in three passes: left (undo and redo), center (page navigation,
        /// page count, zoom and annotations) and right (print, outline, search and layout mode). It
        /// then wires ScrollableToolbar events and disables every item.
        /// </summary>
        internal PrimaryToolbarViewDesktop(SfPdfViewer pdfviewer)
        {
            // Set before AddItems, since AddItems prefixes every AutomationId and semantic
            // description with Name, giving for example "PrimaryToolbarUndo".
            Name = "PrimaryToolbar";
            this.pdfViewer = pdfviewer;
            // Any viewer property change refills an empty page entry; see
            // Pdfviewer_PropertyChanged.
            this.pdfViewer.PropertyChanged += Pdfviewer_PropertyChanged;
            // Items holds ToolbarItem wrappers alongside ScrollableToolbar's own items. AddItems
            // appends to both, and DisposeItem empties both.
            this.Items = new ToolbarItemCollection(this);

            // Leading pass: isLeadingItems true places these items at the left, and AddItems hides
            // both icons at creation.
            Dictionary<string, string> leadingToolbarIconValues = new()
            {
                { undoText, ToolbarMaterialFontName.Undo },
                { redoText, ToolbarMaterialFontName.Redo },
            };

            AddItems(leadingToolbarIconValues, true, false);

            // Keys must be unique, so each separator gets its own key ("ZoomIconSeparator",
            // "AnnotationSeparator") while sharing the value "Separator"; a repeated key in the
            // initializer throws ArgumentException. The values "PageEntry", "PageCountSeparator",
            // "PageCount" and "Separator" select special views in AddItems instead of a button
            // icon.
            Dictionary<string, string> trailingToolbarIconValues = new()
            {
                { previousPageText, ToolbarMaterialFontName.PreviousPage },
                { nextPageText, ToolbarMaterialFontName.NextPage },
                { pageNumberEntryText, "PageEntry" },
                { "PageCountSeparator", "PageCountSeparator" },
                { pageCountText, "PageCount" },
                { "ZoomIconSeparator", "Separator" },
                { zoomModeText, "ZoomPercentage" },
                { "AnnotationSeparator", "Separator" },
                { annotationsText, ToolbarMaterialFontName.Annotation }
            };
            // With both flags false, these items go to the center group.
            AddItems(trailingToolbarIconValues, false, false);

            Dictionary<string, string> trailingToolbarIconValuesOne = new()
            {
                { printText, ToolbarMaterialFontName.Print },
                { "PrintSeparator", "Separator" },
                { outlineText, ToolbarMaterialFontName.Bookmark },
                { searchText, ToolbarMaterialFontName.Search },
                { "MoreOptionSeparator", "Separator" },
                { pageLayoutModeText, ToolbarMaterialFontName.PageSettings },
            };
            // isTrailing true puts these items in the right group, and the Search, Bookmark,
            // PageViewMode and Print references are captured during this pass.
            AddItems(trailingToolbarIconValuesOne, false, true);

            // When ScrollableToolbar is null, no events are wired; AddItems likewise places
            // nothing in that case.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.AutomationId = Name;
                ScrollableToolbar.Background = pdfViewer.ToolbarDesktopBackgroundColor;
                ScrollableToolbar.Tapped += TopToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction += TopToolbar_Touch;
                ScrollableToolbar.ItemLongPressed += TopToolbar_LongPressed;
                // SizeChanged reapplies the mirrored margins for right-to-left layouts each time
                // the toolbar is resized.
                ScrollableToolbar.SizeChanged += OnSizeChanged;
            }
            // Runs last so it reaches every item just added. The icons stay disabled until
            // EnablePrimaryToolbarIcons is called.
            DisablePrimaryToolbarIcons();
        }

        /// <summary>
        /// In right-to-left layouts, swaps the left and right margins of the page-count label and
        /// the previous-page button. For example, (0,16,16,16) becomes (16,16,0,16) and (140,8,4,8)
        /// becomes (4,8,140,8). Resizes in left-to-right layouts change nothing here.
        /// </summary>
        private void OnSizeChanged(object? sender, EventArgs e)
        {
            if (ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null)
            {
                bool isRtl = ScrollableToolbar.ToolbarLayout.IsRTL;
                if (isRtl)
                {
                    // Items are found by Name, which AddItems set to the dictionary key, so
                    // pageCountText must match the key used in the constructor.
                    var pageCountItem = ScrollableToolbar.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(x => x.Name == pageCountText);
                    if (pageCountItem?.View != null)
                    {
                        pageCountItem.View.Margin = new Thickness(16, 16, 0, 16);
                    }

                    var previousPageItem = ScrollableToolbar.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(x => x.Name == previousPageText);
                    if (previousPageItem?.View != null)
                    {
                        previousPageItem.View.Margin = new Thickness(4, 8, 140, 8);
                    }
                }
            }
        }

        /// <summary>
        /// Fires on every viewer property change but acts only when the page entry is empty,
        /// writing the current page number into it. A non-empty entry is left alone.
        /// </summary>
        private void Pdfviewer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (pdfViewer != null && PageEntry != null && PageEntry.Text == "")
            {
                // The write is queued through Dispatch. The null checks are repeated inside
                // because DisposeItem may clear pdfViewer or PageEntry before the queued action
                // runs.
                pdfViewer.Dispatch(() =>
                {
                    if (pdfViewer != null && PageEntry != null)
                        PageEntry.Text = pdfViewer.PageNumber.ToString();
                });
            }
        }

        /// <summary>
        /// Enables only the print icon, on the viewer's dispatcher. Nothing happens once
        /// DisposeItem has cleared Print or the viewer.
        /// </summary>
        internal void EnablePrintButton()
        {
            if (pdfViewer != null && Print != null)
            {
                pdfViewer.Dispatch(() => Print.IsEnabled = true);
            }
        }

        /// <summary>
        /// Overwrites the entry with the viewer's current page number. It also goes through
        /// Dispatch, with the null checks repeated for the same reason as in
        /// Pdfviewer_PropertyChanged.
        /// </summary>
        internal void UpdatePageEntry()
        {
            if (pdfViewer != null && PageEntry != null)
            {
                pdfViewer.Dispatch(() =>
                {
                    if (pdfViewer != null && PageEntry != null)
                        PageEntry.Text = pdfViewer.PageNumber.ToString();
                });
            }
        }

        /// <summary>
        /// Disposes the item.
        /// </summary>
        internal void DisposeItem()
        {
            // Event subscriptions are removed first, so no handler runs against views that are
            // being disconnected below.
            if (ScrollableToolbar != null)
            {
                ScrollableToolbar.Tapped -= TopToolbar_Tapped;
                ScrollableToolbar.ItemTouchInteraction -= TopToolbar_Touch;
                ScrollableToolbar.ItemLongPressed -= TopToolbar_LongPressed;
                ScrollableToolbar.SizeChanged -= OnSizeChanged;
            }
            if (PageEntry != null)
            {
                PageEntry.TextChanged -= PageEntry_TextChanged;
                PageEntry.Completed -= PageEntry_Completed;
            }
            // Unsubscribing from the viewer's PropertyChanged removes the viewer's reference to
            // this toolbar's handler.
            if (pdfViewer != null)
                pdfViewer.PropertyChanged -= Pdfviewer_PropertyChanged;

            // For each of the three toolbars, item views have their platform handlers disconnected
            // and are detached from their items. Only then are the collections cleared and the
            // toolbar reference set to null.
            if (ScrollableToolbar?.Items != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }
            ScrollableToolbar?.Items?.Clear();
            ScrollableToolbar?.Children.Clear();
            ScrollableToolbar?.Clear();
            ScrollableToolbar?.Handler?.DisconnectHandler();
            ScrollableToolbar?.Dispose();
            // From here on, every method that uses ScrollableToolbar sees null and does nothing,
            // which is why each of them tests it first.
            ScrollableToolbar = null;
            if (FixedToolbar?.Items != null)
            {
                for (int i = 0; i < FixedToolbar.Items.Count; i++)
                {
                    if (FixedToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }
            FixedToolbar?.Handler?.DisconnectHandler();
            FixedToolbar?.Items?.Clear();
            FixedToolbar?.Clear();
            FixedToolbar = null;
            if (OverlayToolbar?.Items != null)
            {
                for (int i = 0; i < OverlayToolbar.Items.Count; i++)
                {
                    if (OverlayToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View?.Handler?.DisconnectHandler();
                        item.View = null;
                    }
                }
            }
            OverlayToolbar?.Handler?.DisconnectHandler();
            OverlayToolbar?.Items?.Clear();
            OverlayToolbar?.Clear();
            OverlayToolbar = null;
            FixedToolbarView = null;
            iconView?.DisconnectHandlers();
            iconView = null;
            // Each retained view reference is disconnected from its handler where one exists and
            // set to null, so this object keeps no views alive.
            UndoView?.Handler?.DisconnectHandler();
            UndoView = null;
            RedoView?.Handler?.DisconnectHandler();
            RedoView = null;
            SelectView?.Handler?.DisconnectHandler();
            SelectView = null;
            EraserView?.Handler.DisconnectHandler();
            EraserView = null;
            PageEntry = null;
#pragma warning disable CA1416 // Validate platform compatibility
            PreviousPage = null;
            NextPage = null;
            Search = null;
            Bookmark = null;
            PageViewMode = null;
            AnnotationIcon?.Handler?.DisconnectHandler();
            AnnotationIcon = null;
            Print?.Handler?.DisconnectHandler();
            Print = null;
            ZoomIn?.Handler?.DisconnectHandler();
            ZoomIn = null;
            ZoomOut?.Handler?.DisconnectHandler();
            ZoomOut = null;
            // Disconnects each wrapper view's handlers and removes wrappers from the list. Clear
            // then empties the list before Items itself is dropped.
            for (int i = 0; i < Items?.toolbarItems?.Count; i++)
            {
                var toolbarItem = Items.toolbarItems[i];
                toolbarItem.View?.DisconnectHandlers();
                Items?.toolbarItems.Remove(toolbarItem);

            }
            Items?.toolbarItems.Clear();
            Items = null;
            Name = null;
#pragma warning restore CA1416 // Validate platform compatibility
            // Cleared last. The dispatched callbacks test pdfViewer for null and therefore do
            // nothing after this point.
            pdfViewer = null;
        }

        /// <summary>
        /// Adds the items.
        /// </summary>
        internal void AddItems(Dictionary<string, string> ToolbarIconsItems, bool isLeadingItems, bool isTrailing)
        {
            // Adds items in the order the dictionary yields its pairs, and that order within each
            // alignment group is the on-screen order. The view type is chosen by checking, in this
            // order: a "Separator" value, the zoom-mode key, the "PageEntry", "PageCountSeparator"
            // and "PageCount" values, and the previous and next page keys. Anything else becomes a
            // plain button.
            foreach (KeyValuePair<string, string> pair in ToolbarIconsItems)
            {
                // A null viewer ends the whole pass, leaving any items already added in place.
                if (pdfViewer == null)
                {
                    return;
                }

                View icon;
                if (pair.Value.Equals("Separator"))
                {
                    // Separators take the viewer's separator color and 16-unit top and bottom
                    // margins, against 8 for button icons.
                    icon = new SeparatorView(true);
                    if (icon is SeparatorView separator)
                        separator.Color = pdfViewer.PrimaryToolbarViewDesktopSeparatorColor;
                    icon.Margin = new Thickness(0, 16, 0, 16);
                }
                else if (pair.Key.Equals(zoomModeText))
                {
                    // The zoom item's TextLabel is bound to the viewer's ZoomFactor through
                    // ZoomFactorPercentageConverter, with pdfViewer as source, so the label
                    // follows zoom changes without further code.
                    icon = new ToolbarIconWithDropdownforZoomPercentage(pair.Value);

                    if (icon is ToolbarIconWithDropdownforZoomPercentage toolbarIcon)
                    {
                        ZoomFactorPercentageConverter zoomFactorConverter = new ZoomFactorPercentageConverter();
                        toolbarIcon.TextLabel.SetBinding(Label.TextProperty, BindingHelper.CreateBinding<SfPdfViewer, double>(nameof(pdfViewer.ZoomFactor), pdfViewer => pdfViewer.ZoomFactor, null, BindingMode.Default, zoomFactorConverter, null, pdfViewer));
                    }

                }

                else if (pair.Value.Equals("PageEntry"))
                {
                    // PageEntryLayout also assigns PageEntry and subscribes its TextChanged and
                    // Completed handlers.
                    icon = PageEntryLayout();

                }
                else if (pair.Value.Equals("PageCountSeparator"))
                {
                    // Plain "/" label between the page entry and the page count; it is not a
                    // button.
                    icon = new Label
                    {

                        Margin = new Thickness(4, 16, 4, 16),
                        TextColor = pdfViewer.ToolbarDesktopTextColor,
                        FontSize = 16,
                        FontAutoScalingEnabled = false,
                        FontFamily = "MauiMaterialAssets",
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = "/"
                    };

                    // The Disabled state drops Opacity to 0.5, so the label dims when
                    // DisablePrimaryToolbarIcons sets IsEnabled to false. The Normal state
                    // restores it to 1.
                    var visualStateGroup = new VisualStateGroup { Name = "CommonStates" };

                    // Normal State
                    var normalState = new VisualState { Name = "Normal" };
                    normalState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1 });

                    // Disabled State
                    var disabledState = new VisualState { Name = "Disabled" };
                    disabledState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 });

                    visualStateGroup.States.Add(normalState);
                    visualStateGroup.States.Add(disabledState);
                    VisualStateManager.SetVisualStateGroups(icon, new VisualStateGroupList { visualStateGroup });
                }
                else if (pair.Value.Equals("PageCount"))
                {
                    // Label bound to the viewer's PageCount, so with 12 pages it reads "12" after
                    // the "/" label.
                    icon = new Label
                    {

                        Margin = new Thickness(0, 16, 16, 16),
                        TextColor = pdfViewer.ToolbarDesktopTextColor,
                        FontSize = 16,
                        FontAutoScalingEnabled = false,
                        FontFamily = "MauiMaterialAssets",
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                    };
                    icon.SetBinding(Label.TextProperty, BindingHelper.CreateBinding<SfPdfViewer, int>(nameof(pdfViewer.PageCount), pdfViewer => pdfViewer.PageCount, null, BindingMode.Default, null, null, pdfViewer));
                    var visualStateGroup = new VisualStateGroup { Name = "CommonStates" };

                    // Normal State
                    var normalState = new VisualState { Name = "Normal" };
                    normalState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1 });

                    // Disabled State
                    var disabledState = new VisualState { Name = "Disabled" };
                    disabledState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 });

                    visualStateGroup.States.Add(normalState);
                    visualStateGroup.States.Add(disabledState);
                    VisualStateManager.SetVisualStateGroups(icon, new VisualStateGroupList { visualStateGroup });

                }
                else if (pair.Key.Equals(previousPageText))
                {
                    // The 140-unit left margin opens a gap before the previous-page button in
                    // left-to-right layouts. OnSizeChanged moves the gap to the right side in
                    // right-to-left layouts.
                    icon = new ToolbarButtonIcon(pair.Value);
                    PreviousPage = icon;
                    icon.Margin = new Thickness(140, 8, 4, 8);
                }
                else if (pair.Key.Equals(nextPageText))
                {
                    icon = new ToolbarButtonIcon(pair.Value);
                    NextPage = icon;
                    icon.Margin = new Thickness(4, 8, 4, 8);
                }
                else
                {
                    icon = new ToolbarButtonIcon(pair.Value);
                    icon.Margin = new Thickness(4, 8, 4, 8);
                }

                (icon as BindableObject).PropertyChanged += Icon_PropertyChanged;


                // Each icon's PropertyChanged, subscribed just above, feeds Icon_PropertyChanged.
                // The icon is placed only when ScrollableToolbar exists; otherwise it is created
                // and subscribed but never added.
                if (ScrollableToolbar != null)
                {
                    if (isLeadingItems)
                    {
                        ScrollableToolbar.Items?.Add(new SfToolbarItem { View = icon, Alignment = ToolbarItemAlignment.Left, Name = pair.Key });
                        if (pair.Key.Equals(undoText))
                        {
                            icon.IsVisible = false;
                            // The item just added is the last in Items, so indexing Count - 1
                            // picks its wrapper.
                            UndoView = (ScrollableToolbar?.Items?[ScrollableToolbar.Items.Count - 1]) as SfToolbarItem;
                        }
                        if (pair.Key.Equals(redoText))
                        {
                            icon.IsVisible = false;
                            RedoView = (ScrollableToolbar?.Items?[ScrollableToolbar.Items.Count - 1]) as SfToolbarItem;
                        }
                        if (pair.Key.Equals("FileSeparator"))
                        {
                            icon.IsVisible = false;
                        }
                    }
                    else if (isTrailing)
                    {
                        // All trailing items are right aligned, but only these four keys keep a
                        // reference.
                        if (pair.Key.Equals(searchText))
                        {
                            Search = icon;
                        }
                        if (pair.Key.Equals(pageLayoutModeText))
                        {
                            PageViewMode = icon;
                        }
                        if (pair.Key.Equals(outlineText))
                        {
                            Bookmark = icon;
                        }
                        if (pair.Key.Equals(printText))
                        {
                            Print = icon;
                        }
                        ScrollableToolbar.Items?.Add(new SfToolbarItem { View = icon, Alignment = ToolbarItemAlignment.Right, Name = pair.Key });
                    }
                    else
                    {
                        if (pair.Key.Equals(annotationsText))
                        {
                            AnnotationIcon = icon;
                        }
                        // Center group. For the constructor's dictionaries, this holds page
                        // navigation, the page entry and count, their separators, the zoom item
                        // and annotations.
                        ScrollableToolbar.Items?.Add(new SfToolbarItem { View = icon, Alignment = ToolbarItemAlignment.Center, Name = pair.Key });
                    }
                    // For example, Name "PrimaryToolbar" and key "Print" give
                    // "PrimaryToolbarPrint", used both as AutomationId and as the screen-reader
                    // description.
                    string AutomationId = Name! + pair.Key!;
                    icon.AutomationId = AutomationId;
                    SemanticProperties.SetDescription(icon, AutomationId);
                    // Each view is also wrapped in a ToolbarItem that carries the key as its name,
                    // and that wrapper is recorded in Items.
                    ToolbarItem toolbarItem = new(icon, pair.Key);
                    Items?.AddExistingItem(toolbarItem);
                }

            }

        }

        /// <summary>
        /// Runs on every property change of any toolbar icon, including layout changes to X and
        /// Width. It moves each visible overlay (search dialog, zoom list, layout-mode options) to
        /// follow its anchor icon and skips overlays that are hidden or absent.
        /// </summary>
        private void Icon_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // isRtl decides whether distances are measured from the left edge or from the
            // toolbar's right edge.
            bool isRtl = ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null && ScrollableToolbar.ToolbarLayout.IsRTL;
            if (pdfViewer != null && pdfViewer.SearchDialog != null && pdfViewer.SearchDialog.IsVisible)
            {
                var searchItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(x => x.Name == this.searchText)?.View;
                if (searchItem != null)
                {
                    // A zero X or Width means the icon is not laid out yet, so repositioning waits
                    // for a later property change.
                    if (searchItem.X > 0 && searchItem.Width > 0)
                    {
                        // In left-to-right layouts the dialog's right edge sits at the search
                        // icon's left edge: X 700 gives a left margin of 700 minus
                        // SearchDialogWidth. In right-to-left layouts the distance runs from the
                        // toolbar's right edge past the icon: width 1000, X 260 and Width 40 give
                        // 700.
                        var searchLeadingSpace = isRtl && ScrollableToolbar != null ? ScrollableToolbar.Width - searchItem.X - searchItem.Width : searchItem.X;
                        pdfViewer.SearchDialog.Margin = new Thickness(searchLeadingSpace - ToolbarConstants.SearchDialogWidth, ToolbarConstants.TopToolbarDesktopHeight, 0, 0);
                    }
                }
            }

            if (pdfViewer != null && pdfViewer.PageSizeListViewLayout != null && pdfViewer.PageSizeListViewLayout.IsVisible)
            {
                var zoomModeItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(x => x.Name == zoomModeText)?.View;
                if (zoomModeItem != null)
                {
                    if (zoomModeItem.X > 0 && zoomModeItem.Width > 0)
                    {
                        // The 175-unit zoom layout is right-aligned to the zoom item: X 600 and
                        // Width 80 give 680, so the left margin is 505 and the layout spans 505 to
                        // 680. In right-to-left layouts, a toolbar width of 1000 and X 320 also
                        // give 680. The top margin is 8 less than TopToolbarDesktopHeight.
                        var pageSizeLeadingSpace = isRtl && ScrollableToolbar != null ? ScrollableToolbar.Width - zoomModeItem.X : zoomModeItem.X + zoomModeItem.Width;
                        pdfViewer.PageSizeListViewLayout.Margin = new Thickness(pageSizeLeadingSpace - 175, ToolbarConstants.TopToolbarDesktopHeight - 8, 0, 0);

                    }
                }
            }
            if (pdfViewer != null && pdfViewer.ViewModeOptionsLayout != null && pdfViewer.ViewModeOptionsLayout.IsVisible)
            {
                var pageLayoutModeItem = ScrollableToolbar?.Items?.OfType<SfToolbarItem>()?.FirstOrDefault(x => x.Name == this.pageLayoutModeText)?.View;
                if (pageLayoutModeItem != null)
                {
                    if (pageLayoutModeItem.X > 0 && pageLayoutModeItem.Width > 0)
                    {
                        // Same alignment as the zoom layout, but it subtracts 205, the width the
                        // layout-mode options are created with in TopToolbar_Tapped, and the top
                        // margin has no 8-unit lift.
                        var viewModeOptionLeadingSpace = isRtl && ScrollableToolbar != null ? ScrollableToolbar.Width - pageLayoutModeItem.X : pageLayoutModeItem.X + pageLayoutModeItem.Width;
                        pdfViewer.ViewModeOptionsLayout.Margin = new Thickness(viewModeOptionLeadingSpace - 205, ToolbarConstants.TopToolbarDesktopHeight, 0, 0);

                    }
                }
            }
        }
        /// <summary>
        /// Removes keyboard focus from the page entry if it still exists.
        /// </summary>
        internal void UnfocusPageEntry()
        {
            if (PageEntry != null)
            {
                PageEntry.Unfocus();
            }
        }

        /// <summary>
        /// Pages the entry layout.
        /// </summary>
        /// <returns>The entry layout.</returns>
        private SfTextInputLayout PageEntryLayout()
        {
            // The 58-unit width matches the entry's own WidthRequest set below.
            SfTextInputLayout layout = new SfTextInputLayout
            {
                WidthRequest = 58,
                MaximumHeightRequest = 40,
                MinimumHeightRequest = 40,
                ContainerBackground = Colors.Transparent,
                OutlineCornerRadius = 4,
                HeightRequest = 34,
                FocusedStrokeThickness = 1,
                ReserveSpaceForAssistiveLabels = false,
                Padding = new Thickness(0, -4, 0, 0),
                InputViewPadding = new Thickness(0, 0, 5, 0),
                ContainerType = ContainerType.Filled,
            };

            // The stroke uses the viewer's entry text color when normal and its focused color when
            // focused, and the layout dims to 0.5 opacity when disabled. Both stroke setters are
            // skipped when pdfViewer is null.
            var visualStateGroup = new VisualStateGroup { Name = "CommonStates" };

            // Normal State
            var normalState = new VisualState { Name = "Normal" };
            if (pdfViewer != null) normalState.Setters.Add(new Setter { Property = SfTextInputLayout.StrokeProperty, Value = pdfViewer.PrimaryToolbarViewDesktopEntryViewTextColor });
            normalState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1 });

            // Focused State
            var focusState = new VisualState { Name = "Focused" };
            if (pdfViewer != null) focusState.Setters.Add(new Setter { Property = SfTextInputLayout.StrokeProperty, Value = pdfViewer.PrimaryToolbarViewDesktopEntryViewFocusedColor });

            // Disabled State
            var disabledState = new VisualState { Name = "Disabled" };
            disabledState.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 });

            visualStateGroup.States.Add(normalState);
            visualStateGroup.States.Add(focusState);
            visualStateGroup.States.Add(disabledState);
            VisualStateManager.SetVisualStateGroups(layout, new VisualStateGroupList { visualStateGroup });

            // MaxLength 4 caps input at four characters, so at most 9999 can be typed.
            // PageEntry_Completed still checks the parsed value against PageCount.
            PageEntry = new CustomizedEntry
            {
                WidthRequest = 58,

                FontSize = 16,
                FontAutoScalingEnabled = false,
                MaxLength = 4,
                Keyboard = Keyboard.Numeric,
                TextColor = pdfViewer?.PrimaryToolbarViewDesktopEntryViewTextColor,
                BackgroundColor = pdfViewer?.PrimaryToolbarViewDesktopEntryViewBackgroundColor,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // DisposeItem removes both of these subscriptions.
            PageEntry.TextChanged += PageEntry_TextChanged;
            PageEntry.Completed += PageEntry_Completed;
            // PageEntry exposes the inner entry, while the returned layout is the view placed in
            // the toolbar.
            layout.Content = PageEntry;
            return layout;
        }

        /// <summary>
        /// Disables the primary toolbar icons.
        /// </summary>
        internal void DisablePrimaryToolbarIcons()
        {
            // Disables the view of every SfToolbarItem and skips items without a view. Nothing
            // happens when ScrollableToolbar is null.
            if (ScrollableToolbar != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Enables the primary toolbar icons.
        /// </summary>
        internal void EnablePrimaryToolbarIcons()
        {
            // Counterpart to DisablePrimaryToolbarIcons. It re-enables every item view, including
            // undo and redo, but leaves their visibility untouched.
            if (ScrollableToolbar != null)
            {
                for (int i = 0; i < ScrollableToolbar.Items.Count; i++)
                {
                    if (ScrollableToolbar.Items[i] is SfToolbarItem item && item.View != null)
                    {
                        item.View.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Pages the entry completed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void PageEntry_Completed(object? sender, EventArgs e)
        {
            // Text that does not parse as an integer leaves pageNumber at 0, which fails the range
            // check below.
            int pageNumber = 0;
            if (int.TryParse(PageEntry?.Text, out int pageNo))
            {
                pageNumber = pageNo;
            }

            if (pdfViewer != null)
            {
                // The valid range is 1 to PageCount. With 10 pages, "7" navigates, while "0", "12"
                // or "abc" restore the entry to the current page and show the localized
                // invalid-page error.
                if (pageNumber > 0 && pageNumber <= pdfViewer.PageCount)
                    pdfViewer?.GoToPage(pageNumber);
                else
                {
                    // The text is reset before the dialog appears, so the entry does not keep the
                    // rejected value.
                    if (PageEntry != null)
                        PageEntry.Text = pdfViewer.PageNumber.ToString();
                    pdfViewer?.ShowPageNagivationErrorDialog(SfPdfViewerResources.GetLocalizedString("Error"), SfPdfViewerResources.GetLocalizedString("InvalidPageNumber"));
                }
            }

        }

        private void TopToolbar_LongPressed(object? sender, ToolbarItemLongPressedEventArgs e)
        {
        }

        /// <summary>
        /// Tracks pointer state per icon. The previously touched icon is cleared first; the current
        /// one is then painted pressed on Entered, hovered on Hover or Dragging, and transparent on
        /// Exited. Icons that have a Style are never repainted, and disabled icons get no
        /// highlight.
        /// </summary>
        private void TopToolbar_Touch(object? sender, ToolbarItemTouchInteractionEventArgs e)
        {

            // Resetting the old icon first keeps at most one icon highlighted as the pointer moves
            // from one icon to another.
            if (iconView != null)
            {
                if (iconView != null && iconView.Style == null)
                {
                    ((View)iconView).Background = Colors.Transparent;
                }
            }
            // Return if hovered over the PageCount icon or its separator
            if (pdfViewer is null || (e is not null && e.ToolbarItem != null && (e.ToolbarItem.Name.Equals(pageCountText) || e.ToolbarItem.Name.Equals("PageCountSeparator"))))
            {
                // Returning here also skips FocusPDFViewer and leaves iconView on the previous
                // icon, whose background was already cleared above.
                return;
            }
            // Becomes null when the event carries no item view, so the next event has nothing to
            // reset.
            iconView = (e == null || e.ToolbarItem?.View == null) ? null : e.ToolbarItem?.View;

            if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Entered && iconView.IsEnabled)
            {
                if (iconView != null && iconView.Style == null)
                {
                    ((View)iconView).Background = pdfViewer.DesktopToolbarIconIsPressedColor;
                }
            }
            else if (iconView != null && iconView.IsEnabled && ((e != null && e.PointerActions == ToolbarItemPointerActions.Hover) || (e != null && e.PointerActions == ToolbarItemPointerActions.Dragging)))
            {
                if (iconView != null && iconView.Style == null)
                {
                    ((View)iconView).Background = pdfViewer.DesktopToolbarIconIsHoveredColor;
                }
            }
            else if (iconView != null && e != null && e.PointerActions == ToolbarItemPointerActions.Exited)
            {
                if (iconView != null && iconView.Style == null)
                {
                    ((View)iconView).Background = Colors.Transparent;
                }
            }

            // Focus returns to the viewer after each pointer event that passes the early return.
            pdfViewer?.FocusPDFViewer();

        }

        /// <summary>
        /// Dispatches a tap by the tapped item's Name. Zoom mode, layout mode and print are handled
        /// by separate if blocks; the other names go through one if-else chain. Every path past the
        /// null checks, except the outline toggle, ends by hiding the outline view and focusing the
        /// viewer.
        /// </summary>
        private void TopToolbar_Tapped(object? sender, ToolbarTappedEventArgs e)
        {

            var selectedItem = e.NewToolbarItem?.Name;
            double leadingSpace = 0;
            bool isRtl = ScrollableToolbar != null && ScrollableToolbar.ToolbarLayout != null && ScrollableToolbar.ToolbarLayout.IsRTL;
            if (ScrollableToolbar != null && e?.NewToolbarItem != null && e?.NewToolbarItem?.View != null)
            {
                // leadingSpace is the tapped icon's far edge, measured from the leading side: X +
                // Width left to right, or toolbar width minus X right to left. Overlays subtract
                // their own width from it to right-align under the icon.
                leadingSpace = isRtl ? ScrollableToolbar.Width - e.NewToolbarItem.View.X : e.NewToolbarItem.View!.X + e.NewToolbarItem.View.Width;
            }
            // A tap with no item name, or one arriving after disposal, does nothing.
            if (selectedItem is null || pdfViewer is null)
            {
                return;
            }

            if (e?.NewToolbarItem?.View != null)
            {
                // Sets the tapped view's accessibility text to its item name.
                e.NewToolbarItem.View.SetAccessibility(selectedItem, "");
            }

            // The zoom list is created on the first tap and added to the viewer's children; later
            // taps toggle its visibility. Other overlays are closed through
            // CloseOverlayToolbar(false) when it is shown, but not when it is hidden.
            if (selectedItem.Equals(zoomModeText))
            {
                if (pdfViewer.PageSizeListView == null)
                {
                    pdfViewer.PageSizeListView = new PageSizeListView(pdfViewer);
                }
                if (pdfViewer.PageSizeListViewLayout == null)
                {
                    pdfViewer.CloseOverlayToolbar(false);
                    pdfViewer.PageSizeListViewLayout = new MoreOptionToolbarLayout();
                    pdfViewer.PageSizeListViewLayout.Background = pdfViewer.PageSizeListViewBackgroundColor;
                    if (e?.NewToolbarItem?.View != null)
                    {
                        // Right-aligns the 175-unit layout to the zoom item's far edge;
                        // Icon_PropertyChanged keeps it aligned afterwards.
                        pdfViewer.PageSizeListViewLayout.Margin = new Thickness(leadingSpace - 175, ToolbarConstants.TopToolbarDesktopHeight - 8, 0, 0);
                    }

                    // This 175 must match the 175 subtracted in the margin calculations, or the
                    // layout will not line up with the zoom item.
                    pdfViewer.PageSizeListViewLayout.WidthRequest = 175;
                    pdfViewer.PageSizeListViewLayout.HeightRequest = 315;
                    pdfViewer.PageSizeListViewLayout.VerticalOptions = LayoutOptions.Start;
                    pdfViewer.PageSizeListViewLayout.HorizontalOptions = LayoutOptions.Start;
                    // The layout hosts the list's own ScrollableToolbar as its content.
                    pdfViewer.PageSizeListViewLayout.Content = pdfViewer.PageSizeListView.ScrollableToolbar;
                    pdfViewer.Children.Add(pdfViewer.PageSizeListViewLayout);
                    // UpdateSelection runs each time the list becomes visible, but not when it is
                    // hidden.
                    pdfViewer.PageSizeListView.UpdateSelection();
                }
                else
                {
                    if (e?.NewToolbarItem?.View != null)
                    {
                        pdfViewer.PageSizeListViewLayout.Margin = new Thickness(leadingSpace - 175, ToolbarConstants.TopToolbarDesktopHeight - 8, 0, 0);
                    }
                    // A second tap hides the layout and a third shows it again.
                    if (pdfViewer.PageSizeListViewLayout.IsVisible)
                    {
                        pdfViewer.PageSizeListViewLayout.IsVisible = false;
                    }
                    else
                    {
                        pdfViewer.CloseOverlayToolbar(false);
                        pdfViewer.PageSizeListViewLayout.IsVisible = true;
                        pdfViewer.PageSizeListView.UpdateSelection();
                    }
                }
            }
            // Layout-mode options follow the same pattern as the zoom list (create once, then
            // toggle) with a 205-unit width. Tapping this item always sets AnnotationMode to None
            // first.
            if (selectedItem.Equals(pageLayoutModeText))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;
                double trailingSpace = 0;
                double topSpace = ToolbarConstants.TopToolbarDesktopHeight;
                if (e?.NewToolbarItem?.View != null)
                {
                    // trailingSpace stays 0 when the tapped view is null, which places the options
                    // at the left edge.
                    trailingSpace = leadingSpace - 205;
                }
                if (pdfViewer.ViewModeOptionsDesktop == null)
                {
                    pdfViewer.ViewModeOptionsDesktop = new ViewModeOptions(pdfViewer);
                }
                if (pdfViewer.ViewModeOptionsLayout == null)
                {
                    pdfViewer.CloseOverlayToolbar(false);
                    // Created hidden, and shown only after the option matching the current layout
                    // mode has been highlighted below.
                    pdfViewer.ViewModeOptionsLayout = new MoreOptionToolbarLayout
                    {
                        Background = pdfViewer.ViewModeOptionBackgroundColor,
                        WidthRequest = 205,
                        HeightRequest = 100,
                        VerticalOptions = LayoutOptions.Start,
                        HorizontalOptions = LayoutOptions.Start,
                        IsVisible = false,
                        Margin = new Thickness(trailingSpace, topSpace, 0, 0),
                    };
                    pdfViewer.ViewModeOptionsLayout.Content = pdfViewer.ViewModeOptionsDesktop.ScrollableToolbar;
                    pdfViewer.Children.Add(pdfViewer.ViewModeOptionsLayout);
                    // Highlights the option matching PageLayoutMode by comparing item names with
                    // the localized "ContinuousPage" and "PageByPage" strings, falling back to
                    // English when the lookup returns null. Other options get a transparent
                    // background. This highlighting runs only when the layout is created.
                    if (pdfViewer.ViewModeOptionsDesktop.ScrollableToolbar?.Items != null)
                    {
                        foreach (var selectedItemInView in pdfViewer.ViewModeOptionsDesktop.ScrollableToolbar.Items.OfType<SfToolbarItem>())
                        {
                            if (selectedItemInView.View != null && selectedItemInView.Name != null)
                            {
                                var continuousText = SfPdfViewerResources.GetLocalizedString("ContinuousPage") ?? "Continuous page";
                                var pageByPageText = SfPdfViewerResources.GetLocalizedString("PageByPage") ?? "Page by page";
                                if ((pdfViewer.PageLayoutMode == PageLayoutMode.Continuous && selectedItemInView.Name == continuousText) ||
                                (pdfViewer.PageLayoutMode == PageLayoutMode.Single && selectedItemInView.Name == pageByPageText))
                                {
                                    selectedItemInView.View.BackgroundColor = pdfViewer.DesktopToolbarIconIsPressedColor;
                                }
                                else
                                {
                                    selectedItemInView.View.BackgroundColor = Colors.Transparent;
                                }
                            }
                        }
                    }
                    pdfViewer.ViewModeOptionsLayout.IsVisible = true;
                }
                else
                {
                    // Later taps reposition the options before toggling, so they follow the icon
                    // if the toolbar was resized while they were closed.
                    pdfViewer.ViewModeOptionsLayout.Margin = new Thickness(trailingSpace, topSpace, 0, 0);
                    if (pdfViewer.ViewModeOptionsLayout.IsVisible)
                    {
                        pdfViewer.ViewModeOptionsLayout.IsVisible = false;
                    }
                    else
                    {
                        pdfViewer.CloseOverlayToolbar(false);
                        pdfViewer.ViewModeOptionsLayout.IsVisible = true;
                    }
                }
            }


            // Print leaves annotation mode and starts printing, then hides the layout-mode
            // options, the search dialog and the outline view.
            if (selectedItem.Equals(printText))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;
                pdfViewer.PrintDocument();
                if (pdfViewer.ViewModeOptionsLayout != null) pdfViewer.ViewModeOptionsLayout.IsVisible = false;
                if (pdfViewer.SearchDialog != null) pdfViewer.SearchDialog.IsVisible = false;
                pdfViewer.IsOutlineViewVisible = false;
            }
            // An item named "FilePicker" toggles FileOperationListView when that view exists and
            // places it just below the toolbar at the left edge.
            if (selectedItem.Equals("FilePicker"))
            {
                pdfViewer.AnnotationMode = AnnotationMode.None;

                if (pdfViewer?.FileOperationListView != null && pdfViewer.FileOperationListView.IsVisible)
                {
                    pdfViewer.FileOperationListView.IsVisible = false;
                }
                else
                {
                    pdfViewer?.CloseOverlayToolbar(false);
                    if (pdfViewer?.FileOperationListView != null) pdfViewer.FileOperationListView.IsVisible = true;
                }
                if (pdfViewer?.FileOperationListView != null) pdfViewer.FileOperationListView.Margin = new Thickness(0, ToolbarConstants.TopToolbarDesktopHeight, 0, 0);
            }
            else if (selectedItem.Equals(undoText))
            {
                // Undo and Redo execute the viewer's commands with true as the parameter; a null
                // command is skipped.
                pdfViewer?.UndoCommand?.Execute(true);

            }
            else if (selectedItem.Equals(redoText))
            {
                pdfViewer?.RedoCommand?.Execute(true);
            }

            else if (pdfViewer != null && selectedItem.Equals(searchText))
            {
                // The search dialog is created on first use and toggled afterwards. Showing it
                // closes other overlays first.
                pdfViewer.AnnotationMode = AnnotationMode.None;
                if (pdfViewer.SearchDialog == null)
                {
                    pdfViewer.CreateSearchDialog();
                }

                if (pdfViewer.SearchDialog != null && !pdfViewer.SearchDialog.IsVisible)
                {
                    pdfViewer.CloseOverlayToolbar(false);
                    if (pdfViewer.SearchDialog != null) pdfViewer.SearchDialog.IsVisible = true;
                }
                else
                {
                    if (pdfViewer.SearchDialog != null) pdfViewer.SearchDialog.IsVisible = false;
                }

                // In left-to-right layouts, leadingSpace minus the icon width equals the icon's X,
                // so this matches the position Icon_PropertyChanged computes: the dialog ends at
                // the search icon's leading edge.
                if (pdfViewer.SearchDialog != null && e?.NewToolbarItem?.View != null) pdfViewer.SearchDialog.Margin = new Thickness(leadingSpace - e.NewToolbarItem.View.Width - ToolbarConstants.SearchDialogWidth, ToolbarConstants.TopToolbarDesktopHeight, 0, 0);
            }

            else if (selectedItem.Equals(nextPageText))
            {
                // The page buttons close overlays before moving one page through the viewer's
                // navigation commands.
                pdfViewer?.CloseOverlayToolbar(false);
                pdfViewer?.GoToNextPageCommand?.Execute(true);
            }
            else if (selectedItem.Equals(previousPageText))
            {
                pdfViewer?.CloseOverlayToolbar(false);
                pdfViewer?.GoToPreviousPageCommand?.Execute(true);
            }

            else
            {
                // Outline toggle: leaves annotation mode, closes overlays, hides the annotation
                // toolbar and collapses row 1 of ToolbarGridView to zero height, then flips
                // IsOutlineViewVisible.
                if (pdfViewer != null && selectedItem.Equals(outlineText))
                {
                    pdfViewer.AnnotationMode = AnnotationMode.None;
                    pdfViewer.CloseOverlayToolbar(false);
                    if (pdfViewer.SecondaryToolbarGridViewDesktop != null && pdfViewer.AnnotationsToolbarViewDesktop != null)
                    {
                        pdfViewer.SecondaryToolbarGridViewDesktop.IsVisible = false;
                        if (pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar != null) pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.IsVisible = false;
                    }
                    if (pdfViewer.ToolbarGridView?.RowDefinitions[1] != null)
                    {
                        pdfViewer.ToolbarGridView.RowDefinitions[1].Height = new(0);
                    }


                    pdfViewer.IsOutlineViewVisible = !pdfViewer.IsOutlineViewVisible;
                    // This return is required, because the code after the chain sets
                    // IsOutlineViewVisible to false and would undo the toggle just made.
                    return;
                }

                // On the first tap, this builds the secondary grid holding the annotation toolbar
                // and a one-unit bottom line, puts it in row 1 of ToolbarGridView and leaves it
                // hidden. The toggle steps below then run on the same tap.
                if (pdfViewer != null && selectedItem.Equals(annotationsText))
                {
                    if (pdfViewer.SecondaryToolbarGridViewDesktop == null && pdfViewer.AnnotationsToolbarViewDesktop == null)
                    {
                        pdfViewer.SecondaryToolbarGridViewDesktop = new Grid
                        {
                            ZIndex = 1,
                        };
                        pdfViewer.AnnotationsToolbarViewDesktop = new AnnotationsToolbarViewDesktop(pdfViewer, "AnnotationsToolbar");
                        // The new toolbar is registered in pdfViewer.Toolbars and flagged
                        // IsAddedInView.
                        pdfViewer.Toolbars?.Add(pdfViewer.AnnotationsToolbarViewDesktop);
                        pdfViewer.AnnotationsToolbarViewDesktop.IsAddedInView = true;
                        if (pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar != null) pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.VerticalOptions = LayoutOptions.End;

                        BoxView horizontalLine = new BoxView
                        {
                            HeightRequest = 1,
                            Color = pdfViewer.ToolbarBorderColor,
                            VerticalOptions = LayoutOptions.End,
                            ZIndex = 1
                        };
                        pdfViewer.SecondaryToolbarGridViewDesktop.Children.Add(pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar);
                        pdfViewer.SecondaryToolbarGridViewDesktop.Children.Add(horizontalLine);
                        // Row 1 of ToolbarGridView is the secondary row whose height the
                        // annotations and outline branches set.
                        Grid.SetRow(pdfViewer.SecondaryToolbarGridViewDesktop, 1);
                        pdfViewer.ToolbarGridView?.Children.Add(pdfViewer.SecondaryToolbarGridViewDesktop);
                        pdfViewer.SecondaryToolbarGridViewDesktop.IsVisible = false;
                        if (pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar != null) pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.IsVisible = false;
                    }

                    if (pdfViewer.SecondaryToolbarGridViewDesktop != null && pdfViewer.AnnotationsToolbarViewDesktop != null)
                    {
                        // If the grid and the annotation toolbar are both visible, a tap hides
                        // them and any previousToolbar, and ends annotation mode. Otherwise, if
                        // the annotation toolbar view itself is visible, the tap shows them.
                        if (pdfViewer.SecondaryToolbarGridViewDesktop.IsVisible && pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar != null && pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.IsVisible)
                        {
                            pdfViewer.AnnotationMode = AnnotationMode.None;
                            pdfViewer.SecondaryToolbarGridViewDesktop.IsVisible = false;
                            pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.IsVisible = false;
                            if (pdfViewer.previousToolbar != null) pdfViewer.previousToolbar.IsVisible = false;
                        }
                        else if (pdfViewer.AnnotationsToolbarViewDesktop.IsVisible)
                        {
                            pdfViewer.SecondaryToolbarGridViewDesktop.IsVisible = true;
                            if (pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar != null) pdfViewer.AnnotationsToolbarViewDesktop.ScrollableToolbar.IsVisible = true;
                            pdfViewer.AnnotationMode = AnnotationMode.None;

                        }


                    }
                    if (pdfViewer.ToolbarGridView?.RowDefinitions[1] != null && pdfViewer.AnnotationsToolbarViewDesktop != null && pdfViewer.AnnotationsToolbarViewDesktop.IsVisible)
                    {
                        // The row height flips between 0 and 56 on each tap. Because the outline
                        // branch sets the row to 0, the next annotations tap after it restores 56.
                        if (pdfViewer.ToolbarGridView.RowDefinitions[1].Height.Value == 0)
                        {
                            pdfViewer.ToolbarGridView.RowDefinitions[1].Height = new(56);
                        }
                        else
                        {
                            pdfViewer.ToolbarGridView.RowDefinitions[1].Height = new(0);
                        }
                    }
                    // Other overlays are closed after the annotation row has changed.
                    pdfViewer.CloseOverlayToolbar(false);

                }

            }

            if (pdfViewer != null)
            {
                // Reached after every branch except the outline toggle, so any other tap closes
                // the outline view.
                pdfViewer.IsOutlineViewVisible = false;
            }
            pdfViewer?.Focus();
        }

        /// <summary>
        /// Forwards a no-matches notice to the search dialog when both the viewer and the dialog
        /// exist.
        /// </summary>
        private void SearchDialog_NoMatchesFound(object? sender, EventArgs e)
        {
            if (pdfViewer != null)
            {
                pdfViewer.SearchDialog?.NotifyNoMatchesFound();
            }
        }

        internal override void ChangeVisibility(bool isVisible)
        {
            if (pdfViewer != null && !pdfViewer.ShowToolbars)
            {
            }
        }

        /// <summary>
        /// Inserts a caller-supplied item at a flat index that runs across the left, center and
        /// right groups. The item takes the alignment of the group the index falls in, and
        /// ScrollableToolbar.Items is then replaced with a new collection built from the list.
        /// </summary>
        internal override void AddItemInToolbar(ToolbarItem toolbarItem, int index)
        {
            // Nothing is added when ScrollableToolbar or its Items is null.
            if (ScrollableToolbar?.Items == null) return;

            // Only SfToolbarItem entries are copied, so the rebuilt collection holds only that
            // type.
            var sfToolbarItems = ScrollableToolbar.Items.OfType<SfToolbarItem>().ToList();

            // Calculate alignment counts
            var countAlignStart = sfToolbarItems.Count(x => x.Alignment == ToolbarItemAlignment.Left);
            // Example with 2 left and 9 center items: index 1 gives Left, index 5 gives Center
            // (below 11), and index 11 or more gives Right. An index above the list count makes
            // List.Insert throw ArgumentOutOfRangeException.
            var countAlignCenter = sfToolbarItems.Count(x => x.Alignment == ToolbarItemAlignment.Center);

            var customItem = new SfToolbarItem
            {
                View = toolbarItem.View,
                Name = toolbarItem.Name
            };

            if (index >= 0)
            {
                if (index < countAlignStart)
                {
                    customItem.Alignment = ToolbarItemAlignment.Left;
                    sfToolbarItems.Insert(index, customItem);
                }
                else if (index < countAlignStart + countAlignCenter)
                {
                    customItem.Alignment = ToolbarItemAlignment.Center;
                    sfToolbarItems.Insert(index, customItem);
                }
                else
                {
                    customItem.Alignment = ToolbarItemAlignment.Right;
                    sfToolbarItems.Insert(index, customItem);
                }
            }
            else
            {
                // A negative index appends the item at the end of the list with Center alignment.
                customItem.Alignment = ToolbarItemAlignment.Center;
                sfToolbarItems.Add(customItem);
            }

            // Replaces the whole Items collection rather than inserting into the existing one.
            ScrollableToolbar.Items = new ObservableCollection<BaseToolbarItem>(sfToolbarItems);
        }
    }

}
