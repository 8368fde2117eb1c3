using System;
using System.Globalization;
using System.Windows.Data;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Checks a radio button when the bound enum holds the member named by ConverterParameter, and
    /// sets that member when the button is checked (CalHistoryHeaderView's ShowAll / ShowOne).
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking a button leaves the value to the button being checked.
            return value is true ? Enum.Parse(targetType, parameter.ToString()) : Binding.DoNothing;
        }
    }
}
