/*
 * Chooses one of four brushes, each settable, from a pair of bound booleans, and declares a flag
 * enum for bound sides.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.Converters
{
    [Flags]
    public enum BoundSide
    {
        None = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8,
        /// <summary>
        /// The combined members are bit unions: LeftRight is 3, TopBottom is 12 and All is 15.
        /// </summary>
        LeftRight = Left | Right,
        TopBottom = Top | Bottom,
        All = LeftRight | TopBottom
    }

    public class TwoBoolToColorConverter : IMultiValueConverter
    {
        /// <summary>
        /// The brushes are used by state: ColorFF when both values are false, ColorFT for false
        /// then true, ColorTF for true then false, ColorTT when both are true.
        /// </summary>
        public Brush ColorFF { get; set; } = Brushes.Gray;
        public Brush ColorFT { get; set; } = Brushes.White;
        public Brush ColorTF { get; set; } = Brushes.Black;
        public Brush ColorTT { get; set; } = Brushes.LightBlue;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Brush ret = ColorFF;

            // The first two values must be boxed bools; an unset or null value, or a shorter
            // array, throws here.
            bool checked1 = (bool)values[0];
            bool checked2 = (bool)values[1];

            if (!checked1 && checked2)
                ret = ColorFT;
            else if (checked1 && !checked2)
                ret = ColorTF;
            else if (checked1 && checked2)
                ret = ColorTT;

            return ret;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Cannot convert back");
        }

    }
}
