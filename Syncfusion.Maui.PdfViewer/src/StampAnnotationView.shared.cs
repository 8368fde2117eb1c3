using Microsoft.Maui.Controls.Shapes;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a view for stamp annotations, encapsulating the visual elements and behaviors associated with a specific annotation.
    /// </summary>
    internal partial class StampAnnotationView : StampView, IAnnotationView
    {
        #region Fields

#pragma warning disable IDE0052 // Remove unread private members

        /// <summary>
        /// Provides a set of properties that represent the settings for annotation objects.
        /// </summary>
        private AnnotationSettings? annotationSettings;

#pragma warning restore IDE0052 // Remove unread private members

        #endregion

        #region Public Properties

        /// <inheritdoc/>
        internal override float PageMultiplier
        {
            get
            {
                // The stamp uses a fixed page multiplier, so its size does not depend on the page.
                return (float)AnnotationConstants.PageSizeMultiplier;
            }
        }

        /// <summary>
        /// Gets the color of the stamp annotation.
        /// </summary>
        internal override Color SelectorColor
        {
            get
            {
                if (annotationSettings != null)
                {
                    // Editable annotations show the normal selector colour and non-editable ones
                    // show the locked colour. With no settings the selector is transparent.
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
        /// Gets the original scale factors of the stamp annotation.
        /// </summary>
        internal override float OriginalScale
        {
            get
            {
                return (float)AnnotationConstants.ZoomFactor;
            }
        }

        /// <summary>
        /// Gets the opacity of the stamp annotation.
        /// </summary>
        internal override float Opacity
        {
            get
            {
                // This and OriginalZIndex assume Annotation has already been set, which the
                // constructor does.
                return this.Annotation!.Opacity;
            }
        }

        /// <summary>
        /// Gets the z-index of the stamp annotation.
        /// </summary>
        internal override int OriginalZIndex
        {
            get
            {
                return this.Annotation!.ZOrder;
            }
        }

        #endregion

        #region  Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="StampAnnotationView"/> class.
        /// </summary>
        /// <param name="stampAnnotation">The StampAnnotation to be viewed and edited.</param>
        /// <param name="annotationSettings">The annotation settings specifying the behavior of the StampAnnotationView.</param>
        internal StampAnnotationView(StampAnnotation stampAnnotation, AnnotationSettings annotationSettings)
            : base(stampAnnotation.Opacity)
        {
            // Copying the opacity onto the hosted content keeps it consistent with the opacity
            // passed to the base view.
            if (stampAnnotation.View != null)
                stampAnnotation.View!.Opacity = stampAnnotation.Opacity;
            this.Annotation = stampAnnotation;
            this.annotationSettings = annotationSettings;
            // This must run after Annotation is assigned, because it reads the annotation's type
            // name.
            SetAutomationId();

            // An additional layer is added so that the whole stamp is scaled instead of its individual views,
            // which keeps the control sizes inside the stamp independent of scaling.
            var gridMain = new Grid();
            var stampSecondGrid = new Grid();
            // The padding reserves room for the selection border margin plus its thickness, so the
            // border does not overlap the stamp content.
            stampSecondGrid.Padding = AnnotationConstants.SelectionBorderMargin + AnnotationConstants.SelectionBorderThickness;
            if (stampAnnotation.View != null)
            {
                // A MAUI view can have only one parent, so it is detached from any earlier Grid
                // before being added here.
                this.RemoveParent(stampAnnotation);
                stampSecondGrid.Children.Add(stampAnnotation.View);
            }

            gridMain.Background = Colors.Transparent;
            stampSecondGrid.Background = Colors.Transparent;
            gridMain.Children.Add(stampSecondGrid);
            this.Children.Add(gridMain);
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Sets an automation ID for updating the control based on its type name. This is done by taking the full name 
        /// of the control's type and removing the beginning "Syncfusion.Maui.PdfViewer." string. If the automation ID 
        /// is not null, it will not be modified.
        /// </summary>
        public void SetAutomationId()
        {
            // An AutomationId that is already set is kept as it is.
            if (string.IsNullOrEmpty(AutomationId))
                this.AutomationId = this.Annotation!.GetType().ToString().Replace("Syncfusion.Maui.PdfViewer.", string.Empty);
        }

        /// <summary>
        /// Removes the parentage relationship between the specified StampAnnotation and its corresponding grid.
        /// </summary>
        /// <param name="stampAnnotation">The stamp annotation whose parentage relationship is to be removed.</param>
        private void RemoveParent(StampAnnotation stampAnnotation)
        {
            // Only a Grid parent is handled; a view with any other kind of parent stays attached.
            if (stampAnnotation.View != null && stampAnnotation.View.Parent != null)
            {
                (stampAnnotation.View.Parent as Grid)?.Children.Remove(stampAnnotation.View);
            }
        }

        /// <summary>
        /// Removes the child grids of the stamp view along with their inner grids.
        /// </summary>
        internal void RemoveChildren()
        {
            // Iterating backwards lets children be removed without skipping entries.
            for (int i = Children.Count - 1; i >= 0; i--)
            {
                if (this.Children[i] is Grid grid)
                {
                    for (int j = grid.Children.Count - 1; j >= 0; j--)
                    {
                        if (grid.Children[j] is Grid InnerGrid)
                        {
                            // Clearing the inner grid releases the hosted stamp view, so it can be
                            // attached to a new parent later.
                            InnerGrid.Children.Clear();
                            grid.Children.Remove(InnerGrid);
                        }
                    }

                    this.Children.Remove(grid);
                }
            }
        }

        #endregion
    }
}
