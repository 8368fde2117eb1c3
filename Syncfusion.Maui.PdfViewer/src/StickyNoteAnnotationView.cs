/*
 * Shows a sticky note annotation as a vector icon. The icon's shape is chosen by the annotation's
 * Icon value, filled with the annotation's color, and outlined in black. The constructor
 * subscribes to the annotation's focus events; each event updates IsFocused and redraws the view.
 * The selector uses the normal or locked color from the settings, depending on whether the note
 * can be edited. When the outline path is resized, its centering offset within the view is written
 * back to the annotation's PathMargin.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a view for sticky notes, encapsulating the visual elements and behaviors associated with a specific sticky note.
    /// </summary>
    internal class StickyNoteAnnotationView : StickyNoteView, IAnnotationView
    {
        #region Fields

        /// <summary>
        /// Provides a set of properties that represent the settings for annotation objects.
        /// </summary>
        private AnnotationSettings? annotationSettings;

        #endregion

        #region Interface Properties

        /// <inheritdoc/>
        public Annotation? Annotation { get; set; }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets the color of the sticky note annotation.
        /// </summary>
        internal override Color SelectorColor
        {
            // Gives the selector color according to whether the annotation can be edited.
            get
            {
                // Without settings the selector is drawn transparent, so it is not visible.
                if (annotationSettings != null)
                {
                    // CanEdit chooses between the normal selector color and the locked color.
                    if (annotationSettings!.CanEdit(this.Annotation!))
                        return annotationSettings!.Selector.Color;
                    else
                        return annotationSettings!.Selector.LockedColor;
                }
                else
                    return Colors.Transparent;
            }
        }

        /// <summary>
        /// Gets the opacity of the sticky note annotation.
        /// </summary>
        internal override float Opacity
        {
            // Reads the annotation's current opacity each time instead of keeping a copy.
            get
            {
                // Relies on Annotation being set, which the constructor does first.
                return this.Annotation!.Opacity;
            }
        }

        /// <summary>
        /// Gets the z-index of the sticky note annotation.
        /// </summary>
        internal override int OriginalZIndex
        {
            // Returns the annotation's z-order as the original z-index.
            get
            {
                // Like Opacity, this assumes Annotation is not null.
                return this.Annotation!.ZOrder;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="StickyNoteAnnotationView"/> class.
        /// </summary>
        /// <param name="stickyNoteAnnotation">The <see cref="StickyNoteAnnotation"/> associated with the view.</param>
        /// <param name="annotationSettings">The annotation settings specifying the behavior of the StickyNoteAnnotationView.</param>
        internal StickyNoteAnnotationView(StickyNoteAnnotation stickyNoteAnnotation, AnnotationSettings annotationSettings)
        {
            // Assigned before SetAutomationId, which reads the annotation's type name.
            this.Annotation = stickyNoteAnnotation;
            // The focus handlers keep the drawn focus state in step with the annotation's own
            // focus changes.
            stickyNoteAnnotation.Focused += StickyNoteAnnotation_Focused;
            stickyNoteAnnotation.Unfocused += StickyNoteAnnotation_Unfocused;
            this.SetAutomationId();
            this.annotationSettings = annotationSettings;
            // The view itself does not take touch input.
            this.InputTransparent = true;
            // The icon grid is built once, here; later changes to Icon or Color do not rebuild it
            // in this code.
            Children.Add(GetStickyNoteView(stickyNoteAnnotation));
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Clears the focus flag and requests a redraw.
        /// </summary>
        private void StickyNoteAnnotation_Unfocused(object? sender, EventArgs e)
        {
            // The flag is set before InvalidateDrawable so the redraw sees the new state.
            this.IsFocused = false;
            InvalidateDrawable();
        }

        /// <summary>
        /// Sets the focus flag and requests a redraw.
        /// </summary>
        private void StickyNoteAnnotation_Focused(object? sender, EventArgs e)
        {
            // As in the unfocused handler, the flag must be set before the redraw request.
            this.IsFocused = true;
            InvalidateDrawable();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Sets an automation ID for updating the control based on its type name. This is done by taking the full name 
        /// of the control's type and removing the beginning "Syncfusion.Maui.PdfViewer." string. If the automation ID 
        /// is not null, it will not be modified.
        /// </summary>
        public void SetAutomationId()
        {
            // An AutomationId that has already been set is kept; only an empty one is filled from
            // the type name.
            if (string.IsNullOrEmpty(AutomationId))
                this.AutomationId = this.Annotation!.GetType().ToString().Replace("Syncfusion.Maui.PdfViewer.", string.Empty);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Method that return the grid content for each sticky node icon types
        /// </summary>
        /// <param name="stickyNoteAnnotation">Sticky note annotation.</param>
        internal Grid GetStickyNoteView(StickyNoteAnnotation stickyNoteAnnotation)
        {
            // The grid is centered in the view, and the annotation's opacity is applied to the
            // grid as a whole.
            var stickyNoteGrid = new Grid();
            stickyNoteGrid.HorizontalOptions = LayoutOptions.Center;
            stickyNoteGrid.VerticalOptions = LayoutOptions.Center;
            stickyNoteGrid.Opacity = stickyNoteAnnotation.Opacity;
            // An Icon value not listed below produces an empty grid.
            switch (stickyNoteAnnotation.Icon)
            {
                // In each two-path case the filled shape is added first and the outline second, so
                // the outline draws on top of the fill.
                case StickyNoteIcon.Comment:
                    var commentFilledPath = this.GetPath("M1 3C1 1.89543 1.89543 1 3 1H23C24.1046 1 25 1.89543 25 3V24L20.7868 19.7499C20.4113 19.371 19.8999 19.1579 19.3665 19.1579H3C1.89543 19.1579 1 18.2625 1 17.1579V3Z", stickyNoteAnnotation.Icon);
                    var commentOutLinePath = this.GetPath("M5 7H21M5 12H21M25 24V3C25 1.89543 24.1046 1 23 1H3C1.89543 1 1 1.89543 1 3V17.1579C1 18.2625 1.89543 19.1579 3 19.1579H19.3665C19.8999 19.1579 20.4113 19.371 20.7868 19.7499L25 24Z", stickyNoteAnnotation.Icon);
                    commentFilledPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    commentOutLinePath.Stroke = new SolidColorBrush(Colors.Black);
                    stickyNoteGrid.Children.Add(commentFilledPath);
                    stickyNoteGrid.Children.Add(commentOutLinePath);
                    // Only the outline path reports size changes, so PathMargin is measured from
                    // it.
                    commentOutLinePath.SizeChanged += Path_SizeChanged;
                    break;
                // Same fill-then-outline layering as the Comment icon.
                case StickyNoteIcon.Note:
                    var noteFilledPath = this.GetPath("M1 23V1H23V13L13 23H1Z", stickyNoteAnnotation.Icon);
                    var noteOutLinePath = this.GetPath("M13 23H1V1H23V13M13 23L23 13M13 23V13H23", stickyNoteAnnotation.Icon);
                    noteFilledPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    noteOutLinePath.Stroke = new SolidColorBrush(Colors.Black);
                    stickyNoteGrid.Children.Add(noteFilledPath);
                    stickyNoteGrid.Children.Add(noteOutLinePath);
                    noteOutLinePath.SizeChanged += Path_SizeChanged;
                    break;
                // The outline repeats the filled circle and adds the inner mark.
                case StickyNoteIcon.Help:
                    var helpFilledPath = this.GetPath("M23 12C23 18.0751 18.0751 23 12 23C5.92487 23 1 18.0751 1 12C1 5.92487 5.92487 1 12 1C18.0751 1 23 5.92487 23 12Z", stickyNoteAnnotation.Icon);
                    var helpOutLinePath = this.GetPath("M8.5 10C8.5 8.93913 8.86875 7.92172 9.52513 7.17157C10.1815 6.42143 11.0717 6 12 6C12.9283 6 13.8185 6.42143 14.4749 7.17157C15.1313 7.92172 15.5 8.5 15.5 9.5C15.5 12.5 12 11.7106 12 14V15M12 19V17M23 12C23 18.0751 18.0751 23 12 23C5.92487 23 1 18.0751 1 12C1 5.92487 5.92487 1 12 1C18.0751 1 23 5.92487 23 12Z", stickyNoteAnnotation.Icon);
                    helpFilledPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    helpOutLinePath.Stroke = new SolidColorBrush(Colors.Black);
                    stickyNoteGrid.Children.Add(helpFilledPath);
                    stickyNoteGrid.Children.Add(helpOutLinePath);
                    helpOutLinePath.SizeChanged += Path_SizeChanged;
                    break;
                // A single path carries both the fill and the black stroke.
                case StickyNoteIcon.Insert:
                    var path = this.GetPath("M22 23H2L12 2L22 23Z", stickyNoteAnnotation.Icon);
                    path.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    path.Stroke = new SolidColorBrush(Colors.Black);
                    stickyNoteGrid.Children.Add(path);
                    path.SizeChanged += Path_SizeChanged;
                    break;
                // Like Insert, one path is both filled and stroked.
                case StickyNoteIcon.Key:
                    var keyIconPath = this.GetPath("M7 1C3.68629 1 1 3.68629 1 7C1 9.22085 2.2066 11.1599 4 12.1973V21L7 22.5L9 21L8.5 19.5L9.5 18.5L8.5 16.5L10 15V12.1973C11.7934 11.1599 13 9.22085 13 7C13 3.68629 10.3137 1 7 1Z", stickyNoteAnnotation.Icon);
                    keyIconPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    keyIconPath.Stroke = new SolidColorBrush(Colors.Black);
                    stickyNoteGrid.Children.Add(keyIconPath);
                    keyIconPath.SizeChanged += Path_SizeChanged;
                    break;
                // The fill is top-aligned so it sits at the outline's origin instead of being
                // centered in the grid.
                case StickyNoteIcon.NewParagraph:
                    var newParagraphIconFilledPath = this.GetPath("M22 14H2L12 2L22 14Z", stickyNoteAnnotation.Icon);
                    var newParagraphIconOutLinePath = this.GetPath("M15 24V21M15 21V18H17.5C18.3284 18 19 18.6716 19 19.5C19 20.3284 18.3284 21 17.5 21H15ZM5 24V18M5 18V17M5 18L10 23M10 23V17M10 23V24M2 14H22L12 2L2 14Z", stickyNoteAnnotation.Icon);
                    newParagraphIconFilledPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    newParagraphIconOutLinePath.Stroke = new SolidColorBrush(Colors.Black);
                    newParagraphIconFilledPath.VerticalOptions = LayoutOptions.Start;
                    stickyNoteGrid.Children.Add(newParagraphIconFilledPath);
                    stickyNoteGrid.Children.Add(newParagraphIconOutLinePath);
                    newParagraphIconOutLinePath.SizeChanged += Path_SizeChanged;
                    break;
                // The fill is aligned to the top-left so it shares the outline's origin instead of
                // being centered.
                case StickyNoteIcon.Paragraph:
                    var paragraphIconFilledPath = this.GetPath("M11 14H7.5C3.91015 14 1 11.0899 1 7.5C1 3.91015 3.91015 1 7.5 1H11V14Z", stickyNoteAnnotation.Icon);
                    var paragraphOutLinePath = this.GetPath("M11 14H7.5C3.91015 14 1 11.0899 1 7.5C1 3.91015 3.91015 1 7.5 1H11M11 14V24M11 14V1M24 1H17M17 1V24M17 1H11", stickyNoteAnnotation.Icon);
                    paragraphIconFilledPath.Fill = new SolidColorBrush(stickyNoteAnnotation.Color);
                    paragraphOutLinePath.Stroke = new SolidColorBrush(Colors.Black);
                    paragraphIconFilledPath.VerticalOptions = LayoutOptions.Start;
                    paragraphIconFilledPath.HorizontalOptions = LayoutOptions.Start;
                    stickyNoteGrid.Children.Add(paragraphIconFilledPath);
                    stickyNoteGrid.Children.Add(paragraphOutLinePath);
                    paragraphOutLinePath.SizeChanged += Path_SizeChanged;
                    break;
            }

            // The caller adds the returned grid to the view's children.
            return stickyNoteGrid;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Method that will be called while the path size changes.
        /// </summary>
        /// <param name="sender">designated Path.</param>
        /// <param name="e">Path size changed event args.</param>
        private void Path_SizeChanged(object? sender, EventArgs e)
        {
            // Does nothing if the sender is not a Path or the annotation is not a sticky note.
            if (sender is Path path && this.Annotation is StickyNoteAnnotation annotation)
            {
                // Centering offset: a 40×40 view holding a 24×24 path gives PathMargin (8, 8).
                annotation.PathMargin = new Point((this.Width - path.Width) / 2, (this.Height - path.Height) / 2);
            }
        }

        /// <summary>
        /// Gets the path for the given data
        /// </summary>
        /// <param name="pathData">The path data.</param>
        /// <param name="icon">The sticky note icon.</param>
        private Path GetPath(string pathData, StickyNoteIcon icon)
        {
            // The icon argument is not read here; every path is built from pathData alone.
            var path = new Path();
            // PathGeometryConverter parses SVG-style path markup. If the result is not a Geometry,
            // Data becomes null.
            var geometry = new PathGeometryConverter().ConvertFromString(pathData);
            path.Data = geometry as Geometry;
            // Fill and stroke are left for the caller to set.
            return path;
        }
        #endregion
    }
}
