using System.Globalization;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Extension;

public static partial class PrimativeExtensions
{
    /// <summary>
    /// A microphone sensitivity in mV/Pa as the two columns reports show it: dB re 1 V/Pa and
    /// mV/Pa. With shortUnits the dB column says only "dB".
    /// </summary>
    public static (string dB, string mV) TwoColSensitivity(this float mVPerPa, bool withUnits = true, int decimals = SlmConstants.TwoDecimals, bool shortUnits = false)
    {
        var format = "F" + decimals;
        var dB = (20.0 * Math.Log10(mVPerPa / 1000.0)).ToString(format, CultureInfo.InvariantCulture);
        var mV = mVPerPa.ToString(format, CultureInfo.InvariantCulture);
        if (withUnits)
        {
            dB += shortUnits ? " dB" : " dB re 1V/Pa";
            mV += " mV/Pa";
        }
        return (dB, mV);
    }

    /// <summary>
    /// The two sensitivity columns of a sensitivity in mV/Pa given as text; text that is no number
    /// stays in the first column as it is.
    /// </summary>
    public static (string dB, string mV) TwoColSensitivity(this string mVPerPa)
    {
        return float.TryParse(mVPerPa, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value.TwoColSensitivity()
            : (mVPerPa ?? "", "");
    }
}
