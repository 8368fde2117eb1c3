/*
 * Builds and tears down the viewer's toolbar layout, overlays and tooltip. Initialization fills a
 * three-row grid with a top toolbar, the scroll content and a bottom toolbar, then creates the
 * mobile annotation toolbars. Each toolbar is registered in Toolbars so that cleanup can find it
 * again. Cleanup runs in stages: dispose each component, empty the grids, then drop the
 * references, and the stages depend on that order. The remaining handlers resize the stamp lists
 * when the viewer resizes, toggle the fade indicators as the bottom toolbar scrolls, and draw the
 * tooltip in OnDraw.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.ListView.Helpers;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Toolbar;
using Syncfusion.Maui.Themes;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents the SfPdfViewer control that enables viewing PDF documents.
    /// </summary>
    /// <example>
    /// The below example explains about how to intialize the PDF Viewer control in the code behind.
    /// <code><![CDATA[ this.pdfViewerControl = new SfPdfViewer();
    /// this.pdfViewerControl.DocumentPath = "Assets/Essential_PDF.pdf";             
    /// this.pdfViewerControl.PageSpacing = 20;
    /// this.pdfViewerControl.MaxZoomFactor = 3;]]>
    /// </code>
    /// </example>
    public partial class SfPdfViewer : SfView, ITouchListener, IThemeElement
    {
        /// <summary>
        /// Cleans up all toolbars and disconnects handlers to avoid memory leaks.
        /// </summary>
        private void CleanupToolbars()
        {
            // Disposal must run before ResetMobileToolbarVariables nulls the fields; in the
            // reverse order every null-conditional DisposeItem call would be skipped. Desktop
            // toolbar fields are disposed here but nulled only later in CleanupDesktopComponents,
            // so that method must run after this one.
            DisposeMobileToolbars();
            DisposeDesktopToolbars();
            // The grids are emptied while their fields still hold references;
            // CleanupChildrenAndVariables nulls those fields afterwards.
            CleanupToolbarGrids();
            ResetMobileToolbarVariables();

            // Disconnect remaining toolbar handlers
            if (Toolbars != null)
            {
                // Toolbars holds the same instances that InitializeMobileToolbarLayout and
                // InitializeAnnotationToolbarViewMobile added, so this pass reaches their
                // scrollable toolbars after DisposeItem has already run on them. Entries are
                // overwritten with null rather than removed, so Count stays fixed and the index
                // stays valid.
                for (int i = 0; i < Toolbars.Count; i++)
                {
                    var toolbar = Toolbars[i];
                    // Both null-conditionals are needed: a slot may already be null from an
                    // earlier cleanup, and a toolbar may have no ScrollableToolbar.
                    toolbar?.ScrollableToolbar?.DisconnectHandlers();
                    Toolbars[i] = null;
                }
            }
        }

        /// <summary>
        /// Disposes all mobile-specific toolbar instances to ensure proper resource cleanup.
        /// </summary>
        void DisposeMobileToolbars()
        {
            // Each call is null-conditional, so a toolbar that was never created, or was already
            // nulled by an earlier cleanup, is skipped. TopToolbarMobile and
            // BottomToolbarViewMobile are disposed here but nulled only in
            // CleanupChildrenAndVariables.
            TopToolbarMobile?.DisposeItem();
            BottomToolbarViewMobile?.DisposeItem();
            HighlightEditToolbarViewMobile?.DisposeItem();
            UnderlineEditToolbarViewMobile?.DisposeItem();
            StrikeOutEditToolbarViewMobile?.DisposeItem();
            SquigglyEditToolbarViewMobile?.DisposeItem();
            ShapeAnnotationsToolbarViewMobile?.DisposeItem();
            StickyNoteIconsViewMobile?.DisposeItem();
            TextMarkupToolbarViewMobile?.DisposeItem();
            LineEditToolbarViewMobile?.DisposeItem();
            ArrowEditToolbarViewMobile?.DisposeItem();
            RectangleEditToolbarViewMobile?.DisposeItem();
            CircleEditToolbarViewMobile?.DisposeItem();
            PolygonEditToolbarViewMobile?.DisposeItem();
            PolylineEditToolbarViewMobile?.DisposeItem();
            FreeTextEditToolbarViewMobile?.DisposeItem();
            InkEditToolbarViewMobile?.DisposeItem();
            EraserEditToolbarViewMobile?.DisposeItem();
            StickyNoteEditToolbarViewMobile?.DisposeItem();
            // StampViewDialogMobile is not created in InitializeAnnotationToolbarViewMobile, so it
            // may still be null when this runs.
            StampViewDialogMobile?.DisposeItem();
            StampEditToolbarViewMobile?.DisposeItem();
        }

        /// <summary>
        /// Disposes all desktop-specific secondary toolbar instances to release managed resources.
        /// </summary>
        void DisposeDesktopToolbars()
        {
            // Only the toolbar views are disposed here. The desktop grids and layouts that
            // CleanupDesktopComponents nulls, such as PrimaryToolbarGridViewDesktop and
            // ScrollViewGridDesktop, get no DisposeItem call.
            TopToolbarDesktop?.DisposeItem();
            AnnotationsToolbarViewDesktop?.DisposeItem();
            ShapeAnnotationsToolbarViewDesktop?.DisposeItem();
            FreeTextSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            InkSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            EraserSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            LineSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            ArrowSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            RectangleSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            CircleSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            PolygonSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            PolylineSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            HighlightAnnotationToolbarViewDesktop?.DisposeItem();
            StrikeOutAnnotationToolbarViewDesktop?.DisposeItem();
            UnderlineAnnotationToolbarViewDesktop?.DisposeItem();
            SquigglyAnnotationToolbarViewDesktop?.DisposeItem();
            StickyNoteSecondaryAnnotationToolbarViewDesktop?.DisposeItem();
            StampAnnotationToolbarViewDesktop?.DisposeItem();
            TextMarkupToolbarViewDesktop?.DisposeItem();
        }

        /// <summary>
        /// Cleans up toolbar grids and removes handlers to prevent memory leaks.
        /// </summary>
        void CleanupToolbarGrids()
        {
            // Clean up top toolbar grid
            if (TopToolbarGridViewMobile != null && ToolbarGridView != null && ToolbarGridView.Contains(TopToolbarGridViewMobile))
            {
                // Because of the Contains check, a grid that is no longer a child of
                // ToolbarGridView is not removed again. Its handlers are disconnected only when it
                // is removed here.
                ToolbarGridView.Remove(TopToolbarGridViewMobile);
                TopToolbarGridViewMobile.DisconnectHandlers();
            }

            // The children are cleared whether or not the grid was still attached, so a grid
            // detached elsewhere is still emptied.
            TopToolbarGridViewMobile?.Children.Clear();
            TopToolbarGridViewMobile?.Clear();

            // This container holds ScrollView and ScrollHeadView, which
            // InitializeMobileToolbarLayout added. Clearing it detaches them from the container
            // but does not dispose them.
            ScrollViewGridMobile?.Children?.Clear();
            ScrollViewGridMobile?.Clear();

            // Clean up bottom toolbar grid
            if (BottomToolbarGridViewMobile != null && ToolbarGridView != null && ToolbarGridView.Contains(BottomToolbarGridViewMobile))
            {
                ToolbarGridView.Remove(BottomToolbarGridViewMobile);
                BottomToolbarGridViewMobile.DisconnectHandlers();
            }

            BottomToolbarGridViewMobile?.Children.Clear();
            BottomToolbarGridViewMobile?.Clear();
            // When ScrollableIndicator has run, these indicator grids sit inside
            // BottomToolbarGridViewMobile. They are emptied here and nulled in
            // CleanupChildrenAndVariables.
            ScrollableIndicatorEnd?.Children.Clear();
            ScrollableIndicatorEnd?.Clear();
            ScrollableIndicatorStart?.Children.Clear();
            ScrollableIndicatorStart?.Clear();

            // Clean up main toolbar grid
            if (ToolbarGridView != null)
            {
                // Walking from the last index down keeps each remaining index valid after
                // RemoveAt. Removing front to back with a rising index would skip every other
                // child.
                for (int i = ToolbarGridView.Children.Count - 1; i >= 0; i--)
                {
                    ToolbarGridView.Children.RemoveAt(i);
                }

                // After the loop the collection is already empty, so Children.Clear and Clear run
                // on an empty grid.
                ToolbarGridView.Children.Clear();
                ToolbarGridView.Clear();
            }
        }
    
        /// <summary>
        /// Resets mobile toolbar variables.
        /// </summary>
        void ResetMobileToolbarVariables()
        {
            // Only the references are dropped here; disposal happened in DisposeMobileToolbars,
            // which must run first. With these fields null, a later
            // InitializeAnnotationToolbarViewMobile builds a fresh set instead of reusing disposed
            // views.
            HighlightEditToolbarViewMobile = null;
            UnderlineEditToolbarViewMobile = null;
            StrikeOutEditToolbarViewMobile = null;
            SquigglyEditToolbarViewMobile = null;
            ShapeAnnotationsToolbarViewMobile = null;
            StickyNoteIconsViewMobile = null;
            TextMarkupToolbarViewMobile = null;
            LineEditToolbarViewMobile = null;
            ArrowEditToolbarViewMobile = null;
            RectangleEditToolbarViewMobile = null;
            CircleEditToolbarViewMobile = null;
            PolygonEditToolbarViewMobile = null;
            PolylineEditToolbarViewMobile = null;
            FreeTextEditToolbarViewMobile = null;
            InkEditToolbarViewMobile = null;
            EraserEditToolbarViewMobile = null;
            StickyNoteEditToolbarViewMobile = null;
            StampEditToolbarViewMobile = null;
            StampViewDialogMobile = null;
        }

        /// <summary>
        /// Cleans up all list views and their handlers.
        /// </summary>
        void CleanupListViews()
        {
            // Clean up color palettes
            DisposeAndNullifyColorPalettes();

            // The null-conditional skips lists that were never created. Nulling the field
            // afterwards turns a repeat call into a no-op for that list.
            ShapeAnnotationListView?.DisposeItem();
            ShapeAnnotationListView = null;

            FontSizeListView?.DisposeItem();
            FontSizeListView = null;

            PageSizeListView?.DisposeItem();
            PageSizeListView = null;

            TextMarkupAnnotationListView?.DisposeItem();
            TextMarkupAnnotationListView = null;

            ViewModeOptionsDesktop?.DisposeItem();
            ViewModeOptionsDesktop = null;

            StickyNoteIconListView?.DisposeItem();
            StickyNoteIconListView = null;
        }

        /// <summary>
        /// Disposes all color palette instances to release managed resources.
        /// </summary>
        void DisposeAndNullifyColorPalettes()
        {
            // Uses the same dispose-then-null steps as the list views; CleanupListViews calls this
            // before disposing its lists.
            ColorPalette?.DisposeItem();
            ColorPalette = null;

            StrokeAndFillColorPalette?.DisposeItem();
            StrokeAndFillColorPalette = null;

            ThicknessPalette?.DisposeItem();
            ThicknessPalette = null;

            OpacityPalette?.DisposeItem();
            OpacityPalette = null;

            FreeTextColorPalette?.DisposeItem();
            FreeTextColorPalette = null;
        }

        /// <summary>
        /// Cleans up signature overlay and its event handlers.
        /// </summary>
        void CleanupSignatureOverlay()
        {
            if (signatureViewOverlay != null)
            {
                // The three handlers are detached before disposal so the overlay keeps no
                // delegates pointing back at this viewer. Each must be removed with the same
                // method group that was attached.
                signatureViewOverlay.CloseRequested -= SignatureViewOverlay_CloseRequested;
                signatureViewOverlay.SignatureCreated -= SignatureViewOverlay_SignatureCreated;
                signatureViewOverlay.IntegratedSignatureViewAppearning -= SignatureViewOverlay_SignatureDialogModalViewAppearning;
                // Clearing Handler detaches the platform view before DisposeItem runs and before
                // the overlay is removed from Children.
                signatureViewOverlay.Handler = null;
                signatureViewOverlay.DisposeItem();
                Children.Remove(signatureViewOverlay);
                // Nulling the field makes a repeat call fall through the null check above.
                signatureViewOverlay = null;
            }
        }

        /// <summary>
        /// Cleans up stamp and outline-related components.
        /// </summary>
        void CleanupStampAndOutlineComponents()
        {
            // The size handler checks these stamp lists for null, so once they are nulled here it
            // stops resizing them.
            StandardStampListView?.DisposeItem();
            StandardStampListView = null;

            CustomStampListView?.DisposeItem();
            CustomStampListView = null;

            StampContextMenu?.DisposeItem();
            StampContextMenu = null;

            OutlineView?.DisposeItem();
            OutlineView = null;
        }

        /// <summary>
        /// Cleans up desktop-specific components.
        /// </summary>
        void CleanupDesktopComponents()
        {
            // Reset desktop toolbar references
            PrimaryToolbarGridViewDesktop = null;
            // These assignments only drop references. DisposeDesktopToolbars must run before this,
            // or the toolbar views it lists are never disposed.
            TopToolbarDesktop = null;
            SecondaryToolbarGridViewDesktop = null;
            AnnotationsToolbarViewDesktop = null;
            ScrollViewGridDesktop = null;
            MoreOptionToolbarLayoutViewDesktop = null;

            // Reset secondary toolbar references
            ShapeAnnotationsToolbarViewDesktop = null;
            FreeTextSecondaryAnnotationToolbarViewDesktop = null;
            InkSecondaryAnnotationToolbarViewDesktop = null;
            EraserSecondaryAnnotationToolbarViewDesktop = null;
            LineSecondaryAnnotationToolbarViewDesktop = null;
            ArrowSecondaryAnnotationToolbarViewDesktop = null;
            RectangleSecondaryAnnotationToolbarViewDesktop = null;
            CircleSecondaryAnnotationToolbarViewDesktop = null;
            PolygonSecondaryAnnotationToolbarViewDesktop = null;
            PolylineSecondaryAnnotationToolbarViewDesktop = null;
            HighlightAnnotationToolbarViewDesktop = null;
            StrikeOutAnnotationToolbarViewDesktop = null;
            UnderlineAnnotationToolbarViewDesktop = null;
            SquigglyAnnotationToolbarViewDesktop = null;
            StickyNoteSecondaryAnnotationToolbarViewDesktop = null;
            StampAnnotationToolbarViewDesktop = null;
            TextMarkupToolbarViewDesktop = null;
        }

        /// <summary>
        /// Cleans up children collection and resets remaining variable references.
        /// </summary>
        void CleanupChildrenAndVariables()
        {
            // Reset mobile toolbar references
            ScrollViewGridMobile = null;
            // CleanupToolbarGrids empties these grids first; once they are nulled here, a later
            // run of that method finds nothing to clean.
            BottomToolbarGridViewMobile = null;
            TopToolbarGridViewMobile = null;
            ScrollableIndicatorEnd = null;
            ScrollableIndicatorStart = null;
            TopToolbarMobile = null;
            BottomToolbarViewMobile = null;
            ToolbarGridView = null;

            // Release document manager reference
            m_documentManager = null;

            // Clean up children collection
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                // Backward removal keeps the index valid. Children.Clear and base.Clear then run
                // on an already empty collection. The document manager reference above is only
                // dropped, not disposed.
                Children.RemoveAt(i);
            }

            Children.Clear();
            base.Clear();
        }

        /// <summary>
        /// Initializes the components and sets up the UI layout and event handlers.
        /// </summary>
        [RequiresUnreferencedCode("The InitializeComponent method is not trim compatible")]
        void InitializeComponent()
        {
            this.ApplyDynamicStyles();
            this.BackgroundColor = ControlBackgroundColor;
            this.AddScrollView();
            AnnotationConstants.ZoomFactor = ZoomFactor;
            this.PropertyChanged += OnPdfViewerPropertyChanged;
            this.SizeChanged += this.SfPdfViewer_SizeChanged;
            m_keyboardGestureManager = new KeyboardGestureManager(this);
            ToolbarGridView = new Grid();
            ToolbarGridView.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(64) });
            ToolbarGridView.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            ToolbarGridView.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(64) });
            this.ScrollHeadView = CreateScrollHeadView();
            InitializeMobileToolbarLayout();
            InitializeAnnotationToolbarViewMobile();
            MinZoomFactor = 1;
            AddLoadingIndicator();
            InitializeCommands();
            this.AnnotationSettings.Ink.PropertyChanged += InkSettings_PropertyChanged;
            this.AnnotationSettings.InkEraser.PropertyChanged += this.InkEraserSettings_PropertyChanged;
            CreateToast();
        }
    
        /// <summary>
        /// Keeps the stamp pickers at two thirds of the viewer's height as the viewer resizes. For
        /// a viewer 900 high the limit is 600. The custom list is set to 600 when its requested
        /// height is below that, including an unset request of -1, or when its list content is
        /// taller than 600. It is left alone only when it already requests at least 600 and its
        /// content fits.
        /// </summary>
        private void SfPdfViewer_SizeChanged(object sender, EventArgs e)
        {
            if (this.CustomStampListView != null && this.CustomStampListView.IsVisible)
            {
                // If Content is not an SfListView, the second operand compares null with a number,
                // which is false, so only the first test decides.
                if (this.CustomStampListView.HeightRequest < Bounds.Height / 1.5 || (this.CustomStampListView?.Content as SfListView)?.GetVisualContainer().Bounds.Height > Bounds.Height / 1.5)
                {
                    this.CustomStampListView.HeightRequest = Bounds.Height / 1.5;
                }
            }

            if (StandardStampListView != null && this.StandardStampListView.IsVisible)
            {
                // The standard list gets the limit unconditionally on every resize while it is
                // visible.
                this.StandardStampListView.HeightRequest = Bounds.Height / 1.5;
            }
        }
        
        /// <summary>
        /// Loads the theme resources registered under this key. InitializeComponent calls this
        /// first, before it reads ControlBackgroundColor.
        /// </summary>
        private void ApplyDynamicStyles()
        {
            this.InitializeThemeResources("SfPdfViewerTheme");
        }

        /// <summary>
        /// Fills the three rows that InitializeComponent defines as 64, star and 64, so
        /// ToolbarGridView must exist before this runs. For an 800-high viewer the middle row gets
        /// 672. ScrollView and ScrollHeadView must also be created beforehand, or they are silently
        /// left out of row 1.
        /// </summary>
        private void InitializeMobileToolbarLayout()
        {
            // Initialize the primary toolbar grid with a single row
            this.TopToolbarGridViewMobile = new Grid();
            this.TopToolbarMobile = new TopToolbarView(this);
            // Registering the toolbar in Toolbars lets CleanupToolbars reach its handlers later.
            // The null-conditional means nothing is registered if the list does not exist.
            Toolbars?.Add(TopToolbarMobile);

            // Add the navigation bar to the primary toolbar grid
            Grid.SetRow(TopToolbarGridViewMobile, 0);
            TopToolbarMobile.IsAddedInView = true;
            // The grid hosts the toolbar's ScrollableToolbar view, not the toolbar object itself.
            TopToolbarGridViewMobile.Children.Add(TopToolbarMobile.ScrollableToolbar);
            this.ToolbarGridView?.Children.Add(TopToolbarGridViewMobile);

            // Create scrollable container for scroll view and scroll head view
            ScrollViewGridMobile = new ScrollableViewContainer();
            Grid.SetRow(ScrollViewGridMobile, 1);

            // Add components based on availability
            if (this.ScrollView != null) ScrollViewGridMobile.Children?.Add(this.ScrollView);
            if (this.ScrollHeadView != null) ScrollViewGridMobile.Children?.Add(this.ScrollHeadView);

            this.ToolbarGridView?.Children.Add(ScrollViewGridMobile);

            // Initialize the secondary toolbar grid with a single row
            this.BottomToolbarGridViewMobile = new Grid();

            // Add the tool bar to the secondary toolbar grid
            BottomToolbarViewMobile = new BottomToolbarView(this);
            Toolbars?.Add(BottomToolbarViewMobile);
            BottomToolbarViewMobile.IsAddedInView = true;

            // If the bottom toolbar has no ScrollableToolbar, row 2 holds an empty grid.
            if (BottomToolbarViewMobile.ScrollableToolbar != null)
            {
                // End alignment pins the bar to the bottom of its 64-unit row.
                this.BottomToolbarViewMobile.ScrollableToolbar.VerticalOptions = LayoutOptions.End;
                this.BottomToolbarGridViewMobile.Children.Add(BottomToolbarViewMobile.ScrollableToolbar);
            }

            // Add the secondary toolbar grid to the main grid
            Grid.SetRow(BottomToolbarGridViewMobile, 2);
            this.ToolbarGridView?.Children.Add(BottomToolbarGridViewMobile);

            // ToolbarGridView becomes a child of the viewer only here, so none of the layout built
            // above is shown before this line. The tooltip is set up last.
            if (this.ToolbarGridView != null) this.Children?.Add(this.ToolbarGridView);
            InitializeTooltip();
        }

        private void InitializeTooltip()
        {
            // The helper receives InvalidateDrawable as its redraw callback, and OnDraw paints it.
            // AboveContent places that drawing over child views such as the toolbars, so tooltips
            // are not hidden beneath them.
            tooltipHelper = new TooltipHelper(this.InvalidateDrawable);
            this.DrawingOrder = DrawingOrder.AboveContent;
            // The colors and text size are copied from the viewer's properties as they stand when
            // this runs.
            tooltipHelper.Background = this.TooltipBackground;
            tooltipHelper.TextColor = TooltipTextColor;
            tooltipHelper.FontSize = TooltipTextSize;
            tooltipHelper.Padding = new Thickness(8);
        }

        /// <summary>
        /// Performs custom drawing for the tooltip and related UI elements within the PDF viewer.
        /// </summary>
        /// <param name="canvas">The canvas used for drawing operations.</param>
        /// <param name="dirtyRect">The dirty rectangle to redraw.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            // Draw tooltip if visible
            tooltipHelper?.Draw(canvas);
        }
    
        /// <summary>
        /// Displays a tooltip with the specified text and position.
        /// </summary>
        /// <param name="toolbarItem">The text to show in the tooltip.</param>
        /// <param name="targetRect">The target rectangle relative to which the tooltip should be positioned.</param>
        /// <param name="position">The position where the tooltip should appear.</param>
        internal void ShowToolTip(string toolbarItem, Rect targetRect, Syncfusion.Maui.Core.TooltipPosition position)
        {
            // Returns without doing anything until InitializeTooltip has created the helper.
            if (tooltipHelper == null)
                return;
            tooltipHelper.Position = position;
            tooltipHelper.Text = toolbarItem;
            // The viewer's Frame is passed as the area the tooltip is placed in, and targetRect is
            // the anchor it is positioned against.
            tooltipHelper.Show(this.Frame, targetRect, true);
        }

        /// <summary>
        /// Builds two 64 by 64 gradient overlays for the bottom toolbar. The grid stored in
        /// ScrollableIndicatorEnd is aligned to the right and fades from the indicator color at x
        /// 0.7 to transparent at x 0, which shades the right edge. The grid stored in
        /// ScrollableIndicatorStart is aligned to the left, starts hidden, and fades from x 0.3 to
        /// transparent at x 1.
        /// </summary>
        void ScrollableIndicator()
        {
            Grid startindicator = new Grid()
            {
                WidthRequest = 64,
                HeightRequest = 64,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.End,
                Background = new LinearGradientBrush()
                {
                    StartPoint = new Point(0.7, 0),
                    EndPoint = new Point(0, 0),
                    GradientStops = new GradientStopCollection()
                    {
                        new GradientStop(){Color=this.ScrollableIndicatorColor,Offset=0},
                        new GradientStop(){Color=Colors.Transparent, Offset=1},
                    },

                }
            };
            ScrollableIndicatorEnd = startindicator;
            Grid endindicator = new Grid()
            {
                WidthRequest = 64,
                HeightRequest = 64,
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Start,
                IsVisible = false,
                Background = new LinearGradientBrush()
                {
                    StartPoint = new Point(0.3, 0),
                    EndPoint = new Point(1, 0),
                    GradientStops = new GradientStopCollection()
                    {
                        new GradientStop(){Color=this.ScrollableIndicatorColor,Offset=0},
                        new GradientStop(){Color=Colors.Transparent, Offset=1},
                    },

                }
            };
            ScrollableIndicatorStart = endindicator;
            if (this.BottomToolbarViewMobile != null && BottomToolbarViewMobile.IsVisible)
            {
                // The ScrollChanged subscription is queued on the dispatcher rather than made at
                // once. ScrollableToolbar is checked for null again when the queued call runs.
                this.Dispatcher.Dispatch(() =>
                {
                    if (this.BottomToolbarViewMobile.ScrollableToolbar != null) this.BottomToolbarViewMobile.ScrollableToolbar.ScrollChanged += this.ScrollView_ScrollChanged;
                });

                // Both overlays are added only when the bottom toolbar exists and is visible. They
                // are added after the toolbar in the same grid cell, so they are drawn over its
                // edges.
                BottomToolbarGridViewMobile?.Children?.Add(this.ScrollableIndicatorStart);
                BottomToolbarGridViewMobile?.Children?.Add(this.ScrollableIndicatorEnd);
            }
        }
        /// <summary>
        /// Each toolbar is created only when its field is null, so calling this again after a
        /// partial cleanup rebuilds only the missing ones and does not add a duplicate for any
        /// field that is set. Every new instance goes into Toolbars so that CleanupToolbars can
        /// later disconnect its scrollable toolbar handlers.
        /// </summary>
        private void InitializeAnnotationToolbarViewMobile()
        {
            // Creates and initializes all annotation toolbar instances for mobile platform.
            if (HighlightEditToolbarViewMobile == null)
            {
                HighlightEditToolbarViewMobile = new HighlightAnnotationToolbarView(this);
                Toolbars?.Add(HighlightEditToolbarViewMobile);
            }

            if (UnderlineEditToolbarViewMobile == null)
            {
                UnderlineEditToolbarViewMobile = new UnderlineAnnotationToolbarView(this);
                Toolbars?.Add(UnderlineEditToolbarViewMobile);
            }

            if (StrikeOutEditToolbarViewMobile == null)
            {
                StrikeOutEditToolbarViewMobile = new StrikeOutAnnotationToolbarView(this);
                Toolbars?.Add(StrikeOutEditToolbarViewMobile);
            }

            if (SquigglyEditToolbarViewMobile == null)
            {
                SquigglyEditToolbarViewMobile = new SquigglyAnnotationToolbarView(this);
                Toolbars?.Add(SquigglyEditToolbarViewMobile);
            }
        
            if (ShapeAnnotationsToolbarViewMobile == null)
            {
                ShapeAnnotationsToolbarViewMobile = new ShapeAnnotationsToolbarView(this);
                Toolbars?.Add(ShapeAnnotationsToolbarViewMobile);
            }
        
            if (StickyNoteIconsViewMobile == null)
            {
                StickyNoteIconsViewMobile = new StickyNoteIconsToolbarView(this);
                Toolbars?.Add(StickyNoteIconsViewMobile);
            }
        
            if (TextMarkupToolbarViewMobile == null)
            {
                TextMarkupToolbarViewMobile = new TextMarkupToolbarView(this);
                Toolbars?.Add(TextMarkupToolbarViewMobile);
            }
        
            if (LineEditToolbarViewMobile == null)
            {
                LineEditToolbarViewMobile = new LineSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(LineEditToolbarViewMobile);
            }
        
            if (ArrowEditToolbarViewMobile == null)
            {
                ArrowEditToolbarViewMobile = new ArrowSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(ArrowEditToolbarViewMobile);
            }
        
            if (RectangleEditToolbarViewMobile == null)
            {
                RectangleEditToolbarViewMobile = new RectangleSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(RectangleEditToolbarViewMobile);
            }
        
            if (CircleEditToolbarViewMobile == null)
            {
                CircleEditToolbarViewMobile = new CircleSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(CircleEditToolbarViewMobile);
            }
        
            if (PolygonEditToolbarViewMobile == null)
            {
                PolygonEditToolbarViewMobile = new PolygonSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(PolygonEditToolbarViewMobile);
            }
        
            if (PolylineEditToolbarViewMobile == null)
            {
                PolylineEditToolbarViewMobile = new PolylineSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(PolylineEditToolbarViewMobile);
            }
        
            if (FreeTextEditToolbarViewMobile == null)
            {
                FreeTextEditToolbarViewMobile = new FreeTextSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(FreeTextEditToolbarViewMobile);
            }
        
            if (InkEditToolbarViewMobile == null)
            {
                InkEditToolbarViewMobile = new InkSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(InkEditToolbarViewMobile);
            }
        
            if (EraserEditToolbarViewMobile == null)
            {
                EraserEditToolbarViewMobile = new EraserSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(EraserEditToolbarViewMobile);
            }
        
            if (StickyNoteEditToolbarViewMobile == null)
            {
                StickyNoteEditToolbarViewMobile = new StickyNoteSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(StickyNoteEditToolbarViewMobile);
            }
        
            if (StampEditToolbarViewMobile == null)
            {
                StampEditToolbarViewMobile = new StampSecondaryAnnotationToolbarView(this);
                Toolbars?.Add(StampEditToolbarViewMobile);
            }
        }
    
        /// <summary>
        /// Shows each edge indicator only while more toolbar content lies off screen on that side,
        /// with a one-unit tolerance. For content 500 wide in a 300-wide view the maximum offset is
        /// 200. The end indicator stays visible while ScrollX is below 199, and the start indicator
        /// appears once ScrollX exceeds 1.
        /// </summary>
        private void ScrollView_ScrollChanged(object? sender, Syncfusion.Maui.Core.Internals.ScrollChangedEventArgs e)
        {
            // Updates scrollable indicator visibility based on scroll position.
            var view = sender as SfInteractiveScrollView;
            if (ScrollableIndicatorEnd != null)
            {
                // If the sender is not an SfInteractiveScrollView or has no content, the end
                // indicator is hidden.
                if (view?.Content != null && (view.Content.Width - view.Width) - 1 > e.ScrollX)
                {
                    ScrollableIndicatorEnd.IsVisible = true;
                }
                else
                {
                    ScrollableIndicatorEnd.IsVisible = false;
                }
            }
            if (ScrollableIndicatorStart != null)
            {
                if (e.ScrollX > 1)
                {
                    ScrollableIndicatorStart.IsVisible = true;
                }
                else
                {
                    ScrollableIndicatorStart.IsVisible = false;
                }
            }
        }
    }
}
