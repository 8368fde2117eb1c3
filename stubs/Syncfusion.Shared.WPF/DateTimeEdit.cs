// Stand-in for Syncfusion.Shared.WPF (commercial, not served by any registry here): a plain date-time
// editor that holds its value, keeps it within MinDateTime..MaxDateTime and reports changes, with only
// the members the suite calls.
using System;
using System.Windows;
using System.Windows.Controls;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    public enum DateTimePattern { ShortDate, LongDate, ShortTime, LongTime, FullDateTime, CustomPattern }

    public class DateTimeEdit : TextBox
    {
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.Register(nameof(DateTime), typeof(DateTime?), typeof(DateTimeEdit),
                new PropertyMetadata(null, OnDateTimeChanged, CoerceDateTime));

        public DateTimePattern Pattern { get; set; }
        public string CustomPattern { get; set; }
        public DateTime MinDateTime { get; set; } = System.DateTime.MinValue;
        public DateTime MaxDateTime { get; set; } = System.DateTime.MaxValue;

        public DateTime? DateTime
        {
            get => (DateTime?)GetValue(DateTimeProperty);
            set => SetValue(DateTimeProperty, value);
        }

        public event PropertyChangedCallback DateTimeChanged;

        private static object CoerceDateTime(DependencyObject d, object value)
        {
            var edit = (DateTimeEdit)d;
            if (value is DateTime dt)
            {
                if (dt < edit.MinDateTime) return edit.MinDateTime;
                if (dt > edit.MaxDateTime) return edit.MaxDateTime;
            }
            return value;
        }

        private static void OnDateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var edit = (DateTimeEdit)d;
            // Every pattern but CustomPattern formats with the culture's general date-time format,
            // whereas Syncfusion shows, for example, only the date for ShortDate.
            edit.Text = (e.NewValue as DateTime?)?.ToString(edit.Pattern == DateTimePattern.CustomPattern ? edit.CustomPattern : null) ?? string.Empty;
            edit.DateTimeChanged?.Invoke(d, e);
        }
    }
}
