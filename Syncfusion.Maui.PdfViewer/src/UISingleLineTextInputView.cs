/*
 * Single-line Entry used for text form fields. It copies the widget's foreground color once, then
 * follows changes to it through the widget's PropertyChanged event. It applies the field's
 * password masking, alignment, text, positive max length and scaled font size, and copies each
 * edit into the field's IntermediateText for TextBoxWidgetView to commit on focus loss.
 */
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using PdfTextAlignment = Syncfusion.Pdf.Graphics.PdfTextAlignment;

namespace Syncfusion.Maui.PdfViewer
{
    internal class UISingleLineTextInputView : Entry
    {
        #region Fields

        TextFormField? textField;

        #endregion

        #region Constructor

        internal UISingleLineTextInputView(Widget fieldItem)
        {
            if (fieldItem.Field is TextFormField formField)
            {
                textField = formField;
                this.BindingContext = fieldItem;
                // Color is set directly, not bound; FormItem_PropertyChanged keeps it current.
                this.TextColor = fieldItem.ForegroundColor;
                fieldItem.PropertyChanged += FormItem_PropertyChanged;
                this.HorizontalTextAlignment = TextBoxWidgetView.GetTextAlignment((PdfTextAlignment)formField.TextAlignment);
                this.IsPassword = formField.IsPassword;
                this.Text = formField.Text;

                if (formField.MaxLength > 0)
                    this.MaxLength = formField.MaxLength;
                this.Margin = new Thickness(0);
                this.FontSize = formField.FontSize *AnnotationConstants.PageSizeMultiplier;
                this.IsSpellCheckEnabled = false;
                this.IsTextPredictionEnabled = false;
                this.TextChanged += UISingleLineTextInputView_TextChanged;
                this.VerticalTextAlignment = TextAlignment.Center;
            }
        }

        private void FormItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only ForegroundColor changes are handled; the color is read from the sending widget.
            if(e.PropertyName == "ForegroundColor")
            {
                if(sender is Widget fieldItem)
                {
                    this.TextColor = fieldItem.ForegroundColor;
                }
            }
        }
        /// <summary>
        /// Declared with new, so it runs only through a UISingleLineTextInputView reference. It
        /// stops edits from reaching the field by detaching TextChanged and clearing the field
        /// reference.
        /// </summary>
        internal new void Dispose()
        {
            this.TextChanged -= UISingleLineTextInputView_TextChanged;
            this.textField = null;
        }

        private void UISingleLineTextInputView_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if(textField != null)
            {
                // Each keystroke updates IntermediateText, while the field's committed Text is
                // left unchanged.
                textField.IntermediateText = e.NewTextValue;
            }
        }
        #endregion
    }
}
