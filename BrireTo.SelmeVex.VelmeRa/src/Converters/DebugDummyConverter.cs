using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;

namespace BrireTo.SelmeVex.VelmeRa.Converters
{
    /// <summary>
    /// Pass-through converter that breaks into the debugger so bindings can be inspected
    /// </summary>
    public class DebugDummyConverter : IValueConverter
    {
        /// <summary>
        /// Every binding update stops in the debugger. With no debugger attached, Break may ask to
        /// launch one.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Debugger.Break();
            return value;
        }
    }
}
