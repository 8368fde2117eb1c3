/*
 * Draws a radio button widget as a filled, stroked circle, adding an inner dot when this widget's
 * value equals the field's SelectedItem. A tap selects the widget by writing its value to the
 * field. Any field property change schedules a redraw on the UI thread, so every radio widget of
 * the same field refreshes its dot.
 */
using System;
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.PdfViewer
{
    internal class RadioButtonWidgetView : FormWidgetView
    {
        internal RadioButtonWidgetView(RadioButtonWidget widget) : base(widget)
        {
            // The background is cleared because the circle drawn in OnDraw carries the fill color.
            this.BackgroundColor = Colors.Transparent;
        }

        /// <summary>
        /// Declared with new, this runs only when called through a RadioButtonWidgetView reference;
        /// it clears child views before the base cleanup.
        /// </summary>
        internal new void Dispose()
        {
            this.Children.Clear();
            this.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Draws the radio button.
        /// </summary>
        /// <param name="canvas">The canvas.</param>
        /// <param name="dirtyRect">The dirtyRect.</param>
        protected override void OnDraw(ICanvas canvas, RectF dirtyRect)
        {
            // The base draw skips its rectangle for radio widgets, so only the circle below is
            // drawn.
            base.OnDraw(canvas, dirtyRect);
            canvas.StrokeColor = this.Widget.Field.IsRequired ? Colors.Red : this.Widget.BorderColor;

            if (this.Widget.Field.ReadOnly)
                canvas.FillColor = this.Widget.BackgroundColor;
            else
                canvas.FillColor = IsBackColorWhiteOrTransparent() ? FormConstants.DefaultBackgroundColor : this.Widget.BackgroundColor;
            float strokeWidth = (float)(this.Widget.BorderWidth * AnnotationConstants.PageSizeMultiplier);
            canvas.StrokeSize = strokeWidth;

            //// Draws the widget border.
            PointF location = new PointF((float)this.Bounds.Width / 2, (float)this.Bounds.Height / 2);
            // The circle fits the smaller side with the stroke kept inside. For 20 by 24 with
            // stroke 2, the radius is 9, so the stroke reaches 10, which is half of 20.
            double min = Math.Min(this.Bounds.Width, this.Bounds.Height);
            canvas.FillCircle(location, (float)(min - strokeWidth) / 2);
            canvas.DrawCircle(location, (float)(min - strokeWidth) / 2);
            if (this.Widget is RadioButtonWidget radioButtonWidget && radioButtonWidget.Field is RadioButtonFormField radioButtonField)
            {
                bool state = radioButtonWidget.Value == radioButtonField.SelectedItem;
                //// Draws selected radio button.
                if (state)
                {
                    canvas.FillColor = this.Widget.ForegroundColor;
                    // The dot radius is a fifth of the smaller side: 4 for a 20-unit side.
                    canvas.FillCircle(location, (float)min / 5);
                }
            }
        }

        internal override void OnFieldPropertyChanged(string propertyName)
        {
            base.OnFieldPropertyChanged(propertyName);
            // Redrawing is dispatched to the UI thread because field changes may be raised
            // elsewhere.
            DispatcherUtils.Dispatch(this, () =>
            {
                this.InvalidateDrawable();
            });
        }

        internal override void OnTap(Point tapPoint)
        {
            base.OnTap(tapPoint);
            if (this.Widget is RadioButtonWidget radioButtonWidget && radioButtonWidget.Field is RadioButtonFormField radioButtonField)
                radioButtonField.SelectedItem = radioButtonWidget.Value;
        }
    }
}
