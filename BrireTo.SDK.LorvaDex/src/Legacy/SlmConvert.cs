using System.Globalization;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Level conversions of the sound level meter records: linear squared (mean square) values to and
/// from decibels, archived time strings to seconds, and SI readings to the preferred units.
/// </summary>
public static class SlmConvert
{
    /// <summary>
    /// 10·log10 of a linear squared value. With checkInvalid a value that is not above zero, or is
    /// already the invalid marker, gives SlmConstants.InvalidVal instead of an infinite level.
    /// </summary>
    public static float ToDecibels(this float linearSquared, bool checkInvalid = false)
    {
        if (checkInvalid && (!(linearSquared > 0f) || linearSquared == SlmConstants.InvalidVal))
        {
            return SlmConstants.InvalidVal;
        }
        return (float)(10.0 * Math.Log10(linearSquared));
    }

    /// <summary>
    /// The linear squared value of a level in decibels: 10^(dB / 10).
    /// </summary>
    public static float ToLinearSquared(this float decibels)
    {
        return (float)Math.Pow(10.0, decibels / 10.0);
    }

    /// <summary>
    /// The linear value of a level in decibels: 10^(dB / 20) (an amplitude, not its square).
    /// </summary>
    public static double ToLinear(this double decibels) => Math.Pow(10.0, decibels / 20.0);

    /// <summary>
    /// The linear squared value of a level in decibels: 10^(dB / 10).
    /// </summary>
    public static double ToLinearSquared(this double decibels) => Math.Pow(10.0, decibels / 10.0);

    /// <summary>
    /// Decibels of a linear value: 10·log10 of a power (squared) value, 20·log10 of an amplitude.
    /// </summary>
    public static double ToDecibels(this double value, bool isPower = true) => (isPower ? 10.0 : 20.0) * Math.Log10(value);

    /// <summary>
    /// A microphone sensitivity in dB re 1 V/Pa as mV/Pa: 1000·10^(dB / 20).
    /// </summary>
    public static double SensitivityDbToMv(this double dBreVperPa) => 1000.0 * dBreVperPa.ToLinear();

    public static float ToLinear(this float decibels) => (float)((double)decibels).ToLinear();

    public static float SensitivityDbToMv(this float dBreVperPa) => (float)((double)dBreVperPa).SensitivityDbToMv();

    public static float VsqTodB(float vsq) => ToDecibels(vsq);

    public static float dBToVsq(float dB) => ToLinearSquared(dB);

    /// <summary>
    /// Seconds since 1970 (UTC) of a time the legacy archive stores as text: either the seconds
    /// themselves or a date and time. Text that reads as neither gives 0.
    /// </summary>
    public static uint GetSecondsFromArchiveString(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }
        text = text.Trim();
        if (uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            return seconds;
        }
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)
            && time >= SlmConstants.Epoch)
        {
            return (uint)(time - SlmConstants.Epoch).TotalSeconds;
        }
        return 0;
    }

    /// <summary>
    /// The meter keeps weather readings in SI units; English display converts them to mi/h, °F,
    /// inches, hits/in² and feet.
    /// </summary>
    public static float ConvertToPreferredUnits(UnitConversion units, UnitType type, float val)
    {
        if (units != UnitConversion.English || val == SlmConstants.InvalidVal)
        {
            return val;
        }
        return type switch
        {
            UnitType.Wind => val * 2.2369363f,
            UnitType.Temp => val * 9f / 5f + 32f,
            UnitType.RainAccum or UnitType.RainMaxIntensity => val / 25.4f,
            UnitType.HailAccum or UnitType.HailMaxIntensity => val * 6.4516f,
            UnitType.Altitude => val * 3.28084f,
            _ => val,
        };
    }

    /// <summary>
    /// The weather option names the sensor the readings came from; both keep SI units, so the
    /// conversion is the same for either.
    /// </summary>
    public static float ConvertToPreferredUnits(UnitConversion units, UnitType type, WeatherEnable weather, float val)
        => ConvertToPreferredUnits(units, type, val);

    /// <summary>
    /// A wind direction kept in degrees clockwise from north, in the record's direction units:
    /// Compass gives the degrees and the nearest of the 16 points in str, Degrees the degrees,
    /// Percent the share of a full turn and Volts the vane output (0 to 5 V over a full turn).
    /// str is the value as text. With checkInvalid a reading at or below InvalidVal gives
    /// InvalidVal.
    /// </summary>
    public static float ConvertWindDirection(float degrees, WindDirection dir, ref string str, bool checkInvalid = true)
    {
        if (checkInvalid && degrees <= SlmConstants.InvalidVal)
        {
            str = SlmConstants.InvalidVal.ToString();
            return SlmConstants.InvalidVal;
        }
        var value = dir switch
        {
            WindDirection.Percent => degrees / 360f * 100f,
            WindDirection.Volts => degrees / 360f * 5f,
            _ => degrees,
        };
        if (dir == WindDirection.Compass)
        {
            var points = SlmConstants.WindDirs.Length;
            var ndx = (int)Math.Round(degrees / (360.0 / points)) % points;
            str = SlmConstants.WindDirs[ndx < 0 ? ndx + points : ndx];
        }
        else
        {
            str = value.ToString("F1", CultureInfo.InvariantCulture);
        }
        return value;
    }
}
