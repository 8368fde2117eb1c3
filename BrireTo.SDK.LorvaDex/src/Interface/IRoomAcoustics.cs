/*
 * Holds room-acoustics octave-band values together with NC, RC and NR ratings. It maps a frequency
 * to an index into RaOba and returns nullable curve arrays by index.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;

    public interface IRoomAcoustics
    {
        float[] RaOba { get; set; }
        NoiseCriteria Nc { get; set; }
        RoomCriteria Rc { get; set; }
        NoiseRating Nr { get; set; }
        bool IsObaValid { get; }
        /// <summary>
        /// Takes a frequency as a float and returns an int index, which callers can pair with
        /// RaOba.
        /// </summary>
        int GetRaObaIndex(float freq);
        float[]? GetNcCurve(int ndx);
        float[]? GetNcCurveBy5(int ndx);
        float[]? GetRcCurve(int ndx);
        float[]? GetNrCurve(int ndx);
    }
}
