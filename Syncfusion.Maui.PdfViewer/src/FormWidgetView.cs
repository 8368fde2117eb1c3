/*
 * Draws one PDF form-field widget as a view layered above the page content and is the base for the
 * typed widget views. The constructor subscribes to property changes on both the field and the
 * widget. Field changes are routed through the virtual OnFieldPropertyChanged so subclasses can
 * react, and widget changes trigger a redraw. Background color, the required-field border and
 * visibility are kept in step with the field's ReadOnly, IsRequired and IsHidden values. The view
 * also supplies one accessibility node describing the field. Dispose clears the cached node list
 * and detaches the field handler.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Graphics.Internals;

namespace Syncfusion.Maui.PdfViewer
{
    internal class FormWidgetView : SfView
    {
        #region Fields

        /// <summary>
        /// Zoom factor compared with AnnotationConstants.ZoomFactor when deciding whether the
        /// cached semantics nodes can be reused.
        /// </summary>
        private double previousZoomFactor = 0d;

        /// <summary>
        /// Cached accessibility nodes, returned as-is while the size and zoom checks in
        /// GetSemanticsNodesCore still match.
        /// </summary>
        private List<SemanticsNode> semanticsNodes = new List<SemanticsNode>();

        private Size semanticsSize = Size.Zero;
        #endregion

        #region Constructor

        internal FormWidgetView(Widget widget)
        {
            this.Widget = widget;
            this.Widget.Field.PropertyChanged += Field_PropertyChanged;
            this.Widget.PropertyChanged += Widget_PropertyChanged;

            // When IsBackColorWhiteOrTransparent is true, a fully transparent widget background is
            // swapped for FormConstants.DefaultBackgroundColor so the field stays visible on the
            // page.
            this.BackgroundColor = IsBackColorWhiteOrTransparent() ? FormConstants.DefaultBackgroundColor : this.Widget.BackgroundColor;

            // Read-only fields other than buttons always show the widget's own color, even when it
            // is transparent, and this overrides the default chosen just above.
            if (this.Widget.Field is not ButtonFormField && this.Widget.Field.ReadOnly)
                this.BackgroundColor = widget.BackgroundColor;

            this.DrawingOrder = DrawingOrder.AboveContent;
            this.IsVisible = !this.Widget.Field.IsHidden;
            this.AutomationId = this.Widget.Field.Name;
        }
        #endregion

        #region Internal Properties

        internal Widget Widget { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Builds a single node whose bounds are the view size scaled by zoom: 100 by 20 at zoom 2
        /// gives a 200 by 40 rectangle. The node text is the field name, or a radio widget's value,
        /// followed by the field's type name with the namespace and "FormField" stripped. A
        /// TextFormField named "email" therefore reads "email Text".
        /// </summary>
        protected override List<SemanticsNode> GetSemanticsNodesCore(double width, double height)
        {
            Size size = new Size(width, height);
            var zoomFactor = AnnotationConstants.ZoomFactor;

            // The cache is reused only when it is non-empty, the requested size equals
            // semanticsSize, and the current zoom equals previousZoomFactor.
            if (semanticsNodes.Count != 0 && semanticsSize == size && previousZoomFactor == zoomFactor)
            {
                return semanticsNodes;
            }

            semanticsSize = size;
            semanticsNodes = new List<SemanticsNode>();

            var semanticsNode = new SemanticsNode
            {
                Bounds = new Rect(0, 0, width * zoomFactor, height * zoomFactor)
            };

            if (this.Widget is RadioButtonWidget item)
                semanticsNode.Text = item.Value + " " + this.Widget.Field.GetType().ToString().Replace("Syncfusion.Maui.PdfViewer.", "").Replace("FormField", "");
            else
                semanticsNode.Text = this.Widget.Field.Name + " " + this.Widget.Field.GetType().ToString().Replace("Syncfusion.Maui.PdfViewer.", "").Replace("FormField", "");


            semanticsNodes.Add(semanticsNode);

            return semanticsNodes;
        }

        /// <summary>
        /// Determines whether the widget background is transparent.
        /// </summary>
        internal bool IsBackColorWhiteOrTransparent()
        {
            // A button with no caption and a non-solid back brush is reported as not transparent,
            // so its own background color is kept.
            if (this.Widget.Field is ButtonFormField buttonField && string.IsNullOrEmpty(buttonField.Text) && buttonField.BackBrush is not Syncfusion.Pdf.Graphics.PdfSolidBrush)
            {
                return false;
            }

            // Any other widget counts as transparent only when the alpha of its background color
            // is exactly 0.
            return this.Widget.BackgroundColor.Alpha == 0;
        }

        private void Field_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.PropertyName))
            {
                // Empty or null property names are not forwarded, so overrides of
                // OnFieldPropertyChanged always receive a real name.
                OnFieldPropertyChanged(e.PropertyName);
            }

            // When ReadOnly changes on a field that is neither a radio button nor a button, the
            // constructor's background rule is reapplied.
            if (e.PropertyName == "ReadOnly" && this.Widget.Field is not RadioButtonFormField && this.Widget.Field is not ButtonFormField)
            {
                if (this.Widget.Field.ReadOnly)
                    this.BackgroundColor = this.Widget.BackgroundColor;
                else
                    this.BackgroundColor = IsBackColorWhiteOrTransparent() ? FormConstants.DefaultBackgroundColor : this.Widget.BackgroundColor;
            }
        }

        private void Widget_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every widget property change forces a redraw, so border color, width and foreground
            // updates appear at once.
            this.InvalidateDrawable();

            // Regardless of which widget property changed, non-radio and non-button views copy the
            // widget background again.
            if (this.Widget.Field is not RadioButtonFormField && this.Widget.Field is not ButtonFormField)
            {
                this.BackgroundColor = this.Widget.BackgroundColor;
            }

            if (e.PropertyName == "IsHidden")
            {
                if (this.Widget.Field.IsHidden)
                    this.IsVisible = false;
                else
                    this.IsVisible = true;
            }
        }

        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            base.OnDraw(canvas, dirtyRect);

            if (this.Widget is not RadioButtonWidget)
            {
                // The border width is scaled by PageSizeMultiplier. A required field with a zero
                // width still gets a 1-unit border, drawn red.
                float strokeSize = (float)(this.Widget.BorderWidth * AnnotationConstants.PageSizeMultiplier);
                strokeSize = strokeSize == 0 && this.Widget.Field.IsRequired ? 1 : strokeSize;
                canvas.StrokeSize = strokeSize;
                canvas.StrokeColor = this.Widget.Field.IsRequired ? Colors.Red : this.Widget.BorderColor;

                //// Draws the widget border.
                canvas.DrawRectangle(strokeSize / 2, strokeSize / 2, (float)this.Width - strokeSize, (float)this.Height - strokeSize);
            }
        }

        /// <summary>
        /// Handle action when a field property is changed.
        /// </summary>
        internal virtual void OnFieldPropertyChanged(string propertyName)
        {
            // Visibility follows the field's IsHidden flag; subclasses call this base before
            // handling their own properties.
            if (propertyName == "IsHidden")
            {
                if (this.Widget.Field.IsHidden)
                    this.IsVisible = false;
                else
                    this.IsVisible = true;
            }
        }

        /// <summary>
        /// Call on tap gesture in form widget.
        /// </summary>
        internal virtual void OnTap(Point tapPoint)
        {
        }
        /// <summary>
        /// Empties the semantics cache and detaches the field handler added in the constructor.
        /// </summary>
        internal void Dispose()
        {
            semanticsNodes.Clear();
            this.Widget.Field.PropertyChanged -= Field_PropertyChanged;
        }
        #endregion
    }
}
