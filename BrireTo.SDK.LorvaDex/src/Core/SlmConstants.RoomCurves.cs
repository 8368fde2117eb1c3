using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Room-acoustics rating curves, one row per curve, one level (dB) per RaObaFrequency band
/// (16 Hz to 8 kHz, the RaBin order). Rows follow the NcCurve, NcCurveBy5, RcCurve and NrCurve
/// enums, so a curve's row is its enum value.
/// </summary>
public static partial class SlmConstants
{
    /// <summary>
    /// Number of Ln percentiles a record holds.
    /// </summary>
    public const int LN_COUNT = NumLns_;

    /// <summary>
    /// Centre frequencies of the ten room-acoustics octave bands (RaObaResult_t.Oba), in Hz.
    /// </summary>
    public static readonly float[] RaObaFrequency = { 16f, 31.5f, 63f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f };

    /// <summary>
    /// NC tangency curves NC-70 down to NC-15 in steps of 5, as tabulated in ANSI/ASA S12.2-2008,
    /// Table 1 (octave bands 16 Hz to 8 kHz).
    /// </summary>
    public static readonly float[][] NcCurvesBy5 =
    {
        new float[] { 90, 90, 84, 79, 75, 72, 71, 70, 68, 68 }, // NC-70
        new float[] { 90, 88, 80, 75, 71, 68, 65, 64, 63, 62 }, // NC-65
        new float[] { 90, 85, 77, 71, 66, 63, 60, 59, 58, 57 }, // NC-60
        new float[] { 89, 82, 74, 67, 62, 58, 56, 54, 53, 52 }, // NC-55
        new float[] { 87, 79, 71, 64, 58, 54, 51, 49, 48, 47 }, // NC-50
        new float[] { 85, 76, 67, 60, 54, 49, 46, 44, 43, 42 }, // NC-45
        new float[] { 84, 74, 64, 56, 50, 44, 41, 39, 38, 37 }, // NC-40
        new float[] { 82, 71, 60, 52, 45, 40, 36, 34, 33, 32 }, // NC-35
        new float[] { 81, 68, 57, 48, 41, 35, 31, 29, 28, 27 }, // NC-30
        new float[] { 80, 65, 54, 44, 37, 31, 27, 24, 22, 22 }, // NC-25
        new float[] { 79, 63, 50, 40, 33, 26, 22, 20, 17, 16 }, // NC-20
        new float[] { 78, 61, 47, 36, 28, 22, 18, 14, 12, 11 }, // NC-15
    };

    /// <summary>
    /// NC curves NC-70 down to NC-15 in steps of 1. ANSI/ASA S12.2-2008 rates to the integer by
    /// linear interpolation between the tabulated curves, so each curve between two tabulated ones
    /// is interpolated band by band.
    /// </summary>
    public static readonly float[][] NcCurves = Enumerable.Range(0, MaxNc - MinNc + 1)
        .Select(i =>
        {
            int lo = i / 5, hi = Math.Min(lo + 1, NcCurvesBy5.Length - 1);
            float t = (i % 5) / 5f;
            return NcCurvesBy5[lo].Select((v, b) => v + (NcCurvesBy5[hi][b] - v) * t).ToArray();
        })
        .ToArray();

    /// <summary>
    /// RC Mark II curves RC-25 to RC-50 (ANSI/ASA S12.2-2008, clause 6): straight lines of
    /// -5 dB per octave that pass through the RC number at 1000 Hz.
    /// </summary>
    public static readonly float[][] RcCurves = Enumerable.Range(MinRc, MaxRc - MinRc + 1)
        .Select(rc => RaObaFrequency.Select((f, b) => rc + 5f * (6 - b)).ToArray())
        .ToArray();

    /// <summary>
    /// NR curves NR-75 down to NR-5 (ISO R1996:1971, as used by BS 8233): L = a + b * NR per octave
    /// band, rounded to the whole dB as the standard tabulates them. NR is defined from 31.5 Hz, so
    /// the 16 Hz band holds InvalidVal.
    /// </summary>
    public static readonly float[][] NrCurves = Enumerable.Range(0, MaxNr - MinNr + 1)
        .Select(i => NrCurveLevels(MaxNr - i))
        .ToArray();

    private static float[] NrCurveLevels(int nr)
    {
        // a and b for 31.5 Hz to 8 kHz (ISO R1996 / BS 8233).
        float[] a = { 55.4f, 35.5f, 22.0f, 12.0f, 4.8f, 0.0f, -3.5f, -6.1f, -8.0f };
        float[] b = { 0.681f, 0.790f, 0.870f, 0.930f, 0.974f, 1.000f, 1.015f, 1.025f, 1.030f };
        return new[] { InvalidVal }
            .Concat(a.Select((ai, k) => (float)Math.Round(ai + b[k] * nr, MidpointRounding.AwayFromZero)))
            .ToArray();
    }
}
