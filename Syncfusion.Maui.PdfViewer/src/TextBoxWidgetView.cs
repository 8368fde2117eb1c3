/*
 * Hosts an editable text control for a text form field inside an SfTextInputLayout. Multi-line
 * fields get the Editor-based TextInputView, and other fields get the Entry-based
 * UISingleLineTextInputView. The control and layout are created on the first size allocation.
 * After that, field changes to Text, ReadOnly and IsHidden are pushed to the control on the UI
 * thread. When the control loses focus, its text is committed to the field before the field is
 * told that focus ended.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Core;
using PdfTextAlignment = Syncfusion.Pdf.Graphics.PdfTextAlignment;

namespace Syncfusion.Maui.PdfViewer
{
    internal class TextBoxWidgetView : FormWidgetView
    {
        InputView? textInputView;
        SfTextInputLayout? layout;
        /// <summary>
        /// Initializes a new instance of the <see cref="TextBoxWidgetView"/> class.
        /// </summary>
        /// <param name="fieldItem">The widget.</param>
        internal TextBoxWidgetView(Widget fieldItem) : base(fieldItem)
        {
            this.Widget.PropertyChanged += Widget_PropertyChanged;
        }

        private void Widget_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.BackgroundColor = this.Widget.BackgroundColor;
        }

        /// <summary>
        /// Applies the border padding and initializes the view when its size is allocated.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Padding equal to the scaled border width keeps the input inside the border drawn by
            // the base view.
            this.Padding = (float)(this.Widget.BorderWidth * AnnotationConstants.PageSizeMultiplier);
            // The input and layout are created on the first size allocation; later allocations
            // only update the input height.
            if (this.layout == null)
                Initialize();
            else if (this.textInputView != null)
                this.textInputView.HeightRequest = Height;
        }

        /// <summary>
        /// Handle action when the item field property changed.
        /// </summary>
        /// <param name="propertyName">The property name.</param>
        internal override void OnFieldPropertyChanged(string propertyName)
        {
            base.OnFieldPropertyChanged(propertyName);
            if (textInputView != null && this.Widget.Field is TextFormField textField)
            {
                // Only these three properties are mirrored, each dispatched to the UI thread;
                // other names reach just the base handler.
                if (propertyName == "Text")
                    DispatcherUtils.Dispatch(this, () => textInputView.Text = textField.Text);
                else if (propertyName == "ReadOnly")
                    DispatcherUtils.Dispatch(this, () => textInputView.IsReadOnly = textField.ReadOnly);
                else if (propertyName == "IsHidden")
                    DispatcherUtils.Dispatch(this, () => textInputView.IsVisible = !textField.IsHidden);
            }
        }

        /// <summary>
        /// Removes focus from the widget.
        /// </summary>
        internal void RemoveFocus()
        {
            textInputView?.Unfocus();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        void Initialize()
        {
            if (this.Widget.Field is TextFormField tf)
            {
                if (tf.IsMultiLine)
                    this.textInputView = new TextInputView(this.Widget);
                else
                    this.textInputView = new UISingleLineTextInputView(this.Widget);
            }
            if (textInputView != null)
            {
                textInputView.IsReadOnly = this.Widget.Field.ReadOnly;
                this.textInputView.Unfocused += this.TextInputView_Unfocused;
                this.textInputView.Focused += this.TextInputView_Focused;
                // A minimum of 1 lets very short PDF fields shrink the control to their own
                // height, which is set on the next line.
                this.textInputView.MinimumHeightRequest = 1;

                this.textInputView.HeightRequest = Height;

                // Zero stroke thicknesses, a transparent container and no reserved assistive label
                // space leave only the input text visible over the view's own border.
                this.layout = new SfTextInputLayout()
                {
                    ReserveSpaceForAssistiveLabels = false,
                    OutlineCornerRadius = 0,
                    ContainerType = ContainerType.Filled,
                    ContainerBackground = new SolidColorBrush(Colors.Transparent),
                    InputViewPadding = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0, -4, 0, 0),
                    FocusedStrokeThickness = 0,
                    UnfocusedStrokeThickness = 0,
                    Content = textInputView
                };
                this.Children.Add(layout);
            }
        }

        /// <summary>
        /// Maps PDF alignment to MAUI alignment; any value other than Left, Right or Center falls
        /// back to Start.
        /// </summary>
        internal static TextAlignment GetTextAlignment(PdfTextAlignment pdfTextAlignment)
        {
            switch (pdfTextAlignment)
            {
                case PdfTextAlignment.Left: return TextAlignment.Start;
                case PdfTextAlignment.Right: return TextAlignment.End;
                case PdfTextAlignment.Center: return TextAlignment.Center;
                default: return TextAlignment.Start;
            }
        }

        /// <summary>
        /// Handle the IOS text field editing begin action.
        /// </summary>
        private void TextInputView_Focused(object sender, FocusEventArgs e)
        {
            this.Widget.Field.OnFocusChanged(true);
        }

        /// <summary>
        /// Handle the IOS text field editing end action.
        /// </summary>
        private void TextInputView_Unfocused(object sender, FocusEventArgs e)
        {
            // The text is written to the field first, so the field already holds the edited text
            // when OnFocusChanged(false) runs.
            if (this.textInputView != null && this.Widget.Field is TextFormField textField)
                textField.Text = textInputView.Text;
            this.Widget.Field.OnFocusChanged(false);
        }

        /// <summary>
        /// Declared with new, so it runs only through a TextBoxWidgetView reference. It detaches
        /// focus and widget handlers, runs the base cleanup, disposes any input controls found
        /// directly in Children, then clears the children and disconnects the handler.
        /// </summary>
        internal new void Dispose()
        {
            if (textInputView != null)
            {
                textInputView.Unfocused -= this.TextInputView_Unfocused;
                textInputView.Focused -= this.TextInputView_Focused;
            }
            if (this.Widget != null)
            {
                this.Widget.PropertyChanged -= Widget_PropertyChanged;
            }
            if (this.layout != null)
            {
                layout = null;
            }
            base.Dispose();

            for (int i = 0; i < this.Children.Count; i++)
            {
                if (Children[i] is TextInputView container)
                {
                    this.Children.Remove(container);
                    container.Dispose();
                }
            }
            for (int i = 0; i < this.Children.Count; i++)
            {
                if (Children[i] is UISingleLineTextInputView container)
                {
                    this.Children.Remove(container);
                    container.Dispose();
                }
            }
            this.textInputView = null;
            this.Children.Clear();
            this.Clear();
            this.Handler?.DisconnectHandler();
        }
    }
}
