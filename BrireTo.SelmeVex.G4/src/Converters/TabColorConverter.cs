/*
 * Chooses a tab's brush from its TabType for WPF bindings. Convert maps each tab type either to an
 * application resource key or to an inline colour, and ResourceToBrush turns what it gets into a
 * Brush. ConvertBack is not implemented, so bindings that use this converter must be one-way.
 */
using BrireTo.SDK.LorvaDex.Core;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media;
using System.Windows;
using System;

namespace BrireTo.SelmeVex.G4.Converters
{
    /// <summary>
    /// Maps a TabType to the brush used for its tab; anything that is not a TabType, and the Unknown
    /// tab, get a transparent brush.
    /// </summary>
    public class TabColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // TabType values without a case in the switch also keep this transparent default.
            Brush ret = Brushes.Transparent;

            if (value is TabType type)
            {
                switch (type)
                {
                    case TabType.Unknown:
                        break;
                    case TabType.Setup:
                    case TabType.NewMeterConnection:
                    case TabType.NewProjectConnection:
                        // Read from Application.Current.Resources at convert time, so a resource
                        // replaced later affects only conversions made after that.
                        ret = ResourceToBrush(Application.Current.Resources["TabColorConfig"]);
                        break;
                    case TabType.Meter:
                        ret = ResourceToBrush(Application.Current.Resources["TabColorMeter"]);
                        break;
                    case TabType.Xlsx:
                    case TabType.Fft:
                    case TabType.CalHistory:
                    case TabType.AudCal:
                    case TabType.Import:
                        ret = ResourceToBrush(Application.Current.Resources["TabColorFile"]);
                        break;
                    case TabType.SpartanFile:
                    case TabType.Collection:
                    case TabType.Project:
                        // This colour is built inline instead of read from resources, so theme
                        // changes to resources do not reach file, collection and project tabs.
                        ret = ResourceToBrush(global::System.Windows.Media.Color.FromArgb(255, 13, 115, 89));
                        break;
                    case TabType.Help:
                        ret = ResourceToBrush(Application.Current.Resources["TabColorHelp"]);
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Each check feeds the next: a System.Drawing.Color becomes a WPF Color, which becomes a
        /// SolidColorBrush. An existing Brush is returned unchanged, and any other value, null
        /// included, gives transparent.
        /// </summary>
        private static Brush ResourceToBrush(object res)
        {
            Brush ret = Brushes.Transparent;

            if( res is System.Drawing.Color color1 )
            {
                // Copies all four channels, so the alpha value is kept, for example a
                // half-transparent drawing colour stays half-transparent.
                res = global::System.Windows.Media.Color.FromArgb(color1.A, color1.R, color1.G, color1.B);
            }

            if( res is global::System.Windows.Media.Color color2 )
            {
                res = new SolidColorBrush(color2);
            }

            if( res is Brush brush )
            {
                ret = brush;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws on any call, so two-way use fails at runtime.
            throw new NotImplementedException();
        }
    }
}
