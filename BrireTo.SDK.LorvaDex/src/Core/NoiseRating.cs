/*
 * Wraps an NR result for display. A count outside SlmConstants.MinNr to MaxNr is clamped and
 * marked with < or > before the limit, and an in-range count shows as NR- followed by the number.
 * IsInValidRange is true only when unclamped.
 */
#nullable enable

namespace BrireTo.SDK.LorvaDex.Core;

using BrireTo.SDK.LorvaDex.Legacy;

public class NoiseRating
{
    public int NumNr { get; }
    public float Freq { get; }
    public bool IsInValidRange { get; }
    public string Display { get; }

    /// <summary>
    /// Leaves Display null and all numbers zero.
    /// </summary>
    public NoiseRating()
    {

    }

    public NoiseRating(RaNrResult_t nr) : this(nr.NumNr, nr.Freq)
    {

    }

    private NoiseRating(int numNr, float freq)
    {
        NumNr = numNr;
        Freq = freq;
        string lt = (NumNr > SlmConstants.MaxNr) ? " >" : (NumNr < SlmConstants.MinNr) ? " <" : "-";
        int value = (NumNr > SlmConstants.MaxNr) ? SlmConstants.MaxNr : (NumNr < SlmConstants.MinNr) ? SlmConstants.MinNr : numNr;
        IsInValidRange = (NumNr == value);
        Display = $"NR{lt}{value}";
    }
}
