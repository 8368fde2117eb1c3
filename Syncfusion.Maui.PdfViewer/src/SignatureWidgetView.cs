/*
 * When the widget's ForegroundColor changes, copies the new color to the signature field's ink
 * annotation, if the signature is one.
 */
using System.ComponentModel;

namespace Syncfusion.Maui.PdfViewer
{
    internal class SignatureWidgetView : FormWidgetView
    {
        internal SignatureWidgetView(Widget widget) : base(widget)
        {
            widget.PropertyChanged += Widget_PropertyChanged;
        }

        private void Widget_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ForegroundColor")
            {
                if (this.Widget.Field is SignatureFormField formField && formField.Signature != null)
                {
                    if(formField.Signature is InkAnnotation inkAnnotation)
                        inkAnnotation.Color = this.Widget.ForegroundColor;
                }
            }
        }
    }
}
