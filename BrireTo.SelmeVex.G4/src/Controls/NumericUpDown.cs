/*
 * A templated WPF spin box that holds a double Value kept between MinValue and MaxValue. When the
 * template is applied it finds a text box and two repeat buttons by their PART names. The text
 * box's Text is bound back to Value, with Format as an optional StringFormat. Keystrokes and
 * pastes are filtered through IsTextAllowed, and the buttons move Value by Step, stopping at a
 * limit or wrapping to the other one. Value is coerced on every set and again whenever either
 * limit changes. A new Format rebuilds the text binding, and a new Height is split between the two
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;

namespace BrireTo.SelmeVex.G4.Controls
{
    [TemplatePart(Name = "PART_ValueField", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_ValueUp", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_ValueDown", Type = typeof(RepeatButton))]
    public class NumericUpDown : Control
    {
        private TextBox _valueField;
        private RepeatButton _valueUp;
        private RepeatButton _valueDown;
        /// <summary>
        /// Whole-number pattern: an optional leading minus, then at least one digit, so "12" and
        /// "-3" pass and "1.5" fails.
        /// </summary>
        private static readonly Regex s_wholeRegex = new Regex(@"^(-)?[0-9]+$");
        /// <summary>
        /// Used instead of the whole-number pattern when AllowDecimal is true; it accepts digits
        /// and dots after an optional leading minus.
        /// </summary>
        private static readonly Regex s_decimalRegex = new Regex(@"^(-)?[0-9.]+$");
        /// <summary>
        /// Default 100; any change re-coerces Value through LimitChangedHandler.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(100.0, LimitChangedHandler));

        /// <summary>
        /// Default 0; like MaxValue, any change re-coerces Value.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(0.0, LimitChangedHandler));

        /// <summary>
        /// Amount each button press adds or subtracts, default 1.
        /// </summary>
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register("Step", typeof(double), typeof(NumericUpDown),
            new PropertyMetadata(1.0));

        public static readonly DependencyProperty AllowPartialStepProperty =
            DependencyProperty.Register("AllowPartialStep", typeof(bool), typeof(NumericUpDown),
            new PropertyMetadata(false));

        public static readonly DependencyProperty AllowDecimalProperty =
            DependencyProperty.Register("AllowDecimal", typeof(bool), typeof(NumericUpDown),
            new PropertyMetadata(false));

        /// <summary>
        /// When true, a press at a limit jumps to the opposite limit, provided that limit is finite
        /// and not NaN.
        /// </summary>
        public static readonly DependencyProperty WrapValueProperty =
            DependencyProperty.Register("WrapValue", typeof(bool), typeof(NumericUpDown),
            new PropertyMetadata(false));
        /// <summary>
        /// Two-way by default so a bound source sees button and text changes; CoerceValueHandler
        /// clamps every value set here.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null, CoerceValueHandler));

        /// <summary>
        /// A non-empty Format becomes the StringFormat of the text box binding; an empty or null
        /// Format shows the raw double.
        /// </summary>
        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register("Format", typeof(string), typeof(NumericUpDown),
            new PropertyMetadata(default(string), FormatChangedHandler));


        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double Step
        {
            get { return (double)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        public bool AllowPartialStep
        {
            get { return (bool)GetValue(AllowPartialStepProperty); }
            set { SetValue(AllowPartialStepProperty, value); }
        }

        public bool AllowDecimal
        {
            get { return (bool)GetValue(AllowDecimalProperty); }
            set { SetValue(AllowDecimalProperty, value); }
        }

        /// <summary>
        /// This a .NET Standard version of the native numbers format
        /// </summary>
        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public bool WrapValue
        {
            get { return (bool)GetValue(WrapValueProperty); }
            set { SetValue(WrapValueProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        static NumericUpDown()
        {
            // Points the default style key at this type, so the theme style for NumericUpDown
            // supplies the template with the PART elements.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(NumericUpDown), new FrameworkPropertyMetadata(
                    typeof(NumericUpDown)));
        }

        /// <summary>
        /// A new Format was specified
        /// </summary>
        /// <param name="d">the instance</param>
        /// <param name="e">change args</param>
        private static void FormatChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericUpDown numUpDown)
                numUpDown.FormatChangedHandler(e.NewValue as string);
        }

        private static void LimitChangedHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF keeps the uncoerced base value, so with Value 80, MaxValue set to 50 shows 50,
            // and raising MaxValue back to 100 restores 80.
            d.CoerceValue(ValueProperty);
        }

        private static object CoerceValueHandler(DependencyObject d, object baseValue)
        {
            var numUpDown = (NumericUpDown)d;
            double value = (double)baseValue;
            // MaxValue is checked first, so if the limits are inverted (Min 10, Max 5), 7 becomes
            // 5 and 3 becomes 10.
            if (value > numUpDown.MaxValue)
                return numUpDown.MaxValue;
            if (value < numUpDown.MinValue)
                return numUpDown.MinValue;
            return baseValue;
        }

        private void FormatChangedHandler(string newValue)
        {
            // Before the template is applied there is no text box, and OnApplyTemplate will build
            // the binding with the current Format itself.
            if( _valueField != null )
            {
                // Matching Binding in OnApplyTemplate
                Binding formatBinding = new Binding(nameof(Value));
                if ( !string.IsNullOrEmpty(Format) )
                    formatBinding.StringFormat = Format;
                // Replacing the binding re-renders the current Value with the new format at once.
                _valueField.SetBinding(TextBox.TextProperty, formatBinding);
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (this.Template != null)
            {
                // A part that is missing from the template, or has the wrong type, comes back as
                // null.
                _valueField = this.Template.FindName("PART_ValueField", this) as TextBox;
                _valueUp = this.Template.FindName("PART_ValueUp", this) as RepeatButton;
                _valueDown = this.Template.FindName("PART_ValueDown", this) as RepeatButton;

                if (_valueUp != null)
                    _valueUp.PreviewMouseDown += _valueUp_Click;
                if (_valueDown != null)
                    _valueDown.PreviewMouseDown += _valueDown_Click;

                // The path Value resolves against the DataContext set below, which is the control
                // itself. TextBox.Text updates its source on focus loss by default, so typed text
                // reaches Value only then.
                Binding formatBinding = new Binding(nameof(Value));
                if ( !string.IsNullOrEmpty(Format) )
                    formatBinding.StringFormat = Format;

                _valueField.SetBinding(TextBox.TextProperty, formatBinding);
                _valueField.DataContext = this;

                // Typing and pasting both go through IsTextAllowed, so neither can put disallowed
                // text into the box.
                _valueField.PreviewTextInput += _valueField_PreviewTextInput;
                DataObject.AddPastingHandler(_valueField, TextBoxPasting);
            }
        }

        protected override void OnTemplateChanged(ControlTemplate oldTemplate
            , ControlTemplate newTemplate)
        {
            // Detaches the old template's buttons before the new template is applied, so those
            // buttons no longer change Value.
            if (_valueUp != null)
                _valueUp.PreviewMouseDown -= _valueUp_Click;
            if (_valueDown != null)
                _valueDown.PreviewMouseDown -= _valueDown_Click;

            base.OnTemplateChanged(oldTemplate, newTemplate);
        }

        /// <summary>
        /// Text must match the whole or decimal pattern, and if it parses a negative value must not
        /// be below MinValue and any other value not above MaxValue, so a value under MinValue can
        /// still be typed digit by digit. A lone minus sign fails the pattern, so typing a negative
        /// number character by character is blocked.
        /// </summary>
        private bool IsTextAllowed(String text)
        {
            var isAllowed = (AllowDecimal ? s_decimalRegex : s_wholeRegex).IsMatch(text);
            // Text that matches the pattern but does not parse, such as "1..5", skips the range
            // check and is allowed.
            if (isAllowed && Double.TryParse(text, out double value))
            {
                isAllowed = value < 0 ? value >= MinValue : value <= MaxValue;
            }
            return isAllowed;
        }

        private void _valueField_PreviewTextInput(object sender
            , TextCompositionEventArgs e)
        {
            if (!(e.Source is TextBox tb))
                return;

            // Get the changed text
            var newText = tb.Text;
            // Builds the text as it would read after the keystroke: for "12" with the "2"
            // selected, typing "5" gives "15".
            newText = newText.Remove(tb.SelectionStart, tb.SelectionLength);
            newText = newText.Insert(tb.SelectionStart, e.Text);

            // Marking the event handled drops the keystroke, so the box keeps its previous text.
            e.Handled = !IsTextAllowed(newText);
        }

        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                // The pasted text is checked on its own, not combined with what the box already
                // holds.
                var text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Pastes that carry no string data are always refused.
                e.CancelCommand();
            }
        }

        private void _valueDown_Click(object sender, RoutedEventArgs e)
        {
            double val = Value;
            // With MinValue 0 and Step 1, Value 5 goes to 4 and 0.4 goes to 0. A further press at
            // 0 stays at 0, or wraps to MaxValue when WrapValue is set.
            if( (val - Step) < MinValue )
            {
                if (val != MinValue)
                    val = MinValue;
                else if (WrapValue && !double.IsInfinity(MaxValue) && !double.IsNaN(MaxValue))
                    val = MaxValue;
            }
            else
            {
                val -= Step;
            }
            // The assignment goes through CoerceValueHandler, so the result still obeys both
            // limits.
            Value = val;
        }

        private void _valueUp_Click(object sender, RoutedEventArgs e)
        {
            double val = Value;
            // Mirrors the down button: with MaxValue 100, 99.5 goes to 100, and a press at 100
            // wraps to MinValue only when WrapValue is set.
            if ( (val + Step) > MaxValue)
            {
                if (val != MaxValue)
                    val = MaxValue;
                else if (WrapValue && !double.IsInfinity(MinValue) && !double.IsNaN(MinValue))
                    val = MinValue;
            }
            else
            {
                val += Step;
            }
            Value = val;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Each button gets half the control's height, so Height 30 gives two 15-pixel buttons.
            if(e.Property == HeightProperty)
            {
                if(_valueUp != null)
                    _valueUp.Height = Height / 2;
                if(_valueDown != null)
                    _valueDown.Height = Height / 2;
            }
            base.OnPropertyChanged(e);
        }

        
    }
}
