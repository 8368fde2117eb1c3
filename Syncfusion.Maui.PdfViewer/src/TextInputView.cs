/*
 * Multi-line Editor used for text form fields. Its text color is bound to the widget's
 * ForegroundColor, and it takes alignment, scaled font size and max length from the field. Every
 * edit is copied into the field's IntermediateText. When an iOS EditorHandler attaches, the native
 * view's secure entry is set from IsPassword, multi-line fields get horizontal insets, and the
 * field's text is then loaded into the control.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Syncfusion.Maui.Core.Internals;
using UIKit;
using Color = Microsoft.Maui.Graphics.Color;

namespace Syncfusion.Maui.PdfViewer
{
    internal class TextInputView : Editor
    {
        Widget? textFieldWidget;
        TextFormField? textField;

        internal TextInputView(Widget fieldWidget)
        {
            if (fieldWidget.Field is TextFormField formField)
            {
                textField = formField;
                this.BindingContext = fieldWidget;
                this.SetBinding(TextColorProperty, BindingHelper.CreateBinding<Widget, Color>("ForegroundColor", widget => widget.ForegroundColor));
                this.HorizontalTextAlignment = TextBoxWidgetView.GetTextAlignment((Syncfusion.Pdf.Graphics.PdfTextAlignment)formField.TextAlignment);
                textFieldWidget = fieldWidget;
                this.FontSize = formField.FontSize * AnnotationConstants.PageSizeMultiplier;
                this.TextChanged += TextInputView_TextChanged;

                // Only a positive MaxLength is applied; otherwise the Editor keeps its default
                // limit.
                if (formField.MaxLength > 0)
                    this.MaxLength = formField.MaxLength;
                this.Margin = new Thickness(0);
                this.IsSpellCheckEnabled = false;
                this.IsTextPredictionEnabled = false;

                this.VerticalTextAlignment = formField.IsMultiLine ? TextAlignment.Start : TextAlignment.Center;
            }
        }

        private void TextInputView_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if(textField != null)
            {
                // In-progress text goes to IntermediateText; the committed Text is set by
                // TextBoxWidgetView when focus is lost.
                textField.IntermediateText = e.NewTextValue;
            }
        }
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (this.Handler != null)
            {
                if (this.Handler is EntryHandler)
                {
                }
                else if (this.Handler is EditorHandler editorHandler)
                {
                    if (textField != null)
                    {
                        editorHandler.PlatformView.SecureTextEntry = textField.IsPassword;
                        if (textField.IsMultiLine)
                            editorHandler.PlatformView.TextContainerInset = new UIEdgeInsets(0, (int)(this.FontSize * 0.2), 0, (int)(this.FontSize * 0.2));
                    }
                }
                if (textField != null)
                    this.Text = textField.Text;
            }
        }
        void ClearListeners()
        {
        }
        /// <summary>
        /// Removes the TextChanged handler and drops the field and widget references so no more
        /// edits are copied.
        /// </summary>
        internal void Dispose()
        {
            this.textFieldWidget = null;
            this.textField = null;
            this.TextChanged -= TextInputView_TextChanged;
            ClearListeners();
        }
    }
}
